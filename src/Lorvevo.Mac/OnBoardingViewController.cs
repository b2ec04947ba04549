/*
 * Runs a three-page welcome sequence and then hands off to the mode chooser. ViewDidLoad fills in
 * page one and attaches the click handler. Each click of the next button reads _pageIdx, swaps the
 * title, message and picture, and moves the index forward. On reaching page three it sets the
 * onboarding_shown setting, and any later click pushes the mode chooser screen.
 */
using System;

using AppKit;
using CoreGraphics;

using Foundation;

using ObjCRuntime;

using Lorvevo.Desktop.Resources;

using Lorvevo.Mac.CustomViews;

namespace Lorvevo.Mac
{
    [Register("OnBoardingViewController")]
	public class OnBoardingViewController : BaseViewController
	{
        /// <summary>
        /// Which page is showing: 0 after load, then 1 and 2 after the first and second clicks.
        /// Nothing in this class ever lowers it.
        /// </summary>
        int _pageIdx;

		#region Constructors
		
		// Called when created from unmanaged code
		public OnBoardingViewController(NativeHandle handle) : base(handle)
		{
			Initialize();
		}
		
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public OnBoardingViewController(NSCoder coder) : base(coder)
		{
			Initialize();
		}
		
		// Call to load from the XIB/NIB file
		public OnBoardingViewController() : base("OnBoardingView", NSBundle.MainBundle)
		{
			Initialize();
		}
		
		// Shared initialization code
		void Initialize()
		{
		}

		#endregion

		//strongly typed view accessor
		public new OnBoardingView View
		{
			get
			{
				// The cast throws InvalidCastException if the loaded view is not an
				// OnBoardingView.
				return (OnBoardingView)base.View;
			}
		}

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Page one is filled in here, not in the click handler, so the first click goes
            // straight to page two.
            lblTitle.StringValue    = DesktopStrings.on_boarding_title_1;
            lblMessage.StringValue  = DesktopStrings.on_boarding_text_1;

            imgCenter.Image         = NSImage.ImageNamed("man_desk_cloud");
            // Every page sets this same frame, so the picture keeps one place and size across
            // pages.
            imgCenter.Frame         = new CGRect(267, 188, 246, 195);

            btnNext.SetText(DesktopStrings.next);
            btnNext.Activated       += BtnNext_Activated;
        }

        private void BtnNext_Activated(object sender, EventArgs e)
        {
            // Extra clicks are dropped while a step runs. The finally block below clears the flag
            // even when a step throws.
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                if (_pageIdx == 0)
                {
                    lblTitle.StringValue = DesktopStrings.on_boarding_title_2;
                    lblMessage.StringValue = DesktopStrings.on_boarding_text_2;

                    imgCenter.Image = NSImage.ImageNamed("manual_image");
                    imgCenter.Frame = new CGRect(267, 188, 246, 195);

                    _pageIdx = 1;
                }
                else if (_pageIdx == 1)
                {
                    lblTitle.StringValue    = DesktopStrings.on_boarding_title_3;
                    lblMessage.StringValue  = DesktopStrings.on_boarding_text_3;

                    imgCenter.Image         = NSImage.ImageNamed("cloud_transfers");
                    imgCenter.Frame         = new CGRect(267, 188, 246, 195);

                    // The flag is set on arriving at page three, so the welcome counts as seen
                    // even if the user never clicks again.
                    _pageIdx = 2;

                    // After first launch, onboarding window is not shown again
                    AppDelegate.AppSettings.Set<string>("onboarding_shown", "true");
                }
                else
                {
                    // _pageIdx stays at 2, so every later click pushes the chooser again.
                    SettingsWindowController.PushViewController("ModeChooserVC");
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed. If the throw came before the index was
                // assigned, the next click retries the same step.
                AppDelegate.Analytics.LogException("OnBoardingViewontroller.Next", ex);
            }
            finally { IsBusy = false; }
        }

        #region Outlets

        [Outlet]
        BackgroundButton btnNext { get; set; }

        [Outlet]
        NSImageView imgCenter { get; set; }

        [Outlet]
        NSTextField lblMessage { get; set; }

        [Outlet]
        NSTextField lblTitle { get; set; }

        /// <summary>
        /// Each outlet is disposed and set to null. The null checks make a second call do nothing.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (lblTitle != null)
            {
                lblTitle.Dispose();
                lblTitle = null;
            }

            if (lblMessage != null)
            {
                lblMessage.Dispose();
                lblMessage = null;
            }

            if (imgCenter != null)
            {
                imgCenter.Dispose();
                imgCenter = null;
            }

            if (btnNext != null)
            {
                btnNext.Dispose();
                btnNext = null;
            }
        }

        #endregion
    }
}
