/*
 * Supplies the rows of a single-section collection view from a list of sync folders, building a
 * new SyncFolderRow for each requested index. Each row's checkbox, open, edit and remove events
 * are raised again through this source's own events, so a controller subscribes once here rather
 * than on every row. Created rows are kept so their status icons can be refreshed together and
 * their handlers detached later.
 */
using System;
using System.Collections.Generic;

using AppKit;
using Foundation;

using Lorvevo.Mac.CustomViews;
using Lorvevo.Database;
using Lorvevo.Models.Database;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac
{
    public class FoldersDataSource : NSCollectionViewDataSource
    {
        private List<SyncFolder> _syncFolders;

        /// <summary>
        /// Every row handed out by GetItem, in creation order. It only grows until UnHookEvents
        /// clears it.
        /// </summary>
        List<SyncFolderRow> createdItems = new List<SyncFolderRow>();

        public event EventHandler<SyncFolder> CheckedChanged;
        public event EventHandler<SyncFolder> RemoveFolder;
        public event EventHandler<SyncFolder> OpenFolder;
        public event EventHandler<SyncFolder> EditFolder;

        /// <summary>
        /// Detaches each row's own control handlers and this source's handlers on that row, then
        /// forgets the rows. After this, UpdateFolderStatus has nothing to refresh.
        /// </summary>
        public void UnHookEvents()
        {
            foreach (var item in createdItems)
            {
                item.UnHookEvents();

                item.RemoveFolder -= Row_RemoveFolder;
                item.CheckedChanged -= Row_CheckedChanged;
                item.EditFolder -= Row_EditFolder;
                item.OpenFolder -= Row_OpenFolder;
            }

            createdItems.Clear();
        }
        public FoldersDataSource(List<SyncFolder> syncFolders)
        {
            _syncFolders = syncFolders;
        }
        public void UpdateFolderStatus()
        {
            if (createdItems != null && createdItems.Count > 0)
            {
                foreach (var createdItem in createdItems)
                {
                   // Each refresh starts without being awaited here, so all rows query their sync
                   // databases concurrently.
                   createdItem.UpdateStatus().SafeFireAndForget();
                }
            }
        }
        public override nint GetNumberofItems(NSCollectionView collectionView, nint section)
        {
            if (_syncFolders != null)
            {
                return _syncFolders.Count;
            }
            return 0;
        }

        public override nint GetNumberOfSections(NSCollectionView collectionView)
        {
            return 1;
        }

        public override NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath)
        {
            // A fresh row is built on every request, sized to the collection view's current width.
            // An index beyond the list throws.
            var row = new SyncFolderRow(_syncFolders[(int)indexPath.Item], collectionView.Bounds.Width);

            row.RemoveFolder += Row_RemoveFolder;
            row.CheckedChanged += Row_CheckedChanged;
            row.EditFolder += Row_EditFolder;
            row.OpenFolder += Row_OpenFolder;

            createdItems.Add(row);

            return row;
        }

        private void Row_OpenFolder(object sender, SyncFolder sf)
        {
            OpenFolder?.Invoke(this, sf);
        }

        private void Row_EditFolder(object sender, SyncFolder sf)
        {
            EditFolder?.Invoke(this, sf);
        }

        private void Row_CheckedChanged(object sender, SyncFolder sf)
        {
            CheckedChanged?.Invoke(this, sf);
        }

        private void Row_RemoveFolder(object sender, SyncFolder sf)
        {
            // Unlike the other three forwarders, this one passes on the originating row as sender,
            // not this source.
            RemoveFolder?.Invoke(sender,sf);
        }
    }
}
