/*
 * Backs the registration form. Editing the credentials clears any shown error and recomputes
 * CanRegister. RegisterCommand starts OnRegister without awaiting it. OnRegister validates
 * locally, checks connectivity, picks a language and registers through the REST client. On success
 * it logs in with the same credentials, shows the welcome popup, starts the app's logged-in flow
 * and records the current user in the database. Failures are reported through ErrorMessage and the
 * two highlight flags. Cancel cancels the shared token and returns the settings window to its
 * logged-out state.
 */
using Lorvevo.Core.Resources;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Auth;
using System;
using System.Reflection;
using System.Net;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Globalization;
using Command = Microsoft.Maui.Controls.Command;

namespace Lorvevo.Windows.ViewModels
{
    internal class RegisterViewModel : BaseViewModel
    {
        private string _username;
        private string _password;
        private string _passwordConfirm;
        private bool _subscribe;
        private bool _acceptTerms;
        private string _errorMessage;
        private bool _highlightEmailError;
        private bool _highlightPasswordError;
        private bool _canRegister;
        
        public Command SubscribeCommand { get; private set; }

        public Command AcceptTermsCommand { get; private set; }

        public Command RegisterCommand { get; private set; }

        public Command CancelCommand { get; private set; }

        public Command TermsCommand { get; private set; }

        /// <summary>
        /// Every assignment clears the email highlight and the error and recomputes CanRegister,
        /// even when the value is unchanged.
        /// </summary>
        public string Username
        {
            get { return _username; }
            set
            {
                SetProperty(ref _username, value);
                HighlightEmailError = false;
                ErrorMessage = null;
                UpdateCanRegister();
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                SetProperty(ref _password, value);
                HighlightPasswordError = false;
                ErrorMessage = null;
                UpdateCanRegister();
            }
        }

        /// <summary>
        /// Clears the password highlight, as Password does, so a mismatch error disappears as soon
        /// as either field is edited.
        /// </summary>
        public string PasswordConfirm
        {
            get { return _passwordConfirm; }
            set
            {
                SetProperty(ref _passwordConfirm, value);
                HighlightPasswordError = false;
                ErrorMessage = null;
                UpdateCanRegister();
            }
        }

        /// <summary>
        /// Subscribe does not affect CanRegister; it is only sent with the registration request.
        /// </summary>
        public bool Subscribe
        {
            get { return _subscribe; }
            set { SetProperty(ref _subscribe, value); }
        }

        /// <summary>
        /// Accepting the terms is one of the conditions for CanRegister.
        /// </summary>
        public bool AcceptTerms
        {
            get { return _acceptTerms; }
            set
            {
                SetProperty(ref _acceptTerms, value);
                UpdateCanRegister();
            }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { SetProperty(ref _errorMessage, value); }
        }

        public bool HighlightEmailError
        {
            get { return _highlightEmailError; }
            set { SetProperty(ref _highlightEmailError, value); }
        }

        public bool HighlightPasswordError
        {
            get { return _highlightPasswordError; }
            set { SetProperty(ref _highlightPasswordError, value); }
        }

        public bool CanRegister
        {
            get { return _canRegister; }
            set { SetProperty(ref _canRegister, value); }
        }

        public RegisterViewModel()
        {
            SubscribeCommand = new Command(() =>
            {
                Subscribe = !Subscribe;
            });

            AcceptTermsCommand = new Command(() =>
            {
                AcceptTerms = !AcceptTerms;
            });

            RegisterCommand = new Command(() =>
            {
                // OnRegister returns a Task that is started and not awaited, so the command
                // returns immediately.
                OnRegister().SafeFireAndForget();
            });

            CancelCommand = new Command(OnCancel);

            TermsCommand = new Command(OnTerms);
        }

