using System;

namespace Lorvevo.Services
{
    /// <summary>
    /// Watches folders for the automatic backup. Each front end hands its own in (Windows: FileSystemWatcher,
    /// Mac: FSEvents). ChangesDetected carries the changed path when the platform knows it, else an empty string.
    /// </summary>
    public interface IFileSystemChangesDetector
    {
        event EventHandler<string> ChangesDetected;

        object StartDetectingForFolder(string folder);

        void StopDetectingForFolder(object watcher);
    }
}
