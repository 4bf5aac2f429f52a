/*
 * Lets radio buttons bind to an enum property. Convert is true when the value's name matches the
 * parameter, ignoring case. ConvertBack parses the parameter only for a checked button. Otherwise
 * it returns Binding.DoNothing, so unchecking never changes the source.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SimpleImageConverter
{
    public class EnumToBooleanConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value == null || parameter == null) return false;
            return value.ToString()!.Equals(parameter.ToString(), StringComparison.InvariantCultureIgnoreCase);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool b && b && parameter != null)
            {
                return Enum.Parse(targetType, parameter.ToString()!, true);
            }
            return Binding.DoNothing;
        }
    }
}
