/*
 * Builds and drives the account page of the settings window. It shows the user's identity, the
 * storage used against the subscription quota, and the installed version against the latest one
 * known. It also holds buttons for updating the app, downloading the whole space and opening
 * account web pages. ViewDidLoad wires the controls and starts Load, which fetches the
 * subscription and then the storage in the background before it fills in the usage labels. Most
 * button handlers share the base class IsBusy flag, so only one of them runs at a time.
 */
using AppKit;
using Foundation;
using CoreGraphics;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Models.Rest;
using ObjCRuntime;
using System.Net;
using System.Runtime.CompilerServices;

namespace Lorvevo.Mac;

public partial class AccountViewController : BaseViewController
{
    /// <summary>
    /// Static, so it outlives this controller: a controller created while a download-all from an
    /// earlier one is still running shows the button disabled and loading.
    /// </summary>
    private static bool _processingDownloadAll;
    /// <summary>
    /// Replaced on each ViewDidLoad, so when download-all finishes it re-enables the button of the
    /// most recently loaded view rather than the one that started it.
    /// </summary>
    private static Action? _finishedProcessingDownloadAll;

    /// <summary>
    /// Set by SetSubscription and SetStorage; Load reads them only after both have finished.
    /// </summary>
    private double _totalSpace;
    private double _spaceUsed;
    private bool _upToDate;
    private bool _unlimitedAccount;
    private bool _downloading;

    /// <summary>
    /// Mirrors its value onto the update button's loading state, so setting it to true shows the
    /// spinner while the installer downloads.
    /// </summary>
    public bool Downloading
    {
        get => _downloading;
        set
        {
            _downloading = value;
            btnUpdate.IsLoading = value;
        }
    }

    /// <summary>
    /// Hides the base View property with a typed cast, so callers get the AccountView without
    /// casting.
    /// </summary>
    public new AccountView View => (AccountView)base.View!;

    #region inits
    #region nsobject
    // Called when created from unmanaged code
    public AccountViewController(NativeHandle handle) : base(handle)
    {
        Initialize();
    }
    // Called when created directly from a XIB file
    [Export("initWithCoder:")]
    public AccountViewController(NSCoder coder) : base(coder)
    {
        Initialize();
    }
    // Call to load from the XIB/NIB file
    public AccountViewController() : base("AccountView", NSBundle.MainBundle)
    {
        Initialize();
    }
    // Shared initialization code
    void Initialize()
    {
    }
    #endregion
    #endregion

