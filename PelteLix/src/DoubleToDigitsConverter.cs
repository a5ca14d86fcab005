/*
 * A binding converter that truncates a double toward zero into a Digits value, so 7.9 becomes 7.
 * Input that is not a double gives null, and ConvertBack returns the integer as a double.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PelteLix
{
    public class DoubleToDigitsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is double? (Digits)((int)(double)value) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (double)((int)value);
        }
    }
}
