/*
 * Draws a horizontal progress bar from two borderless, non-editable text fields used as coloured
 * rectangles: a track and a progress strip laid over it. Callers may recolour them with SetColors
 * and change the maximum with SetMax before SetProgress, which sets the strip's width from value
 * over maximum times the track's width.
 */
using CoreGraphics;
using Foundation;
using AppKit;
using ObjCRuntime;

namespace Lorvevo.Mac.CustomViews
{
    [Register("ProgressBarView")]
    public class ProgressBarView : NSView
    {
        private NSTextField _lblTrack;
        private NSTextField _lblProgress;

        /// <summary>
        /// Default maximum, so SetProgress works without a SetMax call; a value of 500 then fills
        /// half the track.
        /// </summary>
        private int _maxValue = 1000;
        
        public ProgressBarView()
        {
            this.Init();
        }

        public ProgressBarView(NativeHandle handle) : base(handle)
        {
            this.Init();
        }

        [Export("initWithFrame:")]
        public ProgressBarView(CGRect frameRect) : base(frameRect)
        {
            this.Init();
        }

        private void Init()
        {
            _lblTrack = new NSTextField(Bounds);
            _lblTrack.Editable = false;
            _lblTrack.Selectable = false;
            _lblTrack.Bordered = false;
            _lblTrack.Bezeled = false;
            _lblTrack.BackgroundColor = NSColor.White;
            this.AddSubview(_lblTrack);

            // Added after the track so it sits above it in the subview order and covers the track
            // from the left.
            _lblProgress = new NSTextField(Bounds);
            _lblProgress.Editable = false;
            _lblProgress.Selectable = false;
            _lblProgress.Bordered = false;
            _lblProgress.Bezeled = false;
            _lblProgress.BackgroundColor = LorvevoColors.DarkTextColor;
            this.AddSubview(_lblProgress);
        }

        public void SetColors(NSColor colorTrack, NSColor colorProgress)
        {
            _lblTrack.BackgroundColor = colorTrack;
            _lblProgress.BackgroundColor = colorProgress;
        }
        
        public void SetMax(int max)
        {
            _maxValue = max;
        }

        public void SetProgress(int value)
        {
            // Float division keeps the fraction: value 250 with max 1000 gives 0.25, so a
            // 200-point track yields a 50-point strip; only the width changes, origin and height
            // stay as they are.
            var progressPercentage = (float)value / _maxValue;
        
            _lblProgress.Frame = new CGRect(_lblProgress.Frame.X, _lblProgress.Frame.Y, _lblTrack.Frame.Width * progressPercentage, _lblProgress.Frame.Height);
        }
    }
}
