/*
 * Binding converter that is true when the value is strictly greater than the int given as the
 * parameter.
 */
using MvvmCross.Converters;
using System;
using System.Globalization;

namespace Led.Common.Converters
{
    public class GreaterThanConverter : MvxValueConverter<int, bool>
    {
        protected override bool Convert(int value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter must be a boxed int, or the unboxing cast throws.
            var originValue = (int)parameter;
            return value > originValue;
        }
    }
}