    #region methods
    public override void ViewDidLoad()
    {
        base.ViewDidLoad();

        btnLogout.Activated += BtnLogout_Activated;
        btnLogout.SetText(DesktopStrings.account_logout);
        btnLogout.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
        btnLogout.SetFont(NSFont.FromFontName("FinalSix-Book", 12));

        btnEdit.SetText(DesktopStrings.desktop_preferences_edit);
        btnEdit.Activated += BtnEdit_Activated;

        btnIncrease.SetText(DesktopStrings.account_increase);
        btnIncrease.SetImage("plus_turquoise", 20, 20);
        btnIncrease.Activated += BtnIncrease_Activated;

        btnDownloadAll.SetText(DesktopStrings.download_all_space);
        btnDownloadAll.SetImage("download_turquoise", 22, 22);
        btnDownloadAll.Activated += BtnDownloadAll_Activated;
        // Restores the shared download-all state for a view created while another instance's
        // download-all is still running.
        btnDownloadAll.Enabled = !_processingDownloadAll;
        btnDownloadAll.SetLoading(_processingDownloadAll);

        _finishedProcessingDownloadAll = () =>
        {
            if (btnDownloadAll != null)
            {
                btnDownloadAll.Enabled = true;
                btnDownloadAll.SetLoading(false);
            }
        };

        lblInstalled.StringValue = DesktopStrings.account_installed;
        // Puts the version labels 5 points past the end of the "installed" text, using its fitted
        // width rather than its frame width. The search button sits 2 points further left than the
        // labels.
        var buttonX = lblInstalled.Frame.X + lblInstalled.FittingSize.Width + 5;
        lblVersion.Frame = new CGRect(buttonX, lblVersion.Frame.Y, lblVersion.Frame.Width, lblVersion.Frame.Height);
        lblVersionAvailable.Frame = new CGRect(buttonX, lblVersionAvailable.Frame.Y, lblVersionAvailable.Frame.Width, lblVersionAvailable.Frame.Height);
        btnSearchUpdate.Frame = new CGRect(buttonX - 2, btnSearchUpdate.Frame.Y, btnSearchUpdate.Frame.Width, btnSearchUpdate.Frame.Height);

        btnUpdate.SetText(DesktopStrings.account_update);
        btnUpdate.Activated += BtnUpdate_Activated;
        btnUpdate.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
        btnUpdate.SetFont(NSFont.FromFontName("FinalSix-Book", 12));
        btnUpdate.Hidden = true;

        lblVersionAvailable.StringValue = DesktopStrings.account_new_available;

        btnSearchUpdate.Setup(DesktopStrings.account_look_update, "OpenSans-Regular", 15, LorvevoColors.TextButtonForegroundColor);
        btnSearchUpdate.Activated += BtnSearchUpdate_Activated;

        btnEula.Setup(DesktopStrings.account_eula, "OpenSans-Regular", 15, LorvevoColors.TextButtonForegroundColor);
        btnEula.Activated += BtnEula_Activated;

        btnTerms.Setup(DesktopStrings.account_terms, "OpenSans-Regular", 15, LorvevoColors.TextButtonForegroundColor);
        btnTerms.Activated += BtnTerms_Activated;

        btnPrivacy.Setup(DesktopStrings.account_privacy, "OpenSans-Regular", 15, LorvevoColors.TextButtonForegroundColor);
        btnPrivacy.Activated += BtnPrivacy_Activated;

        btnContact.SetText(DesktopStrings.account_contact_us);
        btnContact.SetImage("contact_email", 20, 20);
        btnContact.Activated += BtnContact_Activated;

        lblCopyright.StringValue = DesktopStrings.account_copyright;

        btnClose.SetText(DesktopStrings.account_close);
        btnClose.Activated += BtnClose_Activated;

        imgAvatar.WantsLayer = true;
        imgAvatar.Layer.CornerRadius = 23;

        lblUsage.StringValue = string.Empty;
        lblPercentage.StringValue = string.Empty;

        // Track runs before CurrentVersion and CurrentBuild are read for the label.
        VersionTrackingMac.Track();
        lblVersion.StringValue = $"{VersionTrackingMac.CurrentVersion} (build {VersionTrackingMac.CurrentBuild})";

        // Load is started but not awaited, so ViewDidLoad returns while the account data is still
        // loading.
        Load().SafeFireAndForget();
    }

    /// <summary>
    /// Shows the spinner and hides the usage view until the finally block reverses both, whether
    /// loading succeeds or throws. Any exception is logged and not rethrown.
    /// </summary>
    private async Task Load()
    {
        try
        {
            viewLoading.Hidden = false;
            viewLoading.StartAnimation(this);
            viewUsage.Hidden = true;

            var ct = GetCancellationToken();

            // CheckUpToDate uses the stored latest version. BtnSearchUpdate_Activated is async
            // void and hides the version controls before its first await, so the next three lines
            // show them again from _upToDate until the online check finishes and calls
            // CheckUpToDate again. If IsBusy is already set, that call does nothing.
            CheckUpToDate();
            BtnSearchUpdate_Activated(this, null);
            btnSearchUpdate.Hidden = !_upToDate;
            btnUpdate.Hidden = _upToDate;
            lblVersionAvailable.Hidden = _upToDate;

            // SetUserInfo runs now for the values already present, and again whenever the tab
            // controller raises InitializedUserInfo.
            MainTabViewController.Instance.InitializedUserInfo += MainTabVC_InitializedUserInfo;

            SetUserInfo();

            // Subscription comes before storage, and cancellation is checked after each step. If
            // cancelled, the code below still runs with whatever the fields hold.
            await Task.Run(async () =>
            {
                await SetSubscription(ct);
                if (ct.IsCancellationRequested)
                    return;

                await SetStorage(ct);
                if (ct.IsCancellationRequested)
                    return;
            });

            // For example, 25 used of 100 gives 0.25, shown as "25%" with the bar filled to a
            // quarter of its background. With 150 of 100, the label reads "150%" but Math.Min caps
            // the bar at full width. A zero total marks the account unlimited, which hides these
            // labels.
            var storagePercentage = _spaceUsed / _totalSpace;
            lblPercentage.StringValue = $"{(int)Math.Round(storagePercentage * 100, 0)}%";

            lblProgress.Hidden = _unlimitedAccount;
            lblProgressBackground.Hidden = _unlimitedAccount;
            lblPercentage.Hidden = _unlimitedAccount;

            if (!_unlimitedAccount)
                lblProgress.Frame = new CGRect(lblProgress.Frame.X, lblProgress.Frame.Y, lblProgressBackground.Frame.Width * Math.Min(storagePercentage, 1), lblProgress.Frame.Height);

            var usedValue = _spaceUsed;
            var unitSpaceUsed = DesktopStrings.account_gigabytes;
            // Values are in gigabytes. Anything above 1024 is shown in terabytes, so 1536 becomes
            // "1.5" with the terabytes string, since "0.#" keeps at most one decimal.
            if (usedValue > 1024)
            {
                usedValue /= 1024;
                unitSpaceUsed = DesktopStrings.account_terabytes;
            }

            var usage = $"{DesktopStrings.account_you_used} {usedValue.ToString("0.#")}{unitSpaceUsed} {DesktopStrings.account_of}";
            if (_unlimitedAccount)
                usage += " " + DesktopStrings.account_unlimited_storage;
            else
            {
                var totalSpace = _totalSpace;
                var unitTotalSpace = DesktopStrings.account_gigabytes;
                if (totalSpace > 1024)
                {
                    totalSpace /= 1024;
                    unitTotalSpace = DesktopStrings.account_terabytes;
                }

                usage += $" {totalSpace.ToString("0.#")}{unitTotalSpace}";
            }

            lblUsage.StringValue = usage;
        }
        catch (Exception e)
        {
            AppDelegate.Analytics.LogException("AccountViewController.Init", e);
        }
        finally
        {
            viewLoading.StopAnimation(this);
            viewLoading.Hidden = true;
            viewUsage.Hidden = false;
        }
    }
    #endregion

