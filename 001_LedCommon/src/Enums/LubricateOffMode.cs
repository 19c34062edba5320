/*
 * Byte choice of machine count or timer; MachineCount is 0.
 */
namespace Led.Common.Enums
{
    public enum LubricateOffMode : byte
    {
        MachineCount = 0,
        Timer = 1,
    }
}
