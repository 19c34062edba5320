/*
 * Holds one entry in the device details configuration list. The type picks a localized title, and
 * Description and Value are settable properties that raise change notifications.
 */
using System;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.DeviceDetails
{
    public class DeviceDetailsConfigurationActionItem : MvxNotifyPropertyChanged
    {
        private string _description;
        private string _value;

        public DeviceDetailsConfigurationActionItem(DeviceDetailsConfigurationActionType type)
        {
            Type = type;
        }
        public DeviceDetailsConfigurationActionType Type { get; set; }
        public string Title
        {
            get
            {
                switch (Type)
                {
                    case DeviceDetailsConfigurationActionType.Configuration: return Resources.StringRes.Configuration;
                    // Value is substituted into the localized format, so for an update offer Value
                    // holds the new version text. Title is rebuilt on each read, and setting Value
                    // notifies only Value.
                    case DeviceDetailsConfigurationActionType.FirmwareUpdateAvailable: return string.Format(Resources.StringRes.NewVersionAvailable, Value);
                    case DeviceDetailsConfigurationActionType.ForgetDevice: return Resources.StringRes.ForgetThisDevice;
                    default: throw new NotImplementedException();
                }
            }
        }
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }
        public string Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }
    }
}
