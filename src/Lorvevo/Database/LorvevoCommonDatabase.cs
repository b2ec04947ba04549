/*
 * Serves every query on the main database through one gate. Run takes a one-slot SemaphoreSlim,
 * opens the connection (DatabaseBase creates the five tables on first use), runs one unit of work
 * and releases the slot, so calls through Run never overlap. Lock takes the same slot and keeps it
 * until Unlock. Most rows are scoped by the user's e-mail. GetTransferGroups builds the queue view
 * from the task rows plus one grouped count over the file rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lorvevo.Models.Database;
using Lorvevo.Services;
using SQLite;

namespace Lorvevo.Database
{
    /// <summary>
    /// The program's main database, <c>LorvevoSQLite.db3</c> in the application-data folder: current user,
    /// user preferences, sync folders, transfer tasks and the files to transfer.
    /// While <see cref="Lock"/> is held (a file dialog is open) every call waits until <see cref="Unlock"/>.
    /// </summary>
    public class LorvevoCommonDatabase : DatabaseBase
    {
        public const string FileName = "LorvevoSQLite.db3";

        /// <summary>
        /// The single slot, held either by one Run call or by Lock.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// This is 1 only while Lock holds the slot. Unlock's Interlocked.Exchange releases only
        /// when it reads 1, so an Unlock without a Lock, or a second Unlock, never frees a slot a
        /// Run call holds.
        /// </summary>
        private int _locked;

        public LorvevoCommonDatabase(string folder = null)
            : base(Path.Combine(folder ?? SettingsService.DefaultFolder, FileName),
                   typeof(CurrentUser), typeof(UserPreferences), typeof(SyncFolder), typeof(TransferTask), typeof(FileToTransfer))
        {
        }

        /// <summary>
        /// This waits for any running call to finish first. A second Lock before Unlock waits until
        /// that Unlock.
        /// </summary>
        public async Task Lock()
        {
            await _gate.WaitAsync();
            _locked = 1;
        }

        public void Unlock()
        {
            if (Interlocked.Exchange(ref _locked, 0) == 1)
            {
                _gate.Release();
            }
        }

        private async Task<T> Run<T>(Func<SQLiteAsyncConnection, Task<T>> work)
        {
            // Run is not re-entrant: work that called another public method of this class would
            // wait on the gate forever. Open runs inside the gate, so table creation is never
            // started twice at once.
            await _gate.WaitAsync();
            try
            {
                return await work(await Open());
            }
            finally
            {
                _gate.Release();
            }
        }

        public Task UpdateCurrentUser(string userEmail, string exeLocation)
        {
            // Id is fixed at 1, so InsertOrReplace keeps at most one current-user row and
            // overwrites it.
            return Run(db => db.InsertOrReplaceAsync(new CurrentUser { Id = 1, UserEmail = userEmail, ExeLocation = exeLocation }));
        }

        /// <summary>The user's preferences, or new ones with the defaults when none are saved yet.</summary>
        public async Task<UserPreferences> GetUserPreferences(string userEmail)
        {
            // This looks up by primary key, with the e-mail as the key value. The default object
            // returned on a miss is not stored until SaveUserPreferences.
            return await Run(db => db.FindAsync<UserPreferences>(userEmail)) ?? new UserPreferences
            {
                UserEmail = userEmail,
                DefaultDestination = "",
                DefaultDownload = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
                ShowIconStatus = true
            };
        }

        public Task SaveUserPreferences(UserPreferences preferences)
        {
            return Run(db => db.InsertOrReplaceAsync(preferences));
        }

        public Task<List<SyncFolder>> GetSyncFolders(string userEmail)
        {
            return Run(db => db.Table<SyncFolder>().Where(x => x.User == userEmail).ToListAsync());
        }

        /// <summary>Inserts a new folder (Id 0, which then gets its id) or updates a saved one.</summary>
        public Task<int> SaveSyncFolder(SyncFolder folder)
        {
            // The int is sqlite-net's count of rows written, not the folder's id.
            return Run(db => folder.Id == 0 ? db.InsertAsync(folder) : db.UpdateAsync(folder));
        }

        public Task DeleteSyncFolder(SyncFolder folder)
        {
            // This deletes by primary key only, with no user filter.
            return Run(db => db.DeleteAsync<SyncFolder>(folder.Id));
        }

        /// <summary>
        /// Adds a task, Waiting, and returns its id. <paramref name="syncFolderId"/> is -1 for a manual task.
        /// A manual upload has all its files queued by the caller, so it starts with its analysis finished.
        /// </summary>
        public Task<int> AddTransferTask(string name, TransferType type, bool auto, int syncFolderId, string userEmail, string taskName = null, string remoteFolderId = null, string remoteAlbumId = null, string destinationPath = null)
        {
            // Example: a manual Upload starts with AnalysisFinished true. An automatic upload or
            // any download starts false.
            var task = new TransferTask
            {
                Name = name,
                TransferType = type,
                Auto = auto,
                SyncFolderId = syncFolderId,
                User = userEmail,
                TaskName = taskName,
                RemoteFolderId = remoteFolderId,
                RemoteAlbumId = remoteAlbumId,
                DestinationPath = destinationPath,
                Status = (int)TransferTaskStatus.Waiting,
                AnalysisFinished = type == TransferType.Upload && !auto,
                CreatedDate = DateTime.UtcNow
            };
            // The id is read from the object after the insert has run.
            return Run(async db =>
            {
                await db.InsertAsync(task);
                return task.Id;
            });
        }

        public Task<TransferTask> GetTransferTask(int taskId, string userEmail)
        {
            // The user filter makes another user's task id return null.
            return Run(db => db.Table<TransferTask>().Where(x => x.Id == taskId && x.User == userEmail).FirstOrDefaultAsync());
        }

        public Task<List<TransferTask>> GetTransferTasks(string userEmail)
        {
            return Run(db => db.Table<TransferTask>().Where(x => x.User == userEmail).OrderBy(x => x.Id).ToListAsync());
        }

        /// <summary>The automatic task of a sync folder, or null.</summary>
        public Task<TransferTask> GetTaskSyncFolder(int syncFolderId, string userEmail)
        {
            return Run(db => db.Table<TransferTask>().Where(x => x.SyncFolderId == syncFolderId && x.Auto && x.User == userEmail).FirstOrDefaultAsync());
        }

        public Task SetTransferTaskState(int taskId, TransferTaskStatus state, string userEmail)
        {
            // A raw UPDATE. An id and user that match no row change nothing and raise no error.
            return Run(db => db.ExecuteAsync("UPDATE TransferTask SET Status = ? WHERE Id = ? AND User = ?", (int)state, taskId, userEmail));
        }

        public Task UpdateTransferTask(TransferTask task)
        {
            return Run(db => db.UpdateAsync(task));
        }

        public Task RemoveTransferTask(int taskId)
        {
            // This deletes the task row only, with no user filter. Its files are removed by the
            // methods below.
            return Run(db => db.DeleteAsync<TransferTask>(taskId));
        }

        /// <summary>Adds a queued file and returns its id.</summary>
        public Task<int> AddFileToTransfer(FileToTransfer file)
        {
            return Run(async db =>
            {
                await db.InsertAsync(file);
                return file.Id;
            });
        }

        public Task UpdateFileToTransfer(FileToTransfer file)
        {
            return Run(db => db.UpdateAsync(file));
        }

        /// <summary>Every queued file of the user, in the order they were added.</summary>
        public Task<List<FileToTransfer>> GetFilesToTransfer(string userEmail)
        {
            return Run(db => db.Table<FileToTransfer>().Where(x => x.User == userEmail).OrderBy(x => x.Id).ToListAsync());
        }

        public Task RemoveFileToTransfer(int fileToTransferId)
        {
            return Run(db => db.DeleteAsync<FileToTransfer>(fileToTransferId));
        }

        public Task RemoveFilesToTransferForTask(int taskId, string userEmail)
        {
            // This deletes every file of the task for that user, whatever its status.
            return Run(db => db.ExecuteAsync("DELETE FROM FileToTransfer WHERE TransferTaskId = ? AND User = ?", taskId, userEmail));
        }

        /// <summary>Removes the task's files in error (<paramref name="errorFiles"/> true) or all its other files.</summary>
        public Task RemoveFilesToTransferForTaskAndStatus(int taskId, bool errorFiles, string userEmail)
        {
            // Example: errorFiles true builds "Status = ?", which deletes only Error rows. False
            // builds "Status <> ?", which deletes every other row of the task.
            var sql = "DELETE FROM FileToTransfer WHERE TransferTaskId = ? AND User = ? AND Status " + (errorFiles ? "=" : "<>") + " ?";
            return Run(db => db.ExecuteAsync(sql, taskId, userEmail, (int)Constants.TransferFileStatus.Error));
        }

        /// <summary>The user's tasks as the queue shows them, with the counts of their files by status.</summary>
        public async Task<List<TransferGroup>> GetTransferGroups(string userEmail)
        {
            // Tasks and counts come from two separate Run calls, so a change made between them can
            // make the counts differ from the task list.
            var tasks = await GetTransferTasks(userEmail);
            // One row per task and status, with the number of files in it. The aliases match
            // StatusCount's properties.
            var counts = await Run(db => db.QueryAsync<StatusCount>("SELECT TransferTaskId, Status, COUNT(*) AS Count FROM FileToTransfer WHERE User = ? GROUP BY TransferTaskId, Status", userEmail));
            return tasks.Select(task =>
            {
                var files = counts.Where(x => x.TransferTaskId == task.Id).ToList();
                // This sums the grouped counts whose status is in the given set. An empty set, or
                // a task with no files, gives 0.
                int Count(params Constants.TransferFileStatus[] statuses) => files.Where(x => statuses.Contains((Constants.TransferFileStatus)x.Status)).Sum(x => x.Count);
                var total = files.Sum(x => x.Count);
                // AlreadyExist counts as done, the same as Transferred.
                var done = Count(Constants.TransferFileStatus.Transferred, Constants.TransferFileStatus.AlreadyExist);
                // Progress is in tenths of a percent, using integer division. Example: 3 done of 8
                // gives 3000 / 8 = 375, shown as "37%". A task with no files gives 0 instead of
                // dividing by zero.
                var progress = total == 0 ? 0 : done * 1000 / total;
                return new TransferGroup
                {
                    TaskId = task.Id,
                    TransferType = (int)task.TransferType,
                    Auto = task.Auto,
                    FolderName = task.Name,
                    TaskName = task.TaskName,
                    Status = task.Status,
                    TotalFiles = total,
                    CurrentFileTransferring = done,
                    ErrorFiles = Count(Constants.TransferFileStatus.Error),
                    WaitingFiles = Count(Constants.TransferFileStatus.Waiting, Constants.TransferFileStatus.InProgress),
                    Progress = progress,
                    Percentage = $"{progress / 10}%",
                    IsAnalysing = !task.AnalysisFinished
                };
            }).ToList();
        }

        /// <summary>
        /// The row shape for the grouped count query. sqlite-net maps its columns by property name.
        /// </summary>
        private class StatusCount
        {
            public int TransferTaskId { get; set; }

            public int Status { get; set; }

            public int Count { get; set; }
        }
    }
}
