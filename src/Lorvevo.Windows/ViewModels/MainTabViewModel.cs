/*
 * Drives the main window's tab strip. Each selection method marks one of the four Selected flags,
 * creates the matching page and navigates to it. When the outgoing page's view model reports
 * HasChanges, navigation is deferred into that view model's ConfirmSaveChanges callback. The
 * chosen page name is kept in a static field, so a new instance re-opens it once SetNavigation
 * supplies a navigation service. Construction also starts an asynchronous load of the user's name
 * and avatar, and afterwards asks the app to resume download tasks.
 */
using Lorvevo.Windows.Pages;
using Microsoft.Maui.Controls;
using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Navigation;

namespace Lorvevo.Windows.ViewModels
{
    class MainTabViewModel : BaseViewModel
    {
        #region Attributes
        /// <summary>
        /// This field is static, so it outlives any single instance. An empty value means no page
        /// has been chosen yet, and SetNavigation then falls back to backup preferences. It also
        /// serves as the "already on this page" guard in each selection method.
        /// </summary>
        static string _selectedPage = string.Empty;
        bool _backupPreferencesSelected = false;
        bool _manualTransfersSelected = false;
        bool _settingsSelected = false;
        bool _accountSelected = false;

        /// <summary>
        /// Holds the view model of the page last navigated to; the next tab switch inspects its
        /// HasChanges. While it is null, every type check fails and navigation happens directly.
        /// </summary>
        BaseViewModel _selectedViewModel = null;
        #endregion Attributes

        #region Properties

        /// <summary>
        /// Assigned in the constructor, so it refers to the most recently constructed instance.
        /// </summary>
        public static MainTabViewModel Instance { get; private set; }

        public Command BackupPreferencesCommand { get; private set; }
        public Command SettingsCommand { get; private set; }
        public Command AccountCommand { get; private set; }

        public Command ManualTransfersCommand { get; private set; }

        public Command MySpaceCommand { get; private set; }

        public bool BackupPreferencesSelected
        {
            get { return this._backupPreferencesSelected; }
            set { SetProperty(ref _backupPreferencesSelected, value); }
        }

        public bool ManualTransfersSelected
        {
            get { return this._manualTransfersSelected; }
            set { SetProperty(ref _manualTransfersSelected, value); }
        }

        public bool SettingsSelected
        {
            get { return this._settingsSelected; }
            set { SetProperty(ref _settingsSelected, value); }
        }

        public bool AccountSelected
        {
            get { return this._accountSelected; }
            set { SetProperty(ref _accountSelected, value); }
        }

        private string _avatarSource;

        public string AvatarSource
        {
            get { return _avatarSource; }
            set { SetProperty(ref _avatarSource, value); }
        }


        private string _userName;

        public string UserName
        {
            get
            { return _userName; }
            set
            {
                SetProperty(ref _userName, value);
            }
        }

        private string _spaceName;

        public string SpaceName
        {
            get { return _spaceName; }
            set
            {
                SetProperty(ref _spaceName, value);
            }
        }
        #endregion Properties

        #region Constructors
        public MainTabViewModel()
        {
            // The commands pass reload false, so clicking the tab that is already selected does
            // nothing.
            BackupPreferencesCommand = new Command(() => { OnSelectBackupPreferences(false); });
            SettingsCommand = new Command(() => { OnSelectSettings(false); });
            AccountCommand = new Command(() => { OnSelectAccount(false); });
            ManualTransfersCommand = new Command(() => { OnSelectManualTransfers(false); });
            MySpaceCommand = new Command(() => { OnMySpace(); });
            // Init is async void, so the constructor returns before the user info arrives.
            // Downloads resume only after GetUserInfo completes, and GetUserInfo swallows its own
            // exceptions, so resuming still runs when fetching user info fails.
            Instance = this;
            Init();
        }


        async void Init()
        {
            await GetUserInfo();
            await App.Instance.ResumeDownloadTasks();

        }

        #endregion Constructors

