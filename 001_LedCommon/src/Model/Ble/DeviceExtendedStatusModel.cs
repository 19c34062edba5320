using Led.Common.Enums;

namespace Led.Common.Model.Ble
{
    /// <summary>
    /// Extended device status (RS2): state, mode and the two progress values of that mode.
    /// </summary>
    public class DeviceExtendedStatusModel
    {
        public DeviceStateEnum DeviceState { get; set; }
        public DeviceModeEnum DeviceMode { get; set; }
        public uint FirstValue { get; set; }
        public uint SecondValue { get; set; }
    }
}
