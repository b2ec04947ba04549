/*
 * Feeds a collection view with up to two sections, files waiting to upload and then failed files,
 * each headed by a TransfersHeaderView. Section 0 holds the waiting list only while that list is
 * non-empty; otherwise the error list takes index 0. GetItem builds a new TransferRow on each
 * call, subscribes to it and keeps it in createdItems so UnHookEvents can later detach it. The
 * collapse state is stored in app settings under SHOW_WAITING_FILES and SHOW_ERROR_FILES. Headers
 * and row counts both read those settings, so a collapsed section keeps its header but reports no
 * rows. GetItem and GetFtt assume SetData has already run, because they dereference the lists with
 * the null-forgiving operator.
 */
using AppKit;
using Foundation;

using Lorvevo.Desktop.Resources;
using Lorvevo.Models.Database;

using static Lorvevo.Mac.TransferRow;

namespace Lorvevo.Mac
{
    public class TransfersDataSource(string headerCellId, UserPreferences? userPrefs) : NSCollectionViewDataSource
    {
        private string _headerCellId = headerCellId;
        private UserPreferences? _userPrefs = userPrefs;
        /// <summary>
        /// Rows from an earlier pass whose thumbnails are reused by Id; GetItem casts every element
        /// to TransferRow, so any other item type throws InvalidCastException.
        /// </summary>
        private NSCollectionViewItem[]? _itemsCache;

        public List<FileToTransfer>? WaitingList { get; private set; }
        public List<FileToTransfer>? ErrorList { get; private set; }

        public event EventHandler? CollapsedExpandedHeader;
        public event EventHandler<FileToTransfer>? ReloadedFile;
        public event EventHandler<FileToTransfer>? ClosedFile;
        public event EventHandler<FileToTransfer>? ErrorInfoTapped;

        public event EventHandler? ReloadedErrorSection;
        public event EventHandler<int>? ClosedSection;

        /// <summary>
        /// Every row handed out stays referenced here until UnHookEvents clears the list, so it
        /// grows with each GetItem call.
        /// </summary>
        private readonly List<TransferRow> createdItems = [];

        public void UnHookEvents()
        {
            foreach (TransferRow item in createdItems)
            {
                item.UnHookEvents();
                item.Reloaded -= View_Reloaded;
                item.Closed -= View_Closed;
                item.ErrorInfoTapped -= View_ErrorInfoTapped;
            }
            createdItems.Clear();
        }

        public void CacheItems(NSCollectionViewItem[]? itemsToCache)
        {
            _itemsCache = itemsToCache;
        }

        public void SetData(List<FileToTransfer> waitingList, List<FileToTransfer> errorList)
        {
            WaitingList = waitingList;
            ErrorList = errorList;
        }

        /// <summary>
        /// Counts only non-empty lists; with no waiting files and 3 failed ones this returns 1, and
        /// that single section is index 0 showing errors.
        /// </summary>
        public override nint GetNumberOfSections(NSCollectionView collectionView)
        {
            nint nbOfSections = 0;
            if (WaitingList?.Count > 0)
                nbOfSections += 1;
            if (ErrorList?.Count > 0)
                nbOfSections += 1;
            return nbOfSections;
        }

        /// <summary>
        /// Uses the same mapping as GetItem: with 2 waiting and 5 failed files, (1, 4) gives
        /// ErrorList[4]; with 0 waiting, (0, 4) also gives ErrorList[4].
        /// </summary>
        public FileToTransfer GetFtt(NSIndexPath indexPath)
        {
            if (indexPath.Section == 0 && WaitingList!.Count > 0)
            {
                return WaitingList[(int)indexPath.Item];
            }
            else
            {
                return ErrorList![(int)indexPath.Item];
            }
        }

        public override NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath)
        {
            FileToTransfer ftt;
            if (indexPath.Section == 0 && WaitingList!.Count > 0)
            {
                ftt = WaitingList[(int)indexPath.Item];
            }
            else
            {
                ftt = ErrorList![(int)indexPath.Item];
            }

            var transferRow = new TransferRow(ftt, collectionView.Frame.Width);
            transferRow.Reloaded += View_Reloaded;
            transferRow.Closed += View_Closed;
            transferRow.ErrorInfoTapped += View_ErrorInfoTapped;

            // Linear scan in which the first cached row with a matching Id supplies the thumbnail;
            // without a match the row keeps no cached image.
            if (_itemsCache != null && _itemsCache.Length != 0)
            {
                foreach (TransferRow cachedRow in _itemsCache)
                {
                    if (cachedRow.FileToTransfer.Id == ftt.Id)
                    {
                        transferRow.SetImageFromCache(cachedRow.Thumbnail);
                        break;
                    }
                }
            }

            createdItems.Add(transferRow);
            return transferRow;
        }

        /// <summary>
        /// Clears ExpandedError on every other failed file and leaves the tapped one as it is, so
        /// at most that one stays expanded; the comparison is by reference, so another object with
        /// the same Id is also cleared.
        /// </summary>
        private void View_ErrorInfoTapped(object? sender, FileToTransfer ftt)
        {
            foreach (FileToTransfer errorFile in ErrorList!)
            {
                if (errorFile != ftt)
                {
                    errorFile.ExpandedError = false;
                }
            }
            ErrorInfoTapped?.Invoke(sender, ftt);
        }

