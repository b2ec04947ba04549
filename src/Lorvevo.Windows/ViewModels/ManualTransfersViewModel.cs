/*
 * Drives the manual-transfers page. The upload and download buttons open the matching modes on the
 * settings window, and help navigates that window's main frame to the manual help page. A no-files
 * popup is shown whenever a NoFilesFoundToDownloadMessage is received, and ClosePopupCommand hides
 * it.
 */
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;
using Lorvevo.Windows.Pages;
using System;
using Command = Microsoft.Maui.Controls.Command;

namespace Lorvevo.Windows.ViewModels
{
    internal class ManualTransfersViewModel : BaseViewModel
    {
        private bool _showingNoFilesPopup;

        public bool ShowingNoFilesPopup
        {
            get { return _showingNoFilesPopup; }
            set { SetProperty(ref _showingNoFilesPopup, value); }
        }

        public Command UploadCommand { get; private set; }

        public Command DownloadCommand { get; private set; }

        public Command HelpCommand { get; private set; }

        public Command ClosePopupCommand { get; private set; }


        public ManualTransfersViewModel()
        {
            UploadCommand = new Command(OnUpload);

            DownloadCommand = new Command(OnDownload);

            HelpCommand = new Command(OnHelp);

            ClosePopupCommand = new Command(OnClosePopup);

            // WeakReferenceMessenger holds this recipient weakly. The registration made here
            // raises the popup for each message received while the instance is alive.
            WeakReferenceMessenger.Default.Register<NoFilesFoundToDownloadMessage>(this, (r, m) =>
            {
                ShowingNoFilesPopup = true;
            });
        }

        private void OnUpload()
        {
            SettingsWindow.Instance.OpenManualMode();
            App.Analytics.LogEvent("ManualUpload");
        }

        private void OnDownload()
        {
            SettingsWindow.Instance.OpenDownloadMode();
            App.Analytics?.LogEvent("ManualDownload");
        }

        private void OnClosePopup()
        {
            ShowingNoFilesPopup = false;
        }

        private void OnHelp()
        {
            try
            {
                HelpManualPage helpPage = new HelpManualPage();
                // The main frame's NavigationService is handed to the help page's view model
                // before the page is navigated to. This cast requires that page's DataContext to
                // be a BaseViewModel.
                System.Windows.Navigation.NavigationService navigationService = SettingsWindow.Instance.MainFrame.NavigationService;
                ((BaseViewModel)helpPage.DataContext).SetNavigation(navigationService);
                navigationService.Navigate(helpPage);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("ManualTransfersViewModel.OnHelp", ex);
            }
        }
    }
}
