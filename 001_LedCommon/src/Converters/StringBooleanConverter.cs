/*
 * Two-way converter between "true"/"false" text and a bool.
 */
using MvvmCross.Converters;
using System;
using System.Globalization;

namespace Led.Common.Converters
{
    public class StringBooleanConverter : MvxValueConverter<string, bool>
    {
        protected override bool Convert(string value, Type targetType, object parameter, CultureInfo culture)
        {
            // bool.Parse throws on null or on any text other than true or false, ignoring case.
            return bool.Parse(value);
        }
        protected override string ConvertBack(bool value, Type targetType, object parameter, CultureInfo culture)
        {
            // Produces "True" or "False".
            return value.ToString();
        }
    }
}
