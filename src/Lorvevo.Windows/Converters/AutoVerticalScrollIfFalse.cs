/*
 * Maps a bool binding value to a vertical ScrollBarVisibility, the inverse of the flag: true
 * disables the scrollbar and false lets it appear as needed.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;

namespace Lorvevo.Windows.Converters
{
    /// <summary>
    /// Auto VerticalScroolbar depending on bool value
    /// </summary>
    internal class AutoVerticalScrollIfFalse : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null && value is bool)
            {
                return (bool)value ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            }
            else
            {
                // Null or any non-bool value falls back to Disabled, the same result as true.
                return ScrollBarVisibility.Disabled;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
