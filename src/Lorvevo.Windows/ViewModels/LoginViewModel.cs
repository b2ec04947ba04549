/*
 * Drives the sign-in form. Edits to username or password clear any shown error and recompute
 * CanLogin, which is true only when both are non-empty. The login command sends the credentials
 * through App.RestClient with a fresh cancellation token. On success it notifies the settings
 * window and the app, records the user and stores the current user in the database; on failure it
 * picks an error message by status code. The register and forgot-password commands share the
 * IsBusy guard, and opening the register page cancels any login still in flight.
 */
using Lorvevo.Core.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Services;
using Lorvevo.Desktop.Resources;
using Microsoft.Maui.Controls;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace Lorvevo.Windows.ViewModels {
    public class LoginViewModel : BaseViewModel {

        string _username, _password, _errorMessage;
        bool _highlightError;
        bool _canLogin;

        public Command LoginCommand { get; private set; }
        public Command RegisterCommand { get; private set; }
        public Command ForgotPasswordCommand { get; private set; }

        public string Username {
            get { return _username; }
            set {
                SetProperty(ref _username, value);
                ErrorMessage = null;
                HighlightError = false;
                // Reads both properties, so either setter sees the other's current value; e.g.
                // Username "a" with Password null gives false, then Password "x" gives true.
                CanLogin = (!string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(Username));
            }
        }

        public string Password {
            get { return _password; }
            set {
                SetProperty(ref _password, value);
                ErrorMessage = null;
                HighlightError = false;
                CanLogin = (!string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(Username));
            }
        }

        public string ErrorMessage {
            get { return _errorMessage; }
            set { SetProperty(ref _errorMessage, value); }
        }

        public bool HighlightError {
            get { return _highlightError; }
            set { SetProperty(ref _highlightError, value); }
        }

        public bool CanLogin {
            get { return _canLogin; }
            set { SetProperty(ref _canLogin, value); }
        }

        public LoginViewModel()
            : base() {
            LoginCommand = new Command(() => OnLoginRequested().SafeFireAndForget());
            RegisterCommand = new Command(OnShowRegister);
            ForgotPasswordCommand = new Command(OpenForgotPassword);
            // Prefills from the saved user_email setting, defaulting to empty; going through the
            // setter also leaves CanLogin false while Password is still null.
            Username = App.AppSettings.Get<string>("user_email", "");
        }

        /// <summary>
        /// Lets the view hand over a new password; it goes through the Password setter, so the
        /// error is cleared and CanLogin recomputed.
        /// </summary>
        public void OnPasswordChanged(string newPassword) {
            try {
                Password = newPassword;
            }
            catch(Exception ex) {
                App.Analytics.LogException("LoginViewModel.OnPasswordChanged", ex);
            }
        }

        private async Task OnLoginRequested() {
            if(IsBusy || !CanLogin) return;
            IsBusy = true;

            try {
                // Without reuse this cancels any earlier login attempt, so only the newest
                // request's result is applied.
                var ct = GetCancellationToken();
                var response = await App.RestClient.Login(Username, Password, null, ct);
                // A superseded attempt, for example one cancelled by a newer login or by opening
                // the register page, returns without setting any message.
                if(ct.IsCancellationRequested)
                    return;
                if(response.Result) {
                    App.Analytics?.SetUserId(Username);
                    SettingsWindow.Instance.OnLoggedIn();
                    App.Instance.OnLoggedIn().SafeFireAndForget();
                    App.Analytics?.LogEvent("LoggedIn", new System.Collections.Generic.Dictionary<string, string>() { { "Username", Username } });
                    // The database update runs last, after the app-wide login handler has been
                    // started without being awaited.
                    await App.Database.UpdateCurrentUser(Username, Assembly.GetExecutingAssembly().Location);
                }
                else if(response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
                    ErrorMessage = DesktopStrings.login_wrong_user_pass;
                    HighlightError = true;
                }
                else if(response.StatusCode != System.Net.HttpStatusCode.OK && !Utils.IsInternetAvailable())
                    ErrorMessage = DesktopStrings.error_check_internet;
                else
                    ErrorMessage = Lorvevo.Utils.GetResponseErrorMessage<bool>(response);
            }
            catch(Exception ex) {
                App.Analytics.LogException("LoginViewModel.OnLoginRequested", ex);
            }
            finally {
                IsBusy = false;
            }
        }

        private void OpenForgotPassword() {
            if(IsBusy) return;
            IsBusy = true;

            try {
                App.OpenInShell(Links.forgot_pass);
                App.Analytics?.LogEvent("OpenForgotPassord");
            }
            catch(Exception ex) {
                App.Analytics.LogException("LoginViewModel.OpenForgotPassword", ex);
            }
            finally {
                IsBusy = false;
            }
        }

        private void OnShowRegister() {
            if(IsBusy) return;
            IsBusy = true;

            try {
                // Cancels a login in flight so its late response is dropped by the cancellation
                // check after the REST call.
                CancelCancellationToken();
                SettingsWindow.Instance.ShowRegisterPage();
                App.Analytics.LogEvent("ShowRegisterPage");
            }
            catch(Exception ex) {
                App.Analytics.LogException("LoginViewModel.OnShowRegister", ex);
            }
            finally {
                IsBusy = false;
            }
        }
    }
}
