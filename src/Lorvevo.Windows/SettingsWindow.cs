/*
 * Hosts one lazily created window whose frame swaps between the login, onboarding,
 * account-created, register, tabbed settings, manual upload and album-download pages. Each public
 * entry method navigates the frame. Entries that need a session first read the stored session id
 * and show the login page when it is empty. Page view models are taken from each page's
 * DataContext and set up around navigation. Exceptions from these steps are logged through
 * analytics and not rethrown, while moving or deactivating the window broadcasts a message through
 * the weak-reference messenger.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Windows.Pages;
using Lorvevo.Windows.ViewModels;

namespace Lorvevo.Windows
{
    public partial class SettingsWindow : Window
    {
        #region Singleton

        /// <summary>
        /// Backing field for the singleton: null until Instance is first read, and null again after
        /// ClearInstance.
        /// </summary>
        private static SettingsWindow? _instance;

        public static SettingsWindow Instance
        {
            // Builds the window on the first read, then returns that same object until
            // ClearInstance resets the field.
            get { return _instance ??= new SettingsWindow(); }
        }

        #endregion

        public static void ClearInstance()
        {
            // Only drops the stored reference, so the next read of Instance constructs a new
            // window.
            _instance = null;
        }

        /// <summary>
        /// Vérifie si la page actuelle est LoginPage
        /// </summary>
        public bool IsShowingLoginPage()
        {
            // The null-conditional chain yields null when the frame or its source is missing, and
            // comparing with true turns that into false.
            return MainFrame?.Source?.OriginalString.Contains("LoginPage") == true;
        }

        /// <summary>
        /// Only Manual and Backup change the selected tab in OpenSettings; Settings, Account and
        /// None open the tabbed page with its default selection.
        /// </summary>
        public enum SettingsTab
        {
           Backup,
           Manual,
           Settings,
           Account,
           None
        }
        /// <summary>
        /// Private, so callers can only get the window through Instance.
        /// </summary>
        private SettingsWindow()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        public void OnLoggedIn()
        {
            try
            {
                // A missing or empty onboarding_shown value means onboarding comes first, and any
                // non-empty value skips straight to the tabbed page.
                if (string.IsNullOrEmpty(App.AppSettings.Get<string>("onboarding_shown")))
                {
                    MainFrame.Navigate(new Uri("Pages/OnBoardingPage.xaml", UriKind.Relative));
                }
                else
                {
                    // A fresh tabbed page is built on every login rather than reused.
                    var mainPage = new MainTabbedPage();
                    MainFrame.Navigate(mainPage);
                }
            }
            catch (Exception e)
            {
                App.Analytics.LogException($"{nameof(SettingsWindow)}.{nameof(OnLoggedIn)}", e);
            }
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            // Other components can follow window moves without the window holding references to
            // them.
            WeakReferenceMessenger.Default.Send(new SettingsWindowLocationChangedMessage());
        }

        public void OnAccountCreated(Dictionary<string, string> extraData)
        {
            try
            {
                var accountCreatedPage = new AccountCreatedPage();
                ((BaseViewModel)accountCreatedPage.DataContext).SetExtraData(extraData);
                MainFrame.Navigate(accountCreatedPage);
            }
            catch (Exception e)
            {
                App.Analytics.LogException($"{nameof(SettingsWindow)}.{nameof(OnAccountCreated)}", e);
            }
        }

        public void OnLoggedOut()
        {
            try
            {
                MainFrame.Navigate(new Uri("Pages/LoginPage.xaml", UriKind.Relative));
            }
            catch (Exception e)
            {
                App.Analytics.LogException($"{nameof(SettingsWindow)}.{nameof(OnLoggedOut)}", e);
            }
        }

        public void OpenSettings(SettingsTab tab = SettingsTab.None)
        {
            try
            {
                // session_id defaults to an empty string, so a missing id and an empty id both
                // lead to the login page. The same guard appears in OpenManualMode and
                // OpenDownloadMode.
                var sessionId = App.AppSettings.Get("session_id", "");
                if (string.IsNullOrEmpty(sessionId))
                {
                    MainFrame.Navigate(new Uri("Pages/LoginPage.xaml", UriKind.Relative));
                    return;
                }

                var mainPage = new MainTabbedPage();
                // The tab choice is applied on the view model before navigating, so the page
                // arrives with that tab already selected.
                if (tab == SettingsTab.Manual)
                {
                    var mainTabViewModel = (MainTabViewModel)mainPage.DataContext;
                    mainTabViewModel.OnSelectManualTransfers(true);
                }
                if (tab == SettingsTab.Backup)
                {
                    var mainTabViewModel = (MainTabViewModel)mainPage.DataContext;
                    mainTabViewModel.OnSelectBackupPreferences(true);
                }
                MainFrame.Navigate(mainPage);
            }
            catch (Exception e)
            {
                App.Analytics.LogException($"{nameof(SettingsWindow)}.{nameof(OpenSettings)}", e);
            }
        }

        public void OpenManualMode(List<ExplorerUploadRequests>? requests = null)
        {
            try
            {
                var sessionId = App.AppSettings.Get("session_id", "");
                if (string.IsNullOrEmpty(sessionId))
                {
                    MainFrame.Navigate(new Uri("Pages/LoginPage.xaml", UriKind.Relative));
                    return;
                }

                var page = new ManualModePage();
                var model = (ManualModeViewModel)page.DataContext;
                // Hands the view model the frame's navigation service, so it can move between
                // pages itself.
                model.SetNavigation(MainFrame.NavigationService);
                MainFrame.Navigate(page);
                // Requests are passed after Navigate, and a null list is passed through unchanged.
                model.SetUploadRequests(requests);
            }
            catch (Exception e)
            {
                App.Analytics.LogException($"{nameof(SettingsWindow)}.{nameof(OpenManualMode)}", e);
            }
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            // Sent each time the window loses focus, the same way location changes are announced.
            WeakReferenceMessenger.Default.Send(new SettingsWindowDeactivatedMessage());
        }

        public void OpenDownloadMode(List<ExplorerUploadRequests>? requests = null)
        {
            try
            {
                var sessionId = App.AppSettings.Get("session_id", "");
                if (string.IsNullOrEmpty(sessionId))
                {
                    MainFrame.Navigate(new Uri("Pages/LoginPage.xaml", UriKind.Relative));
                    return;
                }

                var page = new AlbumSelectionPage();
                var model = (AlbumSelectionViewModel)page.DataContext;
                model.SetShowTitleBar(DesktopStrings.album_selection_select_download);
                model.EnableFolderSelection();
                model.EnableMultiSelection();
                model.SetNavigation(MainFrame.NavigationService);
                // This call is not awaited, so navigation goes ahead while the starting folder
                // loads, and its outcome never reaches this method's catch block.
                model.SetStartingFolder().SafeFireAndForget();
                model.SetDontCloseOnOk();
                // Runs when the user confirms in the picker. It builds a downloads page from the
                // chosen source path, albums and folders, gives it the frame's navigation service,
                // and navigates there. The picker itself is shown by the Navigate call below.
                model.SetSelectedCallback(async (sourcePath, selectedAlbums, selectedFolders) =>
                {
                    var page = new ManualDownloadsPage();
                    var model = (ManualDownloadsViewModel)page.DataContext;
                    model.SetSelectedAlbums(selectedAlbums);
                    model.SetSelectedFolders(selectedFolders);
                    model.SetSourcePath(sourcePath);
                    model.SetNavigation(MainFrame.NavigationService);
                    MainFrame.Navigate(page);
                });
                MainFrame.Navigate(page);
            }
            catch (Exception e)
            {
                App.Analytics.LogException($"{nameof(SettingsWindow)}.{nameof(OpenDownloadMode)}", e);
            }
        }

        public void ShowRegisterPage()
        {
            try
            {
                // Registration needs no session check, unlike the settings and transfer entries.
                MainFrame.Navigate(new Uri("Pages/RegisterPage.xaml", UriKind.Relative));
            }
            catch (Exception e)
            {
                App.Analytics.LogException($"{nameof(SettingsWindow)}.{nameof(ShowRegisterPage)}", e);
            }
        }
    }
}
