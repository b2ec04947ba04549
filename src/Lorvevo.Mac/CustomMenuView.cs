/*
 * Draws a menu row that shows a rounded highlight while the pointer is over it and runs a supplied
 * callback when a click is released on it. The constructor stores the callback, sets up hover
 * tracking and adds the hidden highlight label, which the enter and exit handlers show and hide.
 */
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac
{
    public class CustomMenuView : NSView
    {
        public CustomMenuView(CGRect frame, ContextMenuActionDelegate del)
            : base(frame)
        {
            _clickDelegate = del;

            // The tracked rectangle is Bounds as it is at construction. ActiveAlways keeps hover
            // events arriving even when the app is not frontmost.
            var trackingArea = new NSTrackingArea(
                Bounds,
                NSTrackingAreaOptions.ActiveAlways | NSTrackingAreaOptions.MouseEnteredAndExited,
                this,
                null);

            AddTrackingArea(trackingArea);

            // The label is inset 8 points on each side, so a 200-point-wide row gets a 184-point
            // highlight starting at x = 8.
            _lblHighlight = new NSTextField(new CGRect(8, 0, Bounds.Width - 16, Bounds.Height));
            _lblHighlight.Editable = false;
            _lblHighlight.Selectable = false;
            _lblHighlight.Bordered = false;
            _lblHighlight.Bezeled = false;
            // Layer-backing is turned on first so that Layer exists when the corner radius is set
            // on the next line.
            _lblHighlight.WantsLayer = true;
            _lblHighlight.Layer.CornerRadius = 5f;
            _lblHighlight.BackgroundColor = LorvevoColors.DarkerHighlightButtonColor;
            _lblHighlight.Hidden = true;

            AddSubview(_lblHighlight);
        }

        /// <summary>
        /// Returning true lets a click in an inactive window act on the row instead of only
        /// activating the window.
        /// </summary>
        public override bool AcceptsFirstMouse(NSEvent theEvent)
        {
            return true;
        }

        public override void MouseEntered(NSEvent theEvent)
        {
            _lblHighlight.Hidden = false;
        }

        public override void MouseExited(NSEvent theEvent)
        {
            _lblHighlight.Hidden = true;
        }

        public override void MouseUp(NSEvent theEvent)
        {
            // If the row was built with a null callback, the release does nothing.
            _clickDelegate?.Invoke();
        }

        public delegate void ContextMenuActionDelegate();

        private NSTextField _lblHighlight;
        private ContextMenuActionDelegate _clickDelegate;
    }
}
