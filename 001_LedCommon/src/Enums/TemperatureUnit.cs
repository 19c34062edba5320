/*
 * Temperature scale; Celcius is 0, so an unset value gives Celcius.
 */
namespace Led.Common.Enums
{
    public enum TemperatureUnit
    {
        Celcius = 0,
        Farenheit = 1,
    }
}
