/*
 * State cast from byte 0 of a status reply; no member is 0.
 */
namespace Led.Common.Enums
{
    public enum DeviceStateEnum
    {
        Alarm = 0x01,
        Idle = 0x02,
        Lubricating = 0x03,
        Setup = 0x04,
        Test = 0x05,
        FwUpdate = 0x06,
        PreLubeDelay = 0x07,
    }
}
