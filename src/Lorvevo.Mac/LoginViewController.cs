/*
 * Runs the sign-in screen. It fills labels, placeholders and link buttons from localized strings,
 * wires the button and text-field events, and keeps the login button disabled until both fields
 * hold text. Every action handler returns at once if the inherited IsBusy flag is set, sets it
 * while working, and clears it in finally. A successful login sends the user on to onboarding or
 * the main tabs, then sets the analytics user, starts backup services, logs an event and stores
 * the user, in that order. A failed login shows a message chosen from the HTTP status.
 */
namespace Lorvevo.Mac
{
	using AppKit;
	using CoreGraphics;
	using Foundation;
	using Lorvevo.Desktop.Resources;
	using Lorvevo.Mac.CustomViews;
	using Lorvevo.Services;
	using ObjCRuntime;
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Reflection;
	using System.Runtime.InteropServices;
	
	[Register("LoginViewController")]
	public class LoginViewController : BaseViewController
	{
		/// <summary>
		/// Backing field for CanLogin; write it only through the property so the button's disabled
		/// look stays in step.
		/// </summary>
		bool _canLogin;

		/// <summary>
		/// Set only when the server answers Unauthorized; nothing here clears it.
		/// </summary>
		public bool HighlightError { get; private set; }

		public bool CanLogin
		{
			get
			{
				return _canLogin;
			}

			private set
			{
				// btnLogin must really be a BackgroundButton, or this cast throws on every
				// assignment.
				_canLogin = value;
				((BackgroundButton)btnLogin).IsDisabled = !_canLogin;
			}
		}
		
		#region Lifecycle

		void Initialize()
		{
		}

		public LoginViewController(NativeHandle handle) : base(handle)
		{
			Initialize();
		}

		// Called when created from unmanaged code
		[Export("initWithCoder:")]
		public LoginViewController(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		// Called when created directly from a XIB file
		public LoginViewController() : base("LoginView", NSBundle.MainBundle)
		{
			Initialize();
		}

		public new LoginView View
		{
			get
			{
				return (LoginView)base.View;
			}
		}

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();

			((BackgroundButton)btnLogin).SetText (DesktopStrings.desktop_login);
			lblTitle.StringValue = DesktopStrings.login_title;
			lblUser.StringValue = DesktopStrings.login_email;
            lblPassword.StringValue = DesktopStrings.login_password;
			lblNoAccount.StringValue = DesktopStrings.login_not_registered;
			((TextButton)btnSignIn).Setup (DesktopStrings.desktop_signin, "FinalSix-Book", 15.0f, LorvevoColors.TextButtonForegroundColor);
			((TextButton)btnSignIn).SetUnderline ();
			btnSignIn.Activated += BtnSignIn_Activated;
			lblError.StringValue = "";

			btnForgot.Setup (DesktopStrings.login_forgot_password, "FinalSix-Book", 11.0f, LorvevoColors.TextButtonForegroundColor);
			// Right-aligns the link with the password field. For a field at X 20 and width 300,
			// with a link 100 wide, X becomes 20 + 300 - 100 = 220.
			NFloat ForgotBtnX = txtPassword.Frame.Width + txtPassword.Frame.X - btnForgot.Frame.Width;
			btnForgot.Frame = new CGRect (ForgotBtnX, btnForgot.Frame.Y, btnForgot.Frame.Width, btnForgot.Frame.Height);
			btnForgot.Activated += BtnForgot_Activated;


			txtUsername.SetPlaceholder (DesktopStrings.login_email);
			txtPassword.SetPlaceholder (DesktopStrings.login_password);

			btnLogin.Activated += BtnLogin_Activated;
			txtUsername.Changed += TxtUsername_Changed;
			txtPassword.Changed += TxtPassword_Changed;

			// Both fields are empty at load, so the button starts disabled; the Changed handlers
			// re-evaluate it on each edit.
			CanLogin = false;
		}

		void BtnForgot_Activated (object sender, EventArgs e)
		{
			if (IsBusy)
				return;

			IsBusy = true;
			try
			{
                // Any exception while building or opening the URL is logged, not shown to the
                // user.
                NSUrl forgot_pass = new NSUrl(Lorvevo.Core.Resources.Links.forgot_pass);
				NSWorkspace.SharedWorkspace.OpenUrl(forgot_pass);
			}
			catch(Exception ex)
			{
				AppDelegate.Analytics.LogException("LoginViewcontroller.ForgotPassword", ex);	
			}
			finally
			{
				IsBusy = false;
			}
		}

		void BtnSignIn_Activated (object sender, EventArgs e)
		{
			if (IsBusy)
				return;
			
			IsBusy = true;
			
			try
			{
				// Pushes the registration screen by its registered name, so the user can come back
				// to this screen.
				SettingsWindowController.PushViewController ("RegisterVC");
			}
			catch(Exception ex)
			{
				AppDelegate.Analytics.LogException("LoginVC.SignIn", ex);	
			}
			finally
			{
				IsBusy = false;
			}
		}

