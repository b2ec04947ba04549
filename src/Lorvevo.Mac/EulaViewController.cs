/*
 * Shows the licence agreement inside the settings window. When the view loads, it fills the title
 * and close button from localised strings, picks an RTF file by the current culture's two-letter
 * language, and appends that file's contents to the text view. Closing pops the controller from
 * the settings window, guarded by the inherited busy flag.
 */
using Lorvevo.Mac.CustomViews;
using System;

namespace Lorvevo.Mac
{
    /// <summary>
    /// The registered name lets the nib and the Objective-C runtime create this class.
    /// </summary>
    [Foundation.Register("EulaViewController")]
    public class EulaViewController : BaseViewController
    {
        #region Constructors

        public EulaViewController (ObjCRuntime.NativeHandle handle) : base (handle) => this.Initialize();
        [Foundation.Export("initWithCoder:")]
        public EulaViewController (Foundation.NSCoder coder) : base (coder) => this.Initialize();
        public EulaViewController () : base ("EulaView", Foundation.NSBundle.MainBundle) => this.Initialize();

        void Initialize()
        {
        }

        #endregion

        #region Properties
        
        /// <summary>
        /// Hides the base View with a typed accessor; the cast throws InvalidCastException if the
        /// loaded view is not an EulaView.
        /// </summary>
        public new EulaView View
        {
            get => (EulaView)base.View;
        }
        #endregion

        #region Outlets

        [Foundation.Outlet]
        BackgroundButton btnClose { get; set; }

        [Foundation.Outlet]
        AppKit.NSTextField lblTitle { get; set; }

        [Foundation.Outlet]
        AppKit.NSTextView txtLicense { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (lblTitle != null)
            {
                lblTitle.Dispose();
                lblTitle = null;
            }

            if (btnClose != null)
            {
                btnClose.Dispose();
                btnClose = null;
            }

            if (txtLicense != null)
            {
                txtLicense.Dispose();
                txtLicense = null;
            }
        }

        #endregion

        #region Methods

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            this.lblTitle.StringValue = Desktop.Resources.DesktopStrings.eula_title;

            this.btnClose.SetText(Desktop.Resources.DesktopStrings.account_close);
            this.btnClose.Activated += BtnClose_Activated;

            string eulaFile = "EN";
            var culture = AppDelegate.Instance.GetCurrentCultureInfo();
            // The language code is lowercased to match, then uppercased for the file name: German
            // "de" gives LicenseAgreement_DE.rtf, while "pt" falls to the default and loads
            // LicenseAgreement_EN.rtf.
            switch (culture.TwoLetterISOLanguageName.ToLower())
            {
                case "fr":
                case "es":
                case "it":
                case "de":
                    eulaFile = culture.TwoLetterISOLanguageName.ToUpper();
                    break;
                default:
                    eulaFile = "EN";
                    break;
            }

            this.txtLicense.Selectable = false;
            var url = Foundation.NSBundle.MainBundle.GetUrlForResource($"LicenseAgreement_{eulaFile}", "rtf");
            var opt = new Foundation.NSDictionary();
            var doc = new Foundation.NSAttributedString(url, out opt);
            // Append adds to whatever the text storage already holds rather than replacing it.
            this.txtLicense.TextStorage.Append(doc);
        }

        private void BtnClose_Activated(object sender, EventArgs e)
        {
            // Ignores clicks while a close is already in progress.
            if (this.IsBusy)
                return;

            IsBusy = true;
            try
            {
                SettingsWindowController.PopViewController();
            }
            catch (Exception ex)
            {
                // A failure is only logged, and finally clears the flag so the button works again.
                AppDelegate.Analytics.LogException("EulaViewController.Close", ex);
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        #endregion
    }
}
