/*
 * Maps a temperature unit to its display label.
 */
using Led.Common.Resources;
using System;

namespace Led.Common.Enums
{
    public static class TemperatureUnitExtension
    {
        public static string Display(this TemperatureUnit unit)
        {
            switch (unit)
            {
                case TemperatureUnit.Celcius:
                    return StringRes.Celsius;
                case TemperatureUnit.Farenheit:
                    return StringRes.Farenheit;
                default:
                    // Any other value throws NotImplementedException.
                    throw new NotImplementedException();
            }
        }
    }
}
