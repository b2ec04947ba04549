/*
 * Shows a button's AlternateImage while the pointer is over it and restores the normal image when
 * the pointer leaves. A tracking area added at construction delivers the enter and exit events. On
 * the first hover the current Image is saved and kept as the image to restore.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac.CustomViews
{
    [Register("HoverButton")]
    public class HoverButton : NSButton
    {
        #region Attributes

        private NSImage _normalImage;

        #endregion

        #region Constructors

        public HoverButton()
        {
            Init();
        }
		
		public HoverButton(NativeHandle handle) : base (handle)
		{
            Init();
		}
		
		[Export("initWithFrame:")]
		public HoverButton(CGRect frameRect) : base (frameRect)
		{
            Init();
        }

        /// <summary>
        /// Initialise le bouton
        /// </summary>
        private void Init()
        {
            // The tracking rectangle is taken from Bounds at construction and is not updated if
            // the button is resized later.
            NSTrackingArea mouseTrackingArea = new NSTrackingArea(Bounds, NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveInKeyWindow, this, null);
            AddTrackingArea(mouseTrackingArea);
        }

        #endregion

        #region Methods

        public override void MouseEntered(NSEvent theEvent)
        {
            base.MouseEntered(theEvent);

            UpdateImages();
            this.Image = AlternateImage;
        }

        public override void MouseExited(NSEvent theEvent)
        {
            // A null event skips the base call, so this method can be called directly to restore
            // the normal image.
            if (theEvent != null)
            {
                base.MouseExited(theEvent);
            }
            Image = _normalImage;
        }

        private void UpdateImages()
        {
            // Only the first captured image is kept, so later hovers restore that image rather
            // than whatever Image was last set to.
            if (_normalImage == null)
            {
                _normalImage = Image;
            }
        }
        #endregion
    }
}
