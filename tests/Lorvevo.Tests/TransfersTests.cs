/*
 * Exercises the transfer engine, the folder backup and the download helpers end to end. Each test
 * has its own client, settings, database folder and a unique user address on the shared test
 * server. Work is queued either directly in the database or through the desktop helpers.
 * TransfersService is then started and task status is polled with WaitFor until it reaches
 * Finished or HasError. Server state is read back through the REST client, walking folder labels
 * joined by Separator. Dispose stops the backup and transfer services before it closes the
 * database and deletes the temp folder.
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
using Lorvevo.Models.Rest;
using Lorvevo.Services;
using Xunit;
using static Lorvevo.Models.Database.Constants;

namespace Lorvevo.Tests
{
    /// <summary>
    /// The transfer engine, the automatic backup and the download helpers, through the real services with a database
    /// in a temp folder and the service stand-in.
    /// </summary>
    [Collection(ServerFixture.Name)]
    public class TransfersTests : IDisposable
    {
        /// <summary>
        /// Joins folder labels in remote destination paths such as SyncFolder.Destination;
        /// AlbumFiles splits on it and drops the empty leading part.
        /// </summary>
        private const string Separator = "<-|#|->";

        private readonly CancellationToken _ct = CancellationToken.None;
        private readonly string _folder = Directory.CreateTempSubdirectory("lorvevo-transfers").FullName;
        private readonly LorvevoRestClient _client;
        private readonly SettingsService _settings;
        private readonly LorvevoCommonDatabase _database;
        private readonly TransfersService _transfers;
        /// <summary>
        /// A fresh address per test instance, so registrations on the shared server never collide
        /// with another test's user.
        /// </summary>
        private readonly string _email = $"user{Guid.NewGuid():N}@example.com";
        /// <summary>
        /// Set only by the backup test, hence the null check in Dispose.
        /// </summary>
        private BackupService _backup;

        public TransfersTests(ServerFixture server)
        {
            _client = server.NewClient(out _settings);
            _database = new LorvevoCommonDatabase(Path.Combine(_folder, "db"));
            _transfers = new TransfersService(_settings, _client, _database);
        }

        public void Dispose()
        {
            // The services stop first, so nothing is using the database while it closes and the
            // folder is deleted.
            _backup?.Stop();
            _transfers.Stop();
            _database.Close().Wait();
            Directory.Delete(_folder, true);
        }

        private async Task LogIn()
        {
            await _client.RegisterUser(_email, "secret", false, "en", _ct);
            // RegisterUser's result is not checked; a successful login shows that the account
            // exists.
            Assert.True((await _client.Login(_email, "secret", null, _ct)).Result);
        }

        private string NewFile(string folder, string name, string text)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static string Checksum(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return Utils.GetMd5Checksum(stream);
            }
        }

        /// <summary>
        /// Polls up to 300 times at 100 ms, about 30 seconds, then asserts once more, so a
        /// condition that is never met fails the test instead of hanging it.
        /// </summary>
        private static async Task WaitFor(Func<Task<bool>> condition)
        {
            for (var i = 0; i < 300 && !await condition(); i++)
            {
                await Task.Delay(100);
            }
            Assert.True(await condition());
        }

        /// <summary>
        /// Tasks are looked up per user, so the unique _email keeps the tests apart.
        /// </summary>
        private async Task<TransferTask> GetTask(int taskId) => await _database.GetTransferTask(taskId, _email);

        /// <summary>
        /// Resolves a path such as Separator+Backup+Separator+Pictures+Separator+Summer one label
        /// at a time, each GetFolders call listing the children of the previous id, starting at
        /// null for the root. A missing label or a failed listing gives an empty list, which lets
        /// WaitFor keep polling until the backup has created the folders. The album is then matched
        /// by label inside the last folder.
        /// </summary>
        private async Task<List<FileDetail>> AlbumFiles(string folderPath, string albumName)
        {
            string folderId = null;
            foreach (var part in folderPath.Split(Separator, StringSplitOptions.RemoveEmptyEntries))
            {
                folderId = (await _client.GetFolders(folderId, FoldersSorting.Label, SortDirection.Asc, _ct)).Result?.List.FirstOrDefault(x => x.Label == part)?.FolderId;
                if (folderId == null)
                {
                    return new List<FileDetail>();
                }
            }
            var album = (await _client.GetLastAlbums(-1, folderId, null, FoldersSorting.Label, SortDirection.Asc, _ct)).Result.List.FirstOrDefault(x => x.Label == albumName);
            return album == null ? new List<FileDetail>() : (await _client.GetAlbumFiles(album.Albumid, _ct)).Result.List;
        }

        private async Task<string> UploadToAlbum(string albumId, string name, string text)
        {
            // Each source file gets its own new folder, so two uploads with the same name and
            // different text, as with the x.jpg pair, don't overwrite each other.
            var path = NewFile(Path.Combine(_folder, "server", Guid.NewGuid().ToString("N")), name, text);
            // Uploads directly through the client, outside the transfer engine, and returns the
            // server's file id.
            return (await _client.UploadFile(albumId, path, Checksum(path), null, _ct)).Result.FileId;
        }

        // A manual upload task of the files, as the upload screens queue it.
        private async Task<int> QueueUpload(IEnumerable<FileToTransfer> files)
        {
            var taskId = await _database.AddTransferTask("", TransferType.Upload, false, -1, _email);
            foreach (var file in files)
            {
                // Each file is tied to the new task and user before it is stored, which is how the
                // engine and GetFilesToTransfer find it.
                file.TransferTaskId = taskId;
                file.User = _email;
                await _database.AddFileToTransfer(file);
            }
            return taskId;
        }

        private FileToTransfer UploadTo(string albumId, string path)
        {
            return new FileToTransfer { FileToSyncId = -1, FolderToSyncId = -1, FileName = Path.GetFileName(path), LocalFolderPath = Path.GetDirectoryName(path), RemoteAlbumId = albumId, CreatedDate = DateTime.UtcNow };
        }

        [Fact]
        public async Task FailedFileLeavesTheTaskWithErrorsAndAFileAlreadyThereIsNotSentAgain()
        {
            await LogIn();
            var albumId = (await _client.CreateAlbum("Album", null, _ct)).Result.Albumid;
            var kept = NewFile(_folder, "kept.jpg", "kept");
            // kept.jpg with the same text is already in the album, so the engine marks it
            // AlreadyExist instead of sending it again.
            await UploadToAlbum(albumId, "kept.jpg", "kept");
            var gone = NewFile(_folder, "gone.jpg", "gone");

            var taskId = await QueueUpload(new[] { UploadTo(albumId, kept), UploadTo(albumId, gone) });
            // Deleted after it was queued, so its upload fails and the task ends as HasError.
            File.Delete(gone);
            _transfers.Start();

            await WaitFor(async () => (await GetTask(taskId)).Status == (int)TransferTaskStatus.HasError);
            var files = await _database.GetFilesToTransfer(_email);
            Assert.Equal((int)TransferFileStatus.AlreadyExist, files.Single(x => x.FileName == "kept.jpg").Status);
            var failed = files.Single(x => x.FileName == "gone.jpg");
            Assert.Equal((int)TransferFileStatus.Error, failed.Status);
            Assert.Contains("gone.jpg", failed.ErrorMessage);
            // Only the copy uploaded beforehand is in the album; neither queued file was sent.
            Assert.Single((await _client.GetAlbumFiles(albumId, _ct)).Result.List);
        }

        [Fact]
        public async Task DownloadAllQueuesEveryFileAndWritesThemUnderUniqueNames()
        {
            await LogIn();
            var rootAlbum = (await _client.CreateAlbum("Trip", null, _ct)).Result.Albumid;
            var folderId = (await _client.CreateFolder("Trip", null, _ct)).Result.FolderId;
            var dayAlbum = (await _client.CreateAlbum("Day 1", folderId, _ct)).Result.Albumid;
            // Two files in different albums, and below, two files both named x.jpg in one album,
            // so that the download must rename one of them.
            await UploadToAlbum(rootAlbum, "cover.jpg", "cover");
            await UploadToAlbum(dayAlbum, "x.jpg", "first x");
            await UploadToAlbum(dayAlbum, "x.jpg", "second x");
            var destination = UtilsDesktop.GetUniqueFolderPath(Path.Combine(_folder, "space"));
            var taskId = await _database.AddTransferTask("", TransferType.DownloadAll, false, -1, _email, null, null, null, destination);
            var updates = 0;

            // The test expects 3 queued files, one per upload across the root album and the nested
            // one, and at least one call of the progress callback.
            var queued = await UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder(_ct, _settings, _client, _database, _transfers, null, taskId, destination, _email, () => updates++, null, 0);
            _transfers.Start();

            Assert.Equal(3, queued);
            Assert.True(updates > 0);
            await WaitFor(async () => (await GetTask(taskId)).Status == (int)TransferTaskStatus.Finished);
            // The root album and the folder share the label Trip, so the folder's content lands in
            // Trip (1), and the second x.jpg becomes x (1).jpg.
            Assert.Equal("cover", File.ReadAllText(Path.Combine(destination, "Trip", "cover.jpg")));
            var day = Path.Combine(destination, "Trip (1)", "Day 1");
            // Which x.jpg text gets the plain name isn't fixed, so the texts are compared sorted.
            Assert.Equal(new[] { "first x", "second x" }, new[] { "x.jpg", "x (1).jpg" }.Select(x => File.ReadAllText(Path.Combine(day, x))).OrderBy(x => x));
        }

        [Fact]
        public async Task InterruptedDownloadIsListedAgainWithEachFileQueuedOnce()
        {
            await LogIn();
            var albumId = (await _client.CreateAlbum("Trip", null, _ct)).Result.Albumid;
            var fileId = await UploadToAlbum(albumId, "a.jpg", "a");
            await UploadToAlbum(albumId, "b.jpg", "b");
            var taskId = await _database.AddTransferTask("Trip", TransferType.Download, false, -1, _email, null, null, albumId, Path.Combine(_folder, "Trip"));
            // a.jpg is already recorded for the task, as if an earlier run had stopped partway.
            await _database.AddFileToTransfer(new FileToTransfer { TransferTaskId = taskId, User = _email, FileName = "a.jpg", RemoteFileId = fileId });
            // The token is already cancelled, so the album analysis throws before it finishes, and
            // GetInterruptedDownloads then lists the task.
            await Assert.ThrowsAsync<InvalidOperationException>(() => UtilsDesktop.CreateTaskToDownloadAlbumFiles(new CancellationToken(true), _client, _database, _transfers, albumId, taskId, "", _email));
            var interrupted = await UtilsDesktop.GetInterruptedDownloads(_database, _email);

            await UtilsDesktop.ResumeDownloadTasks(interrupted, _settings, _client, _database, _transfers);

            Assert.Equal(new[] { taskId }, interrupted.Select(x => x.Id));
            // b.jpg is added and a.jpg is not duplicated: each file is queued once.
            Assert.Equal(new[] { "a.jpg", "b.jpg" }, (await _database.GetFilesToTransfer(_email)).Select(x => x.FileName).OrderBy(x => x));
            // After resuming, the analysis is marked finished, so the task is no longer listed as
            // interrupted.
            Assert.True((await GetTask(taskId)).AnalysisFinished);
            Assert.Empty(await UtilsDesktop.GetInterruptedDownloads(_database, _email));
        }

        [Fact]
        public async Task NewFileInAWatchedFolderIsQueuedByTheBackupAndUploaded()
        {
            await LogIn();
            var local = Path.Combine(_folder, "Pictures");
            Directory.CreateDirectory(local);
            var prefs = await _database.GetUserPreferences(_email);
            // Sync mode and the folder's SyncOn are both set before the backup starts.
            prefs.SetSyncModeOn(true);
            await _database.SaveUserPreferences(prefs);
            // The remote destination is a Separator-joined path; the new local subfolder Summer is
            // expected to appear below it as a folder and an album of the same name, which
            // AlbumFiles looks up.
            await _database.SaveSyncFolder(new SyncFolder { User = _email, Name = "Pictures", AlbumType = 2, Destination = Separator + "Backup" + Separator + "Pictures", LocalId = local, SyncOn = true });
            var syncing = new List<SyncFolder>();
            var added = 0;
            // Counts auto-queue notifications on the shared default messenger, so the registration
            // is removed once the upload has been seen.
            WeakReferenceMessenger.Default.Register<TransfersAddedAutoMessage>(this, (r, m) => added++);
            _backup = new BackupService(_settings, _database, new FolderWatcher());
            _backup.SyncingFolderChanged += (s, folder) => syncing.Add(folder);
            _transfers.Start();
            await _backup.Start();

            // Created after the backup started, so only the watcher's Created events can report
            // it.
            var photo = NewFile(Path.Combine(local, "Summer"), "beach.jpg", "beach");

            await WaitFor(async () => (await AlbumFiles(Separator + "Backup" + Separator + "Pictures" + Separator + "Summer", "Summer")).Count == 1);
            WeakReferenceMessenger.Default.Unregister<TransfersAddedAutoMessage>(this);
            // A single notification is expected, although the watcher reports both the new Summer
            // folder and the file.
            Assert.Equal(1, added);
            // SyncingFolderChanged reports the folder when syncing begins and null when it ends.
            Assert.Equal("Pictures", syncing.First().Name);
            Assert.Null(syncing.Last());
            var task = await _database.GetTaskSyncFolder((await _database.GetSyncFolders(_email)).Single().Id, _email);
            await WaitFor(async () => (await GetTask(task.Id)).Status == (int)TransferTaskStatus.Finished);
            // Each watched folder has its own sync database, found from the local path; it must
            // mark the folder Ok once the task has finished, and it is closed here because the
            // test opened it.
            var syncDatabase = new SyncDatabase(SyncDatabase.PathForFolder(local));
            Assert.Equal(FileToSyncStatus.Ok, (await syncDatabase.GetFolderToSyncFromPath(local, "Pictures", _email)).Status);
            await syncDatabase.Close();
        }

        [Fact]
        public async Task ClearingATaskRemovesItsTransfersOnly()
        {
            await LogIn();
            // The album id is never used: this test never starts the engine, so nothing is
            // uploaded.
            var cleared = await QueueUpload(new[] { UploadTo("album", NewFile(_folder, "a.jpg", "a")), UploadTo("album", NewFile(_folder, "b.jpg", "b")) });
            var other = await QueueUpload(new[] { UploadTo("album", NewFile(_folder, "c.jpg", "c")) });

            // Clearing must remove the task and its files from the database and from the service's
            // in-memory TransferGroups and FilesToTransfer, and leave the other task whole.
            await _transfers.ClearTransfersForTask(cleared, _email);

            Assert.Null(await GetTask(cleared));
            Assert.NotNull(await GetTask(other));
            Assert.Equal(new[] { other }, _transfers.TransferGroups.Select(x => x.TaskId));
            Assert.Equal(new[] { "c.jpg" }, _transfers.FilesToTransfer.Select(x => x.FileName));
            Assert.Equal(new[] { "c.jpg" }, (await _database.GetFilesToTransfer(_email)).Select(x => x.FileName));
        }

        // The test's own watcher, as the Windows one is built.
        private class FolderWatcher : IFileSystemChangesDetector
        {
            /// <summary>
            /// Raised with the full path of each created file or folder anywhere below the watched
            /// folder.
            /// </summary>
            public event EventHandler<string> ChangesDetected;

            /// <summary>
            /// Returns the watcher as an opaque handle, which StopDetectingForFolder later
            /// disposes.
            /// </summary>
            public object StartDetectingForFolder(string folder)
            {
                var watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
                watcher.Created += (s, e) => ChangesDetected?.Invoke(this, e.FullPath);
                // Events flow only once this is set, after the handler has been attached.
                watcher.EnableRaisingEvents = true;
                return watcher;
            }

            public void StopDetectingForFolder(object watcher)
            {
                ((FileSystemWatcher)watcher).Dispose();
            }
        }
    }
}