        /// <summary>
        /// Shares IsBusy with OnRegister, so tapping the terms link while a registration is running
        /// does nothing.
        /// </summary>
        private void OnTerms()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            try
            {
                App.OpenInShell(Links.terms);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("RegisterViewModel.OnTerms", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Only emptiness is checked here. Example: Username "a", Password "x", an empty
        /// confirmation and AcceptTerms true give false. Email format and password match are
        /// checked later, in OnRegister.
        /// </summary>
        private void UpdateCanRegister()
        {
            try
            {
                CanRegister = !String.IsNullOrEmpty(Username) && !String.IsNullOrEmpty(Password) && !String.IsNullOrEmpty(PasswordConfirm) && AcceptTerms;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("RegisterViewModel.UpdateCanRegister", ex);
            }
        }

        /// <summary>
        /// The value goes through the property setter, so error clearing and the CanRegister update
        /// still run.
        /// </summary>
        public void OnPasswordChanged(String newPassword)
        {
            Password = newPassword;
        }

        public void OnPasswordConfirmChanged(String newPasswordConfirm)
        {
            PasswordConfirm = newPasswordConfirm;
        }

        /// <summary>
        /// The token is cancelled before leaving, so an in-flight registration stops at its next
        /// cancellation check without changing the UI.
        /// </summary>
        private void OnCancel()
        {
            try
            {
                CancelCancellationToken();
                SettingsWindow.Instance.OnLoggedOut();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("RegisterViewModel.OnCancel", ex);
            }
        }

        /// <summary>
        /// Checks run in order: CanRegister, email format, password match, then connectivity. Each
        /// failure sets its error and returns, and finally always resets IsBusy.
        /// </summary>
        private async Task OnRegister()
        {
            if (IsBusy || !CanRegister)
            {
                return;
            }

            IsBusy = true;
            try
            {
                if (!Lorvevo.Utils.IsValidEmail(Username))
                {
                    ErrorMessage = Errors.error_82;
                    HighlightEmailError = true;
                    return;
                }

                // The passwords must match exactly, with case counted.
                if (!Password.Equals(PasswordConfirm))
                {
                    ErrorMessage = DesktopStrings.register_password_mismatch;
                    HighlightPasswordError = true;
                    return;
                }

                if (!Utils.IsInternetAvailable())
                {
                    ErrorMessage = DesktopStrings.error_check_internet;
                    return;
                }

                // Only Spanish, French, German and Italian are passed through; any other language
                // becomes "en". Example: a "de-CH" UI culture sends "de", and "pt-BR" sends "en".
                String language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
                if (!language.Equals("es") && !language.Equals("fr") && !language.Equals("de") && !language.Equals("it"))
                {
                    language = "en";
                }

                // One token covers both the register and the login call. It is checked after each
                // await, so cancelling throws away any later result.
                var ct = GetCancellationToken();
                ResponseResultGeneric<RegisterResponse> response = await App.RestClient.RegisterUser(Username, Password, Subscribe, language, ct);
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                // Success requires HTTP 201 Created and a non-null result. Any other response
                // shows the server's error message, and error code 81 also highlights the email
                // field.
                if (response.StatusCode == HttpStatusCode.Created && response.Result != null)
                {
                    //LOGIN automatique a la fin de l'enregistrement pour eviter d'avoir a se connecter une seconde fois
                    var response_login = await App.RestClient.Login(Username, Password, null ,ct);
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }

                    if (response_login.Result)
                    {
                        // Carries the username, space name and web address to the welcome popup.
                        var parameters_success = new System.Collections.Generic.Dictionary<String, String>
                        {
                            { "USERNAME", Username },
                            { "SPACENAME", response.Result.SpaceName},
                             { "WEB_ADDRESS", response.Result.PrivateURL}
                        };

                        //WELCOME POPUP 
                        SettingsWindow.Instance.OnAccountCreated(parameters_success);

                        // The logged-in flow is started without awaiting. The database then stores
                        // the username together with the executing assembly's location.
                        App.Instance.OnLoggedIn().SafeFireAndForget();
                        await App.Database.UpdateCurrentUser(Username, Assembly.GetExecutingAssembly().Location);
                    }
                    else
                    {
                        // Reached when registration succeeded but the automatic login did not, so
                        // the account exists while the user stays signed out.
                        ErrorMessage = DesktopStrings.error_something_wrong;
                    }
                }
                else
                {
                    ErrorMessage = response.GetResponseErrorMessage();
                    if (response.ErrorCode == 81)
                    {
                        HighlightEmailError = true;
                    }
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("RegisterViewModel.OnRegister", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

    }
}
