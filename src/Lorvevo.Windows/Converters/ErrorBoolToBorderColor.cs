/*
 * Chooses a border brush from application resources by an error flag: true gives the error brush,
 * false the primary brush.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Lorvevo.Windows.Converters
{
    /// <summary>
    /// Convert error bool to border color
    /// </summary>
    public class ErrorBoolToBorderColor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null && value is bool)
            {
                return ((bool)value ? Application.Current.Resources["ErrorColorBrush"] : Application.Current.Resources["PrimaryColorBrush"]) as SolidColorBrush;
            }
            else
            {
                // Null or non-bool input is treated like no error, so the border keeps the primary
                // brush.
                return Application.Current.Resources["PrimaryColorBrush"] as SolidColorBrush;
            }
        }

        /// <summary>
        /// ConvertBack ignores its arguments and returns an empty string.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
