/*
 * Shows one help page in the settings window: a title, a text and a picture set by Setup, which
 * the mode chooser and the manual transfers screen call right after pushing it. The close button
 * pops back to the screen that opened it.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;
using ObjCRuntime;

namespace Lorvevo.Mac
{
	[Register("HelpViewController")]
	public class HelpViewController : BaseViewController
	{
		public HelpViewController(NativeHandle handle) : base(handle)
		{
		}

		[Export("initWithCoder:")]
		public HelpViewController(NSCoder coder) : base(coder)
		{
		}

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();

			btnClose.SetText(DesktopStrings.ok);
			btnClose.Activated += BtnClose_Activated;
		}

		/// <summary>
		/// The picture keeps its vertical place and is centred horizontally at the given size.
		/// </summary>
		public void Setup(string title, string text, string imageName, int imageWidth, int imageHeight)
		{
			lblTitle.StringValue = title;
			lblText.StringValue = text;
			imgHelp.Image = NSImage.ImageNamed(imageName);
			imgHelp.Frame = new CGRect((View.Frame.Width - imageWidth) / 2, imgHelp.Frame.Y, imageWidth, imageHeight);
		}

		void BtnClose_Activated(object sender, EventArgs e)
		{
			if (IsBusy)
				return;

			IsBusy = true;
			try
			{
				SettingsWindowController.PopViewController();
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("HelpViewController.Close", ex);
			}
			finally
			{
				IsBusy = false;
			}
		}

		[Outlet]
		BackgroundButton btnClose { get; set; }

		[Outlet]
		NSImageView imgHelp { get; set; }

		[Outlet]
		NSTextField lblText { get; set; }

		[Outlet]
		NSTextField lblTitle { get; set; }
	}
}
