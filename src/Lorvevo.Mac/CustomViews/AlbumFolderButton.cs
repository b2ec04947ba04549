/*
 * Draws a borderless, layer-backed button for one album or folder entry: an icon at the left, a
 * label, and a hidden fill that covers the view and is shown while the bound entry's IsSelected is
 * true. Binding with SetAlbumColumn or SetFolderColumn clears the other entry, so only the most
 * recent one stays set. RefreshSelection reads the flag again after the model changes. A mouse
 * down raises Clicked or DoubleClicked according to its click count, and hover swaps the layer
 * background.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Models;
using ObjCRuntime;

namespace Lorvevo.Mac.CustomViews
{
    [Register(nameof(AlbumFolderButton))]
    public class AlbumFolderButton : NSButton
    {
        NSTextField _lblSelected;
        NSTextField _lblText;
        NSImageView _imgView;

        /// <summary>
        /// The icon size is set only by SetImage, and both values stay zero until then, so the
        /// image view has no size before an image is given.
        /// </summary>
        float _imgWidth;
        float _imgHeight;

        public event EventHandler<EventArgs> Clicked;
        public event EventHandler<EventArgs> DoubleClicked;

        public AlbumColumn AlbumColumn { get; private set; }

        public FolderColumn FolderColumn { get; private set; }

        public AlbumFolderButton()
        {
            Init();
        }

        public AlbumFolderButton(NativeHandle handle) : base(handle)
        {
            Init();
        }

        [Export("initWithFrame:")]
        public AlbumFolderButton(CGRect frameRect) : base(frameRect)
        {
            Init();
        }

        private void Init()
        {
            Title = string.Empty;
            Bordered = false;

            WantsLayer = true;
            // Layer exists because WantsLayer was set on the line before, and hover and the border
            // are both drawn on it.
            Layer.BackgroundColor = NSColor.Clear.CGColor;

            // Sized to Bounds here and again in Layout, so the fill covers the view at any size.
            _lblSelected = new NSTextField(Bounds)
            {
                Editable = false,
                Selectable = false,
                Bordered = false,
                Bezeled = false,
                BackgroundColor = LorvevoColors.OkColor,
                Hidden = true
            };
            AddSubview(_lblSelected);

            _imgView = new NSImageView
            {
                ImageScaling = NSImageScale.AxesIndependently
            };
            AddSubview(_imgView);

            // The fixed frame starts at x 65, which leaves room for an icon placed at x 16.
            _lblText = new NSTextField(new CGRect(65, 16, 158, 30))
            {
                Font = NSFont.FromFontName("FinalSix-Book", 12),
                TextColor = NSColor.Black,
                Editable = false,
                Selectable = false,
                Bordered = false,
                Bezeled = false,
                DrawsBackground = false
            };
            AddSubview(_lblText);

            // ActiveAlways lets hover highlighting work even when the window is not key, and the
            // tracked rectangle follows the visible bounds at any size.
            NSTrackingArea area = new NSTrackingArea(Bounds, NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveAlways | NSTrackingAreaOptions.InVisibleRect, this, null);
            AddTrackingArea(area);

            Layer.BorderColor = LorvevoColors.GrayLineColor.CGColor;
            Layer.BorderWidth = 1;
        }

        public override void Layout()
        {
            base.Layout();

            _lblSelected.Frame = Bounds;
            // Centers the icon vertically: a frame 62 high with a 30-high icon gives y = (62 - 30)
            // / 2 = 16.
            _imgView.Frame = new CGRect(16, (Frame.Height - _imgHeight) / 2, _imgWidth, _imgHeight);
        }

        public override void MouseDown(NSEvent theEvent)
        {
            base.MouseDown(theEvent);

            // The first click of a double click arrives with ClickCount 1, so Clicked is raised
            // before DoubleClicked.
            if (theEvent.ClickCount == 2)
            {
                DoubleClicked?.Invoke(this, null);
            }
            else if (theEvent.ClickCount == 1)
            {
                Clicked?.Invoke(this, null);
            }
        }

        public void SetImage(NSImage image, float width, float height)
        {
            _imgView.Image = image;
            _imgHeight = height;
            _imgWidth = width;
            // Calls Layout directly so the new icon size is applied at once.
            Layout();
        }

        public void SetAlbumColumn(AlbumColumn ac)
        {
            AlbumColumn = ac;
            FolderColumn = null;
            _lblText.StringValue = ac.Label;
            _lblSelected.Hidden = !ac.IsSelected;
        }

        public void SetFolderColumn(FolderColumn fc)
        {
            FolderColumn = fc;
            AlbumColumn = null;
            _lblText.StringValue = fc.Label;
            _lblSelected.Hidden = !fc.IsSelected;
        }

        /// <summary>
        /// Reads the flag from whichever entry was bound last; call this after changing IsSelected
        /// on that entry.
        /// </summary>
        public void RefreshSelection()
        {
            if (AlbumColumn != null)
            {
                _lblSelected.Hidden = !AlbumColumn.IsSelected;
            }
            else
            {
                _lblSelected.Hidden = !FolderColumn.IsSelected;
            }
        }

        public override void MouseEntered(NSEvent theEvent)
        {
            base.MouseEntered(theEvent);
            Layer.BackgroundColor = LorvevoColors.HighlightButtonColor.CGColor;
        }

        public override void MouseExited(NSEvent theEvent)
        {
            base.MouseExited(theEvent);
            // Restores the transparent resting background that Init set.
            Layer.BackgroundColor = NSColor.Clear.CGColor;
        }
    }
}
