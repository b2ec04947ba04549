/*
 * Renders a tab from a borderless, title-less NSButton using three text fields: a rounded hover
 * highlight, a thin underline and a centred, word-wrapped title label. A tracking area shows the
 * highlight between MouseEntered and MouseExited. The Selected setter shows the underline and
 * switches the title between bold lavender and regular black. Layout sizes the underline and the
 * highlight from the title's fitting width, and the title text goes in through SetTitle rather
 * than NSButton's Title.
 */
using CoreGraphics;
using Foundation;
using AppKit;
using ObjCRuntime;
using System;

namespace Lorvevo.Mac.CustomViews
{
    [Register("TabButton")]
    public class TabButton : NSButton
    {
        private bool _selected;

        private NSTextField _lblBackgroundHighlight;
        private NSTextField _lblUnderline;
        private NSTextField _lblText;

        public bool Selected
        {
            get
            {
                return _selected;
            }

            set
            {
                _selected = value;

                _lblUnderline.Hidden = !_selected;

                // Font and colour are assigned only here, so the label keeps its default style
                // until Selected is set once.
                _lblText.Font = _selected ? NSFont.FromFontName("OpenSans-Bold", 14) : NSFont.FromFontName("OpenSans-Regular", 14);
                _lblText.TextColor = _selected ? LorvevoColors.LavenderColor : NSColor.Black;
                _lblText.SetLineSpacing(2, 17, NSTextAlignment.Center);
                // When the title's one-line fitting width reaches the label's width, word wrapping
                // breaks it, so the label moves to y 7 instead of 17: a 100-point label with a
                // 130-point title goes to 7.
                _lblText.Frame = new CGRect(0, _lblText.FittingSize.Width >= _lblText.Frame.Width ? 7 : 17, _lblText.Frame.Width, _lblText.Frame.Height);
            }
        }

        public TabButton()
        {
            this.Init();
        }

        public TabButton(NativeHandle handle) : base(handle)
        {
            this.Init();
        }

        [Export("initWithFrame:")]
        public TabButton(CGRect frameRect) : base(frameRect)
        {
            this.Init();
        }

        private void Init()
        {
            Title = string.Empty;
            Bordered = false;

            // Created without a frame; Layout gives it and the underline their sizes.
            _lblBackgroundHighlight = new NSTextField();
            _lblBackgroundHighlight.DrawsBackground = true;
            _lblBackgroundHighlight.BackgroundColor = LorvevoColors.HighlightButtonColor;
            _lblBackgroundHighlight.Editable = false;
            _lblBackgroundHighlight.Selectable = false;
            _lblBackgroundHighlight.Bezeled = false;
            _lblBackgroundHighlight.WantsLayer = true;
            _lblBackgroundHighlight.Layer.CornerRadius = 15;
            _lblBackgroundHighlight.Hidden = true;
            this.AddSubview(_lblBackgroundHighlight);

            _lblUnderline = new NSTextField();
            _lblUnderline.DrawsBackground = true;
            _lblUnderline.BackgroundColor = LorvevoColors.LavenderColor;
            _lblUnderline.Editable = false;
            _lblUnderline.Selectable = false;
            _lblUnderline.Bezeled = false;
            _lblUnderline.WantsLayer = true;
            _lblUnderline.Hidden = true;
            this.AddSubview(_lblUnderline);

            _lblText = new NSTextField(new CGRect(0, 0, Frame.Width, Frame.Height));
            _lblText.WantsLayer = true;
            _lblText.Layer.BackgroundColor = NSColor.Clear.CGColor;
            _lblText.Editable = false;
            _lblText.Selectable = false;
            _lblText.Bordered = false;
            _lblText.Bezeled = false;
            _lblText.DrawsBackground = false;
            _lblText.Alignment = NSTextAlignment.Center;
            _lblText.LineBreakMode = NSLineBreakMode.ByWordWrapping;
            this.AddSubview(_lblText);

            // ActiveAlways delivers the enter and exit events even when the window isn't key; the
            // tracked rectangle is the bounds at the moment Init runs.
            var area = new NSTrackingArea(Bounds, NSTrackingAreaOptions.ActiveAlways | NSTrackingAreaOptions.MouseEnteredAndExited, this, null);
            AddTrackingArea(area);
        }

        public void SetTitle(string value)
        {
            // Changes only the text; the underline and the highlight follow the new fitting width
            // at the next Layout, and the vertical offset at the next Selected assignment.
            this._lblText.StringValue = value;
        }

        public override void MouseEntered(NSEvent theEvent)
        {
            base.MouseEntered(theEvent);
            
            _lblBackgroundHighlight.Hidden = false;
        }

        public override void MouseExited(NSEvent theEvent)
        {
            base.MouseExited(theEvent);

            _lblBackgroundHighlight.Hidden = true;
        }

        public override void Layout()
        {
            base.Layout();

            // Underline is 85% of the title's fitting width, centred and 3 points tall at
            // Frame.Height - 6: a 120-point tab with an 80-point title gets a 68-point line at x
            // 26.
            this._lblUnderline.Frame = new CGRect((Frame.Width - (_lblText.FittingSize.Width * 0.85f)) / 2, Frame.Height - 6, _lblText.FittingSize.Width * 0.85f, 3);
            // Highlight is the title width plus 15, capped at the tab width and centred, with a
            // fixed height of 49 centred vertically; the x is clamped at 0 so a wide title's
            // highlight starts at the left edge.
            this._lblBackgroundHighlight.Frame = new CGRect(Math.Max((Frame.Width - this._lblText.FittingSize.Width - 15) / 2, 0), (Frame.Height - 49) / 2, Math.Min(_lblText.FittingSize.Width + 15, Frame.Width), 49);
        }
    }
}
