/*
 * True when the string's length equals the int parameter.
 */
using MvvmCross.Converters;
using System;
using System.Globalization;

namespace Led.Common.Converters
{
    public class StringLengthEqualToConverter : MvxValueConverter<string, bool>
    {
        protected override bool Convert(string value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or whitespace-only text returns false before the parameter is read.
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var originValue = (int)parameter;
            return value.Length == originValue;
        }
    }
}
