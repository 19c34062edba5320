/*
 * US or metric units; US is 0, so an unset value means US.
 */
namespace Led.Common.Enums
{
    public enum MeasurementSystem
    {
        US = 0,
        Metric = 1,
    }
}
