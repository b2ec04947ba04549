/*
 * Builds one row cell of the collection view, holding up to three album or folder buttons side by
 * side, and turns their clicks into album or folder events. The row must be assigned before the
 * view loads, because LoadView reads it once to place the buttons; assigning it later does not
 * rebuild them. Album buttons show a placeholder icon at once and swap in the cover after it loads
 * in the background.
 */
using Lorvevo.Models;
using Lorvevo.Mac.CustomViews;

namespace Lorvevo.Mac;

public class AlbumsFolderItem : NSCollectionViewItem
{
    // Events
    public event EventHandler<AlbumColumn> AlbumClicked;
    public event EventHandler<AlbumColumn> AlbumDoubleClicked;
    public event EventHandler<FolderColumn> FolderClicked;
    public event EventHandler<FolderColumn> FolderDoubleClicked;

    // Members
    AlbumRow? _albumRow;
    /// <summary>
    /// At most one row field is non-null, because each setter clears the other.
    /// </summary>
    FolderRow? _folderRow;

    //---------------------------------------------
    public void UnHookEvents()
    {
        // Unsubscribe from events
        foreach (var item in View.Subviews)
        {
            if (item is AlbumFolderButton btn)
            {
                btn.Clicked -= Btn_Clicked;
                btn.DoubleClicked -= Btn_DoubleClicked;
            }
        }
    }

    public void SetAlbumRow(AlbumRow row)
    {
        _albumRow = row;
        _folderRow = null;
    }

    public void SetFolderRow(FolderRow row)
    {
        _albumRow = null;
        _folderRow = row;
    }

    public override void ViewDidLoad()
    {
        base.ViewDidLoad();
    }

    public override void LoadView()
    {
        // The 700-point row fits three 228-point buttons at x 0, 236 and 472, leaving 8 points
        // between them (0 + 228 + 8 = 236).
        View = new NSView(new CGRect(0, 0, 700, 50));


        if (_albumRow != null)
        {
            // Each call adds its button before its first await, so every button is a subview when
            // LoadView returns; only the cover load finishes later. First is always drawn, while
            // Second and Third are drawn only when present.
            Extensions.SafeFireAndForget(SetButtonFromAlbumColumn(_albumRow.First, 0));
            if (_albumRow.Second != null)
            {
                Extensions.SafeFireAndForget(SetButtonFromAlbumColumn(_albumRow.Second, 236));
            }

            if (_albumRow.Third != null)
            {
                Extensions.SafeFireAndForget(SetButtonFromAlbumColumn(_albumRow.Third, 472));
            }
        }
        else if (_folderRow != null)
        {
            Extensions.SafeFireAndForget(SetButtonFromFolderColumn(_folderRow.First, 0));
            if (_folderRow.Second != null)
            {
                Extensions.SafeFireAndForget(SetButtonFromFolderColumn(_folderRow.Second, 236));
            }

            if (_folderRow.Third != null)
            {
                Extensions.SafeFireAndForget(SetButtonFromFolderColumn(_folderRow.Third, 472));
            }
        }
    }

    public void RefreshSelection()
    {
        foreach (var item in View.Subviews)
        {
            if (item is AlbumFolderButton btn)
            {
                btn.RefreshSelection();
            }
        }

    }



    private async Task SetButtonFromAlbumColumn(AlbumColumn albumColumn, int xPos)
    {
        var albumBtn = new AlbumFolderButton(new CGRect(xPos, 0, 228, 50));
        albumBtn.Clicked += Btn_Clicked;
        albumBtn.DoubleClicked += Btn_DoubleClicked;

        albumBtn.SetAlbumColumn(albumColumn);
        this.View.AddSubview(albumBtn);

        // Add buttons get their own icon and never load a cover.
        if (albumColumn.IsAddButton)
        {
            albumBtn.SetImage(NSImage.ImageNamed("add_album"), 37, 34);
            return;
        }

        var img = NSImage.ImageNamed("album");


        albumBtn.SetImage(img, 38, 32);

        // Without a cover URI, the placeholder album icon stays.
        if (string.IsNullOrEmpty(albumColumn.CoverUri))
        {
            return;
        }

        img = null;
        // The image is built from the URL inside Task.Run so the load does not block the caller;
        // the closure assigns img, which is read after the await.
        await Task.Run(() =>
        {
            img = new NSImage(NSUrl.FromString(albumColumn.CoverUri));
        });

        // An exception thrown while setting the cover is ignored, so the placeholder remains.
        try
        {
            albumBtn?.SetImage(img, 39, 32);
        }
        catch (Exception)
        {
        }

    }


    private async Task SetButtonFromFolderColumn(FolderColumn folderColumn, int xPos)
    {
        var folderBtn = new AlbumFolderButton(new CGRect(xPos, 0, 228, 50));
        folderBtn.Clicked += Btn_Clicked;
        folderBtn.DoubleClicked += Btn_DoubleClicked;

        folderBtn.SetFolderColumn(folderColumn);
        this.View.AddSubview(folderBtn);

        if (folderColumn.IsAddButton)
        {
            folderBtn.SetImage(NSImage.ImageNamed("add_folder"), 38, 34);
            return;
        }

        var img = NSImage.ImageNamed("folder");

        folderBtn.SetImage(img, 37, 32);
    }






    private void Btn_Clicked(object sender, EventArgs e)
    {
        // A button counts as an album when it has an AlbumColumn; a button with neither column
        // raises FolderClicked with a null column.
        var button = (AlbumFolderButton)sender;
        if (button.AlbumColumn != null)
        {
            AlbumClicked?.Invoke(button, button.AlbumColumn);
        }
        else
        {
            FolderClicked?.Invoke(button, button.FolderColumn);
        }

    }

    private void Btn_DoubleClicked(object sender, EventArgs e)
    {
        // Double clicks are dispatched the same way as single clicks.
        var button = (AlbumFolderButton)sender;
        if (button.AlbumColumn != null)
        {
            AlbumDoubleClicked?.Invoke(button, button.AlbumColumn);
        }
        else
        {
            FolderDoubleClicked?.Invoke(button, button.FolderColumn);
        }

    }


}
