/*
 * A bordered box with a borderless, centred editable field stacked over a same-sized grey
 * placeholder label; the placeholder shows only while the field is empty. Every edit updates the
 * placeholder and re-raises the field's Changed event to the owner. SetPlaceholder and SetText
 * refresh the placeholder in the same way but do not raise Changed. Each layout pass makes the
 * field first responder so typing starts at once.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac.CustomViews
{
	[Register("InputTextBox")]
	public class InputTextBox : NSView
	{
		private NSTextField _lblPlaceholder;
		private NSTextField _lblText;

		/// <summary>
		/// The getter returns null and the setter does nothing while the inner field is null; the
		/// setter does not update the placeholder, unlike SetText.
		/// </summary>
		public string StringValue
		{
			get => _lblText?.StringValue;
            set
			{
				if (_lblText != null)
					_lblText.StringValue = value;
			}
		}

		/// <summary>
		/// Raised after each user edit with the inner field, not this view, as sender.
		/// </summary>
		public event EventHandler<EventArgs> Changed;

		public InputTextBox()
		{
			Init();
		}

        public override void Layout()
        {
            base.Layout();
            // Runs on every layout pass, so focus returns to the field whenever this view is laid
            // out again.
            Window?.MakeFirstResponder(_lblText);
        }

		public InputTextBox(NativeHandle handle) : base(handle)
		{
			Init();
		}

		[Export("initWithFrame:")]
		public InputTextBox(CGRect frameRect) : base(frameRect)
		{
			Init();
		}

		private void Init()
		{
            WantsLayer = true;
            Layer.BorderWidth = 1;
            Layer.BorderColor = LorvevoColors.GrayLineColor.CGColor;

            _lblPlaceholder = new NSTextField();
            _lblPlaceholder.Editable = false;
            _lblPlaceholder.Selectable = false;
            _lblPlaceholder.Bordered = false;
            _lblPlaceholder.Bezeled = false;
            _lblPlaceholder.DrawsBackground = false;
            // Starts hidden and becomes visible only when a refresh finds the field empty.
            _lblPlaceholder.Hidden = true;
            _lblPlaceholder.Font = NSFont.FromFontName("OpenSans-Regular", 14);
            _lblPlaceholder.Alignment = NSTextAlignment.Center;
            _lblPlaceholder.TextColor = LorvevoColors.PlaceholderTextColor;
            // Both frames take the width from Bounds at construction, so they keep that width if
            // this view is resized later.
            _lblPlaceholder.Frame = new CGRect(0, 7, Bounds.Width, 25);
            AddSubview(_lblPlaceholder);

            _lblText = new NSTextField();
            _lblText.Editable = true;
            _lblText.Selectable = true;
            _lblText.Bordered = false;
            _lblText.Bezeled = false;
            _lblText.DrawsBackground = false;
            _lblText.Alignment = NSTextAlignment.Center;
            _lblText.Font = NSFont.FromFontName("OpenSans-Regular", 14);
            _lblText.TextColor = LorvevoColors.DarkTextColor;
            _lblText.Frame = new CGRect(0, 7, Bounds.Width, 25);
            _lblText.Changed += Text_Changed;
            // The layer border from above is the only outline the box shows.
            _lblText.FocusRingType = NSFocusRingType.None;
            AddSubview(_lblText);
        }

        private void Text_Changed(object sender, EventArgs e)
        {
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
            // Does not go through Text_Changed, so listeners to Changed are not notified of this
            // value.
            _lblPlaceholder.Hidden = !string.IsNullOrEmpty(_lblText.StringValue);
        }
    }
}
