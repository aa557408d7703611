/*
 * A WPF binding converter that passes values through unchanged in both directions.
 */
using System;
using System.Windows.Data;

namespace Infrastructure.TypeConverters
{
    public class NullConverter : IValueConverter
    {
        /// <summary>
        /// Target type, parameter and culture are ignored, so the binding receives the value as is.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