		void TxtPassword_Changed(object sender, EventArgs e)
		{
			CheckValidInput();
		}

		void TxtUsername_Changed(object sender, EventArgs e)
		{
			CheckValidInput();
		}

		void CheckValidInput()
		{
			// Both fields must be non-empty; whitespace counts as input, so a single space in each
			// enables the button.
			CanLogin = !string.IsNullOrEmpty(txtPassword.StringValue) && !string.IsNullOrEmpty(txtUsername.StringValue);
		}

		async void BtnLogin_Activated(object sender, EventArgs e)
		{
			// Checked again here because the click can arrive while a previous login is still
			// awaiting.
			if (IsBusy || !CanLogin)
				return;

			((BackgroundButton)btnLogin).IsLoading = true;
			IsBusy = true;
			try
			{
				var ctx = GetCancellationToken(false);

				var result = await AppDelegate.RestClient.Login(
					txtUsername.StringValue,
					txtPassword.StringValue,
					null,
					ctx);

				// After cancellation nothing is shown, but finally still clears IsBusy and the
				// loading state.
				if (ctx.IsCancellationRequested)
					return;

				if (result.Result == true)
				{
					// v]rif onboarding
					string onboard = AppDelegate.AppSettings.Get<string>("onboarding_shown", "", null);
					// A missing setting falls back to "", so a first login pushes onboarding;
					// later logins replace the stack with the main tabs.
					if(string.IsNullOrEmpty(onboard))
						SettingsWindowController.PushViewController ("OnBoardingVC");
					else
						SettingsWindowController.SetViewController ("MainTabVC");


					AppDelegate.Analytics.SetUserId (txtUsername.StringValue);

					// Awaited before the event and the database write. If it throws, those steps
					// are skipped and the catch only logs the exception.
					await AppDelegate.StartBackupServices ();

					AppDelegate.Analytics.LogEvent ("LoggedIn", new Dictionary<string, string>() {
						{ "Username", txtUsername.StringValue }
					});

					await AppDelegate.Database.UpdateCurrentUser (txtUsername.StringValue, Assembly.GetExecutingAssembly ().Location);
				}
				else 
				{
					// Unauthorized means bad credentials. Any other non-OK status is treated as a
					// connectivity problem. An OK status with a failed result shows the server's
					// own message.
					if (result.StatusCode == HttpStatusCode.Unauthorized)
					{
						lblError.StringValue = DesktopStrings.login_wrong_user_pass;
						HighlightError = true;
					} 
					else if (result.StatusCode != HttpStatusCode.OK)
					{
						lblError.StringValue = DesktopStrings.error_check_internet;
					}
					else 
					{
						lblError.StringValue = Utils.GetResponseErrorMessage (result, null);
					}
				}
			}
			catch (Exception ex)
			{
				// The exception is only logged; lblError is left as it was.
				AppDelegate.Analytics.LogException("LoginViewController.LoginActivated", ex);
			}
			finally
			{
				IsBusy = false;
				((BackgroundButton)btnLogin).IsLoading = false;
			}
		}
		#endregion

		[Outlet]
		TextButton btnForgot { get; set; }

		[Outlet]
		NSButton btnLogin { get; set; }

		[Outlet]
		NSButton btnSignIn { get; set; }

		[Outlet]
		NSTextField lblError { get; set; }

		[Outlet]
		NSTextField lblNoAccount { get; set; }

		[Outlet]
		NSTextField lblPassword { get; set; }

		[Outlet]
		NSTextField lblTitle { get; set; }

		[Outlet]
		NSTextField lblUser { get; set; }

		[Outlet]
		InputPasswordBox txtPassword { get; set; }

		[Outlet]
		InputTextBox txtUsername { get; set; }

		/// <summary>
		/// Disposes each outlet and nulls it; the null checks make a second call do nothing.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (btnForgot != null) {
				btnForgot.Dispose ();
				btnForgot = null;
			}

			if (btnLogin != null) {
				btnLogin.Dispose ();
				btnLogin = null;
			}

			if (btnSignIn != null) {
				btnSignIn.Dispose ();
				btnSignIn = null;
			}

			if (lblError != null) {
				lblError.Dispose ();
				lblError = null;
			}

			if (lblNoAccount != null) {
				lblNoAccount.Dispose ();
				lblNoAccount = null;
			}

			if (lblPassword != null) {
				lblPassword.Dispose ();
				lblPassword = null;
			}

			if (lblTitle != null) {
				lblTitle.Dispose ();
				lblTitle = null;
			}

			if (lblUser != null) {
				lblUser.Dispose ();
				lblUser = null;
			}

			if (txtPassword != null) {
				txtPassword.Dispose ();
				txtPassword = null;
			}

			if (txtUsername != null) {
				txtUsername.Dispose ();
				txtUsername = null;
			}
		}
	}
}
