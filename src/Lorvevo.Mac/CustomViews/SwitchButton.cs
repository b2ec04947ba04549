/*
 * Builds an on/off switch from an NSButton with no title, image or border, drawn entirely by three
 * layer-backed text fields: an off-coloured pill, an on-coloured pill stacked over it, and a white
 * circular thumb on top. Each click toggles On, whose setter moves the thumb and fades the on
 * pill. The first assignment jumps straight to the state and later ones animate. Init must run
 * before On is set, because the setter uses the subviews it creates.
 */
using CoreGraphics;
using Foundation;
using AppKit;
using ObjCRuntime;
using System;

namespace Lorvevo.Mac.CustomViews
{
    [Register("SwitchButton")]
    public class SwitchButton : NSButton
    {
        private NSTextField _lblBackgroundOff;
        private NSTextField _lblBackgroundOn;
        private NSTextField _lblThumb;

        /// <summary>
        /// False until On is first assigned, so the initial state appears without an animation.
        /// </summary>
        private bool _wasSet;
        private bool _on;
        public bool On
        {
            get
            {
                return _on;
            }

            set
            {
                _on = value;
                
                if (!_wasSet)
                {
                    // Thumb x is 17 when on and 2 when off, a 15-point travel; y 2 and the 12x12
                    // size never change.
                    _lblThumb.Frame = new CGRect(value ? 17 : 2, 2, 12, 12);
                    _lblBackgroundOn.AlphaValue = value ? 1.0f : 0.0f;
                    _wasSet = true;
                }
                else
                    NSAnimationContext.RunAnimation(context => 
                    { 
                        // Runs the move and the fade together over 0.35 seconds through the
                        // animator proxies; assigning the value the switch already has animates to
                        // where the views already are.
                        context.Duration = 0.35;
                        ((NSView)_lblThumb.Animator).Frame = new CGRect(value ? 17 : 2, 2, 12, 12);
                        ((NSView)_lblBackgroundOn.Animator).AlphaValue = value ? 1.0f : 0.0f;
                    });
            }
        }

        public SwitchButton()
        {
            this.Init();
        }

        public SwitchButton(NativeHandle handle) : base(handle)
        {
            this.Init();
        }

        [Export("initWithFrame:")]
        public SwitchButton(CGRect frameRect) : base(frameRect)
        {
            this.Init();
        }

        private void Init()
        {
            this.Activated += SwitchButton_Activated;
            
            Title = string.Empty;
            Image = null;
            Bordered = false;

            _lblBackgroundOff = new NSTextField(this.Bounds);
            _lblBackgroundOff.Editable = false;
            _lblBackgroundOff.Selectable = false;
            _lblBackgroundOff.Bordered = false;
            _lblBackgroundOff.Bezeled = false;
            _lblBackgroundOff.BackgroundColor = LorvevoColors.DarkTextColor;
            _lblBackgroundOff.WantsLayer = true;
            // Half the height rounds the ends into a pill shape, and MasksToBounds clips the
            // background to it.
            _lblBackgroundOff.Layer.CornerRadius = Bounds.Height / 2;
            _lblBackgroundOff.Layer.MasksToBounds = true;
            this.AddSubview(_lblBackgroundOff);

            // Always lies between the off pill and the thumb; only its alpha changes, so the off
            // colour shows through as it fades to 0.
            _lblBackgroundOn = new NSTextField(this.Bounds);
            _lblBackgroundOn.Editable = false;
            _lblBackgroundOn.Selectable = false;
            _lblBackgroundOn.Bordered = false;
            _lblBackgroundOn.Bezeled = false;
            _lblBackgroundOn.BackgroundColor = LorvevoColors.OkColor;
            _lblBackgroundOn.WantsLayer = true;
            _lblBackgroundOn.Layer.CornerRadius = Bounds.Height / 2;
            _lblBackgroundOn.Layer.MasksToBounds = true;
            this.AddSubview(_lblBackgroundOn);

            _lblThumb = new NSTextField(new CGRect(2, 2, 12, 12));
            _lblThumb.Editable = false;
            _lblThumb.Selectable = false;
            _lblThumb.Bordered = false;
            _lblThumb.Bezeled = false;
            _lblThumb.BackgroundColor = NSColor.White;
            _lblThumb.WantsLayer = true;
            // Half of the 12-point side makes the thumb a circle.
            _lblThumb.Layer.CornerRadius = 6;
            _lblThumb.Layer.MasksToBounds = true;
            this.AddSubview(_lblThumb);
        }
        
        private void SwitchButton_Activated(object sender, EventArgs e)
        {
            // Activated fires on each click, so every click flips the state, and after the first
            // assignment it takes the animated branch.
            this.On = !this.On;
        }
    }
}
