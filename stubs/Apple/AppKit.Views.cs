// Stand-in for AppKit of .NET for macOS, which cannot be had here: the responder, view and control
// classes. Views keep their frame, subviews and the properties set on them; nothing is drawn. Views
// made from a storyboard or nib take their frame, visibility, layer backing and title from it.
// Controls send their action (the Activated event) on PerformClick or a mouse click, as AppKit does;
// a text field raises Changed on DidChange, which AppKit's field editor calls as the user types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using CoreAnimation;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    /// <summary>
    /// Views form a tree, with a parent link and an owned child list. AddSubview first detaches the
    /// view from any old parent and marks the new parent for layout. If the parent is already in a
    /// visible window, it walks the added subtree so each view controller there hears that it
    /// appeared. Window is found by climbing Superview until a view whose HostWindow is set.
    /// Controls decode their enabled state and title from the nib element and its cell child.
    /// </summary>
    public class NSResponder : NSObject
    {
        public NSResponder()
        {
        }

        public NSResponder(NSCoder coder) : base(coder)
        {
        }

        protected internal NSResponder(NativeHandle handle) : base(handle)
        {
        }

        public virtual bool BecomeFirstResponder() => true;

        public virtual void MouseDown(NSEvent theEvent)
        {
        }

        public virtual void MouseUp(NSEvent theEvent)
        {
        }

        public virtual void MouseEntered(NSEvent theEvent)
        {
        }

        public virtual void MouseExited(NSEvent theEvent)
        {
        }
    }

    public class NSView : NSResponder
    {
        private readonly List<NSView> _subviews = new List<NSView>();
        private readonly List<NSTrackingArea> _trackingAreas = new List<NSTrackingArea>();
        private CGRect _frame;
        private bool _hidden;
        private string _toolTip;
        private bool _wantsLayer;

        public NSView()
        {
        }

        public NSView(CGRect frameRect)
        {
            _frame = frameRect;
        }

        public virtual CoreImage.CIFilter[] ContentFilters { get; set; }

        public NSView(NSCoder coder) : base(coder)
        {
            Decode(NibLoader.ElementOf(Handle));
        }

        protected internal NSView(NativeHandle handle) : base(handle)
        {
            Decode(NibLoader.ElementOf(Handle));
        }

        /// <summary>The window this view is the content view of.</summary>
        internal NSWindow HostWindow { get; set; }

        /// <summary>The view controller this view is the view of (its next responder in AppKit).</summary>
        internal NSViewController ViewController { get; set; }

        internal bool IsOnScreen => Window?.IsVisible == true;

        public virtual CGRect Frame
        {
            get => _frame;
            set
            {
                NeedsLayout |= value.Size != _frame.Size;
                _frame = value;
            }
        }

        /// <summary>
        /// AppKit lets a view's bounds origin and scale differ from its frame; in this stub the
        /// bounds are always the frame's size at origin zero.
        /// </summary>
        public virtual CGRect Bounds => new CGRect(0, 0, _frame.Width, _frame.Height);

        public virtual bool Hidden
        {
            get => _hidden;
            set => _hidden = value;
        }

        public virtual NFloat AlphaValue { get; set; } = 1;

        /// <summary>Changes made through the animator proxy take effect at once.</summary>
        public virtual NSObject Animator => this;

        /// <summary>
        /// AppKit works out the fitting size from the view's Auto Layout constraints; here it is
        /// just the current frame size, and only buttons and text fields override it with a
        /// text-based estimate.
        /// </summary>
        public virtual CGSize FittingSize => _frame.Size;

        public virtual NSFocusRingType FocusRingType { get; set; }

        public virtual string ToolTip
        {
            get => _toolTip;
            set => _toolTip = value;
        }

        public virtual bool WantsLayer
        {
            get => _wantsLayer;
            set
            {
                _wantsLayer = value;
                if (value && Layer == null)
                {
                    Layer = new CALayer();
                }
            }
        }

        public virtual CALayer Layer { get; set; }

        public virtual NSView[] Subviews => _subviews.ToArray();

        public virtual NSView Superview { get; private set; }

        public virtual NSWindow Window => HostWindow ?? Superview?.Window;

        public virtual bool NeedsLayout { get; set; }

        public virtual void AddSubview(NSView aView)
        {
            aView.RemoveFromSuperview();
            _subviews.Add(aView);
            aView.Superview = this;
            NeedsLayout = true;
            if (IsOnScreen)
            {
                aView.MovedOnScreen(true);
            }
        }

        public virtual void RemoveFromSuperview()
        {
            if (Superview == null)
            {
                return;
            }
            var wasOnScreen = IsOnScreen;
            Superview._subviews.Remove(this);
            Superview = null;
            if (wasOnScreen)
            {
                MovedOnScreen(false);
            }
        }

        public virtual void AddTrackingArea(NSTrackingArea trackingArea) => _trackingAreas.Add(trackingArea);

        public virtual void RemoveAllToolTips() => ToolTip = null;

        public virtual void Layout()
        {
        }

        public virtual void LayoutSubtreeIfNeeded()
        {
            if (NeedsLayout)
            {
                NeedsLayout = false;
                Layout();
            }
            foreach (var view in Subviews)
            {
                view.LayoutSubtreeIfNeeded();
            }
        }

        public virtual bool AcceptsFirstMouse(NSEvent theEvent) => false;

        /// <summary>Converts between the coordinates of two views of one window (null: the window).</summary>
        public virtual CGRect ConvertRectToView(CGRect aRect, NSView aView)
        {
            var from = OriginInWindow();
            var to = aView?.OriginInWindow() ?? CGPoint.Empty;
            return new CGRect(aRect.X + from.X - to.X, aRect.Y + from.Y - to.Y, aRect.Width, aRect.Height);
        }

        /// <summary>
        /// AppKit scrolls the nearest enclosing clip view so that aPoint lands at its origin; in
        /// this stub nothing moves.
        /// </summary>
        public virtual void ScrollPoint(CGPoint aPoint)
        {
        }

        /// <summary>Tells the view controllers of this subtree that they appeared or disappeared.</summary>
        internal void MovedOnScreen(bool onScreen)
        {
            ViewController?.Appear(onScreen);
            foreach (var view in Subviews)
            {
                view.MovedOnScreen(onScreen);
            }
        }

        internal virtual void Decode(XElement element)
        {
            var frame = element?.Elements("rect").FirstOrDefault(e => (string)e.Attribute("key") == "frame");
            if (frame != null)
            {
                _frame = NibLoader.Rect(frame);
            }
            _hidden = (string)element?.Attribute("hidden") == "YES";
            _toolTip = (string)element?.Attribute("toolTip");
            if ((string)element?.Attribute("wantsLayer") == "YES")
            {
                WantsLayer = true;
            }
        }

        private CGPoint OriginInWindow()
        {
            var origin = CGPoint.Empty;
            for (var view = this; view != null && view.HostWindow == null; view = view.Superview)
            {
                origin = new CGPoint(origin.X + view.Frame.X, origin.Y + view.Frame.Y);
            }
            return origin;
        }
    }

    public class NSControl : NSView
    {
        private bool _enabled = true;
        private string _stringValue = "";
        private NSAttributedString _attributedStringValue;
        private NSCell _cell;

        public NSControl()
        {
        }

        public NSControl(CGRect frameRect) : base(frameRect)
        {
        }

        public NSControl(NSCoder coder) : base(coder)
        {
        }

        protected internal NSControl(NativeHandle handle) : base(handle)
        {
        }

        public event EventHandler Activated;

        public virtual bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public virtual string StringValue
        {
            get => _stringValue;
            set => _stringValue = value ?? "";
        }

        /// <summary>Keeps the attributed string set, while the text stays the same.</summary>
        public virtual NSAttributedString AttributedStringValue
        {
            get => _attributedStringValue?.Value == StringValue ? _attributedStringValue : new NSAttributedString(StringValue);
            set
            {
                StringValue = value?.Value;
                _attributedStringValue = value;
            }
        }

        public virtual NSTextAlignment Alignment { get; set; }

        public virtual NSFont Font { get; set; }

        public virtual NSLineBreakMode LineBreakMode { get; set; }

        public virtual bool UsesSingleLineMode { get; set; }

        public virtual NSCell Cell
        {
            get => _cell ??= CreateCell();
            set => _cell = value;
        }

        public virtual void SizeToFit() => Frame = new CGRect(Frame.Location, FittingSize);

        /// <summary>Sends the control's action, as a click does; a disabled control sends none.</summary>
        public virtual void PerformClick(NSObject sender)
        {
            if (Enabled)
            {
                Activated?.Invoke(this, EventArgs.Empty);
            }
        }

        internal virtual NSCell CreateCell() => new NSActionCell();

        internal virtual void DecodeTitle(string title) => _stringValue = title;

        internal override void Decode(XElement element)
        {
            base.Decode(element);
            var cell = NibLoader.Part(element, "cell");
            _enabled = (string)element?.Attribute("enabled") != "NO" && (string)cell?.Attribute("enabled") != "NO";
            if (cell?.Attribute("title") != null)
            {
                DecodeTitle((string)cell.Attribute("title"));
            }
        }

        /// <summary>A size for a text, from its length and the font size (nothing is measured here).</summary>
        internal static CGSize TextSize(string text, NSFont font, NFloat extraWidth)
        {
            var size = font?.PointSize ?? 13;
            var lines = (text ?? "").Split('\n');
            var longest = lines.Max(l => l.Length);
            return new CGSize(Math.Ceiling(longest * size * 0.55 + extraWidth), Math.Ceiling(lines.Length * size * 1.25 + 3));
        }
    }

    public class NSButton : NSControl
    {
        private string _title = "";

        public NSButton()
        {
        }

        public NSButton(CGRect frameRect) : base(frameRect)
        {
        }

        protected internal NSButton(NativeHandle handle) : base(handle)
        {
        }

        public virtual string Title
        {
            get => _title;
            set => _title = value ?? "";
        }

        public virtual NSImage Image { get; set; }

        public virtual NSImage AlternateImage { get; set; }

        public virtual bool Bordered { get; set; } = true;

        public virtual NSCellImagePosition ImagePosition { get; set; }

        public override CGSize FittingSize => TextSize(Title, Font, 24);

        /// <summary>AppKit tracks the click and sends the action when the mouse goes up inside.</summary>
        public override void MouseDown(NSEvent theEvent)
        {
            base.MouseDown(theEvent);
            // In AppKit the action waits for the mouse to go up inside the button; this stub sends
            // it at once from MouseDown, so MouseUp plays no part.
            PerformClick(this);
        }

        internal override void DecodeTitle(string title) => _title = title;
    }

    public class NSStatusBarButton : NSButton
    {
    }

    public class NSTextField : NSControl
    {
        public NSTextField()
        {
        }

        public NSTextField(CGRect frameRect) : base(frameRect)
        {
        }

        public NSTextField(NSCoder coder) : base(coder)
        {
        }

        protected internal NSTextField(NativeHandle handle) : base(handle)
        {
        }

        public event EventHandler Changed;

        public virtual NSColor BackgroundColor { get; set; }

        public virtual bool Bezeled { get; set; } = true;

        public virtual bool Bordered { get; set; }

        public virtual bool DrawsBackground { get; set; }

        public virtual bool Editable { get; set; } = true;

        public virtual bool Selectable { get; set; } = true;

        public virtual NSColor TextColor { get; set; }

        public new NSTextFieldCell Cell
        {
            get => (NSTextFieldCell)base.Cell;
            set => base.Cell = value;
        }

        public override CGSize FittingSize => TextSize(StringValue, Font, 4);

        /// <summary>Called by AppKit's field editor after each edit; the text field tells its Changed listeners.</summary>
        public virtual void DidChange(NSNotification notification) => Changed?.Invoke(this, EventArgs.Empty);

        internal override NSCell CreateCell() => new NSTextFieldCell();
    }

    public class NSSecureTextField : NSTextField
    {
        public NSSecureTextField()
        {
        }
    }

    public class NSTextFieldDelegate : NSObject
    {
        public virtual void EditingBegan(NSNotification notification)
        {
        }
    }

    public class NSCell : NSObject
    {
        public virtual bool Wraps { get; set; }

        public virtual bool Scrollable { get; set; }
    }

    public class NSActionCell : NSCell
    {
    }

    public class NSTextFieldCell : NSActionCell
    {
    }

    public class NSImageView : NSControl
    {
        public NSImageView()
        {
        }

        public NSImageView(CGRect frameRect) : base(frameRect)
        {
        }

        public NSImageView(NSCoder coder) : base(coder)
        {
        }

        public virtual NSImage Image { get; set; }

        public virtual NSImageScale ImageScaling { get; set; }

        internal override void Decode(XElement element)
        {
            base.Decode(element);
            var name = (string)NibLoader.Part(element, "cell")?.Attribute("image");
            if (name != null)
            {
                Image = NSImage.ImageNamed(name);
            }
        }
    }

    public class NSProgressIndicator : NSView
    {
        public NSProgressIndicator()
        {
        }

        public NSProgressIndicator(CGRect frameRect) : base(frameRect)
        {
        }

        public NSProgressIndicator(NSCoder coder) : base(coder)
        {
        }

        public virtual NSProgressIndicatorStyle Style { get; set; }

        public virtual void StartAnimation(NSObject sender)
        {
        }

        public virtual void StopAnimation(NSObject sender)
        {
        }
    }

    public class NSScrollView : NSView
    {
        public NSScrollView(NSCoder coder) : base(coder)
        {
        }
    }

    public class NSText : NSView
    {
        public NSText(CGRect frameRect) : base(frameRect)
        {
        }

        public NSText(NSCoder coder) : base(coder)
        {
        }

        protected internal NSText(NativeHandle handle) : base(handle)
        {
        }

        public virtual bool Selectable { get; set; } = true;
    }

    public class NSTextView : NSText
    {
        public NSTextView(NSCoder coder) : base(coder)
        {
        }

        public virtual NSTextStorage TextStorage { get; } = new NSTextStorage();
    }

    public class NSTextStorage : NSMutableAttributedString
    {
    }
}
