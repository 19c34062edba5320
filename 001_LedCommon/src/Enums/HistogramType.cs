/*
 * Byte that selects the histogram: temperature or pump-on amperage.
 */
namespace Led.Common.Enums
{
    public enum HistogramType : byte
    {
        Temperature = 0,
        PumpOnAmperage = 1,
    }
}
