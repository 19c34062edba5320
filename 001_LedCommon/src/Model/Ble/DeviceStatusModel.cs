using Led.Common.Enums;

namespace Led.Common.Model.Ble
{
    /// <summary>
    /// Device status (RS1): state and tank low-level reading.
    /// </summary>
    public class DeviceStatusModel
    {
        public DeviceStateEnum DeviceState { get; set; }
        public bool IsLowLevelEnabled { get; set; }
        public int LowLevel { get; set; }
        public bool IsLevelWarning { get; set; }
    }
}
