/*
 * Runs the current user's transfer queue on one background loop: Run reloads task and file rows
 * from the main database, closes finished tasks, picks the next waiting file and uploads or
 * downloads it through LorvevoRestClient, then starts over. When nothing can move, it waits on
 * _queueChanged, which each queue or pause message releases. A file row is stored as InProgress
 * before its transfer and with its outcome after, so a file cut off by Stop is sent again after
 * the next Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Database;
using Lorvevo.Desktop.Messages;
using Lorvevo.Models.Database;
using Lorvevo.Models.Rest;
using static Lorvevo.Models.Database.Constants;

namespace Lorvevo.Services
{
    /// <summary>
    /// The transfer queue of the logged-in user (setting user_email): the tasks and their files in the main database,
    /// sent or fetched one file at a time through the REST client. Nothing moves while the setting PAUSED is true or
    /// for a task paused in the transfers window. The queue is read again on every TransfersQueueUpdatedMessage, and
    /// PAUSED on every UpdateContextMenuMessage (sent when it changed); the events may be raised on any thread.
    /// </summary>
    public class TransfersService
    {
        /// <summary>
        /// Paused is set only when the loop finds nothing to send while PAUSED is true; Stopped
        /// covers both an idle queue and a stopped service.
        /// </summary>
        public enum TransfersState
        {
            Stopped,
            Running,
            Paused
        }

        private readonly SettingsService _appSettings;
        private readonly LorvevoRestClient _restClient;
        private readonly LorvevoCommonDatabase _database;
        /// <summary>
        /// Counts queue changes not yet handled; it starts at 0, so Run blocks until the first
        /// release.
        /// </summary>
        private readonly SemaphoreSlim _queueChanged = new SemaphoreSlim(0);
        /// <summary>
        /// Lets one LoadQueue at a time replace TransferGroups and FilesToTransfer together.
        /// </summary>
        private readonly SemaphoreSlim _loadLock = new SemaphoreSlim(1, 1);
        // Album id of each remote folder path and album name already found or created.
        private readonly Dictionary<string, string> _albumIds = new Dictionary<string, string>();
        // Name and checksum of the files of each album already looked at.
        private readonly Dictionary<string, HashSet<string>> _albumFiles = new Dictionary<string, HashSet<string>>();
        private CancellationTokenSource _cts;
        /// <summary>
        /// Row in flight; LoadQueue moves it to the fresh row object, and SetCurrentProgress writes
        /// its BytesLoaded.
        /// </summary>
        private FileToTransfer _currentFile;

        public TransfersState State { get; private set; }

        /// <summary>Every file row of the user's tasks, whatever its status.</summary>
        public List<FileToTransfer> FilesToTransfer { get; private set; } = new List<FileToTransfer>();

        public List<TransferGroup> TransferGroups { get; private set; } = new List<TransferGroup>();

        /// <summary>Part of the file in flight already sent or received, 0..1.</summary>
        public double CurrentTransferProgress { get; private set; }

        public event EventHandler StateChanged;
        public event EventHandler ProgressChanged;
        public event EventHandler CurrentTransferProgressChanged;

        public TransfersService(SettingsService appSettings, LorvevoRestClient restClient, LorvevoCommonDatabase database)
        {
            _appSettings = appSettings;
            _restClient = restClient;
            _database = database;
        }

        /// <summary>
        /// Starts working through the queue in the background; Stop ends it (after logout).
        /// </summary>
        public void Start()
        {
            // A second Start before Stop does nothing, so no handler is registered twice.
            if (_cts != null)
            {
                return;
            }
            _cts = new CancellationTokenSource();
            _albumIds.Clear();
            _albumFiles.Clear();
            WeakReferenceMessenger.Default.Register<TransfersQueueUpdatedMessage>(this, (r, m) => ((TransfersService)r).OnQueueUpdated());
            WeakReferenceMessenger.Default.Register<UpdateContextMenuMessage>(this, (r, m) => ((TransfersService)r).OnQueueUpdated());
            var ct = _cts.Token;
            // Run gets the token rather than _cts, since Stop sets _cts to null while the loop may
            // still be running.
            Task.Run(() => Run(ct));
        }

        public void Stop()
        {
            WeakReferenceMessenger.Default.UnregisterAll(this);
            // Cancelling ends the idle wait or the transfer in Run with
            // OperationCanceledException, after which Run ends.
            _cts?.Cancel();
            _cts = null;
            SetState(TransfersState.Stopped);
        }

        /// <summary>
        /// Removes every task of the user with its files.
        /// </summary>
        public async Task ClearQueues(string userEmail)
        {
            // For each task, the file rows go before the task row; the queue is reloaded once at
            // the end.
            foreach (var group in await _database.GetTransferGroups(userEmail))
            {
                await RemoveTask(group.TaskId, userEmail);
            }
            await LoadQueue();
        }

        /// <summary>
        /// Removes one task with its files.
        /// </summary>
        public async Task ClearTransfersForTask(int transferTaskId, string userEmail)
        {
            await RemoveTask(transferTaskId, userEmail);
            await LoadQueue();
        }

        private async Task RemoveTask(int transferTaskId, string userEmail)
        {
            await _database.RemoveFilesToTransferForTask(transferTaskId, userEmail);
            await _database.RemoveTransferTask(transferTaskId);
        }

        private void OnQueueUpdated()
        {
            // Release wakes Run if it is idle; the direct reload keeps the lists and
            // ProgressChanged current while a file is in flight.
            _queueChanged.Release();
            LoadQueue().SafeFireAndForget();
        }

        private async Task Run(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await LoadQueue();
                    // Closing before NextFile means a task whose last file just finished is closed
                    // on the following pass.
                    await CloseFinishedTasks();
                    var file = NextFile();
                    if (file == null)
                    {
                        // A single paused task with nothing else waiting leaves the state Stopped,
                        // not Paused.
                        SetState(_appSettings.Get("PAUSED", false) ? TransfersState.Paused : TransfersState.Stopped);
                        await _queueChanged.WaitAsync(ct);
                        // Messages that arrive before the wait ends leave extra counts; taking
                        // them off without blocking makes a burst cost one more pass, not one per
                        // message.
                        while (_queueChanged.CurrentCount > 0)
                        {
                            _queueChanged.Wait(0);
                        }
                        continue;
                    }
                    SetState(TransfersState.Running);
                    await Transfer(file, ct);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Tried again on the next change of the queue.
                    Console.WriteLine("TransfersService: " + ex);
                    // Waiting keeps a lasting error from repeating in a tight loop.
                    await _queueChanged.WaitAsync(ct);
                }
            }
        }

        private async Task LoadQueue()
        {
            await _loadLock.WaitAsync();
            try
            {
                var userEmail = UserEmail;
                var groups = await _database.GetTransferGroups(userEmail);
                var files = await _database.GetFilesToTransfer(userEmail);
                // The new row object takes the in-flight file's BytesLoaded and becomes
                // _currentFile, so progress lands on the row the lists show.
                var current = files.FirstOrDefault(x => x.Id == _currentFile?.Id);
                if (current != null)
                {
                    current.BytesLoaded = _currentFile.BytesLoaded;
                    _currentFile = current;
                }
                TransferGroups = groups;
                FilesToTransfer = files;
            }
            finally
            {
                _loadLock.Release();
            }
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        private string UserEmail => _appSettings.Get("user_email", "");

        // The first waiting file of the first task that is not paused, unless all transfers are paused.
        private FileToTransfer NextFile()
        {
            if (_appSettings.Get("PAUSED", false))
            {
                return null;
            }
            var files = FilesToTransfer;
            // Tasks come in database order and paused ones are skipped: with task A paused, B
            // holding no waiting file and C holding waiting f1 then f2, the result is f1.
            return TransferGroups.Where(x => x.Status != (int)TransferTaskStatus.Paused)
                .Select(g => files.FirstOrDefault(x => x.TransferTaskId == g.TaskId && IsWaiting(x)))
                .FirstOrDefault(x => x != null);
        }

        // A file left in progress was cut short (Stop, or the program ended): it is sent again.
        private static bool IsWaiting(FileToTransfer file) => file.Status == (int)TransferFileStatus.Waiting || file.Status == (int)TransferFileStatus.InProgress;

        // A task with no waiting file left and all its files queued is finished, with errors when a file failed.
        private async Task CloseFinishedTasks()
        {
            var files = FilesToTransfer;
            foreach (var group in TransferGroups.Where(x => !x.IsAnalysing && (x.Status == (int)TransferTaskStatus.Waiting || x.Status == (int)TransferTaskStatus.InProgress)))
            {
                var taskFiles = files.Where(x => x.TransferTaskId == group.TaskId).ToList();
                if (taskFiles.Any(IsWaiting))
                {
                    continue;
                }
                // For example, Transferred, AlreadyExist and Error give HasError, while
                // Transferred and AlreadyExist alone give Finished; a task with no files at all
                // also closes as Finished.
                var status = taskFiles.Any(x => x.Status == (int)TransferFileStatus.Error) ? TransferTaskStatus.HasError : TransferTaskStatus.Finished;
                await _database.SetTransferTaskState(group.TaskId, status, UserEmail);
                group.Status = (int)status;
            }
        }

        private async Task Transfer(FileToTransfer file, CancellationToken ct)
        {
            var group = TransferGroups.FirstOrDefault(x => x.TaskId == file.TransferTaskId);
            if (group == null)
            {
                return;
            }
            if (group.Status != (int)TransferTaskStatus.InProgress)
            {
                await _database.SetTransferTaskState(group.TaskId, TransferTaskStatus.InProgress, UserEmail);
                group.Status = (int)TransferTaskStatus.InProgress;
            }
            _currentFile = file;
            file.ErrorMessage = null;
            // Storing InProgress before the transfer is what lets IsWaiting pick the file up again
            // after an interruption.
            file.Status = (int)TransferFileStatus.InProgress;
            // Size is read from disk so that SetCurrentProgress can turn the 0..1 progress into
            // bytes.
            if (group.TransferType == (int)TransferType.Upload && File.Exists(file.FullPath))
            {
                file.Size = new FileInfo(file.FullPath).Length;
            }
            await _database.UpdateFileToTransfer(file);
            ProgressChanged?.Invoke(this, EventArgs.Empty);
            SetCurrentProgress(0);
            var progress = new ProgressReporter(SetCurrentProgress);
            try
            {
                if (group.TransferType == (int)TransferType.Upload)
                {
                    await Upload(file, progress, ct);
                }
                else
                {
                    await Download(file, progress, ct);
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Any failure other than cancellation ends as this file's error, and the loop goes
                // on with the next file.
                file.Status = (int)TransferFileStatus.Error;
                file.ErrorMessage = ex.Message;
            }
            // On cancellation nothing more is written, so the row stays InProgress in the database
            // and is retried after the next Start.
            ct.ThrowIfCancellationRequested();
            file.BytesLoaded = 0;
            _currentFile = null;
            await _database.UpdateFileToTransfer(file);
            // Only rows that name a sync database get their outcome copied there.
            if (!string.IsNullOrEmpty(file.DatabasePath))
            {
                await UpdateFileToSync(file);
            }
            SetCurrentProgress(0);
        }

        private async Task Upload(FileToTransfer file, IProgress<double> progress, CancellationToken ct)
        {
            if (!File.Exists(file.FullPath))
            {
                SetError(file, $"{file.FullPath} was not found.");
                return;
            }
            // An album id stored on the row is used as is; otherwise the album is found or
            // created.
            var albumId = string.IsNullOrEmpty(file.RemoteAlbumId) ? await GetAlbumId(file.RemoteFolderPath, file.RemoteAlbumName, ct) : file.RemoteAlbumId;
            // Taken again now: the file may have changed since it was queued.
            using (var stream = File.OpenRead(file.FullPath))
            {
                file.Checksum = Utils.GetMd5Checksum(stream);
            }
            var nameAndChecksum = file.FileName + "|" + file.Checksum;
            // Each album's contents are fetched once per run and kept as name|checksum keys.
            if (!_albumFiles.TryGetValue(albumId, out var albumFiles))
            {
                albumFiles = UtilsDesktop.GetResult(await _restClient.GetAlbumFiles(albumId, ct)).List.Select(x => x.FileName + "|" + x.Checksum).ToHashSet();
                _albumFiles[albumId] = albumFiles;
            }
            // A file with the same name and checksum already in the album is skipped; the same
            // name with other content is still sent.
            if (albumFiles.Contains(nameAndChecksum))
            {
                file.Status = (int)TransferFileStatus.AlreadyExist;
                return;
            }
            var response = await _restClient.UploadFile(albumId, file.FullPath, file.Checksum, progress, ct);
            if (response.StatusCode == HttpStatusCode.Created)
            {
                file.RemoteFileId = response.Result.FileId;
                file.Status = (int)TransferFileStatus.Transferred;
                // Added so that the same file queued again in this run counts as already existing.
                albumFiles.Add(nameAndChecksum);
            }
            else
            {
                // The album may be gone: it is looked up again next time.
                _albumIds.Clear();
                _albumFiles.Clear();
                SetError(file, response.GetResponseErrorMessage());
            }
        }

        private async Task Download(FileToTransfer file, IProgress<double> progress, CancellationToken ct)
        {
            // DownloadFile writes a .part file in this folder and renames it to the target only
            // once complete, so the folder must exist first.
            Directory.CreateDirectory(file.LocalFolderPath);
            var response = await _restClient.DownloadFile(file.RemoteFileId, file.FullPath, progress, ct);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                file.Status = (int)TransferFileStatus.Transferred;
            }
            else
            {
                SetError(file, response.GetResponseErrorMessage());
            }
        }

        private static void SetError(FileToTransfer file, string message)
        {
            file.Status = (int)TransferFileStatus.Error;
            file.ErrorMessage = message;
        }

        /// <summary>
        /// Id of the album named albumName (else the path's last part) in the remote folder path, the missing
        /// folders and album created on the way.
        /// </summary>
        private async Task<string> GetAlbumId(string remoteFolderPath, string albumName, CancellationToken ct)
        {
            // Empty parts are dropped, so doubled or trailing separators add no folders, and a
            // null path counts as empty.
            var parts = (remoteFolderPath ?? "").Split(new[] { UtilsDesktop.Separator }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // With no album name, the last part names the album and is still walked as a folder,
            // so parts [a, b] give album b inside folder b under folder a; an empty path with no
            // album name makes Last throw, which Transfer records as the file's error.
            albumName = string.IsNullOrEmpty(albumName) ? parts.Last() : albumName;
            var key = string.Join(UtilsDesktop.Separator, parts) + UtilsDesktop.Separator + albumName;
            if (_albumIds.TryGetValue(key, out var albumId))
            {
                return albumId;
            }
            string folderId = null;
            // Starting from the root (null), each part is matched by exact label among the current
            // folder's children or created; its id becomes the parent for the next part.
            foreach (var part in parts)
            {
                var folders = await _restClient.GetFolders(folderId, FoldersSorting.Label, SortDirection.Asc, ct);
                folderId = UtilsDesktop.GetResult(folders).List.FirstOrDefault(x => x.Label == part)?.FolderId
                    ?? UtilsDesktop.GetResult(await _restClient.CreateFolder(part, folderId, ct)).FolderId;
            }
            // limit -1 lists all albums of the last folder.
            var albums = await _restClient.GetLastAlbums(-1, folderId, null, FoldersSorting.Label, SortDirection.Asc, ct);
            albumId = UtilsDesktop.GetResult(albums).List.FirstOrDefault(x => x.Label == albumName)?.Albumid
                ?? UtilsDesktop.GetResult(await _restClient.CreateAlbum(albumName, folderId, ct)).Albumid;
            _albumIds[key] = albumId;
            return albumId;
        }

        // An automatic transfer also records the outcome in its folder's sync database.
        private async Task UpdateFileToSync(FileToTransfer file)
        {
            // The sync database is opened on each call and closed in finally, even when an update
            // throws.
            var syncDatabase = new SyncDatabase(file.DatabasePath);
            try
            {
                var fileToSync = await syncDatabase.GetFileToSync(file.FileToSyncId);
                if (fileToSync != null)
                {
                    // Only Error maps to an error; Transferred and AlreadyExist both count as Ok.
                    fileToSync.Status = (int)(file.Status == (int)TransferFileStatus.Error ? FileToSyncStatus.Error : FileToSyncStatus.Ok);
                    // A row with no new remote id, such as a file that already existed, keeps the
                    // recorded one.
                    fileToSync.RemoteFileId = file.RemoteFileId ?? fileToSync.RemoteFileId;
                    await syncDatabase.UpdateFileToSync(fileToSync);
                    await UtilsDesktop.UpdateFolderToSyncStatus(syncDatabase, fileToSync.FolderToSyncId, file.User);
                }
            }
            finally
            {
                await syncDatabase.Close();
            }
            WeakReferenceMessenger.Default.Send(new RefreshIconOverlayMessage(file.FullPath));
        }

        private void SetCurrentProgress(double progress)
        {
            // Reported every few kilobytes: only whole percents are passed on.
            if (progress > 0 && progress < 1 && progress - CurrentTransferProgress < 0.01)
            {
                // 0 and 1 always pass; after 0.42, a report of 0.425 is dropped and 0.431 passes,
                // and any value below the last one is dropped too.
                return;
            }
            CurrentTransferProgress = progress;
            var file = _currentFile;
            if (file != null)
            {
                // For example, 0.5 of a 2,000,000-byte file gives a BytesLoaded of 1,000,000.
                file.BytesLoaded = (long)(progress * file.Size);
            }
            CurrentTransferProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        // Reports on the transferring thread, in order (Progress<T> would post them to the thread pool).
        private class ProgressReporter : IProgress<double>
        {
            private readonly Action<double> _report;

            public ProgressReporter(Action<double> report)
            {
                _report = report;
            }

            /// <summary>
            /// Runs synchronously inside CopyWithProgress, so reports arrive in order.
            /// </summary>
            public void Report(double value) => _report(value);
        }

        private void SetState(TransfersState state)
        {
            // Listeners hear only real changes, so idle passes raise nothing.
            if (State != state)
            {
                State = state;
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
