/*
 * Tests for the transfer database and the per-folder sync database, each run against its own
 * temporary folder. Every test builds state through the public database calls and reads it back
 * through others, such as adding a task and its files and then checking the transfer group or file
 * list the database reports. Dispose closes the database before the folder is removed, so tests
 * leave no files behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lorvevo.Database;
using Lorvevo.Models.Database;
using Xunit;

namespace Lorvevo.Tests
{
    public class DatabaseTests : IDisposable
    {
        private const string User = "jane@example.com";
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh folder and a fresh
        /// database.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "lorvevo-db-" + Guid.NewGuid().ToString("N"));
        private readonly LorvevoCommonDatabase _db;

        public DatabaseTests()
        {
            _db = new LorvevoCommonDatabase(_folder);
        }

        public void Dispose()
        {
            // The database is closed and waited on before the delete, so the delete does not meet
            // files the database may still hold open.
            _db.Close().Wait();
            Directory.Delete(_folder, true);
        }

        private Task<int> AddFile(int taskId, Constants.TransferFileStatus status, string user = User)
        {
            // Every file gets the same name and the test folder. The returned id is what tests
            // compare against later.
            return _db.AddFileToTransfer(new FileToTransfer { TransferTaskId = taskId, User = user, FileName = "photo.jpg", LocalFolderPath = _folder, Status = (int)status, CreatedDate = DateTime.UtcNow });
        }

        [Fact]
        public async Task TaskWithFilesIsReadBackAsATransferGroupWithItsCounts()
        {
            var taskId = await _db.AddTransferTask("", TransferType.Upload, false, -1, User, "Holidays");
            await AddFile(taskId, Constants.TransferFileStatus.Transferred);
            await AddFile(taskId, Constants.TransferFileStatus.AlreadyExist);
            await AddFile(taskId, Constants.TransferFileStatus.Error);
            await AddFile(taskId, Constants.TransferFileStatus.Waiting);
            // This file belongs to another user, so it must not appear in this user's group
            // counts.
            await AddFile(taskId, Constants.TransferFileStatus.Waiting, "someone@example.com");
            await _db.SetTransferTaskState(taskId, TransferTaskStatus.InProgress, User);

            var group = Assert.Single(await _db.GetTransferGroups(User));

            Assert.Equal(taskId, group.TaskId);
            Assert.Equal((int)TransferType.Upload, group.TransferType);
            Assert.Equal("Holidays", group.TaskName);
            Assert.Equal((int)TransferTaskStatus.InProgress, group.Status);
            // Of the four files for this user, the test expects the Transferred and AlreadyExist
            // files to both count as done (2), with one error and one waiting.
            Assert.Equal((4, 2, 1, 1), (group.TotalFiles, group.CurrentFileTransferring, group.ErrorFiles, group.WaitingFiles));
            // With 2 of 4 files done, the test expects a Progress of 500 shown as "50%".
            Assert.Equal((500, "50%"), (group.Progress, group.Percentage));
            Assert.False(group.IsAnalysing);
        }

        [Fact]
        public async Task DownloadTaskIsAnalysingUntilItsAnalysisIsMarkedFinished()
        {
            var taskId = await _db.AddTransferTask("", TransferType.DownloadAll, false, -1, User, null, null, null, _folder);
            // A download task whose analysis has not been marked finished is expected to report
            // IsAnalysing.
            Assert.True(Assert.Single(await _db.GetTransferGroups(User)).IsAnalysing);

            var task = await _db.GetTransferTask(taskId, User);
            task.AnalysisFinished = true;
            await _db.UpdateTransferTask(task);

            var group = Assert.Single(await _db.GetTransferGroups(User));
            Assert.False(group.IsAnalysing);
            // A task with no files is expected to give zero progress rather than fail.
            Assert.Equal((0, 0), (group.TotalFiles, group.Progress));
        }

        [Fact]
        public async Task RemovingATasksErrorFilesLeavesItsOtherFilesAndOtherTasks()
        {
            var taskId = await _db.AddTransferTask("", TransferType.Upload, false, -1, User);
            var otherTaskId = await _db.AddTransferTask("", TransferType.Upload, false, -1, User);
            var waiting = await AddFile(taskId, Constants.TransferFileStatus.Waiting);
            await AddFile(taskId, Constants.TransferFileStatus.Error);
            var otherError = await AddFile(otherTaskId, Constants.TransferFileStatus.Error);

            // With true, only the task's error files go. The waiting file and the other task's
            // error file stay, compared in id order.
            await _db.RemoveFilesToTransferForTaskAndStatus(taskId, true, User);
            Assert.Equal(new[] { waiting, otherError }, (await _db.GetFilesToTransfer(User)).Select(x => x.Id));

            // With false, the task's remaining files go, and the other task's error file still
            // stays.
            await _db.RemoveFilesToTransferForTaskAndStatus(taskId, false, User);
            Assert.Equal(new[] { otherError }, (await _db.GetFilesToTransfer(User)).Select(x => x.Id));
        }

        [Fact]
        public async Task LockHoldsDatabaseWorkUntilUnlocked()
        {
            _db.Unlock();
            await _db.Lock();
            var read = _db.GetSyncFolders(User);
            await Task.Delay(200);
            // After 200 ms the read has still not finished, which shows it is held by the lock
            // taken above.
            Assert.False(read.IsCompleted);

            _db.Unlock();
            // The ten-second limit makes a read that never resumes fail the test instead of
            // hanging it. No sync folders were added, so the result is empty.
            Assert.Empty(await read.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task FolderOfASyncDatabaseIsFoundByPathNameAndUser_WhileOtherReadersOfTheFileOpenAndClose()
        {
            var photos = Path.Combine(_folder, "Photos");
            var syncDb = new SyncDatabase(SyncDatabase.PathForFolder(photos));
            try
            {
                await syncDb.SaveFolderToSync(new FolderToSync { LocalPath = photos, Name = "Photos", User = User, Status = FileToSyncStatus.Ok });
                // The transfers and the backup pane open and close the same file while a scan reads it.
                var reads = Task.Run(async () => { for (var j = 0; j < 1000; j++) await syncDb.GetFoldersToSync(User); });
                for (var i = 0; i < 50; i++)
                {
                    var other = new SyncDatabase(SyncDatabase.PathForFolder(photos));
                    // Each new handle must see the one saved folder despite the concurrent reads.
                    Assert.Single(await other.GetFoldersToSync(User));
                    await other.Close();
                }
                await reads;

                Assert.Equal(FileToSyncStatus.Ok, (await syncDb.GetFolderToSyncFromPath(photos, "Photos", User)).Status);
                Assert.Null(await syncDb.GetFolderToSyncFromPath(photos, "Photos", "someone@example.com"));
                // The test expects the sync database file under the folder's own
                // .lorvevo/lorvevo_transfer subfolder.
                Assert.True(File.Exists(Path.Combine(photos, ".lorvevo", "lorvevo_transfer", "syncDB.db3")));
            }
            finally
            {
                // Closed in finally, so the file is released even when an assertion fails, before
                // Dispose deletes the folder.
                await syncDb.Close();
            }
        }
    }
}
