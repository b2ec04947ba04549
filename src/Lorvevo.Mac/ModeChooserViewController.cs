/*
 * Runs the opening screen where the user chooses between automatic and manual transfers. When the
 * view loads, it fills the labels and buttons with localized strings and connects four buttons to
 * handlers. The settings and manual buttons switch the settings window to MainTabVC and select tab
 * 0 or tab 1. The two help buttons push HelpVC and set it up with a title, text, an image name and
 * two numbers. Every handler checks and sets the shared IsBusy flag, logs any exception to
 * analytics and clears the flag in finally, so a click that arrives during a transition is
 * ignored.
 */
using System;
using Lorvevo.Mac.CustomViews;
using Foundation;
using AppKit;
using ObjCRuntime;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac
{
    /// <summary>
    /// The Register attribute exposes the class to the Objective-C runtime under this name, so the
    /// interface file can create it and connect its outlets.
    /// </summary>
    [Register("ModeChooserViewController")]
    public class ModeChooserViewController : BaseViewController
    {
        /// <summary>
        /// The Outlet properties stay null until the interface is loaded, so the handlers below
        /// only work once ViewDidLoad has run.
        /// </summary>
        [Outlet]
        private HoverButton btnHelpAuto { get; set; }
        [Outlet]
        private HoverButton btnHelpManual { get; set; }
        [Outlet]
        private BackgroundButton btnManual { get; set; }
        [Outlet]
        private BackgroundButton btnSettings { get; set; }
        [Outlet]
        private NSTextField lblAutoText { get; set; }
        [Outlet]
        private NSTextField lblAutoTitle { get; set; }
        [Outlet]
        private NSTextField lblManualText { get; set; }
        [Outlet]
        private NSTextField lblManualTitle { get; set; }
        [Outlet]
        private NSTextField lblTitle { get; set; }

        #region Constructors

        /// <summary>
        /// The runtime calls this constructor when it wraps an existing native instance.
        /// </summary>
        public ModeChooserViewController(NativeHandle handle) : base(handle)
        {
            Initialize();
        }

        /// <summary>
        /// Called when the controller is decoded from a nib or storyboard.
        /// </summary>
        [Export("initWithCoder:")]
        public ModeChooserViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        /// <summary>
        /// Creates the controller from code, loading the ModeChooserView interface from the main
        /// bundle.
        /// </summary>
        public ModeChooserViewController() : base("ModeChooserView", NSBundle.MainBundle)
        {
            Initialize();
        }

        /// <summary>
        /// All three constructors pass through here, so any setup they share belongs in this
        /// method.
        /// </summary>
        void Initialize()
        {
        }

        #endregion

        //strongly typed view accessor
        public new ModeChooserView View
        {
            get
            {
                // The cast throws an InvalidCastException if the loaded root view is not a
                // ModeChooserView.
                return (ModeChooserView)base.View;
            }
        }

        public override void ViewDidLoad()
        {
            // The base implementation runs first, before any outlets are used.
            base.ViewDidLoad();

            lblTitle.StringValue = DesktopStrings.transfer_mode_title;

            lblManualTitle.StringValue = DesktopStrings.transfer_mode_manual_title;
            lblManualText.StringValue = DesktopStrings.transfer_mode_manual_text;

            lblAutoTitle.StringValue = DesktopStrings.transfer_mode_auto_title;
            lblAutoText.StringValue = DesktopStrings.transfer_mode_auto_text;

            btnSettings.SetText(DesktopStrings.transfer_mode_auto_button);
            btnManual.SetText(DesktopStrings.transfer_mode_manual_button);

            // The handlers are subscribed here because the outlets only exist once the view has
            // loaded.
            btnSettings.Activated += BtnSettings_Activated;
            btnManual.Activated += BtnManual_Activated;

            btnHelpAuto.Activated += BtnHelpAuto_Activated;
            btnHelpManual.Activated += BtnHelpManual_Activated;
        }

        private void BtnHelpManual_Activated(object sender, EventArgs e)
        {
            // If another handler is still running, the click is dropped rather than queued.
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                // The cast on the next line assumes the pushed controller has become
                // CurrentViewcontroller. A different type throws inside the try block and is
                // logged.
                SettingsWindowController.PushViewController("HelpVC");
                ((HelpViewController)SettingsWindowController.CurrentViewcontroller).Setup(DesktopStrings.help_manual_title, DesktopStrings.help_manual_text, "manual_image", 135, 124);

                // The exit handler is called directly with a null event to reset the button's
                // hover state.
                btnHelpManual.MouseExited(null);
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ModeChooser.HelpManual", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void BtnHelpAuto_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                SettingsWindowController.PushViewController("HelpVC");
                ((HelpViewController)SettingsWindowController.CurrentViewcontroller).Setup(DesktopStrings.help_auto_title, DesktopStrings.help_auto_text, "cloud_transfers", 135, 70);


                btnHelpAuto.MouseExited(null);
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ModeChooser.HelpAuto", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void BtnManual_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                // Unlike the help handlers, this switches content with SetViewController instead
                // of PushViewController.
                SettingsWindowController.SetViewController("MainTabVC");

                ((MainTabViewController)SettingsWindowController.CurrentViewcontroller).SelectTab(1);
                btnHelpManual.MouseExited(null);
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ModeChooser.Manual", ex);
            }
            finally
            {
                IsBusy = false;
            }

        }

        private void BtnSettings_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                // Tab 0 is selected for automatic settings, while the manual handler selects tab
                // 1.
                SettingsWindowController.SetViewController("MainTabVC");

                ((MainTabViewController)SettingsWindowController.CurrentViewcontroller).SelectTab(0);
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ModeChooser.Settings", ex);
            }
            finally
            {
                // Clearing the flag in finally means a thrown exception cannot leave the screen
                // ignoring clicks.
                IsBusy = false;
            }

        }

        /// <summary>
        /// Each outlet is disposed and then set to null, so a second call skips every block.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (btnHelpAuto != null)
            {
                btnHelpAuto.Dispose();
                btnHelpAuto = null;
            }

            if (btnHelpManual != null)
            {
                btnHelpManual.Dispose();
                btnHelpManual = null;
            }

            if (btnSettings != null)
            {
                btnSettings.Dispose();
                btnSettings = null;
            }

            if (btnManual != null)
            {
                btnManual.Dispose();
                btnManual = null;
            }

            if (lblAutoText != null)
            {
                lblAutoText.Dispose();
                lblAutoText = null;
            }

            if (lblAutoTitle != null)
            {
                lblAutoTitle.Dispose();
                lblAutoTitle = null;
            }

            if (lblManualText != null)
            {
                lblManualText.Dispose();
                lblManualText = null;
            }

            if (lblManualTitle != null)
            {
                lblManualTitle.Dispose();
                lblManualTitle = null;
            }

            if (lblTitle != null)
            {
                lblTitle.Dispose();
                lblTitle = null;
            }
        }
    }
}
