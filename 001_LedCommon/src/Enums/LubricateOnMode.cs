/*
 * Byte choice of cycle, pressure or timer; Cycle is 0.
 */
namespace Led.Common.Enums
{
    public enum LubricateOnMode : byte
    {
        Cycle = 0,
        Pressure = 1,
        Timer = 2,
    }
}
