/*
 * Builds the display title of a transfer group from its fields, checking the cases in a fixed
 * order so the first match wins.
 */
using System;
using System.Web;
using System.Windows;
using System.Windows.Data;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models.Database;

namespace Lorvevo.Windows.Converters
{
    /// <summary>
    /// Converter return transfer group title
    /// </summary>
    internal class GroupToGroupTitle : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything that is null or not a TransferGroup leaves this empty string as the title.
            string result = "";
            if (value != null)
            {
                TransferGroup transferGroup = value as TransferGroup;
                if (transferGroup != null)
                {
                    // Auto groups take precedence over every other case: an auto group with a
                    // TaskName of "Backup" still shows the folder prefix, a space and its
                    // FolderName.
                    if (transferGroup.Auto)
                    {
                        result = DesktopStrings.transfer_folder_folder_prefix + " " + transferGroup.FolderName;
                    }
                    else if(transferGroup.TransferType == (int)TransferType.DownloadAll)
                    {
                        // The download-all title appends the space_name setting read at conversion
                        // time, so a changed setting only appears after the binding converts
                        // again.
                        result = DesktopStrings.download_all_task_name + " " + App.AppSettings.Get<string>("space_name");                        
                    }
                    else if (!String.IsNullOrEmpty(transferGroup.TaskName))
                    {
                        result = transferGroup.TaskName;
                    }
                    else
                    {
                        result = DesktopStrings.manual_transfers;
                    }
                }
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
