/*
 * Drives a picker over the account's folder tree. A stack of NavigationFolder entries holds the
 * path from the root to the folder on screen, and ReloadData fetches the contents of the last
 * entry and hands them to the collection view's data source. The nav bar, home, double-click and
 * folder-creation handlers edit that stack, refresh the nav bar, then reload. Click handlers
 * toggle albums and folders in two selection lists, which every reload clears. Confirming joins
 * the stack's labels into a separator-delimited path and passes it, with both selection lists, to
 * the registered callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using ObjCRuntime;
using Lorvevo.Models;
using Lorvevo.Models.Rest;
using Lorvevo.Services;
using CoreGraphics;
using System.Text;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;
using System.Threading;
using System.Linq;
using System.Net;

namespace Lorvevo.Mac
{
    /// <summary>
    /// Registered under this name so the Objective-C runtime and nib loading can create it. All
    /// three constructors end in Initialize, so the folder stack exists however the controller is
    /// built.
    /// </summary>
    [Register("AlbumSelectionViewController")]
    public class AlbumSelectionViewController : BaseViewController
    {
        #region Properties

		/// <summary>
		/// Hides the base View with a typed cast, which throws if the loaded root view is not an
		/// AlbumSelectionView.
		/// </summary>
		public new AlbumSelectionView View { get { return (AlbumSelectionView)base.View; } }

        /// <summary>
        /// True only while ReloadData fetches without showing cached rows; its finally block resets
        /// it.
        /// </summary>
        public bool IsRefreshing { get; set; }

		/// <summary>
		/// Keeps the OK button's disabled state in step with the flag. The null check lets callers
		/// such as SetOnlyFolders set it before the outlets are connected.
		/// </summary>
		public bool HasSelection { get { return _hasSelection; } set { _hasSelection = value; if (btnOk != null) btnOk.IsDisabled = !HasSelection; } }

        /// <summary>
        /// Every assignment pushes the folder into the data source and reloads the grid; assigning
        /// null shows an empty grid while a fresh fetch runs.
        /// </summary>
        private NavigationFolder CurrentFolder
        {
            get { return _currentFolder; }
            set
            {
                _currentFolder = value;
                _albumsFoldersDataSource?.SetData(_currentFolder);
                _albumsFoldersDataSource?.UnHookEvents();
                colViewAlbumsFolders?.ReloadData();
            }
        }

        #endregion

        #region Events

        public event EventHandler Closed;

        #endregion

        #region Fields

        /// <summary>
        /// Handed both to header registration and to the data source, so both use the same
        /// identifier.
        /// </summary>
        const string HEADER_CELL_ID = "albumFoldersHeader";
        /// <summary>
        /// Height shared by the nav bar and the scroll view; if the nav bar reports 40,
        /// UpdateNavBar sizes the scroll view to 340.
        /// </summary>
        const float SCROLL_COLVIEW_MAX_HEIGHT = 380;

        bool _onlyFolders;
        bool _multiSelection;
        bool _canSelectFolders;
        bool _hasSelection;
        /// <summary>
        /// Set by DontCloseOnOk; OK then runs the callback without raising Closed.
        /// </summary>
        bool _dontCloseOnOk;

        /// <summary>
        /// Index 0 is the root entry with an empty id, each later entry is a child of the one
        /// before, and the last is the folder shown. The nav bar holds this same list instance, so
        /// handlers edit it in place and call UpdateNavBar; SetStartingFolder replaces it and
        /// passes the new list again.
        /// </summary>
        List<NavigationFolder> _folderStack;
        NavigationFolder _currentFolder;
        AlbumsFoldersDataSource _albumsFoldersDataSource;
		/// <summary>
		/// Live selection lists, cleared on every reload and passed by reference to the callback on
		/// OK.
		/// </summary>
		List<AlbumColumn> _selectedAlbums = new List<AlbumColumn>();
		List<FolderColumn> _selectedFolders = new List<FolderColumn>();
        private Action<string, List<AlbumColumn>, List<FolderColumn>> _selectedCallback;

        #endregion

        #region Outlets

        [Outlet]
        BackgroundButton btnCancel { get; set; }

        [Outlet]
        BackgroundButton btnOk { get; set; }

        [Outlet]
        NSCollectionView colViewAlbumsFolders { get; set; }

        [Outlet]
        NSScrollView scrollColView { get; set; }

        [Outlet]
        NSProgressIndicator viewLoading { get; set; }

        [Outlet]
        NSView viewNavBar { get; set; }

        /// <summary>
        /// Disposes each connected outlet and nulls its property, so the null checks elsewhere skip
        /// views that are gone.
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

            if (colViewAlbumsFolders != null)
            {
                colViewAlbumsFolders.Dispose();
                colViewAlbumsFolders = null;
            }

            if (scrollColView != null)
            {
                scrollColView.Dispose();
                scrollColView = null;
            }

            if (viewNavBar != null)
            {
                viewNavBar.Dispose();
                viewNavBar = null;
            }

            if (viewLoading != null)
            {
                viewLoading.Dispose();
                viewLoading = null;
            }
        }

        #endregion

        #region Constructors

        public AlbumSelectionViewController(NativeHandle handle) : base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public AlbumSelectionViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }
        /// <summary>
        /// Loads the "AlbumSelectionView" nib from the main bundle.
        /// </summary>
        public AlbumSelectionViewController() : base("AlbumSelectionView", NSBundle.MainBundle)
        {
            Initialize();
        }

        /// <summary>
        /// Without a callback, OK still closes the dialog but reports nothing.
        /// </summary>
        public void SetSelectedCallback(Action<string, List<AlbumColumn>, List<FolderColumn>> selectedCallback)
        {            
            _selectedCallback = selectedCallback;
        }

        /// <summary>
        /// The root entry takes its label from the "space_name" setting and has an empty id. OK
        /// treats that empty id as the root marker, and the create methods turn it into a null
        /// parent.
        /// </summary>
        private void Initialize()
        {
            var defaultFolder = AppDelegate.AppSettings.Get<string>("space_name", "", null);
            _folderStack = new List<NavigationFolder> { new NavigationFolder(defaultFolder, "") };
        }

        #endregion

        #region View LifeCycle

        /// <summary>
        /// Option setters should run before this, because the only-folders flag is read here for
        /// the OK button and the data source. The spinner starts at once and is stopped by
        /// ReloadData's finally.
        /// </summary>
        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            viewLoading.Hidden = false;
            viewLoading.StartAnimation(this);

            // Add button events
            btnOk.SetText(DesktopStrings.ok);
            btnOk.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
            btnOk.Activated += BtnOk_Activated;
            // In only-folders mode the current folder is itself the answer, so OK starts enabled.
            btnOk.IsDisabled = !_onlyFolders;

            btnCancel.SetText(DesktopStrings.cancel);
            btnCancel.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
            btnCancel.Activated += BtnCancel_Activated;

            // Collection view
            var flowLayout = new NSCollectionViewFlowLayout();
            // Each item spans the collection view's full width: one item per line, 50 points tall,
            // with 11 points between lines.
            flowLayout.ItemSize = new CGSize(colViewAlbumsFolders.Bounds.Width, 50);
            flowLayout.MinimumInteritemSpacing = 0;
            flowLayout.MinimumLineSpacing = 11;
            flowLayout.HeaderReferenceSize = new CGSize(700, 60);
            colViewAlbumsFolders.CollectionViewLayout = flowLayout;

            // Register cells and headers
            colViewAlbumsFolders.RegisterClassForItem(typeof(AlbumsFolderItem), "albumRow");
			colViewAlbumsFolders.RegisterClassForSupplementaryView(typeof(AlbumFoldersHeaderView), NSCollectionElementKind.SectionHeader, HEADER_CELL_ID);

            // Data source
            _albumsFoldersDataSource = new AlbumsFoldersDataSource(_onlyFolders, HEADER_CELL_ID);
            // The data source's click events drive selection, and its folder double-click drives
            // navigation.
            _albumsFoldersDataSource.AlbumClicked += AlbumsFoldersDataSource_AlbumClicked;
            _albumsFoldersDataSource.FolderClicked += AlbumsFoldersDataSource_FolderClicked;
            _albumsFoldersDataSource.FolderDoubleClicked += AlbumsFoldersDataSource_FolderDoubleClicked;
            colViewAlbumsFolders.DataSource = _albumsFoldersDataSource;

            // NavBar
            ((NavBarView)viewNavBar).SetFolderStack(_folderStack);
            ((NavBarView)viewNavBar).HomeClicked += AlbumSelectionViewController_HomeClicked;
            ((NavBarView)viewNavBar).NavFolderClicked += AlbumSelectionViewController_NavFolderClicked;

            // Not awaited; the root entry has no cached rows yet, so this always fetches, even
            // with the default cache flag.
            ReloadData().SafeFireAndForget();
        }

        /// <summary>
        /// Needs the view loaded. Adds a 60-point band at y 518 with a title over it, sized to the
        /// height FittingSize gives for the 27-point font. Each call adds new subviews.
        /// </summary>
        public void SetTitleBar(string text)
        {
            var subView = new NSTextField
            {
                DrawsBackground = true,
                BackgroundColor = LorvevoColors.MarineColor,
                Selectable = false,
                Editable = false,
                Bordered = false,
                Bezeled = false,
                StringValue = string.Empty
            };

            subView.Frame = new CGRect(0, 518, 782, 60);
            View.AddSubview(subView);

            NSTextField titleText = new NSTextField();
            titleText.DrawsBackground = false;
            titleText.Selectable = false;
            titleText.Editable = false;
            titleText.Bordered = false;
            titleText.StringValue = text;
            titleText.Alignment = NSTextAlignment.Center;
            titleText.Font = NSFont.FromFontName("OpenSans-Regular", 27);
            titleText.TextColor = NSColor.White;
            titleText.Bezeled = false;

            var bestHeight = titleText.FittingSize;
            titleText.Frame = new CGRect(0, 518 + (60 - bestHeight.Height) * 0.5f, 782, bestHeight.Height);
            View.AddSubview(titleText);
        }

        /// <summary>
        /// Works on a copy of the current stack, so a cancelled or failed walk leaves _folderStack
        /// untouched. The copy starts from whatever stack exists, not only the root. A null
        /// argument falls back to the user's default destination; if that is also null, the stack
        /// is kept and only a fresh reload happens.
        /// </summary>
        public async Task SetStartingFolder(string startingFolder)
        {
            var folderStack = new List<NavigationFolder>(_folderStack);

            if (startingFolder == null)
            {
                // Get default destination for current user
                var userPrefs = await AppDelegate.GetCurrentUserPrefs();
                startingFolder = userPrefs?.DefaultDestination;                
            }

            if (startingFolder != null)
            {
                // Uses the same separator OK writes, so a returned path can be fed back.
                // "<-|#|->Trips<-|#|->Rome<-|#|->" splits into "", "Trips", "Rome", "", and the
                // empty segments are skipped.
                var pathFolders = startingFolder.Split(new[] { "<-|#|->" }, StringSplitOptions.None);

                // Cancellation is checked after every await and exits before the stack is
                // replaced.
                var cancelToken = GetCancellationToken();
                var responseResult = await AppDelegate.RestClient.GetFolders("", FoldersSorting.Label, SortDirection.Asc, cancelToken);
                if (cancelToken.IsCancellationRequested)
                    return;
                // Any status other than 200, or a missing list, yields null, which skips the whole
                // walk.
                var subFolders = 
                    responseResult.StatusCode == HttpStatusCode.OK 
                        ? responseResult.Result?.List 
                        : null;
                
                if (subFolders != null && pathFolders != null && pathFolders.Length > 0)
                {                    
					foreach (var folder in pathFolders)
					{
						if (!string.IsNullOrEmpty(folder))
						{
							// Exact, case-sensitive match against the current level's children;
							// with duplicate labels the first wins, and a missing segment ends the
							// walk with what matched so far.
							var folderDetail = subFolders.FirstOrDefault(x => x.Label.Equals(folder));
							if (folderDetail == null)
								break;

							folderStack.Add(new NavigationFolder(folderDetail.Label, folderDetail.FolderId));

							responseResult = await AppDelegate.RestClient.GetFolders(folderDetail.FolderId, FoldersSorting.Label, SortDirection.Asc, cancelToken);
                            if (cancelToken.IsCancellationRequested)
                                return;
							var nextSubFolders = 
                                responseResult.StatusCode == HttpStatusCode.OK 
                                    ? responseResult.Result?.List 
                                    : null;
							// A failed child listing resets the working copy to the original
							// stack and ends the walk.
							if (nextSubFolders == null)
							{
								folderStack = new List<NavigationFolder>(_folderStack);
								break;
							}
							else
								subFolders = nextSubFolders;
						}
					}
                    
					// apply new folder stack
                    _folderStack = folderStack;
                    // The nav bar is only updated if the view is loaded, and it must receive the
                    // new list instance.
                    if (viewNavBar != null)
                        ((NavBarView)viewNavBar).SetFolderStack(_folderStack);
                }
            }

            // Always fetches fresh, because the stack may now end at a folder with no cached rows.
            await ReloadData(false);
        }

        #endregion

        #region event handlers

        /// <summary>
        /// Clicks arriving while another handler runs are dropped by the IsBusy guard. Entries are
        /// popped from the top until the clicked one, compared by reference, and index 0 is never
        /// removed. With [root, A, B, C], clicking A removes C, then B. A folder not in the stack
        /// leaves only the root.
        /// </summary>
        private async void AlbumSelectionViewController_NavFolderClicked(object sender, NavigationFolder clickedNavFolder)
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                // Remove items after in the stack until reaching the clicked nav item
                for (int i = _folderStack.Count - 1; i > 0; i--)
					if (_folderStack[i] == clickedNavFolder)
						break;
					else
						_folderStack.RemoveAt(i);

                // Cache flag true: the surviving entry's stored rows appear at once, and the fresh
                // fetch only redraws if they differ.
                UpdateNavBar();
                await ReloadData(true);
            }
			catch (Exception ex)
			{
				// Report any error
                AppDelegate.Analytics.LogException("AlbumSelectionVC.NavClick", ex);
			}
            finally
			{
				IsBusy = false;
            }
        }

        /// <summary>
        /// Trims the stack to the root entry, then reloads using the root's cached rows if present.
        /// </summary>
        private async void AlbumSelectionViewController_HomeClicked(object sender, EventArgs e)
        {
			if (IsBusy)
				return;

			IsBusy = true;
			try
			{
				// Remove all items after the first one in the stack
				for (var i = _folderStack.Count - 1; i > 0; i--)
					_folderStack.RemoveAt(i);

				UpdateNavBar();
				await ReloadData(true);
            }
			catch (Exception ex)
			{
				// Report any error
				AppDelegate.Analytics.LogException("AlbumSelectionVC.HomeClick", ex);
			}
			finally
			{
				IsBusy = false;
			}
        }

		/// <summary>
		/// Handed to the input popup as a CreateDelegate; returns false on cancellation, a non-201
		/// status, an empty result or any exception. On success the stack is unchanged and the
		/// current folder is refetched so the new album shows.
		/// </summary>
		private async Task<bool> CreateAlbum(string name)
		{
			try
			{
                // Touching GetCurrentFolder().Id relies on the stack never being empty, which
                // Initialize and the handlers that keep index 0 ensure.
                CancellationToken cancelToken = GetCancellationToken();

                string currentFolderId = GetCurrentFolder().Id;
                currentFolderId = string.IsNullOrEmpty(currentFolderId) ? null : currentFolderId;

                var responseResult = await AppDelegate.RestClient.CreateAlbum(name, currentFolderId, cancelToken);
                if (cancelToken.IsCancellationRequested)
                    return false;

				// Check response
				if (responseResult.StatusCode != HttpStatusCode.Created || responseResult.Result == null)
				{
					return false;
				}

				// Log success
				AppDelegate.Analytics?.LogEvent("CreatedAlbum");

				// Reload data
				await ReloadData(false);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

        /// <summary>
        /// Same flow as CreateAlbum, except that on success the new folder is pushed, so the dialog
        /// moves into it before refetching.
        /// </summary>
        private async Task<bool> CreateFolder(string name)
		{
			try
			{
				CancellationToken cancelToken = GetCancellationToken();

				string currentFolderId = GetCurrentFolder().Id;
				currentFolderId = string.IsNullOrEmpty(currentFolderId) ? null : currentFolderId;

				var responseResult = await AppDelegate.RestClient.CreateFolder(name, currentFolderId, cancelToken);
				if (cancelToken.IsCancellationRequested)
					return false;

				// Check response
				if (responseResult.StatusCode != HttpStatusCode.Created || responseResult.Result == null)
				{
					return false;
				}

				// Log success
				AppDelegate.Analytics?.LogEvent("CreatedFolder");

				_folderStack.Add(new NavigationFolder(responseResult.Result.Label, responseResult.Result.FolderId));
				UpdateNavBar();

				// Reload data
				await ReloadData(false);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
        }

        /// <summary>
        /// Enters the double-clicked folder; the add-button column is ignored. A new
        /// NavigationFolder has no cached rows, so the reload always fetches.
        /// </summary>
        private async void AlbumsFoldersDataSource_FolderDoubleClicked(object sender, FolderColumn folderColumn)
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                if (folderColumn.IsAddButton)
                    return;

                _folderStack.Add(new NavigationFolder(folderColumn.Label, folderColumn.Id));
                UpdateNavBar();
                await ReloadData();
            }
            catch (Exception ex)
            {
                // Report any error
                AppDelegate.Analytics.LogException("AlbumSelectionVC.FolderDoubleClick", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The add-button column opens the new-album popup; any other column toggles selection. In
        /// single mode the list is cleared before the toggle. With [X] selected, clicking X leaves
        /// X unselected and the list empty; clicking Y deselects X and selects Y.
        /// </summary>
        private void AlbumsFoldersDataSource_AlbumClicked(object sender, AlbumColumn albumColumn)
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
				if (albumColumn.IsAddButton)
				{
					SettingsWindowController.ShowInputPopup(DesktopStrings.new_album, DesktopStrings.desktop_create_album_placeholder, "add_album", 37, 34,
						new InputPopupView.CreateDelegate(CreateAlbum));
                }
				else
				{
					if (!_multiSelection)
					{
						// Unselect previous album selection
						if (_selectedAlbums.Count == 1 && _selectedAlbums[0] != albumColumn)
							_selectedAlbums[0].IsSelected = false;
                        _selectedAlbums.Clear();
                    }

					// Select/Unselect
					albumColumn.IsSelected = !albumColumn.IsSelected;

					if (albumColumn.IsSelected)
                        _selectedAlbums.Add(albumColumn);
                    else if (_multiSelection)
                        _selectedAlbums.Remove(albumColumn);

                    // Album and folder selections are kept apart, so single mode still allows one
                    // album and one folder at once. In only-folders mode OK always stays enabled.
                    HasSelection = _onlyFolders || _selectedAlbums.Count > 0 || _selectedFolders.Count > 0;

                    _albumsFoldersDataSource.RefreshSelection();
				}
            }
            catch (Exception ex)
            {
                // Report any error
                AppDelegate.Analytics.LogException("AlbumSelectionVC.AlbumClick", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Same toggle rules as album clicks, but only when folder selection is enabled; otherwise
        /// a single click on a folder does nothing, and entering a folder takes a double-click.
        /// </summary>
        private void AlbumsFoldersDataSource_FolderClicked(object sender, FolderColumn folderColumn)
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                if (folderColumn.IsAddButton)
                {
					SettingsWindowController.ShowInputPopup(DesktopStrings.new_folder, DesktopStrings.desktop_create_folder_placeholder, "add_folder", 38, 34,
                        new InputPopupView.CreateDelegate(CreateFolder));
                }
                else if (_canSelectFolders)
                {
					if (!_multiSelection)
					{
						// Unselect previous folder selection
						if (_selectedFolders.Count == 1 && _selectedFolders[0] != folderColumn)
							_selectedFolders[0].IsSelected = false;

                        _selectedFolders.Clear();
                    }

					// Select/Unselect
					folderColumn.IsSelected = !folderColumn.IsSelected;
					if (folderColumn.IsSelected)
						_selectedFolders.Add(folderColumn);
					else if (_multiSelection)
						_selectedFolders.Remove(folderColumn);

                    HasSelection = _onlyFolders || _selectedAlbums.Count > 0 || _selectedFolders.Count > 0;

                    _albumsFoldersDataSource.RefreshSelection();
                }
            }
            catch (Exception ex)
            {
                // Report any error
                AppDelegate.Analytics.LogException("AlbumSelectionVC.FolderClick", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion

        #region Utility methods

        /// <summary>
        /// Requires loaded outlets. The nav bar's height can change as the path changes, so the
        /// scroll view shrinks or grows to keep the combined height fixed.
        /// </summary>
        void UpdateNavBar()
        {
			var height = ((NavBarView)viewNavBar).Update();
            scrollColView.Frame = new CGRect(scrollColView.Frame.X, scrollColView.Frame.Y, scrollColView.Frame.Width, SCROLL_COLVIEW_MAX_HEIGHT - height);
		}

        /// <summary>
        /// Returns null only for a missing or empty stack.
        /// </summary>
        protected NavigationFolder GetCurrentFolder()
        {
            if (_folderStack == null || _folderStack.Count == 0)
                return null;
            return _folderStack.Last();
        }

        /// <summary>
        /// Load folder
        /// </summary>
        /// <param name="useCache">if true use cache, will provide a smoother navigation</param>
        /// <returns></returns>
        protected async Task ReloadData(bool useCache = true)
        {
            // When cached rows exist and the cache flag is set, they are shown at once and the
            // fresh fetch replaces them only if something differs. Otherwise the grid is emptied
            // and the spinner runs until the fetch ends.
            try
            {
                var folder = GetCurrentFolder();

                if (useCache && folder?.AlbumRows != null)
                {
                    CurrentFolder = folder;
                }
                else
                {
                    CurrentFolder = null;

                    IsRefreshing = true;
                    if (viewLoading != null)
                    {
                        viewLoading.Hidden = false;
                        viewLoading.StartAnimation(this);
                    }
                }

                // Rows are rebuilt from scratch, so old selection objects are deselected and
                // dropped, and OK falls back to its only-folders default.
                foreach (var album in _selectedAlbums)
                    album.IsSelected = false;

                foreach (var selectedFolder in _selectedFolders)
                    selectedFolder.IsSelected = false;

                _selectedAlbums?.Clear();
				_selectedFolders?.Clear();
                HasSelection = _onlyFolders;

                string folderId = folder?.Id;

                List<AlbumRow> albumRows = new List<AlbumRow>();
				List<FolderRow> folderRows = new List<FolderRow>();

                // Get folders
				var cancelToken = GetCancellationToken();
                // Folders are always fetched; albums only when folders are not the only choice.
                var responseResult = await AppDelegate.RestClient.GetFolders(folderId, FoldersSorting.Label, SortDirection.Asc, cancelToken);
                if (cancelToken.IsCancellationRequested)
                    return;

                // Add "new folder" button as first row
                FolderRow row = new FolderRow();
                // A placeholder labelled new_folder leads the first row; the click handlers
                // recognise it through IsAddButton.
                row.Columns.Add(new FolderColumn(DesktopStrings.new_folder, "", null, "", "", DateTime.MinValue, "", false, true, false));

				// Parse result to create folder rows
				if (responseResult.StatusCode == HttpStatusCode.OK && responseResult.Result?.List != null)
				{
					List <FolderDetail> folders = responseResult.Result.List;

					// Columns are packed three per row: the add button plus 5 folders gives 2 full
					// rows, and with 4 folders the fifth column goes into a partial row added
					// after the loop.
					for (int i = 0; i < folders.Count; i++)
					{
						FolderDetail folderDetail = folders[i];
                        FolderColumn fc = new FolderColumn(folderDetail.Label, folderDetail.FolderId, null, "", "", DateTime.MinValue, "", false, false, false);
                        row.Columns.Add(fc);
                        if (row.Columns.Count == 3)
                        {
                            folderRows.Add(row);
                            row = new FolderRow();
                        }
                    }
                }

                // At least the add-button row always exists, even when the request failed.
                if (row.Columns.Count > 0)
                    folderRows.Add(row);

				if (!_onlyFolders)
				{
                    // Get albums, including one at the start to add a new one
                    var albumsResult = await AppDelegate.RestClient.GetLastAlbums(-1, folderId ?? string.Empty, null, FoldersSorting.Label, SortDirection.Asc, cancelToken);
                    if (cancelToken.IsCancellationRequested)
						return;

					// Add "new album" button as first row
					AlbumRow albumRow = new AlbumRow();
					// Same leading placeholder for albums, labelled new_album.
					albumRow.Columns.Add(new AlbumColumn(DesktopStrings.new_album, "3", null, "", "", DateTime.MinValue, "", "", false, true, false));

					if (albumsResult.StatusCode == HttpStatusCode.OK && albumsResult.Result?.List != null)
					{
						var albums = albumsResult.Result.List;

						for (int i = 0; i < albums.Count; i++)
						{
							AlbumDetail album = albums[i];
							// The publication date arrives as Unix time and is converted here.
							AlbumColumn albumColumn = new AlbumColumn(album.Label, album.Albumid, album.AccessRules, album.SortingKey, album.SortingType, album.PublicationDate.ToDateTimeFromUnix(), album.Covers?.Medium, album.SoundId, false, false, album.Shared);
							albumRow.Columns.Add(albumColumn);
							if (albumRow.Columns.Count == 3)
							{
								albumRows.Add(albumRow);
								albumRow = new AlbumRow();
							}
						}
					}
					if (albumRow.Columns.Count > 0)
						albumRows.Add(albumRow);
				}

                // The early return needs the row counts to match and every column in each row to
                // match by id, cover and label; any difference, or a count change, falls through
                // to store the new rows and redraw.
                var albumsUnchanged = false;
                if (useCache)
                {
					// Compare the new result with the previous one, to see if we update the grid, necessary double loading
					// This will avoid too many reload and so it's quite critical in term of performance
					if (folder?.AlbumRows != null && folder.AlbumRows.Count == albumRows.Count)
					{
						var needReload = false;

						for (int i = 0; i < albumRows.Count; i++)
						{
							var prevRow = folder.AlbumRows[i];
							var newRow = albumRows[i];

							needReload |= !AreAlbumColumnsEqual(prevRow.First, newRow.First) || !AreAlbumColumnsEqual(prevRow.Second, newRow.Second) || !AreAlbumColumnsEqual(prevRow.Third, newRow.Third);
							if (needReload)
								break;
						}

						albumsUnchanged = !needReload;
					}
				}

                // Both album and folder rows must be unchanged to skip the redraw; if albums
                // differ, the album check above never returns, and this one is not reached.
                if (albumsUnchanged)
                {
					// Compare the new result with the previous one, to see if we update the grid, necessary double loading
					// This will avoid too many reload and so it's quite critical in term of performance
					if (folder?.FolderRows != null && folder.FolderRows.Count == folderRows.Count)
					{
						var needReload = false;

						for (int i = 0; i < folderRows.Count; i++)
						{
							var prevRow = folder.FolderRows[i];
							var newRow = folderRows[i];

							needReload |= !AreFolderColumnsEqual(prevRow.First, newRow.First) || !AreFolderColumnsEqual(prevRow.Second, newRow.Second) || !AreFolderColumnsEqual(prevRow.Third, newRow.Third) || !AreFolderColumnsEqual(prevRow.Fourth, newRow.Fourth);
							if (needReload)
								break;
						}

						// Nothing to change, don't refresh the grid
						if (!needReload)
							return;
					}
				}

				// Rows are stored on the stack entry itself, so coming back to it through the nav
				// bar or home can show them immediately.
				folder.AlbumRows = albumRows;
				folder.FolderRows = folderRows;
				CurrentFolder = folder;
			}
			catch (Exception ex)
			{
				// Report any error
				AppDelegate.Analytics.LogException("AlbumSelectionViewController.ReloadData", ex);
			}
			finally
			{
				// Runs on every exit, including cancellation and the unchanged-rows returns, so
				// the spinner never stays visible.
				IsRefreshing = false;
				if (viewLoading != null)
				{
					viewLoading.Hidden = true;
					viewLoading.StopAnimation(this);
				}
			}
		}

		/// <summary>
		/// Two missing columns, or two with null ids, count as equal; exactly one missing counts as
		/// different; otherwise id, cover and label are compared, with a null cover or label
		/// treated as empty. Any exception logs and returns false, which forces a redraw.
		/// </summary>
		bool AreAlbumColumnsEqual(AlbumColumn a, AlbumColumn b)
		{
			bool areEqual = false;

			try
			{
				if (a?.Id == null && b?.Id == null)
					return true;

				if (a == null && b != null || a != null && b == null)
					return false;

				areEqual =
					a.Id.Equals(b.Id) &&
					string.Equals(a.CoverUri ?? "", b.CoverUri ?? "") &&
					string.Equals(a.Label ?? "", b.Label ?? "");
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("AlbumSelectionViewController.AreAlbumColumnsEqual", ex);
			}
			return areEqual;
		}

		/// <summary>
		/// Same rules as AreAlbumColumnsEqual, applied to folder columns.
		/// </summary>
		bool AreFolderColumnsEqual(FolderColumn a, FolderColumn b)
		{
			bool areEqual = false;

			try
			{
				if (a?.Id == null && b?.Id == null)
					return true;

				if (a == null && b != null || a != null && b == null)
					return false;

				areEqual =
					a.Id.Equals(b.Id) &&
					string.Equals(a.CoverUri ?? "", b.CoverUri ?? "") &&
					string.Equals(a.Label ?? "", b.Label ?? "");
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("AlbumSelectionViewController.AreFolderColumnsEqual", ex);
			}
			return areEqual;
		}

        /// <summary>
        /// Closes without calling the selection callback.
        /// </summary>
        void BtnCancel_Activated(object sender, EventArgs e)
        {
            Closed?.Invoke(this, null);
        }

		/// <summary>
		/// Ignored while busy or while OK is disabled.
		/// </summary>
		void BtnOk_Activated(object sender, EventArgs e)
		{
			if (IsBusy || btnOk.IsDisabled || _folderStack == null)
                return;

            try
            {
                // Build path
                var path = new StringBuilder();
				// For [root, Trips, Rome] this builds "<-|#|->Trips<-|#|->Rome<-|#|->": the root
				// adds only a separator, and each entry ends with one.
				for (int i = 0; i < _folderStack.Count; i++)
				{
					var navFolder = _folderStack[i];
					// Ignore root id, as it's used as sort of separator
					if (!string.IsNullOrEmpty(navFolder.Id))
                    	path.Append(navFolder.Label);
					path.Append("<-|#|->");
                }

                // The callback receives the live selection lists, not copies.
                _selectedCallback?.Invoke(path.ToString(), _selectedAlbums, _selectedFolders);

                if (!_dontCloseOnOk)
                    Closed?.Invoke(this, null);
            }
            catch (Exception ex)
            {
                // Report any error
                AppDelegate.Analytics.LogException("AlbumSelectionViewModel.OnOk", ex);
            }
        }
        #endregion

        #region Public API

        /// <summary>
        /// Makes the current folder an acceptable answer and enables OK. An existing data source is
        /// switched now; otherwise ViewDidLoad passes the flag when it creates one.
        /// </summary>
        public void SetOnlyFolders()
        {
            _onlyFolders = true;
            _albumsFoldersDataSource?.SetOnlyFolders();
            HasSelection = true;
        }

        /// <summary>
        /// Read at click time, so it can be set at any point before the user starts selecting.
        /// </summary>
        public void EnableMultiSelection()
        {
            _multiSelection = true;
        }

        /// <summary>
        /// Without it, single clicks on folders change no selection.
        /// </summary>
        public void EnableFolderSelection()
        {
            _canSelectFolders = true;
        }

        public void DontCloseOnOk()
        {
            _dontCloseOnOk = true;
        }

        #endregion
    }
}
