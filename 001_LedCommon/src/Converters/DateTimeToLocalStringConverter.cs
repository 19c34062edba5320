/*
 * Formats DateTime values for display through an IDateTimeFormatter that is resolved from the
 * MvvmCross IoC container on every call.
 */
using MvvmCross;
using MvvmCross.Converters;
using System;
using System.Globalization;
using Led.Common.Interfaces;

namespace Led.Common.Converters
{
    public class DateTimeToLocalStringConverter : MvxValueConverter<DateTime, string>
    {
        protected override string Convert(DateTime value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.ConvertToLocalString();
        }
    }

    public static class DateTimeToLocalStringHelper
    {
        /// <summary>
        /// Converts to local time before formatting, so a UTC value is shown in the device's time
        /// zone.
        /// </summary>
        public static string ConvertToLocalString(this DateTime dateTime)
        {
            return Mvx.IoCProvider.Resolve<IDateTimeFormatter>().ToDateTime(dateTime.ToLocalTime());
        }

        /// <summary>
        /// Unlike ConvertToLocalString, this does no time zone conversion.
        /// </summary>
        public static string ConvertToDateString(this DateTime dateTime)
        {
            return Mvx.IoCProvider.Resolve<IDateTimeFormatter>().ToDate(dateTime);
        }
    }
}