    #region events
    /// <summary>
    /// Reads the user values from the shared tab controller. The space-name label is made taller
    /// (28 instead of 22) when there is no username beneath it.
    /// </summary>
    private void SetUserInfo()
    {
        var tabVC = MainTabViewController.Instance;

        lblSpacename.StringValue = tabVC.Spacename;
        lblUsername.StringValue = tabVC.Username;
        imgAvatar.Image = tabVC.AvatarImage;

        if (string.IsNullOrEmpty(tabVC.Username))
            lblSpacename.Frame = new CGRect(lblSpacename.Frame.X, lblSpacename.Frame.Y, lblSpacename.Frame.Width, 28);
        else
            lblSpacename.Frame = new CGRect(lblSpacename.Frame.X, lblSpacename.Frame.Y, lblSpacename.Frame.Width, 22);
    }

    private void MainTabVC_InitializedUserInfo(object? sender, EventArgs e)
    {
        SetUserInfo();
    }

    /// <summary>
    /// Retries GetStorage until it returns a non-null result with an OK status, or until the token
    /// is cancelled. A new request is sent only while Utils.IsInternetAvailable reports a
    /// connection. On an exception, _spaceUsed keeps its earlier value.
    /// </summary>
    private async Task SetStorage(CancellationToken ct)
    {
        try
        {
            var result = await AppDelegate.RestClient.GetStorage(ct);
            if (ct.IsCancellationRequested)
                return;

            while (result?.Result == null || result.StatusCode != HttpStatusCode.OK)
            {
                if (ct.IsCancellationRequested)
                    return;

                if (Utils.IsInternetAvailable())
                {
                    result = await AppDelegate.RestClient.GetStorage(ct);
                    if (ct.IsCancellationRequested)
                        return;
                }
            }

            // Divides by 1024 three times, while _totalSpace divides by 1024 once. Load then shows
            // both with the gigabytes string.
            _spaceUsed = result.Result.TotalSpaceUsed / 1024.0 / 1024.0 / 1024.0;
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("AccountVC.SetStorage", ex);
        }
    }

    /// <summary>
    /// Uses the same retry loop as SetStorage, against GetSubscription.
    /// </summary>
    private async Task SetSubscription(CancellationToken ct)
    {
        try
        {
            var result = await AppDelegate.RestClient.GetSubscription(ct);
            if (ct.IsCancellationRequested)
                return;
            while (result?.Result == null || result.StatusCode != HttpStatusCode.OK)
            {
                if (ct.IsCancellationRequested)
                    return;

                if (Utils.IsInternetAvailable())
                {
                    result = await AppDelegate.RestClient.GetSubscription(ct);
                    if (ct.IsCancellationRequested)
                        return;
                }
            }

            _totalSpace = result.Result.DiskSpace / 1024.0;
            // A zero quota counts as unlimited, which also keeps Load from drawing a bar from a
            // division by zero.
            _unlimitedAccount = result.Result.StorageType == StorageType.Unlimited || _totalSpace == 0;
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("AccountVC.SetSubscription", ex);
        }
    }

