using Led.Common.Model.Ble;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// A status snapshot of one device. DeviceState holds the raw number, which may not match a
    /// named DeviceStateEnum value.
    /// </summary>
    public class DbDeviceStatus : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public DbDevice Device { get; set; }

        public int DeviceState { get; set; }

        public bool IsLowLevelEnabled { get; set; }

        public int LowLevel { get; set; }

        public bool IsLevelWarning { get; set; }
    }
}
