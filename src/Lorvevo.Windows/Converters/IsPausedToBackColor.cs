/*
 * Chooses a background brush from application resources by a paused flag: paused gives the error
 * brush, running gives the soft black brush.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Lorvevo.Windows.Converters
{
    /// <summary>
    /// Converter return background color depending on paused state
    /// </summary>
    internal class IsPausedToBackColor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(value != null && value is bool)
            {
                bool isPaused = (bool)value;
                return (isPaused ? Application.Current.Resources["ErrorColorBrush"] : Application.Current.Resources["SoftBlackBrush"]) as SolidColorBrush;
            }

            // Null or non-bool input falls through to the soft black brush, the same as not
            // paused.
            return Application.Current.Resources["SoftBlackBrush"] as SolidColorBrush;
        }

        /// <summary>
        /// ConvertBack ignores its input and returns an empty string.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
