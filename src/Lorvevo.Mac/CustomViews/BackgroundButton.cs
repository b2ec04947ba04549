/*
 * Renders a rounded, layer-backed action button whose label and spinner are centered in Layout, in
 * a filled Primary or an outlined Secondary style. SetStyle sets background, text color and border
 * from the stored style and the disabled flag, and the IsDisabled setter calls it again so the
 * colors follow the flag. IsLoading swaps the label for a spinning indicator. While the button is
 * loading or disabled, hover enter and exit leave the background unchanged. Init always starts in
 * Primary style.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac.CustomViews
{
    [Register(nameof(BackgroundButton))]
    public class BackgroundButton : NSButton
    {
        public enum BackgroundButtonStyle
        {
            Primary,
            Secondary
        }

        NSTextField _lblText;

        /// <summary>
        /// Stored so the IsDisabled setter and the hover handlers can apply the current style
        /// again.
        /// </summary>
        BackgroundButtonStyle _style;

        bool _isLoading;

        private bool _isDisabled;

        /// <summary>
        /// Permet de savoir si le bouton est en chargement, si c'est le cas le texte est caché et un activity indicator apparait a la place
        /// </summary>
        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                _isLoading = value;
                // Label and spinner visibility are always opposite, and the spinner animates only
                // while it is shown.
                _lblText.Hidden = _isLoading;
                _loadingView.Hidden = !_isLoading;

                if (_isLoading)
                {
                    _loadingView.StartAnimation(this);
                }
                else
                {
                    _loadingView.StopAnimation(this);
                }
            }
        }

        /// <summary>
        /// Permet de savoir si le bouton est desactivé ou non
        /// </summary>
        public bool IsDisabled
        {
            get
            {
                return _isDisabled;
            }
            set
            {
                _isDisabled = value;
                // Applying the stored style again puts the disabled background in place at once;
                // Secondary ignores the flag in SetStyle, so for it only hover changes.
                SetStyle(_style);
            }
        }

        /// <summary>
        /// Created in Init, which every constructor runs before any property can be used.
        /// </summary>
        NSProgressIndicator _loadingView;

        public BackgroundButton()
        {
            Init();
        }

        public BackgroundButton(NativeHandle handle) : base(handle)
        {
            Init();
        }

        [Export("initWithFrame:")]
        public BackgroundButton(CGRect frameRect) : base(frameRect)
        {
            Init();
        }

        /// <summary>
        /// SetStyle must run after the label is created because it sets the label's text color, and
        /// Layer is available because WantsLayer is set first.
        /// </summary>
        private void Init(int padding = 0)
        {
            Title = string.Empty;
            Bordered = false;

            WantsLayer = true;
            Layer.CornerRadius = 4;

            _lblText = new NSTextField();
            _lblText.Font = NSFont.FromFontName("FinalSix-Book", 15);
            _lblText.Alignment = NSTextAlignment.Center;
            _lblText.TextColor = NSColor.White;
            _lblText.Editable = false;
            _lblText.Selectable = false;
            _lblText.Bordered = false;
            _lblText.Bezeled = false;
            _lblText.DrawsBackground = false;
            AddSubview(_lblText);

            _loadingView = new NSProgressIndicator();
            _loadingView.Style = NSProgressIndicatorStyle.Spinning;
            _loadingView.Hidden = true;
            _loadingView.SetCustomColor(LorvevoColors.Ivoire50Color);
            AddSubview(_loadingView);

            // Every button starts as Primary; callers switch with SetStyle afterwards.
            SetStyle(BackgroundButtonStyle.Primary);

            // The tracked rectangle is Bounds at construction time, and ActiveAlways keeps hover
            // working when the window is not key.
            NSTrackingArea area = new NSTrackingArea(Bounds, NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveAlways, this, null);
            AddTrackingArea(area);
        }

        public void SetFont(NSFont font)
        {
            _lblText.Font = font;
        }

        public void SetText(string text)
        {
            _lblText.StringValue = text;
        }

        public void SetStyle(BackgroundButtonStyle style)
        {
            _style = style;

            if (_style == BackgroundButtonStyle.Primary)
            {
                if (_isDisabled)
                {
                    Layer.BackgroundColor = LorvevoColors.PrimaryButtonDisabledColor.CGColor;
                    _lblText.TextColor = LorvevoColors.PrimaryButtonForegroundColor;
                }
                else
                {
                    Layer.BackgroundColor = LorvevoColors.PrimaryButtonBackgroundColor.CGColor;
                    _lblText.TextColor = LorvevoColors.PrimaryButtonForegroundColor;
                }
                // The border width is cleared explicitly because a button switched from Secondary
                // would otherwise keep its 1-point border.
                Layer.BorderWidth = 0;
            }
            else if (_style == BackgroundButtonStyle.Secondary)
            {
                _lblText.TextColor = LorvevoColors.SecondaryButtonForegroundColor;

                // Secondary is outlined: it has a clear fill and a 1-point colored border.
                Layer.BackgroundColor = NSColor.Clear.CGColor;

                Layer.BorderColor = LorvevoColors.SecondaryButtonBorderColor.CGColor;
                Layer.BorderWidth = 1;
            }
        }

        public override void Layout()
        {
            base.Layout();

            // Keeps the label's x, spans the full width and centers it by its fitting height: a
            // frame 40 high with fitting height 18 gives y = 11.
            _lblText.Frame = new CGRect(_lblText.Frame.X, (Frame.Height - _lblText.FittingSize.Height) / 2, Frame.Width, _lblText.FittingSize.Height);

            // A 30-point spinner centered in a 200 by 40 frame lands at (85, 5).
            _loadingView.Frame = new CGRect((Frame.Width - 30) / 2, (Frame.Height - 30) / 2, 30, 30);
        }

        public override void MouseEntered(NSEvent theEvent)
        {
            base.MouseEntered(theEvent);
            if (!_isDisabled && !_isLoading)
            {
                if (_style == BackgroundButtonStyle.Primary)
                {
                    Layer.BackgroundColor = LorvevoColors.PrimaryButtonHoverBackgroundColor.CGColor;
                }
                else if (_style == BackgroundButtonStyle.Secondary)
                {
                    Layer.BackgroundColor = LorvevoColors.SecondaryButtonHoverColor.CGColor;
                }
            }
        }

        public override void MouseExited(NSEvent theEvent)
        {
            // A null event is allowed, so code can call MouseExited(null) to restore the resting
            // background without passing anything to base.
            if (theEvent != null)
            {
                base.MouseExited(theEvent);
            }

            // Skipped while disabled or loading so the disabled color, or the background kept
            // during loading, is not overwritten.
            if (!_isDisabled && !_isLoading)
            {
                if (_style == BackgroundButtonStyle.Primary)
                {
                    Layer.BackgroundColor = LorvevoColors.PrimaryButtonBackgroundColor.CGColor;
                }
                else if (_style == BackgroundButtonStyle.Secondary)
                {
                    Layer.BackgroundColor = LorvevoColors.SecondaryButtonBackgroundColor.CGColor;
                }
            }
        }
    }
}
