/*
 * Stand-in for CommonOpenFileDialog of the Windows API Code Pack Shell, which NuGet does not serve
 * here. Only the members the program calls, as a folder picker; the dialog itself is WPF's own
 * OpenFolderDialog.
 */
using System;
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok = 1,
        Cancel = 2
    }

    public class CommonOpenFileDialog : IDisposable
    {
        public bool IsFolderPicker { get; set; }

        public bool Multiselect { get; set; }

        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            var folderDialog = new OpenFolderDialog { Multiselect = Multiselect };
            if (folderDialog.ShowDialog() != true)
            {
                return CommonFileDialogResult.Cancel;
            }
            FileName = folderDialog.FolderName;
            return CommonFileDialogResult.Ok;
        }

        // Disposable as the Code Pack's dialog is; WPF's dialog holds nothing to release.
        public void Dispose()
        {
        }
    }
}
