/*
 * Maps a measurement system to its display label.
 */
using Led.Common.Resources;
using System;

namespace Led.Common.Enums
{
    public static class MeasurementSystemExtension
    {
        public static string Display(this MeasurementSystem unit)
        {
            switch (unit)
            {
                case MeasurementSystem.US:
                    return StringRes.UsCustomary;
                case MeasurementSystem.Metric:
                    return StringRes.Metric;
                default:
                    // Any other value throws NotImplementedException.
                    throw new NotImplementedException();
            }
        }
    }
}