        private void View_Closed(object? sender, FileToTransfer ftt)
        {
            ClosedFile?.Invoke(sender, ftt);
        }

        private void View_Reloaded(object? sender, FileToTransfer ftt)
        {
            ReloadedFile?.Invoke(sender, ftt);
        }

        public override NSView GetView(NSCollectionView collectionView, NSString kind, NSIndexPath indexPath)
        {
            // Header views may be recycled, so every handler this class can attach is removed
            // first, and removing one that was never attached does nothing; otherwise a reused
            // header could fire both the waiting and the error handlers.
            var header = (TransfersHeaderView)collectionView.MakeSupplementaryView(kind, _headerCellId, indexPath);

            header.Collapsed -= WaitingHeader_CollapsedExpanded;
            header.Expanded -= WaitingHeader_CollapsedExpanded;
            header.Collapsed -= ErrorHeader_CollapsedExpanded;
            header.Expanded -= ErrorHeader_CollapsedExpanded;
            header.Closed -= WaitingHeader_Closed;
            header.Closed -= ErrorHeader_Closed;
            header.Reloaded -= ErrorHeader_Reloaded;

            if (indexPath.Section == 0 && WaitingList?.Count > 0)
            {
                header.SetBackgroundColor(LorvevoColors.OkColor);
                header.SetText($"{DesktopStrings.transfer_window_files_in_progress} [{WaitingList?.Count ?? 0}]");
                // The stored flag means "show", so the header is collapsed when it is false; a
                // missing key defaults to true, which means expanded.
                header.SetCollapsed(!AppDelegate.AppSettings.Get("SHOW_WAITING_FILES", true));
                header.ShowReload(show: false);

                header.Collapsed += WaitingHeader_CollapsedExpanded;
                header.Expanded += WaitingHeader_CollapsedExpanded;
                header.Closed += WaitingHeader_Closed;
            }
            else
            {
                header.SetBackgroundColor(LorvevoColors.ErrorColor);
                header.SetText($"{DesktopStrings.transfer_window_files_in_error} [{ErrorList?.Count ?? 0}]");
                header.SetCollapsed(!AppDelegate.AppSettings.Get("SHOW_ERROR_FILES", true));
                header.ShowReload(show: true);

                header.Collapsed += ErrorHeader_CollapsedExpanded;
                header.Expanded += ErrorHeader_CollapsedExpanded;
                header.Closed += ErrorHeader_Closed;
                header.Reloaded += ErrorHeader_Reloaded;
            }
            return header;
        }

        private void ErrorHeader_Reloaded(object? sender, EventArgs e)
        {
            // Passes the header as sender and a null argument.
            ReloadedErrorSection?.Invoke(sender, null!);
        }

        private void ErrorHeader_Closed(object? sender, EventArgs e)
        {
            // The error header always reports 3, whatever its collection-view index (0 or 1); the
            // waiting header reports 0.
            const int ERROR_SECTION_INDEX = 3;
            ClosedSection?.Invoke(sender, ERROR_SECTION_INDEX);
        }

        private void WaitingHeader_Closed(object? sender, EventArgs e)
        {
            const int WAITING_SECTION_INDEX = 0;
            ClosedSection?.Invoke(sender, WAITING_SECTION_INDEX);
        }

        private void WaitingHeader_CollapsedExpanded(object? sender, EventArgs e)
        {
            // Flips the stored flag rather than reading the header's state, so Collapsed and
            // Expanded both toggle it once; listeners receive this data source as sender, not the
            // header.
            bool show = AppDelegate.AppSettings.Get("SHOW_WAITING_FILES", true);
            AppDelegate.AppSettings.Set("SHOW_WAITING_FILES", !show);
            CollapsedExpandedHeader?.Invoke(this, null!);
        }

        private void ErrorHeader_CollapsedExpanded(object? sender, EventArgs e)
        {
            bool show = AppDelegate.AppSettings.Get("SHOW_ERROR_FILES", true);
            AppDelegate.AppSettings.Set("SHOW_ERROR_FILES", !show);
            CollapsedExpandedHeader?.Invoke(this, null!);
        }

        /// <summary>
        /// Follows the section mapping: section 0 is the waiting list when it is non-empty,
        /// otherwise the error list. A collapsed section returns 0, so with no waiting files, 4
        /// failed ones and SHOW_ERROR_FILES false, section 0 returns 0.
        /// </summary>
        public override nint GetNumberofItems(NSCollectionView collectionView, nint section)
        {
            if (section == 0)
            {
                if ((WaitingList?.Count ?? 0) == 0)
                {
                    if (AppDelegate.AppSettings.Get("SHOW_ERROR_FILES", true))
                        return ErrorList?.Count ?? 0;
                    else
                        return 0;
                }
                else
                {
                    if (AppDelegate.AppSettings.Get("SHOW_WAITING_FILES", true))
                        return WaitingList?.Count ?? 0;
                    else
                        return 0;
                }
            }
            else
            {
                if (AppDelegate.AppSettings.Get("SHOW_ERROR_FILES", true))
                    return ErrorList?.Count ?? 0;
                else
                    return 0;
            }
        }
    }
}
