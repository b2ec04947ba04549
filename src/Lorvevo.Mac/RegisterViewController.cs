/*
 * Sign-up form that keeps the register button disabled until the terms box is checked and all
 * three text fields are non-empty, then on click checks the e-mail format, the password match and
 * connectivity before calling the server. Every field edit and every change of the terms box goes
 * through CheckCanRegister, which also clears the error label. A registration that returns HTTP
 * Created with a result is followed by a login with the same credentials. Only if that login
 * succeeds is the current user stored, the account-created page pushed and given the new space,
 * and backup services started. IsBusy and the button's loading state bracket the whole attempt and
 * are reset in finally, even on an early return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using AppKit;
using Foundation;
using ObjCRuntime;
using Lorvevo.Core.Resources;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Models.Auth;
using Lorvevo.Services;

namespace Lorvevo.Mac
{
    [Register("RegisterViewController")]
    public class RegisterViewController : BaseViewController
    {

        /// <summary>
        /// Casts the base view, so this throws InvalidCastException if the loaded view is not a
        /// RegisterView.
        /// </summary>
        public new RegisterView View => (RegisterView)base.View;

        public RegisterViewController(NativeHandle handle) : base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public RegisterViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        /// <summary>
        /// Loads the view from the nib named "RegisterView" in the main bundle; all three
        /// constructors call Initialize, which is empty.
        /// </summary>
        public RegisterViewController() : base("RegisterView", NSBundle.MainBundle)
        {
            Initialize();
        }

        void Initialize()
        {
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            lblTitle.StringValue = DesktopStrings.desktop_register_title;
            lblSubtitle.StringValue = DesktopStrings.register_title;

            txtEmail.SetPlaceholder(DesktopStrings.login_email);
            txtPassword.SetPlaceholder(DesktopStrings.login_password);
            txtConfirmPassword.SetPlaceholder(DesktopStrings.register_password_confirm);

            // All three fields share one handler, so the button state is recomputed on every edit
            // in any of them.
            txtEmail.Changed += InputTextChanged;
            txtPassword.Changed += InputTextChanged;
            txtConfirmPassword.Changed += InputTextChanged;

            lblNewsletter.StringValue = DesktopStrings.register_subscribe;

            btnCancel.SetText(DesktopStrings.cancel);
            btnCancel.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
            btnCancel.Activated += BtnCancel_Activated;

            btnRegister.SetText(DesktopStrings.desktop_register_register);
            btnRegister.Activated += BtnRegister_Activated;

            btnTerms.Setup(DesktopStrings.register_read_conditions, "FinalSix-Book", 12, LorvevoColors.TextButtonForegroundColor, -1);
            btnTerms.Enabled = true;
            btnTerms.Activated += BtnTerms_Activated;

            // The newsletter starts opted in and the terms start unchecked, so the button begins
            // disabled.
            checkBoxNewsletter.Checked = true;
            checkBoxTerms.Checked = false;

            checkBoxTerms.CheckedChanged += CheckBoxTerms_CheckedChanged;

            // Run once here because no Changed event fires for the fields' initial contents.
            CheckCanRegister();
        }

        void InputTextChanged(object sender, EventArgs e)
        {
            CheckCanRegister();
        }

        void CheckBoxTerms_CheckedChanged(object sender, bool e)
        {
            CheckCanRegister();
        }

        void CheckCanRegister()
        {

            // Only emptiness is tested here, and format and matching wait for the click. For
            // example, with terms checked, e-mail "a" and both passwords "x", the button is
            // enabled.
            btnRegister.IsDisabled = !checkBoxTerms.Checked ||
                string.IsNullOrEmpty(txtEmail.StringValue) ||
                string.IsNullOrEmpty(txtPassword.StringValue) ||
                string.IsNullOrEmpty(txtConfirmPassword.StringValue);

            // Any edit or terms toggle clears the message left by a previous attempt.
            lblError.StringValue = string.Empty;
        }

        void BtnTerms_Activated(object sender, EventArgs e)
        {
            // Hands the terms link to NSWorkspace, which opens it in the system's default handler.
            var url = new NSUrl(Links.terms);
            NSWorkspace.SharedWorkspace.OpenUrl(url);
        }

        async void BtnRegister_Activated(object sender, EventArgs e)
        {
            // Stops a second click while a request is in flight, and an activation while the
            // button is disabled. This return comes before try, so it leaves IsBusy and the
            // loading state as they are.
            if (IsBusy || btnRegister.IsDisabled) return;
            btnRegister.IsLoading = true;
            IsBusy = true;
            try
            {
                // Each failed check writes a message and returns, and finally still runs, so the
                // button leaves its loading state.
                if (!Lorvevo.Utils.IsValidEmail(txtEmail.StringValue))
                {
                    lblError.StringValue = Errors.error_82;
                    return;
                }

                // Equals compares ordinally and is case-sensitive, so "Abc" and "abc" count as a
                // mismatch.
                if (!txtPassword.StringValue.Equals(txtConfirmPassword.StringValue))
                {
                    lblError.StringValue = DesktopStrings.register_password_mismatch;
                    return;
                }

                if (!Utils.IsInternetAvailable())
                {
                    lblError.StringValue = DesktopStrings.error_check_internet;
                    return;
                }

                // The server only ever gets es, fr, de, it or en. A UI culture of pt-BR gives
                // "pt", which falls back to "en".
                var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
                if (!language.Equals("es") && !language.Equals("fr") && !language.Equals("de") && !language.Equals("it"))
                {
                    language = "en";
                }

                var cancellationToken = GetCancellationToken();
                var response = await AppDelegate.RestClient.RegisterUser(txtEmail.StringValue, txtPassword.StringValue, checkBoxNewsletter.Checked, language, cancellationToken);
                // If cancellation was requested during the await, the handler leaves without
                // touching the form.
                if (cancellationToken.IsCancellationRequested)
                    return;

                // Any other status, or Created with a null Result, goes to the else branch, which
                // shows the message derived from the response.
                if (response.StatusCode == System.Net.HttpStatusCode.Created && response.Result != null)
                {
                    // on login avec les infos de connexion
                    var loginResponse = await AppDelegate.RestClient.Login(txtEmail.StringValue, txtPassword.StringValue, null, cancellationToken);
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // The account already exists at this point, so a failed login only shows a
                    // generic message and the form stays open.
                    if (loginResponse.Result)
                    {
                        await AppDelegate.Database.UpdateCurrentUser(txtEmail.StringValue, Assembly.GetExecutingAssembly().Location);
                        // The push must come first so that CurrentViewcontroller is the new page
                        // when it is cast. The cast throws if that page is not an
                        // AccountCreatedViewController.
                        SettingsWindowController.PushViewController("AccountCreatedVC");
                        ((AccountCreatedViewController)SettingsWindowController.CurrentViewcontroller).Setup(txtEmail.StringValue, response.Result.SpaceName, response.Result.PrivateURL);
                        // The analytics user id is set before backups start, and the login event
                        // is logged after they start.
                        AppDelegate.Analytics.SetUserId(txtEmail.StringValue);
                        await AppDelegate.StartBackupServices();
                        AppDelegate.Analytics.LogEvent("LoggedIn", new Dictionary<string, string>() { { "Username", txtEmail.StringValue } });
                        await AppDelegate.Database.UpdateCurrentUser(txtEmail.StringValue, Assembly.GetExecutingAssembly().Location);
                    }
                    else
                    {
                        lblError.StringValue = DesktopStrings.error_something_wrong;
                    }

                }
                else
                {
                    lblError.StringValue = Lorvevo.Utils.GetResponseErrorMessage(response);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, and lblError keeps whatever it held.
                AppDelegate.Analytics.LogException("RegisterViewController.BtnRegister_Activated", ex);
            }
            finally
            {
                IsBusy = false;
                btnRegister.IsLoading = false;
            }
        }

        void BtnCancel_Activated(object sender, EventArgs e)
        {
            try
            {
                // Returns to the previous settings page; any exception from the pop is logged
                // instead of propagating.
                SettingsWindowController.PopViewController();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("RegisterViewController.Cancel", ex);
            }
        }

        /// <summary>
        /// Outlets are connected from the nib when the view loads and are null before that.
        /// </summary>
        [Outlet]
        BackgroundButton btnCancel { get; set; }

        [Outlet]
        BackgroundButton btnRegister { get; set; }

        [Outlet]
        TextButton btnTerms { get; set; }

        [Outlet]
        CheckBoxButton checkBoxNewsletter { get; set; }

        [Outlet]
        CheckBoxButton checkBoxTerms { get; set; }

        [Outlet]
        NSTextField lblError { get; set; }

        [Outlet]
        NSTextField lblNewsletter { get; set; }

        [Outlet]
        NSTextField lblSubtitle { get; set; }

        [Outlet]
        NSTextField lblTitle { get; set; }

        [Outlet]
        InputPasswordBox txtConfirmPassword { get; set; }

        [Outlet]
        InputTextBox txtEmail { get; set; }

        [Outlet]
        InputPasswordBox txtPassword { get; set; }

        /// <summary>
        /// Disposes each connected outlet and sets it to null, so the null checks let a repeated
        /// call pass over outlets already released.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (btnCancel != null)
            {
                btnCancel.Dispose();
                btnCancel = null;
            }

            if (btnRegister != null)
            {
                btnRegister.Dispose();
                btnRegister = null;
            }

            if (btnTerms != null)
            {
                btnTerms.Dispose();
                btnTerms = null;
            }

            if (checkBoxNewsletter != null)
            {
                checkBoxNewsletter.Dispose();
                checkBoxNewsletter = null;
            }

            if (checkBoxTerms != null)
            {
                checkBoxTerms.Dispose();
                checkBoxTerms = null;
            }

            if (lblError != null)
            {
                lblError.Dispose();
                lblError = null;
            }

            if (lblNewsletter != null)
            {
                lblNewsletter.Dispose();
                lblNewsletter = null;
            }

            if (lblSubtitle != null)
            {
                lblSubtitle.Dispose();
                lblSubtitle = null;
            }

            if (lblTitle != null)
            {
                lblTitle.Dispose();
                lblTitle = null;
            }

            if (txtEmail != null)
            {
                txtEmail.Dispose();
                txtEmail = null;
            }

            if (txtPassword != null)
            {
                txtPassword.Dispose();
                txtPassword = null;
            }

            if (txtConfirmPassword != null)
            {
                txtConfirmPassword.Dispose();
                txtConfirmPassword = null;
            }
        }
    }
}
