/*
 * Provides a hover-highlighting text link as an NSButton whose own title is blanked and whose text
 * is drawn by a child NSTextField. Every constructor runs Init to build the layer-backed, clear
 * button and the label. Setup must be called before use: it sets the text, sizes the label and the
 * button together, rounds the corners and installs the tracking area. The mouse-enter and
 * mouse-exit overrides then swap the layer colour between the highlight and clear.
 */
using System;

using Lorvevo.Mac;

using AppKit;

using CoreGraphics;

using Foundation;

using ObjCRuntime;

namespace Lorvevo.Mac.CustomViews
{
    [Register("TextButton")]
    public class TextButton : NSButton
    {
        private NSTextField _lblText;
        private CGColor _highlightColor;

        /// <summary>
        /// Horizontal inset on each side of the label, so the button is always ten points wider
        /// than the label.
        /// </summary>
        private const int PADDING = 5;

        public TextButton() : base()
        {
            Init();
        }

        public TextButton(NativeHandle handle) : base(handle)
        {
            this.Init();
        }

        [Export("initWithFrame:")]
        public TextButton(CGRect frameRect) : base(frameRect)
        {
            Init();
        }

        private void Init()
        {
            this.Title = string.Empty;
            this.Bordered = false;
            this.WantsLayer = true;
            this.Layer.BackgroundColor = NSColor.Clear.CGColor;
            // Bounds may still be empty here, so Setup recomputes the radius once the real height
            // is known.
            this.Layer.CornerRadius = (this.Bounds.Height / 2);
            _highlightColor = LorvevoColors.HighlightButtonColor.CGColor;
            // Placeholder frame that Setup replaces.
            _lblText = new NSTextField(new CGRect(PADDING, 0, 100, 30));
            _lblText.Editable = false;
            _lblText.Selectable = false;
            _lblText.Bordered = false;
            _lblText.Bezeled = false;
            _lblText.DrawsBackground = false;
            this.AddSubview(_lblText);
        }

        public string TextValue
        {
            get { return _lblText?.StringValue; }
        }

        public void Setup(string text, string fontName, float fontSize, NSColor textColor, int maxWidth = -1)
        {
            _lblText.StringValue = text;
            _lblText.Font = NSFont.FromFontName(fontName, fontSize);
            _lblText.TextColor = textColor;
            // The label is measured before wrapping is turned on, so the height is that of one
            // line.
            _lblText.SizeToFit();

            _lblText.UsesSingleLineMode = false;
            ((NSTextFieldCell)_lblText.Cell).Wraps = true;
            ((NSTextFieldCell)_lblText.Cell).Scrollable = false;
            _lblText.LineBreakMode = NSLineBreakMode.TruncatingTail;

            nfloat newWidth = _lblText.Frame.Width ;
            nfloat newHeight = _lblText.Frame.Height ;

            // With maxWidth 150 and a label measured at 190, 190 + 10 exceeds 150, so the label
            // gets 140 and the button 150. The height stays at one line, so the text is cut off at
            // the tail.
            if (maxWidth > 0)
            {
              if ( _lblText.Frame.Width + 2*PADDING  > maxWidth)
              {
                newWidth = maxWidth-(2*PADDING);
              } 
            }
            this.Frame = new CGRect(
                this.Frame.X,
                this.Frame.Y,
                newWidth + (2*PADDING),
                newHeight
            );

            _lblText.Frame = new CGRect(PADDING, 0, newWidth, newHeight);
            this.Layer.CornerRadius = this.Frame.Height / 2;

            // Built from Bounds after the resize, so it covers the whole new frame. ActiveAlways
            // keeps hover working when the window is not key.
            var tracking = new NSTrackingArea(this.Bounds, (NSTrackingAreaOptions.MouseEnteredAndExited |
                                                            NSTrackingAreaOptions.ActiveAlways),
                                                            this, null);
            this.AddTrackingArea(tracking);
        }

        public NSTextField TextLabel
        {
            get { return _lblText; }
        }

        public void SetUnderline()
        {
            // Rebuilt from the current text, so call it after Setup.
            var mutableString = new NSMutableAttributedString(_lblText.StringValue);
            mutableString.AddAttribute(NSStringAttributeKey.UnderlineStyle, new NSNumber(1), new NSRange(0, mutableString.Length));
            _lblText.AttributedStringValue = mutableString;
        }

        public void SetHighlightColor(NSColor color)
        {
            // Applied at the next mouse enter.
            _highlightColor = color.CGColor;
        }

        public override void MouseEntered(NSEvent theEvent)
        {
            base.MouseEntered(theEvent);
            this.Layer.BackgroundColor = _highlightColor;
        }

        public override void MouseExited(NSEvent theEvent)
        {
            base.MouseExited(theEvent);
            this.Layer.BackgroundColor = NSColor.Clear.CGColor;
        }
    }
}
