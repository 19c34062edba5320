/*
 * Lubrication off, on or low-level tracking; Off is the zero default.
 */
namespace Led.Common.Enums
{
    public enum LubricateMode
    {
        Off = 0,
        On = 1,
        LowLevelTrack = 2,
    }

}
