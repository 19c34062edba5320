/*
 * Stores known devices. Most updates key a device by its address string, while UpdateDeviceAddress
 * takes a BLE id string and FindDeviceByBleId a Guid. Devices can also be listed for a
 * configuration Guid.
 */
using System;
using System.Collections.Generic;
using Led.Common.Model.DB;
using Led.Common.Model.Diagnostics;
using Led.Common.Model.Manager;
using Led.Common.ViewModels.Logs;
using Realms;

namespace Led.Common.Interfaces
{
    public interface IDeviceDbService
    {
        IList<DeviceModel> GetKnownDevices();

        void SaveOrUpdateDevice(DeviceModel device);

        void UpdateDeviceAddress(string bleId, string deviceAddress);

        /// <summary>
        /// Takes the same DeviceStatusModel that ParseDeviceStatus returns.
        /// </summary>
        void UpdateDeviceStatus(string deviceAddress, Model.Ble.DeviceStatusModel deviceStatus);

        void ForgetDevice(string deviceAddress);

        List<DeviceModel> GetDevicesForConfiguration(Guid configurationId);

        DeviceModel GetDevice(string deviceId);

        DeviceModel FindDeviceByBleId(Guid bleId);

        void UpdatePin(string deviceAddress, string pinCode);

        void UpdateFriendlyName(string deviceAddress, string name);

        void UpdateFirmwareVersion(string deviceAddress, Model.Ble.FirmwareVersion firmwareVersion);

        void UpdateDeviceConfigurationChanged(string deviceAddress, string configurationChangeTime);
    }
}
