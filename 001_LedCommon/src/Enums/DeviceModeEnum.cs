/*
 * Mode that ParseDeviceStatus2 casts from byte 1 of the extended status reply.
 */
namespace Led.Common.Enums
{
    public enum DeviceModeEnum
    {
        None = 0x00,
        PressureSensor = 0x01,
        PressureSwitch = 0x02,
        RunTimer = 0x03,
        Cycle = 0x04,
        IdleTimer = 0x05,
        MachineCount = 0x06,
    }
}
