/*
 * Groups device item view models under one known-state heading for display. KnownType picks the
 * heading text that Name returns, and Devices holds the items, raising a property-change
 * notification when the whole collection is replaced.
 */
using System;
using Led.Common.Enums;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.Devices
{
    public class DeviceGroupViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Starts as an empty collection, so the default constructor still leaves Devices non-null.
        /// </summary>
        MvxObservableCollection<DeviceItemViewModel> _devices = new MvxObservableCollection<DeviceItemViewModel>();

        public DeviceGroupViewModel()
        {
        }

        public DeviceGroupViewModel(DeviceKnownType knownType)
        {
            KnownType = knownType;
        }

        public DeviceKnownType KnownType { get; set; }

        public string Name
        {
            get
            {
                // Any KnownType value outside these three cases makes reading Name throw, so a new
                // enum member needs its own case here.
                switch (KnownType)
                {
                    case DeviceKnownType.KnownOnline:
                        return "Online";

                    case DeviceKnownType.KnownOffline:
                        return "Offline";

                    case DeviceKnownType.Unknown:
                        return "Unknown Devices";

                    default:
                        throw new NotImplementedException();
                }
            }
        }

        public MvxObservableCollection<DeviceItemViewModel> Devices
        {
            get
            {
                return _devices;
            }
            set
            {
                SetProperty(ref _devices, value);
            }
        }
    }
}
