/*
 * Lets the user edit their preferences in the settings window. Init loads the stored preferences
 * into bindable properties, the command handlers change those properties and set HasChanges, and
 * OnSave writes them back onto the preference object and persists it. When LaunchStartup changes,
 * saving also creates or deletes the startup shortcuts. ConfirmSaveChanges stores a callback and
 * shows a save-changes popup: Yes saves and then runs the callback, while No or closing the popup
 * runs it without saving.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using System.Windows.Forms;
using Lorvevo.Windows.Pages;

namespace Lorvevo.Windows.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        #region Fields

        /// <summary>
        /// Continuation stored by ConfirmSaveChanges. It is invoked only while the popup is
        /// showing, so a Yes or No that arrives after the popup is hidden does nothing.
        /// </summary>
        private Action _actionConfirmSaveChanges;

        /// <summary>
        /// Set by every edit handler and cleared only after OnSave reaches the end of a save
        /// without an exception.
        /// </summary>
        private bool _hasChanges;
        private bool _showIconStatus;
        private bool _launchStartup;
        private string _defaultDestination;
        private string _defaultDownload;
        private bool _showingPopupSaveChanges;

        #endregion

        #region Commands

        public Command CancelCommand { get; private set; }
        public Command SaveCommand { get; private set; }
        public Command EditDestinationCommand { get; private set; }
        public Command EditDownloadCommand { get; private set; }
        public Command ShowIconStatusCommand { get; private set; }
        public Command LaunchStartupCommand { get; private set; }
        public Command ClosePopupCommand { get; private set; }
        public Command NoPopupCommand { get; private set; }
        public Command YesPopupCommand { get; private set; }

        #endregion

        #region Binding

        public bool HasChanges
        {
            get => _hasChanges;
            set => SetProperty(ref _hasChanges, value);
        }
        public bool ShowIconStatus
        {
            get => _showIconStatus;
            set => SetProperty(ref _showIconStatus, value);
        }
        public bool LaunchStartup
        {
            get => _launchStartup;
            set => SetProperty(ref _launchStartup, value);
        }
        public string DefaultDestination
        {
            get => _defaultDestination;
            set => SetProperty(ref _defaultDestination, value);
        }
        public string DefaultDownload
        {
            get => _defaultDownload;
            set => SetProperty(ref _defaultDownload, value);
        }
        public bool ShowingPopupSaveChanges
        {
            get => _showingPopupSaveChanges;
            set => SetProperty(ref _showingPopupSaveChanges, value);
        }

        #endregion

        #region Constructor

        public SettingsViewModel()
        {
            CancelCommand = new Command(OnCancel);
            // OnSave catches and logs its own exceptions, so the fire-and-forget wrapper receives
            // a task that has already handled its errors.
            SaveCommand = new Command(() => OnSave().SafeFireAndForget());
            ShowIconStatusCommand = new Command(OnShowIconStatusTapped);
            LaunchStartupCommand = new Command(OnLaunchStartupTapped);
            EditDestinationCommand = new Command(OnEditDestination);
            EditDownloadCommand = new Command(OnEditDownload);
            // Closing the popup counts as No: the pending action still runs, without saving.
            ClosePopupCommand = new Command(OnNoPopup);
            NoPopupCommand = new Command(OnNoPopup);
            YesPopupCommand = new Command(() => OnYesPopup().SafeFireAndForget());

            // Loading runs fire-and-forget, so the bound properties keep their default values
            // until the stored preferences arrive.
            Init().SafeFireAndForget();
        }

        /// <summary>
        /// The action runs after either answer to the popup. Calling this again before an answer
        /// replaces the earlier action.
        /// </summary>
        public void ConfirmSaveChanges(Action action)
        {
            _actionConfirmSaveChanges = action;
            ShowingPopupSaveChanges = true;
        }

        private async Task OnYesPopup()
        {
            if (_showingPopupSaveChanges)
            {
                await OnSave();            
                // OnSave swallows its errors and returns early when IsBusy is set, so the callback
                // runs whether or not anything was actually saved.
                _actionConfirmSaveChanges.Invoke();
                ShowingPopupSaveChanges = false;
            }
        }

        private void OnNoPopup()
        {
            if (_showingPopupSaveChanges)
            {
                _actionConfirmSaveChanges.Invoke();
            }
            ShowingPopupSaveChanges = false;
        }

        #endregion


        /// <summary>
        /// Copies the four stored values without touching HasChanges, so a freshly loaded page
        /// reports no changes.
        /// </summary>
        private async Task Init()
        {
            Models.Database.UserPreferences prefs = await App.GetCurrentUserPrefs();
            DefaultDestination = prefs.DefaultDestination;
            DefaultDownload = prefs.DefaultDownload;
            ShowIconStatus = prefs.ShowIconStatus;
            LaunchStartup = prefs.LaunchStartup;
        }


        private void OnEditDestination()
        {
            try
            {
                var page = new AlbumSelectionPage();
                AlbumSelectionViewModel vm = (AlbumSelectionViewModel)page.DataContext;
                vm.SetNavigation(Navigation);
                vm.SetOnlyFolders();
                vm.EnableFolderSelection();
                // Fire-and-forget, so the page may be navigated to before its starting folder has
                // loaded.
                vm.SetStartingFolder(null).SafeFireAndForget();
                // If exactly one folder is picked, its label is appended with no separator, e.g.
                // "Albums/" + "Trips" gives "Albums/Trips". With zero or several folders the path
                // is used as given.
                vm.SetSelectedCallback((destinationPath, selectedAlbums, selectedFolders) =>
                {
                    if (selectedFolders.Count == 1)
                    {
                        destinationPath += selectedFolders[0].Label;
                    }
                    DefaultDestination = destinationPath;
                    HasChanges = true;
                });

                Navigation.Navigate(page);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("SettingsViewModel.OnEditDestination", ex);
            }
        }

        private async void OnEditDownload()
        {
            try
            {
                // The database lock is held while the modal dialog is open and is released in
                // finally even if the dialog throws.
                await App.Database.Lock();

                using FolderBrowserDialog folderDialog = new FolderBrowserDialog();
                // The result of ShowDialog is ignored. A new dialog starts with an empty
                // SelectedPath, so cancelling leaves it empty and no change is recorded.
                folderDialog.ShowDialog();

                if (!string.IsNullOrEmpty(folderDialog.SelectedPath))
                {
                    DefaultDownload = folderDialog.SelectedPath;
                    HasChanges = true;
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("SettingsViewModel.OnEditDownload", ex);
            }
            finally
            { 
                App.Database.Unlock();
            }
        }

        private void OnShowIconStatusTapped()
        {
            try
            {
                ShowIconStatus = !ShowIconStatus;
                HasChanges = true;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("SettingsViewModel.OnShowIconStatusTapped", ex);
            }
        }

        private void OnLaunchStartupTapped()
        {
            try
            {
                LaunchStartup = !LaunchStartup;
                HasChanges = true;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("SettingsViewModel.OnLaunchStartupTapped", ex);
            }
        }
        
        private void OnCancel()
        {
            try
            {
                // Closes the window without writing anything, so edits that were never saved do
                // not reach the stored preferences.
                CancelCancellationToken();
                SettingsWindow.Instance.Close();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("SettingsViewModel.OnCancel", ex);
            }
        }

        private async Task OnSave()
        {
            // Guards against overlapping saves: a second call made while one is awaiting returns
            // at once without doing anything.
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;
            try
            {
                Models.Database.UserPreferences prefs = await App.GetCurrentUserPrefs();
                // Compares the stored value with the edited one before the stored value is
                // overwritten below, so the shortcuts are only touched when the setting actually
                // changes.
                if (prefs.LaunchStartup != LaunchStartup)
                {
                    if (LaunchStartup)
                    {
                        App.CreateShortcut();
                    }
                    else
                    {
                        DeleteShortcuts();
                    }
                }

                prefs.DefaultDestination = DefaultDestination;
                prefs.DefaultDownload = DefaultDownload;
                prefs.ShowIconStatus = ShowIconStatus;
                prefs.LaunchStartup = LaunchStartup;
                // Takes no argument, so the edits above are made in place on the object returned
                // by GetCurrentUserPrefs.
                await App.SaveCurrentUserPrefs();

                HasChanges = false;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("SettingsViewModel.OnSave", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Checks both the all-users and the current-user startup folders, because a shortcut may
        /// exist in either one.
        /// </summary>
        private void DeleteShortcuts()
        {
            try
            {
                DeleteShortcut(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup));
                DeleteShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Startup));
            }
            catch (Exception ex)
            {
                App.Analytics?.LogException("SettingsViewModel.DeleteShortcuts", ex);
            }
        }

        /// <summary>
        /// Deletes folder\ShortcutName.lnk if it exists. A failed delete is ignored, so the second
        /// folder is still tried.
        /// </summary>
        private void DeleteShortcut(string folder)
        {
            var fi = new FileInfo(Path.Combine(folder, App.ShortcutName + ".lnk"));
            if (fi.Exists)
            {
                try
                {
                    fi.Delete();
                }
                catch { }
            }
        }
    }
}
