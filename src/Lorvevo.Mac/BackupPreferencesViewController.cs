/*
 * Runs the backup settings pane. It loads the user's source folders from the database into a
 * collection view and keeps edits in the in-memory list _syncFolders, which is written back only
 * when SaveChanges runs. ViewDidAppear subscribes to transfer and backup service events and
 * ViewDidDisappear removes them; every state change passes through IsTransferring and IsSynching
 * to ShowSyncStatus on the main thread. The switch persists at once through ApplySyncOn. Both the
 * switch and SaveChanges publish the enabled folder paths to a shared user-defaults suite for the
 * Finder extension. HasChanges controls the Save button, and IsBusy stops button handlers from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AppKit;
using CommunityToolkit.Mvvm.Messaging;
using CoreAnimation;
using CoreGraphics;
using Foundation;
using Lorvevo.Database;
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Services;

namespace Lorvevo.Mac
{
    public partial class BackupPreferencesViewController : BaseViewController, ISettingsChanger
    {
        /// <summary>
        /// The owner supplies this. DataSource_EditFolder calls it with the folder's current
        /// destination and a callback that receives the chosen path plus the album and folder
        /// selections.
        /// </summary>
        public delegate void EditDestinationDelegate(Action<string, List<AlbumColumn>, List<FolderColumn>> callback, string startingFolder);

        /// <summary>
        /// Reuse identifier under which ViewDidLoad registers SyncFolderRow items.
        /// </summary>
        private readonly string cellIdentifier = "syncfolderCell";
        /// <summary>
        /// Working copy of the folder list. Adding, removing and editing change only this list;
        /// SaveChanges later compares it with the database list by LocalId.
        /// </summary>
        private List<SyncFolder> _syncFolders;
        /// <summary>
        /// Filled asynchronously by Initialize, so it can still be null when SyncOn is first set.
        /// ApplySyncOn then fetches the prefs itself.
        /// </summary>
        private UserPreferences _userPrefs;
        /// <summary>
        /// Static so the static UpdateSyncFoldersForFinderExtension can reach it. It stays null
        /// until the first ViewDidLoad, and until then the null-conditional writes in that method
        /// do nothing.
        /// </summary>
        private static NSUserDefaults _userDefaults;

        /// <summary>
        /// True while the spinner's rotation is attached, so repeated ShowSyncStatus calls do not
        /// restart it.
        /// </summary>
        private bool _animating;
        private bool _hasChanges;
        private bool _isSynching;
        private bool _isTransferring;
        private bool _syncOn;
        /// <summary>
        /// Lets only one SetProgressLabels run at a time, so overlapping progress events cannot
        /// interleave their label writes.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim updateLabelsLocker = new(1, 1);

        public EditDestinationDelegate EditDestination { get; set; }

        /// <summary>
        /// The private setter also enables or disables Save, which keeps the button in step with
        /// every edit path that sets this property.
        /// </summary>
        public bool HasChanges
        {
            get { return _hasChanges; }
            private set
            {
                _hasChanges = value;
                ((BackgroundButton)btnSave).IsDisabled = !_hasChanges;
            }
        }

        /// <summary>
        /// Service events can set this from any thread, so the field and the view are updated on
        /// the main thread. Assigning the current value does nothing, so ShowSyncStatus runs only
        /// on real transitions.
        /// </summary>
        public bool IsSynching
        {
            get { return _isSynching; }
            set
            {
                if (_isSynching != value)
                {
                    InvokeOnMainThread(
                        () =>
                        {
                            _isSynching = value;
                            ShowSyncStatus();
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Uses the same main-thread pattern as IsSynching. Together the two flags decide which
        /// status panel ShowSyncStatus shows.
        /// </summary>
        public bool IsTransferring
        {
            get { return _isTransferring; }
            set
            {
                if (_isTransferring != value)
                {
                    InvokeOnMainThread(
                        () =>
                        {
                            _isTransferring = value;
                            ShowSyncStatus();
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Moves the switch to match and persists the value in the background. ApplySyncOn saves
        /// nothing when the prefs already hold this value, so the assignment in ViewDidAppear does
        /// not trigger a save.
        /// </summary>
        public bool SyncOn
        {
            get { return _syncOn; }
            set
            {
                _syncOn = value;
                btnSwitch.On = value;
                ApplySyncOn(_userPrefs).SafeFireAndForget();
            }
        }

        /// <summary>
        /// Writes the switch state to the prefs only if it differs, then notifies the app. Turning
        /// backup off while transfer groups exist shows a popup, and the queues are cleared only if
        /// the user confirms. The Finder list is refreshed either way. Errors are logged rather
        /// than thrown because every caller fires and forgets.
        /// </summary>
        private async Task ApplySyncOn(UserPreferences userPrefs)
        {
            try
            {
                if (userPrefs == null)
                    userPrefs = await AppDelegate.GetCurrentUserPrefs();

                if (userPrefs.SyncModeOn != SyncOn)
                {
                    userPrefs.SetSyncModeOn(SyncOn);
                    await AppDelegate.SaveCurrentUserPrefs();
                    AppDelegate.SyncModeChanged();

                    if (!SyncOn && AppDelegate.TransfersService.TransferGroups != null && AppDelegate.TransfersService.TransferGroups.Count > 0)
                    {
                        // Wrapped in a lambda so clearing runs only from the popup's confirm
                        // action. The cancel action is null, so declining leaves the queues as
                        // they are.
                        Action clear = async () => await AppDelegate.TransfersService.ClearQueues(userPrefs.UserEmail);

                        SettingsWindowController.ShowConfirmPopup(DesktopStrings.sync_off_remove_transfers_message, clear, null);
                    }
                    // With backup off, the shared folder list is written as an empty string.
                    await UpdateSyncFoldersForFinderExtension(userPrefs);
                }
            }
            catch (Exception e)
            {
                AppDelegate.Analytics.LogException("BackupPrefsVC.SyncSwitch", e);
            }
        }

        public BackupPreferencesViewController(ObjCRuntime.NativeHandle handle)
            : base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public BackupPreferencesViewController(NSCoder coder)
            : base(coder)
        {
            Initialize();
        }

        public BackupPreferencesViewController()
            : base("BackupPreferencesView", NSBundle.MainBundle)
        {
            Initialize();
        }

        /// <summary>
        /// This is async void because constructors cannot await, so _userPrefs is filled some time
        /// after construction. Code that runs earlier must not rely on it.
        /// </summary>
        private async void Initialize()
        {
            _userPrefs = await AppDelegate.GetCurrentUserPrefs();
        }

        /// <summary>
        /// Transferring takes priority over syncing: when both flags are set, the transfer text
        /// shows and the syncing folder name is not written. Example: with _isTransferring false
        /// and _isSynching true, the pane shows the syncing text and the BackupService's current
        /// folder name, and clears the percentage.
        /// </summary>
        private async void ShowSyncStatus()
        {
            // Exactly one panel is visible: the busy panel when either flag is set, otherwise the
            // idle panel.
            viewTransferring.Hidden = !_isTransferring && !_isSynching;
            viewNotTransferring.Hidden = _isTransferring || _isSynching;
            if (_isTransferring)
            {
                lblInProgress.StringValue = DesktopStrings.backup_preferences_transfer_progress;
            }
            else if (_isSynching && !_isTransferring)
            {
                lblInProgress.StringValue = DesktopStrings.backup_preferences_syncing_folder;
                lblProgress.StringValue = AppDelegate.BackupService?.CurrentSyncingFolder?.Name ?? string.Empty;
                lblPercentage.StringValue = string.Empty;
            }
            else
            {
                lblInProgress.StringValue = "";
                lblProgress.StringValue = "";
                lblPercentage.StringValue = "";
            }
            
            // The animation is added only when none is running, so a refresh in the middle of a
            // spin does not reset the rotation.
            if (!_animating)
            {
                if (_isTransferring || _isSynching)
                {
                    var animation = CABasicAnimation.FromKeyPath("transform.rotation");
                    animation.From = new NSNumber(0);
                    // One full turn of 2π radians per second. The repeat count of float.MaxValue
                    // keeps it spinning until it is removed below.
                    animation.To = new NSNumber(-Math.PI * 2.0);
                    animation.Duration = 1.0;
                    animation.RepeatCount = float.MaxValue;

                    // Existing animations are removed first, so at most one rotation is ever
                    // attached.
                    imgInProgress.Layer?.RemoveAllAnimations();
                    imgInProgress.Layer.AddAnimation(animation, null);
                    _animating = true;
                }
            }
            // Clearing the flag lets the next busy state start a fresh animation.
            if (!_isTransferring && !_isSynching)
            {
                _animating = false;
                imgInProgress.Layer?.RemoveAllAnimations();
            }
            // SetProgressLabels returns at once unless transferring, so in the syncing and idle
            // cases the labels set above stay as they are.
            await SetProgressLabels(true);
        }

        /// <summary>
        /// The cast throws if the loaded view is not a BackupPreferencesView.
        /// </summary>
        public new BackupPreferencesView View
        {
            get { return (BackupPreferencesView)base.View; }
        }

        /// <summary>
        /// The status flags are seeded before the handlers are attached. Each service is then
        /// polled every 100 ms until it exists, because the pane can appear before the app has
        /// created it. Every appearance subscribes once, and ViewDidDisappear undoes all of these
        /// subscriptions.
        /// </summary>
        public override async void ViewDidAppear()
        {
            base.ViewDidAppear();

            // Prefs are read here directly because _userPrefs may not be filled yet.
            SyncOn = (await AppDelegate.GetCurrentUserPrefs()).SyncModeOn;
            while (AppDelegate.TransfersService == null)
            {
                await Task.Delay(100);
            }
            IsTransferring = AppDelegate.TransfersService.State == TransfersService.TransfersState.Running;
            // Syncing is checked only when no transfer is running, which matches the priority used
            // in ShowSyncStatus.
            if (!IsTransferring)
                IsSynching = AppDelegate.BackupService?.CurrentSyncingFolder != null;

            AppDelegate.TransfersService.StateChanged += TransfersService_StateChanged;
            AppDelegate.TransfersService.ProgressChanged += TransfersService_ProgressChanged;
            AppDelegate.TransfersService.CurrentTransferProgressChanged += TransfersService_CurrentTransferProgressChanged;

            while (AppDelegate.BackupService == null)
            {
                await Task.Delay(100);
            }
            AppDelegate.BackupService.SyncingFolderChanged += BackupService_SyncingFolderChanged;
            // InitFoldersFromDB updates views, so the reload triggered by this message is sent to
            // the main thread.
            WeakReferenceMessenger.Default.Register<RefreshSyncFoldersMessage>(
                this,
                (r, m) => InvokeOnMainThread(() => InitFoldersFromDB().SafeFireAndForget())
            );
            // RefreshIconOverlayForPath does its own main-thread dispatch.
            WeakReferenceMessenger.Default.Register<RefreshIconOverlayMessage>(
                this,
                (r, m) => RefreshIconOverlayForPath(m.Value)
            );

            // A final refresh after the handlers are attached covers any changes that happened
            // while waiting for the services.
            ShowSyncStatus();
        }

        public override void ViewDidDisappear()
        {
            base.ViewDidDisappear();

            // The null checks cover the case where the pane disappears before a service was ever
            // created.
            if (AppDelegate.TransfersService != null)
            {
                AppDelegate.TransfersService.StateChanged -= TransfersService_StateChanged;
                AppDelegate.TransfersService.ProgressChanged -= TransfersService_ProgressChanged;
                AppDelegate.TransfersService.CurrentTransferProgressChanged -= TransfersService_CurrentTransferProgressChanged;
            }
            if (AppDelegate.BackupService != null)
            {
                AppDelegate.BackupService.SyncingFolderChanged -= BackupService_SyncingFolderChanged;
            }
            WeakReferenceMessenger.Default.Unregister<RefreshSyncFoldersMessage>(
                            this);
            WeakReferenceMessenger.Default.Unregister<RefreshIconOverlayMessage>(
                            this);
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Opens the user-defaults suite that UpdateSyncFoldersForFinderExtension writes the
            // folder list and user into.
            _userDefaults = new NSUserDefaults("S88763S2KV.digitalphoto.lorvevo.mac", NSUserDefaultsType.SuiteName);

            lblSwitchTitle.StringValue = DesktopStrings.desktop_preferences_enable_backup;
            lblDestination.StringValue = DesktopStrings.desktop_preferences_destination;
            lblSource.StringValue = DesktopStrings.desktop_preferences_source;
            lblSwitchOff.StringValue = DesktopStrings.off;
            lblSwitchOn.StringValue = DesktopStrings.on;
            lblTitle.StringValue = DesktopStrings.desktop_preferences_select_folders;
            lblNoSources.StringValue = DesktopStrings.backup_preferences_no_sources;
            lblPleaseAddOne.StringValue = DesktopStrings.backup_preferences_please_add;

            ((BackgroundButton)btnCancel).SetText(DesktopStrings.cancel);
            ((BackgroundButton)btnSave).SetText(DesktopStrings.save);
            ((BackgroundButton)btnCancel).SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
            ((BackgroundButton)btnSave).SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
            ((BackgroundButton)btnSave).IsDisabled = true;
            lblInProgress.StringValue = DesktopStrings.backup_preferences_transfer_progress;
            lblNoTransfers.StringValue = DesktopStrings.backup_preferences_not_transferring;

            // Layer backing is needed for the spinner animation; imgInProgress.Layer is used right
            // below.
            View.WantsLayer = true;
            viewTransferring.WantsLayer = true;
            imgInProgress.WantsLayer = true;

            // Places the position at the frame centre, with a 0.5 anchor point, so the image
            // rotates around its middle rather than a corner. Example: a 24×24 frame at (10, 20)
            // gives the position (22, 32).
            imgInProgress.Layer.Position = new CGPoint(
                imgInProgress.Frame.X + (imgInProgress.Frame.Width / 2),
                imgInProgress.Frame.Y + (imgInProgress.Frame.Height / 2)
            );
            imgInProgress.Layer.AnchorPoint = new CGPoint(0.5f, 0.5f);

            btnViewFiles.SetText(DesktopStrings.transfer_folder_view_files);
            btnViewFiles.Activated += OnShowTransfers;

            btnOpenTransfers.SetText(DesktopStrings.backup_preferences_open_transfers);
            btnOpenTransfers.Activated += OnShowTransfers;
            // The width becomes the label's fitting width plus 20 points of padding; the height is
            // unchanged.
            btnOpenTransfers.Frame = new CGRect(btnOpenTransfers.Frame.X, btnOpenTransfers.Frame.Y, btnOpenTransfers.FittingLabelSize.Width + 20, btnOpenTransfers.Frame.Height);
            btnOpenTransfers.CenterText();

            // Both panels start hidden, and ShowSyncStatus reveals one once the state is known.
            viewNotTransferring.Hidden = true;
            viewTransferring.Hidden = true;

            ((ImageTextButton)btnAddFolder).SetText(DesktopStrings.desktop_preferences_add_folder);
            ((ImageTextButton)btnAddFolder).SetImage("plus_turquoise", 20, 20);

            colViewSyncFolders.WantsLayer = true;
            colViewSyncFolders.Layer.BorderWidth = 0;
            colViewSyncFolders.Delegate = new FoldersDelegate();
            // Each row is as wide as the collection view at load time and 30 points tall, with no
            // spacing between rows.
            var flowLayout = new NSCollectionViewFlowLayout
            {
                ItemSize = new CGSize(colViewSyncFolders.Bounds.Width, 30),
                MinimumInteritemSpacing = 0,
                MinimumLineSpacing = 0,
            };
            colViewSyncFolders.CollectionViewLayout = flowLayout;
            colViewSyncFolders.RegisterClassForItem(typeof(SyncFolderRow), cellIdentifier);

            btnAddFolder.Activated += BtnAddFolder_Activated;
            btnSave.Activated += BtnSave_Activated;
            btnCancel.Activated += BtnCancel_Activated;
            btnSwitch.Activated += BtnSwitch_Activated;

            // Fire and forget: the list appears once the database query finishes.
            InitFoldersFromDB().SafeFireAndForget();
        }

        /// <summary>
        /// A null or empty path refreshes every row's status. Otherwise the rows refresh only when
        /// the path starts with some folder's LocalId. Example: "/Users/me/Pictures/a.jpg" matches
        /// a folder whose LocalId is "/Users/me/Pictures".
        /// </summary>
        private void RefreshIconOverlayForPath(string pathToRefresh)
        {
            if (!string.IsNullOrEmpty(pathToRefresh))
            {
                if (_syncFolders.FirstOrDefault(x => pathToRefresh.StartsWith(x.LocalId)) != null)
                {
                    InvokeOnMainThread(() =>
                    {
                        if (colViewSyncFolders?.DataSource != null)
                        {
                            ((FoldersDataSource)colViewSyncFolders.DataSource).UpdateFolderStatus();
                        }
                    });
                }
            }
            else
            {
                InvokeOnMainThread(() =>
                {
                    if (colViewSyncFolders?.DataSource != null)
                    {
                        ((FoldersDataSource)colViewSyncFolders.DataSource).UpdateFolderStatus();
                    }
                });
            }
        }

        /// <summary>
        /// A running transfer outranks syncing, so this event changes IsSynching only when nothing
        /// is transferring. A null folder means syncing has ended.
        /// </summary>
        private void BackupService_SyncingFolderChanged(object sender, SyncFolder sf)
        {
            if (!IsTransferring)
                IsSynching = sf != null;
        }

        /// <summary>
        /// Transferring means the service exists, is Running and has at least one transfer group;
        /// Running with zero groups counts as not transferring. Passing true adds the current
        /// file's partial progress to the percentage.
        /// </summary>
        private async void TransfersService_CurrentTransferProgressChanged(object sender, EventArgs e)
        {
            IsTransferring =
                AppDelegate.TransfersService != null
                && AppDelegate.TransfersService.State == TransfersService.TransfersState.Running
                && (AppDelegate.TransfersService.TransferGroups?.Count ?? 0) > 0;
            // Syncing is only ever set true here. It becomes false through
            // BackupService_SyncingFolderChanged.
            if (!IsTransferring && AppDelegate.BackupService?.CurrentSyncingFolder != null)
            {
                IsSynching = true;
            }
            await SetProgressLabels(true);
        }

        /// <summary>
        /// Runs the same state check as the handler above, but passes false, so the percentage
        /// counts whole files only and moves one file at a time.
        /// </summary>
        private async void TransfersService_ProgressChanged(object sender, EventArgs e)
        {
            IsTransferring =
                AppDelegate.TransfersService != null
                && AppDelegate.TransfersService.State == TransfersService.TransfersState.Running
                && (AppDelegate.TransfersService.TransferGroups?.Count ?? 0) > 0;
            if (!IsTransferring && AppDelegate.BackupService?.CurrentSyncingFolder != null)
            {
                IsSynching = true;
            }
            await SetProgressLabels(false);
        }

        /// <summary>
        /// Counts only the files whose task belongs to a live transfer group, then shows "n of
        /// total" and a percentage. n is the file in progress: with 10 files and 3 finished it
        /// shows 4 of 10, and with all 10 finished it stays at 10. The percentage is finished files
        /// plus the optional current progress, divided by the total and truncated. For example, 3
        /// plus a CurrentTransferProgress of 0.5 over 10 gives 35%.
        /// </summary>
        private async Task SetProgressLabels(bool useCurrentTransferProgress)
        {
            // Returns before taking the lock, so when nothing is transferring these labels are
            // left alone.
            if (!_isTransferring) return;

            await updateLabelsLocker.WaitAsync();
            try
            {
                // The label work runs on the main thread. The completion source lets this method
                // wait for that work, and receive its exception, while it still holds the
                // semaphore.
                var tcs = new TaskCompletionSource<bool>();
                InvokeOnMainThread(() =>
                {
                    try
                    {
                        var expectedFileCount = 0;
                        int fileCount = 0;
                        string label = "";
                        string percentage = "";
                        if (AppDelegate.TransfersService?.FilesToTransfer != null)
                        {
                            // This is a lazy query, so each Count below runs the filter again over
                            // the current collections.
                            var groupFiles = AppDelegate.TransfersService.FilesToTransfer.Where(x => AppDelegate.TransfersService.TransferGroups?.FirstOrDefault(y => y.TaskId == x.TransferTaskId) != null);
                            expectedFileCount = groupFiles.Count();
                            if (expectedFileCount > 0)
                            {
                                // Entries with Status 5 are the ones counted as finished.
                                var filesTransferred = groupFiles.Count(x => x.Status == (int)Constants.TransferFileStatus.Transferred);
                                var allUploadedButLast = filesTransferred >= expectedFileCount;

                                fileCount = !allUploadedButLast ? filesTransferred + 1 : filesTransferred;
                                label = $"{fileCount} {DesktopStrings.account_of} {expectedFileCount}";

                                double progress = filesTransferred;

                                if (useCurrentTransferProgress)
                                    progress += AppDelegate.TransfersService.CurrentTransferProgress;

                                // The int cast truncates, so 99.9 shows as 99%, and 100% appears
                                // only once every file counts as finished or the partial progress
                                // fills the remainder.
                                percentage = ((int)((progress / expectedFileCount) * 100)).ToString() + "%";
                            }
                        }
                        lblProgress.StringValue = label;
                        lblPercentage.StringValue = percentage;
                        tcs.SetResult(true);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                });
                await tcs.Task;
                // Holding the lock for another 100 ms limits label updates to about ten per
                // second.
                await Task.Delay(100);
            }
            finally
            {
                updateLabelsLocker.Release();
            }
        }

        /// <summary>
        /// Both transfer buttons use this handler; IsBusy ignores clicks while another handler is
        /// running.
        /// </summary>
        private void OnShowTransfers(object sender, EventArgs e)
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                AppDelegate.OpenTransfersWindow();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("BackupPreferences.OnShowTransfers", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Builds the Finder list from the database rather than from the unsaved working list, so
        /// it reflects only saved folders. Each enabled folder's LocalId is followed by
        /// "&lt;-|#|-&gt;", so folders A and B give "A&lt;-|#|-&gt;B&lt;-|#|-&gt;", with a trailing
        /// separator. When backup is off the string is empty, and both keys are still written and
        /// synchronized, so the user key always updates.
        /// </summary>
        public static async Task UpdateSyncFoldersForFinderExtension(UserPreferences userPrefs)
        {
            var sb = new StringBuilder();

            if (userPrefs.SyncModeOn)
            {
                var syncFolders = await AppDelegate.Database.GetSyncFolders(userPrefs.UserEmail);
                foreach (var folder in syncFolders)
                {
                    if (folder.SyncOn)
                    {
                        _ = sb.Append(folder.LocalId);
                        _ = sb.Append("<-|#|->");
                    }
                }
            }
            // If _userDefaults is still null, nothing is published.
            _userDefaults?.SetString(sb.ToString(), "SYNC_FOLDERS");
            _userDefaults?.SetString(userPrefs.UserEmail, "SYNC_USER");
            _userDefaults?.Synchronize();
        }

        private void BtnSwitch_Activated(object sender, EventArgs e)
        {
            SyncOn = btnSwitch.On;
        }

        /// <summary>
        /// Closes the pane without saving, so the working-list edits are not written to the
        /// database.
        /// </summary>
        private void BtnCancel_Activated(object sender, EventArgs e)
        {
            try
            {
                AppDelegate.CloseSettingsWindow();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("BackupPreferences.Cancel", ex);
            }
        }

        /// <summary>
        /// Uses the same transferring and syncing rules as the progress handlers but leaves the
        /// labels alone.
        /// </summary>
        private void TransfersService_StateChanged(object sender, EventArgs e)
        {
            IsTransferring =
                AppDelegate.TransfersService != null
                && AppDelegate.TransfersService.State == TransfersService.TransfersState.Running
                && (AppDelegate.TransfersService.TransferGroups?.Count ?? 0) > 0;
            if (!IsTransferring && AppDelegate.BackupService?.CurrentSyncingFolder != null)
            {
                IsSynching = true;
            }
        }

        /// <summary>
        /// Returns early when nothing changed or another action is running. The finally block
        /// clears the busy and loading states even when SaveChanges throws.
        /// </summary>
        private async void BtnSave_Activated(object sender, EventArgs e)
        {
            if (IsBusy || !_hasChanges)
                return;

            IsBusy = true;
            ((BackgroundButton)btnSave).IsLoading = true;

            try
            {
                await SaveChanges();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("BackupPreferencesViewController.BtnSave_Activated", ex);
            }
            finally
            {
                IsBusy = false;
                ((BackgroundButton)btnSave).IsLoading = false;
            }
        }

        /// <summary>
        /// Recursively deletes the hidden ".lorvevo" subdirectory from folderPath and from every
        /// folder below it. A path that does not exist is skipped. Each recursive call has its own
        /// catch, so an exception is logged and ends the walk only at that level.
        /// </summary>
        private void RemoveAllLorvevoHiddenFolders(string folderPath)
        {
            try
            {
                var directoryInfo = new DirectoryInfo(folderPath);
                if (directoryInfo.Exists)
                {
                    var hiddenFolderInfo = new DirectoryInfo(Path.Combine(folderPath, ".lorvevo"));
                    // The hidden folder is deleted with all its contents before descending, so the
                    // enumeration below no longer lists it.
                    if (hiddenFolderInfo.Exists)
                        hiddenFolderInfo.Delete(true);
                    var directories = directoryInfo.EnumerateDirectories();
                    if (directories != null && directories.Count() > 0)
                    {
                        foreach (var dir in directories)
                        {
                            RemoveAllLorvevoHiddenFolders(dir.FullName);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                AppDelegate.Analytics.LogException("BackupPreferencesViewController.RemoveAllLorvevoHiddenFolders", e);
            }
        }

        /// <summary>
        /// Adds the chosen folder to the working list only; nothing reaches the database until
        /// Save.
        /// </summary>
        private async void BtnAddFolder_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                var dlg = new NSOpenPanel
                {
                    Title = "Choose single directory",
                    ShowsResizeIndicator = true,
                    ShowsHiddenFiles = false,
                    CanChooseFiles = false,
                    CanChooseDirectories = true
                };

                // A result of 1 is the panel's OK response; cancelling adds nothing.
                if (dlg.RunModal() == (int)NSModalResponse.OK)
                {
                    // nsurl of our folder:
                    var url = dlg.Url;
                    if (url != null)
                    {
                        var folderPath = url.Path;
                        // The album name is the last path component: "/Users/me/Pictures/Trip"
                        // gives "Trip".
                        var albumName = folderPath.Split('/').Last();
                        var userPrefs = await AppDelegate.GetCurrentUserPrefs();

                        // The destination is the user's default destination and the album name
                        // joined by "<-|#|->". NewlyAdded stays true until SaveChanges clears it.
                        var syncFolder = new SyncFolder
                        {
                            User = userPrefs.UserEmail,
                            Name = albumName,
                            AlbumType = 2,
                            Destination = $"{userPrefs.DefaultDestination}<-|#|->{albumName}",
                            LocalId = folderPath,
                            Count = 0,
                            NewlyAdded = true,
                            SyncOn = true
                        };

                        _syncFolders.Add(syncFolder);
                        viewNoSyncFolders.Hidden = (_syncFolders?.Count ?? 0) > 0;
                        if (colViewSyncFolders.DataSource != null)
                        {
                            (colViewSyncFolders.DataSource as FoldersDataSource)?.UnHookEvents();
                        }
                        // The view is reloaded after UnHookEvents is called on the current data
                        // source.
                        colViewSyncFolders.ReloadData();
                        HasChanges = true;
                    }
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("BackupPreferencesViewController.AddFolderButtonAction", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Makes sure the default folder is registered, loads the user's folders, and reconciles
        /// each one with the disk before handing the list to a new data source. A folder whose
        /// directory is missing is switched off and flagged, and its earlier on/off state is
        /// remembered. When the directory returns, that state is restored. Each change is saved
        /// immediately.
        /// </summary>
        private async Task InitFoldersFromDB()
        {
            var userPrefs = await AppDelegate.GetCurrentUserPrefs();
            await CheckLorvevoFolder(userPrefs);
            var syncFolders = await AppDelegate.Database.GetSyncFolders(userPrefs.UserEmail);
            if (syncFolders != null)
            {
                for (int i = syncFolders.Count - 1; i >= 0; i--)
                {
                    var folder = syncFolders[i];
                    if (!folder.SourceNotFound && !Directory.Exists(folder.LocalId))
                    {
                        // Example: an enabled folder whose directory was deleted becomes SyncOn
                        // false, SourceNotFound true and WasOnBeforeMissing true. Once the
                        // directory exists again, SyncOn goes back to true.
                        folder.WasOnBeforeMissing = folder.SyncOn;
                        folder.SyncOn = false;
                        folder.SourceNotFound = true;
                        _ = await AppDelegate.Database.SaveSyncFolder(folder);
                    }
                    else if (folder.SourceNotFound && Directory.Exists(folder.LocalId))
                    {
                        folder.SyncOn = folder.WasOnBeforeMissing;
                        folder.SourceNotFound = false;
                        _ = await AppDelegate.Database.SaveSyncFolder(folder);
                    }
                }
            }
           
            // Replacing the working list discards any unsaved additions, removals or destination
            // edits.
            _syncFolders = syncFolders;
            viewNoSyncFolders.Hidden = (_syncFolders?.Count ?? 0) > 0;
            // The old data source's handlers are detached before the new one is wired, so a row
            // event cannot reach this controller twice.
            if (colViewSyncFolders.DataSource != null)
            {
                var formerDataSource = (colViewSyncFolders.DataSource as FoldersDataSource);
                if (formerDataSource != null)
                {
                    formerDataSource.RemoveFolder -= DataSource_RemoveFolder;
                    formerDataSource.CheckedChanged -= DataSource_CheckedChanged;
                    formerDataSource.EditFolder -= DataSource_EditFolder;
                    formerDataSource.OpenFolder -= DataSource_OpenFolder;
                }
            }
            var dataSource = new FoldersDataSource(_syncFolders);
            dataSource.RemoveFolder += DataSource_RemoveFolder;
            dataSource.CheckedChanged += DataSource_CheckedChanged;
            dataSource.EditFolder += DataSource_EditFolder;
            dataSource.OpenFolder += DataSource_OpenFolder;
            colViewSyncFolders.DataSource = dataSource;
        }

        /// <summary>
        /// Creates a folder named "Lorvevo" in the user's Documents directory and registers it as
        /// an enabled sync folder. This is skipped if SaveChanges has recorded
        /// RemovedLorvevoFolder or if a folder with exactly this path is already registered. If
        /// directory creation fails, the failure is logged as an event and registration still goes
        /// ahead.
        /// </summary>
        private async Task CheckLorvevoFolder(UserPreferences userPrefs)
        {
            try
            { 
                if (userPrefs == null || userPrefs.RemovedLorvevoFolder)
                    return;
                // Uses the first Documents URL in the user domain; with none, the method returns
                // early.
                var folderPath = NSFileManager.DefaultManager.GetUrls(
                    NSSearchPathDirectory.DocumentDirectory,
                    NSSearchPathDomain.User
                )?.First()?.Path;
                if (string.IsNullOrEmpty(folderPath))
                    return;
                var lorvevoFolderPath = $"{folderPath}/Lorvevo";
                try
                {
                    NSFileManager.DefaultManager.CreateDirectory(lorvevoFolderPath, true, null);
                }
                catch (Exception e)
                {
                    var parameters = new Dictionary<string, string>
                    {
                        { "Exception", e.ToString() },
                        { "Message", e.Message }
                    };
                    AppDelegate.Analytics.LogEvent("CreateLorvevoFolderFail", parameters);
                }
                // check if alrady exists
                var syncFolders = await AppDelegate.Database.GetSyncFolders(userPrefs.UserEmail);
                // An exact path match keeps this registration to once per path.
                var lorvevoFolder = syncFolders.FirstOrDefault(x => x.LocalId.Equals(lorvevoFolderPath));
                if (lorvevoFolder == null)
                {
                    var syncFolder = new SyncFolder
                    {
                        User = userPrefs.UserEmail,
                        Name = "Lorvevo",
                        AlbumType = 1,
                        Destination = userPrefs.DefaultDestination,
                        LocalId = lorvevoFolderPath,
                        Count = 0,
                        SyncOn = true
                    };

                    _ = await AppDelegate.Database.SaveSyncFolder(syncFolder);
                }
            }
            catch (Exception e)
            {
                AppDelegate.Analytics.LogException("BackupPrefsVC.CheckLorvevoFolder", e);
            }
        }

        /// <summary>
        /// Asks NSWorkspace to show the folder in a Finder window.
        /// </summary>
        private void DataSource_OpenFolder(object sender, SyncFolder sf)
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                _ = NSWorkspace.SharedWorkspace.SelectFile(sf.LocalId, sf.LocalId);
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("BackupPreferences.OpenFolder", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// IsBusy covers only the call to EditDestination. The callback runs whenever that delegate
        /// invokes it.
        /// </summary>
        private void DataSource_EditFolder(object sender, SyncFolder folder)
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                EditDestination(
                    delegate (
                        string destinationPath,
                        List<AlbumColumn> selectionAlbum,
                        List<FolderColumn> selectionFolder
                    )
                    {
                        // A single selected album label is appended to the path with no separator:
                        // path P and label L give PL. With zero or several albums, the path is
                        // used as given.
                        if (selectionAlbum.Count == 1)
                        {
                            destinationPath += selectionAlbum[0].Label;
                        }
                        // An unchanged destination leaves HasChanges alone. A changed one sets
                        // ChangedDestination, which makes SaveChanges remove the folder's hidden
                        // subfolders.
                        if (folder.Destination != destinationPath)
                        {
                            folder.Destination = destinationPath;
                            folder.ChangedDestination = true;
                            HasChanges = true;
                            if (colViewSyncFolders.DataSource != null)
                            {
                                (colViewSyncFolders.DataSource as FoldersDataSource)?.UnHookEvents();
                            }
                            colViewSyncFolders.ReloadData();
                        }
                    },
                    folder.Destination
                );
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("BackupPreferences.EditFolder", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Any checkbox toggle enables Save, even one that restores the original state.
        /// </summary>
        private void DataSource_CheckedChanged(object sender, SyncFolder e)
        {
            HasChanges = true;
        }

        /// <summary>
        /// Removal affects only the working list. SaveChanges later finds the folder missing by
        /// LocalId and deletes it from the database.
        /// </summary>
        private void DataSource_RemoveFolder(object sender, SyncFolder sf)
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                _ = _syncFolders.Remove(sf);
                viewNoSyncFolders.Hidden = (_syncFolders?.Count ?? 0) > 0;
                if (colViewSyncFolders.DataSource != null)
                {
                    (colViewSyncFolders.DataSource as FoldersDataSource)?.UnHookEvents();
                }
                colViewSyncFolders.ReloadData();
                HasChanges = true;
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("BackupPreferences.RemoveFolder", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Compares the database list with the working list by LocalId. Folders no longer listed
        /// can have their transfers cancelled, then lose their hidden subfolders and database rows.
        /// Every listed folder is then saved, the backup worker restarted and the Finder list
        /// republished. Cancellation is checked before starting and after each folder save, so a
        /// cancelled save can leave some folders written and HasChanges still true.
        /// </summary>
        public async Task SaveChanges()
        {
            try
            {
                var cancellationToken = GetCancellationToken();
                var userPrefs = await AppDelegate.GetCurrentUserPrefs();

                var syncFolders = await AppDelegate.Database.GetSyncFolders(userPrefs.UserEmail);

                //Cancel transfers before deleting sync folders keeping them
                if (!cancellationToken.IsCancellationRequested)
                {
                    // Null means the user has not been asked yet. The popup therefore appears at
                    // most once per save, for the first removed folder with active transfer
                    // groups, and that answer applies to every removed folder after it.
                    bool? cancelTransfersConfirmed = null;
                    foreach (var syncFolder in syncFolders)
                    {
                        if (_syncFolders.FirstOrDefault(x => x.LocalId.Equals(syncFolder.LocalId)) == null) // the sync folder is no longer in the list
                        {
                            if (!cancelTransfersConfirmed.HasValue)
                            {
                                var task = await AppDelegate.Database.GetTaskSyncFolder(syncFolder.Id, userPrefs.UserEmail);
                                if ((task != null) && (AppDelegate.TransfersService.TransferGroups?.Count((x) => x.TaskId == task.Id) > 0))
                                {
                                    // The popup reports through callbacks, and the completion
                                    // source turns them into an awaitable answer. On confirm, this
                                    // folder's transfers are cleared before the result is set.
                                    var tcs = new TaskCompletionSource<bool>();
                                    Action onConfirm = async () => {
                                        await AppDelegate.TransfersService.ClearTransfersForTask(task.Id, userPrefs.UserEmail);
                                        tcs.SetResult(true);
                                    };
                                    Action onCancel = () => tcs.SetResult(false);

                                    SettingsWindowController.ShowConfirmPopup(DesktopStrings.sync_off_remove_folders_message, onConfirm, onCancel);
                                    cancelTransfersConfirmed = await tcs.Task;
                                }
                            }
                            // After a yes, later removed folders have their transfers cleared
                            // without asking. The first folder is checked again and cleared only
                            // if groups for its task remain.
                            if (cancelTransfersConfirmed.GetValueOrDefault())
                            {
                                var task = await AppDelegate.Database.GetTaskSyncFolder(syncFolder.Id, userPrefs.UserEmail);
                                if ((task != null) && (AppDelegate.TransfersService.TransferGroups?.Count((x) => x.TaskId == task.Id) > 0))
                                {
                                    await AppDelegate.TransfersService.ClearTransfersForTask(task.Id, userPrefs.UserEmail);
                                }
                            }
                            // The hidden subfolders are removed and the row deleted whether or not
                            // transfers were cancelled; the delete is not awaited.
                            RemoveAllLorvevoHiddenFolders(syncFolder.LocalId);
                            AppDelegate.Database.DeleteSyncFolder(syncFolder).SafeFireAndForget();
                            // Removing the default folder, matched by album type and a
                            // case-insensitive name, is stored in the prefs so CheckLorvevoFolder
                            // will not register it again.
                            if (syncFolder.AlbumType == 1 && syncFolder.Name.ToLower().Equals("lorvevo"))
                            {
                                userPrefs.RemovedLorvevoFolder = true;
                                await AppDelegate.SaveCurrentUserPrefs();
                            }
                        }
                    }

                    // Every listed folder is saved, whether it changed or not.
                    foreach (var f in _syncFolders)
                    {
                        if (f != null)
                        {
                            _ = await AppDelegate.Database.SaveSyncFolder(f);
                            f.NewlyAdded = false;
                            // Hidden subfolders are removed only for folders whose destination
                            // changed, and the flag is then cleared so a later save does not
                            // repeat the removal.
                            if (f.ChangedDestination)
                            {
                                RemoveAllLorvevoHiddenFolders(f.LocalId);
                                f.ChangedDestination = false;
                            }

                            if (cancellationToken.IsCancellationRequested)
                                return;
                        }
                    }
                    //Restart the worker to take into account the modification
                    AppDelegate.RestartBackupWorker();

                    // Runs after all folders are saved, so the Finder list read from the database
                    // includes them.
                    await UpdateSyncFoldersForFinderExtension(userPrefs);
                    // Save is disabled only when every step has finished. An exception skips this
                    // line and leaves HasChanges true, so Save stays enabled and the user can try
                    // again.
                    HasChanges = false;
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("BackupPreferencesViewController.SaveChanges", ex);
            }
        }
    }
}
