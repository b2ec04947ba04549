/*
 * Runs the manual-transfers screen. On load it gives the labels and buttons localized text and
 * hooks each button to a handler. Each handler pushes another screen onto the settings window's
 * navigation stack and then configures it through CurrentViewcontroller. Download opens album
 * selection with a callback that later pushes the downloads screen with the chosen path, albums
 * and folders. When selection closes, one level or the whole stack is popped, depending on a flag
 * set by RequestDownload. All handlers share the inherited IsBusy guard, so activations that
 * arrive during handling return early.
 */
using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Mac.ViewControllers;
using Lorvevo.Models;
using ObjCRuntime;

namespace Lorvevo.Mac;

[Register("ManualModeViewController")]
public class ManualModeViewController : BaseViewController
{
    #region Private variables

    /// <summary>
    /// Set only by RequestDownload, read and reset in AlbumSelection_Closed, so a requested
    /// download ends at the root screen instead of here.
    /// </summary>
    private bool _popToRoot;

    #endregion

    #region Constructors

    public ManualModeViewController(NativeHandle handle) : base(handle) => Initialize();

    [Export("initWithCoder:")]
    public ManualModeViewController(NSCoder coder) : base(coder) => Initialize();

    public ManualModeViewController() : base("ManualModeView", NSBundle.MainBundle) => Initialize();

    void Initialize()
    {
    }

    #endregion

    public new ManualModeView View => (ManualModeView)base.View;

    #region Outlets

    [Outlet]
    BackgroundButton btnDownload { get; set; }

    [Outlet]
    HoverButton btnHelp { get; set; }

    [Outlet]
    BackgroundButton btnUpload { get; set; }

    [Outlet]
    NSTextField lblSubtitle { get; set; }

    [Outlet]
    NSTextField lblTitle { get; set; }

    /// <summary>
    /// Each outlet is disposed and nulled, and the null checks skip outlets that were never
    /// connected or were already released.
    /// </summary>
    void ReleaseDesignerOutlets()
    {
        if (btnDownload != null)
        {
            btnDownload.Dispose();
            btnDownload = null;
        }

        if (btnUpload != null)
        {
            btnUpload.Dispose();
            btnUpload = null;
        }

        if (btnHelp != null)
        {
            btnHelp.Dispose();
            btnHelp = null;
        }

        if (lblSubtitle != null)
        {
            lblSubtitle.Dispose();
            lblSubtitle = null;
        }

        if (lblTitle != null)
        {
            lblTitle.Dispose();
            lblTitle = null;
        }
    }

    #endregion

    #region View init

    public override void ViewDidLoad()
    {
        base.ViewDidLoad();
        // Assumes the outlets are connected by the time the view loads; handlers are subscribed
        // once here.
        lblTitle.StringValue = DesktopStrings.manual_transfers_title;
        lblSubtitle.StringValue = DesktopStrings.manual_transfers_text;
        btnUpload.SetText(DesktopStrings.manual_transfers_upload);
        btnUpload.Activated += BtnUpload_Activated;
        btnDownload.SetText(DesktopStrings.manual_transfers_download);
        btnDownload.Activated += BtnDownload_Activated;
        btnHelp.Activated += BtnHelp_Activated;
    }

    #endregion

    private void BtnHelp_Activated(object sender, EventArgs e)
    {
        if (IsBusy)
            return;
        IsBusy = true;
        try
        {
            // The push must happen first, because the cast below reads CurrentViewcontroller; if
            // another screen is current, the cast throws and the exception is logged below.
            SettingsWindowController.PushViewController("HelpVC");
            ((HelpViewController)SettingsWindowController.CurrentViewcontroller).Setup(DesktopStrings.help_manual_title,
                DesktopStrings.help_manual_text, "manual_image", 135, 124);
            btnHelp.MouseExited(null);
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("ManualModeViewController.Help", ex);
        }
        finally
        {
            // Resetting in finally keeps the buttons usable even when the push or the setup
            // throws.
            IsBusy = false;
        }
    }

    public void RequestDownload()
    {
        // The flag is set before running the normal download handler with null sender and args,
        // and it stays set until the selection screen closes.
        _popToRoot = true;
        BtnDownload_Activated(null, null);
    }

    #region Event handlers

    private void BtnDownload_Activated(object sender, EventArgs e)
    {
        if (IsBusy)
            return;
        IsBusy = true;
        try
        {
            SettingsWindowController.PushViewController("AlbumSelectionVC");

            // Invoked by the selection screen on confirmation, after this handler has returned and
            // IsBusy is cleared, so it runs outside the surrounding try block; its push lands on
            // top of the current screen.
            async void OnManualDownloadSelected(string sourcePath, List<AlbumColumn> selectedAlbums,
                List<FolderColumn> selectedFolders)
            {
                SettingsWindowController.PushViewController("ManualDownloadsVC");
                var vc = (ManualDownloadsViewController)SettingsWindowController.CurrentViewcontroller;
                vc.SetSourcePath(sourcePath);
                vc.SetSelectedAlbums(selectedAlbums);
                vc.SetSelectedFolders(selectedFolders);
            }

            // Relies on the push above having made the selection screen current.
            var albumSelectionVc = (AlbumSelectionViewController)SettingsWindowController.CurrentViewcontroller;
            albumSelectionVc.SetSelectedCallback(OnManualDownloadSelected);
            albumSelectionVc.SetTitleBar(DesktopStrings.album_selection_select_download);
            albumSelectionVc.EnableMultiSelection();
            albumSelectionVc.EnableFolderSelection();
            albumSelectionVc.DontCloseOnOk();
            // Subscribed anew for each selection screen; the handler removes itself on close, so
            // handlers do not pile up.
            albumSelectionVc.Closed += AlbumSelection_Closed;
            btnDownload.MouseExited(null);
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("ManualModeViewController.Download", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void AlbumSelection_Closed(object sender, EventArgs e)
    {
        ((AlbumSelectionViewController)sender).Closed -= AlbumSelection_Closed;
        // For example, after RequestDownload the flag is true, so the whole stack is popped to
        // root; after a button click only the selection screen is popped.
        if (_popToRoot)
            SettingsWindowController.PopToRootViewController();
        else
            SettingsWindowController.PopViewController();
        // Resetting means a later button-driven download pops just one level.
        _popToRoot = false;
    }

    private void BtnUpload_Activated(object sender, EventArgs e)
    {
        if (IsBusy)
            return;
        IsBusy = true;
        try
        {
            // Upload needs no configuration, so a push alone opens it.
            SettingsWindowController.PushViewController("ManualUploadVC");

            btnUpload.MouseExited(null);
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("ManualModeViewController.Upload", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    #endregion
}
