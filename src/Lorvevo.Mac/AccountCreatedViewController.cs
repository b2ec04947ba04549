/*
 * Shows a just-created account's e-mail, space name and web address, and lays out each title/value
 * pair by hand so the pair is centered across the view. ViewDidLoad fills the localized title
 * labels first, and Setup must run after it, because Setup measures those titles' fitting sizes
 * and reads View.Bounds. The address button opens its own text in the default browser. The Next
 * button goes to the intro tour or the main screen depending on a stored setting. Both click
 * handlers share the base class's IsBusy flag, so a click that arrives while one is running is
 * ignored.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Mac.CustomViews;

namespace Lorvevo.Mac;

[Register("AccountCreatedViewController")]
public class AccountCreatedViewController : BaseViewController
{
    /// <summary>
    /// All three constructors call Initialize, whichever way the controller is created.
    /// </summary>
    public AccountCreatedViewController(ObjCRuntime.NativeHandle handle)
        : base(handle) => Initialize();

    [Export("initWithCoder:")]
    public AccountCreatedViewController(NSCoder coder)
        : base(coder) => Initialize();

    /// <summary>
    /// Loads the "AccountCreatedView" nib from the main bundle.
    /// </summary>
    public AccountCreatedViewController()
        : base("AccountCreatedView", NSBundle.MainBundle) =>
        Initialize();

    private void Initialize()
    {
    }

    /// <summary>
    /// Hides the base View with a typed cast, which throws if the loaded root view is not an
    /// AccountCreatedView.
    /// </summary>
    public new AccountCreatedView View => (AccountCreatedView)base.View;

    /// <summary>
    /// Requires the view to be loaded, since it reads outlets and the titles' measured widths.
    /// </summary>
    public void Setup(string userName, string spaceName, string privateUrl)
    {
        nfloat margin = 5;
        nfloat buttonMargin = 30;
        // Width handed to the address button: view width minus the title width, minus 30 points on
        // each side. For example, 600 - 120 - 60 = 420.
        var address = View.Bounds.Width - lblAddressTitle.Frame.Width - buttonMargin * 2;

        ((TextButton)btnAddress).Setup(privateUrl, "OpenSans-Bold", 15, LorvevoColors.TextButtonForegroundColor, (int)address);
        btnAddress.Enabled = true;
        btnAddress.Activated += BtnAddress_Activated;

        lblEmail.StringValue = userName;
        lblSpace.StringValue = spaceName;

        // A pair's total width is value + 5 + title. The title starts at half the leftover space,
        // and the value starts 5 points after the title ends. For example, with bounds 600, title
        // 80 and value 120, the total is 205, the title x is 197.5 and the value x is 282.5.
        var spaceWidth = lblSpace.FittingSize.Width + margin + lblSpceTitle.FittingSize.Width;
        lblSpceTitle.Frame = new CGRect((View.Bounds.Width - spaceWidth) / 2.0f, lblSpceTitle.Frame.Y, lblSpceTitle.FittingSize.Width, lblSpceTitle.Frame.Height);
        lblSpace.Frame = new CGRect((lblSpceTitle.Frame.X + lblSpceTitle.Frame.Width) + margin, lblSpace.Frame.Y, lblSpace.FittingSize.Width, lblSpace.Frame.Height);

        var emailWidth = lblEmail.FittingSize.Width + margin + lblEmailTitle.FittingSize.Width;
        lblEmailTitle.Frame = new CGRect((View.Bounds.Width - emailWidth) / 2.0f, lblEmailTitle.Frame.Y, lblEmailTitle.FittingSize.Width, lblEmailTitle.Frame.Height);
        lblEmail.Frame = new CGRect((lblEmailTitle.Frame.X + lblEmailTitle.Frame.Width) + margin, lblEmail.Frame.Y, lblEmail.FittingSize.Width, lblEmail.Frame.Height);

        // Uses the button's current frame width, set by the TextButton setup above, rather than a
        // fitting size.
        var addressWidth = btnAddress.Frame.Width + margin + lblAddressTitle.FittingSize.Width;
        // A button taller than 40 points counts as wrapped text. The button and lblOrBy then move
        // 11 points along Y to make room.
        var multilines = btnAddress.Frame.Height > 40f;
        lblAddressTitle.Frame = new CGRect((View.Bounds.Width - addressWidth) / 2.0f, lblAddressTitle.Frame.Y, lblAddressTitle.FittingSize.Width, lblAddressTitle.Frame.Height);
        var buttonX = lblAddressTitle.Frame.X + lblAddressTitle.Frame.Width;
        // The button stretches to 30 points from the right edge, so its final width can differ
        // from the width used to center the pair.
        var buttonWidth = View.Bounds.Width - buttonX - buttonMargin;
        btnAddress.Frame = new CGRect(buttonX, btnAddress.Frame.Y - (multilines ? 11 : 0), buttonWidth, btnAddress.Frame.Height);

        if (multilines)
        {
            lblOrBy.Frame = new CGRect(lblOrBy.Frame.X, lblOrBy.Frame.Y - 11, lblOrBy.Frame.Width, lblOrBy.Frame.Height);
        }
    }

    /// <summary>
    /// Any exception from building the URL or opening it is logged under "AccountCreatedVC.Address"
    /// and swallowed. The finally block always clears IsBusy.
    /// </summary>
    private void BtnAddress_Activated(object sender, EventArgs e)
    {
        if (IsBusy)
            return;
        IsBusy = true;
        try
        {
            var url = new NSUrl(((TextButton)btnAddress).TextValue);
            NSWorkspace.SharedWorkspace.OpenUrl(url);
        }
        catch (Exception ex)
        {
            AppDelegate.Analytics.LogException("AccountCreatedVC.Address", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sets every localized string here, before Setup measures any label.
    /// </summary>
    public override void ViewDidLoad()
    {
        base.ViewDidLoad();
        lblTitle.StringValue = Lorvevo.Desktop.Resources.DesktopStrings.desktop_account_created_title;
        lblInformationTitle.StringValue = Lorvevo.Desktop.Resources.DesktopStrings.account_created_info_space;
        lblAddressTitle.StringValue = Lorvevo.Desktop.Resources.DesktopStrings.desktop_account_created_address;
        lblOrBy.StringValue = Lorvevo.Desktop.Resources.DesktopStrings.desktop_account_created_daldetro_link;
        lblSpceTitle.StringValue = Lorvevo.Desktop.Resources.DesktopStrings.account_created_your_space;
        lblEmailTitle.StringValue = Lorvevo.Desktop.Resources.DesktopStrings.desktop_account_created_your_email;
        lblAdvantage.StringValue = Lorvevo.Desktop.Resources.DesktopStrings.account_created_message;
        lblImportant.StringValue = Lorvevo.Desktop.Resources.DesktopStrings.account_created_important;

        btnNext.SetText(Lorvevo.Desktop.Resources.DesktopStrings.next);
        btnNext.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
        btnNext.Activated += BtnNext_Activated;
    }

    private void BtnNext_Activated(object sender, EventArgs e)
    {
        if (IsBusy)
            return;
        IsBusy = true;
        try
        {
            // If the "onboarding_shown" setting is missing or empty, the tour is pushed. Otherwise
            // the main tab screen is set directly.
            if (string.IsNullOrEmpty(AppDelegate.AppSettings.Get<string>("onboarding_shown", "", null)))
                SettingsWindowController.PushViewController("OnBoardingVC");
            else
                SettingsWindowController.SetViewController("MainTabVC");
        }
        catch (Exception ex)
        {
            // Navigation failures are logged and swallowed, leaving this screen in place.
            AppDelegate.Analytics.LogException("AccountCreatedVC.Next", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [Outlet]
    private NSButton btnAddress { get; set; }

    [Outlet]
    private BackgroundButton btnNext { get; set; }

    [Outlet]
    private NSTextField lblAddressTitle { get; set; }

    [Outlet]
    private NSTextField lblAdvantage { get; set; }

    [Outlet]
    private NSTextField lblEmail { get; set; }

    [Outlet]
    private NSTextField lblEmailTitle { get; set; }

    [Outlet]
    private NSTextField lblImportant { get; set; }

    [Outlet]
    private NSTextField lblInformationTitle { get; set; }

    [Outlet]
    private NSTextField lblOrBy { get; set; }

    [Outlet]
    private NSTextField lblSpace { get; set; }

    [Outlet]
    private NSTextField lblSpceTitle { get; set; }

    [Outlet]
    private NSTextField lblTitle { get; set; }

    /// <summary>
    /// Disposes each outlet and sets it to null, so a second call skips the ones already released.
    /// </summary>
    private void ReleaseDesignerOutlets()
    {
        if (btnNext != null)
        {
            btnNext.Dispose();
            btnNext = null;
        }

        if (lblTitle != null)
        {
            lblTitle.Dispose();
            lblTitle = null;
        }

        if (lblInformationTitle != null)
        {
            lblInformationTitle.Dispose();
            lblInformationTitle = null;
        }

        if (lblAddressTitle != null)
        {
            lblAddressTitle.Dispose();
            lblAddressTitle = null;
        }

        if (lblSpceTitle != null)
        {
            lblSpceTitle.Dispose();
            lblSpceTitle = null;
        }

        if (lblSpace != null)
        {
            lblSpace.Dispose();
            lblSpace = null;
        }

        if (lblEmailTitle != null)
        {
            lblEmailTitle.Dispose();
            lblEmailTitle = null;
        }

        if (lblEmail != null)
        {
            lblEmail.Dispose();
            lblEmail = null;
        }

        if (lblOrBy != null)
        {
            lblOrBy.Dispose();
            lblOrBy = null;
        }

        if (lblAdvantage != null)
        {
            lblAdvantage.Dispose();
            lblAdvantage = null;
        }

        if (lblImportant != null)
        {
            lblImportant.Dispose();
            lblImportant = null;
        }

        if (btnAddress != null)
        {
            btnAddress.Dispose();
            btnAddress = null;
        }
    }
}
