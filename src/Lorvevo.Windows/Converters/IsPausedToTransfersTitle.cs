/*
 * Produces the transfers window title from a paused flag, appending the localized paused suffix
 * after a space when transfers are paused.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models.Database;

namespace Lorvevo.Windows.Converters
{
    /// <summary>
    /// Converter return transfers window title depending on paused state
    /// </summary>
    internal class IsPausedToTransfersTitle : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The flag must arrive boxed as a bool; a nullable bool holding a value boxes to bool
            // and passes this check.
            if (value != null && value is bool)
            {
                bool isPaused = (bool)value;
                return !isPaused ? DesktopStrings.transfer_window_title : DesktopStrings.transfer_window_title + " " + DesktopStrings.transfer_window_paused_transfers;
            }

            // Null or non-bool input yields the plain title, as if transfers were running.
            return DesktopStrings.transfer_window_title;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
