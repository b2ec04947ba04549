/*
 * Draws a borderless, pill-shaped button whose content is an icon or a spinning loader in the same
 * left slot, followed by a text label, and which resizes itself to fit that content. Callers set
 * the icon and its size with SetImage, the label with SetText and the busy state with SetLoading.
 * Layout then places the three subviews and recomputes the button's width. A tracking area over
 * the bounds drives the hover effect, filling the layer with the highlight colour while the
 * pointer is inside.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac.CustomViews
{
	[Register("ImageTextButton")]
	public class ImageTextButton : NSButton
	{
		const int PADDING = 6;
		const int SPACING = 6;
		const int LOADER_SIZE = 15;

		private CGColor _highlightColor;

		private NSTextField _lblText;
		private NSImageView _imgView;
		private NSProgressIndicator _loader;

		private float _imgWidth;
		private float _imgHeight;

		public ImageTextButton() => Init();

		public ImageTextButton(NativeHandle handle) : base(handle) => Init();

		[Export("initWithFrame:")]
		public ImageTextButton(CGRect frameRect) : base(frameRect) => Init();

		private void Init(int padding = 0)
		{
			Title = string.Empty;
			Image = null;
			Bordered = false;

			_highlightColor = LorvevoColors.HighlightButtonColor.CGColor;

			WantsLayer = true;
			// Half the height rounds the ends into a pill; it uses the bounds at construction
			// time.
			Layer.CornerRadius = Bounds.Height / 2;
			Layer.BorderColor = NSColor.Clear.CGColor;

            _imgView = new NSImageView(new CGRect(PADDING, PADDING, Frame.Width - PADDING * 2, Frame.Width - PADDING * 2));
            
            AddSubview(_imgView);

			_loader = new NSProgressIndicator(new CGRect(PADDING, PADDING, LOADER_SIZE, LOADER_SIZE))
			{
				Style = NSProgressIndicatorStyle.Spinning,
				Hidden = true
			};

			AddSubview(_loader);

            _lblText = new NSTextField(new CGRect(PADDING + _imgView.Frame.Width + SPACING, 0, Frame.Width, Frame.Height - padding * 2))
            {
                Font = NSFont.FromFontName("FinalSix-Book", 15),
                TextColor = LorvevoColors.LavenderColor,
                Editable = false,
                Selectable = false,
                Bordered = false,
                Bezeled = false,
                DrawsBackground = false
            };

            AddSubview(_lblText);

			var trackingArea = new NSTrackingArea(Bounds, NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveInActiveApp | NSTrackingAreaOptions.InVisibleRect, this, null);

			AddTrackingArea(trackingArea);
		}

        public override void Layout() 
		{
			base.Layout();

            _lblText.SizeToFit();

			// Loader and icon share the same left slot, vertically centred; for a 30-point-high
			// button the loader sits at y = (30 - 15) / 2 = 7.5.
			_loader.Frame = new CGRect(PADDING, (Frame.Height - LOADER_SIZE) / 2, LOADER_SIZE, LOADER_SIZE);
			// Uses the size stored by SetImage, so the icon is zero-sized until SetImage has run.
			_imgView.Frame = new CGRect(PADDING, (Frame.Height - _imgHeight) / 2, _imgWidth, _imgHeight);
			_lblText.Frame = new CGRect(PADDING + _imgView.Frame.Width + SPACING, (Frame.Height - _lblText.Frame.Height) / 2, _lblText.Frame.Width, _lblText.Frame.Height);

			// Width is padding on both sides plus icon, gap and fitted label: a 20-point icon and
			// an 80-point label give 6 * 2 + 20 + 6 + 80 = 118.
			var w = PADDING * 2 + _imgView.Frame.Width + SPACING + _lblText.Frame.Width;

			// Right alignment keeps the right edge fixed: X 100 and width 200 become X 182 and
			// width 118, still ending at 300.
			if (Alignment == NSTextAlignment.Right)
				Frame = new CGRect(Frame.X + (Frame.Width - w), Frame.Y, w, Frame.Height);
			else
				Frame = new CGRect(Frame.X, Frame.Y, w, Frame.Height);
            
        }

		public void SetImage(string imageName, float width, float height)
		{
			_imgView.Image = NSImage.ImageNamed(imageName);
			_imgHeight = height;
			_imgWidth = width;
		}

		/// <summary>
		/// Swaps the icon for the spinner in the same slot; the label does not move, because Layout
		/// uses the icon's frame width whether or not the icon is hidden.
		/// </summary>
		public void SetLoading(bool loading)
		{
			if (loading)
			{
				_imgView.Hidden = true;
                _loader.Hidden = false;
				_loader.StartAnimation(this);
            }
			else
			{
				_imgView.Hidden = false;
                _loader.Hidden = true;
				_loader.StopAnimation(this);
            }
		}

		public void SetText(string text) => _lblText.StringValue = text;

        public override void MouseEntered(NSEvent theEvent)
		{
			base.MouseEntered(theEvent);

            Layer.BackgroundColor = _highlightColor;
        }

		public override void MouseExited(NSEvent theEvent)
		{
			base.MouseExited(theEvent);

            Layer.BackgroundColor = NSColor.Clear.CGColor;
        }
    }
}
