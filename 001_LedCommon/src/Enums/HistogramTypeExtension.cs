/*
 * Maps a histogram type to its display label.
 */
using Led.Common.Resources;
using System;

namespace Led.Common.Enums
{
    public static class HistogramTypeExtension
    {
        public static string Display(this HistogramType histogramType)
        {
            switch (histogramType)
            {
                case HistogramType.Temperature:
                    return StringRes.Temperature;
                case HistogramType.PumpOnAmperage:
                    return StringRes.PumpCurrent;
                default:
                    // Any other value gives an empty string instead of throwing.
                    return String.Empty;
            }
        }
    }
}
