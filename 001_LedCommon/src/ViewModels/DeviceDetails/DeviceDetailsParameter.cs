using Led.Common.Interfaces;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Newtonsoft.Json;
using System;

namespace Led.Common.ViewModels.DeviceDetails
{
    public class DeviceDetailsParameter
    {
        public Guid BleId { get; set; }
        public string DeviceAddress { get; set; }
        public FirmwareVersion FirmwareVersion { get; set; }
        /// <summary>
        /// This flag marks that the device's configuration differs from the one stored for it.
        /// </summary>
        public bool IsConfigurationMismatch { get; set; }
        /// <summary>
        /// A live link is not saved with the page's state; ReloadFromBundle makes it anew from BleId.
        /// </summary>
        [JsonIgnore]
        public IDeviceService DeviceService { get; set; }
        /// <summary>
        /// This is the configuration as read from the device, as opposed to the locally stored one.
        /// </summary>
        public DeviceConfigurationModel RemoteDeviceConfiguration { get; set; }
    }
}
