/*
 * Holds what the welcome page shows after a registration, and two actions on it. SetExtraData
 * copies the three values out of the dictionary, and any missing key leaves its property null.
 * Next hands control to SettingsWindow.Instance.OnLoggedIn. Open passes WebAddress to the shell.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;

namespace Lorvevo.Windows.ViewModels
{
    /// <summary>
    /// Welcome page after a registration: shows the e-mail, the space and its web address sent by
    /// RegisterViewModel (keys USERNAME, SPACENAME, WEB_ADDRESS); Next goes on as after a login.
    /// </summary>
    class AccountCreatedViewModel : BaseViewModel
    {
        private string _userName;
        private string _spaceName;
        private string _webAddress;

        public Command NextCommand { get; private set; }

        public Command OpenAddressCommand { get; private set; }

        public string UserName
        {
            get => _userName;
            set => SetProperty(ref _userName, value);
        }

        public string SpaceName
        {
            get => _spaceName;
            set => SetProperty(ref _spaceName, value);
        }

        public string WebAddress
        {
            get => _webAddress;
            set => SetProperty(ref _webAddress, value);
        }

        public AccountCreatedViewModel()
        {
            // The lambda reads SettingsWindow.Instance only when the command runs, not when the
            // view model is built.
            NextCommand = new Command(() => SettingsWindow.Instance.OnLoggedIn());
            OpenAddressCommand = new Command(OnOpenAddress);
        }

        public override void SetExtraData(Dictionary<string, string> extraData)
        {
            UserName = extraData.GetValueOrDefault("USERNAME");
            SpaceName = extraData.GetValueOrDefault("SPACENAME");
            WebAddress = extraData.GetValueOrDefault("WEB_ADDRESS");
        }

        private void OnOpenAddress()
        {
            // Any exception from the shell launch is logged to analytics and swallowed, so the
            // command never throws back into the binding that ran it.
            try
            {
                App.OpenInShell(WebAddress);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("AccountCreatedViewModel.OnOpenAddress", ex);
            }
        }
    }
}
