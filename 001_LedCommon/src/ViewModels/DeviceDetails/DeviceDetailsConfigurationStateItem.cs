/*
 * Holds a titled value row for the configuration state list; only Value raises change
 * notifications, and Title does not.
 */
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.DeviceDetails
{
    public class DeviceDetailsConfigurationStateItem : MvxNotifyPropertyChanged
    {
        private string _value;

        public string Title { get; set; }
        public string Value { get => _value; set => SetProperty(ref _value, value); }
    }
}
