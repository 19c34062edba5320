/*
 * Time units whose Description attributes hold short labels, such as HoursShort for Hours.
 */
using System.ComponentModel;

namespace Led.Common.Enums
{
    public enum TimeUnits
    {
        [Description("HoursShort")]
        Hours = 0,

        [Description("Min")]
        Min = 1,

        [Description("Sec")]
        Sec = 2,
    }
}
