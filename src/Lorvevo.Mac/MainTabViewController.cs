/*
 * Hosts the app's main window content: a header with the user's name, avatar and space name, a row
 * of four tab buttons, and a content area (viewMain) that shows one child view controller at a
 * time. Each tab button goes through a busy guard, then an unsaved-changes check, and finally
 * ChangeTab, which builds a fresh controller from the storyboard. The Settings and Backup
 * Preferences pages get a callback that temporarily swaps in a folder picker. The previous
 * controller is kept in _previousVC so the picker can restore it when it closes. On load, user
 * info is fetched before paused downloads are resumed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using AppKit;

using CoreGraphics;

using Foundation;

using ObjCRuntime;

using Lorvevo.Desktop;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Mac.Views;
using Lorvevo.Models;
using Lorvevo.Models.Rest;
using Lorvevo.Services;

namespace Lorvevo.Mac
{
    [Register("MainTabViewController")]
    public class MainTabViewController : BaseViewController
    {
        /// <summary>
        /// View of the controller currently shown in viewMain, kept so it can be removed before the
        /// next one is added.
        /// </summary>
        NSView _currentView;
        NSViewController _currentVC;
        /// <summary>
        /// Holds the page that was showing when the folder picker opened, so AlbumSelection_Closed
        /// can put that same instance back.
        /// </summary>
        NSViewController _previousVC;

        /// <summary>
        /// Set by every constructor, so it points at the most recently created instance.
        /// </summary>
        public static MainTabViewController Instance { get; private set; }

        /// <summary>
        /// Raised after the user info request finishes, whether or not it returned 200, but not
        /// when it was cancelled or threw.
        /// </summary>
        public event EventHandler InitializedUserInfo;

        #region properties

        /// <summary>
        /// These read the header controls directly and yield null until the outlets are connected.
        /// </summary>
        public string Username
            => lblUserName?.StringValue;

        public string Spacename
            => btnSpacename?.TextValue;

        public NSImage AvatarImage
            => imgAvatar?.Image;
        #endregion


        #region Constructors

        // Called when created from unmanaged code
        public MainTabViewController(NativeHandle handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public MainTabViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public MainTabViewController() : base("MainTabView", NSBundle.MainBundle)
        {
            Initialize();
        }

        void Initialize()
        {
            Instance = this;
        }
        #endregion

        //strongly typed view accessor
        public new MainTabView View
            => (MainTabView)base.View;

        #region basic navigation

        public override void ViewDidLoad()
        {
            // The four tab handlers are attached before the first tab is activated below, so the
            // initial selection uses the same path as a click.
            base.ViewDidLoad();

            ((TabButton)btnAccount).SetTitle(DesktopStrings.desktop_tab_account);
            ((TabButton)btnBackupPreferences).SetTitle(DesktopStrings.desktop_tab_backup_preferences);
            ((TabButton)btnManualMode).SetTitle(DesktopStrings.desktop_tab_manual_transfers);
            ((TabButton)btnSettings).SetTitle(DesktopStrings.desktop_tab_settings);

            btnAccount.Activated += BtnAccount_Activated;
            btnBackupPreferences.Activated += BtnBackupPreferences_Activated;
            btnManualMode.Activated += BtnManualMode_Activated;
            btnSettings.Activated += BtnSettings_Activated;

            lblUserName.LineBreakMode = NSLineBreakMode.TruncatingTail;
            lblUserName.StringValue = string.Empty;

            btnSpacename.Activated += BtnSpacename_Activated;
            btnSpacename.TextLabel.StringValue = string.Empty;

            // Opens Backup Preferences as the initial tab; this goes through the busy guard and
            // the Selected check.
            BtnBackupPreferences_Activated(btnBackupPreferences, null);

            // The layer only exists once WantsLayer is true, so this line must come before the
            // corner radius is set.
            imgAvatar.WantsLayer = true;
            imgAvatar.Layer.CornerRadius = 23f;

            Load();
        }

        /// <summary>
        /// Runs the two steps one after the other, so downloads resume only after the user info
        /// attempt has finished or failed.
        /// </summary>
        async void Load()
        {
            await GetUserInfo();
            await AppDelegate.Instance.ResumeDownloadTasks();
        }

        void BtnSpacename_Activated(object sender, EventArgs e)
        {
            // IsBusy drops repeat clicks while a handler is running and is always reset in
            // finally.
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                // open in browser 
                AppDelegate.Instance.OpenMySpace();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("MainTabViewController.MySpaceClick", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Index 0 selects Backup Preferences and index 1 selects Manual Transfers; any other value
        /// is ignored. A tab that is already showing is not rebuilt.
        /// </summary>
        public void SelectTab(int idx)
        {
            if (idx == 0)
            {
                if (!(_currentVC is BackupPreferencesViewController))
                    BtnBackupPreferences_Activated(btnBackupPreferences, null);
            }
            else
            {
                if (idx == 1)
                {
                    if (!(_currentVC is ManualModeViewController))
                        BtnManualMode_Activated(btnManualMode, null);
                }
            }
        }

        async Task GetUserInfo()
        {
            try
            {
                // The stored space name is shown before the network call, so the header has text
                // even if the request fails.
                var spacename = AppDelegate.AppSettings.Get("space_name", string.Empty);
                btnSpacename.Setup(spacename, "FinalSix-Book", 12f, LorvevoColors.TextButtonForegroundColor, 166);
                CancellationToken ct = GetCancellationToken();
                var resp = await AppDelegate.RestClient.GetUserInfo(ct);
                // If the token is cancelled after the call returns, the method leaves the UI
                // untouched and raises no event.
                if (ct.IsCancellationRequested)
                    return;
                if (resp?.Result is not null && resp.StatusCode == HttpStatusCode.OK)
                {
                    var userinfo = resp.Result;

                    var fullname = string.Empty;
                    // Example: "Ann" and "Lee" give "Ann Lee"; "Ann" alone gives "Ann " and is
                    // trimmed to "Ann"; both empty give "".
                    if (!string.IsNullOrEmpty(userinfo.FirstName))
                        fullname = userinfo.FirstName.Trim() + " ";
                    if (!string.IsNullOrEmpty(userinfo.LastName))
                        fullname += userinfo.LastName.Trim();

                    lblUserName.StringValue = fullname.Trim();
                    lblUserName.SizeToFit();

                    // Both header texts are aligned using the wider of the two, capped at 156.
                    // Example: widths 100 and 80 give maxSize 100 and posX 546 + 56 = 602. A width
                    // of 200 is capped to 156, giving posX 546.
                    nfloat maxSize = (nfloat)Math.Max(btnSpacename.TextLabel.Frame.Width, lblUserName.Frame.Width);
                    maxSize = (nfloat)Math.Min(156, maxSize);
                    nfloat posX = 546f + (156f - maxSize);

                    // The space button is shifted 5 left of the name. When the name is empty, it
                    // also moves down 11 and no extra gap is left. Its width is capped at 166.
                    btnSpacename.Frame = new CGRect(posX - 5, string.IsNullOrEmpty(fullname) ? btnSpacename.Frame.Y + 11 : btnSpacename.Frame.Y, Math.Min(166, btnSpacename.Frame.Width), btnSpacename.Frame.Height);

                    lblUserName.Frame = new CGRect(posX, lblUserName.Frame.Y, Math.Min(156, lblUserName.Frame.Width), lblUserName.Frame.Height);

                    // The avatar image is replaced with null when no default avatar URL is given,
                    // so an earlier image is not left showing.
                    if (!string.IsNullOrEmpty(userinfo.Avatars?.Default))
                        imgAvatar.Image = new NSImage(NSUrl.FromString(userinfo.Avatars.Default + "?default=2"));
                    else
                        imgAvatar.Image = null;
                }

                InitializedUserInfo?.Invoke(this, null);
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("MainTabViewController.GetUserInfo", ex);
            }
        }

        void BtnSettings_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                // change frame/content view
                CheckChangesAndChangeTab((NSButton)sender, "SettingsVC");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("MainTabVC.Settings", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        void CheckChangesAndChangeTab(NSButton sender, string pageName)
        {
            // Clicking the tab that is already selected does nothing, so the page is not rebuilt
            // and its edits are not lost.
            if (((TabButton)sender).Selected)
                return;
            // Only pages that implement ISettingsChanger and report HasChanges trigger the prompt;
            // while the folder picker shows, that is the page it replaced. Accept saves and then
            // switches, while decline switches without saving, so the tab changes in both cases.
            if ((_currentVC is AlbumSelectionViewController ? _previousVC : _currentVC) is ISettingsChanger vc && vc.HasChanges)
            {
                Action onAccept = () =>
                {
                    vc.SaveChanges();
                    ChangeTab(sender, pageName);
                };
                Action onDecline = () =>
                {
                    ChangeTab(sender, pageName);
                };
                SettingsWindowController.ShowConfirmPopup(DesktopStrings.save_changes_confirm, onAccept, onDecline);
            }
            else
                ChangeTab(sender, pageName);
        }

        /// <summary>
        /// Every switch builds a new controller from the storyboard, so a page never keeps state
        /// from an earlier visit.
        /// </summary>
        void ChangeTab(NSButton sender, string pageName)
        {
            _currentView?.RemoveFromSuperview();
            // The identifier must match a storyboard controller; the cast assumes it returns an
            // NSViewController.
            var page = (NSViewController)Storyboard.InstantiateControllerWithIdentifier(pageName);
            _currentVC = page;
            _currentView = page.View;
            ((TabButton)btnSettings).Selected = btnSettings == sender;
            ((TabButton)btnManualMode).Selected = btnManualMode == sender;
            ((TabButton)btnBackupPreferences).Selected = btnBackupPreferences == sender;
            ((TabButton)btnAccount).Selected = btnAccount == sender;
            viewMain.AddSubview(_currentView);

            // Only these two pages get the folder picker hook. The casts rely on the identifiers
            // mapping to those controller types.
            if (pageName.Equals("SettingsVC"))
            {
                (_currentVC as SettingsViewController).EditDefaultUpload = OpenSpaceFolderPicker;
            }
            else if (pageName.Equals("BackupPreferencesVC"))
            {
                (_currentVC as BackupPreferencesViewController).EditDestination = OpenSpaceFolderPicker;
            }
        }

        void BtnManualMode_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                // change frame/content view
                CheckChangesAndChangeTab((NSButton)sender, "ManualModeVC");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("MainTabVC.ManualMode", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        void BtnBackupPreferences_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                CheckChangesAndChangeTab((NSButton)sender, "BackupPreferencesVC");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("MainTabVC.BackupPrefs", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
        #endregion

        /// <summary>
        /// Replaces the current page with a folder-only album picker without changing tab
        /// selection. The old view is removed before the await, so viewMain stays empty until the
        /// starting folder is set.
        /// </summary>
        async void OpenSpaceFolderPicker(Action<string, List<AlbumColumn>, List<FolderColumn>> selectedCallback, string startingFolder = null)
        {

            // Saved before _currentVC is overwritten; the close handler relies on it.
            _previousVC = _currentVC;
            _currentView?.RemoveFromSuperview();
            var vc = (AlbumSelectionViewController)Storyboard.InstantiateControllerWithIdentifier("AlbumSelectionVC");
            vc.SetSelectedCallback(selectedCallback);
            vc.EnableFolderSelection();
            vc.SetOnlyFolders();
            await vc.SetStartingFolder(startingFolder);
            // A tab clicked meanwhile has shown its page, and the picker is not shown over it.
            if (_currentVC != _previousVC)
                return;
            // Attached only after the starting folder is set, just before the picker is shown.
            vc.Closed += AlbumSelection_Closed;
            _currentVC = vc;
            _currentView = vc.View;
            viewMain.AddSubview(_currentView);
        }
        /// <summary>
        /// Unsubscribes so the closed picker does not keep this controller's handler. It then
        /// restores the saved page instance, with any unsaved edits still in place.
        /// </summary>
        void AlbumSelection_Closed(object sender, EventArgs e)
        {
            ((AlbumSelectionViewController)sender).Closed -= AlbumSelection_Closed;
            _currentView?.RemoveFromSuperview();
            _currentVC = _previousVC;
            _currentView = _currentVC.View;
            viewMain.AddSubview(_currentView);
        }

        #region change tab (other page)
        void BtnAccount_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                // change frame/content view
                CheckChangesAndChangeTab((NSButton)sender, "AccountVC");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("MainTabVC.Account", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion

        #region outlets

        [Outlet]
        NSButton btnAccount { get; set; }

        [Outlet]
        NSButton btnBackupPreferences { get; set; }

        [Outlet]
        NSButton btnManualMode { get; set; }

        [Outlet]
        NSButton btnSettings { get; set; }

        [Outlet]
        TextButton btnSpacename { get; set; }

        [Outlet]
        NSImageView imgAvatar { get; set; }

        [Outlet]
        NSTextField lblUserName { get; set; }

        [Outlet]
        NSView viewMain { get; set; }

        /// <summary>
        /// Disposes each connected outlet and nulls it; outlets that are already null are skipped.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (btnAccount != null)
            {
                btnAccount.Dispose();
                btnAccount = null;
            }

            if (btnBackupPreferences != null)
            {
                btnBackupPreferences.Dispose();
                btnBackupPreferences = null;
            }

            if (btnManualMode != null)
            {
                btnManualMode.Dispose();
                btnManualMode = null;
            }

            if (btnSettings != null)
            {
                btnSettings.Dispose();
                btnSettings = null;
            }

            if (imgAvatar != null)
            {
                imgAvatar.Dispose();
                imgAvatar = null;
            }

            if (btnSpacename != null)
            {
                btnSpacename.Dispose();
                btnSpacename = null;
            }

            if (lblUserName != null)
            {
                lblUserName.Dispose();
                lblUserName = null;
            }

            if (viewMain != null)
            {
                viewMain.Dispose();
                viewMain = null;
            }
        }
        #endregion

    }
}