        #region Private Methods
        /// <summary>
        /// Runs once a navigation service is available. It passes reload true so the remembered
        /// page is rebuilt even though _selectedPage already names it. A name that matches none of
        /// the four branches navigates nowhere.
        /// </summary>
        public override void SetNavigation(NavigationService nav)
        {
            base.SetNavigation(nav);
            if (string.IsNullOrEmpty(_selectedPage) || _selectedPage.Equals("BackupPreferencesPage.xaml"))
            {
                OnSelectBackupPreferences(true);

            }
            else if (_selectedPage.Equals("SettingsPage.xaml"))
            {
                OnSelectSettings(true);

            } else if(_selectedPage.Equals("AccountPage.xaml"))
            {
                OnSelectAccount(true);

            } else if (_selectedPage.Equals("ManualTransfersPage.xaml"))
            {
                OnSelectManualTransfers(true);
            }
        }

        async Task GetUserInfo()
        {
            try
            {
                // The space name is read from local settings before the network call, so it is set
                // even when the request fails.
                SpaceName = App.AppSettings.Get("space_name", "");
                var cancellationToken = GetCancellationToken(false);
                var response = await App.RestClient.GetUserInfo(cancellationToken);
                // If the token was cancelled during the await, the response is discarded and the
                // displayed properties stay as they were.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                // Only a non-null result with status 200 updates the view. Any other outcome keeps
                // the previous UserName and AvatarSource.
                if (response?.Result != null && response.StatusCode == HttpStatusCode.OK)
                {
                    var userInfo = response.Result;
                    // Example: FirstName " Ana " and LastName null give "Ana " and then "Ana"
                    // after the final Trim. FirstName null and LastName "Lee" give "Lee". With
                    // both empty, the result is an empty string.
                    string userName = string.Empty;
                    if (!string.IsNullOrEmpty(userInfo.FirstName))
                    {
                        userName = userInfo.FirstName.Trim() + " ";
                    }
                    if (!string.IsNullOrEmpty(userInfo.LastName))
                    {
                        userName += userInfo.LastName.Trim();
                    }
                    this.UserName = userName.Trim();
                    if (!string.IsNullOrEmpty(userInfo.Avatars?.Default))
                    {
                        // The query suffix is appended verbatim to whatever default avatar URL the
                        // server returned.
                        this.AvatarSource = userInfo.Avatars.Default + "?default=2";
                    } else
                    {
                        // Cleared explicitly so that an avatar from an earlier load does not stay
                        // on screen.
                        this.AvatarSource = null;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so Init still goes on to resume
                // downloads.
                App.Analytics.LogException("MainTabViewModel.GetUserInfo", e);
            }
        }



        /// <summary>
        /// The selection flags and _selectedPage change immediately, before any save confirmation
        /// runs.
        /// </summary>
        public void OnSelectBackupPreferences(bool reload)
        {
            try
            {
                if (!reload && _selectedPage.Equals("BackupPreferencesPage.xaml"))
                {
                    return;
                }
                _selectedPage = "BackupPreferencesPage.xaml";
                BackupPreferencesSelected = true;
                SettingsSelected = false;
                AccountSelected = false;
                ManualTransfersSelected = false;
                BackupPreferencesPage page = new BackupPreferencesPage();
                // Assumes the page's DataContext derives from BaseViewModel. Otherwise the cast
                // throws, and the exception is logged below.
                var viewModel = (BaseViewModel)page.DataContext;
                // Hands the same navigation service to the new page's view model.
                viewModel.SetNavigation(this.Navigation);
                // Only SettingsViewModel is checked here, because the destination is the backup
                // preferences page itself.
                if (_selectedViewModel is SettingsViewModel && ((SettingsViewModel)_selectedViewModel).HasChanges)
                {
                    ((SettingsViewModel)_selectedViewModel).ConfirmSaveChanges(() =>
                    {
                        // When, and whether, this navigation runs is decided by
                        // ConfirmSaveChanges.
                        Navigation?.Navigate(page);
                    });
                }
                else
                {
                    Navigation?.Navigate(page);
                }
                // Updated right away, even while a confirmation is still pending, so the next
                // switch checks the new page's view model.
                _selectedViewModel = viewModel;
            }
            catch (Exception e)
            {
                App.Analytics.LogException("MainTabViewModel.OnSelectBackupPreferences", e);
            }
        }

        public void OnMySpace()
        {
            try
            {
                string sessionId = App.AppSettings.Get("session_id", "");
                // The pieces are joined without any escaping. Example: a space name "team" and
                // session id "abc" yield the private base URL followed by
                // "users/team/folders?sessionid=abc".
                App.OpenInShell(App.RestClient.GetBaseURL("private") + "users/" + SpaceName + "/folders?sessionid=" + sessionId);
                
            }
            catch (Exception e)
            {
                App.Analytics.LogException("MainTabViewModel.OnMySpace", e);
            }
        }


        public void OnSelectManualTransfers(bool reload)
        {
            try
            {
                if (!reload && _selectedPage.Equals("ManualTransfersPage.xaml"))
                {
                    return;
                }
                _selectedPage = "ManualTransfersPage.xaml";
                ManualTransfersSelected = true;
                SettingsSelected = false;
                AccountSelected = false;
                BackupPreferencesSelected = false;
                ManualTransfersPage page = new ManualTransfersPage();
                var viewModel = (BaseViewModel)page.DataContext;
                viewModel.SetNavigation(this.Navigation);

                // Either of the other editable view models may hold unsaved changes, so both are
                // checked in turn. The backup preferences one takes precedence.
                if (_selectedViewModel is BackupPreferencesViewModel && ((BackupPreferencesViewModel)_selectedViewModel).HasChanges)
                {
                    ((BackupPreferencesViewModel)_selectedViewModel).ConfirmSaveChanges(() =>
                    {
                        Navigation?.Navigate(page);
                    });
                }
                else  if (_selectedViewModel is SettingsViewModel && ((SettingsViewModel)_selectedViewModel).HasChanges)
                {
                    ((SettingsViewModel)_selectedViewModel).ConfirmSaveChanges(() =>
                    {
                        Navigation?.Navigate(page);
                    });
                }
                else
                {
                    Navigation?.Navigate(page);
                }
                _selectedViewModel = viewModel;
            }
            catch (Exception e)
            {
                App.Analytics.LogException("MainTabViewModel.OnSelectManualTransfers", e);
            }
        }


        void OnSelectSettings(bool reload)
        {
            try
            {
                if (!reload && _selectedPage.Equals("SettingsPage.xaml"))
                {
                    return;
                }
                _selectedPage = "SettingsPage.xaml";
                BackupPreferencesSelected = false;
                SettingsSelected = true;
                AccountSelected = false;
                ManualTransfersSelected = false;
                SettingsPage page = new SettingsPage();
                var viewModel = (BaseViewModel)page.DataContext;
                viewModel.SetNavigation(this.Navigation);
                // Only the backup preferences view model is checked for pending changes on the way
                // into settings.
                if (_selectedViewModel is BackupPreferencesViewModel && ((BackupPreferencesViewModel)_selectedViewModel).HasChanges)
                {
                    ((BackupPreferencesViewModel)_selectedViewModel).ConfirmSaveChanges(() =>
                    {
                        Navigation?.Navigate(page);
                    });
                }
                else
                {
                    Navigation?.Navigate(page);
                }
                _selectedViewModel = viewModel;
            }
            catch (Exception e)
            {
                App.Analytics.LogException("MainTabViewModel.OnSelectSettings", e);
            }
        }


        void OnSelectAccount(bool reload)
        {
            try
            {
                if (!reload && _selectedPage.Equals("AccountPage.xaml"))
                {
                    return;
                }
                _selectedPage = "AccountPage.xaml";
                BackupPreferencesSelected = false;
                SettingsSelected = false;
                AccountSelected = true;
                ManualTransfersSelected = false;
                AccountPage page = new AccountPage();
                // Same confirmation order as for manual transfers: backup preferences first, then
                // settings.
                if (_selectedViewModel is BackupPreferencesViewModel && ((BackupPreferencesViewModel)_selectedViewModel).HasChanges)
                {
                    ((BackupPreferencesViewModel)_selectedViewModel).ConfirmSaveChanges(() =>
                    {
                        Navigation?.Navigate(page);
                    });
                }
                else if (_selectedViewModel is SettingsViewModel && ((SettingsViewModel)_selectedViewModel).HasChanges)
                {
                    ((SettingsViewModel)_selectedViewModel).ConfirmSaveChanges(() =>
                    {
                        Navigation?.Navigate(page);
                    });
                }
                else
                {
                    Navigation?.Navigate(page);
                }
                // The view model is read from the page's DataContext after navigation is
                // requested, not before as in the other methods.
                _selectedViewModel = (BaseViewModel)page.DataContext;
            }
            catch (Exception e)
            {
                App.Analytics.LogException("MainTabViewModel.OnSelectAccount", e);
            }
        }

        #endregion Private Methods
    }
}
