using System;
using Android.App;
using Led.Common.Interfaces;
using DateFormat = Android.Text.Format.DateFormat;

namespace Led.Droid.Services
{
    /// <summary>
    /// Dates in the phone's own date and time formats (its locale and its 12 or 24 hour setting).
    /// </summary>
    public class DateTimeFormatterNew : IDateTimeFormatter
    {
        public string ToDateTime(DateTime dateTime)
        {
            var date = ToJavaDate(dateTime);
            return $"{DateFormat.GetDateFormat(Application.Context).Format(date)} {DateFormat.GetTimeFormat(Application.Context).Format(date)}";
        }

        public string ToDate(DateTime dateTime)
        {
            return DateFormat.GetDateFormat(Application.Context).Format(ToJavaDate(dateTime));
        }

        /// <summary>
        /// The value is shown as given, whatever its kind: Java formats in the phone's time zone, so the
        /// time is handed over as a local one.
        /// </summary>
        private static Java.Util.Date ToJavaDate(DateTime dateTime)
        {
            var local = new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified));
            return new Java.Util.Date(local.ToUnixTimeMilliseconds());
        }
    }
}
