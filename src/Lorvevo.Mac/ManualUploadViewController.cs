/*
 * Lets the user pick image files or one folder, pushes an album-selection screen to choose where
 * they go, and, once a choice comes back, records one upload task and one queued file entry per
 * file before opening the transfers window and broadcasting a queue-updated message. File picks go
 * through the List<string> overload of ChooseDestination, which keeps only image extensions and
 * targets the first chosen album. Folder picks build FileToTransfer entries through
 * Utils.CreateTransfersForFolder and go through the List<FileToTransfer> overload, which limits
 * the picker to folders. Both overloads hook AlbumSelection_Closed, which unhooks itself and pops
 * the picker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AppKit;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac
{
    /// <summary>
    /// The Register name lets the Objective-C runtime and the XIB create this controller by that
    /// name.
    /// </summary>
    [Register("ManualUploadViewController")]
    public class ManualUploadViewController : BaseViewController
    {
        #region Constructors

        // Called when created from unmanaged code
        public ManualUploadViewController(NativeHandle handle) : base(handle)
        {
            this.Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public ManualUploadViewController(NSCoder coder) : base(coder)
        {
            this.Initialize();
        }

        // Called to load from the XIB file
        public ManualUploadViewController()
            : base("ManualUploadView", NSBundle.MainBundle)
        {
            // Loads the "ManualUploadView" nib from the main bundle; all three constructors then
            // run the same empty Initialize.
            this.Initialize();
        }

        // Shared initialization code
        private void Initialize()
        {
        }

        #endregion

        #region Outlets

        [Outlet]
        private BackgroundButton btnCancel { get; set; }

        [Outlet]
        private BackgroundButton btnSelectFiles { get; set; }

        [Outlet]
        private BackgroundButton btnSelectFolder { get; set; }

        [Outlet]
        private NSTextField lblText { get; set; }

        [Outlet]
        private NSTextField lblTitle { get; set; }

        /// <summary>
        /// Each outlet is disposed and set to null, so a second call skips outlets already
        /// released.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (this.lblText != null)
            {
                this.lblText.Dispose();
                this.lblText = null;
            }

            if (this.btnCancel != null)
            {
                this.btnCancel.Dispose();
                this.btnCancel = null;
            }

            if (this.btnSelectFiles != null)
            {
                this.btnSelectFiles.Dispose();
                this.btnSelectFiles = null;
            }

            if (this.btnSelectFolder != null)
            {
                this.btnSelectFolder.Dispose();
                this.btnSelectFolder = null;
            }

            if (this.lblTitle != null)
            {
                this.lblTitle.Dispose();
                this.lblTitle = null;
            }
        }

        #endregion

        //strongly typed view accessor
        public new ManualUploadView View
        {
            get
            {
                // Throws InvalidCastException if the loaded root view is not a ManualUploadView.
                return (ManualUploadView)base.View;
            }
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Do any additional setup after loading the view.
            this.lblTitle.StringValue = DesktopStrings.manual_mode_title;
            this.lblText.StringValue = DesktopStrings.manual_mode_click_to_open;
            this.btnCancel.SetText(DesktopStrings.cancel);
            this.btnCancel.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
            // Handlers are attached here rather than in the constructors because outlets are only
            // connected once the view has loaded.
            this.btnCancel.Activated += this.BtnCancel_Activated;
            this.btnSelectFiles.SetText(DesktopStrings.manual_mode_select_files);
            this.btnSelectFiles.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
            this.btnSelectFiles.Activated += this.BtnSelectFiles_Activated;
            this.btnSelectFolder.SetText(DesktopStrings.manual_mode_select_folders);
            this.btnSelectFolder.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
            this.btnSelectFolder.Activated += this.BtnSelectFolder_Activated;
        }

        private void BtnSelectFolder_Activated(object sender, EventArgs e)
        {
            // A second click while a handler is still running is ignored; the finally block always
            // clears the flag again.
            if (this.IsBusy)
            {
                return;
            }

            this.IsBusy = true;
            try
            {
                var openPanel = new NSOpenPanel
                {
                    Title = "Choose single directory",
                    ShowsResizeIndicator = true,
                    ShowsHiddenFiles = false,
                    CanChooseFiles = false,
                    CanChooseDirectories = true
                };

                // A result of 1 is the OK response; Cancel leaves the screen unchanged.
                if (openPanel.RunModal() == (int)NSModalResponse.OK)
                {
                    var url = openPanel.Url;
                    if (url != null)
                    {
                        var dir = new DirectoryInfo(url.Path);

                        var transfers = new List<FileToTransfer>();
                        // The list starts empty; if it is still empty afterwards,
                        // ChooseDestination shows the no-image-files popup instead of opening the
                        // picker.
                        Utils.CreateTransfersForFolder(dir, dir.Name, transfers);

                        this.ChooseDestination(transfers);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so a failed folder scan leaves the screen
                // usable.
                AppDelegate.Analytics.LogException("ManualUploadViewController.SelectFolder", ex);
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Queues loose files for upload to the first selected album once the user confirms a
        /// destination.
        /// </summary>
        public void ChooseDestination(List<string> files)
        {
            // The filter is lazy, so it runs again at Count() and in the callback's loop;
            // lowercasing makes "IMG.JPG" give ".jpg" before the lookup, and null paths are
            // dropped.
            var imgFiles = files?.Where(x => x != null && Utils.ImageExtensions.Contains(Path.GetExtension(x).ToLowerInvariant()));
            if (imgFiles == null || imgFiles.Count() == 0)
            {
                SettingsWindowController.ShowInfoPopup(DesktopStrings.error, DesktopStrings.manual_mode_no_image_files);
                return;
            }

            // The push must come first, because the cast below reads the pushed picker from
            // CurrentViewcontroller.
            SettingsWindowController.PushViewController("AlbumSelectionVC");
            var successCallback = new Action<string, List<AlbumColumn>, List<FolderColumn>>(async (destinationPath, albumSelection, folderSelection) =>
            {
                //Back to previous view
                SettingsWindowController.PopToRootViewController();

                destinationPath += albumSelection[0].Label;

                var userPrefs = await AppDelegate.GetCurrentUserPrefs();
                // Every file queued in this callback gets the id of this single upload task.
                var transferTaskId = await AppDelegate.Database.AddTransferTask(string.Empty, TransferType.Upload, false, -1, userPrefs.UserEmail);

                foreach (var file in imgFiles)
                {
                    // If the file can't be opened or read, the checksum stays null and the file is
                    // still queued.
                    string checksum = null;
                    var fileInfo = new FileInfo(file);
                    try
                    {
                        var fs = fileInfo.OpenRead();
                        checksum = Lorvevo.Utils.GetMd5Checksum(fs);
                        fs.Close();
                    }
                    catch (Exception)
                    {
                    }
                    // The target is set only through RemoteAlbumId from the first selected album;
                    // the remote folder and album name stay null.
                    var fileToTransfer = new FileToTransfer
                    {
                        TransferTaskId = transferTaskId,
                        FileToSyncId = -1,
                        FolderToSyncId = -1,
                        User = userPrefs.UserEmail,
                        FileName = fileInfo.Name,
                        Checksum = checksum,
                        LocalFolderPath = fileInfo.Directory.FullName,
                        RemoteFolderPath = null,
                        RemoteAlbumName = null,
                        RemoteAlbumId = albumSelection[0].Id,
                        RemoteFileId = null,
                        DatabasePath = null,
                        CreatedDate = DateTime.UtcNow
                    };
                    // Entries are awaited one at a time, so they are stored in the same order as
                    // the filtered selection.
                    await AppDelegate.Database.AddFileToTransfer(fileToTransfer);
                }

                // The window opens and listeners are told only after every entry has been stored.
                AppDelegate.OpenTransfersWindow();
                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
            });

            var albumSelectionVc = (AlbumSelectionViewController)SettingsWindowController.CurrentViewcontroller;
            albumSelectionVc.SetTitleBar(DesktopStrings.album_selection_select_destination);
            albumSelectionVc.SetSelectedCallback(successCallback);
            // The picker's starting load is not awaited, so this method returns before the picker
            // has loaded.
            albumSelectionVc.SetStartingFolder(null).SafeFireAndForget();
            // A new subscription is added on every call; AlbumSelection_Closed removes it again.
            albumSelectionVc.Closed += this.AlbumSelection_Closed;
        }

        /// <summary>
        /// Queues the folder's prebuilt transfers into a destination folder that the user picks.
        /// </summary>
        public void ChooseDestination(List<FileToTransfer> transfers)
        {
            if (transfers == null || transfers.Count() == 0)
            {
                SettingsWindowController.ShowInfoPopup(DesktopStrings.error, DesktopStrings.manual_mode_no_image_files);
                return;
            }

            SettingsWindowController.PushViewController("AlbumSelectionVC");
            var successCallback = new Action<string, List<AlbumColumn>, List<FolderColumn>>(async (destinationPath, albumSelection, folderSelection) =>
            {
                //Back to previous view
                SettingsWindowController.PopToRootViewController();

                // Without a folder selection, destinationPath is used exactly as the picker
                // returned it.
                if (folderSelection != null && folderSelection.Count > 0)
                {
                    destinationPath += folderSelection[0].Label;
                }

                var userPrefs = await AppDelegate.GetCurrentUserPrefs();
                var transferTaskId = await AppDelegate.Database.AddTransferTask(string.Empty, TransferType.Upload, false, -1, userPrefs.UserEmail);

                foreach (var file in transfers)
                {
                    try
                    {
                        // Rebuilds each file's path from the LocalFolderPath and FileName set when
                        // the transfer was created.
                        var fs = new FileInfo(Path.Combine(file.LocalFolderPath, file.FileName)).OpenRead();
                        var checksum = Lorvevo.Utils.GetMd5Checksum(fs);
                        file.Checksum = checksum;
                        fs.Close();
                    }
                    catch (Exception)
                    {
                    }
                    file.TransferTaskId = transferTaskId;
                    file.User = userPrefs.UserEmail;
                    // Joins the destination and the entry's existing relative path with a
                    // "<-|#|->" marker; for example, destination "Albums/Trip" and relative "Day1"
                    // give "Albums/Trip<-|#|->Day1", and a null relative path leaves the marker at
                    // the end.
                    file.RemoteFolderPath = destinationPath + "<-|#|->" + file.RemoteFolderPath;

                    await AppDelegate.Database.AddFileToTransfer(file);
                }

                AppDelegate.OpenTransfersWindow();
                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
            });
            var albumSelectionVc = (AlbumSelectionViewController)SettingsWindowController.CurrentViewcontroller;
            // Unlike the file overload, this picker shows only folders and allows a folder to be
            // selected.
            albumSelectionVc.SetOnlyFolders();
            albumSelectionVc.EnableFolderSelection();
            albumSelectionVc.SetTitleBar(DesktopStrings.album_selection_select_destination);
            albumSelectionVc.SetSelectedCallback(successCallback);
            albumSelectionVc.SetStartingFolder(null).SafeFireAndForget();
            albumSelectionVc.Closed += this.AlbumSelection_Closed;
        }

        /// <summary>
        /// Unhooks itself so that handlers do not pile up over repeated ChooseDestination calls,
        /// then pops the picker off the settings stack.
        /// </summary>
        private void AlbumSelection_Closed(object sender, EventArgs e)
        {
            var albumSelectionVc = (AlbumSelectionViewController)sender;
            albumSelectionVc.Closed -= this.AlbumSelection_Closed;
            SettingsWindowController.PopViewController();
        }

        /// <summary>
        /// Opens a multi-select file panel; non-image files are filtered out later in
        /// ChooseDestination, not here.
        /// </summary>
        private void BtnSelectFiles_Activated(object sender, EventArgs e)
        {
            if (this.IsBusy)
            {
                return;
            }

            this.IsBusy = true;
            try
            {
                var openPanel = new NSOpenPanel
                {
                    Title = "Choose files",
                    ShowsResizeIndicator = true,
                    ShowsHiddenFiles = false,
                    CanChooseFiles = true,
                    CanChooseDirectories = false,
                    AllowsMultipleSelection = true
                };

                if (openPanel.RunModal() == (int)NSModalResponse.OK)
                {
                    if (openPanel.Urls != null)
                    {
                        // Each selected URL becomes a filesystem path, in the order the panel
                        // returned them.
                        var paths = openPanel.Urls.Select(x => x.Path).ToList();
                        this.ChooseDestination(paths);
                    }
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ManualUploadViewController.SelectFiles", ex);
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Leaves this screen by popping it off the settings window's view stack.
        /// </summary>
        private void BtnCancel_Activated(object sender, EventArgs e)
        {
            if (this.IsBusy)
            {
                return;
            }

            this.IsBusy = true;
            try
            {
                SettingsWindowController.PopViewController();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ManualUploadViewController.Cancel", ex);
            }
            finally
            {
                this.IsBusy = false;
            }
        }
    }
}
