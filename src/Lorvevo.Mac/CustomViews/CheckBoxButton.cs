/*
 * Implements a checkbox as a borderless NSButton that draws its tick image in a child image view
 * and flips its own state on each click. Init, run from every constructor, places a hidden rounded
 * highlight under an 18-point image view and registers a hover tracking area. The Activated
 * handler inverts Checked. The Checked setter then swaps between the check_on and check_off images
 * and raises CheckedChanged with the new value.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Mac.ViewControllers;

namespace Lorvevo.Mac.CustomViews
{
	[Register("CheckBoxButton")]
	public class CheckBoxButton : NSButton
    {
        #region Constructors
        public CheckBoxButton()
            : base()
        {
            Init();
        }
        public CheckBoxButton(ObjCRuntime.NativeHandle handle)
            : base(handle)
        {
            Init();
        }
        [Export("initWithFrame:")]
        public CheckBoxButton(CGRect frameRect) : base(frameRect)
        {
            Init();
        }
        #endregion

        #region Variables
        private NSImageView _imgView;
        private NSTextField _lblHighlight;
        /// <summary>
        /// Init never assigns Checked, so no tick image is shown until Checked is first set.
        /// </summary>
        private bool _checked;
        public event EventHandler<bool> CheckedChanged;
        #endregion

        #region properties
        public bool Checked
        {
            get
            {
                return _checked;
            }
            set
            {
                // CheckedChanged is raised on every assignment, including setting the same value
                // again and changes made from code rather than clicks.
                _checked = value;
                _imgView.Image = NSImage.ImageNamed(_checked ? "check_on" : "check_off");
                if (CheckedChanged != null)
                {
                    CheckedChanged(this, _checked);
                }
            }
        }

        #endregion
        #region Methods
        private void Init()
        {

            Bordered = false;
            Title = String.Empty;

            // Added before the image view, so it sits beneath the tick and shows as a background
            // behind it on hover.
            _lblHighlight = new NSTextField(new CGRect(0, 0, 27, 27));
            _lblHighlight.Editable = false;
            _lblHighlight.Selectable = false;
            _lblHighlight.Bordered = false;
            _lblHighlight.Bezeled = false;
            _lblHighlight.BackgroundColor = LorvevoColors.HighlightButtonColor;
            _lblHighlight.WantsLayer = true;
            _lblHighlight.Layer.CornerRadius = 18;
            _lblHighlight.Hidden = true;
            AddSubview(_lblHighlight);


            // The 4.5 inset on each side centres the 18-point image in the 27-point highlight: (27
            // - 18) / 2 = 4.5.
            _imgView = new NSImageView(new CGRect(4.5, 4.5, 18, 18));
            AddSubview(_imgView);

            var area = new NSTrackingArea(Bounds, NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveAlways, this, null);
            AddTrackingArea(area);

            Enabled = true;

            // Clicks arrive through Activated. The handler goes through the Checked property so
            // the image and the event update together.
            this.Activated += CheckBoxButton_Activated;
        }

        void CheckBoxButton_Activated(object sender, EventArgs e)
        {
            
            Checked = !Checked;
        }

        #endregion
        #region MouseEvents
        public override void MouseEntered(NSEvent theEvent)
        {
            base.MouseEntered(theEvent);
            // Hover only shows or hides the highlight and never changes the checked state.
            _lblHighlight.Hidden = false ;
        }
        public override void MouseExited(NSEvent theEvent)
        {
            base.MouseExited(theEvent);
            _lblHighlight.Hidden = true ;
        }
        #endregion
    }
}
