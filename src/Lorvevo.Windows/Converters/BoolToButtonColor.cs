/*
 * Picks the button background brush from application resources by a bool: true gives the primary
 * button brush, false gives the disabled one.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Lorvevo.Windows.Converters
{
    /// <summary>
    /// Convert bool to Background color button
    /// </summary>
    public class BoolToButtonColor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null && value is bool)
            {
                // The brushes are looked up in Application.Current.Resources on every call; if a
                // key resolves to something other than a SolidColorBrush, the as cast yields null.
                return ((bool)value ? Application.Current.Resources["PrimaryButtonColorBrush"] : Application.Current.Resources["PrimaryButtonDisabledColorBrush"]) as SolidColorBrush;
            }
            else
            {
                return Application.Current.Resources["PrimaryButtonDisabledColorBrush"] as SolidColorBrush;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
