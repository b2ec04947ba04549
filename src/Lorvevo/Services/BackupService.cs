/*
 * Keeps the backup queue in step with the user's switched-on sync folders. Start stops earlier
 * watchers, reads the preferences, registers one detector watch per existing folder and scans them
 * all; after that each detector event adds its path to a shared set, and the first event of a
 * batch schedules ScanChanges, which waits a second and scans only the folders holding those
 * paths. Scans run one at a time under _scanLock, walking each folder through ScanFolder and the
 * recursive ScanDirectory, which write FileToSync rows to the folder's sync database and
 * FileToTransfer rows to the main database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Database;
using Lorvevo.Desktop.Messages;
using Lorvevo.Models.Database;
using static Lorvevo.Models.Database.Constants;

namespace Lorvevo.Services
{
    /// <summary>
    /// Automatic backup of the logged-in user (setting user_email): while the user's sync mode is on, watches every
    /// switched-on sync folder, records its files in the folder's sync database (.lorvevo/lorvevo_transfer/syncDB.db3
    /// inside it) and queues the new and changed ones as files of the folder's automatic task.
    /// </summary>
    public class BackupService
    {
        /// <summary>
        /// Holds the sync database; its changes are ignored and it is never walked as a subfolder.
        /// </summary>
        private const string HiddenFolderName = ".lorvevo";

        // Changes closer together than this are scanned once.
        private static readonly TimeSpan ScanDelay = TimeSpan.FromSeconds(1);

        private readonly SettingsService _appSettings;
        private readonly LorvevoCommonDatabase _database;
        private readonly IFileSystemChangesDetector _detector;
        /// <summary>
        /// Lets one scan run at a time: a scan reads what is already queued and then adds to the
        /// queue, so two at once could queue the same file twice.
        /// </summary>
        private readonly SemaphoreSlim _scanLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Detector handle per watched folder, given back to StopDetectingForFolder; locked because
        /// Start and Stop can change it while a scan reads its keys.
        /// </summary>
        private readonly Dictionary<SyncFolder, object> _watchers = new Dictionary<SyncFolder, object>();
        private readonly HashSet<string> _changedPaths = new HashSet<string>();
        /// <summary>
        /// True from the first event of a batch until ScanChanges takes the batch; read and written
        /// only under the _changedPaths lock.
        /// </summary>
        private bool _scanScheduled;

        public SyncFolder CurrentSyncingFolder { get; private set; }

        /// <summary>Raised with the folder a scan starts on, and with null when the scan ends.</summary>
        public event EventHandler<SyncFolder> SyncingFolderChanged;

        public BackupService(SettingsService appSettings, LorvevoCommonDatabase database, IFileSystemChangesDetector detector)
        {
            _appSettings = appSettings;
            _database = database;
            _detector = detector;
            // One handler serves every watched folder; the folder an event belongs to is found
            // from its path in Scan.
            _detector.ChangesDetected += Detector_ChangesDetected;
        }

        /// <summary>
        /// (Re)starts the backup from the saved sync folders and preferences, then scans every watched folder.
        /// Call it after login, when the sync mode or the sync folders changed; it stops when the sync mode is off.
        /// </summary>
        public async Task Start()
        {
            // Stop runs first so a restart never keeps watchers from the previous folder list, and
            // an early return below leaves nothing watched.
            Stop();
            var userEmail = _appSettings.Get("user_email", "");
            var userPrefs = await _database.GetUserPreferences(userEmail);
            if (userPrefs == null || !userPrefs.SyncModeOn)
            {
                return;
            }
            var missing = false;
            foreach (var folder in (await _database.GetSyncFolders(userEmail)).Where(x => x.SyncOn))
            {
                // A folder whose path no longer exists gets no watcher and so is not scanned until
                // a later Start finds it.
                if (Directory.Exists(folder.LocalId))
                {
                    lock (_watchers)
                    {
                        _watchers[folder] = _detector.StartDetectingForFolder(folder.LocalId);
                    }
                }
                else
                {
                    missing = true;
                }
            }
            if (missing)
            {
                WeakReferenceMessenger.Default.Send(new RefreshSyncFoldersMessage());
            }
            // Null paths means every watched folder is scanned, which catches files added while
            // nothing was watching.
            await Scan(null);
        }

        public void Stop()
        {
            lock (_watchers)
            {
                foreach (var watcher in _watchers.Values)
                {
                    _detector.StopDetectingForFolder(watcher);
                }
                _watchers.Clear();
            }
        }

        private void Detector_ChangesDetected(object sender, string path)
        {
            // Splitting into path parts matches only a whole .lorvevo part, e.g.
            // C:\Photos\.lorvevo\lorvevo_transfer\syncDB.db3 but not C:\Photos\x.lorvevo; without
            // this, writing the sync database during a scan would raise events that start further
            // scans.
            if (path.Split('/', '\\').Contains(HiddenFolderName))
            {
                return;
            }
            lock (_changedPaths)
            {
                _changedPaths.Add(path);
                if (_scanScheduled)
                {
                    return;
                }
                _scanScheduled = true;
            }
            ScanChanges().SafeFireAndForget();
        }

        private async Task ScanChanges()
        {
            // Events in the next second join the same batch; e.g. 30 events from one copy within
            // that second give one scan.
            await Task.Delay(ScanDelay);
            List<string> paths;
            lock (_changedPaths)
            {
                paths = _changedPaths.ToList();
                // Clearing the set and the flag together under the lock means an event arriving
                // during the scan below starts a new batch instead of being lost.
                _changedPaths.Clear();
                _scanScheduled = false;
            }
            await Scan(paths);
            foreach (var path in paths)
            {
                // Sent after the scan, so each path's icon is refreshed once its sync rows are
                // written.
                WeakReferenceMessenger.Default.Send(new RefreshIconOverlayMessage(path));
            }
        }

        /// <summary>
        /// Scans the watched folders holding one of the changed paths (all of them when paths is null or a path
        /// is not known, as the Mac detector gives none).
        /// </summary>
        private async Task Scan(List<string> paths)
        {
            List<SyncFolder> folders;
            lock (_watchers)
            {
                // Example: with watched C:\A and C:\B, paths [C:\A\x.jpg] picks only C:\A, while
                // [D:\y.jpg], which lies in no watched folder, picks every folder. The list is
                // copied under the lock so Start or Stop can change _watchers during the scan.
                folders = _watchers.Keys.Where(f => paths == null || paths.Any(p => IsInFolder(p, f) || !_watchers.Keys.Any(x => IsInFolder(p, x)))).ToList();
            }
            await _scanLock.WaitAsync();
            try
            {
                var userEmail = _appSettings.Get("user_email", "");
                var queued = 0;
                foreach (var folder in folders)
                {
                    if (!Directory.Exists(folder.LocalId))
                    {
                        WeakReferenceMessenger.Default.Send(new RefreshSyncFoldersMessage());
                        continue;
                    }
                    SetSyncingFolder(folder);
                    // Per-folder try: a read failure in one folder still lets the others be
                    // scanned.
                    try
                    {
                        queued += await ScanFolder(folder, userEmail);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // A file or folder that cannot be read now is looked at again on the next change.
                        Console.WriteLine("BackupService: " + ex);
                    }
                }
                if (queued > 0)
                {
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                    WeakReferenceMessenger.Default.Send(new TransfersAddedAutoMessage());
                }
            }
            finally
            {
                // Runs even when a scan throws, so the syncing folder is reset to null and the
                // lock is freed for the next scan.
                SetSyncingFolder(null);
                _scanLock.Release();
            }
        }

        private static bool IsInFolder(string path, SyncFolder folder)
        {
            // Adding the separator keeps siblings apart: C:\Photos2\a.jpg is not in C:\Photos,
            // while C:\Photos\a.jpg and C:\Photos itself are; TrimEnd lets a LocalId ending in a
            // slash work the same.
            return path == folder.LocalId || path.StartsWith(folder.LocalId.TrimEnd('/', '\\') + Path.DirectorySeparatorChar);
        }

        private async Task<int> ScanFolder(SyncFolder folder, string userEmail)
        {
            // The same path opens the sync database and picks this folder's rows out of the main
            // queue.
            var databasePath = SyncDatabase.PathForFolder(folder.LocalId);
            // Files of the folder still in the queue (waiting or failed) are not queued again.
            var inQueue = new HashSet<int>((await _database.GetFilesToTransfer(userEmail))
                .Where(x => x.DatabasePath == databasePath && x.Status != (int)TransferFileStatus.Transferred && x.Status != (int)TransferFileStatus.AlreadyExist)
                .Select(x => x.FileToSyncId));
            var syncDatabase = new SyncDatabase(databasePath);
            new DirectoryInfo(Path.Combine(folder.LocalId, HiddenFolderName)).Attributes |= FileAttributes.Hidden;
            try
            {
                var scan = new FolderScan { Folder = folder, UserEmail = userEmail, DatabasePath = databasePath, SyncDatabase = syncDatabase, InQueue = inQueue };
                await ScanDirectory(scan, new DirectoryInfo(folder.LocalId), folder.Destination);
                // TaskId stays -1 when no file was queued, so the analysis is only finished for a
                // task this scan used.
                if (scan.TaskId >= 0)
                {
                    await UtilsDesktop.FinishAnalysis(_database, scan.TaskId, userEmail);
                }
                return scan.Queued;
            }
            finally
            {
                await syncDatabase.Close();
            }
        }

        // What a scan of one sync folder needs and finds.
        private class FolderScan
        {
            public SyncFolder Folder { get; set; }
            public string UserEmail { get; set; }
            public string DatabasePath { get; set; }
            public SyncDatabase SyncDatabase { get; set; }
            public HashSet<int> InQueue { get; set; }
            public int TaskId { get; set; } = -1;
            public int Queued { get; set; }
        }

        private async Task ScanDirectory(FolderScan scan, DirectoryInfo directory, string remoteFolderPath)
        {
            var folderToSync = await scan.SyncDatabase.GetFolderToSyncFromPath(directory.FullName, directory.Name, scan.UserEmail);
            if (folderToSync == null)
            {
                folderToSync = new FolderToSync { LocalPath = directory.FullName, Name = directory.Name, User = scan.UserEmail, Status = FileToSyncStatus.Transfer };
                await scan.SyncDatabase.SaveFolderToSync(folderToSync);
            }
            // Keyed by file name, which relies on one row per name within a folder; a second row
            // with the same name makes ToDictionary throw.
            var filesToSync = (await scan.SyncDatabase.GetFilesToSync(folderToSync.Id)).ToDictionary(x => x.FileName);
            // Hidden files are skipped and only extensions found in Utils.ImageExtensions are
            // kept, compared lower-cased, so IMG.JPG tests as .jpg.
            foreach (var file in directory.GetFiles().Where(x => !x.Attributes.HasFlag(FileAttributes.Hidden) && Utils.ImageExtensions.Contains(x.Extension.ToLowerInvariant())))
            {
                // A new name is queued; a known one is skipped when marked NotToSyncAnymore, when
                // already in the queue, or when size and UTC write time match and its status is
                // not Transfer. E.g. an Ok row of 2048 bytes is requeued once the file grows to
                // 4096 bytes.
                if (!filesToSync.TryGetValue(file.Name, out var fileToSync))
                {
                    fileToSync = new FileToSync { FolderToSyncId = folderToSync.Id, FileName = file.Name, Status = (int)FileToSyncStatus.Transfer };
                }
                else if (fileToSync.Status == (int)FileToSyncStatus.NotToSyncAnymore
                    || (fileToSync.Size == file.Length && fileToSync.LastModified == file.LastWriteTimeUtc && fileToSync.Status != (int)FileToSyncStatus.Transfer)
                    || scan.InQueue.Contains(fileToSync.Id))
                {
                    continue;
                }
                fileToSync.Size = file.Length;
                fileToSync.LastModified = file.LastWriteTimeUtc;
                fileToSync.Status = (int)FileToSyncStatus.Transfer;
                // Reads the whole file to hash it; a read failure raises an exception that Scan
                // catches per folder.
                using (var stream = file.OpenRead())
                {
                    fileToSync.Checksum = Utils.GetMd5Checksum(stream);
                }
                if (fileToSync.Id == 0)
                {
                    await scan.SyncDatabase.AddFileToSync(fileToSync);
                }
                else
                {
                    await scan.SyncDatabase.UpdateFileToSync(fileToSync);
                }
                if (scan.TaskId < 0)
                {
                    // Looked up once per folder scan: the folder's existing automatic task is
                    // reused, otherwise an Upload task marked Auto is added for it.
                    scan.TaskId = (await _database.GetTaskSyncFolder(scan.Folder.Id, scan.UserEmail))?.Id
                        ?? await _database.AddTransferTask(scan.Folder.Name, TransferType.Upload, true, scan.Folder.Id, scan.UserEmail);
                }
                await _database.AddFileToTransfer(new FileToTransfer
                {
                    TransferTaskId = scan.TaskId,
                    FileToSyncId = fileToSync.Id,
                    FolderToSyncId = folderToSync.Id,
                    User = scan.UserEmail,
                    FileName = file.Name,
                    Checksum = fileToSync.Checksum,
                    Size = file.Length,
                    LocalFolderPath = directory.FullName,
                    RemoteFolderPath = remoteFolderPath,
                    RemoteAlbumName = directory.Name,
                    DatabasePath = scan.DatabasePath,
                    CreatedDate = DateTime.UtcNow
                });
                scan.Queued++;
            }
            foreach (var subDirectory in directory.GetDirectories().Where(x => x.Name != HiddenFolderName && !x.Attributes.HasFlag(FileAttributes.Hidden)))
            {
                // Remote paths grow with the local tree: Destination D, then subfolder 2020, then
                // June gives D + Separator + 2020 + Separator + June.
                await ScanDirectory(scan, subDirectory, remoteFolderPath + UtilsDesktop.Separator + subDirectory.Name);
            }
            await UtilsDesktop.UpdateFolderToSyncStatus(scan.SyncDatabase, folderToSync.Id, scan.UserEmail);
        }

        private void SetSyncingFolder(SyncFolder folder)
        {
            // Raises the event only on a real change, so repeated nulls do not fire it again.
            if (CurrentSyncingFolder != folder)
            {
                CurrentSyncingFolder = folder;
                SyncingFolderChanged?.Invoke(this, folder);
            }
        }
    }
}
