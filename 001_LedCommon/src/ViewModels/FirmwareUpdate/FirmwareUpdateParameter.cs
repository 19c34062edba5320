/*
 * Carries a device's BLE id, address, name and pin code into the firmware update flow, along with
 * the device service to use.
 */
using Led.Common.Interfaces;
using Newtonsoft.Json;
using System;

namespace Led.Common.ViewModels.FirmwareUpdate
{
    public class FirmwareUpdateParameter
    {
        public FirmwareUpdateParameter(IDeviceService deviceService)
        {
            DeviceService = deviceService;
        }

        public Guid BleId { get; set; }
        public string DeviceAddress { get; set; }
        public string DeviceName { get; set; }
        public string PinCode { get; set; }

        /// <summary>
        /// The service is left out of JSON, so a deserialized copy does not carry it.
        /// </summary>
        [JsonIgnore]
        public IDeviceService DeviceService { get; set; }
    }
}
