using Led.Common.Model.Ble;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// A status snapshot. DeviceState holds the raw byte, which may not match a named
    /// DeviceStateEnum value.
    /// </summary>
    public class DbDeviceStatus : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public string DeviceId { get; set; }

        public byte DeviceState { get; set; }

        public bool IsLowLevelEnabled { get; set; }

        public byte LowLevel { get; set; }

        public bool IsLevelWarning { get; set; }
    }
}