    private void BtnClose_Activated(object sender, EventArgs e)
    {
        // IsBusy comes from the base class and is shared by most handlers here. A second click, or
        // another button, is ignored until finally clears it.
        if (IsBusy)
            return;

        IsBusy = true;

        try
        {
            AppDelegate.CloseSettingsWindow();
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("AccountVC.Close", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void BtnContact_Activated(object sender, EventArgs e)
    {
        if (IsBusy)
            return;

        IsBusy = true;

        try
        {
            var url = new NSUrl(Core.Resources.Links.contact_us);
            NSWorkspace.SharedWorkspace.OpenUrl(url);
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("AccountViewController.ContactUs", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void BtnPrivacy_Activated(object sender, EventArgs e)
    {
        if (IsBusy)
            return;

        IsBusy = true;

        try
        {
            var url = new NSUrl(Core.Resources.Links.privacy);
            NSWorkspace.SharedWorkspace.OpenUrl(url);
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("AccountViewController.Privacy", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void BtnTerms_Activated(object sender, EventArgs e)
    {
        if (IsBusy)
            return;

        IsBusy = true;

        try
        {
            var url = new NSUrl(Core.Resources.Links.terms);
            NSWorkspace.SharedWorkspace.OpenUrl(url);
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("AccountViewController.Privacy", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void BtnEula_Activated(object sender, EventArgs e)
    {
        if (IsBusy)
            return;

        IsBusy = true;

        try
        {
            SettingsWindowController.PushViewController("EulaVC");
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("AccountViewController.OnEula", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// async void because it is an event handler. Load also calls it directly, passing null for
    /// both sender and arguments.
    /// </summary>
    private async void BtnSearchUpdate_Activated(object? sender, EventArgs? e)
    {
        if (IsBusy)
            return;

        IsBusy = true;
        loadingVersion.Hidden = false;
        loadingVersion.StartAnimation(this);
        btnSearchUpdate.Hidden = true;
        lblVersionAvailable.Hidden = true;
        btnUpdate.Hidden = true;

        try
        {
            var ct = GetCancellationToken(true);

            var response = await AppDelegate.RestClient.GetLatestVersionXml(ct, "MacAppVersion.xml");
            // The version XML is processed only when the request was not cancelled, returned OK
            // and has a body. Otherwise the stored version is left as it is.
            if (!ct.IsCancellationRequested && response.StatusCode == HttpStatusCode.OK && response.Result != null)
            {
                Utils.ProcessVersionXml(response.Result);
            }
            // Also after a failed search, so the buttons hidden above show again.
            CheckUpToDate();
        }
        catch (Exception ex)
        {
            // CheckUpToDate was skipped by the exception, so the search button hidden at the start
            // is shown again here.
            btnSearchUpdate.Hidden = false;
            AppDelegate.Analytics.LogException("AccountViewModel.OnSearchUpdate", ex);
        }
        finally
        {
            IsBusy = false;
            loadingVersion.StopAnimation(this);
            loadingVersion.Hidden = true;
        }
    }

    private void CheckUpToDate()
    {
        // A stored value of 0 means no newer version is known, so the app counts as up to date. If
        // the stored value is 512 and the build parses as 498, the update button and the "new
        // available" label appear. If the build string does not parse, current stays 0 and any
        // nonzero latest asks for an update.
        var latest = AppDelegate.AppSettings.Get("VersionAvailable", 0);
        var current = 0;
        int.TryParse(VersionTrackingMac.CurrentBuild, out current);
        _upToDate = latest == 0 || current >= latest;

        btnSearchUpdate.Hidden = !_upToDate;
        btnUpdate.Hidden = _upToDate;
        lblVersionAvailable.Hidden = _upToDate;
    }

    private async void BtnUpdate_Activated(object? sender, EventArgs? e)
    {
        if (IsBusy)
            return;

        // Downloading is set before the download starts so the update button shows its loading
        // state for the whole download.
        Downloading = true;
        IsBusy = true;

        try
        {
            // In a new temp folder that only this user can open, as in ForceUpdateWindow.
            var installerPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ZensabexCloud.Mac.pkg");

            using (var client = new WebClient())
            {
                await client.DownloadFileTaskAsync(Utils.AppInstallerUrl, installerPath);
            }

            var info = new FileInfo(installerPath);
            // The app launches the installer and quits only if the file exists. On a failed
            // download, the finally block clears the loading state and the app keeps running.
            if (info.Exists)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installerPath) { UseShellExecute = true });

                // The activation policy is switched to accessory before Terminate is called.
                NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Accessory;
                NSApplication.SharedApplication.Terminate(this);
            }
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("AccountViewController.Update", ex);
        }
        finally
        {
            Downloading = false;
            IsBusy = false;
        }
    }

    private void BtnIncrease_Activated(object sender, EventArgs e)
    {
        if (IsBusy)
            return;

        IsBusy = true;

        try
        {
            var sessionId = AppDelegate.AppSettings.Get("session_id", "");
            // The current session id is sent as a query parameter, so the subscription page opens
            // for the same session.
            var url = new NSUrl(AppDelegate.RestClient.GetBaseURL("account") + "v2/subscription?sessionid=" + sessionId);
            NSWorkspace.SharedWorkspace.OpenUrl(url);
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("AccountViewController.IncreaseSubscriptions", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async void BtnDownloadAll_Activated(object? sender, EventArgs? e)
    {
        if (IsBusy)
            return;

        IsBusy = true;
        // Set before the first await, so a controller created during the run sees download-all as
        // busy.
        _processingDownloadAll = true;
        btnDownloadAll.Enabled = false;
        btnDownloadAll.SetLoading(true);

        try
        {
            // Nothing here cancels this token, so the download-all work is not stopped by this
            // controller.
            var ct = new CancellationTokenSource().Token;
            var currentUserPrefs = await AppDelegate.GetCurrentUserPrefs();

            var transferGroups = await AppDelegate.Database.GetTransferGroups(currentUserPrefs.UserEmail);
            // Stops if a download-all transfer group is already paused, waiting or in progress for
            // this user. The finally block still runs, so the button is re-enabled.
            if (transferGroups != null && transferGroups.FirstOrDefault(x => x.TransferType == (int)TransferType.DownloadAll && (x.Status == (int)TransferTaskStatus.Paused || x.Status == (int)TransferTaskStatus.Waiting || x.Status == (int)TransferTaskStatus.InProgress)) is not null)
            {
                SettingsWindowController.ShowInfoPopup(DesktopStrings.error, DesktopStrings.download_all_already_ongoing);
                return;
            }

            // The target is the default download folder joined with the stored space name, then
            // passed through GetUniqueFolderPath before the transfer task is recorded with it.
            var localPath = Path.Combine(currentUserPrefs.DefaultDownload, AppDelegate.AppSettings.Get("space_name", ""));
            localPath = UtilsDesktop.GetUniqueFolderPath(localPath);
            
            var taskId = await AppDelegate.Database.AddTransferTask("", TransferType.DownloadAll, false, -1, currentUserPrefs.UserEmail, null, null, null, localPath);
            // Passed to the download routine so it can announce queue changes through the
            // messenger.
            Action action = () => WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
            AppDelegate.OpenTransfersWindow();
            // Frees the other buttons during the long download below. The download-all button
            // itself stays disabled until finally runs the static callback.
            IsBusy = false;

            await UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder(ct, AppDelegate.AppSettings, AppDelegate.RestClient, AppDelegate.Database, AppDelegate.TransfersService, null, taskId, localPath, currentUserPrefs.UserEmail, action, null);
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("AccountViewController.DownloadAll", ex);
        }
        finally
        {
            IsBusy = false;
            _processingDownloadAll = false;
            _finishedProcessingDownloadAll?.Invoke();
        }
    }

    private void BtnEdit_Activated(object sender, EventArgs e)
    {
        if (IsBusy)
            return;

        IsBusy = true;

        try
        {
            var sessionId = AppDelegate.AppSettings.Get("session_id", "");
            // Same pattern as the subscription link, pointing at the profile page.
            var url = new NSUrl(AppDelegate.RestClient.GetBaseURL("account") + "v2/profile?sessionid=" + sessionId);
            NSWorkspace.SharedWorkspace.OpenUrl(url);
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("AccountViewController.Edit", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Has no IsBusy guard. Logout is started without awaiting it, and the settings window switches
    /// to the login view straight away.
    /// </summary>
    private void BtnLogout_Activated(object? sender, EventArgs? e)
    {
        try
        {
            AppDelegate.Logout().SafeFireAndForget();
            SettingsWindowController.SetViewController("LoginVC");
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("AccountVC.Logout", ex);
        }
    }
    #endregion
}
