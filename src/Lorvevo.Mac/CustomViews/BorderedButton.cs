/*
 * Draws a flat NSButton as a rounded box with a one-point border, using a separate read-only text
 * field as the caption instead of the button's own title. Every constructor runs Init, which
 * builds and centres the label, registers a hover tracking area and sets up the layer, so these
 * exist before any other member runs. SetText changes the caption and re-centres it from the
 * label's fitting size. The Enabled setter and the mouse enter and exit handlers swap the layer
 * and text colours between the normal, disabled and hover sets.
 */
using System;

using AppKit;
using Foundation;
using Lorvevo.Mac;

namespace Lorvevo.Mac.CustomViews
{
    [Register("BorderedButton")]
    public class BorderedButton : NSButton
    {
        #region Constructors
        public BorderedButton()
            : base()
        {
            Init();
        }
        /// <summary>
        /// Used when the runtime wraps an existing native instance; Init still runs so the label
        /// and layer are present.
        /// </summary>
        public BorderedButton(ObjCRuntime.NativeHandle handle)
            : base(handle)
        {
            Init();
        }
        [Export("initWithFrame:")]
        public BorderedButton(CoreGraphics.CGRect frameRect) : base(frameRect)
        {
            Init();
        }
        #endregion

        private NSTextField _lblText;

        #region Methods
        private void Init()
        {
            // The native title is blanked and the bezel turned off so only the child label and the
            // layer drawing show.
            Title = String.Empty;
            Bordered = false;


            _lblText = new NSTextField(new CoreGraphics.CGRect(0, 0, Frame.Width, Frame.Height));
            _lblText.Font = NSFont.FromFontName("FinalSix-Book", 11f);
            _lblText.TextColor = LorvevoColors.SecondaryButtonForegroundColor;
            _lblText.Editable = false;
            _lblText.Selectable = false;
            _lblText.Bordered = false;
            _lblText.Bezeled = false;
            _lblText.DrawsBackground = false;
            _lblText.Alignment = NSTextAlignment.Center;
            var size = _lblText.FittingSize;
            // Centres the label by its fitting size: in a 100x30 frame with a 40x14 label, the
            // origin is (30, 8). This uses the frame at construction time, so later size or text
            // changes need CenterText.
            _lblText.Frame = new CoreGraphics.CGRect((Frame.Width - size.Width) / 2, (Frame.Height - size.Height) / 2, size.Width, size.Height);
            AddSubview(_lblText);
            // The area covers the bounds as they are now and is active even when the window isn't
            // key, so hover colours also change in background windows.
            var area = new NSTrackingArea(Bounds, NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveAlways, this, null);
            AddTrackingArea(area);
            
            // WantsLayer must be set before Layer is used, since turning it on is what makes the
            // view layer-backed.
            WantsLayer = true;
            Layer.CornerRadius = 4;
            Layer.BorderColor = LorvevoColors.SecondaryButtonBorderColor.CGColor;
            Layer.BackgroundColor = LorvevoColors.SecondaryButtonBackgroundColor.CGColor;
            Layer.BorderWidth = 1f;
        }
        /// <summary>
        /// Reports the size the label needs for its current text, so callers can size the button to
        /// fit it.
        /// </summary>
        public CoreGraphics.CGSize FittingLabelSize
        {
            get
            {
                return _lblText.FittingSize;
            }
        }
        public void CenterText()
        {
            var size = _lblText.FittingSize;
            _lblText.Frame = new CoreGraphics.CGRect((Frame.Width - size.Width) / 2, (Frame.Height - size.Height) / 2, size.Width, size.Height);

        }
        public void SetText(string text)
        {
            _lblText.StringValue = text;
            CenterText();
            
        }

        public override bool Enabled
        {
            get
            {
                return base.Enabled;
            }
            set
            {
                base.Enabled = value;
                // Background, border and text colours switch together, so the enabled and disabled
                // colour sets never mix.
                this.Layer.BackgroundColor = value ? LorvevoColors.SecondaryButtonBackgroundColor.CGColor : LorvevoColors.SecondaryButtonDisabledBackgroundColor.CGColor;
                this.Layer.BorderColor = value ? LorvevoColors.SecondaryButtonBorderColor.CGColor : LorvevoColors.SecondaryButtonDisabledBorderColor.CGColor;
                _lblText.TextColor = value? LorvevoColors.SecondaryButtonForegroundColor : LorvevoColors.SecondaryButtonDisabledForegroundColor;

            }
        }
        #endregion
        #region MouseEvents
        public override void MouseEntered(NSEvent theEvent)
        {
            base.MouseEntered(theEvent);
            // Hover only changes the background; the border and text keep their current colours.
            // A disabled button keeps its disabled colours.
            if (Enabled)
                Layer.BackgroundColor = LorvevoColors.SecondaryButtonHoverColor.CGColor;
        }
        public override void MouseExited(NSEvent theEvent)
        {
            base.MouseExited(theEvent);
            if (Enabled)
                Layer.BackgroundColor = LorvevoColors.SecondaryButtonBackgroundColor.CGColor;
        }
        #endregion
    }
}
