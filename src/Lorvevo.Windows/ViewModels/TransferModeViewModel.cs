/*
 * Offers a choice between manual and automatic transfer modes and shows the help page for each
 * mode. Each choice opens the matching tab on the single SettingsWindow instance. Each help page
 * is shown in that window's main frame, and the frame's NavigationService is handed to the page's
 * view model before the page is navigated to, so the page and its view model use the same frame.
 */
using System;
using Microsoft.Maui.Controls;
using Lorvevo.Models.Database;
using Lorvevo.Windows.Pages;
using System.Windows.Navigation;

namespace Lorvevo.Windows.ViewModels
{
    class TransferModeViewModel : BaseViewModel
    {
        public Command ManualCommand { get; private set; }
        public Command AutoCommand { get; private set; }
        public Command HelpManualCommand { get; private set; }
        public Command HelpAutoCommand { get; private set; }

        public TransferModeViewModel()
        {
            ManualCommand = new Command(OnManual);
            AutoCommand = new Command(OnAutomatic);
            HelpManualCommand = new Command(OnHelpManual);
            HelpAutoCommand = new Command(OnHelpAuto);
        }

        private void OnManual()
        {
            // Manual mode maps to the Manual tab.
            SettingsWindow.Instance.OpenSettings(SettingsWindow.SettingsTab.Manual);
        }

        private void OnAutomatic()
        {
            // Automatic mode maps to the Backup tab rather than to a tab of its own name.
            SettingsWindow.Instance.OpenSettings(SettingsWindow.SettingsTab.Backup);
        }

        private void OnHelpManual()
        {
            try
            {
                var page = new HelpManualPage();
                // The cast assumes the page's DataContext derives from BaseViewModel. Any failure,
                // including this cast, is logged by the catch below.
                var nav = SettingsWindow.Instance.MainFrame.NavigationService;
                ((BaseViewModel)page.DataContext).SetNavigation(nav);

                nav.Navigate(page);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransferModeViewModel.OnHelpManual", ex);
            }
        }

        private void OnHelpAuto()
        {
            try
            {
                // Built the same way as the manual help page, but with the automatic-mode page.
                var page = new HelpAutoPage();
                var nav = SettingsWindow.Instance.MainFrame.NavigationService;
                ((BaseViewModel)page.DataContext).SetNavigation(nav);

                nav.Navigate(page);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransferModeViewModel.OnHelpAuto", ex);
            }
        }
    }
}
