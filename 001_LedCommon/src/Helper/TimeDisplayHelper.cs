using System;

namespace Led.Common.Helper
{
    public static class TimeDisplayHelper
    {
        public static string ToTimeSpanString(this TimeSpan timeSpan)
        {
            // Uses TotalHours so whole days fold into the hours, and 1 day 2:03:04 shows as
            // "26:03:04".
            return ((int)timeSpan.TotalHours).ToString("D2") + ":" + timeSpan.Minutes.ToString("D2") + ":" + timeSpan.Seconds.ToString("D2");
        }
    }
}
