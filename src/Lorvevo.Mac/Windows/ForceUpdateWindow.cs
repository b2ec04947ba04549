/*
 * Shows a white window built in code with a title, an explanatory text and an update button, all
 * placed from the window's frame at construction. Pressing the button downloads the installer
 * package from Utils.AppInstallerUrl into a new temp subfolder, opens it through the shell and
 * quits the app. The IsBusy flag and the button's loading state stop repeated presses while a
 * download runs. Failures are logged through analytics, and the button is then reset.
 */
using Lorvevo.Mac.CustomViews;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using Lorvevo.Desktop.Resources;
using System.Diagnostics;
using System.Net;

namespace Lorvevo.Mac.Windows
{
	public class ForceUpdateWindow : NSWindow
	{
		NSTextField _lblTitle;
		NSTextField _lblText;
		BackgroundButton _btnUpdate;

		/// <summary>
		/// Stays set for the whole download, so a second click during it returns at once.
		/// </summary>
		bool IsBusy { get; set; }

		public ForceUpdateWindow(NativeHandle handle) : base(handle)
		{
			Initialize();
		}

		public ForceUpdateWindow(CGRect frame, NSWindowStyle style, NSBackingStore store, bool deferCreation) : base(frame, style, store, deferCreation)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public ForceUpdateWindow(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		/// <summary>
		/// Every constructor calls this, so layout uses the Frame the window has at that moment;
		/// with a 400-wide frame, for example, the 176-wide button is centered at x = (400 - 176) /
		/// 2 = 112.
		/// </summary>
		void Initialize()
		{
			var contentView = new NSView(new CGRect(0, 0, Frame.Width, Frame.Height));
			contentView.WantsLayer = true;
			contentView.Layer.BackgroundColor = NSColor.White.CGColor;
			ContentView = contentView;

			// AppKit puts the origin at the bottom left, so Height - 60 places the 39-high title
			// near the top edge.
			_lblTitle = new NSTextField(new CGRect(0, Frame.Height - 60, Frame.Width, 39));
			_lblTitle.Font = NSFont.FromFontName("OpenSans-Bold", 24);
			_lblTitle.TextColor = LorvevoColors.DarkTextColor;
			_lblTitle.Alignment = NSTextAlignment.Center;
			_lblTitle.Editable = false;
			_lblTitle.Selectable = false;
			_lblTitle.Bordered = false;
			_lblTitle.Bezeled = false;
			_lblTitle.DrawsBackground = false;
			_lblTitle.StringValue = DesktopStrings.force_update_title;
			contentView.AddSubview(_lblTitle);

			_lblText = new NSTextField(new CGRect(30, 70, Frame.Width - 60, 80));
			_lblText.Font = NSFont.FromFontName("OpenSans-Regular", 18);
			_lblText.TextColor = LorvevoColors.DarkTextColor;
			_lblText.Alignment = NSTextAlignment.Center;
			_lblText.Editable = false;
			_lblText.Selectable = false;
			_lblText.Bordered = false;
			_lblText.Bezeled = false;
			_lblText.DrawsBackground = false;
			_lblText.LineBreakMode = NSLineBreakMode.ByWordWrapping;
			_lblText.UsesSingleLineMode = false;

			_lblText.StringValue = DesktopStrings.force_update_text;
			contentView.AddSubview(_lblText);

			_btnUpdate = new BackgroundButton(new CGRect((Frame.Width - 176) / 2, 20, 176, 38));
			_btnUpdate.SetText(DesktopStrings.account_update);
			_btnUpdate.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
			_btnUpdate.Activated += Update_Activated;
			contentView.AddSubview(_btnUpdate);
		}

		private async void Update_Activated(object sender, EventArgs e)
		{
			if (IsBusy)
			{
				return;
			}

			IsBusy = true;
			_btnUpdate.IsLoading = true;

			try
			{
				// A new folder of the temp folder that only this user can open, so nobody can put
				// another package in its place before it runs.
				var exePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, $"ZensabexCloud.Mac.pkg");

				using (var client = new WebClient())
				{
					await client.DownloadFileTaskAsync(Utils.AppInstallerUrl, exePath);
					// If the file is not on disk, nothing is launched; the window stays open and
					// the finally block resets the button.
					if (new FileInfo(exePath).Exists)
					{
						Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });

						// The Accessory policy removes the Dock icon before Terminate ends the
						// app.
						NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Accessory;
						NSApplication.SharedApplication.Terminate(this);
					}
				}
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("AccountViewController.Update", ex);
			}
			finally
			{
				_btnUpdate.IsLoading = false;
				IsBusy = false;
			}
		}

		public override bool CanBecomeKeyWindow
		{
			get
			{
				return true;
			}
		}

		public override bool CanBecomeMainWindow
		{
			get
			{
				return true;
			}
		}
	}
}
