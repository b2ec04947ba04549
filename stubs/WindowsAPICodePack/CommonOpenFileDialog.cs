/*
 * Stand-in for CommonOpenFileDialog of the Windows API Code Pack Shell, which NuGet does not serve
 * here. Only the members the program calls; the dialog itself is WPF's own OpenFolderDialog (folder
 * picker) or OpenFileDialog.
 */
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }

        public bool Multiselect { get; set; }

        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                var folderDialog = new OpenFolderDialog { Multiselect = Multiselect };
                if (folderDialog.ShowDialog() != true)
                {
                    return CommonFileDialogResult.Cancel;
                }
                FileName = folderDialog.FolderName;
                return CommonFileDialogResult.Ok;
            }

            var fileDialog = new OpenFileDialog { Multiselect = Multiselect };
            if (fileDialog.ShowDialog() != true)
            {
                return CommonFileDialogResult.Cancel;
            }
            FileName = fileDialog.FileName;
            return CommonFileDialogResult.Ok;
        }
    }
}
