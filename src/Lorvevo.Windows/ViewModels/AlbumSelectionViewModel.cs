/*
 * View model for a picker screen that chooses a destination among the service's folders and albums
 * and reports the choice through a callback. FolderStack is the breadcrumb path: it starts with a
 * root entry whose id is empty, and its last entry is the folder being shown. ReloadData fetches
 * that folder's subfolders and albums and lays them out in rows of three, each grid led by an add
 * button. It caches the rows on the folder's NavigationFolder so that a later visit can show them
 * at once. The Set/Enable methods configure the screen before it is shown. The tap handlers and
 * OnOk share the selection lists and the IsBusy guard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Models.Rest;
using Lorvevo.Services;
using Lorvevo.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;
using System.Text;
using Lorvevo.Desktop.Resources;
using Microsoft.Maui.Controls;

namespace Lorvevo.Windows.ViewModels
{
	public class AlbumSelectionViewModel : BaseViewModel
	{
		public Command CancelCommand { get; private set; }

		public Command OkCommand { get; private set; }

		public Command<object> TappedFolderCommand { get; private set; }

		public Command<FolderColumn> DoubleTappedFolderCommand { get; private set; }

		public ActionCommand<FolderTappedEventArgs> TappedFolderStackCommand { get; private set; }

		public Command CreateAlbumCommand { get; private set; }

		public Command CreateFolderCommand { get; private set; }

		public Command ClosePopupCommand { get; private set; }

		public event EventHandler Closing;

		/// <summary>
		/// Makes Cancel close the settings window instead of navigating back, and keeps OK from
		/// navigating at all.
		/// </summary>
		public void SetDontGoBack() => _dontGoBack = true;

		/// <summary>
		/// OK then only invokes the callback and leaves the screen open.
		/// </summary>
		public void SetDontCloseOnOk() => _dontCloseOnOk = true;

		/// <summary>
		/// True when an album or folder is chosen, and always true in folders-only mode, where the
		/// current folder itself is the answer.
		/// </summary>
		public bool HasSelection
		{
			get => _hasSelection;
			set => SetProperty(ref _hasSelection, value);
		}

		public bool ShowTitleBar
		{
			get => _showTitleBar;
			set => SetProperty(ref _showTitleBar, value);
		}

		public string Title
		{
			get => _title;
			set => SetProperty(ref _title, value);
		}

		public bool ShowingCreateAlbum
		{
			get => _showingCreateAlbum;
			set => SetProperty(ref _showingCreateAlbum, value);
		}

		public bool ShowingCreateFolder
		{
			get => _showingCreateFolder;
			set => SetProperty(ref _showingCreateFolder, value);
		}

		public bool CanCreate
		{
			get => _canCreate;
			set => SetProperty(ref _canCreate, value);
		}

		public bool HighlightError
		{
			get => _highlightError;
			set => SetProperty(ref _highlightError, value);
		}

		public bool IsRefreshing
		{
			get => _isRefreshing;
			set => SetProperty(ref _isRefreshing, value);
		}

		/// <summary>
		/// Both name setters drive the shared CanCreate, so it follows whichever name was edited
		/// last; an empty or null name disables creation.
		/// </summary>
		public string NewAlbumName
		{
			get => _newAlbumName;
			set
			{
				SetProperty(ref _newAlbumName, value);
				CanCreate = !string.IsNullOrEmpty(value);
			}
		}

		public string NewFolderName
		{
			get => _newFolderName;
			set
			{
				SetProperty(ref _newFolderName, value);
				CanCreate = !string.IsNullOrEmpty(value);
			}
		}

		/// <summary>
		/// Callers copy the list, change the copy and reassign it, so the setter always receives a
		/// new list.
		/// </summary>
		public List<NavigationFolder> FolderStack
		{
			get => _folderStack;
			set => SetProperty(ref _folderStack, value);
		}

		public List<AlbumRow> AlbumsRows
		{
			get => _albumsRows;
			set => SetProperty(ref _albumsRows, value);
		}

		public List<FolderRow> FoldersRows
		{
			get => _foldersRows;
			set => SetProperty(ref _foldersRows, value);
		}

		/// <summary>
		/// Receives the separator-joined path of FolderStack, the selected albums and the selected
		/// folders.
		/// </summary>
		private Action<string, List<AlbumColumn>, List<FolderColumn>> _selectedCallback;
		/// <summary>
		/// Hold the column objects whose IsSelected is currently true; ReloadData deselects and
		/// clears them on every load.
		/// </summary>
		private List<AlbumColumn> _selectedAlbums = new List<AlbumColumn>();
		private List<FolderColumn> _selectedFolders = new List<FolderColumn>();

		private bool _hasSelection;
		/// <summary>
		/// Folders-only mode skips the album request entirely and keeps HasSelection true.
		/// </summary>
		private bool _onlyFolders;
		private bool _multiSelection;
		private bool _canSelectFolders;
		private bool _dontGoBack;
		private bool _dontCloseOnOk;
		private bool _showTitleBar;
		private string _title;
		private bool _showingCreateAlbum;
		private bool _showingCreateFolder;
		private bool _canCreate;
		private bool _highlightError;
		private bool _isRefreshing;
		private string _newAlbumName;
		private string _newFolderName;
		private List<NavigationFolder> _folderStack;
		private List<AlbumRow> _albumsRows;
		private List<FolderRow> _foldersRows;

		/// <summary>
		/// The root entry gets the stored space name as its label and an empty id. That empty id is
		/// how OnOk and the create methods recognise the root. The messenger registration is
		/// removed again in OnCancel and in OnOk.
		/// </summary>
		public AlbumSelectionViewModel()
		{
			CancelCommand = new Command(OnCancel);
			OkCommand = new Command(OnOk);
			TappedFolderCommand = new Command<object>(OnAlbumTapped);
			// The async handlers are started with SafeFireAndForget because Command takes a
			// synchronous delegate.
			DoubleTappedFolderCommand = new Command<FolderColumn>(f => OnFolderDoubleTapped(f).SafeFireAndForget());
			TappedFolderStackCommand = new ActionCommand<FolderTappedEventArgs>(OnFolderTapped);
			CreateAlbumCommand = new Command(() => OnCreateAlbum().SafeFireAndForget());
			CreateFolderCommand = new Command(() => OnCreateFolder().SafeFireAndForget());
			ClosePopupCommand = new Command(OnClosePopup);
			var spaceName = App.AppSettings.Get<string>("space_name", "");
			FolderStack = new List<NavigationFolder> { new NavigationFolder(spaceName, "") };
			WeakReferenceMessenger.Default.Register<SettingsWindowDeactivatedMessage>(this, (r, m) => OnClosePopup());
		}

		/// <summary>
		/// Rebuilds FolderStack from a saved path by matching one label per level, with one
		/// GetFolders call per level. For example,
		/// "&lt;-|#|-&gt;Trips&lt;-|#|-&gt;2020&lt;-|#|-&gt;" splits into "", "Trips", "2020" and
		/// "". The empty parts are skipped, "Trips" is found among the root's folders and pushed,
		/// its children are fetched, and then "2020" is pushed. The result is root/Trips/2020.
		/// </summary>
		public async Task SetStartingFolder(string startingFolder = null)
		{
			var folderStack = new List<NavigationFolder>(FolderStack);

			if (startingFolder == null)
			{
				// A null argument falls back to the saved default destination; if there are no
				// prefs, no path is walked.
				var prefs = await App.GetCurrentUserPrefs();
				startingFolder = prefs?.DefaultDestination;
			}

			if (startingFolder != null)
			{
				var pathFolders = startingFolder.Split(new[] { "<-|#|->" }, StringSplitOptions.None);

				var ct = GetCancellationToken();
				var response = await App.RestClient.GetFolders("", FoldersSorting.Label, SortDirection.Asc, ct);

				// Cancellation returns without changing FolderStack and without reloading.
				if (ct.IsCancellationRequested)
				{
					return;
				}

				List<FolderDetail> subFolders = null;

				if (response.StatusCode == HttpStatusCode.OK)
				{
					if (response.Result?.List != null)
					{
						subFolders = response.Result.List;
					}
				}

				if (subFolders != null && pathFolders != null && pathFolders.Length > 0)
				{
					foreach (var folder in pathFolders)
					{
						if (string.IsNullOrEmpty(folder))
						{
							continue;
						}

						// Labels must match exactly and are case-sensitive; with duplicate labels
						// the first in the listing wins.
						var subFolder = subFolders.FirstOrDefault(x => x.Label.Equals(folder));

						if (subFolder != null)
						{
							folderStack.Add(new NavigationFolder(subFolder.Label, subFolder.FolderId));
						}
						else
						{
							// An unknown segment discards the whole path built so far and stops
							// the walk.
							folderStack = new List<NavigationFolder>(FolderStack);
							break;
						}

						// subFolder is not null here, because the not-found branch breaks out of
						// the loop.
						ct = GetCancellationToken();
						response = await App.RestClient.GetFolders(subFolder.FolderId, FoldersSorting.Label, SortDirection.Asc, ct);

						if (ct.IsCancellationRequested)
						{
							return;
						}

						if (response.StatusCode == HttpStatusCode.OK)
						{
							if (response.Result?.List != null)
							{
								subFolders = response.Result.List;
								continue;
							}
						}

						folderStack = new List<NavigationFolder>(FolderStack);
						break;
					}
				}

				FolderStack = folderStack;
			}

			// Loads with the cache bypassed, so the grid is cleared and filled from a fresh
			// listing.
			await ReloadData(false);
		}

		public void SetOnlyFolders()
		{
			_onlyFolders = true;
			HasSelection = true;
		}

		public void EnableMultiSelection()
		{
			_multiSelection = true;
		}

		public void EnableFolderSelection()
		{
			_canSelectFolders = true;
		}

		public void SetSelectedCallback(Action<string, List<AlbumColumn>, List<FolderColumn>> callback)
		{
			_selectedCallback = callback;
		}

		public void SetShowTitleBar(string title)
		{
			ShowTitleBar = true;
			Title = title;
		}

		/// <summary>
		/// A breadcrumb tap keeps the stack up to and including the tapped entry. For example,
		/// tapping A in [root, A, B] gives index 1, and GetRange(0, 2) leaves [root, A]. The reload
		/// is not awaited, so IsBusy is released before it finishes.
		/// </summary>
		private void OnFolderTapped(FolderTappedEventArgs args)
		{
			if (IsBusy)
			{
				return;
			}

			IsBusy = true;

			try
			{
				var folderViewModel = args.Folder;
				var index = FolderStack.IndexOf(folderViewModel);

				FolderStack = FolderStack.GetRange(0, index + 1);
				ReloadData().SafeFireAndForget();
			}
			catch (Exception e)
			{
				App.Analytics.LogException($"{nameof(AlbumSelectionViewModel)}.{nameof(OnFolderTapped)}", e);
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Returns the deepest entry of the breadcrumb, which is the folder whose contents are
		/// shown.
		/// </summary>
		protected NavigationFolder GetCurrentFolder()
		{
			if (FolderStack == null)
			{
				return null;
			}

			return FolderStack.Last();
		}

		/// <summary>
		/// With useCache, the cached rows are shown at once and are replaced only if the fresh
		/// listing differs. Without it, the grid is emptied and IsRefreshing is shown until the new
		/// rows arrive.
		/// </summary>
		protected async Task ReloadData(bool useCache = true)
		{
			try
			{
				var folder = GetCurrentFolder();

				if (useCache)
				{
					if (folder?.AlbumRows != null)
					{
						FoldersRows = folder.FolderRows;
						AlbumsRows = folder.AlbumRows;
					}
					else
					{
						AlbumsRows = null;
						FoldersRows = null;
						IsRefreshing = true;
					}
				}
				else
				{
					AlbumsRows = null;
					FoldersRows = null;
					IsRefreshing = true;
				}

				// Cached column objects can be shown again, so they must be deselected before the
				// lists are cleared, or they would stay highlighted.
				if (_selectedAlbums.Count > 0)
				{
					foreach (var selected in _selectedAlbums)
					{
						selected.IsSelected = false;
					}
				}

				if (_selectedFolders.Count > 0)
				{
					foreach (var selected in _selectedFolders)
					{
						selected.IsSelected = false;
					}
				}

				_selectedAlbums?.Clear();
				_selectedFolders?.Clear();
				HasSelection = _onlyFolders;

				var folderId = folder?.Id;
				var albumRows = new List<AlbumRow>();
				var folderRows = new List<FolderRow>();

				var ct = GetCancellationToken();
				var response = await App.RestClient.GetFolders(folderId, FoldersSorting.Label, SortDirection.Asc, ct);

				if (ct.IsCancellationRequested)
				{
					return;
				}

				var folderRow = new FolderRow();

				// The add-folder button takes the first cell. With 5 subfolders the rows are [add,
				// f1, f2] and [f3, f4, f5]; with 4 subfolders they are [add, f1, f2] and [f3, f4].
				folderRow.Columns.Add(new FolderColumn(
					DesktopStrings.new_folder, "", null, "", "", DateTime.MinValue, "", false, true, false));

				if (response.StatusCode == HttpStatusCode.OK)
				{
					if (response.Result?.List != null)
					{
						var subFolders = response.Result.List;

						for (int i = 0; i < subFolders.Count; i++)
						{
							var subFolder = subFolders[i];
							var column = new FolderColumn(
								subFolder.Label, subFolder.FolderId, null, "", "", DateTime.MinValue, "", false, false, false);

							folderRow.Columns.Add(column);

							if (folderRow.Columns.Count == 3)
							{
								folderRows.Add(folderRow);
								folderRow = new FolderRow();
							}
						}
					}
				}

				// Flushes the partly filled last row, so even an empty or failed listing yields
				// one row holding the add button.
				if (folderRow.Columns.Count > 0)
				{
					folderRows.Add(folderRow);
				}

				if (!_onlyFolders)
				{
					var albumResponse = await App.RestClient.GetLastAlbums(-1, folderId ?? string.Empty, null, FoldersSorting.Label, SortDirection.Asc, ct);

					if (ct.IsCancellationRequested)
					{
						return;
					}

					var newRow = new AlbumRow();

					newRow.Columns.Add(new AlbumColumn(
						DesktopStrings.new_album, "3", null, "", "", DateTime.MinValue, "", "", false, true, false));

					if (albumResponse.StatusCode == HttpStatusCode.OK)
					{
						if (albumResponse.Result?.List != null)
						{
							var albumList = albumResponse.Result.List;

							for (int i = 0; i < albumList.Count; i++)
							{
								var album = albumList[i];
								var column = new AlbumColumn(
									album.Label, album.Albumid, album.AccessRules, album.SortingKey, album.SortingType, album.PublicationDate.ToDateTimeFromUnix(), album.Covers?.Medium, album.SoundId, false, false, album.Shared);

								newRow.Columns.Add(column);

								if (newRow.Columns.Count == 3)
								{
									albumRows.Add(newRow);
									newRow = new AlbumRow();
								}
							}
						}
					}

					if (newRow.Columns.Count > 0)
					{
						albumRows.Add(newRow);
					}
				}

				// An album grid with the same row count and the same Id, cover and label in every
				// cell is unchanged; with an unchanged folder grid it ends the reload below, leaving
				// the cached rows on screen.
				bool albumsUnchanged = false;
				if (useCache)
				{
					if (folder?.AlbumRows != null && folder.AlbumRows.Count == albumRows.Count)
					{
						bool isDifferent = false;

						for (int i = 0; i < albumRows.Count; i++)
						{
							var albumRow = folder.AlbumRows[i];
							var newRow = albumRows[i];

							isDifferent |= !AreAlbumColumnsEqual(albumRow.First, newRow.First)
										|| !AreAlbumColumnsEqual(albumRow.Second, newRow.Second)
										|| !AreAlbumColumnsEqual(albumRow.Third, newRow.Third);

							if (isDifferent)
							{
								break;
							}
						}

						albumsUnchanged = !isDifferent;
					}
				}

				// The same comparison for the folder grid, which also compares the Fourth column.
				if (albumsUnchanged)
				{
					if (folder?.FolderRows != null && folder.FolderRows.Count == folderRows.Count)
					{
						bool isDifferent = false;

						for (int i = 0; i < folderRows.Count; i++)
						{
							var cachedFolderRow = folder.FolderRows[i];
							var newRow = folderRows[i];

							isDifferent |= !AreFolderColumnsEqual(cachedFolderRow.First, newRow.First)
										|| !AreFolderColumnsEqual(cachedFolderRow.Second, newRow.Second)
										|| !AreFolderColumnsEqual(cachedFolderRow.Third, newRow.Third)
										|| !AreFolderColumnsEqual(cachedFolderRow.Fourth, newRow.Fourth);

							if (isDifferent)
							{
								break;
							}
						}

						if (!isDifferent)
						{
							return;
						}
					}
				}

				// Storing the rows on the NavigationFolder is what lets the next cached visit to
				// this folder show them immediately.
				folder.FolderRows = folderRows;
				folder.AlbumRows = albumRows;
				FoldersRows = folder.FolderRows;
				AlbumsRows = folder.AlbumRows;
			}
			catch (Exception e)
			{
				App.Analytics.LogException($"{nameof(AlbumSelectionViewModel)}.{nameof(ReloadData)}", e);
			}
			finally
			{
				// Runs on every exit, including the cancellation and unchanged-cache returns, so
				// the refresh indicator never stays on.
				IsRefreshing = false;
			}
		}

		/// <summary>
		/// Creates the album inside the current folder. Only 201 Created with a body counts as
		/// success; anything else, including an exception, sets HighlightError and leaves the popup
		/// open.
		/// </summary>
		async Task OnCreateAlbum()
		{
			if (IsBusy)
			{
				return;
			}

			IsBusy = true;

			try
			{
				var ct = GetCancellationToken();
				var folderId = GetCurrentFolder().Id;

				// The root's empty id is sent as null.
				folderId = string.IsNullOrEmpty(folderId) ? null : folderId;

				var response = await App.RestClient.CreateAlbum(NewAlbumName, folderId, ct);

				if (ct.IsCancellationRequested)
				{
					return;
				}

				if (response.StatusCode != HttpStatusCode.Created || response.Result == null)
				{
					HighlightError = true;
					return;
				}

				App.Analytics?.LogEvent("CreatedAlbum");
				ShowingCreateAlbum = false;
				HighlightError = false;

				await ReloadData(false);
			}
			catch (Exception)
			{
				HighlightError = true;
			}
			finally
			{
				IsBusy = false;
			}
		}

		private void OnClosePopup()
		{
			ShowingCreateAlbum = false;
			ShowingCreateFolder = false;
		}

		/// <summary>
		/// Creates a folder in the current folder and then moves into it by pushing a new stack
		/// entry. Failures are handled as in OnCreateAlbum.
		/// </summary>
		async Task OnCreateFolder()
		{
			if (IsBusy)
			{
				return;
			}

			IsBusy = true;

			try
			{
				var ct = GetCancellationToken();
				var folderId = GetCurrentFolder().Id;

				folderId = string.IsNullOrEmpty(folderId) ? null : folderId;

				var response = await App.RestClient.CreateFolder(NewFolderName, folderId, ct);

				if (ct.IsCancellationRequested)
				{
					return;
				}

				if (response.StatusCode != HttpStatusCode.Created || response.Result == null)
				{
					HighlightError = true;
					return;
				}

				App.Analytics?.LogEvent("CreatedFolder");
				ShowingCreateFolder = false;
				HighlightError = false;
				var folderStack = new List<NavigationFolder>(FolderStack);
				var result = response.Result;

				folderStack.Add(new NavigationFolder(result.Label, result.FolderId));

				FolderStack = folderStack;

				// The new entry has no cached rows yet, so this call clears the grid and fetches
				// its contents.
				await ReloadData();
				await ReloadData(false); // to update the current data
			}
			catch (Exception)
			{
				HighlightError = true;
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Two absent columns, or two columns with null ids, count as equal, and a column against a
		/// missing one counts as different. Otherwise Id, cover and label must match, with null
		/// treated as "". Any exception is logged and yields false, which the caller treats as a
		/// change.
		/// </summary>
		private bool AreAlbumColumnsEqual(AlbumColumn a, AlbumColumn b)
		{
			var result = false;

			try
			{
				if (a?.Id == null && b?.Id == null)
				{
					return true;
				}

				if ((a == null && b != null) || (a != null && b == null))
				{
					return false;
				}

				result = a.Id.Equals(b.Id)
					&& (a.CoverUri ?? "").Equals(b.CoverUri ?? "")
					&& (a.Label ?? "").Equals(b.Label ?? "");
			}
			catch (Exception e)
			{
				App.Analytics.LogException($"{nameof(AlbumSelectionViewModel)}.{nameof(AreAlbumColumnsEqual)}", e);
			}

			return result;
		}

		/// <summary>
		/// Applies the same rules as AreAlbumColumnsEqual to folder cells.
		/// </summary>
		private bool AreFolderColumnsEqual(FolderColumn a, FolderColumn b)
		{
			var result = false;

			try
			{
				if (a?.Id == null && b?.Id == null)
				{
					return true;
				}

				if ((a == null && b != null) || (a != null && b == null))
				{
					return false;
				}

				result = a.Id.Equals(b.Id)
					&& (a.CoverUri ?? "").Equals(b.CoverUri ?? "")
					&& (a.Label ?? "").Equals(b.Label ?? "");
			}
			catch (Exception e)
			{
				App.Analytics.LogException($"{nameof(AlbumSelectionViewModel)}.{nameof(AreFolderColumnsEqual)}", e);
			}

			return result;
		}

		/// <summary>
		/// A double tap opens the folder using cached rows if it has any; the add button is ignored
		/// here because a single tap already handles it.
		/// </summary>
		async Task OnFolderDoubleTapped(FolderColumn folder)
		{
			if (IsBusy)
			{
				return;
			}

			IsBusy = true;

			try
			{
				if (!folder.IsAddButton)
				{
					var folderStack = new List<NavigationFolder>(FolderStack);

					folderStack.Add(new NavigationFolder(folder.Label, folder.Id));

					FolderStack = folderStack;

					await ReloadData();
				}
			}
			catch (Exception e)
			{
				App.Analytics.LogException($"{nameof(AlbumSelectionViewModel)}.{nameof(OnFolderDoubleTapped)}", e);
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Handles single taps on both grids. An add button opens its create popup and resets both
		/// names, which also sets CanCreate to false. Other cells toggle selection. In single mode
		/// the previous pick is deselected first: with A selected, tapping B leaves [B], and
		/// tapping B again leaves nothing selected.
		/// </summary>
		void OnAlbumTapped(object parameter)
		{
			if (IsBusy)
			{
				return;
			}

			IsBusy = true;

			try
			{
				if (parameter is FolderColumn folder)
				{
					if (folder.IsAddButton)
					{
						ShowingCreateFolder = true;
						HighlightError = false;
						NewAlbumName = string.Empty;
						NewFolderName = string.Empty;
					}
					else if (_canSelectFolders)
					{
						if (!_multiSelection)
						{
							if (_selectedFolders.Count == 1 && _selectedFolders[0] != folder)
							{
								_selectedFolders[0].IsSelected = false;
							}

							_selectedFolders.Clear();
						}

						folder.IsSelected = !folder.IsSelected;

						if (folder.IsSelected)
						{
							_selectedFolders.Add(folder);
						}
						else if (_multiSelection)
						{
							_selectedFolders.Remove(folder);
						}

						// Computed from both lists, so an album pick keeps HasSelection true after
						// a folder is deselected.
						HasSelection = _onlyFolders || _selectedAlbums.Count > 0 || _selectedFolders.Count > 0;
					}
				}
				else if (parameter is AlbumColumn album)
				{
					if (album.IsAddButton)
					{
						ShowingCreateAlbum = true;
						HighlightError = false;
						NewAlbumName = string.Empty;
						NewFolderName = string.Empty;
					}
					else
					{
						if (!_multiSelection)
						{
							if (_selectedAlbums.Count == 1 && _selectedAlbums[0] != album)
							{
								_selectedAlbums[0].IsSelected = false;
							}

							_selectedAlbums.Clear();
						}

						album.IsSelected = !album.IsSelected;

						if (album.IsSelected)
						{
							_selectedAlbums.Add(album);
						}
						else if (_multiSelection)
						{
							_selectedAlbums.Remove(album);
						}

						HasSelection = _onlyFolders || _selectedAlbums.Count > 0 || _selectedFolders.Count > 0;
					}
				}
			}
			catch (Exception e)
			{
				App.Analytics.LogException($"{nameof(AlbumSelectionViewModel)}.{nameof(OnAlbumTapped)}", e);
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Ignored while an operation is running. Navigates back when a back step exists and
		/// SetDontGoBack was not called; otherwise it closes and clears the settings window.
		/// </summary>
		private void OnCancel()
		{
			if (IsBusy)
			{
				return;
			}

			WeakReferenceMessenger.Default.Unregister<SettingsWindowDeactivatedMessage>(this);

			Closing?.Invoke(this, null);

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

		/// <summary>
		/// Builds the path that SetStartingFolder can parse back. The root adds only the separator
		/// because its id is empty, so [root, Trips] gives "&lt;-|#|-&gt;Trips&lt;-|#|-&gt;".
		/// </summary>
		private void OnOk()
		{
			if (IsBusy)
			{
				return;
			}

			try
			{
				var sb = new StringBuilder();

				for (int i = 0; i < FolderStack.Count; i++)
				{
					var folder = FolderStack[i];

					if (!string.IsNullOrEmpty(folder.Id))
					{
						sb.Append(folder.Label);
					}

					sb.Append(@"<-|#|->");
				}

				// Navigates back only when neither SetDontCloseOnOk nor SetDontGoBack was called;
				// unlike Cancel, it never closes the window.
				if (!_dontCloseOnOk && !_dontGoBack && Navigation.CanGoBack)
				{
					WeakReferenceMessenger.Default.Unregister<SettingsWindowDeactivatedMessage>(this);
					Closing?.Invoke(this, null);
					Navigation.GoBack();
				}

				// Passes the live selection lists themselves, the same instances that ReloadData
				// later deselects and clears.
				_selectedCallback?.Invoke(sb.ToString(), _selectedAlbums, _selectedFolders);
			}
			catch (Exception e)
			{
				App.Analytics.LogException($"{nameof(AlbumSelectionViewModel)}.{nameof(OnOk)}", e);
			}
		}
	}
}
