/*
 * Backs the account page of the settings window. The constructor wires each button command and
 * starts Init in the background. Init loads the subscription first and the storage use second,
 * because the space text and percentages read the total and the unlimited flag that the
 * subscription sets. The page also offers a download-all job, an update check and installer run,
 * links opened in the shell, the EULA page, close and logout. Two static fields let a newly
 * created page show that a download-all started from an earlier page is still being set up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using Lorvevo.Core.Resources;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Models.Rest;
using Lorvevo.Services;
using Lorvevo.Windows.Pages;
using Microsoft.Maui.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;

namespace Lorvevo.Windows.ViewModels
{
    /// <summary>
    /// All commands share IsBusy from the base view model, so while one of them runs, the commands
    /// that check it return at once.
    /// </summary>
    class AccountViewModel : BaseViewModel
    {
        public Command LogoutCommand { get; private set; }
        public Command SubscriptionsCommand { get; private set; }
        public Command SearchUpdateCommand { get; private set; }
        public Command UpdateCommand { get; private set; }
        public Command CloseCommand { get; private set; }
        public Command EulaCommand { get; private set; }
        public Command TermsCommand { get; private set; }
        public Command PrivacyCommand { get; private set; }
        public Command EditCommand { get; private set; }
        public Command ContactUsCommand { get; private set; }
        public Command DownloadAllCommand { get; private set; }
        public Command ClosePopupCommand { get; private set; }

        /// <summary>
        /// Total storage in the unit shown with the gigabyte suffix. It is set only in
        /// SetSubscription, from DiskSpace divided by 1024.
        /// </summary>
        private double _totalSpace;
        /// <summary>
        /// Stays null until the subscription has loaded, so the view can tell "not yet known" apart
        /// from false.
        /// </summary>
        private bool? _unlimitedAccount;
        private bool _searchingUpdate;
        private bool _showingAlreadyDownloadingAllPopup;
        private bool _downloading;
        // when another AccountViewModel is created but processing of download all files is still in progress
        private static bool _staticProcessingDownloadAll;
        // to notify the latest instance when a download all files process has finished
        private static Action _finishedProcessingDownloadAll;
        /// <summary>
        /// The per-instance copy of _staticProcessingDownloadAll that the view binds to.
        /// </summary>
        private bool _isProcessingDownloadAll;
        private bool _upToDate;
        private bool _initialized;
        private double _spaceUsed;

        /// <summary>
        /// Passes through to the shared MainTabViewModel instance, so every account page sees the
        /// same object.
        /// </summary>
        public MainTabViewModel MainTabVM
        {
            get { return MainTabViewModel.Instance; }
        }

        public string AppVersion
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format("{0}.{1} (build {2})", v.Major, v.Minor, v.Build);
            }
        }

        public bool? UnlimitedAccount
        {
            get { return this._unlimitedAccount; }
            set
            {
                SetProperty(ref this._unlimitedAccount, value);
            }
        }

        public bool SearchingUpdate
        {
            get { return this._searchingUpdate; }
            set
            {
                SetProperty(ref this._searchingUpdate, value);
                // ShowNewAvailable reads this value, so its change is raised here too.
                OnPropertyChanged("ShowNewAvailable");
            }
        }

        public bool ShowingAlreadyDownloadingAllPopup
        {
            get { return this._showingAlreadyDownloadingAllPopup; }
            set
            {
                SetProperty(ref this._showingAlreadyDownloadingAllPopup, value);
            }
        }

        public bool ShowNewAvailable
        {
            get
            {
                // True only when a newer build is known and no update search the user can see is
                // running.
                return !this.UpToDate && !this.SearchingUpdate;
            }
        }

        public bool Downloading
        {
            get { return this._downloading; }
            set
            {
                SetProperty(ref this._downloading, value);
            }
        }

        public bool IsProcessingDownloadAll
        {
            get { return this._isProcessingDownloadAll; }
            set
            {
                SetProperty(ref this._isProcessingDownloadAll, value);
            }
        }

        public bool UpToDate
        {
            get { return this._upToDate; }
            set
            {
                SetProperty(ref this._upToDate, value);
                OnPropertyChanged("ShowNewAvailable");
            }
        }

        public bool Initialized
        {
            get { return this._initialized; }
            set
            {
                SetProperty(ref this._initialized, value);
            }
        }

        public double SpaceUsed
        {
            get { return this._spaceUsed; }
            set
            {
                // The three derived texts below depend on SpaceUsed, so each needs its own change
                // notice.
                SetProperty(ref this._spaceUsed, value);
                OnPropertyChanged("SpaceUsedText");
                OnPropertyChanged("PercentageUsed");
                OnPropertyChanged("PercentageText");
            }
        }

        public string SpaceUsedText
        {
            get
            {
                // SpaceUsed is in gigabytes. Above 1024 it is shown in terabytes with one optional
                // decimal: 1536 gives "1.5" with the terabyte suffix, and 512 gives "512".
                double usedGiga = SpaceUsed;
                string usedSuf = DesktopStrings.account_gigabytes;
                if (usedGiga > 1024)
                {
                    usedGiga = usedGiga / 1024;
                    usedSuf = DesktopStrings.account_terabytes;
                }
                string leftStr = DesktopStrings.account_you_used + " " + usedGiga.ToString("0.#") + usedSuf + " " + DesktopStrings.account_of;
                // An unlimited account shows the unlimited label instead of a total. The total is
                // then converted with the same gigabyte-to-terabyte rule.
                if (UnlimitedAccount == true)
                    leftStr = leftStr + " " + DesktopStrings.account_unlimited_storage;
                else
                {
                    double totalGiga = this._totalSpace;
                    string totalSuf = DesktopStrings.account_gigabytes;
                    if (totalGiga > 1024)
                    {
                        totalGiga = totalGiga / 1024;
                        totalSuf = DesktopStrings.account_terabytes;
                    }
                    leftStr = leftStr + " " + totalGiga.ToString("0.#") + totalSuf;
                }

                return leftStr;
            }
        }

        public int PercentageUsed
        {
            get
            {
                // This is scaled by 1000, not 100, so it gives tenths of a percent: 5 used of 20
                // total gives 250. PercentageText below uses 100, so the same numbers give "25%".
                return (int)Math.Round(SpaceUsed / this._totalSpace * 1000, 0);
            }
        }

        public string PercentageText
        {
            get
            {
                return string.Format("{0}%", (int)Math.Round(SpaceUsed / this._totalSpace * 100, 0));
            }
        }

        public AccountViewModel()
        {
            // The async handlers are started with SafeFireAndForget, so a command returns at once
            // and does not wait for the task.
            LogoutCommand = new Command(() => { OnLogout().SafeFireAndForget(); });
            SubscriptionsCommand = new Command(OnSubscriptions);
            SearchUpdateCommand = new Command(() => { OnSearchUpdate().SafeFireAndForget(); });
            UpdateCommand = new Command(() => { OnUpdate().SafeFireAndForget(); });
            CloseCommand = new Command(OnClose);
            EulaCommand = new Command(OnEula);
            TermsCommand = new Command(OnTerms);
            PrivacyCommand = new Command(OnPrivacy);
            EditCommand = new Command(OnEdit);
            ContactUsCommand = new Command(OnContactUs);
            DownloadAllCommand = new Command(() => { OnDownloadAll().SafeFireAndForget(); });
            ClosePopupCommand = new Command(OnClosePopup);

            // Init is not awaited. The properties fill in later, and Initialized turns true once
            // subscription and storage are loaded.
            Init().SafeFireAndForget();
        }

        private async Task Init()
        {
            try
            {
                CancellationToken ct = GetCancellationToken();

                // Each new instance replaces the static callback with its own. When a download-all
                // finishes, only the most recently created page has its flag cleared.
                _finishedProcessingDownloadAll = new Action(() => { this.IsProcessingDownloadAll = false; });
                // This picks up a download-all that an earlier page started and that is still
                // being set up.
                this.IsProcessingDownloadAll = _staticProcessingDownloadAll;

                // The check uses the stored VersionAvailable first, so the page is right before
                // the online check further down finishes.
                CheckUpToDate();

                // The subscription must load before the storage. SetStorage raises the texts that
                // divide by _totalSpace and read UnlimitedAccount.
                await SetSubscription(ct);
                if (ct.IsCancellationRequested)
                    return;

                await SetStorage(ct);
                if (ct.IsCancellationRequested)
                    return;

                // OnSearchUpdate ignores manual requests until this flag is set.
                this.Initialized = true;

                // On récupère la possible mise à jour
                OnSearchUpdate(true).SafeFireAndForget();
            }
            catch (Exception e)
            {
                App.Analytics.LogException("AccountViewModel.Init", e);
            }
        }

        private void OnClosePopup()
        {
            ShowingAlreadyDownloadingAllPopup = false;
        }

        private void CheckUpToDate()
        {
            // A stored value of 0 means no newer build has been recorded, so the app counts as up
            // to date. Otherwise the running build is compared: build 120 against 125 is not up to
            // date.
            int versionAvailable = App.AppSettings.Get<int>("VersionAvailable");
            this.UpToDate = (versionAvailable == 0 || Assembly.GetExecutingAssembly().GetName().Version.Build >= versionAvailable);
        }

        private async Task SetSubscription(CancellationToken ct)
        {
            bool unlimited = false;

            // The request runs on the thread pool. The result comes back through the captured
            // local and _totalSpace, and is published to the bound properties only after the
            // await.
            await Task.Run(async () => // taskRunNoWarning
            {
                ResponseResultGeneric<SubscriptionResponse> result = await App.RestClient.GetSubscription(ct);
                if (ct.IsCancellationRequested)
                    return;

                // This keeps retrying until an OK response with a body arrives. It only sends a
                // new request while the internet check passes, and it leaves only through
                // cancellation.
                while (result?.Result == null || result.StatusCode != HttpStatusCode.OK)
                {
                    if (ct.IsCancellationRequested)
                        return;

                    if (Utils.IsInternetAvailable())
                    {
                        result = await App.RestClient.GetSubscription(ct);
                        if (ct.IsCancellationRequested)
                            return;
                    }
                }

                this._totalSpace = (double)result.Result.DiskSpace / 1024;
                // A total of zero is also treated as unlimited.
                unlimited = (result.Result.StorageType == StorageType.Unlimited || this._totalSpace == 0);
            });

            this.UnlimitedAccount = unlimited;
            // The total has changed, so the percentage text is raised here. SpaceUsed has not been
            // set yet at this point.
            OnPropertyChanged("PercentageText");
        }

        private async Task SetStorage(CancellationToken ct)
        {
            double spaceUsed = 0;

            await Task.Run(async () => // taskRunNoWarning
            {
                ResponseResultGeneric<StorageResponse> result = await App.RestClient.GetStorage(ct);
                if (ct.IsCancellationRequested)
                    return;

                // Unlike the subscription load, storage is retried only once. A second failure
                // leaves spaceUsed at 0.
                if (result?.Result == null || result.StatusCode != HttpStatusCode.OK)
                {
                    if (ct.IsCancellationRequested)
                        return;

                    if (Utils.IsInternetAvailable())
                    {
                        result = await App.RestClient.GetStorage(ct);
                        if (ct.IsCancellationRequested)
                            return;
                    }
                }

                // Bytes divided by 1024 three times gives gigabytes, the unit SpaceUsedText
                // expects. For example, 2147483648 bytes is 2.
                spaceUsed = (result?.Result?.TotalSpaceUsed ?? 0) / 1024d / 1024d / 1024d;
            });

            this.SpaceUsed = spaceUsed;
        }

        private async Task OnDownloadAll(bool silent = false)
        {
            // If another command has IsBusy set, this returns before the static flag is raised.
            if (IsBusy)
                return;
            IsBusy = true;

            // The static flag covers pages created later, and the instance flag updates this page.
            // Both are cleared in finally.
            _staticProcessingDownloadAll = true;
            this.IsProcessingDownloadAll = true;

            try
            {
                CancellationToken ct = new CancellationTokenSource().Token;

                UserPreferences userPrefs = await App.GetCurrentUserPrefs();
                var tasks = await App.Database.GetTransferGroups(userPrefs.UserEmail);
                // Only one download-all may be active. An existing one that is waiting, paused or
                // in progress shows the popup instead, and finally still clears the busy flag and
                // the processing flags.
                if (tasks != null && tasks.FirstOrDefault(x => x.TransferType == (int)TransferType.DownloadAll && (x.Status == (int)TransferTaskStatus.Waiting || x.Status == (int)TransferTaskStatus.Paused || x.Status == (int)TransferTaskStatus.InProgress)) != null)
                {
                    ShowingAlreadyDownloadingAllPopup = true;
                    return;
                }

                // Passed to the task builder so the transfers queue view hears about changes by
                // message, without a direct reference to it.
                Action updateQueueCallback = () =>
                {
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                };
                NotifyIconViewModel.Instance?.ShowTransfersCommand.Execute(null);

                // The target folder is the user's default download folder plus the space name.
                // GetUniqueFolderPath is called on it so an existing folder is not reused.
                string destinationPath = Path.Combine(userPrefs.DefaultDownload, App.AppSettings.Get<string>("space_name"));
                destinationPath = UtilsDesktop.GetUniqueFolderPath(destinationPath);

                // The task id returned here ties the file tasks built next to this download-all
                // group.
                int taskId = await App.Database.AddTransferTask("", TransferType.DownloadAll, false, -1, userPrefs.UserEmail, null, null, null, destinationPath);
                await UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder(ct, App.AppSettings, App.RestClient, App.Database, App.TransfersService, null,
                    taskId, destinationPath, userPrefs.UserEmail, updateQueueCallback, null, 0);
            }
            catch (Exception e)
            {
                App.Analytics.LogException("AccountViewModel.OnDownloadAll", e);
            }
            finally
            {
                IsBusy = false;

                _staticProcessingDownloadAll = false;
                // The callback belongs to the latest page, which may not be this one.
                _finishedProcessingDownloadAll?.Invoke();
            }
        }

        private async Task OnSearchUpdate(bool silent = false)
        {
            // A silent search skips the Initialized check. A manual one is ignored until Init has
            // finished, or while a visible search runs.
            if (SearchingUpdate || (!silent && !Initialized))
                return;

            // A silent search leaves SearchingUpdate false, so no progress is shown and
            // ShowNewAvailable stays driven by UpToDate alone.
            SearchingUpdate = !silent;

            try
            {
                CancellationToken ct = GetCancellationToken();

                ResponseResultGeneric<string> versionXmlResponse = await App.RestClient.GetLatestVersionXml(ct, "AppVersion.xml");
                // ProcessVersionXml runs only for an OK response with a body. CheckUpToDate then
                // reads the stored value, whether or not it was just updated.
                if (!ct.IsCancellationRequested && versionXmlResponse.StatusCode == HttpStatusCode.OK && versionXmlResponse.Result != null)
                    Utils.ProcessVersionXml(versionXmlResponse.Result);

                CheckUpToDate();
            }
            catch (Exception e)
            {
                App.Analytics.LogException("AccountViewModel.OnSearchUpdate", e);
            }
            finally
            {
                SearchingUpdate = false;
            }
        }

        private async Task OnUpdate()
        {
            if (IsBusy)
                return;
            // Downloading drives the progress display while the installer is fetched.
            Downloading = true;
            IsBusy = true;

            try
            {
                // Each run downloads into a new temporary subdirectory.
                string exePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ZensabexCloud.Win.exe");
                using (WebClient client = new WebClient())
                {
                    await client.DownloadFileTaskAsync(Utils.AppInstallerUrl, exePath); // taskRunNoWarning
                }

                FileInfo file = new FileInfo(exePath);
                if (file.Exists)
                {
                    // The downloaded installer is started and the app shuts down, but only if the
                    // file exists after the download.
                    Process.Start(exePath);

                    System.Windows.Application.Current.Shutdown();
                }
            }
            catch (Exception e)
            {
                App.Analytics.LogException("AccountViewModel.OnUpdate", e);
            }
            finally
            {
                Downloading = false;
                IsBusy = false;
            }
        }

        private void OnSubscriptions()
        {
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                string sessionId = App.AppSettings.Get<string>("session_id");
                // The account address is built from the RestClient base URL with the stored
                // session id as a query value. OnEdit uses the same pattern with the profile path.
                App.OpenInShell(App.RestClient.GetBaseURL("account") + "v2/subscription?sessionid=" + sessionId);
            }
            catch (Exception e)
            {
                App.Analytics.LogException("AccountViewModel.OnSubscriptions", e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnTerms()
        {
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                // Like the other link commands, a failure to open the shell is logged and IsBusy
                // is reset in finally.
                App.OpenInShell(Links.terms);
            }
            catch (Exception e)
            {
                App.Analytics.LogException("AccountViewModel.OnTerms", e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnContactUs()
        {
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                App.OpenInShell(Links.contact_us);
            }
            catch (Exception e)
            {
                App.Analytics.LogException("AccountViewModel.OnContactUs", e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnEdit()
        {
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                string sessionId = App.AppSettings.Get<string>("session_id");
                App.OpenInShell(App.RestClient.GetBaseURL("account") + "v2/profile?sessionid=" + sessionId);
            }
            catch (Exception e)
            {
                App.Analytics.LogException("AccountViewModel.OnEdit", e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnPrivacy()
        {
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                App.OpenInShell(Links.privacy);
            }
            catch (Exception e)
            {
                App.Analytics.LogException("AccountViewModel.OnPrivacy", e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnEula()
        {
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                // The EULA page's view model gets the settings window's frame navigation service
                // before navigation, so it can move within that same frame.
                EulaPage nPage = new EulaPage();
                NavigationService navServ = SettingsWindow.Instance.MainFrame.NavigationService;
                ((BaseViewModel)nPage.DataContext).SetNavigation(navServ);
                navServ.Navigate(nPage);
            }
            catch (Exception e)
            {
                App.Analytics.LogException("AccountViewModel.OnEula", e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnClose()
        {
            try
            {
                // The token is cancelled before the window closes. The cancellation checks in
                // Init, SetSubscription and SetStorage then return at their next check.
                CancelCancellationToken();
                SettingsWindow.Instance.Close();
            }
            catch (Exception e)
            {
                App.Analytics.LogException("AccountViewModel.OnClose", e);
            }
        }

        private async Task OnLogout()
        {
            try
            {
                // The settings window is told about the logout only after App.Logout completes. If
                // Logout throws, the exception is logged and OnLoggedOut is not called.
                await App.Logout();

                SettingsWindow.Instance.OnLoggedOut();
            }
            catch (Exception e)
            {
                App.Analytics.LogException("AccountViewModel.OnLogout", e);
            }
        }
    }
}
