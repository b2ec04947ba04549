/*
 * View model of the transfers window: the queue of the transfer service (its transfer groups, and
 * the files of the task the user opened), the paused banner, pause and resume of all transfers and
 * of one task, and the removal of a task or of a file. A removal asks first, unless the user ticked
 * "don't ask again" (kept in the same settings as the Mac program's); while the question shows,
 * ShowingPopup keeps the window open when it loses focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Database;
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models.Database;
using Microsoft.Maui.Controls;

namespace Lorvevo.Windows.ViewModels
{
    public class TransfersViewModel : BaseViewModel
    {
        private bool _isPaused;
        private bool _showingPopup;
        private bool _dontAskAgain;
        private bool _noTransfers;
        private string _popupMessage;
        private List<TransferGroup> _transferGroups;
        private List<FileToTransfer> _files;
        /// <summary>
        /// -1 means no task is opened. OnOpenTask toggles it, and Refresh drops it back to -1 once
        /// its task leaves the queue.
        /// </summary>
        private int _openedTaskId = -1;
        /// <summary>
        /// The removal waiting for the answer, with the settings key that answer is saved under.
        /// Confirm sets both and OnYesPopup uses them. A No answer leaves them in place until the
        /// next Confirm overwrites them.
        /// </summary>
        private Func<Task> _popupAction;
        private string _dontAskKey;

        public Command PauseAllCommand { get; private set; }
        public Command ResumeAllCommand { get; private set; }
        public Command SettingsCommand { get; private set; }
        public Command<TransferGroup> OpenTaskCommand { get; private set; }
        public Command<TransferGroup> PauseTaskCommand { get; private set; }
        public Command<TransferGroup> ResumeTaskCommand { get; private set; }
        public Command<TransferGroup> RemoveTaskCommand { get; private set; }
        public Command<FileToTransfer> RemoveFileCommand { get; private set; }
        public Command YesPopupCommand { get; private set; }
        public Command NoPopupCommand { get; private set; }

        public bool IsPaused
        {
            get => _isPaused;
            set => SetProperty(ref _isPaused, value);
        }

        public bool ShowingPopup
        {
            get => _showingPopup;
            set => SetProperty(ref _showingPopup, value);
        }

        public bool DontAskAgain
        {
            get => _dontAskAgain;
            set => SetProperty(ref _dontAskAgain, value);
        }

        public bool NoTransfers
        {
            get => _noTransfers;
            set => SetProperty(ref _noTransfers, value);
        }

        public string PopupMessage
        {
            get => _popupMessage;
            set => SetProperty(ref _popupMessage, value);
        }

        public List<TransferGroup> TransferGroups
        {
            get => _transferGroups;
            set => SetProperty(ref _transferGroups, value);
        }

        /// <summary>
        /// Files of the opened task not yet transferred; empty when no task is opened.
        /// </summary>
        public List<FileToTransfer> Files
        {
            get => _files;
            set => SetProperty(ref _files, value);
        }

        public TransfersViewModel()
        {
            PauseAllCommand = new Command(() => SetPaused(true));
            ResumeAllCommand = new Command(() => SetPaused(false));
            SettingsCommand = new Command(() => NotifyIconViewModel.Instance?.ShowSettingsCommand.Execute(null));
            OpenTaskCommand = new Command<TransferGroup>(OnOpenTask);
            // Pause and resume of one task go through Run, so they are dropped while another
            // action is busy. Resume puts the task back to Waiting.
            PauseTaskCommand = new Command<TransferGroup>(g => Run(() => SetTaskState(g.TaskId, TransferTaskStatus.Paused)).SafeFireAndForget());
            ResumeTaskCommand = new Command<TransferGroup>(g => Run(() => SetTaskState(g.TaskId, TransferTaskStatus.Waiting)).SafeFireAndForget());
            RemoveTaskCommand = new Command<TransferGroup>(OnRemoveTask);
            RemoveFileCommand = new Command<FileToTransfer>(OnRemoveFile);
            YesPopupCommand = new Command(() => OnYesPopup().SafeFireAndForget());
            // No only hides the question and saves nothing, so the next removal of the same kind
            // asks again.
            NoPopupCommand = new Command(() => ShowingPopup = false);

            // IsPaused is set only from the PAUSED setting: here, and again on each
            // UpdateContextMenuMessage. SetPaused writes the setting but never sets the property
            // itself.
            IsPaused = App.AppSettings.Get("PAUSED", false);
            // The messenger holds weak references. The service events below are strong
            // subscriptions from App.TransfersService, so this view model stays referenced and
            // keeps refreshing until Close removes them.
            WeakReferenceMessenger.Default.Register<TransfersQueueUpdatedMessage>(this, (r, m) => Refresh());
            WeakReferenceMessenger.Default.Register<UpdateContextMenuMessage>(this, (r, m) => IsPaused = App.AppSettings.Get("PAUSED", false));
            // With no service the view model still builds, and Refresh then shows an empty queue.
            if (App.TransfersService != null)
            {
                App.TransfersService.StateChanged += TransfersService_Changed;
                App.TransfersService.ProgressChanged += TransfersService_Changed;
            }
            Refresh();
        }

        /// <summary>
        /// Called when the window closes: stops following the queue.
        /// </summary>
        public void Close()
        {
            WeakReferenceMessenger.Default.UnregisterAll(this);
            if (App.TransfersService != null)
            {
                App.TransfersService.StateChanged -= TransfersService_Changed;
                App.TransfersService.ProgressChanged -= TransfersService_Changed;
            }
        }

        private void TransfersService_Changed(object sender, EventArgs e)
        {
            // BeginInvoke queues Refresh on the WPF dispatcher, so the bound lists change on the
            // UI thread without blocking the code that raised the event. With no current
            // Application nothing runs.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(Refresh));
        }

        private void Refresh()
        {
            try
            {
                // The lists are replaced only when their rows changed: the rows show their own progress.
                var groups = App.TransfersService?.TransferGroups?.ToList() ?? new List<TransferGroup>();
                // A null TransferGroups, as on the first call, always takes the new list, so the
                // view gets a non-null list from the start.
                if (TransferGroups == null || !groups.SequenceEqual(TransferGroups))
                {
                    TransferGroups = groups;
                }
                NoTransfers = groups.Count == 0;
                // All is true on an empty sequence, so an empty queue also clears the selection.
                // Example: task 5 is opened and then cleared from the queue, so _openedTaskId
                // becomes -1 and the file list empties.
                if (groups.All(x => x.TaskId != _openedTaskId))
                {
                    _openedTaskId = -1;
                }
                // Files already transferred are left out. With no task opened, only files whose
                // TransferTaskId is -1 would match.
                var files = App.TransfersService?.FilesToTransfer?.Where(x => x.TransferTaskId == _openedTaskId && x.Status != (int)Constants.TransferFileStatus.Transferred).ToList()
                            ?? new List<FileToTransfer>();
                if (Files == null || !files.SequenceEqual(Files))
                {
                    Files = files;
                }
            }
            catch (Exception ex)
            {
                // On a failure the lists shown before stay as they were.
                App.Analytics.LogException("TransfersViewModel.Refresh", ex);
            }
        }

        private void SetPaused(bool paused)
        {
            // The setting is written before App.TransfersPausedChanged is called, so anything that
            // reads PAUSED from there sees the new value.
            App.AppSettings.Set("PAUSED", paused);
            App.TransfersPausedChanged();
        }

        private void OnOpenTask(TransferGroup group)
        {
            // Example: task 5 is opened and the user clicks 5, so the selection becomes -1 and the
            // task closes. Clicking 7 instead switches to 7.
            _openedTaskId = _openedTaskId == group.TaskId ? -1 : group.TaskId;
            Refresh();
        }

        private void OnRemoveTask(TransferGroup group)
        {
            // An automatic task names its folder in the question. A manual one gets a fixed text.
            var message = group.Auto ? DesktopStrings.transfer_window_confirm_remove_folder + " " + group.FolderName
                                     : DesktopStrings.transfer_window_confirm_remove_manual_transfers;
            // A Finished task is removed without a question. Both kinds share
            // DONT_ASK_REMOVE_FOLDER, so ticking the box on a manual task also stops the question
            // for folders.
            Confirm(group.Status == (int)TransferTaskStatus.Finished, "DONT_ASK_REMOVE_FOLDER", message, () => RemoveTask(group.TaskId));
        }

        private void OnRemoveFile(FileToTransfer file)
        {
            // A file always asks first, unless DONT_ASK_REMOVE_FILE is set. The lambda captures
            // this row's object, so later refreshes don't change which file is removed.
            Confirm(false, "DONT_ASK_REMOVE_FILE", DesktopStrings.transfer_window_confirm_remove_file + " " + file.FileName, () => RemoveFile(file));
        }

        /// <summary>
        /// Runs the removal at once when it needs no question or the user asked not to be asked,
        /// else shows the question and keeps the removal for the answer.
        /// </summary>
        private void Confirm(bool noQuestion, string dontAskKey, string message, Func<Task> removal)
        {
            // The setting is read on each removal, so a change saved by OnYesPopup applies to the
            // next one.
            if (noQuestion || App.AppSettings.Get(dontAskKey, false))
            {
                Run(removal).SafeFireAndForget();
                return;
            }
            _popupAction = removal;
            _dontAskKey = dontAskKey;
            PopupMessage = message;
            // The box starts unticked for every new question.
            DontAskAgain = false;
            ShowingPopup = true;
        }

        private async Task OnYesPopup()
        {
            ShowingPopup = false;
            // The box is saved even when unticked, writing false. Once it is true, Confirm skips
            // the question and this line is no longer reached for that key.
            App.AppSettings.Set(_dontAskKey, DontAskAgain);
            // Run drops the removal if another action is still busy.
            await Run(_popupAction);
        }

        private async Task Run(Func<Task> action)
        {
            // A second action that arrives while one runs returns at once. It is dropped, not
            // queued.
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;
            try
            {
                await action();
                // The message is sent only after the action succeeds. This view model's own
                // registration then calls Refresh, as do any other listeners.
                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
            }
            catch (Exception ex)
            {
                // A failed action is logged and no queue message is sent. The finally still clears
                // IsBusy, so later actions can run.
                App.Analytics.LogException("TransfersViewModel.Run", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private static async Task<string> GetUserEmail()
        {
            // With no saved preferences the e-mail is empty, and the user-filtered queries below
            // then match only rows whose User is empty.
            return (await App.GetCurrentUserPrefs())?.UserEmail ?? "";
        }

        private async Task SetTaskState(int taskId, TransferTaskStatus status)
        {
            await App.Database.SetTransferTaskState(taskId, status, await GetUserEmail());
        }

        /// <summary>
        /// Removes a task and its files. An automatic task not yet done also switches its backup
        /// folder off, or the backup would queue the same files again.
        /// </summary>
        private async Task RemoveTask(int taskId)
        {
            var userEmail = await GetUserEmail();
            var task = await App.Database.GetTransferTask(taskId, userEmail);
            // Only an automatic task still pending switches its folder off. Example: an auto task
            // in HasError, or a Finished one, is cleared and its folder stays on. A Waiting or
            // Paused auto task turns SyncOn off first.
            if (task != null && task.Auto && task.Status != (int)TransferTaskStatus.Finished && task.Status != (int)TransferTaskStatus.HasError)
            {
                // The ?. covers a null list of folders. A task whose folder is gone just skips the
                // switch-off.
                var folder = (await App.Database.GetSyncFolders(userEmail))?.FirstOrDefault(x => x.Id == task.SyncFolderId);
                if (folder != null)
                {
                    folder.SyncOn = false;
                    await App.Database.SaveSyncFolder(folder);
                }
            }
            await App.TransfersService.ClearTransfersForTask(taskId, userEmail);
            App.Analytics.LogEvent("TransfersRemoveFolder");
        }

        /// <summary>
        /// Removes one file from the queue; a file of the automatic backup is also marked not to be
        /// sent any more. A task left without files is removed too.
        /// </summary>
        private async Task RemoveFile(FileToTransfer file)
        {
            var userEmail = await GetUserEmail();
            var task = await App.Database.GetTransferTask(file.TransferTaskId, userEmail);
            if (task == null)
            {
                return;
            }
            if (task.Auto)
            {
                // The sync database is found through the path stored on the queued file. The
                // finally closes it even when an update throws, which keeps DatabaseBase's
                // per-path count of open instances right.
                var syncDatabase = new SyncDatabase(file.DatabasePath);
                try
                {
                    var fileToSync = await syncDatabase.GetFileToSync(file.FileToSyncId);
                    if (fileToSync != null)
                    {
                        // The file is marked NotToSyncAnymore, and then its folder's status is
                        // recomputed from its files.
                        fileToSync.Status = (int)FileToSyncStatus.NotToSyncAnymore;
                        await syncDatabase.UpdateFileToSync(fileToSync);
                        await UtilsDesktop.UpdateFolderToSyncStatus(syncDatabase, fileToSync.FolderToSyncId, userEmail);
                    }
                }
                finally
                {
                    await syncDatabase.Close();
                }
            }
            await App.Database.RemoveFileToTransfer(file.Id);
            // This checks the service's in-memory list, not the database. The removed row is
            // excluded by its Id, so a snapshot that still holds it does not matter. A null
            // service or list counts as no files left, so the task is removed too.
            if (App.TransfersService?.FilesToTransfer?.Any(x => x.TransferTaskId == file.TransferTaskId && x.Id != file.Id) != true)
            {
                await App.Database.RemoveTransferTask(file.TransferTaskId);
            }
            App.Analytics.LogEvent("TransfersRemoveFile");
        }
    }
}
