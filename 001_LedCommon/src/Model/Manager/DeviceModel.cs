/*
 * Stored record of one device: identity, address, name, PIN code, firmware text, signal strength,
 * timestamps, status snapshots and a remember flag. Its configuration is kept in the short
 * id/command-value form rather than as full field models.
 */
using System;
using Led.Common.Model.Ble;


namespace Led.Common.Model.Manager
{
    public class DeviceModel 
    {
        public Guid BleId { get; set; }
        public string DeviceAddress { get; set; }
        public string Name { get; set; }
        public string PinCode { get; set; }
        public string FirmwareVersion { get; set; }        
        public int Rssi { get; set; }
        public DateTimeOffset LastConnectedTime { get; set; }
        public DeviceStatusModel DeviceStatus { get; set; }
        public DeviceExtendedStatusModel ExtendedDeviceStatus { get; set; }
        public ShortcutConfigurationModel  Configuration { get; set; }
        public DateTimeOffset EventLastUpdate { get; set; }
        public DateTimeOffset MetricLastUpdate { get; set; }       
        /// <summary>
        /// Kept as a string, unlike the DateTimeOffset timestamps above.
        /// </summary>
        public string ConfigurationUpdateTime { get; set; }
        public bool IsRemember { get; set; }
        public bool DeviceAddressUpdated { get; set; }
    }
}
