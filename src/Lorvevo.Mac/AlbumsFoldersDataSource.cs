/*
 * Supplies an AppKit collection view with navigation content in two sections: section 0 holds
 * folder rows and section 1 holds album rows, each under a header. When limited to folders, only
 * section 0 is shown. Every item requested is built fresh, subscribed to and kept in a list, so
 * selection refresh and unhooking can reach all of them. Item clicks are re-raised through this
 * class's own four events.
 */
namespace Lorvevo.Mac;

public class AlbumsFoldersDataSource : NSCollectionViewDataSource
{
    // Events
    public event EventHandler<Models.AlbumColumn> AlbumClicked;
    public event EventHandler<Models.AlbumColumn> AlbumDoubleClicked;
    public event EventHandler<Models.FolderColumn> FolderClicked;
    public event EventHandler<Models.FolderColumn> FolderDoubleClicked;

    /// <summary>
    /// Every item handed out by GetItem, kept until UnHookEvents clears the list, so
    /// RefreshSelection reaches each one.
    /// </summary>
    private List<AlbumsFolderItem> createdItems = new List<AlbumsFolderItem>();


    // Members
    Lorvevo.Models.NavigationFolder? _navigationFolder;
    /// <summary>
    /// When true, the view gets one section, so album rows are never requested.
    /// </summary>
    bool _onlyFolders;
    readonly string _headerCellId;

    //---------------------------------------------

    public AlbumsFoldersDataSource(bool onlyFolders, string headerCellId)
    {
        _onlyFolders = onlyFolders;
        _headerCellId = headerCellId;
    }

    /// <summary>
    /// Detaches the item's own button handlers and this class's handlers from each item, then
    /// forgets the items.
    /// </summary>
    public void UnHookEvents()
    {
        foreach (var item in createdItems)
        {
            item.UnHookEvents();

            item.AlbumClicked -= Item_AlbumClicked;
            item.AlbumDoubleClicked -= Item_AlbumDoubleClicked;
            item.FolderClicked -= Item_FolderClicked;
            item.FolderDoubleClicked -= Item_FolderDoubleClicked;
        }

        createdItems.Clear();
    }

    public void RefreshSelection()
    {
        foreach (var item in createdItems)
        {
            item.RefreshSelection();
        }
    }

    /// <summary>
    /// Only switches on; the section count changes when the view next calls GetNumberOfSections.
    /// </summary>
    public void SetOnlyFolders()
    {
        _onlyFolders = true;
    }

    /// <summary>
    /// Stores the reference only; counts and rows are read from it when the collection view
    /// queries.
    /// </summary>
    public void SetData(Lorvevo.Models.NavigationFolder navigationFolder)
    {
        _navigationFolder = navigationFolder;
    }





    public override NSView GetView(NSCollectionView collectionView, NSString kind, NSIndexPath indexPath)
    {
        // The cast requires the view registered under _headerCellId to be an
        // AlbumFoldersHeaderView. Sections other than 0 and 1 get a header with no text set.
        var headerView = (AlbumFoldersHeaderView)collectionView.MakeSupplementaryView(kind, _headerCellId, indexPath);

        if (indexPath.Section == 0)
        {
            headerView.SetText(Desktop.Resources.DesktopStrings.album_selection_folders);
        }
        else if (indexPath.Section == 1)
        {
            headerView.SetText(Desktop.Resources.DesktopStrings.album_selection_albums);
        }

        return headerView;
    }

    public override NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath)
    {

        // A new item is created on every call rather than reused, which is why each one is tracked
        // for unhooking.
        var item = new AlbumsFolderItem();

        item.AlbumClicked += Item_AlbumClicked;
        item.AlbumDoubleClicked += Item_AlbumDoubleClicked;
        item.FolderClicked += Item_FolderClicked;
        item.FolderDoubleClicked += Item_FolderDoubleClicked;

        // Section 0 reads FolderRows and any other section reads AlbumRows; for example, index
        // path (1, 3) gives AlbumRows[3]. The row must be set before returning, because the item
        // builds its buttons from it when its view loads.
        if (indexPath.Section == 0)
        {
            item.SetFolderRow(_navigationFolder.FolderRows[(int)indexPath.Item]);
        }
        else
        {
            item.SetAlbumRow(_navigationFolder.AlbumRows[(int)indexPath.Item]);
        }


        createdItems.Add(item);

        return item;

    }





    private void Item_AlbumClicked(object sender, Models.AlbumColumn ac)
    {
        AlbumClicked?.Invoke(sender, ac);
    }

    private void Item_AlbumDoubleClicked(object sender, Models.AlbumColumn ac)
    {
        AlbumDoubleClicked?.Invoke(sender, ac);
    }

    private void Item_FolderClicked(object sender, Models.FolderColumn fc)
    {
        FolderClicked?.Invoke(sender, fc);
    }

    private void Item_FolderDoubleClicked(object sender, Models.FolderColumn fc)
    {
        FolderDoubleClicked?.Invoke(sender, fc);

    }





    public override nint GetNumberofItems(NSCollectionView collectionView, nint section)
    {
        // With no navigation folder yet, every section reports zero items.
        if (section == 0)
        {
            return _navigationFolder?.FolderRows.Count() ?? 0;
        }

        return _navigationFolder?.AlbumRows.Count() ?? 0;
    }

    public override nint GetNumberOfSections(NSCollectionView collectionView)
    {
        return _onlyFolders ? 1 : 2;
    }
}
