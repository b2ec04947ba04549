/*
 * Turns a task status, passed as an int, into its localized status text, with waiting as the
 * fallback for any status not matched below.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models.Database;

namespace Lorvevo.Windows.Converters
{
    /// <summary>
    /// Converter return task status text
    /// </summary>
    internal class TaskStatusToText : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(value != null && value is int)
            {
                // The int is cast to TransferTaskStatus without a range check, so an int that
                // matches none of the listed members, or a member not listed, reaches the default
                // case.
                switch((TransferTaskStatus)value)
                {
                    case TransferTaskStatus.InProgress:
                        return DesktopStrings.transfer_folder_in_progress;
                    case TransferTaskStatus.Paused:
                        return DesktopStrings.transfer_folder_in_pause;
                    case TransferTaskStatus.Finished:
                        return DesktopStrings.transfer_folder_finished;
                    case TransferTaskStatus.HasError:
                        return DesktopStrings.transfer_window_completed_error;
                    default:
                        return DesktopStrings.transfer_folder_waiting;
                }
            }
            // Null or non-int input yields an empty string instead of the waiting text.
            return "";            
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
