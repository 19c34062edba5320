/*
 * Binding converter that negates a bool in both directions, so it also works for two-way bindings
 * such as enabling or hiding a view.
 */
using MvvmCross.Converters;
using System;
using System.Globalization;

namespace Led.Common.Converters
{
    public class InverseBoolConverter : MvxValueConverter<bool, bool>
    {
        protected override bool Convert(bool value, Type targetType, object parameter, CultureInfo culture)
        {
            return !value;
        }

        protected override bool ConvertBack(bool value, Type targetType, object parameter, CultureInfo culture)
        {
            return !value;
        }
    }
}
