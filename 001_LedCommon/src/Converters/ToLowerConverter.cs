/*
 * Lower-cases bound text with the current culture.
 */
using MvvmCross.Converters;
using System;
using System.Globalization;

namespace Led.Common.Converters
{
    public class ToLowerConverter : MvxValueConverter<string, string>
    {
        protected override string Convert(string value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, empty or whitespace text is returned as it is.
            if (string.IsNullOrWhiteSpace(value))
                return value;
            else
                return value.ToLower();
        }
    }
}
