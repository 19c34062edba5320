/*
 * Converts Celsius to Fahrenheit, rounded to the nearest int; 20 gives 68.
 */
using System;

namespace Led.Common.Helper
{
    public static class TemperatureConverter
    {
        public static int CelciusToFarenheit(float celcius)
        {
            return (int)Math.Round(celcius * 1.8f + 32);
        }
    }
}
