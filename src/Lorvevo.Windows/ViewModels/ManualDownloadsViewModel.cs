/*
 * Sets up download transfers for folders and albums selected elsewhere. Callers pass in the source
 * path and the selected lists through the setters, and the target folder starts from the current
 * user's default download preference. The download command leaves the page and records one
 * transfer task per selection in the database under a unique local folder. It then runs the queued
 * download jobs one after another, sending a queue-updated message after each and a no-files
 * message when none were added. The edit command lets the user pick another target folder while
 * the database is locked.
 */
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Rest;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lorvevo.Windows.ViewModels {

    class ManualDownloadsViewModel : BaseViewModel {
        string _sourcePath;
        List<AlbumColumn> _selectedAlbums;
        List<FolderColumn> _selectedFolders;

        string _downloadFolder;

        public Command DownloadCommand { get; private set; }
        public Command CancelCommand { get; private set; }
        public Command EditCommand { get; private set; }

        public string DownloadFolder {
            get { return _downloadFolder; }
            set { SetProperty(ref _downloadFolder, value); }
        }

        public ManualDownloadsViewModel()
            : base() {
            DownloadCommand = new Command(() => OnDownload().SafeFireAndForget());
            EditCommand = new Command(OnEdit);
            CancelCommand = new Command(OnCancel);
            Init().SafeFireAndForget();
        }

        /// <summary>
        /// Runs unawaited from the constructor, so DownloadFolder is filled in only after the
        /// constructor has returned.
        /// </summary>
        async Task Init() {
            var currentPrefs = await App.GetCurrentUserPrefs();
            DownloadFolder = currentPrefs.DefaultDownload;
        }

        /// <summary>
        /// The source path and both selection lists must be set before the download command runs,
        /// since OnDownload enumerates them directly.
        /// </summary>
        public void SetSourcePath(string sourcePath) {
            _sourcePath = sourcePath;
        }

        public void SetSelectedAlbums(List<AlbumColumn> selectedAlbums) {
            _selectedAlbums = selectedAlbums;
        }

        public void SetSelectedFolders(List<FolderColumn> selectedFolders) {
            _selectedFolders = selectedFolders;
        }

        private async Task OnDownload() {
            if(IsBusy) return;
            IsBusy = true;

            try {
                // A source separate from the base class's, so GetCancellationToken or Dispose on
                // this view model does not cancel these transfers.
                var ct = new CancellationTokenSource().Token;
                var userPrefs = await App.GetCurrentUserPrefs();
                // Shared across both loops so every GetUniqueName call in this run sees the same
                // list.
                List<string> uniquePaths = new List<string>();

                // Leaves this page, then one more page back when there is one, before any transfer
                // is queued.
                Navigation.GoBack();
                if(Navigation.CanGoBack) Navigation.GoBack();

                int filesAdded = 0;

                List<Func<Task<int>>> transfersTasks = new List<Func<Task<int>>>();

                Action updateQueueCallback = () => {
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                };

                foreach(var selectedFolder in _selectedFolders) {
                    var labelTransfer = DesktopStrings.transfer_folder_folder_prefix + " " + selectedFolder.Label;
                    var sourceFolder = _sourcePath + selectedFolder.Label;
                    // Only the text after the last "<-|#|->" marker is used, URL-unescaped and
                    // cleaned of invalid characters; e.g. a label "a<-|#|->My%20Photos" gives the
                    // folder "My Photos" under DownloadFolder.
                    var downloadFolder = System.IO.Path.Combine(DownloadFolder, UtilsDesktop.ReplaceInvalidFileNameChars(Uri.UnescapeDataString(sourceFolder.Split(new[] { "<-|#|->" }, StringSplitOptions.None).Last())));
                    // The name passes the uniqueness helpers in the order folder, list, folder, so
                    // whatever the list check returns is checked again by the folder helper.
                    downloadFolder = UtilsDesktop.GetUniqueFolderPath(downloadFolder);
                    downloadFolder = UtilsDesktop.GetUniqueName(uniquePaths, downloadFolder);
                    downloadFolder = UtilsDesktop.GetUniqueFolderPath(downloadFolder);
                    // The task row is created now, before any file is fetched, so its id exists
                    // for the job; folder tasks carry the folder id and no album id.
                    var transferTaskId = await App.Database.AddTransferTask("", Models.Database.TransferType.Download, false, -1, userPrefs.UserEmail, labelTransfer, selectedFolder.Id, null, downloadFolder);
                    // Only wraps the call; nothing downloads until the loop after the transfers
                    // view is opened.
                    Func<Task<int>> transferTask = () => {
                        return UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder(ct, App.AppSettings, App.RestClient, App.Database, App.TransfersService, selectedFolder.Id, transferTaskId, downloadFolder, userPrefs.UserEmail, updateQueueCallback);
                    };
                    transfersTasks.Add(transferTask);
                }

                foreach(var selectedAlbum in _selectedAlbums) {
                    var labelTransfer = DesktopStrings.transfer_album_album_prefix + " " + selectedAlbum.Label;
                    var sourceFolder = _sourcePath + selectedAlbum.Label;
                    var downloadFolder = System.IO.Path.Combine(DownloadFolder, UtilsDesktop.ReplaceInvalidFileNameChars(Uri.UnescapeDataString(sourceFolder.Split(new[] { "<-|#|->" }, StringSplitOptions.None).Last())));
                    downloadFolder = UtilsDesktop.GetUniqueFolderPath(downloadFolder);
                    downloadFolder = UtilsDesktop.GetUniqueName(uniquePaths, downloadFolder);
                    downloadFolder = UtilsDesktop.GetUniqueFolderPath(downloadFolder);
                    // Album tasks mirror folder tasks: no folder id, with the album id set.
                    var transferTaskId = await App.Database.AddTransferTask("", Models.Database.TransferType.Download, false, -1, userPrefs.UserEmail, labelTransfer, null, selectedAlbum.Id, downloadFolder);
                    Func<Task<int>> transferTask = () => {
                        return UtilsDesktop.CreateTaskToDownloadAlbumFiles(ct, App.RestClient, App.Database, App.TransfersService, selectedAlbum.Id, transferTaskId, downloadFolder, userPrefs.UserEmail);
                    };
                    transfersTasks.Add(transferTask);
                }

                // The transfers view is shown and the queue refreshed once every task row exists,
                // before any download starts.
                NotifyIconViewModel.Instance?.ShowTransfersCommand.Execute(null);
                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());

                // Jobs are awaited one at a time, and filesAdded sums the counts they return; e.g.
                // jobs returning 3 and 0 give 3, so no no-files message is sent.
                foreach(Func<Task<int>> transferTask in transfersTasks) {
                    filesAdded += await transferTask();
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                }

                if(filesAdded == 0)
                    WeakReferenceMessenger.Default.Send(new NoFilesFoundToDownloadMessage());
            }
            catch(Exception ex) {
                App.Analytics.LogException("ManualDownloadsViewModel.OnDownload", ex);
            }
            finally {
                IsBusy = false;
            }
        }

        private async void OnEdit() {
            if(IsBusy) return;
            IsBusy = true;

            try {
                // The database stays locked for the whole dialog, and the finally block unlocks it
                // even if the dialog throws.
                await App.Database.Lock();
                using var dlg = new FolderBrowserDialog() {
                    ShowNewFolderButton = true
                };
                dlg.ShowDialog();
                if(!string.IsNullOrEmpty(dlg.SelectedPath)) {
                    var chosenFolder = dlg.SelectedPath;
                    // When the returned path is not an existing directory, the most recently
                    // written folder under its parent is used instead.
                    if(!System.IO.Directory.Exists(chosenFolder)) {
                        chosenFolder = System.IO.Directory.GetParent(chosenFolder).GetDirectories().OrderByDescending(d => d.LastWriteTimeUtc).First().FullName;
                    }
                    DownloadFolder = chosenFolder;
                }
            }
            catch(Exception ex) {
                App.Analytics.LogException("ManualDownloadsViewModel.OnEdit", ex);
            }
            finally {
                App.Database.Unlock();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Steps back only one page, unlike the download command.
        /// </summary>
        private void OnCancel() {
            if(IsBusy) return;
            IsBusy = true;

            try {
                Navigation.GoBack();
            }
            catch(Exception ex) {
                App.Analytics.LogException("ManualDownloadsViewModel.OnCancel", ex);
            }
            finally {
                IsBusy = false;
            }
        }
    }
}
