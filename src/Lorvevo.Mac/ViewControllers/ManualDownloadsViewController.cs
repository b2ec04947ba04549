/*
 * Lets the user confirm or change a local destination root, then download the cloud folders and
 * albums a caller selected. Before the user presses OK, the caller supplies a source path and the
 * selected folders and albums through the setters. ViewDidLoad wires the buttons and fills the
 * destination from the user's preferences in the background, and the Edit button can replace it
 * with a folder picker. On OK, one transfer task row is added to the database per item, each
 * paired with a deferred download delegate, and the delegates then run one after another while
 * queue-update messages refresh listeners. The shared IsBusy flag keeps the three button handlers
 * from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AppKit;
using CommunityToolkit.Mvvm.Messaging;
using Foundation;
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Mac.Views;
using Lorvevo.Models;
using Lorvevo.Models.Database;

namespace Lorvevo.Mac.ViewControllers
{
    /// <summary>
    /// Registered under this name so the Objective-C runtime and the nib can create instances of
    /// it.
    /// </summary>
    [Register("ManualDownloadsViewController")]
    public class ManualDownloadsViewController : BaseViewController
    {
        /// <summary>
        /// Absolute local root that each download subfolder is combined into; null until Load
        /// finishes, and replaced whenever the user picks a folder with Edit.
        /// </summary>
        private string _downloadFolder;
        /// <summary>
        /// Prefix joined directly to each selected label, with no separator added, to form the
        /// string whose last marker-delimited segment names the local folder.
        /// </summary>
        private string _sourcePath;
        /// <summary>
        /// Set by the caller before OK; the OK handler enumerates both lists, so a null list throws
        /// there and ends in the logged catch.
        /// </summary>
        private List<AlbumColumn> _selectedAlbums;
        private List<FolderColumn> _selectedFolders;

        // Secure UI parts of the view, virtually impossible to be nil at any time, unless problems with the storyboard happened
#pragma warning disable CS0649 // Field '...' is never assigned to, and will always have its default value null
        [Outlet]
        private BackgroundButton btnCancel { get; set; }
        [Outlet]
        private BackgroundButton btnOk { get; set; }
        [Outlet]
        private Lorvevo.Mac.CustomViews.BorderedButton btnEdit { get; set; }
        [Outlet]
        private NSTextField lblTitle { get; set; }
        [Outlet]
        private NSTextField lblDestination { get; set; }
        [Outlet]
        private NSTextField lblClick { get; set; }
        [Outlet]
        private NSTextField lblPath { get; set; }

#pragma warning restore CS0649

        #region Constructors

        // Called after the controller's nib is recorded from InterfaceBuilder, and the IBOutlet and other UI attributes have been set.
        public ManualDownloadsViewController(ObjCRuntime.NativeHandle handle) : base(handle)
        {
            Initialize();
        }

        // Called after the controller is encoded
        [Export("initWithCoder:")]
        public ManualDownloadsViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public ManualDownloadsViewController() : base("ManualDownloadsView", NSBundle.MainBundle)
        {
            Initialize();
        }

        /// <summary>
        /// Shared by all three constructors and empty, so per-instance setup is done in
        /// ViewDidLoad.
        /// </summary>
        void Initialize() { }

        #endregion

        // This new property looks weird, but it is there, because the original View property is of type NSView, so we can't use the attributes defined in XCode (text, enabled, etc.), since they are specific to the NSButton and other type of objects, not to the generic NSView.
        public new ManualDownloadsView View
        {
            get
            {
                // Hard cast that throws InvalidCastException if the loaded root view is not a
                // ManualDownloadsView.
                return (ManualDownloadsView)base.View;
            }
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            lblTitle.StringValue = DesktopStrings.manual_downloads_title;
            lblDestination.StringValue = DesktopStrings.manual_downloads_destination;
            lblClick.StringValue = DesktopStrings.manual_downloads_click_help;
            lblPath.TextColor = LorvevoColors.OkColor;

            btnCancel.SetText(DesktopStrings.cancel);
            btnCancel.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
            // Handlers are attached here because the outlets are only connected once the view has
            // loaded.
            btnCancel.Activated += BtnCancel_Activated;

            btnEdit.SetText(DesktopStrings.desktop_preferences_edit);
            btnEdit.Activated += BtnEdit_Activated;

            btnOk.SetText(DesktopStrings.ok);
            btnOk.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
            btnOk.Activated += BtnOk_Activated;

            // Not awaited, so the labels show their localized text at once and the path appears
            // when the preferences return; exceptions are left to SafeFireAndForget.
            Load().SafeFireAndForget();
        }

        private async System.Threading.Tasks.Task Load()
        {
            // Starts from the user's default download folder, which is shown in the label and its
            // tooltip.
            _downloadFolder = (await AppDelegate.GetCurrentUserPrefs()).DefaultDownload;
            lblPath.StringValue = _downloadFolder;
            lblPath.ToolTip = _downloadFolder;
        }

        /// <summary>
        /// The setters only store references; nothing is displayed, and the values are read when OK
        /// is pressed.
        /// </summary>
        public void SetSourcePath(string sourcePath)
        {
            _sourcePath = sourcePath;
        }

        public void SetSelectedAlbums(List<AlbumColumn> selectedAlbums)
        {
            _selectedAlbums = selectedAlbums;
        }

        public void SetSelectedFolders(List<FolderColumn> selectedFolders)
        {
            _selectedFolders = selectedFolders;
        }

        private void BtnCancel_Activated(object sender, EventArgs e)
        {
            // IsBusy is shared by all handlers, so a click while another handler is running is
            // ignored.
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                // Returns to the previous settings screen without creating any transfer.
                SettingsWindowController.PopViewController();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ManualDownloadsViewController.BtnCancel_Activated", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Declared async void so AppKit can call it as an event handler; the outer catch keeps
        /// exceptions inside, and IsBusy stays true across every await until the finally block
        /// runs.
        /// </summary>
        private async void BtnOk_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                // The settings stack is unwound first, so the user is back on the root screen
                // while the tasks below are recorded and run.
                SettingsWindowController.PopToRootViewController();

                var ct = new System.Threading.CancellationTokenSource().Token;
                var userPrefs = await AppDelegate.GetCurrentUserPrefs();

                var transferTaskIds = new List<string>();
                int transferFilesCount = 0;
                // Each delegate starts one item's download when invoked and returns its file
                // count; deferring them lets every task row be recorded before any transfer
                // begins.
                var taskCreationAndExecution = new List<Func<System.Threading.Tasks.Task<int>>>();

                // Passed only to folder downloads, so they can push queue refreshes while they
                // work.
                void updateQueueCallback()
                {
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                };

                foreach (FolderColumn selectedFolder in _selectedFolders)
                {
                    var transferTaskLabel = DesktopStrings.transfer_folder_folder_prefix + " " + selectedFolder.Label;

                    var downloadFolderSourcePath = _sourcePath + selectedFolder.Label;

                    // The combined string is split on the literal marker "<-|#|->", and only the
                    // last piece is kept, URL-unescaped and cleared of characters invalid in file
                    // names; for example, "x<-|#|->My%20Trip" gives the folder name "My Trip"
                    // under the destination root.
                    var downloadFolder = Path.Combine(_downloadFolder, UtilsDesktop.ReplaceInvalidFileNameChars(Uri.UnescapeDataString(downloadFolderSourcePath.Split(new string[] { "<-|#|->" }, StringSplitOptions.None).Last())));
                    // The path goes through both uniqueness helpers before it is stored, so the
                    // task row records the final path that the delegate will use.
                    downloadFolder = UtilsDesktop.GetUniqueName(transferTaskIds, downloadFolder);
                    downloadFolder = UtilsDesktop.GetUniqueFolderPath(downloadFolder);

                    // Records the task before any download starts; the folder id fills the folder
                    // slot and the album slot is null, the reverse of the album loop, and the
                    // returned id ties the delegate to this row.
                    int transferTaskId = await AppDelegate.Database.AddTransferTask(String.Empty, TransferType.Download, false, -1, userPrefs.UserEmail, transferTaskLabel, selectedFolder.Id, null, downloadFolder);

                    // The lambda captures this iteration's selectedFolder, transferTaskId and
                    // downloadFolder; C# gives each foreach iteration its own variable, so each
                    // delegate keeps its own values.
                    taskCreationAndExecution.Add(() => UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder(ct,
                                                                                                                AppDelegate.AppSettings,
                                                                                                                AppDelegate.RestClient,
                                                                                                                AppDelegate.Database,
                                                                                                                AppDelegate.TransfersService,
                                                                                                                selectedFolder.Id,
                                                                                                                transferTaskId,
                                                                                                                downloadFolder,
                                                                                                                userPrefs.UserEmail,
                                                                                                                updateQueueCallback));
                }

                foreach (AlbumColumn selectedAlbum in _selectedAlbums)
                {
                    var transferTaskLabel = DesktopStrings.transfer_album_album_prefix + " " + selectedAlbum.Label;

                    var downloadFolderSourcePath = _sourcePath + selectedAlbum.Label;

                    // Same name derivation as for folders.
                    var downloadFolder = Path.Combine(_downloadFolder, UtilsDesktop.ReplaceInvalidFileNameChars(Uri.UnescapeDataString(downloadFolderSourcePath.Split(new string[] { "<-|#|->" }, StringSplitOptions.None).Last())));
                    downloadFolder = UtilsDesktop.GetUniqueFolderPath(downloadFolder);
                    downloadFolder = UtilsDesktop.GetUniqueName(transferTaskIds, downloadFolder);
                    downloadFolder = UtilsDesktop.GetUniqueFolderPath(downloadFolder);

                    int transferTaskId = await AppDelegate.Database.AddTransferTask(String.Empty, TransferType.Download, false, -1, userPrefs.UserEmail, transferTaskLabel, null, selectedAlbum.Id, downloadFolder);

                    // Unlike folder downloads, album downloads get no queue callback and no app
                    // settings, so for albums the queue is refreshed only after each one finishes.
                    taskCreationAndExecution.Add(() => UtilsDesktop.CreateTaskToDownloadAlbumFiles(ct,
                                                                                                    AppDelegate.RestClient,
                                                                                                    AppDelegate.Database,
                                                                                                    AppDelegate.TransfersService,
                                                                                                    selectedAlbum.Id,
                                                                                                    transferTaskId,
                                                                                                    downloadFolder,
                                                                                                    userPrefs.UserEmail));
                }

                // Open the transfer queue window to indicate the task is launched
                AppDelegate.OpenTransfersWindow();
                // One refresh after all rows exist, so the opened window lists every queued task
                // before the first download starts.
                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());

                // Runs strictly in order, awaiting one delegate at a time and sending a refresh
                // after each; if one throws, the rest are not started and the exception goes to
                // the outer catch. Example: counts of 3, 0 and 2 add up to 5, so no popup is
                // shown.
                foreach (var taskCreationAndExecutionItem in taskCreationAndExecution)
                {
                    transferFilesCount += await taskCreationAndExecutionItem();
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                }

                // Zero means every item returned zero files, which includes the case where both
                // lists were empty.
                if (transferFilesCount == 0)
                {
                    SettingsWindowController.ShowInfoPopup(DesktopStrings.error, DesktopStrings.no_files_to_download);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; task rows already added stay in the database.
                AppDelegate.Analytics.LogException("ManualDownloadsViewController.BtnOk_Activated", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void BtnEdit_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                // Modal picker that accepts a single directory, with files disabled, and lets the
                // user create a new folder.
                var nsPanel = new NSOpenPanel
                {
                    Title = "Choose single directory",
                    ShowsResizeIndicator = true,
                    ShowsHiddenFiles = false,
                    CanChooseFiles = false,
                    CanCreateDirectories = true,
                    CanChooseDirectories = true,
                };

                // RunModal blocks until the panel closes; cancelling leaves the previous
                // destination unchanged.
                if (nsPanel.RunModal() == (int)NSModalResponse.OK)
                {
                    var documentsUrl = nsPanel.Url;
                    if (documentsUrl != null)
                    {
                        // Only the local path string is kept; later OK presses combine it with
                        // each item name.
                        _downloadFolder = documentsUrl.Path;
                        lblPath.StringValue = _downloadFolder;
                        lblPath.ToolTip = _downloadFolder;
                    }
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ManualDownloadsViewController.BtnEdit_Activated", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Disposes each connected native outlet wrapper and sets it to null; the null checks make
        /// a second call do nothing.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (btnCancel != null)
            {
                btnCancel.Dispose();
                btnCancel = null;
            }

            if (btnOk != null)
            {
                btnOk.Dispose();
                btnOk = null;
            }

            if (lblTitle != null)
            {
                lblTitle.Dispose();
                lblTitle = null;
            }

            if (lblDestination != null)
            {
                lblDestination.Dispose();
                lblDestination = null;
            }

            if (lblClick != null)
            {
                lblClick.Dispose();
                lblClick = null;
            }

            if (lblPath != null)
            {
                lblPath.Dispose();
                lblPath = null;
            }

            if (btnEdit != null)
            {
                btnEdit.Dispose();
                btnEdit = null;
            }
        }
    }
}
