/*
 * Shows an element unless its int value equals the integer given as the converter parameter
 * string.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Lorvevo.Windows.Converters
{
    /// <summary>
    /// Convert int to visibility, hidden when equal to parameter
    /// </summary>
    internal class VisibleIfIntIsNot : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
			int mValueToCompare;

			// The parameter must be a string that parses as an int; for value 3 with parameter "3"
			// the result is Hidden, with "5" Visible, and a missing or unparsable parameter gives
			// Hidden.
			if (value != null && value is int && parameter is string && int.TryParse((string)parameter, out mValueToCompare))
			{
				return (int)value == mValueToCompare ? Visibility.Hidden : Visibility.Visible;
			}

            return Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return 0;
        }
    }
}
