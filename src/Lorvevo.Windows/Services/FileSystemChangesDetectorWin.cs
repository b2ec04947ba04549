/*
 * Watches a folder and all its subfolders for created, deleted and renamed entries, and reports
 * the full path of each one through ChangesDetected. StartDetectingForFolder returns the watcher
 * as an opaque handle. The caller must pass that handle back to StopDetectingForFolder, which
 * unhooks the handlers and disposes the watcher.
 */
using System;
using System.IO;

namespace Lorvevo.Windows.Services
{
    class FileSystemChangesDetectorWin : Lorvevo.Services.IFileSystemChangesDetector
    {
        public event EventHandler<string> ChangesDetected;

        public FileSystemChangesDetectorWin()
        {
        }

        public object StartDetectingForFolder(string folder)
        {
            // FileSystemWatcher throws ArgumentException when the folder does not exist, and this
            // method does not catch it.
            FileSystemWatcher watcher = new FileSystemWatcher(folder);
            watcher.NotifyFilter = NotifyFilters.LastAccess
                 | NotifyFilters.LastWrite
                 | NotifyFilters.FileName
                 | NotifyFilters.DirectoryName
                 | NotifyFilters.Attributes
                 | NotifyFilters.Size
                 | NotifyFilters.CreationTime
                 | NotifyFilters.Security;
            // A single handler serves all three events, so subscribers cannot tell a creation from
            // a deletion or a rename.
            watcher.Created += Watcher_Changed;
            watcher.Deleted += Watcher_Changed;
            watcher.Renamed += Watcher_Changed;
            watcher.IncludeSubdirectories = true;
            watcher.EnableRaisingEvents = true;
            return watcher;
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // The watcher raises its events on thread-pool threads. For a rename, FullPath is the
            // new path.
            this.ChangesDetected?.Invoke(this, e.FullPath);
        }

        public void StopDetectingForFolder(object watcher)
        {
            // A null handle or any other object type is ignored.
            var fileWatcher = watcher as FileSystemWatcher;
            if (fileWatcher != null)
            {
                fileWatcher.Created -= Watcher_Changed;
                fileWatcher.Deleted -= Watcher_Changed;
                fileWatcher.Renamed -= Watcher_Changed;
                fileWatcher.EnableRaisingEvents = false;
                fileWatcher.Dispose();
            }
        }
    }
}
