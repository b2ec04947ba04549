/*
 * Drives the transfers window. Its parts are a header with pause, resume and settings buttons, a
 * collection of transfer tasks and, when one task is expanded, a second collection with a waiting
 * section and an error section for that task. Both collections read their rows from
 * AppDelegate.TransfersService. Every rebuild passes through SetTasksToTransfer,
 * SetFilesToTransfer and UpdateWindowHeight, which sizes the window from the row counts. Row
 * actions raised by the two data sources enter through handlers guarded by IsBusy, change the
 * shared FilesToTransfer list and the database, then broadcast TransfersQueueUpdatedMessage.
 * Removals may wait on a confirmation popup whose pending action is held in _popType and _popInfo.
 */
using System;
using System.Collections.Generic;
using Lorvevo.Database;
using Lorvevo.Models.Database;
using Lorvevo.Desktop;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Mac.Windows;
using Lorvevo.Desktop.Resources;
using AppKit;
using Foundation;
using CoreAnimation;
using CoreGraphics;
using ObjCRuntime;
using System.Threading.Tasks;
using System.Linq;
using Lorvevo.Services;
using Lorvevo.Desktop.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace Lorvevo.Mac
{
	/// <summary>
	/// Registered with the Objective-C runtime under this name so the nib can create it. The
	/// parameterless constructor loads the TransfersView nib from the main bundle.
	/// </summary>
	[Register ("TransfersViewController")]
	public class TransfersViewController : BaseViewController
	{
		/// <summary>
		/// Reuse identifiers registered in ViewDidLoad. The header identifier is also passed to
		/// TransfersDataSource so it can supply section header views under the same name.
		/// </summary>
		private const string taskCellIdentifier = "task_cell";
		private const string transferCellIdentifier = "transfer_cell";
		private const string headerCellIdentifier = "transfer_header_cell";

		/// <summary>
		/// Row heights in points. The tasks flow layout uses TASK_CELL_HEIGHT as its item height,
		/// and UpdateWindowHeight builds the window height by adding these values, so they must
		/// match how tall the rows really are.
		/// </summary>
		public const int TASK_CELL_HEIGHT = 75;
		public const int TRANSFER_CELL_HEIGHT = 56;
		public const int HEADER_CELL_HEIGHT = 43;
		/// <summary>
		/// Added only once, not per row, when at least one error row has its details open.
		/// </summary>
		public const int ERROR_PANEL_HEIGHT = 103;

		private UserPreferences _userPrefs;
		private TasksDataSource _tasksDataSource;
		private TransfersDataSource _transfersDataSource;
		private TransfersLayoutDelegate _transferDelegate;

		private ImageButton _btnPlay;
        private ImageButton _btnPause;
        /// <summary>
        /// The setter only updates the header. The play button shows while paused and the pause
        /// button while running, the title gets the paused suffix and the header background
        /// switches to the error color. It does not store the value. BtnPausePlay_Activated writes
        /// PAUSED and notifies AppDelegate. Both buttons must already exist, so it must not be set
        /// before ViewDidLoad creates them.
        /// </summary>
        public bool IsPaused
        {
            get { return _isPaused; }
            set
            {
                _isPaused = value;

                _btnPlay.Hidden = !IsPaused;
                _btnPause.Hidden = IsPaused;
                lblTitle.StringValue = IsPaused ? DesktopStrings.transfer_window_title + " " + DesktopStrings.transfer_window_paused_transfers : DesktopStrings.transfer_window_title;
				lblHeaderView.Layer.BackgroundColor = IsPaused ? LorvevoColors.ErrorColor.CGColor : LorvevoColors.DarkTextColor.CGColor;
			}
		}

		/// <summary>
		/// The one confirmation popup that can be open, and the action it confirms. _popInfo holds
		/// an int task id for RemoveFolder, an int section status for RemoveSection and the
		/// FileToTransfer for RemoveFile. PopWindow_Answered casts it back according to _popType.
		/// </summary>
		private PopupWindow _popWindow;
		private PopupType _popType;
		private object _popInfo;

		private enum PopupType
		{
			RemoveFolder,
			RemoveSection,
			RemoveFile,
		}

		private bool _isPaused;

		/// <summary>
		/// Set while the view is on screen, so ViewDidLoad attaches the handlers when the view
		/// appeared before its data sources were made.
		/// </summary>
		private bool _appeared;

		/// <summary>
		/// -1 means no task is expanded. Otherwise it is the TaskId whose files fill the lower
		/// collection, and the section, file and retry handlers act on that task.
		/// </summary>
		private int _folderExpandedId = -1;

		/// <summary>
		/// A plain flag with no side effects. Callers keep it in step with _folderExpandedId and
		/// refresh the collections themselves.
		/// </summary>
		public bool FolderExpanded
		{
			get => _folderExpanded;
			set
			{
				_folderExpanded = value;
			}
		}

		private bool _folderExpanded;

		#region Outlets

		[Outlet]
		BackgroundButton btnLogin { get; set; }

		[Outlet]
		BackgroundButton btnOpenApp { get; set; }

		[Outlet]
		NSCollectionView colViewTasks { get; set; }

		[Outlet]
		NSCollectionView colViewTransfers { get; set; }

		[Outlet]
		NSView lblHeaderView { get; set; }

		[Outlet]
		NSTextField lblNoFiles { get; set; }

		[Outlet]
		NSTextField lblNoLogin { get; set; }

		[Outlet]
		NSTextField lblTitle { get; set; }

		[Outlet]
		NSScrollView scrollTasks { get; set; }

		[Outlet]
		NSScrollView scrollTransfers { get; set; }

		[Outlet]
		NSView viewNoLogin { get; set; }

		[Outlet]
		NSView viewNoTransfers { get; set; }

		#endregion

		#region Constructors

		// Called when created from unmanaged code
		public TransfersViewController (NativeHandle handle) : base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public TransfersViewController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public TransfersViewController () : base ("TransfersView", NSBundle.MainBundle)
		{
			Initialize ();
		}
        
        /// <summary>
        /// All three constructors call this. Outlets are not connected yet at construction, so all
        /// view setup is done in ViewDidLoad.
        /// </summary>
        private void Initialize()
        {
        }

        #endregion

        //strongly typed view accessor
		/// <summary>
		/// Return the current View as a TransfersView.
		/// </summary>
		public new TransfersView View {
			get {
                return (TransfersView)base.View;
			}
		}
		
		/// <summary>
		/// async void, so AppKit does not wait for it. The header and both layouts are built
		/// synchronously. The data sources are created only after the user preferences have been
		/// awaited, because both need them.
		/// </summary>
		public override async void ViewDidLoad ()
		{
			base.ViewDidLoad ();

			lblTitle.Font = NSFont.FromFontName("FinalSix-Bold", 11);
			lblTitle.TextColor = LorvevoColors.Ivoire50Color;
			lblHeaderView.Layer.BackgroundColor = LorvevoColors.MarineColor.CGColor;

			// Pause and play share the frame at x 276 and the same handler. The IsPaused setter
			// hides one of them, so only one shows at a time.
			_btnPause = new ImageButton(new CGRect(276, 10, 31, 31));
			_btnPause.SetImage("pause");
			_btnPause.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
			_btnPause.Activated += BtnPausePlay_Activated;
			lblHeaderView.AddSubview(_btnPause);

			_btnPlay = new ImageButton(new CGRect(276, 10, 31, 31));
			_btnPlay.SetImage("play");
			_btnPlay.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
			_btnPlay.Activated += BtnPausePlay_Activated;
			lblHeaderView.AddSubview(_btnPlay);

			ImageButton btnSettings = new ImageButton(new CGRect(307, 10, 31, 31), ImageButton.ImageType.Right);
			btnSettings.SetImage("settings");
			btnSettings.Activated += BtnSettings_Activated;
			btnSettings.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
			lblHeaderView.AddSubview(btnSettings);

			//Task collection
			NSCollectionViewFlowLayout tasksLayout = new NSCollectionViewFlowLayout ();
			// Every task row spans the full view width at TASK_CELL_HEIGHT with no spacing, so n
			// rows take exactly n × 75 points, the figure UpdateWindowHeight adds up.
			tasksLayout.ItemSize = new CGSize (View.Bounds.Width, TASK_CELL_HEIGHT);
			tasksLayout.MinimumInteritemSpacing = 0;
			tasksLayout.MinimumLineSpacing = 0f;
			colViewTasks.CollectionViewLayout = tasksLayout;
			colViewTasks.RegisterClassForItem (typeof(SyncFolderRow), taskCellIdentifier);

			//Transfer collection
			_transferDelegate = new TransfersLayoutDelegate();
			// The transfers collection gets its row sizes from TransfersLayoutDelegate instead of
			// a fixed item size. SetFilesToTransfer therefore hands that delegate the same lists
			// as the data source.
			colViewTransfers.Delegate = _transferDelegate;
			colViewTransfers.RegisterClassForItem(typeof(TransferRow), transferCellIdentifier);
			colViewTransfers.RegisterClassForSupplementaryView(typeof(TransfersHeaderView), NSCollectionElementKind.SectionHeader, headerCellIdentifier);

			// Hidden until a task is expanded.
			scrollTransfers.Hidden = true;


			//Labels
			lblNoFiles.StringValue = DesktopStrings.transfer_window_no_transfers;

			//Buttons
			btnOpenApp.SetText(DesktopStrings.transfer_window_open_app);
			btnOpenApp.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
			btnOpenApp.SetFont(NSFont.FromFontName("OpenSans-Regular", 11));
			// The open-app button reuses the settings handler.
			btnOpenApp.Activated += this.BtnSettings_Activated;

			this._userPrefs = await AppDelegate.GetCurrentUserPrefs();
			// Read from the saved PAUSED setting. Assigning through IsPaused updates the header
			// immediately.
			IsPaused = AppDelegate.AppSettings.Get<bool>("PAUSED");
			_tasksDataSource = new TasksDataSource (this._userPrefs);
			colViewTasks.DataSource = _tasksDataSource;
			// Needs _tasksDataSource, so it must follow the assignment above.
			SetTasksToTransfer();

			_transfersDataSource = new TransfersDataSource(headerCellIdentifier, this._userPrefs);
            // Starts with null lists. SetFilesToTransfer supplies real lists when a task is
            // expanded.
            _transfersDataSource.SetData(null, null);
            colViewTransfers.DataSource = _transfersDataSource;
		
			UpdateWindowHeight();
			if (_appeared)
				ViewDidAppear();
		}

		/// <summary>
		/// Handlers are attached on each appearance and detached in ViewDidDisappear, so showing
		/// the window again does not stack duplicate subscriptions. The height is recomputed
		/// because no progress events were received while the view was hidden. Before ViewDidLoad
		/// has made the data sources, it attaches them when it has.
		/// </summary>
		public override void ViewDidAppear ()
		{
			base.ViewDidAppear ();

			_appeared = true;
			if (_transfersDataSource == null)
				return;
            _tasksDataSource.ClosedFolder += TasksDataSource_ClosedFolder;
            _tasksDataSource.ExpandedFolder += TasksDataSource_ExpandedFolder;

            _transfersDataSource.CollapsedExpandedHeader += TransfersDataSource_CollapsedExpandedHeader;
			_transfersDataSource.ReloadedErrorSection += TransfersDataSource_ReloadedErrorSection;
			_transfersDataSource.ClosedSection += TransfersDataSource_ClosedSection;
			_transfersDataSource.ReloadedFile += TransfersDataSource_ReloadedFile;
			_transfersDataSource.ClosedFile += TransfersDataSource_ClosedFile;
			_transfersDataSource.ErrorInfoTapped += TransfersDataSource_ErrorInfoTapped;

            AppDelegate.TransfersService.ProgressChanged += TransfersService_ProgressChanged;
            AppDelegate.TransfersService.StateChanged += TransfersService_StateChanged;

            UpdateWindowHeight();
		}

		public override void ViewDidDisappear()
		{
			_appeared = false;
			// The data sources are created after an await in ViewDidLoad, so they can still be
			// null here.
			if(_tasksDataSource != null)
            {
				_tasksDataSource.ClosedFolder -= TasksDataSource_ClosedFolder;
				_tasksDataSource.ExpandedFolder -= TasksDataSource_ExpandedFolder;
			}

            if (_transfersDataSource != null)
            {
                _transfersDataSource.CollapsedExpandedHeader -= TransfersDataSource_CollapsedExpandedHeader;
                _transfersDataSource.ReloadedErrorSection -= TransfersDataSource_ReloadedErrorSection;
                _transfersDataSource.ClosedSection -= TransfersDataSource_ClosedSection;
                _transfersDataSource.ReloadedFile -= TransfersDataSource_ReloadedFile;
                _transfersDataSource.ClosedFile -= TransfersDataSource_ClosedFile;
                _transfersDataSource.ErrorInfoTapped -= TransfersDataSource_ErrorInfoTapped;
            }

            AppDelegate.TransfersService.ProgressChanged -= TransfersService_ProgressChanged;
            AppDelegate.TransfersService.StateChanged -= TransfersService_StateChanged;

            base.ViewDidDisappear();
        }

		/// <summary>
		/// Toggles the error detail panel of one failed file, reloads the collection and resizes
		/// the window. The scroll is queued on the main thread so it runs after the reload. It
		/// scrolls only when the tapped file is among the visible rows.
		/// </summary>
		private void TransfersDataSource_ErrorInfoTapped(object sender, FileToTransfer ftt)
		{
			// IsBusy is inherited from BaseViewController. Every row handler checks and sets it,
			// so a second click while an action runs is dropped, not queued. In the async handlers
			// it is cleared only after all awaits finish.
			if (IsBusy) { return; }
			IsBusy = true;
			try
			{
				ftt.ExpandedError = !ftt.ExpandedError;

				ReloadTransfers();
				UpdateWindowHeight();

				BeginInvokeOnMainThread(() =>
				{
					foreach (NSIndexPath indexPath in colViewTransfers.IndexPathsForVisibleItems)
					{
						var fileToTransfer = _transfersDataSource.GetFtt(indexPath);
						if (ftt.Id == fileToTransfer.Id)
						{
							colViewTransfers.ScrollToItems(colViewTransfers.IndexPathsForVisibleItems, NSCollectionViewScrollPosition.Bottom);
							break;
						}
					}
				});
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("TransfersVC.ErrorInfo", ex);
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Every full refresh of the lower collection goes through here. The visible rows are
		/// handed to the data source's cache and its row events are unhooked before ReloadData
		/// rebuilds the rows.
		/// </summary>
		private void ReloadTransfers()
		{
			var items = colViewTransfers.VisibleItems;
			_transfersDataSource.CacheItems(items);
			_transfersDataSource.UnHookEvents();

			colViewTransfers.ReloadData();
		}

		/// <summary>
		/// iStatus is the TransferFileStatus of the closed section. For the waiting section,
		/// hasPendingFiles becomes false when the expanded task has no file outside AlreadyExist
		/// and Error. For example, 3 AlreadyExist files and 1 Error file give a count of 0. If the
		/// service or its list is null, the lifted comparison null == 0 is false and
		/// hasPendingFiles stays true.
		/// </summary>
		private async void TransfersDataSource_ClosedSection(object sender, int iStatus)
		{
			if (IsBusy) { return; }
			IsBusy = true;
			try
			{
				bool hasPendingFiles = true;
				if (iStatus == (int)Constants.TransferFileStatus.Waiting
					&& AppDelegate.TransfersService?.FilesToTransfer?.Count(x => x.TransferTaskId == _folderExpandedId && x.Status != (int)Constants.TransferFileStatus.AlreadyExist && x.Status != (int)Constants.TransferFileStatus.Error) == 0)
				{
					hasPendingFiles = false;
				}

				// The popup appears only when don't-ask is off and something is pending. Otherwise
				// the section is removed directly, and with hasPendingFiles false no file is
				// marked not to sync.
				if (!AppDelegate.AppSettings.Get<bool>("DONT_ASK_REMOVE_SECTION") && hasPendingFiles)
				{
					ShowConfirmPopup(PopupType.RemoveSection, iStatus, DesktopStrings.transfer_window_confirm_remove_section, null);
				}
				else
				{
					await RemoveSection(iStatus, hasPendingFiles);
					WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
				}
			}
			catch (Exception ex)
			{
                AppDelegate.Analytics.LogException("TransfersViewController.OnRemoveSection", ex);
			}
			finally
			{
				IsBusy = false;
			}
		}
		/// <summary>
		/// Retry-all for the error section. Each Error file of the expanded task goes back to
		/// Waiting through ReloadFile with fromSection true. That skips the per-file status reset
		/// and message, so both happen once after the loop.
		/// </summary>
		private async void TransfersDataSource_ReloadedErrorSection(object sender, EventArgs e)
		{
			if (IsBusy) { return; }
			IsBusy = true;
			try
			{
				//Remet les fichiers en attente
				var fileInError = AppDelegate.TransfersService?.FilesToTransfer?.Where(x => x.TransferTaskId == _folderExpandedId && x.Status == (int)Constants.TransferFileStatus.Error).ToList();
				if (fileInError != null)
				foreach (var file in fileInError)
				{
						await ReloadFile(file, true);
				}

                //Met la tâche en attente
                await ResetTransferTaskStatus(fileInError[0].TransferTaskId);
				WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
			}
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersViewController.ReloadErrorSection", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// An AlreadyExist row is deleted from the database without asking. Any other file goes
        /// through RemoveFile, either directly when don't-ask is set or later from the popup
        /// answer.
        /// </summary>
        private async void TransfersDataSource_ClosedFile(object sender, FileToTransfer ftt)
        {
            if (IsBusy) { return; }
            IsBusy = true;
            try
            {
                if (ftt.Status == (int)Constants.TransferFileStatus.AlreadyExist) 
                {
                    await AppDelegate.Database.RemoveFileToTransfer(ftt.Id);
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
				}
				else if(AppDelegate.AppSettings.Get<bool>("DONT_ASK_REMOVE_FILE"))
				{
					await RemoveFile(ftt);
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
				}
				else
				{
					ShowConfirmPopup(PopupType.RemoveFile, ftt, DesktopStrings.transfer_window_confirm_remove_file, ftt.FileName);
				}

                // Counts the remaining rows of this file's task that have no HeaderText and are
                // not AlreadyExist. When none remain, the expanded task is deleted and the lower
                // panel is closed.
                if (AppDelegate.TransfersService.FilesToTransfer.Count(x => x.TransferTaskId == ftt.TransferTaskId && String.IsNullOrEmpty(x.HeaderText) && x.Status != (int)Constants.TransferFileStatus.AlreadyExist) == 0)
				{
                    await AppDelegate.Database.RemoveTransferTask(_folderExpandedId);
					WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
					OnCloseFolder(_folderExpandedId);
                }

                UpdateWindowHeight();
            }
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("TransfersViewcontroller.ClosedFile", ex);
			}
			finally
            {
                IsBusy = false;
            }
        }

		/// <summary>
		/// Centers a 454 × 238 popup on the main screen. On a 1440 × 900 screen, x = (1440 − 454) /
		/// 2 = 493 and y = (900 − 238) / 2 = 331. ShowingPopup is raised on the window controller
		/// before the popup takes key status.
		/// </summary>
		private void ShowConfirmPopup(PopupType popType, object popInfo, string text, string itemName)
		{
			try
			{
				int width = 454;
				int height = 238;
				nfloat x = ((NSScreen.MainScreen.Frame.Width - width) / 2);
				nfloat y = ((NSScreen.MainScreen.Frame.Height - height) / 2);

				TransfersWindowController.Instance.ShowingPopup = true;

				// Any open popup is closed and its handlers removed first, so only one pending
				// action exists at a time.
				if (_popWindow != null)
				{
					_popWindow?.Close();
					_popWindow.Answered -= PopWindow_Answered;
					_popWindow.DidResignKey -= PopWindow_DidResignKey;
					_popWindow = null;
				}
				_popWindow = new PopupWindow(new CGRect(x, y, width, height), NSWindowStyle.Closable, NSBackingStore.Buffered, false);
				_popWindow.SetText(text, itemName);
				_popWindow.MakeKeyAndOrderFront(this);
				_popWindow.Answered += PopWindow_Answered;
				_popWindow.DidResignKey += PopWindow_DidResignKey;
				// Stored after the popup is shown. The answer and resign handlers read them to
				// know which removal is pending.
				_popType = popType;
				_popInfo = popInfo;
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("TransfersViewModel.ShowConfirmPopup", ex);
			}
		}

		/// <summary>
		/// The stored removal runs only on accept, and the don't-ask choice is saved on that path
		/// only after the removal has run. In every case the popup is then closed and unsubscribed,
		/// and the transfers window is shown again.
		/// </summary>
		private async void PopWindow_Answered(object sender, PopupAnsweredEventArgs e)
		{
			try
			{
                TransfersWindowController.Instance.ShowingPopup = false;
                TransfersWindowController.Instance.ShowWindow(this);
                if (e.Accepted)
                {
                    if(_popType == PopupType.RemoveFolder)
                    {
                        await RemoveFolder((int)_popInfo);
						AppDelegate.AppSettings.Set<bool>("DONT_ASK_REMOVE_FOLDER", e.DontAskAgain);
                    }
                    else if (_popType == PopupType.RemoveSection)
                    {
						await RemoveSection((int)_popInfo, true);
						AppDelegate.AppSettings.Set<bool>("DONT_ASK_REMOVE_SECTION", e.DontAskAgain);
					}
                    else if (_popType == PopupType.RemoveFile)
                    {
                        await RemoveFile((FileToTransfer)_popInfo);

						AppDelegate.AppSettings.Set<bool>("DONT_ASK_REMOVE_FILE", e.DontAskAgain);

						// Counts the expanded task's rows with no HeaderText that are not
						// AlreadyExist. At zero, the expanded task is deleted and
						// the panel is closed. A null service or list makes the comparison false.
						if (AppDelegate.TransfersService?.FilesToTransfer?.Count(x => x.TransferTaskId == _folderExpandedId && String.IsNullOrEmpty(x.HeaderText) && !(x.Status == (int)Constants.TransferFileStatus.AlreadyExist)) == 0)
						{
							await AppDelegate.Database.RemoveTransferTask(_folderExpandedId);
							OnCloseFolder(_folderExpandedId);
						}
                    }
					WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                }
                if (_popWindow != null)
                {
					_popWindow?.Close();
					_popWindow.Answered -= PopWindow_Answered;
					_popWindow.DidResignKey -= PopWindow_DidResignKey;
					_popWindow = null;
				}
                TransfersWindowController.Instance.ShowWindow(this);
            }
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("TransfersViewController.PopupConfirm", ex);
			}
		}

		/// <summary>
		/// Clicking away dismisses the popup without running the action. The don't-ask checkbox
		/// state is still saved for the pending action type.
		/// </summary>
		private void PopWindow_DidResignKey(object sender, EventArgs e)
		{
			TransfersWindowController.Instance.ShowingPopup = false;

			if (_popWindow != null)
			{
				if (_popType == PopupType.RemoveFolder)
				{
					AppDelegate.AppSettings.Set<bool>("DONT_ASK_REMOVE_FOLDER", _popWindow.DontAskAgain);
				}
				else if (_popType == PopupType.RemoveSection)
				{
					AppDelegate.AppSettings.Set<bool>("DONT_ASK_REMOVE_SECTION", _popWindow.DontAskAgain);
				}
				else if (_popType == PopupType.RemoveFile)
				{
					AppDelegate.AppSettings.Set<bool>("DONT_ASK_REMOVE_FILE", _popWindow.DontAskAgain);
				}

				_popWindow?.Close();
				_popWindow.Answered -= PopWindow_Answered;
				_popWindow.DidResignKey -= PopWindow_DidResignKey;
				_popWindow = null;
			}
			TransfersWindowController.Instance.ShowWindow(this);
		}

		/// <summary>
		/// Walks the list from the end and awaits each file in turn, so the per-file sync databases
		/// are opened and closed one at a time.
		/// </summary>
		private async Task SetFilesNotToSyncAnymore(List<FileToTransfer> files)
		{
			for (int i = (files.Count - 1); i >= 0; i--)
			{
				var ftt = files[i];
				await SetFileNotToSyncAnymore(ftt);
			}
		}

		/// <summary>
		/// Each file carries the path of its own sync database. The matching FileToSync is marked
		/// NotToSyncAnymore and its folder's status is recomputed for the current user. A missing
		/// FileToSync is skipped. The database is closed in finally even when a call throws, and
		/// the exception still reaches the caller.
		/// </summary>
		private async Task SetFileNotToSyncAnymore(FileToTransfer file)
        {
			var syncDB = new SyncDatabase(file.DatabasePath);

			try
			{
				var fts = await syncDB.GetFileToSync(file.FileToSyncId);
				if (fts != null)
				{
					fts.Status = (int)FileToSyncStatus.NotToSyncAnymore;
					await syncDB.UpdateFileToSync(fts);

					await UtilsDesktop.UpdateFolderToSyncStatus(syncDB, fts.FolderToSyncId, _userPrefs?.UserEmail ?? "");
				}
			}
            finally
            {
                if (syncDB != null)
                {
                    await syncDB.Close();
                }
            }
		}

		/// <summary>
		/// Nothing is removed when the task is no longer in the database. For an automatic task the
		/// file is first marked not to sync. The file then leaves the in-memory list and the
		/// database, and the task status is re-evaluated. Exceptions are logged and swallowed, so
		/// callers carry on with their remaining steps.
		/// </summary>
		private async Task RemoveFile(FileToTransfer file)
        {
			try
            {
                var tt = await AppDelegate.Database.GetTransferTask(file.TransferTaskId, _userPrefs?.UserEmail ?? "");
                if (tt == null) {
                    return;
                }
                if (tt.Auto) {
                    await SetFileNotToSyncAnymore(file);
                }

                AppDelegate.TransfersService.FilesToTransfer.Remove(file);
                await AppDelegate.Database.RemoveFileToTransfer(file.Id);
                await ResetTransferTaskStatus(file.TransferTaskId);
                AppDelegate.Analytics.LogEvent("TransfersRemoveFile");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersViewController.RemoveFile", ex);
            }
        }

        /// <summary>
        /// Retry for a single failed file. ReloadFile with its default fromSection false also
        /// resets the task status and sends the queue message.
        /// </summary>
        private async void TransfersDataSource_ReloadedFile(object sender, FileToTransfer ftt)
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                await ReloadFile(ftt);
            } catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersVC.ReloadedFile", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// A section header was collapsed or expanded. Only the display changes, so a reload and a
        /// resize are enough.
        /// </summary>
        private void TransfersDataSource_CollapsedExpandedHeader(object sender, EventArgs e)
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                ReloadTransfers();
                UpdateWindowHeight();
            } catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersVC.CollapsedExpandedHeader", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// A Finished task, or don't-ask being set, removes the task at once. Otherwise the popup
        /// text depends on Auto: automatic tasks name the folder on a second line, and manual
        /// transfers use a generic message with no second line.
        /// </summary>
        private async void TasksDataSource_ClosedFolder(object sender, TransferGroup group)
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                if (group.Status == (int)TransferTaskStatus.Finished || AppDelegate.AppSettings.Get<bool>("DONT_ASK_REMOVE_FOLDER"))
                {
                    await RemoveFolder(group.TaskId);
					WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
				}
                else
                {
                    ShowConfirmPopup(PopupType.RemoveFolder, group.TaskId, 
                                     group.Auto ? DesktopStrings.transfer_window_confirm_remove_folder : DesktopStrings.transfer_window_confirm_remove_manual_transfers, 
                                     group.Auto ? group.FolderName : null);
                }
            } catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersVC.ClosedFolder", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The error section (iStatus Error) targets the expanded task's Error files. Any other
        /// status targets all of its non-Error files, including AlreadyExist rows. The same split
        /// is applied to the in-memory list by the RemoveAll predicate and to the database through
        /// the bool argument.
        /// </summary>
        private async Task RemoveSection(int iStatus, bool hasPendingFiles)
        {
            try
            {
                List<FileToTransfer> filesToSetNotToSyncAnymore = null;
                
                TransferTask tt;

                if (iStatus == (int)Constants.TransferFileStatus.Error)
                {
                    filesToSetNotToSyncAnymore = AppDelegate.TransfersService?.FilesToTransfer?.Where(x =>
                                                                                                      x.TransferTaskId == _folderExpandedId &&
                                                                                                      x.Status == (int)Constants.TransferFileStatus.Error).ToList();
                }
                else
                {
                    filesToSetNotToSyncAnymore = AppDelegate.TransfersService?.FilesToTransfer?.Where(x => x.TransferTaskId == _folderExpandedId &&
                                                                                                           x.Status != (int)Constants.TransferFileStatus.Error).ToList();
                }
                
                // Null only when the service or its list is null. An empty list continues through
                // the purge.
                if(filesToSetNotToSyncAnymore == null) 
                {
                    OnCloseFolder(_folderExpandedId);
                    return;
                }

                // on purge l'affichage du gestionnaire de transfert
                AppDelegate.TransfersService?.FilesToTransfer?.RemoveAll(x => x.TransferTaskId == _folderExpandedId &&
                                                                         (iStatus == (int)Constants.TransferFileStatus.Error ? x.Status == (int)Constants.TransferFileStatus.Error : x.Status != (int)Constants.TransferFileStatus.Error));
                
                // on purge la base de données associée à l'utilisateur connecté
                await AppDelegate.Database.RemoveFilesToTransferForTaskAndStatus(_folderExpandedId, iStatus == (int)Constants.TransferFileStatus.Error,  _userPrefs?.UserEmail ?? "");

                // on met le transferService à jour
                await ResetTransferTaskStatus(_folderExpandedId);
                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                

                // The task is read again after the purge. It is deleted only when no row without
                // HeaderText remains and either its analysis has finished or it is a Sending
                // transfer. An empty task still being analysed is therefore kept.
                tt = await AppDelegate.Database.GetTransferTask(_folderExpandedId, _userPrefs?.UserEmail ?? "");

                //Si on a supprimé tous les fichiers liés à la tache, on supprime la tache
                if (AppDelegate.TransfersService?.FilesToTransfer?.Count(x => x.TransferTaskId == _folderExpandedId && String.IsNullOrEmpty(x.HeaderText) && !(x.Status == (int)Constants.TransferFileStatus.AlreadyExist)) == 0 && (tt.AnalysisFinished || tt.TransferType == TransferType.Sending))
                {
                    await AppDelegate.Database.RemoveTransferTask(_folderExpandedId);
					WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
					OnCloseFolder(_folderExpandedId);
                }

                UpdateWindowHeight();
                
                // Si la tache est automatique alors au moment de clicker sur la croix il faut que le fichier arrête de se synchroniser
                // avec le compte Lorvevo. On ferme donc le FileToSync semblable par son identifiant.
                if ((tt?.Auto ?? false) && hasPendingFiles) {
                    SetFilesNotToSyncAnymore(filesToSetNotToSyncAnymore).SafeFireAndForget();
                }

                // on libère la mémoire utilisée pour les besoins de la tâche
                filesToSetNotToSyncAnymore = null;
                tt = null;
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersViewModel.RemoveSection", ex);
            }
        }

        /// <summary>
        /// If the task is gone from the database, only the panel is closed. For an automatic task
        /// that is neither Finished nor HasError, its sync folder has SyncOn cleared and is saved.
        /// </summary>
        private async Task RemoveFolder(int taskId)
        {
            try
            {
                var transferTask = await AppDelegate.Database.GetTransferTask(taskId, _userPrefs?.UserEmail ?? "");
                if (transferTask == null)
                {
                    OnCloseFolder(taskId);
                    return;
                }
                if (transferTask.Auto)
                {
                    if (transferTask.Status != (int)TransferTaskStatus.Finished && transferTask.Status != (int)TransferTaskStatus.HasError)
                    {
                        //Retrait du dossier a la liste de synchro si la tache est LorvevoAuto
                        SyncFolder folder = (await AppDelegate.Database.GetSyncFolders(_userPrefs?.UserEmail ?? ""))?.FirstOrDefault(x => x.Id == transferTask.SyncFolderId);
                        if (folder != null)
                        {
                            folder.SyncOn = false;
                            await AppDelegate.Database.SaveSyncFolder(folder);
                        }
                    }

                    //Si le dossier comporte des fichiers en erreur on les retirer avant de fermer le dossier
                    if (AppDelegate.TransfersService.FilesToTransfer != null && AppDelegate.TransfersService.FilesToTransfer.Count > 0)
                    {
                        // Walks backwards because RemoveFile deletes from this same list, and
                        // going backwards keeps the indices still to be visited valid.
                        for (int i = (AppDelegate.TransfersService.FilesToTransfer.Count - 1); i >= 0; i--)
                        {
                            var ftt = AppDelegate.TransfersService.FilesToTransfer[i];
                            if (ftt.TransferTaskId == taskId && ftt.Status == (int)Constants.TransferFileStatus.Error)
                            {
                                await RemoveFile(ftt);
                            }
                        }
                    }
                }

                // The task and all its file rows are deleted. The expansion flag is cleared if
                // this was the expanded task, and the task list and window size are rebuilt.
                await AppDelegate.Database.RemoveTransferTask(taskId);
                await AppDelegate.Database.RemoveFilesToTransferForTask(taskId, _userPrefs?.UserEmail ?? "");
                
                if (_folderExpandedId == taskId)
                {
                    FolderExpanded = false;
                }
                
                SetTasksToTransfer();
                scrollTransfers.Hidden = true;
                UpdateWindowHeight();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersViewController.RemoveFolder", ex);
            }
        }

        /// <summary>
        /// Resets progress so the upload starts over: status Waiting, zero bytes and no UploadId,
        /// saved to the database. With fromSection true, the caller handles the task status and the
        /// message once for the whole batch.
        /// </summary>
        private async Task ReloadFile(FileToTransfer file, bool fromSection = false)
        {
            try
            {
                file.Status = (int)Constants.TransferFileStatus.Waiting;
                file.BytesLoaded = 0;
                file.UploadId = null;
                await AppDelegate.Database.UpdateFileToTransfer(file);

                if (!fromSection)
                {
                    await ResetTransferTaskStatus(file.TransferTaskId);
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                    AppDelegate.Analytics.LogEvent("TransfersReloadFile");
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersViewController.ReloadFile", ex);
            }
        }

        /// <summary>
        /// Only a task in HasError changes. If it still has a file that is neither AlreadyExist nor
        /// Error, it returns to Waiting. Otherwise, with no Error file left, it becomes Finished.
        /// Otherwise it stays HasError. For example, 2 Waiting and 1 Error give Waiting; only
        /// AlreadyExist files give Finished; 1 Error and 3 AlreadyExist stay HasError.
        /// </summary>
        private async Task ResetTransferTaskStatus(int taskId)
        {
            TransferTask tt = await AppDelegate.Database.GetTransferTask(taskId, _userPrefs?.UserEmail ?? "");
            if (tt != null && tt.Status == (int)TransferTaskStatus.HasError)
            {
                if (AppDelegate.TransfersService.FilesToTransfer.Count(x => x.TransferTaskId == taskId && x.Status != (int)Constants.TransferFileStatus.AlreadyExist && x.Status != (int)Constants.TransferFileStatus.Error) > 0)
                {
                    await AppDelegate.Database.SetTransferTaskState(taskId, TransferTaskStatus.Waiting, _userPrefs?.UserEmail ?? "");
                }
                else if (AppDelegate.TransfersService.FilesToTransfer.Count(x => x.TransferTaskId == taskId && x.Status == (int)Constants.TransferFileStatus.Error) == 0)
                {
                    await AppDelegate.Database.SetTransferTaskState(taskId, TransferTaskStatus.Finished, _userPrefs?.UserEmail ?? "");
                }
            }
        }

        /// <summary>
        /// Clears the expansion state and resizes the window. The collections are not reloaded
        /// here, so callers refresh them when the rows must change.
        /// </summary>
        public void OnCloseFolder(int taskId)
        {
            try
            {
                _folderExpandedId = -1;
                FolderExpanded = false;

                UpdateWindowHeight();
                AppDelegate.Analytics.LogEvent("TransfersCloseFolder");
            } catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersViewControler.OnCloseFolder", ex);
            }
        }

        /// <summary>
        /// The same event expands and collapses. Each click toggles FolderExpanded, and
        /// _folderExpandedId becomes the clicked TaskId or -1. Nothing toggles when the service's
        /// file list is null, but the task list is still refreshed. While expanded, the task list
        /// narrows to that one task and the lower collection is filled. Collapsing scrolls the
        /// transfers list back to the top.
        /// </summary>
        private void TasksDataSource_ExpandedFolder(object sender, TransferGroup e)
        {
            if (IsBusy) { return; }
            IsBusy = true;
            try
            {
                if (AppDelegate.TransfersService?.FilesToTransfer != null)
                {
                    FolderExpanded = !FolderExpanded;
                    _folderExpandedId = FolderExpanded ? e.TaskId : -1;
                    scrollTransfers.Hidden = !FolderExpanded;

                    if (!FolderExpanded)
                    {
                        colViewTransfers.ScrollPoint(CGPoint.Empty);
                    }
                }

                SetTasksToTransfer();

                if (!FolderExpanded)
                {
                    AppDelegate.Analytics.LogEvent("TransfersCollapsedFolder");
                }
                else
                {
                    SetFilesToTransfer();
                    AppDelegate.Analytics.LogEvent("TransfersExpandedFolder");
                }

                UpdateWindowHeight();
            } catch(Exception ex)
            {
                AppDelegate.Analytics.LogException("TasksDataSource_ExpandedFolder", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Marshalled to the main thread because it touches views. The paused flag is re-read from
        /// settings so a change made elsewhere shows in the header.
        /// </summary>
        private void TransfersService_StateChanged(object sender, EventArgs e)
        {
            InvokeOnMainThread(() => 
            {
                IsPaused = AppDelegate.AppSettings.Get<bool>("PAUSED");
                _tasksDataSource?.UnHookEvents();
                colViewTasks?.ReloadData();
                ReloadTransfers();
            });
        }

        /// <summary>
        /// Compares old and new task ids as joined strings, for example "12;15;" against "12;15;".
        /// Identical sequences only refresh the rows in place. Any added, removed or reordered task
        /// unhooks row events and reloads the collection. A null list joins to an empty string.
        /// While a task is expanded, the new list holds only that task.
        /// </summary>
        private void SetTasksToTransfer()
        {
            var oldTransfers = _tasksDataSource.GetTasks();
            var newTransfers = !FolderExpanded ? AppDelegate.TransfersService?.TransferGroups : AppDelegate.TransfersService?.TransferGroups?.Where(x => x.TaskId == _folderExpandedId)?.ToList();

            string oldTransfersString = String.Empty;
            oldTransfers?.ForEach(x => oldTransfersString = String.Concat(oldTransfersString, x.TaskId.ToString(), ";"));

            string newTransfersString = String.Empty;
            newTransfers?.ForEach(x => newTransfersString = String.Concat(newTransfersString, x.TaskId.ToString(), ";"));

            bool equals = oldTransfersString.Equals(newTransfersString);

            // The data is replaced before either refresh path runs, so both paths read the new
            // groups.
            _tasksDataSource.SetData(newTransfers, FolderExpanded);

			
            if (equals)
            {
                _tasksDataSource.SoftRefresh();
            }
            else
            {
				_tasksDataSource?.UnHookEvents();
				colViewTasks.ReloadData();
            }
            
        }

        /// <summary>
        /// If the expanded task no longer appears in TransferGroups, the expansion is cleared
        /// before the UI refresh so all groups show again. The refresh is skipped while the tasks
        /// data source reports it is showing the last completed task.
        /// </summary>
        private void TransfersService_ProgressChanged(object sender, EventArgs e)
        {
            try
            {
                TransferGroup transferExpanded = null;
                if (FolderExpanded)
                {
                    transferExpanded = AppDelegate.TransfersService?.TransferGroups?.FirstOrDefault(x => x.TaskId == _folderExpandedId);
                    if (transferExpanded == null)
                    {
                        _folderExpandedId = -1;
                        FolderExpanded = false;
                    }
                }

                InvokeOnMainThread(() =>
                {
                    if (_tasksDataSource != null && !_tasksDataSource.ShowingLastCompletedTask())
                    {
                        SetTasksToTransfer();
                        SetFilesToTransfer();
                        UpdateWindowHeight();
                    }
                });
            }
            catch(Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersViewController.TransfersService_ProgressChanged", ex);
            }
        }

        /// <summary>
        /// The window height is the header height plus rows, capped at 450. For example, with a
        /// 51-point header, 3 waiting rows and 1 error row with details open: 51 + 75 + 2 × 43 + 3
        /// × 56 + 56 + 103 = 539, which is capped to 450.
        /// </summary>
        public void UpdateWindowHeight()
        {
            nfloat maxHeight = 450;
            nfloat height = lblHeaderView.Frame.Height;

			// Expanded: one task row, one header per non-empty section, and 56 per waiting or
			// error row when that section's setting is on. Both settings default to true when
			// unset.
			if (this.FolderExpanded)
            {
                height += TASK_CELL_HEIGHT;
				if (_transfersDataSource != null)
				{
                    int sectionCount = 0;
                    sectionCount += (_transfersDataSource?.WaitingList?.Count ?? 0) > 0 ? 1 : 0;
                    sectionCount += (_transfersDataSource?.ErrorList?.Count ?? 0) > 0 ? 1 : 0;
                    height += (sectionCount * HEADER_CELL_HEIGHT);

					if (AppDelegate.AppSettings.Get<bool>("SHOW_WAITING_FILES", true))
					{
						height += ((_transfersDataSource?.WaitingList?.Count ?? 0) * TRANSFER_CELL_HEIGHT);
					}

					if (AppDelegate.AppSettings.Get<bool>("SHOW_ERROR_FILES", true))
					{
						height += ((_transfersDataSource?.ErrorList?.Count ?? 0) * TRANSFER_CELL_HEIGHT);

						//Rajoute la hauteur pour l'affichage des erreurs
						if ((_transfersDataSource?.ErrorList?.Count(x => x.ExpandedError) ?? 0) > 0)
						{
							height += ERROR_PANEL_HEIGHT;
						}
					}
				}
                viewNoTransfers.Hidden = true;
                scrollTasks.Hidden = false;
				scrollTransfers.Hidden = false;
            }
			else
			{
                // Collapsed: 75 per task group under the header, for example 3 groups give header
                // + 225. With no groups, a fixed 375 shows the empty-state view instead.
                if(AppDelegate.TransfersService?.TransferGroups != null && AppDelegate.TransfersService.TransferGroups.Count > 0)
                {
                    height += (AppDelegate.TransfersService.TransferGroups.Count * TASK_CELL_HEIGHT);
                    viewNoTransfers.Hidden = true;
                    scrollTasks.Hidden = false;
				    scrollTransfers.Hidden = true;

                }else
                {
                    height = 375;
                    viewNoTransfers.Hidden = false;
                    scrollTasks.Hidden = true;
                    scrollTransfers.Hidden = true;
                }
            }

            // SetHeight receives the capped value, so longer lists scroll inside their scroll
            // views.
            nfloat finalHeight = (nfloat)Math.Min(height, maxHeight);

            TransfersWindowController.Instance.SetHeight(finalHeight);
        }

        /// <summary>
        /// Splits the expanded task's files into non-Error and Error lists. The same lists go to
        /// the data source and the layout delegate, so row counts and row sizes agree. The reload
        /// happens only after both are updated. It does nothing while collapsed or when the service
        /// has no list.
        /// </summary>
        private void SetFilesToTransfer()
        {
            if (!FolderExpanded) return;

            if (AppDelegate.TransfersService?.FilesToTransfer == null) return;

            List<FileToTransfer> filesLeft = new List<FileToTransfer>();

            filesLeft = AppDelegate.TransfersService?.FilesToTransfer?.Where(x => x.TransferTaskId == _folderExpandedId && x.Status != (int)Constants.TransferFileStatus.Error).ToList();
            var filesError = AppDelegate.TransfersService?.FilesToTransfer?.Where(x => x.TransferTaskId == _folderExpandedId && x.Status == (int)Constants.TransferFileStatus.Error).ToList();

            _transfersDataSource.SetData(filesLeft, filesError);
            _transferDelegate.SetData(filesLeft, filesError);

            ReloadTransfers();
        }

        private void BtnSettings_Activated(object sender, EventArgs e) 
        {
            try
            {
                AppDelegate.OpenSettingsWindow();
            } catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("TransferVC.Settings", ex);
            }
        }

        /// <summary>
        /// Flips the header state and stores it under PAUSED, which ViewDidLoad and StateChanged
        /// read back. AppDelegate is then told that the pause state changed.
        /// </summary>
        private void BtnPausePlay_Activated(object sender, EventArgs e) 
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                IsPaused = !IsPaused;
                AppDelegate.AppSettings.Set<bool>("PAUSED", IsPaused);
				
                AppDelegate.TransfersPausedChanged();
            }
			catch(Exception ex)
            {
				AppDelegate.Analytics.LogException("TransfersViewcontroller.BtnPausePlay_Activated", ex);
            }
            finally
            {
                IsBusy = false;
			}
        }

		/// <summary>
		/// Disposes each outlet's native wrapper and clears the property. The null checks make a
		/// repeated call harmless.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (btnOpenApp != null) {
				btnOpenApp.Dispose ();
				btnOpenApp = null;
			}

			if (colViewTasks != null) {
				colViewTasks.Dispose ();
				colViewTasks = null;
			}

			if (colViewTransfers != null) {
				colViewTransfers.Dispose ();
				colViewTransfers = null;
			}

			if (lblHeaderView != null) {
				lblHeaderView.Dispose ();
				lblHeaderView = null;
			}

			if (lblNoFiles != null) {
				lblNoFiles.Dispose ();
				lblNoFiles = null;
			}

			if (lblTitle != null) {
				lblTitle.Dispose ();
				lblTitle = null;
			}

			if (scrollTasks != null) {
				scrollTasks.Dispose ();
				scrollTasks = null;
			}

			if (scrollTransfers != null) {
				scrollTransfers.Dispose ();
				scrollTransfers = null;
			}

			if (viewNoLogin != null) {
				viewNoLogin.Dispose ();
				viewNoLogin = null;
			}

			if (viewNoTransfers != null) {
				viewNoTransfers.Dispose ();
				viewNoTransfers = null;
			}

			if (lblNoLogin != null) {
				lblNoLogin.Dispose ();
				lblNoLogin = null;
			}

			if (btnLogin != null) {
				btnLogin.Dispose ();
				btnLogin = null;
			}
		}
    }
}
