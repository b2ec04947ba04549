/*
 * Covers its superview with a partially transparent black layer and centres a fixed 410 by 240
 * white card on it holding a title, a wrapped message and an OK button. Callers add the view and
 * fill it with SetTexts, and the OK button removes the whole overlay. Until then, mouse-downs on
 * the overlay go nowhere.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac.CustomViews
{
	[Register("InfoPopupView")]
	public class InfoPopupView : NSView
	{
		private NSTextField _lblTitle;
		private NSTextField _lblText;
        private BackgroundButton _btnOk;

		public InfoPopupView() => Init();

		public InfoPopupView(NativeHandle handle) : base(handle) => Init();

		[Export("initWithFrame:")]
		public InfoPopupView(CGRect frameRect) : base(frameRect) => Init();

		private void Init()
		{
			WantsLayer = true;
			Layer.BackgroundColor = NSColor.FromRgba(0, 0, 0, 100).CGColor;

			var w = 410;
            var h = 240;

			// The card is placed once, from the overlay's bounds at construction, and is not
			// repositioned later.
			var view = new NSView(new CGRect((Bounds.Width - w) / 2, (Bounds.Height - h) / 2, w, h));
			
			view.WantsLayer = true;
			view.Layer.BackgroundColor = NSColor.White.CGColor;

			AddSubview(view);

			// The title band runs from y = 170 to 208 in the card's bottom-up coordinates.
			_lblTitle = new NSTextField(new CGRect(0, h - 70, w, 38))
			{
				Font = NSFont.FromFontName("OpenSans-Bold", 24),
				TextColor = LorvevoColors.DarkTextColor,
				Alignment = NSTextAlignment.Center,
				Editable = false,
				Selectable = false,
				Bordered = false,
				Bezeled = false,
				DrawsBackground = false
			};

			view.AddSubview(_lblTitle);

			// The message area spans y = 65 to 155, with 30 points of margin on each side, and
			// wraps by word.
			_lblText = new NSTextField(new CGRect(30, h - 175, w - 60, 90))
			{
				Font = NSFont.FromFontName("OpenSans-Regular", 18),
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

			view.AddSubview(_lblText);

            // Centred horizontally: (410 - 176) / 2 = 117.
            _btnOk = new BackgroundButton(new CGRect((w - 176) / 2f, 20, 176, 38));
            _btnOk.SetText(DesktopStrings.ok);
            _btnOk.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);

            _btnOk.Activated += Ok_Activated;

            view.AddSubview(_btnOk);
        }

		public void SetTexts(string title, string message)
		{
			_lblTitle.StringValue = title;
			_lblText.StringValue = message;
        }

		/// <summary>
		/// Removes the overlay itself, taking the card and button with it.
		/// </summary>
		private void Ok_Activated(object sender, EventArgs e) => RemoveFromSuperview();

		/// <summary>
		/// Not calling base keeps the click from travelling further up the responder chain.
		/// </summary>
		public override void MouseDown(NSEvent theEvent)
		{
			// Block mouse events
		}
	}
}
