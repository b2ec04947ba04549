/*
 * Builds a borderless, image-only button whose layer is rounded into a pill or circle and filled
 * with a highlight colour while the pointer is over it. Init sets the look, works out the image
 * size from the frame and an optional padding, and adds a tracking area for enter and exit events.
 * SetImage resizes a named image to that stored size, so the frame and padding passed at
 * construction decide how large every image is drawn. SetHighlightColor must be called before the
 * hover effect has a colour to show.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using System.Drawing;

namespace Lorvevo.Mac.CustomViews
{
    [Register("ImageButton")]
    public class ImageButton : NSButton
    {
        #region Attributes

        /// <summary>
        /// Stays null until SetHighlightColor is called.
        /// </summary>
        private CGColor _highlightColor;
        private CGSize _imgSize;

        #endregion

        #region Constructors

        public ImageButton()
        {
            Init();
        }
		
		public ImageButton(NativeHandle handle) : base (handle)
		{
            Init();
		}
		
		[Export("initWithFrame:")]
		public ImageButton(CGRect frameRect) : base (frameRect)
		{
            Init();
        }

        public ImageButton(CGRect frameRect, int padding) : base(frameRect)
        {
            Init(padding);
        }

        /// <summary>
        /// The small buttons of a transfer row draw their image 5 points inside the frame.
        /// </summary>
        public ImageButton(CGRect frameRect, TagImageBtn tag) : base(frameRect)
        {
            Init(5);
        }

        public ImageButton(CGRect frameRect, ImageType type) : base(frameRect)
        {
            Init();
        }

        public enum TagImageBtn
        {
            TransferClose,
            TransferFolder,
            TransferErrorInfo
        }

        public enum ImageType
        {
            Right
        }

        /// <summary>
        /// Initialise le bouton
        /// </summary>
        private void Init(int padding = 0)
        {
            Title = string.Empty;
            Bordered = false;
            ImagePosition = NSCellImagePosition.ImageOnly;

            // Padding is removed from both sides, so a 40x40 frame with a padding of 8 gives a
            // 24x24 image.
            _imgSize = new CGSize(Frame.Width - padding * 2, Frame.Height - padding * 2);

            // Ajoute un layer pour faire un effet au survol du bouton
            WantsLayer = true;
            Layer.BackgroundColor = NSColor.Clear.CGColor;
            // A radius of half the height makes a square button a circle and a wider one a pill.
            Layer.CornerRadius = Bounds.Height / 2f;

            // Indique à l'objet qu'il doit être notifié lors de l'entrée et la sortie du curseur de la souris
            var trackingArea = new NSTrackingArea(Bounds,
                NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveInKeyWindow, this, null);
            AddTrackingArea(trackingArea);
        }

        #endregion

        #region Methods
        
        public void SetHighlightColor(NSColor color)
        {
            _highlightColor = color.CGColor;
        }

        /// <summary>
        /// A copy of the named image is resized to the size worked out in Init and assigned to the
        /// button, so other users of the named image keep its size.
        /// </summary>
        public void SetImage(string imageName)
        {
            var img = NSImage.ImageNamed(imageName).Copy() as NSImage;
            img.Size = _imgSize;
            Image = img;
        }

        #endregion
        #region Events
        public override void MouseEntered(NSEvent theEvent)
        {
            base.MouseEntered(theEvent);

            Layer.BackgroundColor = _highlightColor;
        }

        public override void MouseExited(NSEvent theEvent)
        {
            base.MouseExited(theEvent);
            
            // Leaving clears only the fill colour; the image and the rounded corners stay as they
            // are.
            Layer.BackgroundColor = NSColor.Clear.CGColor;
        }
        #endregion
    }

    /// <summary>
    /// Paddings passed to ImageButton(CGRect, int): a 20x20 close button shows a 12x12 image.
    /// </summary>
    public enum CloseButtonSize
    {
        Dim12 = 4
    }

    public enum PlayPauseButtonSize
    {
        Dim22x22 = 0
    }

    public enum ImageButtonOrder
    {
        T_Second = 2,
        T_Fifth = 5
    }
}
