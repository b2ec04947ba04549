/*
 * Lets the user pick images to upload and queues them as upload transfers in the database once a
 * destination is chosen on an album-selection page. Images can come from the file picker, the
 * folder picker, or requests handed to SetUploadRequests. Loose files go through the
 * ChooseDestination overload that takes paths and targets an album. Folder trees go through the
 * overload that takes FileToTransfer rows and targets a folder. Both picker commands share the
 * IsBusy guard and hold the database lock while the dialog is open, and either overload raises the
 * no-images popup when nothing qualifies.
 */
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Windows.Pages;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Command = Microsoft.Maui.Controls.Command;

namespace Lorvevo.Windows.ViewModels
{
    internal class ManualModeViewModel : BaseViewModel
    {
        /// <summary>
        /// Last list given to SetUploadRequests; it is only read inside that method.
        /// </summary>
        private List<ExplorerUploadRequests> _requests;
        /// <summary>
        /// Set to true once a non-empty request list arrives and never reset here. OnCancel then
        /// closes the settings window instead of navigating back. Only the file-list
        /// ChooseDestination forwards it to the selection page through SetDontGoBack.
        /// </summary>
        private bool _dontGoBack;
        private bool _showingPopupNoImages;

        public Command SelectFilesCommand { get; private set; }

        public Command SelectFolderCommand { get; private set; }

        public Command CancelCommand { get; private set; }

        public Command NoImagesPopupCommand { get; private set; }

        /// <summary>
        /// Bound flag for the no-images popup. Both ChooseDestination overloads set it when nothing
        /// is left to upload, and NoImagesPopupCommand clears it.
        /// </summary>
        public bool ShowingPopupNoImages
        {
            get { return _showingPopupNoImages; }
            set { SetProperty(ref _showingPopupNoImages, value); }
        }


        public ManualModeViewModel()
        {
            SelectFilesCommand = new Command(OnSelectFiles);

            CancelCommand = new Command(OnCancel);

            SelectFolderCommand = new Command(OnSelectFolder);

            NoImagesPopupCommand = new Command(OnClosePopup);
        }

        private void OnClosePopup()
        {
            ShowingPopupNoImages = false;
        }

        /// <summary>
        /// If the requests hold only files, they go to the album-targeted overload. If any folder
        /// is present, everything goes through the folder-targeted overload. Example: [a.jpg,
        /// a.jpg, folder D] gives filePaths [a.jpg] and folderPaths [D], so the transfers are D's
        /// contents plus a.jpg. A null or empty list does nothing and leaves _dontGoBack unchanged.
        /// </summary>
        public void SetUploadRequests(List<ExplorerUploadRequests> requests)
        {
            _requests = requests;
            if (_requests != null && _requests.Count > 0)
            {
                _dontGoBack = true;
                ///// split and treate files and folders /////
                var filePaths = _requests.Where(w => !w.IsFolder).GroupBy(g => g.Path).Select(grp => grp.First().Path).ToList();
                // ToList never returns null, so the deciding test is that no request is a folder.
                if (filePaths != null && filePaths.Count > 0 && !_requests.Any(w => w.IsFolder))
                {
                    ChooseDestination(filePaths);
                }
                else
                {
                    // This branch is only reached when at least one request is a folder, so
                    // folderPaths is non-empty.
                    var folderPaths = _requests.Where(w => w.IsFolder).GroupBy(g => g.Path).Select(grp => grp.First().Path).ToList();
                    if (folderPaths != null && folderPaths.Count > 0)
                    {
                        List<FileToTransfer> transfers = new List<FileToTransfer>();
                        foreach (String folderPath in folderPaths)
                        {
                            DirectoryInfo directoryInfo = new DirectoryInfo(folderPath);
                            // Every folder appends to the same transfers list, with the folder's
                            // own name passed as the second argument.
                            Utils.CreateTransfersForFolder(directoryInfo, directoryInfo.Name, transfers);
                        }
                        // Files requested with folders are queued as choosing their own folder would queue them.
                        foreach (String filePath in filePaths)
                        {
                            FileInfo fileInfo = new FileInfo(filePath);
                            // The extension is lower-cased before the lookup, so "PHOTO.JPG" is
                            // accepted whenever ".jpg" is in the set.
                            if (Utils.ImageExtensions.Contains(fileInfo.Extension.ToLowerInvariant()))
                            {
                                // RemoteFolderPath holds only the parent directory's name here.
                                // The selection callback later adds the destination prefix, the
                                // checksum, the task id and the user.
                                transfers.Add(new FileToTransfer() { FileToSyncId = -1, FolderToSyncId = -1, FileName = fileInfo.Name, LocalFolderPath = fileInfo.Directory.FullName,
                                    RemoteFolderPath = fileInfo.Directory.Name, RemoteAlbumName = fileInfo.Directory.Name, CreatedDate = DateTime.UtcNow });
                            }
                        }
                        ChooseDestination(transfers);
                    }
                }
            }
        }

