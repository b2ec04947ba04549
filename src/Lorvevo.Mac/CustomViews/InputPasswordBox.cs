/*
 * Builds a bordered, centred password field that shows a grey placeholder in the same spot while
 * it is empty. The secure field sits on top of a read-only label with the same frame. Every edit,
 * SetText and SetPlaceholder re-evaluates whether the label is hidden, and edits are re-raised
 * through Changed.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac.CustomViews
{
	[Register("InputPasswordBox")]
	public class InputPasswordBox : NSView
	{
		private NSTextField _lblPlaceholder;
		private NSSecureTextField _lblText;

		/// <summary>
		/// Raised after the placeholder has been updated, with the inner secure field as sender.
		/// </summary>
		public event EventHandler<EventArgs> Changed;

        /// <summary>
        /// Reads and writes the secure field directly; the setter leaves the placeholder's
        /// visibility as it was.
        /// </summary>
        public string StringValue
		{
            get 
			{ 
				return _lblText?.StringValue;
            }
            set 
			{
                if (_lblText != null)
				    _lblText.StringValue = value;
            }
        }

        public InputPasswordBox() => Init();

		public InputPasswordBox(NativeHandle handle) : base(handle) => Init();

		[Export("initWithFrame:")]
		public InputPasswordBox(CGRect frameRect) : base(frameRect) => Init();

		private void Init()
		{
			WantsLayer = true;
			Layer.BorderWidth = 1;
			Layer.BorderColor = LorvevoColors.GrayLineColor.CGColor;

			// Starts hidden and shows only once SetPlaceholder, SetText or an edit finds the field
			// empty.
			_lblPlaceholder = new NSTextField
			{
				Editable = false,
				Selectable = false,
				Bordered = false,
				Bezeled = false,
				DrawsBackground = false,
				Hidden = true,
				Font = NSFont.FromFontName("OpenSans-Regular", 14),
				Alignment = NSTextAlignment.Center,
				TextColor = LorvevoColors.PlaceholderTextColor,
				Frame = new CGRect(0, 7, Bounds.Width, 25)
			};

			AddSubview(_lblPlaceholder);

			// Added after the placeholder, so it is drawn above it and receives the clicks; both
			// use the bounds width from construction.
			_lblText = new NSSecureTextField
			{
				Editable = true,
				Selectable = true,
				Bordered = false,
				Bezeled = false,
				DrawsBackground = false,
				Alignment = NSTextAlignment.Center,
				Font = NSFont.FromFontName("OpenSans-Regular", 14),
				TextColor = LorvevoColors.DarkTextColor,
                Frame = new CGRect(0, 7, Bounds.Width, 25)
			};

			_lblText.Changed += Text_Changed;

			_lblText.FocusRingType = NSFocusRingType.None;
			AddSubview(_lblText);
		}

        private void Text_Changed(object sender, EventArgs e)
        {
			// Hidden whenever any text is present; clearing the field brings it back.
			_lblPlaceholder.Hidden = !string.IsNullOrEmpty(_lblText.StringValue);

			Changed?.Invoke(sender, e);
        }

        public void SetPlaceholder(string placeholderText)
        {
            _lblPlaceholder.StringValue = placeholderText;
			_lblPlaceholder.Hidden = !string.IsNullOrEmpty(_lblText.StringValue);
        }

        public void SetText(string text)
		{
            _lblText.StringValue = text;
			_lblPlaceholder.Hidden = !string.IsNullOrEmpty(_lblText.StringValue);
        }

    }
}
