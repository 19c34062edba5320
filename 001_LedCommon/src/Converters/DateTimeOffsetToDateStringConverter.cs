/*
 * Builds a "last connected" label for binding, showing the Never text for an unset value.
 */
using Led.Common.Resources;
using MvvmCross.Converters;
using System;
using System.Globalization;

namespace Led.Common.Converters
{
    public class DateTimeOffsetToDateStringConverter : MvxValueConverter<DateTimeOffset, string>
    {
        protected override string Convert(DateTimeOffset value, Type targetType, object parameter, CultureInfo culture)
        {
            // A default DateTimeOffset has year 1, so the year test sends an unset value to
            // StringRes.Never.
            return $"{StringRes.LastConnected}   {(value.DateTime.Year > 1 ? value.DateTime.ConvertToDateString() : StringRes.Never)}";
        }
    }
}
