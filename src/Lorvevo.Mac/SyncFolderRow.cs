/*
 * Builds one fixed-layout row for a sync folder and reports its checkbox, open, edit and remove
 * actions as events carrying that folder. LoadView creates the controls and, when the local folder
 * was found, loads a status icon in the background. That icon and a missing-folder warning share
 * one slot at x 258. The status comes from the nearest sync database found by walking up from the
 * folder; it is read on a worker thread and mapped from the stored sync state to an image name.
 * UpdateStatus repeats that lookup on demand for rows that already have a status icon.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using AppKit;
using CoreGraphics;

using Lorvevo.Mac.CustomViews;
using Lorvevo.Database;
using Lorvevo.Models.Database;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac
{
    public class SyncFolderRow : NSCollectionViewItem
    {
        private SyncFolder _syncFolder;
        /// <summary>
        /// Width taken from the collection view when the row was created. The close button and the
        /// separator are placed relative to it.
        /// </summary>
        private nfloat _width;

        private CheckBoxButton _cbChecked;
        private BorderedButton _bbOpen;
        private BorderedButton _bbEdit;
        private ImageButton _btnClose;
        private NSImageView _ivStatus;
        private NSImageView _ivWarning;

        public event EventHandler<SyncFolder> CheckedChanged;
        public event EventHandler<SyncFolder> RemoveFolder;
        public event EventHandler<SyncFolder> OpenFolder;
        public event EventHandler<SyncFolder> EditFolder;

        /// <summary>
        /// Requires LoadView to have run, since the controls are only created there.
        /// </summary>
        public void UnHookEvents()
        {
            _cbChecked.CheckedChanged -= _cbChecked_CheckedChanged;
            _bbOpen.Activated -= _bbOpen_Activated;
            _bbEdit.Activated -= _bbEdit_Activated;
            _btnClose.Activated -= BtnClose_Activated;
        }

        public SyncFolderRow(SyncFolder syncFolder, nfloat width)
        {
            _syncFolder = syncFolder;
            _width      = width;
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
        }

        /// <summary>
        /// Declared async void so the status lookup can be awaited. LoadView returns to AppKit at
        /// that await with the view already set, and _ivStatus stays null until the icon arrives.
        /// </summary>
        public override async void LoadView()
        {
            View = new NSView(new CGRect(0, 0, _width, 30));

            // Checkbox
            _cbChecked = new CheckBoxButton(new CGRect(0, 1.5f, 27, 27));
            _cbChecked.Checked = _syncFolder.SyncOn;
            _cbChecked.CheckedChanged += _cbChecked_CheckedChanged;
            // A folder whose source is missing keeps its checkbox and open button disabled, and
            // its name is drawn in the error colour.
            _cbChecked.Enabled = !_syncFolder.SourceNotFound;

            View.AddSubview(_cbChecked);

            // Name
            var name = new NSTextField();
            name.DrawsBackground = false;
            name.StringValue = _syncFolder.Name;
            // The local path appears only as a tooltip.
            name.ToolTip = _syncFolder.LocalId;
            name.Editable = false;
            name.Selectable = false;
            name.Bezeled = false;
            name.Font = NSFont.FromFontName("OpenSans-Regular", 15);
            name.TextColor = _syncFolder.SourceNotFound ? LorvevoColors.ErrorColor : LorvevoColors.LavenderColor;
            // Height follows the font's fitting size, and the 220-point width truncates long names
            // at the tail.
            name.Frame = new CGRect(32, 5, 220, name.FittingSize.Height);
            name.LineBreakMode = NSLineBreakMode.TruncatingTail;
            View.AddSubview(name);

            // Open button
            _bbOpen = new BorderedButton(new CGRect(282, 5, 58, 20));
            _bbOpen.Activated += _bbOpen_Activated;
            _bbOpen.SetText(DesktopStrings.desktop_preferences_open);
            _bbOpen.Enabled = !_syncFolder.SourceNotFound;
            View.AddSubview(_bbOpen);

            // Destination
            string destination = String.Empty;

            if (_syncFolder?.Destination != null)
            {
                // An empty destination means the remote root and shows as "/". Otherwise the
                // stored separator token becomes a slash, so "Albums<-|#|->Trip" reads
                // "Albums/Trip". A null destination leaves the label blank.
                destination = _syncFolder.Destination.Equals("") ? "/" : _syncFolder.Destination.Replace("<-|#|->", "/");
            }

            var destinationLabel = new NSTextField();
            destinationLabel.DrawsBackground = false;
            destinationLabel.StringValue = destination;
            destinationLabel.ToolTip = destination;
            destinationLabel.Editable = false;
            destinationLabel.Selectable = false;
            destinationLabel.Bezeled = false;
            destinationLabel.Font = NSFont.FromFontName("OpenSans-Regular", 15);
            destinationLabel.TextColor = LorvevoColors.LavenderColor;
            destinationLabel.Frame = new CGRect(350, 5, 240, destinationLabel.FittingSize.Height);
            destinationLabel.LineBreakMode = NSLineBreakMode.TruncatingTail;
            
            View.AddSubview(destinationLabel);

            // Edit button
            _bbEdit = new BorderedButton(new CGRect(600, 5, 58, 20));
            _bbEdit.Activated += _bbEdit_Activated;
            _bbEdit.SetText(DesktopStrings.desktop_preferences_edit);
            View.AddSubview(_bbEdit);

            // Close button
            _btnClose = new ImageButton(new CGRect(_width - 20, 5, 20, 20), (int)CloseButtonSize.Dim12);
            _btnClose.SetImage("close");
            _btnClose.Activated += BtnClose_Activated;
            View.AddSubview(_btnClose);

            // Separator line
            var separatorLine = new NSTextField();
            separatorLine.DrawsBackground = true;
            separatorLine.StringValue = string.Empty;
            separatorLine.Editable = false;
            separatorLine.Selectable = false;
            separatorLine.Bezeled = false;
            separatorLine.BackgroundColor = LorvevoColors.GrayLineColor;
            // An empty field with a drawn background serves as a one-point line across the row,
            // starting 4 points in.
            separatorLine.Frame = new CGRect(4, 0, _width - 4, 1);

            View.AddSubview(separatorLine);

            //Warning

            _ivWarning = new NSImageView(new CGRect(258, 7.5, 16, 15));
            _ivWarning.Image = NSImage.ImageNamed("warning");
            _ivWarning.ToolTip = DesktopStrings.desktop_preferences_missing_folder;

            View.AddSubview(_ivWarning);

            // Rows for missing folders never get a status icon, so UpdateStatus leaves them
            // unchanged.
            if (!_syncFolder.SourceNotFound)
            {
                _ivWarning.Hidden = true;

                var status = await GetFolderStatusImage(_syncFolder);

                _ivStatus = new NSImageView(new CGRect(258, 7, 16, 16));
                _ivStatus.Image = status;

                View.AddSubview(_ivStatus);
            }
        }

        /// <summary>
        /// Does nothing until LoadView has created the status icon. It then refreshes the icon and
        /// shows the warning only if the local folder no longer exists.
        /// </summary>
        public async Task UpdateStatus()
        {
            if(_ivStatus != null && _syncFolder != null)
            {
                _ivStatus.Image = await GetFolderStatusImage(_syncFolder);
                _ivWarning.Hidden = new DirectoryInfo(_syncFolder.LocalId).Exists;
            }
        }

        public async Task<NSImage> GetFolderStatusImage(SyncFolder syncFolder)
        {   
            try
            {
                // All file and database work runs on a thread-pool thread. Any exception is logged
                // and turned into a null image.
                return await Task.Run(async () => {

                    var dir = new DirectoryInfo(syncFolder.LocalId);

                    // A null result means no icon. This happens for a missing folder, no sync
                    // database above it, a hidden folder, no signed-in email or no database
                    // record.
                    if(dir == null || !dir.Exists)
                        return null;

                    // A read-only folder, or one whose files cannot be listed, is marked as an
                    // error before any database is consulted.
                    if (dir.Attributes.HasFlag(FileAttributes.ReadOnly))
                        return NSImage.ImageNamed("folder_status_error");

                    try { dir.GetFiles(); }
                    catch (Exception) { return NSImage.ImageNamed("folder_status_error"); }

                    var pathSyncDB = FindSyncDatabasePath(dir);

                    if (string.IsNullOrEmpty(pathSyncDB))
                        return null;

                    if (new DirectoryInfo(syncFolder.LocalId).Attributes.HasFlag(FileAttributes.Hidden))
                        return null;

                    var userPrefs = await AppDelegate.GetCurrentUserPrefs();

                    if(string.IsNullOrEmpty(userPrefs?.UserEmail))
                        return null;

                    var db = new SyncDatabase(pathSyncDB);

                    try
                    {   
                        // The record is looked up by local path, folder name and the current
                        // user's email.
                        var folderToSync = await db.GetFolderToSyncFromPath(syncFolder.LocalId, syncFolder.Name, userPrefs.UserEmail);

                        if (folderToSync == null)
                        {
                            // Closed here and set to null so the finally block does not close it a
                            // second time.
                            await db?.Close();
                            db = null;

                            return null;
                        }

                        var syncStatus = string.Empty;

                        // Downloaded and Transfer both show the transfer icon. Any status not
                        // listed falls back to the error icon.
                        switch (folderToSync.Status)
                        {
                            case FileToSyncStatus.Error:            syncStatus = "folder_status_error";     break; 
                            case FileToSyncStatus.Excluded:         syncStatus = "folder_status_not_sync";  break;
                            case FileToSyncStatus.Ok:               syncStatus = "folder_status_ok";        break;
                            case FileToSyncStatus.Downloaded:      
                            case FileToSyncStatus.Transfer:         syncStatus = "folder_status_transfer";  break;
                            default:                                syncStatus = "folder_status_error";     break;
                        }

                        return NSImage.ImageNamed(syncStatus);
                    }
                    finally
                    {
                        // Runs on every exit from the try, including exceptions, so the database
                        // is closed unless the earlier branch already did it.
                        if (db != null)
                            await db?.Close();
                        db = null;
                    }
                });
            }
            catch (Exception e)
            {
                AppDelegate.Analytics.LogException("BackupPrefsVC.GetFolderStatusImage", e);
                return null;
            }
        }

        private string FindSyncDatabasePath(DirectoryInfo dir)
        {
            // Checks this folder, then each parent up to the root, for the sync database file. For
            // /Users/a/Photos/Trip it tries Trip, then Photos, then /Users/a, and so on. It
            // returns the first path that exists, or null after the root.
            var path = Path.Combine(dir.FullName, ".lorvevo", "lorvevo_transfer", "syncDB.db3");

            if (File.Exists(path))
                return path;

            if (dir.Parent != null)
                return FindSyncDatabasePath(dir.Parent);

            return null;
        }

        void _cbChecked_CheckedChanged(object sender, bool check)
        {
            // Writes the new state onto the shared SyncFolder object before raising the event, so
            // the list held by the data source already reflects it when handlers run.
            _syncFolder.SyncOn = check;
            CheckedChanged?.Invoke(this, _syncFolder);
        }

        private void _bbEdit_Activated(object sender, System.EventArgs e)
        {
            EditFolder?.Invoke(this, _syncFolder);
        }

        private void _bbOpen_Activated(object sender, System.EventArgs e)
        {
            OpenFolder?.Invoke(this, _syncFolder);
        }

        void BtnClose_Activated(object sender, System.EventArgs e)
        {
            RemoveFolder?.Invoke(this, _syncFolder);
        }
    }
}
