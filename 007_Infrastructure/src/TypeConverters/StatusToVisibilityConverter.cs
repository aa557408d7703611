/*
 * Shows a bound element only when the bound status string equals the converter parameter string,
 * and converts one way only.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Infrastructure.TypeConverters
{
    /// <summary>
    /// This is a status to visibility converter
    /// </summary>
    public class StatusToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var status = parameter as string;
            var workFlowStatus = value as string;

            // This is ordinal string equality. If neither value nor parameter is a string, both
            // casts give null, they compare equal, and the element is visible.
            if (workFlowStatus == status)
            {
                return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
