/*
 * Backs the backup-preferences page. It loads the user's sync folders from the database, lets the
 * user toggle, add, remove and retarget them in memory, and writes those edits back only on save,
 * after which the backup worker is restarted. The constructor starts Init without awaiting it.
 * Init loads preferences and folders, subscribes to refresh messages, waits for the transfers
 * service, and then attaches handlers to the transfer and backup services. Those handlers
 * recompute IsTransferring and IsSynching and re-raise the three progress strings. Close and
 * Reopen detach and reattach the same handlers, coordinating with Init through _hooked and
 * _closed, while folder status icons come from probing each directory and the sync database found
 * in it or an ancestor.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Lorvevo.Database;
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Services;
using Lorvevo.Windows.Pages;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static Lorvevo.Services.TransfersService;
using Forms = System.Windows.Forms;

namespace Lorvevo.Windows.ViewModels
{
    class BackupPreferencesViewModel : BaseViewModel
    {
        public Command CancelCommand { get; private set; }
        public Command SaveCommand { get; private set; }
        public Command AddFolderCommand { get; private set; }
        public Command<SyncFolder> FolderSelectionChangedCommand { get; private set; }
        public Command<SyncFolder> RemoveFolderCommand { get; private set; }
        public Command<SyncFolder> OpenFolderCommand { get; private set; }
        public Command<SyncFolder> EditFolderCommand { get; private set; }
        public Command ClosePopupCommand { get; private set; }
        public Command NoPopupCommand { get; private set; }
        public Command YesPopupCommand { get; private set; }
        public Command NoPopupRFCommand { get; private set; }
        public Command YesPopupRFCommand { get; private set; }
        public Command ViewTransfersCommand { get; private set; }

        /// <summary>
        /// Set by ConfirmSaveChanges. After the save-changes popup is answered, OnYesPopup runs it
        /// after saving and OnNoPopup runs it without saving.
        /// </summary>
        Action _actionConfirmSaveChanges;
        /// <summary>
        /// Created by OnSave when a removed folder still has queued transfers. OnSave awaits its
        /// task while ShowingPopupRemoveFolders is true, and the RF yes/no commands complete it
        /// with true or false.
        /// </summary>
        TaskCompletionSource<bool> _popupTask;

        /// <summary>
        /// Loaded by Init and null until then, so an ApplySyncOn triggered earlier fetches the
        /// preferences itself.
        /// </summary>
        UserPreferences _userPrefs;
        // _hooked: Init has attached the service handlers; _closed: the page is off screen.
        bool _hooked;
        bool _closed;

        public bool SyncOn
        {
            get => _syncOn;
            set
            {
                SetProperty(ref _syncOn, value);
                // Every assignment, including Init's first one, schedules ApplySyncOn. That call
                // only persists anything when the value differs from the stored SyncModeOn.
                ApplySyncOn(_userPrefs).SafeFireAndForget();
            }
        }
        bool _syncOn;

        public bool IsSynching
        {
            get { return _isSynching; }
            set
            {
                SetProperty(ref _isSynching, value);

                // A running folder sync also sets IsTransferring to true. Setting IsSynching to
                // false leaves IsTransferring as it was.
                if (value)
                    IsTransferring = true;
            }
        }
        bool _isSynching;

        public bool IsTransferring
        {
            get => _isTransferring;
            set
            {
                SetProperty(ref _isTransferring, value);
                // Also reruns ApplySyncOn, which changes nothing unless SyncOn differs from the
                // stored preference.
                ApplySyncOn(_userPrefs).SafeFireAndForget();
            }
        }
        bool _isTransferring;

        public string TransfersPercentage
        {
            get
            {
                // Computes transferred files plus the running file's fraction, divided by the
                // queued file count. Example: 10 queued, 3 transferred and CurrentTransferProgress
                // 0.5 give (3 + 0.5) / 10 = 0.35, shown as 35%.
                double progress = 0.0;
                try
                {
                    // Returns empty while a folder sync runs, because the title then names that
                    // folder instead of a transfer.
                    if (IsSynching || App.TransfersService?.FilesToTransfer == null)
                        return "";

                    // Only files whose TransferTaskId matches a current transfer group are
                    // counted. When TransferGroups is null no file matches, so the queue is empty
                    // and the text is empty.
                    var queue = App.TransfersService.FilesToTransfer.Where(x => App.TransfersService.TransferGroups?.FirstOrDefault(y => y.TaskId == x.TransferTaskId) != null);
                    if (!queue.Any())
                        return "";
                    progress = ((queue.Count(x => x.Status == (int)Constants.TransferFileStatus.Transferred)
                        + App.TransfersService.CurrentTransferProgress) / queue.Count());
                    // A negative result yields an empty string rather than a negative percentage.
                    if (Math.Sign(progress) < 0)
                        return "";

                    progress *= 100;
                }
                catch (Exception)
                { }

                // An exception before progress is assigned leaves it at 0, giving 0%. The int cast
                // truncates, so 99.9 shows as 99%.
                return $"{(int)progress}%";
            }
        }

        public string TransfersTitle
        {
            get
            {
                // The title and TransfersProgress both switch on IsSynching, so they always
                // describe the same activity.
                if (IsSynching)
                    return DesktopStrings.backup_preferences_syncing_folder;

                return DesktopStrings.backup_preferences_transfer_progress;
            }
        }

        public string TransfersProgress
        {
            get
            {
                // During a sync, the name of the folder being synced replaces the file counter.
                if (IsSynching)
                    return App.BackupService?.CurrentSyncingFolder?.Name ?? string.Empty;

                if (App.TransfersService?.FilesToTransfer == null)
                    return "";

                var queue = App.TransfersService.FilesToTransfer.Where(x => App.TransfersService.TransferGroups?.FirstOrDefault(y => y.TaskId == x.TransferTaskId) != null);
                var index = queue.Count(x => x.Status == (int)Constants.TransferFileStatus.Transferred);
                var count = queue.Count();
                // The counter points at the file in progress: with 3 of 10 transferred it reads 4
                // of 10. When all 10 are done it stays at 10 of 10, and an empty queue reads 0 of
                // 0.
                index = index < count ? index + 1 : index;
                return $"{index} {DesktopStrings.account_of} {count}";
            }
        }

        public bool ShowingPopupRemoveTransfers
        {
            get => _showingPopupRemoveTransfers;
            set => SetProperty(ref _showingPopupRemoveTransfers, value);
        }
        bool _showingPopupRemoveTransfers;

        public bool ShowingPopupRemoveFolders
        {
            get => _showingPopupRemoveFolders;
            set => SetProperty(ref _showingPopupRemoveFolders, value);
        }
        bool _showingPopupRemoveFolders;


        public bool ShowingPopupSaveChanges
        {
            get => _showingPopupSaveChanges;
            set => SetProperty(ref _showingPopupSaveChanges, value);
        }
        bool _showingPopupSaveChanges;

        public bool HasChanges
        {
            get => _hasChanges;
            set => SetProperty(ref _hasChanges, value);
        }
        bool _hasChanges;

        public ObservableCollection<SyncFolder> SyncFolders
        {
            get => _syncFolders;
            set
            {
                SetProperty(ref _syncFolders, value);
                UpdateFoldersStatus().SafeFireAndForget();
            }
        }
        ObservableCollection<SyncFolder> _syncFolders;

        public bool IsSaving
        {
            get => _isSaving;
            set => SetProperty(ref _isSaving, value);
        }
        bool _isSaving;

        public BackupPreferencesViewModel() : base()
        {
            CancelCommand = new Command(OnCancel);
            // Async handlers are started without being awaited, so a command returns as soon as
            // its task begins.
            SaveCommand = new Command(() => OnSave().SafeFireAndForget());
            AddFolderCommand = new Command(() => OnAddFolder().SafeFireAndForget());
            FolderSelectionChangedCommand = new Command<SyncFolder>(OnFolderSelectionChanged);
            RemoveFolderCommand = new Command<SyncFolder>(OnRemoveFolder);
            OpenFolderCommand = new Command<SyncFolder>(OnOpenFolder);
            EditFolderCommand = new Command<SyncFolder>(OnEditFolder);
            // Closing a popup is handled exactly like answering No.
            ClosePopupCommand = new Command(OnNoPopup);
            NoPopupCommand = new Command(OnNoPopup);
            YesPopupCommand = new Command(() => OnYesPopup().SafeFireAndForget());
            // These two complete the task OnSave awaits while the remove-folders popup is shown.
            // With no task created yet, the null check makes them do nothing.
            NoPopupRFCommand = new Command(() => _popupTask?.SetResult(false));
            YesPopupRFCommand = new Command(() => _popupTask?.SetResult(true));
            ViewTransfersCommand = new Command(ShowTransfers);

            // Init is not awaited, so the view model exists before preferences, folders or service
            // handlers are in place.
            Init().SafeFireAndForget();
        }

        private void ShowTransfers()
        {
            NotifyIconViewModel.Instance?.ShowTransfersCommand.Execute(null);
        }

        /// <summary>
        /// Shows the save-changes popup and keeps the action to run once the user answers, with or
        /// without saving.
        /// </summary>
        public void ConfirmSaveChanges(Action action)
        {
            _actionConfirmSaveChanges = action;
            ShowingPopupSaveChanges = true;
        }

        async Task Init()
        {
            // OnCancel cancels this token, and checking it after the await stops setup when the
            // page was cancelled while preferences were loading.
            var ct = GetCancellationToken();
            _userPrefs = await App.GetCurrentUserPrefs();
            if (ct.IsCancellationRequested)
                return;
            // This assignment triggers ApplySyncOn with the loaded preferences. Since the values
            // already match, nothing is written.
            SyncOn = _userPrefs.SyncModeOn;

            await SetSyncFolders(_userPrefs.UserEmail, ct);
            // Cleared after the initial load so that loading itself does not count as an unsaved
            // edit.
            HasChanges = false;

            // A refresh request reloads the folder list only when there are no unsaved edits, so
            // in-memory changes are never overwritten by it.
            WeakReferenceMessenger.Default.Register<RefreshSyncFoldersMessage>(this, async (r, m) =>
            {
                if (!HasChanges)
                {
                    var userPrefs = await App.GetCurrentUserPrefs();
                    await SetSyncFolders(userPrefs.UserEmail, ct);
                }
            });

            // The message carries a path, and only folders whose LocalId prefixes that path get
            // their icon recomputed.
            WeakReferenceMessenger.Default.Register<RefreshIconOverlayMessage>(this, (r, m) =>
            {
                UpdateFoldersStatus(m.Value).SafeFireAndForget();
            });

            // Polls every 300 ms until the app-wide transfers service exists, because the handlers
            // below must be attached to it.
            while (App.TransfersService == null)
                await Task.Delay(300);

            // Transferring means the service is Running with at least one transfer group and at
            // least one queued file. A running folder sync is reported only when this is false.
            IsTransferring = ((App.TransfersService != null && App.TransfersService.State == TransfersState.Running)
                                && (App.TransfersService.TransferGroups?.Count ?? 0) > 0 && (App.TransfersService.FilesToTransfer?.Count ?? 0) > 0);
            if (!IsTransferring)
                IsSynching = App.BackupService?.CurrentSyncingFolder != null;

            App.TransfersService.StateChanged += TransfersService_StateChanged;
            App.TransfersService.ProgressChanged += TransfersService_ProgressChanged;
            App.TransfersService.CurrentTransferProgressChanged += TransfersService_CurrentTransferProgressChanged;
            if (App.BackupService != null)
                App.BackupService.SyncingFolderChanged += BackupService_SyncingFolderChanged;
            // Marks the handlers as attached. If Close ran while Init was still waiting, calling
            // Close again removes the handlers just added.
            _hooked = true;
            if (_closed)
                Close();
        }

        /// <summary>
        /// The page left the screen: the app-wide services let go of this view model.
        /// </summary>
        public void Close()
        {
            // Setting _closed before unsubscribing lets an Init that has not yet attached its
            // handlers detach them as soon as it does.
            _closed = true;
            if (App.TransfersService != null)
            {
                App.TransfersService.StateChanged -= TransfersService_StateChanged;
                App.TransfersService.ProgressChanged -= TransfersService_ProgressChanged;
                App.TransfersService.CurrentTransferProgressChanged -= TransfersService_CurrentTransferProgressChanged;
            }
            if (App.BackupService != null)
                App.BackupService.SyncingFolderChanged -= BackupService_SyncingFolderChanged;
        }

        /// <summary>
        /// The page is on screen again (back from the album picker): the handlers Close removed are
        /// attached again; before Init has attached them there is nothing to restore.
        /// </summary>
        public void Reopen()
        {
            // Acts only after Close, so repeated calls never attach the handlers twice.
            if (!_closed)
                return;
            _closed = false;
            // _closed is already cleared at this point, so an Init still running will keep the
            // handlers it attaches.
            if (!_hooked || App.TransfersService == null)
                return;
            App.TransfersService.StateChanged += TransfersService_StateChanged;
            App.TransfersService.ProgressChanged += TransfersService_ProgressChanged;
            App.TransfersService.CurrentTransferProgressChanged += TransfersService_CurrentTransferProgressChanged;
            if (App.BackupService != null)
                App.BackupService.SyncingFolderChanged += BackupService_SyncingFolderChanged;
        }

        /// <summary>
        /// Reconciles each stored folder with the disk, then replaces SyncFolders with a sorted
        /// copy and refreshes the status icons.
        /// </summary>
        async Task SetSyncFolders(string userEmail, System.Threading.CancellationToken ct)
        {
            // Runs first so that a newly created default folder is already in the database when
            // the folders are read below.
            await CheckLorvevoFolder();
            App.LogMessage($"Setting Sync folders!");
            var syncFolders = await App.Database.GetSyncFolders(userEmail);
            App.LogMessage($"{syncFolders.Count} Sync folders found!");
            
            if (ct.IsCancellationRequested)
                return;
            if (syncFolders != null)
            {
                for (var i = syncFolders.Count - 1; i >= 0; i--)
                {
                    // A folder whose directory vanished is switched off and flagged, and a flagged
                    // folder whose directory is back regains its earlier SyncOn. Both cases are
                    // saved immediately, outside the save/cancel flow.
                    var folder = syncFolders[i];
                    //if Folder doesn't exist, turn syncing folder off
                    if (!folder.SourceNotFound &&!Directory.Exists(folder.LocalId))
                    {
                        //set properties to be able to restore syncing on if folder is recreated
                        folder.WasOnBeforeMissing = folder.SyncOn;
                        folder.SyncOn = false;
                        folder.SourceNotFound = true;
                        await App.Database.SaveSyncFolder(folder);
                    }
                    else if (folder.SourceNotFound && Directory.Exists(folder.LocalId))
                    {
                        //set all back to normal if folder reappeared
                        folder.SyncOn = folder.WasOnBeforeMissing;
                        folder.SourceNotFound = false;
                        await App.Database.SaveSyncFolder(folder);
                    }
                }
                // Sorting by AlbumType puts the default folder (type 1) before user-added folders
                // (type 2), each group ordered by name. The setter also starts an unawaited status
                // refresh before the awaited one below.
                SyncFolders = new ObservableCollection<SyncFolder>(syncFolders.OrderBy(x => x.AlbumType)
                                                                            .ThenBy(n => n.Name));
                await UpdateFoldersStatus();
            }
        }

        /// <summary>
        /// Ensures the default folder under the user's personal documents folder exists on disk and
        /// has a database entry. It does nothing once RemovedLorvevoFolder is set, which OnSave
        /// does when that folder is removed.
        /// </summary>
        async Task CheckLorvevoFolder()
        {
            try
            {
                //check if Lorvevo folder is there, create it if not and add it as default sync folder
                var userPrefs = await App.GetCurrentUserPrefs();
                if (userPrefs.RemovedLorvevoFolder)
                    return;

                var syncFolderPathOld = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Lorvevo";
                var syncFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Zensabex Cloud";

                // The older folder name is kept when that directory exists. Otherwise the newer
                // path is used.
                var syncFolderPathRest = Directory.Exists(syncFolderPathOld) ? syncFolderPathOld : syncFolderPath;
                if (!Directory.Exists(syncFolderPathRest))
                {
                    // This branch runs only when the older folder is absent, so syncFolderPathRest
                    // equals syncFolderPath here.
                    Directory.CreateDirectory(syncFolderPath);
                }

                var syncFolderDB = await App.Database.GetSyncFolders(userPrefs.UserEmail);
                // LocalId is compared with the path by exact, case-sensitive string equality.
                var existsDefault = syncFolderDB.FirstOrDefault(x => x.LocalId.Equals(syncFolderPathRest));
                if (existsDefault == null)
                {
                    // Saved straight to the database with AlbumType 1 and sync on, without waiting
                    // for the user to press Save.
                    var syncFolder = new SyncFolder
                    {
                        User = userPrefs.UserEmail,
                        Name = Path.GetFileName(syncFolderPathRest),
                        AlbumType = 1,
                        Destination = userPrefs.DefaultDestination,
                        LocalId = syncFolderPathRest,
                        Count = 0,
                        SyncOn = true
                    };
                    await App.Database.SaveSyncFolder(syncFolder);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so SetSyncFolders still goes on to load the
                // folders.
                App.Analytics.LogException("SettingsWindow.CheckLorvevoFolder", ex);
            }
        }

        private void BackupService_SyncingFolderChanged(object sender, SyncFolder sf)
        {
            IsTransferring = ((App.TransfersService != null && App.TransfersService.State == TransfersState.Running)
                                && (App.TransfersService.TransferGroups?.Count ?? 0) > 0 && (App.TransfersService.FilesToTransfer?.Count ?? 0) > 0);
            // A null folder argument means no sync is running. Syncing is shown only when no
            // transfer is running.
            IsSynching = !IsTransferring && sf != null;
            OnPropertyChanged(nameof(TransfersTitle));
            OnPropertyChanged(nameof(TransfersProgress));
            OnPropertyChanged(nameof(TransfersPercentage));
        }

        private void TransfersService_CurrentTransferProgressChanged(object sender, EventArgs e)
        {
            IsTransferring = ((App.TransfersService != null && App.TransfersService.State == TransfersState.Running)
                                && (App.TransfersService.TransferGroups?.Count ?? 0) > 0 && (App.TransfersService.FilesToTransfer?.Count ?? 0) > 0);
            IsSynching = !IsTransferring && App.BackupService?.CurrentSyncingFolder != null;
            // The progress getters have no backing fields and read service state directly, so they
            // must be re-raised after each service event.
            OnPropertyChanged(nameof(TransfersTitle));
            OnPropertyChanged(nameof(TransfersProgress));
            OnPropertyChanged(nameof(TransfersPercentage));
        }

        private void TransfersService_ProgressChanged(object sender, EventArgs e)
        {
            IsTransferring = ((App.TransfersService != null && App.TransfersService.State == TransfersState.Running)
                                && (App.TransfersService.TransferGroups?.Count ?? 0) > 0 && (App.TransfersService.FilesToTransfer?.Count ?? 0) > 0);
            IsSynching = !IsTransferring && App.BackupService?.CurrentSyncingFolder != null;
            // Same recomputation as the state and current-progress handlers. Here IsSynching
            // depends on the backup service's current folder.
            OnPropertyChanged(nameof(TransfersTitle));
            OnPropertyChanged(nameof(TransfersProgress));
            OnPropertyChanged(nameof(TransfersPercentage));
        }

        private void TransfersService_StateChanged(object sender, EventArgs e)
        {
            IsTransferring = ((App.TransfersService != null && App.TransfersService.State == TransfersState.Running)
                                && (App.TransfersService.TransferGroups?.Count ?? 0) > 0 && (App.TransfersService.FilesToTransfer?.Count ?? 0) > 0);
            IsSynching = !IsTransferring && App.BackupService?.CurrentSyncingFolder != null;
            // With a non-running state IsTransferring becomes false, so the view falls back to the
            // sync display when a folder is syncing.
            OnPropertyChanged(nameof(TransfersTitle));
            OnPropertyChanged(nameof(TransfersProgress));
            OnPropertyChanged(nameof(TransfersPercentage));
        }

        /// <summary>
        /// Sets each folder's status icon. With a path, only folders whose LocalId is a prefix of
        /// it are checked, e.g. C:\Photos\a\x.jpg checks the folder C:\Photos.
        /// </summary>
        public async Task UpdateFoldersStatus(string path = null)
        {
            try
            {
                if (SyncFolders == null || SyncFolders.Count == 0)
                    return;
                foreach (var folder in SyncFolders)
                {
                    if (!string.IsNullOrEmpty(path) && !path.StartsWith(folder.LocalId))
                        continue;
                    var di = new DirectoryInfo(folder.LocalId);
                    // A folder whose directory does not exist keeps whatever icon it already had.
                    if (di == null || !di.Exists)
                        continue;

                    // A read-only directory, or one whose files cannot be listed, gets the error
                    // icon and is not looked up in the sync database.
                    if (di.Attributes.HasFlag(FileAttributes.ReadOnly))
                    {
                        folder.StatusImageSource = "../Images/folder_status_error.png";
                        continue;
                    }
                    else
                    {
                        try
                        {
                            di.GetFiles();
                        }
                        catch (Exception)
                        {
                            folder.StatusImageSource = "../Images/folder_status_error.png";
                            continue;
                        }
                    }

                    // Without a sync database in the folder or any ancestor, the icon is left
                    // unchanged.
                    var syncDatabasePath = FindSyncDatabasePath(di);
                    if (!string.IsNullOrEmpty(syncDatabasePath))
                    {
                        var db = new SyncDatabase(syncDatabasePath);
                        FolderToSync fts = null;
                        try
                        {
                            var info = new DirectoryInfo(folder.LocalId);
                            // Hidden folders are skipped. The continue inside the try still runs
                            // the finally, so the database is closed.
                            if (!info.Attributes.HasFlag(FileAttributes.Hidden))
                            {
                                var userPrefs = await App.GetCurrentUserPrefs();
                                if (userPrefs?.UserEmail != null)
                                    fts = await db.GetFolderToSyncFromPath(folder.LocalId, folder.Name, userPrefs.UserEmail);
                            }
                            else
                                continue;
                        }
                        finally
                        {
                            // Runs on every path, including when the lookup throws.
                            await db.Close();
                        }
                        if (fts != null)
                        {
                            // Symlink, Missing and Transfer all show the transfer icon.
                            // NotOnServer and any status not listed show the error icon.
                            switch (fts.Status)
                            {
                                case FileToSyncStatus.Symlink:
                                case FileToSyncStatus.Missing:
                                case FileToSyncStatus.Transfer:
                                    folder.StatusImageSource = "../Images/folder_status_transfer.png";
                                    break;
                                case FileToSyncStatus.Excluded:
                                    folder.StatusImageSource = "../Images/folder_status_not_sync.png";
                                    break;
                                case FileToSyncStatus.Ok:
                                    folder.StatusImageSource = "../Images/folder_status_ok.png";
                                    break;
                                case FileToSyncStatus.NotOnServer:
                                default:
                                    folder.StatusImageSource = "../Images/folder_status_error.png";
                                    break;
                            }
                            fts = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("BackupPrefsVM.UpdateFoldersStatus", ex);
            }
        }

        /// <summary>
        /// Walks up toward the root and returns the first path where the hidden transfer database
        /// file exists. For C:\A\B it tries C:\A\B, then C:\A, then C:\, and returns null past the
        /// root.
        /// </summary>
        string FindSyncDatabasePath(DirectoryInfo dir)
        {
            var sqlitePath = Path.Combine(dir.FullName, ".lorvevo", "lorvevo_transfer", "syncDB.db3");
            if (File.Exists(sqlitePath))
                return sqlitePath;
            if (dir.Parent != null)
                return FindSyncDatabasePath(dir.Parent);
            return null;
        }

        /// <summary>
        /// The save-changes popup takes priority: save, then run the stored action. Otherwise an
        /// open remove-transfers popup clears the queues, and both popup flags are cleared at the
        /// end either way.
        /// </summary>
        async Task OnYesPopup()
        {
            if (ShowingPopupSaveChanges)
            {
                await OnSave();
                // Runs even when OnSave returned early because it was busy or had no changes, or
                // when it logged a failure.
                _actionConfirmSaveChanges();
            }
            else if (ShowingPopupRemoveTransfers)
            {
                await OnClearTransfersQueue();
            }

            ShowingPopupRemoveTransfers = false;
            ShowingPopupSaveChanges = false;
        }

        void OnNoPopup()
        {
            if (ShowingPopupSaveChanges)
            {
                // Answering No skips saving but still runs the pending action, leaving HasChanges
                // as it was.
                _actionConfirmSaveChanges();
            }

            ShowingPopupRemoveTransfers = false;
            ShowingPopupSaveChanges = false;
        }

        async Task OnClearTransfersQueue()
        {
            // Hidden before the awaits so the popup does not stay up while the queues are cleared.
            ShowingPopupRemoveTransfers = false;

            var userPrefs = await App.GetCurrentUserPrefs();
            await App.TransfersService.ClearQueues(userPrefs.UserEmail);
        }

        /// <summary>
        /// Persists SyncOn only when it differs from the stored SyncModeOn, then notifies the app.
        /// When sync is switched off while transfer groups remain, it asks whether to remove them.
        /// </summary>
        async Task ApplySyncOn(UserPreferences userPrefs = null)
        {
            if (userPrefs == null)
                userPrefs = await App.GetCurrentUserPrefs();

            if (userPrefs != null && userPrefs.SyncModeOn != SyncOn)
            {
                userPrefs.SetSyncModeOn(SyncOn);

                await App.SaveCurrentUserPrefs();
                
                App.SyncModeChanged();

                if (!SyncOn && App.TransfersService?.TransferGroups != null && App.TransfersService.TransferGroups.Count > 0)
                    ShowingPopupRemoveTransfers = true;
            }
        }

        void OnFolderSelectionChanged(SyncFolder folder)
        {
            try
            {
                // Toggled in memory only; the change reaches the database when OnSave stores each
                // folder.
                folder.SyncOn = !folder.SyncOn;
                HasChanges = true;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("BackupPreferencesViewModel.OnFolderSelectionChanged", ex);
            }
        }

        void OnRemoveFolder(SyncFolder folder)
        {
            try
            {
                // Removed from the list only. OnSave later finds the stored folder missing by Id
                // and deletes it from the database.
                SyncFolders.Remove(folder);
                OnPropertyChanged("SyncFolders");
                HasChanges = true;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("BackupPreferencesViewModel.OnRemoveFolder", ex);
            }
        }

        void OnOpenFolder(SyncFolder folder)
        {
            try
            {
                App.OpenInShell(folder.LocalId);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("BackupPreferencesViewModel.OnOpenFolder", ex);
            }
        }

        void OnEditFolder(SyncFolder folder)
        {
            // The IsBusy guard stops a second picker from opening while the first is being set up.
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                // Opens the album picker in folder-only mode at the folder's current destination.
                // The callback applies the choice when the user picks.
                var selectionPage = new AlbumSelectionPage();
                var vm = ((AlbumSelectionViewModel)selectionPage.DataContext);
                vm.SetOnlyFolders();
                vm.EnableFolderSelection();
                vm.SetNavigation(Navigation);
                vm.SetStartingFolder(folder.Destination).SafeFireAndForget();
                vm.SetSelectedCallback((destinationPath, selectedAlbums, selectedFolders) =>
                {
                    // With exactly one folder selected, its label is appended to the returned
                    // destination path.
                    if (selectedFolders.Count == 1)
                        destinationPath += selectedFolders[0].Label;
                    if (folder.Destination != destinationPath)
                    {
                        folder.Destination = destinationPath;
                        // ChangedDestination makes OnSave remove the folder's hidden metadata
                        // folders on save.
                        folder.ChangedDestination = true;
                        // Removing and reinserting at the same index raises collection-change
                        // events, so the list redraws the edited item.
                        var index = SyncFolders.IndexOf(folder);
                        SyncFolders.Remove(folder);
                        SyncFolders.Insert(index, folder);
                        HasChanges = true;
                    }
                });
                Navigation.Navigate(selectionPage);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("BackupPreferencesViewModel.OnOpenFolder", ex);
            }
            finally
            {
                // IsBusy is cleared once navigation starts, not when the picker returns, because
                // the callback runs later.
                IsBusy = false;
            }
        }

        void OnCancel()
        {
            try
            {
                // Cancels the token checked by Init, SetSyncFolders and OnSave. Unsaved edits are
                // simply dropped with the window.
                CancelCancellationToken();

                SettingsWindow.Instance.Close();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("BackupPreferencesViewModel.OnCancel", ex);
            }
        }

        async Task OnAddFolder()
        {
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                var userPrefs = await App.GetCurrentUserPrefs();
                if (string.IsNullOrEmpty(userPrefs?.UserEmail))
                    return;

                // Holds the database lock while the folder dialog is open; the finally block
                // always calls Unlock.
                await App.Database.Lock();

                // ShowDialog blocks until the user closes the dialog.
                using var folderDialog = new Forms.FolderBrowserDialog();
                if (folderDialog.ShowDialog() == Forms.DialogResult.OK
                    && !string.IsNullOrEmpty(folderDialog.SelectedPath))
                {
                    var localPath = folderDialog.SelectedPath;
                    // The name is the last path segment, e.g. D:\Photos\Trips gives Trips.
                    var folderName = localPath.Split('\\')?.Last();
                    // AlbumType 2 marks user-added folders. The destination is the default
                    // destination, the literal separator and the folder name. NewlyAdded makes
                    // OnSave log the addition once.
                    var syncFolder = new SyncFolder
                    {
                        User = userPrefs.UserEmail,
                        Name = folderName,
                        AlbumType = 2,
                        Destination = userPrefs.DefaultDestination + "<-|#|->" + folderName,
                        LocalId = localPath,
                        Count = 0,
                        NewlyAdded = true,
                        SyncOn = true
                    };

                    SyncFolders.Add(syncFolder);
                    OnPropertyChanged("SyncFolders");
                    HasChanges = true;
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("BackupPreferencesViewModel.OnAddFolder", ex);
            }
            finally
            {
                App.Database.Unlock();
                IsBusy = false;
            }
        }

        async Task OnSave()
        {
            // A save is only worth doing after an edit has set HasChanges.
            if (IsBusy || !HasChanges)
                return;
            IsBusy = true;
            IsSaving = true;

            try
            {
                var ct = GetCancellationToken();
                var userPrefs = await App.GetCurrentUserPrefs();
                // Compares the stored folders with the in-memory list: any stored folder with no
                // matching Id in SyncFolders has been removed by the user.
                var syncFolders = await App.Database.GetSyncFolders(userPrefs.UserEmail);
                if (ct.IsCancellationRequested)
                    return;

                // Once the user answers, that answer is reused for every later removed folder.
                // Until then, each removed folder with queued transfers raises the question.
                bool? answerPopup = null;

                foreach (var syncFolder in syncFolders)
                {
                    if (SyncFolders.FirstOrDefault(x => x.Id.Equals(syncFolder.Id)) == null)
                    {
                        if (answerPopup == null)
                        {
                            var task = await App.Database.GetTaskSyncFolder(syncFolder.Id, userPrefs.UserEmail);
                            if (task != null && App.TransfersService.TransferGroups?.Count(x => x.TaskId == task.Id) > 0)
                            {
                                _popupTask = new TaskCompletionSource<bool>();
                                ShowingPopupRemoveFolders = true;

                                // Save pauses here until YesPopupRFCommand or NoPopupRFCommand
                                // completes the task.
                                answerPopup = await _popupTask.Task;

                                ShowingPopupRemoveFolders = false;
                            }
                        }
                        if (answerPopup == true)
                        {
                            var task = await App.Database.GetTaskSyncFolder(syncFolder.Id, userPrefs.UserEmail);
                            if (task != null && App.TransfersService.TransferGroups?.Count(x => x.TaskId == task.Id) > 0)
                                await App.TransfersService.ClearTransfersForTask(task.Id, userPrefs.UserEmail);
                        }
                        // Hidden metadata folders are deleted from the directory tree. The
                        // database delete is started without being awaited.
                        RemoveAllLorvevoHiddenFolders(syncFolder.LocalId);
                        App.Database.DeleteSyncFolder(syncFolder).SafeFireAndForget();
                        App.Analytics?.LogEvent("RemovedSyncfolder");

                        // Removing the default folder (type 1) sets RemovedLorvevoFolder, so
                        // CheckLorvevoFolder will not recreate it.
                        if (syncFolder.AlbumType == 1)
                        {
                            userPrefs.RemovedLorvevoFolder = true;
                            await App.SaveCurrentUserPrefs();
                        }
                    }
                }

                foreach (var syncFolder in SyncFolders)
                {
                    if (syncFolder != null)
                    {
                        // Each remaining folder is stored, covering new folders, toggles and
                        // destination changes.
                        await App.Database.SaveSyncFolder(syncFolder);
                        if (syncFolder.NewlyAdded)
                            App.Analytics?.LogEvent("AddedSyncfolder");
                        syncFolder.NewlyAdded = false;
                        if (syncFolder.ChangedDestination)
                        {
                            RemoveAllLorvevoHiddenFolders(syncFolder.LocalId);
                            syncFolder.ChangedDestination = false;
                        }
                        // Cancellation stops mid-loop with some folders already saved, skipping
                        // the worker restart and leaving HasChanges true.
                        if (ct.IsCancellationRequested)
                            return;
                    }
                }
                
                // The worker is restarted with the new folder set, and HasChanges is cleared only
                // after a complete pass.
                App.RestartBackupWorker();
                HasChanges = false;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("BackupPreferencesViewModel.OnSave", ex);
            }
            finally
            {
                IsBusy = false;
                IsSaving = false;
            }
        }

        /// <summary>
        /// Deletes the hidden metadata folder at folderPath and recurses into every subdirectory.
        /// An exception is logged and ends the walk at that level only.
        /// </summary>
        void RemoveAllLorvevoHiddenFolders(string folderPath)
        {
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(folderPath);
                if (dirInfo.Exists)
                {
                    DirectoryInfo lorvevoDir = new DirectoryInfo(Path.Combine(folderPath, ".lorvevo"));
                    if (lorvevoDir.Exists)
                        lorvevoDir.Delete(true);

                    // The subdirectories are listed after the deletion, so the removed metadata
                    // folder is not walked again.
                    var subDirs = dirInfo.GetDirectories();
                    if (subDirs != null && subDirs.Length > 0)
                    {
                        foreach (var dir in subDirs)
                        {
                            RemoveAllLorvevoHiddenFolders(dir.FullName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("BackupPreferences.RemoveAllLorvevoHiddenFolders", ex);
            }
        }
    }
}
