/*
 * Picks a background brush from a task status passed as an int: in-progress and finished tasks get
 * the primary brush, every other status the soft black brush.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Lorvevo.Models.Database;

namespace Lorvevo.Windows.Converters
{
    internal class TaskStatusToBgColor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(value!= null && value is int)
            {
                TransferTaskStatus transferStatus = (TransferTaskStatus)value;
                return (( transferStatus == TransferTaskStatus.InProgress || transferStatus == TransferTaskStatus.Finished) ? Application.Current.Resources["PrimaryColorBrush"] : Application.Current.Resources["SoftBlackBrush"]) as SolidColorBrush;
            }

            // Null or non-int input gets the soft black brush, matching statuses that are neither
            // in progress nor finished.
            return Application.Current.Resources["SoftBlackBrush"] as SolidColorBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
