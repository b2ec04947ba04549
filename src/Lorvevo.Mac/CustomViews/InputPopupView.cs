/*
 * A full-size overlay that dims whatever is behind it and centres a white 410×280 panel holding an
 * image, a title, a name box and Cancel and Create buttons. Init builds the layout once, and Setup
 * must then supply the text, the image and the async create callback before Create is pressed.
 * Create stays disabled until the box has text. Pressing it awaits the callback, then closes the
 * overlay on true or gives the box the error border on false. Cancel closes without calling back.
 */
using System;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac.CustomViews
{
    [Register("InputPopupView")]
    public class InputPopupView : NSView
    {
        private NSView _panel;
        private NSTextField _lblTitle;
        private NSImageView _imgView;
        private InputTextBox _itbName;

        private BackgroundButton _btnYes;
        private BackgroundButton _btnNo;

        /// <summary>
        /// Returns true when the name was accepted and the popup may close; false keeps it open
        /// with the error border.
        /// </summary>
        public delegate Task<bool> CreateDelegate(string name);
        private CreateDelegate _positiveCallback;

        public InputPopupView()
        {
            Init();
        }

        public InputPopupView(NativeHandle handle) : base(handle)
        {
            Init();
        }

        [Export("initWithFrame:")]
        public InputPopupView(CGRect frameRect) : base(frameRect)
        {
            Init();
        }

        private void Init()
        {
            WantsLayer = true;
            // Black at alpha 100 of 255, so the content behind stays visible but dimmed.
            Layer.BackgroundColor = NSColor.FromRgba(0,0,0,100).CGColor;

            var width = 410;
            var height = 280;

            // The panel is centred from Bounds at construction, e.g. an 800×600 overlay puts it at
            // (195, 160). The view therefore needs its final frame when created, because the
            // parameterless constructor has zero bounds.
            _panel = new NSView(new CGRect((Bounds.Width - width)/2, (Bounds.Height - height)/2, width, height));
            _panel.WantsLayer = true;
            _panel.Layer.BackgroundColor = NSColor.White.CGColor;
            AddSubview(_panel);

            _imgView = new NSImageView();
            _panel.AddSubview(_imgView);

            // AppKit's origin is bottom-left, so the title sits above the box at 100 and the
            // buttons at 30, with the image placed at 200 in Setup.
            _lblTitle = new NSTextField(new CGRect(0, 135, width, 39))
            {
                Font = NSFont.FromFontName("OpenSans-ExtraBold", 14),
                TextColor = LorvevoColors.DarkTextColor,
                Alignment = NSTextAlignment.Center,
                Editable = false,
                Selectable = false,
                Bordered = false,
                Bezeled = false,
                DrawsBackground = false,
            };
            _panel.AddSubview(_lblTitle);

            _itbName = new InputTextBox(new CGRect(30, 100, width - 60, 42));
            _itbName.Changed += Input_Changed;
            _panel.AddSubview(_itbName);

            _btnNo = new BackgroundButton(new CGRect(20, 30, 176, 38));
            _btnNo.SetText(DesktopStrings.cancel);
            _btnNo.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
            _btnNo.Activated += No_Activated;
            _panel.AddSubview(_btnNo);

            // 410 − 196 = 214, and 214 + 176 leaves the same 20-point margin on the right as
            // Cancel has on the left.
            _btnYes = new BackgroundButton(new CGRect(width - 196, 30, 176, 38));
            _btnYes.SetText(DesktopStrings.desktop_create);
            _btnYes.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
            _btnYes.Activated += Yes_Activated;
            _btnYes.IsDisabled = true;
            _panel.AddSubview(_btnYes);
        }

        private void Input_Changed(object sender, EventArgs e)
        {
            _btnYes.IsDisabled = string.IsNullOrEmpty(_itbName.StringValue);
            // Editing after a failed create clears the error border set by Yes_Activated.
            _itbName.Layer.BorderColor = LorvevoColors.GrayLineColor.CGColor;
        }

        public void Setup(string title, string placeholder, string imgName, int imgWidth, int imgHeight, CreateDelegate positiveCallback)
        {
            _lblTitle.StringValue = title;
            _itbName.SetPlaceholder(placeholder);

            _imgView.Image = NSImage.ImageNamed(imgName);
            // Centres the image horizontally with its bottom edge at y 200; an 80-wide image lands
            // at x 165.
            _imgView.Frame = new CGRect((_panel.Frame.Width - imgWidth) / 2, 200, imgWidth, imgHeight);

            _positiveCallback = positiveCallback;
        }

        private async void Yes_Activated(object sender, EventArgs e)
        {
            try
            {
                _btnYes.IsLoading = true;
                var isCreated = await _positiveCallback(_itbName.StringValue);
                if (isCreated)
                    RemoveFromSuperview();
                else
                    _itbName.Layer.BorderColor = LorvevoColors.ErrorColor.CGColor;
            }
            finally
            {
                // Runs even if the callback throws, so the button never stays in its loading
                // state.
                _btnYes.IsLoading = false;
            }
        }

        private void No_Activated(object sender, EventArgs e)
        {
            RemoveFromSuperview();
        }

        /// <summary>
        /// Because the override is empty, clicking the dimmed area outside the panel does not
        /// dismiss the popup either.
        /// </summary>
        public override void MouseDown(NSEvent theEvent)
        {
            // no need to propagate this to the parent view
        }
    }
}
