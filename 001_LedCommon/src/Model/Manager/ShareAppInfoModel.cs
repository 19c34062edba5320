/*
 * Payload for sharing app data: configurations in short form, plus devices that refer to a
 * configuration by its id.
 */
using System.Collections.Generic;

namespace Led.Common.Model.Manager
{
    public class ShareDeviceItem
    {
        public string DeviceAddress { get; set; }
        public string Name { get; set; }
        public System.Guid ConfigurationId { get; set; }
        public string PinCode { get; set; }
        public string FirmwareVersion { get; set; }
    }
    public class ShareAppInfoModel
    {
        public List<ShortcutConfigurationModel> Configurations { get; set; }
        public List<ShareDeviceItem> Devices { get; set; }
    }
}