        /// <summary>
        /// IsBusy blocks re-entry. The command navigates back only when the view was not opened
        /// from upload requests and the frame has history; otherwise it closes the settings window
        /// and clears its instance. Exceptions are logged, and IsBusy is always reset.
        /// </summary>
        private void OnCancel()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            try
            {
                if (!_dontGoBack && Navigation.CanGoBack)
                {
                    Navigation.GoBack();
                }
                else
                {
                    SettingsWindow.Instance.Close();
                    SettingsWindow.ClearInstance();
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("ManualModeViewModel.OnCancel", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Because the method is async void, every failure has to be caught here. The database lock
        /// is awaited before the dialog opens and released in finally, whether the dialog was
        /// accepted, cancelled or threw.
        /// </summary>
        private async void OnSelectFiles()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            try
            {
                await App.Database.Lock();
                using OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Multiselect = true;
                // Cancelling the dialog queues nothing and shows no popup.
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    if (openFileDialog.FileNames != null)
                    {
                        List<String> files = openFileDialog.FileNames.ToList();
                        App.Analytics.LogEvent("ManualSelectFiles");
                        // Files that are not images are filtered out in ChooseDestination. If none
                        // remain, the no-images popup appears instead of the selection page.
                        ChooseDestination(files);
                    }
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("ManualModeViewModel.OnSelectFiles", ex);
            }
            finally
            {
                App.Database.Unlock();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Same busy-and-lock pattern as OnSelectFiles. The single chosen folder is expanded into
        /// transfer rows before the destination is chosen.
        /// </summary>
        private async void OnSelectFolder()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            try
            {
                await App.Database.Lock();
                using CommonOpenFileDialog dialog = new CommonOpenFileDialog();
                dialog.IsFolderPicker = true;
                dialog.Multiselect = false;
                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    if (dialog.FileName != null)
                    {
                        DirectoryInfo directoryInfo = new DirectoryInfo(dialog.FileName);
                        List<FileToTransfer> transfers = new List<FileToTransfer>();
                        Utils.CreateTransfersForFolder(directoryInfo, directoryInfo.Name, transfers);
                        App.Analytics.LogEvent("ManualSelectFolder");
                        ChooseDestination(transfers);
                    }
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("ManualModeViewModel.OnSelectFolder", ex);
            }
            finally
            {
                App.Database.Unlock();
                IsBusy = false;
            }
        }

        /// <summary>
        /// imgFiles is a lazy query, so it is evaluated once by Count() and again by the callback's
        /// foreach. Example: [a.jpg, notes.txt, null] yields only a.jpg, provided ".jpg" is in
        /// ImageExtensions.
        /// </summary>
        private void ChooseDestination(List<string> files)
        {
            IEnumerable<String> imgFiles = files?.Where(x => x != null && Utils.ImageExtensions.Contains(Path.GetExtension(x).ToLowerInvariant()));
            if (imgFiles == null || imgFiles.Count() == 0)
            {
                ShowingPopupNoImages = true;
                return;
            }

            AlbumSelectionPage selectPage = new AlbumSelectionPage();
            AlbumSelectionViewModel viewModel = (AlbumSelectionViewModel)selectPage.DataContext;
            // The starting folder loads in the background, so navigation does not wait for it.
            viewModel.SetStartingFolder().SafeFireAndForget();
            viewModel.SetNavigation(Navigation);

            if (_dontGoBack)
            {
                viewModel.SetDontGoBack();
            }
            
            viewModel.SetShowTitleBar(DesktopStrings.album_selection_select_destination);
            // The settings window is closed first. Then one transfer task is created, and each
            // image is queued with its MD5 checksum and the id of the first selected album, which
            // assumes selectedAlbums holds at least one entry. A file that fails is logged and
            // skipped, and the remaining files are still queued.
            viewModel.SetSelectedCallback(async (destinationPath, selectedAlbums, selectedFolders) =>
            {
                SettingsWindow.Instance.Close();
                SettingsWindow.ClearInstance();
                destinationPath += selectedAlbums[0].Label;
                UserPreferences userPrefs = await App.GetCurrentUserPrefs();
                int transferTaskId = await App.Database.AddTransferTask(String.Empty, TransferType.Upload, false, -1, userPrefs.UserEmail);

                foreach (String file in imgFiles)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        // The checksum is read from the file contents before the transfer row is
                        // written.
                        FileStream md5Stream = fileInfo.OpenRead();
                        String md5checksum = Lorvevo.Utils.GetMd5Checksum(md5Stream);
                        md5Stream.Close();
                        FileToTransfer transfer = new FileToTransfer()
                        {
                            TransferTaskId = transferTaskId,
                            FileToSyncId = -1,
                            FolderToSyncId = -1,
                            User = userPrefs.UserEmail,
                            FileName = fileInfo.Name,
                            Checksum = md5checksum,
                            LocalFolderPath = fileInfo.Directory.FullName,
                            RemoteFolderPath = null,
                            RemoteAlbumName = null,
                            RemoteAlbumId = selectedAlbums[0].Id,
                            RemoteFileId = null,
                            DatabasePath = null,
                            CreatedDate = DateTime.UtcNow
                        };
                        await App.Database.AddFileToTransfer(transfer);
                    }
                    catch (Exception ex)
                    {
                        App.Analytics.LogException("ManualModeViewModel.ChooseDestination", ex);
                    }
                }

                // After queuing, the transfers view is shown if the tray view model exists, and
                // listeners are told the queue changed.
                NotifyIconViewModel.Instance?.ShowTransfersCommand.Execute(null);
                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
            });
            Navigation.Navigate(selectPage);
        }

        /// <summary>
        /// The transfers list must be non-null; an empty list shows the popup. The page is limited
        /// to folders with folder selection enabled. Unlike the file overload, the settings window
        /// closes only after every row has been added.
        /// </summary>
        private void ChooseDestination(List<FileToTransfer> transfers)
        {
            if (transfers.Count() == 0)
            {
                ShowingPopupNoImages = true;
                return;
            }

            AlbumSelectionPage selectPage = new AlbumSelectionPage();
            AlbumSelectionViewModel viewModel = (AlbumSelectionViewModel)selectPage.DataContext;
            viewModel.SetNavigation(Navigation);
            viewModel.SetShowTitleBar(DesktopStrings.album_selection_select_destination);
            viewModel.SetOnlyFolders();
            viewModel.EnableFolderSelection();
            viewModel.SetStartingFolder().SafeFireAndForget();
            // One task is created for the whole batch. If a folder was selected, its Label is
            // appended to destinationPath.
            viewModel.SetSelectedCallback(async (destinationPath, selectedAlbums, selectedFolders) =>
            {
                UserPreferences userPrefs = await App.GetCurrentUserPrefs();
                int transferTaskId = await App.Database.AddTransferTask(String.Empty, TransferType.Upload, false, -1, userPrefs.UserEmail);
                if (selectedFolders != null && selectedFolders.Count > 0)
                {
                    destinationPath += selectedFolders[0].Label;
                }
                foreach (FileToTransfer transfer in transfers)
                {
                    try
                    {
                        // The full path is rebuilt from the row's LocalFolderPath and FileName.
                        FileInfo fileInfo = new FileInfo(Path.Combine(transfer.LocalFolderPath, transfer.FileName));
                        FileStream md5Stream = fileInfo.OpenRead();
                        String md5checksum = Lorvevo.Utils.GetMd5Checksum(md5Stream);
                        // If reading the file fails, Checksum stays unset, but the row is still
                        // queued below.
                        transfer.Checksum = md5checksum;
                        md5Stream.Close();
                    }
                    catch (Exception)
                    {
                    }
                    transfer.TransferTaskId = transferTaskId;
                    transfer.User = userPrefs.UserEmail;
                    // The destination and the row's earlier relative path are joined by a literal
                    // separator. Example: destination "Trips" and relative path "Holiday" give
                    // "Trips<-|#|->Holiday".
                    transfer.RemoteFolderPath = destinationPath + "<-|#|->" + transfer.RemoteFolderPath;
                    await App.Database.AddFileToTransfer(transfer);
                }
                SettingsWindow.Instance.Close();
                SettingsWindow.ClearInstance();
                NotifyIconViewModel.Instance?.ShowTransfersCommand.Execute(null);
                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
            });
            Navigation.Navigate(selectPage);
        }


    }
}
