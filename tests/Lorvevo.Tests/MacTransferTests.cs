/*
 * Drives the Mac program's transfer features through its screens and checks what arrived on the
 * server, using a REST client logged in as the same user. Uploads are verified by walking the
 * user's folders and albums by label with FilesAt. Downloads are verified by polling for files of
 * the expected size under the temporary home. The transfers window test seeds transfer tasks and
 * files straight into the app database, then sends TransfersQueueUpdatedMessage so the window
 * reloads. After that it exercises pause, per-row close, section removal and resume, waiting for
 * the screen to be idle between clicks.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac;
using Lorvevo.Models.Database;
using Lorvevo.Services;
using Xunit;
using static Lorvevo.Tests.MacApp;

namespace Lorvevo.Tests
{
    /// <summary>
    /// The Mac program's backup, manual upload and download, transfers window and status menu, driven through its
    /// screens; what they send is looked up on the service stand-in.
    /// </summary>
    [Collection(Name)]
    public class MacTransferTests
    {
        private readonly MacApp _app;

        public MacTransferTests(MacApp app)
        {
            _app = app;
        }

        [Fact]
        public async Task BackupPreferences_AFolderAddedSwitchedOnAndSaved_IsBackedUp()
        {
            var email = await _app.NewUser();
            var tabs = await _app.LoggedIn(email);
            var backup = Page(tabs);
            // The backup page sets its collection's data source asynchronously; adding a folder
            // before that could be lost.
            await Until(() => Outlet<NSCollectionView>(backup, "colViewSyncFolders").DataSource != null);
            var photos = _app.Photos("Garden", "rose.jpg", "tulip.png");
            // The open panel answers with the Garden folder; the test expects it to be uploaded
            // into a server folder and an album that both take its name.
            Choose(Path.GetDirectoryName(photos[0]));
            Click(backup, "btnAddFolder");
            Click(backup, "btnSwitch");
            Click(backup, "btnSave");

            var client = await _app.ClientOf(email);
            // FilesAt returns an empty array until the folder and album exist, so polling for two
            // names covers both files.
            await Until(async () => (await FilesAt(client, "Garden/Garden")).Length == 2);
        }

        [Fact]
        public async Task ManualUpload_OfFiles_IntoAFolderAndAnAlbumCreatedInThePicker()
        {
            var email = await _app.NewUser();
            var tabs = await _app.LoggedIn(email);
            Click(tabs, "btnManualMode");
            Click(Page(tabs), "btnUpload");
            // notes.txt is chosen along with the images, but only the two .jpg files are expected
            // to reach the album.
            Choose(_app.Photos("Camera", "a.jpg", "b.jpg", "notes.txt"));
            Click(Screen, "btnSelectFiles");
            var picker = Assert.IsType<AlbumSelectionViewController>(Screen);
            await Create(picker, DesktopStrings.new_folder, "Trips");
            // After creating Trips, the home button returns the picker to the root, where the new
            // folder's item is found.
            Click(Outlet<NSView>(picker, "viewNavBar"), "_homeButton");
            var trips = await Item(picker, "Trips");
            await Until(() => !picker.IsBusy);
            // Two clicks in a single mouse-down event open the folder; the waits around it let the
            // picker finish loading first.
            Press(trips, 2);
            await Until(() => !picker.IsBusy);
            await Create(picker, DesktopStrings.new_album, "Rome");
            Press(await Item(picker, "Rome"));
            Click(picker, "btnOk");

            var client = await _app.ClientOf(email);
            await Until(async () => (await FilesAt(client, "Trips/Rome")).OrderBy(n => n).SequenceEqual(new[] { "a.jpg", "b.jpg" }));
            // Starting an upload is expected to show the transfers window.
            Assert.True(TransfersWindowController.Instance.Window.IsVisible);
        }

        [Fact]
        public async Task ManualUpload_OfAFolder_MakesAFolderAndAnAlbumOfIt()
        {
            var email = await _app.NewUser();
            var tabs = await _app.LoggedIn(email);
            Click(tabs, "btnSettings");
            // Cancelling settings and reopening the window is expected to land on the main tabs
            // again, not on another screen.
            Click(Page(tabs), "btnCancel");
            AppDelegate.OpenSettingsWindow();
            tabs = Assert.IsType<MainTabViewController>(Screen);
            Click(tabs, "btnManualMode");
            Click(Page(tabs), "btnUpload");
            Choose(Path.GetDirectoryName(_app.Photos("Party", "cake.jpg", "guests.jpg")[0]));
            Click(Screen, "btnSelectFolder");
            var picker = Assert.IsType<AlbumSelectionViewController>(Screen);
            // Waiting for the add-folder item ensures the picker has loaded; OK is then pressed
            // with nothing selected.
            await Item(picker, DesktopStrings.new_folder);
            Click(picker, "btnOk");

            var client = await _app.ClientOf(email);
            await Until(async () => (await FilesAt(client, "Party/Party")).Length == 2);
            // The settings window is expected to return to the same tabs instance once the upload
            // starts.
            Assert.Same(tabs, Screen);
        }

        [Fact]
        public async Task ManualDownload_OfAnAlbum_WritesItsFiles()
        {
            var email = await _app.NewUser();
            var client = await _app.ClientOf(email);
            var album = (await client.CreateAlbum("Concert", null, CancellationToken.None)).Result;
            // Photos writes 1000 + i bytes for the i-th name, so this single file is 1000 bytes
            // long, the length checked below.
            var photo = _app.Photos("Upload", "stage.jpg")[0];
            await client.UploadFile(album.Albumid, photo, Utils.GetMd5Checksum(File.OpenRead(photo)), null, CancellationToken.None);

            var tabs = await _app.LoggedIn(email);
            Click(tabs, "btnManualMode");
            Click(Page(tabs), "btnDownload");
            var picker = Assert.IsType<AlbumSelectionViewController>(Screen);
            Press(await Item(picker, "Concert"));
            Click(picker, "btnOk");
            Click(Assert.IsType<Mac.ViewControllers.ManualDownloadsViewController>(Screen), "btnOk");

            // A manual download of an album goes straight under Downloads, without the space-name
            // level that Download all adds.
            var downloaded = Path.Combine(_app.Home, "Downloads", "Concert", "stage.jpg");
            await Until(() => File.Exists(downloaded) && new FileInfo(downloaded).Length == 1000);
        }

        [Fact]
        public async Task TransfersWindow_PauseAll_PauseTasks_RemoveASectionAndAFile_ThenResume()
        {
            var email = await _app.NewUser();
            var client = await _app.ClientOf(email);
            var album = (await client.CreateAlbum("Zoo", null, CancellationToken.None)).Result;
            await _app.LoggedIn(email);
            AppDelegate.OpenTransfersWindow();
            var transfers = (TransfersViewController)TransfersWindowController.Instance.ContentViewController;
            await Until(() => Outlet<NSView>(transfers, "_btnPause") != null);
            Click(transfers, "_btnPause");
            // The setting is stored synchronously by the click, while the service reaches Paused
            // asynchronously.
            Assert.True(AppDelegate.AppSettings.Get("PAUSED", false));
            await Until(() => AppDelegate.TransfersService.State == TransfersService.TransfersState.Paused);
            var tasks = Outlet<NSCollectionView>(transfers, "colViewTasks");
            var files = Outlet<NSCollectionView>(transfers, "colViewTransfers");

            // Closing an automatic task drops its own failed files, not those of another task.
            var auto = await AppDelegate.Database.AddTransferTask("", TransferType.Upload, true, -1, email);
            // The third argument is true for the automatic task and false for this one; both are
            // seeded with failed files only.
            var other = await AppDelegate.Database.AddTransferTask("", TransferType.Upload, false, -1, email);
            foreach (var (id, name) in new[] { (auto, "owl.jpg"), (other, "fox.jpg") })
            {
                await AppDelegate.Database.AddFileToTransfer(new FileToTransfer { TransferTaskId = id, FileToSyncId = -1, FolderToSyncId = -1, User = email, FileName = name,
                    LocalFolderPath = _app.Home, RemoteAlbumId = album.Albumid, Status = (int)Constants.TransferFileStatus.Error });
            }
            // Rows inserted directly into the database are not noticed by the screen until this
            // message asks it to reload.
            WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
            await Until(() => tasks.VisibleItems.Length == 2);
            // Set before closing, so the close goes through without a question being answered.
            AppDelegate.AppSettings.Set("DONT_ASK_REMOVE_FOLDER", true);
            TaskRow Row(int id) => tasks.VisibleItems.Cast<TaskRow>().Single(t => t.GetTaskId() == id);
            Click(Row(auto), "_btnClose");
            await Until(() => tasks.VisibleItems.Cast<TaskRow>().Select(t => t.GetTaskId()).SequenceEqual(new[] { other }) && !transfers.IsBusy);
            // Closing the automatic task removed owl.jpg and left fox.jpg, which belongs to the
            // other task.
            Assert.Equal("fox.jpg", (await AppDelegate.Database.GetFilesToTransfer(email)).Single().FileName);
            Click(Row(other), "_btnClose");
            await Until(() => tasks.VisibleItems.Length == 0 && !transfers.IsBusy);

            var taskId = await AppDelegate.Database.AddTransferTask("", TransferType.Upload, false, -1, email);
            var emptied = await AppDelegate.Database.AddTransferTask("", TransferType.Upload, false, -1, email);
            foreach (var photo in _app.Photos("Animals", "lion.jpg", "bear.jpg", "wolf.jpg"))
            {
                // wolf.jpg alone goes to the second task, so removing its only section should
                // remove that whole task.
                await AppDelegate.Database.AddFileToTransfer(new FileToTransfer { TransferTaskId = photo.EndsWith("wolf.jpg") ? emptied : taskId, FileToSyncId = -1, FolderToSyncId = -1, User = email,
                    FileName = Path.GetFileName(photo), LocalFolderPath = Path.GetDirectoryName(photo), RemoteAlbumId = album.Albumid });
            }
            WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
            await Until(() => tasks.VisibleItems.Length == 2);
            foreach (var row in tasks.VisibleItems)
            {
                Click(row, "_btnPause");
            }
            // Each row's pause acts on its own task; the test waits until every transfer group
            // reports Paused.
            await Until(() => AppDelegate.TransfersService.TransferGroups.All(g => g.Status == (int)TransferTaskStatus.Paused));

            // The task whose only section is removed goes, while the other stays queued.
            AppDelegate.AppSettings.Set("DONT_ASK_REMOVE_SECTION", true);
            Click(Row(emptied), "_btnViewFiles");
            await Until(() => files.Subviews.OfType<TransfersHeaderView>().Any());
            Click(files.Subviews.OfType<TransfersHeaderView>().First(), "_btnClose");
            await Until(() => tasks.VisibleItems.Cast<TaskRow>().Select(t => t.GetTaskId()).SequenceEqual(new[] { taskId }) && !transfers.IsBusy);
            // The remaining task's row is kept for the file view and the final resume.
            var task = tasks.VisibleItems[0];

            AppDelegate.AppSettings.Set("DONT_ASK_REMOVE_FILE", true);
            Click(task, "_btnViewFiles");
            await Until(() => files.VisibleItems.OfType<TransferRow>().Any());
            // The row keeps its file in the private _ftt field, which Outlet reaches through
            // reflection.
            var bear = files.VisibleItems.OfType<TransferRow>().First(r => Outlet<FileToTransfer>(r, "_ftt").FileName == "bear.jpg");
            Click(bear, "_btnClose");
            // Three files seeded, wolf.jpg gone with its section and bear.jpg removed, leaves only
            // lion.jpg.
            await Until(async () => (await AppDelegate.Database.GetFilesToTransfer(email)).Count == 1);

            // The screen ignores clicks while it is busy with the last one.
            await Until(() => !transfers.IsBusy);
            Click(transfers, "_btnPlay");
            await Until(() => !transfers.IsBusy);
            Click(task, "_btnPlay");
            // Resuming both globally and for the task is expected to upload only lion.jpg into the
            // root-level album Zoo.
            await Until(async () => (await FilesAt(client, "Zoo")).SequenceEqual(new[] { "lion.jpg" }));
        }

        [Fact]
        public async Task StatusMenu_PausesAndResumesTheTransfers()
        {
            await _app.LoggedIn();
            // Menu rows are custom views; each is found by the label text it shows.
            NSView Row(string title) => AppDelegate.StatusItem.Menu.Items.Select(i => i.View).Single(v => v.Subviews.OfType<NSTextField>().Any(l => l.StringValue == title));

            OnMainThread(() => Row(DesktopStrings.menu_pause_transfers).MouseUp(null));
            Assert.True(AppDelegate.AppSettings.Get("PAUSED", false));
            await Until(() => AppDelegate.TransfersService.State == TransfersService.TransfersState.Paused);

            OnMainThread(() => Row(DesktopStrings.menu_resume_transfers).MouseUp(null));
            // The default passed here is true, so the assertion proves that false was stored, not
            // that the key is missing.
            Assert.False(AppDelegate.AppSettings.Get("PAUSED", true));
            // With nothing queued, resuming is expected to leave the service Stopped rather than
            // running.
            await Until(() => AppDelegate.TransfersService.State == TransfersService.TransfersState.Stopped);
        }
    }
}
