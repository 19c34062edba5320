/*
 * Carries one stored device's address, BLE identifier, name and parsed firmware version into the
 * configuration device list.
 */
using System;
using Led.Common.Model.Ble;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.DevicesForConfiguration
{
    public class DeviceForConfigurationModel : MvxNotifyPropertyChanged
    {
        public string DeviceAddress { get; set; }
        public Guid BleId { get; set; }
        public string Name { get; set; }
        public FirmwareVersion FirmwareVersion { get; set; }
    }
}
