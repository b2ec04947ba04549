using Foundation;

namespace Lorvevo.Mac
{
    [Register("BackupPreferencesViewController")]
    partial class BackupPreferencesViewController
    {
        [Outlet]
        AppKit.NSButton btnAddFolder { get; set; }

        [Outlet]
        AppKit.NSButton btnCancel { get; set; }

        [Outlet]
        Lorvevo.Mac.CustomViews.BorderedButton btnOpenTransfers { get; set; }

        [Outlet]
        AppKit.NSButton btnSave { get; set; }

        [Outlet]
        Lorvevo.Mac.CustomViews.SwitchButton btnSwitch { get; set; }

        [Outlet]
        Lorvevo.Mac.CustomViews.BorderedButton btnViewFiles { get; set; }

        [Outlet]
        AppKit.NSCollectionView colViewSyncFolders { get; set; }

        [Outlet]
        AppKit.NSImageView imgInProgress { get; set; }

        [Outlet]
        AppKit.NSTextField lblDestination { get; set; }

        [Outlet]
        AppKit.NSTextField lblInProgress { get; set; }

        [Outlet]
        AppKit.NSTextField lblNoSources { get; set; }

        [Outlet]
        AppKit.NSTextField lblNoTransfers { get; set; }

        [Outlet]
        AppKit.NSTextField lblPercentage { get; set; }

        [Outlet]
        AppKit.NSTextField lblPleaseAddOne { get; set; }

        [Outlet]
        AppKit.NSTextField lblProgress { get; set; }

        [Outlet]
        AppKit.NSTextField lblSource { get; set; }

        [Outlet]
        AppKit.NSTextField lblSwitchOff { get; set; }

        [Outlet]
        AppKit.NSTextField lblSwitchOn { get; set; }

        [Outlet]
        AppKit.NSTextField lblSwitchTitle { get; set; }

        [Outlet]
        AppKit.NSTextField lblTitle { get; set; }

        [Outlet]
        AppKit.NSView viewNoSyncFolders { get; set; }

        [Outlet]
        AppKit.NSView viewNotTransferring { get; set; }

        [Outlet]
        AppKit.NSView viewTransferring { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (btnAddFolder != null)
            {
                btnAddFolder.Dispose();
                btnAddFolder = null;
            }

            if (btnCancel != null)
            {
                btnCancel.Dispose();
                btnCancel = null;
            }

            if (btnOpenTransfers != null)
            {
                btnOpenTransfers.Dispose();
                btnOpenTransfers = null;
            }

            if (btnSave != null)
            {
                btnSave.Dispose();
                btnSave = null;
            }

            if (btnSwitch != null)
            {
                btnSwitch.Dispose();
                btnSwitch = null;
            }

            if (btnViewFiles != null)
            {
                btnViewFiles.Dispose();
                btnViewFiles = null;
            }

            if (colViewSyncFolders != null)
            {
                colViewSyncFolders.Dispose();
                colViewSyncFolders = null;
            }

            if (imgInProgress != null)
            {
                imgInProgress.Dispose();
                imgInProgress = null;
            }

            if (lblDestination != null)
            {
                lblDestination.Dispose();
                lblDestination = null;
            }

            if (lblInProgress != null)
            {
                lblInProgress.Dispose();
                lblInProgress = null;
            }

            if (lblNoSources != null)
            {
                lblNoSources.Dispose();
                lblNoSources = null;
            }

            if (lblNoTransfers != null)
            {
                lblNoTransfers.Dispose();
                lblNoTransfers = null;
            }

            if (lblPercentage != null)
            {
                lblPercentage.Dispose();
                lblPercentage = null;
            }

            if (lblPleaseAddOne != null)
            {
                lblPleaseAddOne.Dispose();
                lblPleaseAddOne = null;
            }

            if (lblProgress != null)
            {
                lblProgress.Dispose();
                lblProgress = null;
            }

            if (lblSource != null)
            {
                lblSource.Dispose();
                lblSource = null;
            }

            if (lblSwitchOff != null)
            {
                lblSwitchOff.Dispose();
                lblSwitchOff = null;
            }

            if (lblSwitchOn != null)
            {
                lblSwitchOn.Dispose();
                lblSwitchOn = null;
            }

            if (lblSwitchTitle != null)
            {
                lblSwitchTitle.Dispose();
                lblSwitchTitle = null;
            }

            if (lblTitle != null)
            {
                lblTitle.Dispose();
                lblTitle = null;
            }

            if (viewNoSyncFolders != null)
            {
                viewNoSyncFolders.Dispose();
                viewNoSyncFolders = null;
            }

            if (viewNotTransferring != null)
            {
                viewNotTransferring.Dispose();
                viewNotTransferring = null;
            }

            if (viewTransferring != null)
            {
                viewTransferring.Dispose();
                viewTransferring = null;
            }
        }
    }
}
