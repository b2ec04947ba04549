/*
 * Builds a fixed-size confirmation dialog whose controls are all laid out once, in Initialize,
 * from the window's Frame at construction time. Every constructor calls Initialize, so each
 * creation path gets the same controls. Callers fill the two message lines with SetText and
 * subscribe to Answered, which fires when Yes or No is clicked. The window does not close itself
 * or hide after an answer; handling the result is left entirely to the subscriber.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;

namespace Lorvevo.Mac.Windows
{
	[Register ("PopupWindow")]
	public class PopupWindow : NSWindow
	{
		public event EventHandler<PopupAnsweredEventArgs> Answered;

		private NSTextField _lblTitle;
		private NSTextField _lblText;
		private NSTextField _lblItemName;
		private BackgroundButton _btnYes;
		private BackgroundButton _btnNo;
		private CheckBoxButton _cbDontAsk;

		public bool DontAskAgain
		{
			// Falls back to false while the checkbox has not been created yet.
			get { return _cbDontAsk?.Checked ?? false; }
		}

		public PopupWindow (NativeHandle handle) : base (handle)
		{
			Initialize ();
		}

		public PopupWindow (CGRect frame, NSWindowStyle style, NSBackingStore store, bool deferCreation) : base (frame, style, store, deferCreation)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public PopupWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
			// Every control frame below is an absolute offset from this starting Frame, so
			// resizing the window later will not reposition anything.
			var contentView = new NSView (new CGRect (0, 0, Frame.Width, Frame.Height));
			contentView.WantsLayer = true;
			contentView.Layer.BackgroundColor = NSColor.White.CGColor;
			ContentView = contentView;

			_lblTitle = new NSTextField (new CGRect (0, Frame.Height - 60, Frame.Width, 42))
			{
				Font = NSFont.FromFontName ("OpenSans-Bold", 24),
				TextColor = LorvevoColors.DarkTextColor,
				Alignment = NSTextAlignment.Center,
				Editable = false,
				Selectable = false,
				Bordered = false,
				Bezeled = false,
				DrawsBackground = false,
				StringValue = DesktopStrings.confirm
			};
			contentView.AddSubview (_lblTitle);

			_lblText = new NSTextField (new CGRect (30, Frame.Height - 160, Frame.Width - 60, 90))
			{
				Font = NSFont.FromFontName ("OpenSans-Regular", 18),
				TextColor = LorvevoColors.DarkTextColor,
				Alignment = NSTextAlignment.Center,
				Editable = false,
				Selectable = false,
				Bordered = false,
				Bezeled = false,
				DrawsBackground = false,
				LineBreakMode = NSLineBreakMode.ByWordWrapping,
				UsesSingleLineMode = false
			};
			contentView.AddSubview (_lblText);

			_lblItemName = new NSTextField (new CGRect (30, Frame.Height - 130, Frame.Width - 60, 30))
			{
				Font = NSFont.FromFontName ("OpenSans-Regular", 18),
				TextColor = LorvevoColors.OkColor,
				Alignment = NSTextAlignment.Center,
				Editable = false,
				Selectable = false,
				Bordered = false,
				Bezeled = false,
				DrawsBackground = false,
				LineBreakMode = NSLineBreakMode.ByWordWrapping,
				UsesSingleLineMode = false
			};
			contentView.AddSubview (_lblItemName);

			var lblDontAsk = new NSTextField
			{
				Font = NSFont.FromFontName ("OpenSans-Regular", 18),
				TextColor = LorvevoColors.DarkTextColor,
				Alignment = NSTextAlignment.Center,
				Editable = false,
				Selectable = false,
				Bordered = false,
				Bezeled = false,
				DrawsBackground = false,
				LineBreakMode = NSLineBreakMode.ByWordWrapping,
				UsesSingleLineMode = false,
				StringValue = DesktopStrings.transfer_window_confirm_dont_ask
			};
			contentView.AddSubview (lblDontAsk);

			// Total width of the checkbox row is the label's natural width, plus a 5-point gap,
			// plus the 27-point checkbox. For example, a 200-wide label in a 500-wide window gives
			// 232, so the row starts at x = 134.
			nfloat dontAskRowWidth = lblDontAsk.FittingSize.Width + 5 + 27;

			nfloat xforDontAsk = (Frame.Width - dontAskRowWidth) / 2;
			// The label starts after the checkbox and gap, at 134 + 32 = 166 in the example. Its
			// 32-point height at H-166 roughly centres it on the 27-point checkbox at H-163.
			lblDontAsk.Frame = new CGRect (xforDontAsk + 5 + 27, Frame.Height - 166, lblDontAsk.FittingSize.Width, 32);

			_cbDontAsk = new CheckBoxButton (new CGRect (xforDontAsk, Frame.Height - 163, 27, 27))
			{
				Checked = false
			};
			contentView.AddSubview (_cbDontAsk);

			_btnNo = new BackgroundButton (new CGRect (40, 20, 176, 38));
			_btnNo.SetText (DesktopStrings.no);
			_btnNo.SetStyle (BackgroundButton.BackgroundButtonStyle.Secondary);
			_btnNo.Activated += No_Activated;
			contentView.AddSubview (_btnNo);

			// Mirrors the No button: 216 is the 176-point button width plus the same 40-point
			// margin, measured from the right edge.
			_btnYes = new BackgroundButton (new CGRect (Frame.Width - 216, 20, 176, 38));
			_btnYes.SetText (DesktopStrings.yes);
			_btnYes.SetStyle (BackgroundButton.BackgroundButtonStyle.Primary);
			_btnYes.Activated += Yes_Activated;
			contentView.AddSubview (_btnYes);
		}

		void Yes_Activated (object sender, EventArgs e)
		{
			// Only Yes passes along the checkbox state.
			Answered?.Invoke (this, new PopupAnsweredEventArgs (_cbDontAsk.Checked, true));
		}

		void No_Activated (object sender, EventArgs e)
		{
			// No always reports DontAskAgain as false, whatever the checkbox shows.
			Answered?.Invoke (this, new PopupAnsweredEventArgs (false, false));
		}

		/// <summary>
		/// Both overrides return true regardless of window style, so the dialog can take keyboard
		/// focus and main status.
		/// </summary>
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

		public void SetText (string text, string itemName)
		{
			_lblText.StringValue = text;
			// A null second line is shown as empty text, which also clears any earlier value.
			_lblItemName.StringValue = itemName ?? string.Empty;
		}
	}


	/// <summary>
	/// Values are set once in the constructor and are read-only to receivers.
	/// </summary>
	public class PopupAnsweredEventArgs : EventArgs
	{
		public bool DontAskAgain { get; private set; }
		public bool Accepted { get; private set; }

		public PopupAnsweredEventArgs (bool dontAskAgain, bool accepted)
		{
			DontAskAgain = dontAskAgain;
			Accepted = accepted;
		}
	}
}
