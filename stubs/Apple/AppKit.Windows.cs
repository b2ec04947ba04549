// Stand-in for AppKit of .NET for macOS, which cannot be had here: windows, panels, the screen and the
// view and window controllers. Nothing is shown; a window keeps its frame, content and whether it is
// visible and key. As in AppKit, a controller loads its view or window from its storyboard or nib when
// first asked for it, then calls ViewDidLoad or WindowDidLoad; view controllers hear ViewDidAppear and
// ViewDidDisappear when their view enters or leaves a visible window; a window tells its delegate's
// [Export] methods and its events when it becomes or stops being key and when it closes.
// NSOpenPanel.RunModal answers with the existing paths listed in NSOPENPANEL_PATHS (separated like PATH)
// that the panel accepts, else it cancels.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    /// <summary>
    /// NSApplication.SharedApplication holds the single key window, so MakeKeyWindow records the
    /// new window there and then has the old one resign. Resigning fires DidResignKey and the
    /// delegate's windowDidResignKey:. OrderFront and OrderOut switch IsVisible and walk the
    /// content view's subtree, so view controllers hear they appeared or disappeared. Close raises
    /// WillClose and the delegate message before ordering out, and a guard ignores a Close called
    /// during one. View and window controllers load their view or window through NibLoader.LoadOnce
    /// on first access.
    /// </summary>
    public interface INSWindowDelegate : INativeObject, IDisposable
    {
    }

    public class NSScreen : NSObject
    {
        public static NSScreen MainScreen { get; } = new NSScreen();

        /// <summary>
        /// AppKit reports the real display's size in points; this stub gives the same 1440 by 900
        /// rectangle on every run.
        /// </summary>
        public virtual CGRect Frame => new CGRect(0, 0, 1440, 900);
    }

    public class NSWindow : NSResponder
    {
        private CGRect _frame;
        private NSView _contentView;
        private NSViewController _contentViewController;
        private bool _closing;

        public NSWindow() : this(new CGRect(0, 0, 480, 270), NSWindowStyle.Titled, NSBackingStore.Buffered, false)
        {
        }

        /// <summary>
        /// AppKit treats contentRect as the content area and grows the frame by the title bar for
        /// titled styles; this stub stores it as the frame itself, so Frame equals contentRect.
        /// </summary>
        public NSWindow(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation)
        {
            _frame = contentRect;
            StyleMask = aStyle;
            ContentView = new NSView();
        }

        public NSWindow(NSCoder coder) : base(coder)
        {
            Decode(NibLoader.ElementOf(Handle));
        }

        protected internal NSWindow(NativeHandle handle) : base(handle)
        {
            Decode(NibLoader.ElementOf(Handle));
        }

        public event EventHandler DidResignKey;

        public event EventHandler WillClose;

        public virtual CGRect Frame => _frame;

        public virtual NSView ContentView
        {
            get => _contentView;
            set
            {
                var old = _contentView;
                if (old == value)
                {
                    return;
                }
                if (old != null)
                {
                    old.HostWindow = null;
                }
                _contentView = value;
                if (value != null)
                {
                    value.RemoveFromSuperview();
                    value.HostWindow = this;
                    value.Frame = new CGRect(0, 0, _frame.Width, _frame.Height);
                }
                if (IsVisible)
                {
                    old?.MovedOnScreen(false);
                    value?.MovedOnScreen(true);
                }
            }
        }

        /// <summary>As in AppKit, the window takes the size of the controller's view.</summary>
        public virtual NSViewController ContentViewController
        {
            get => _contentViewController;
            set
            {
                _contentViewController = value;
                if (value?.View != null)
                {
                    _frame = new CGRect(_frame.X, _frame.Y, value.View.Frame.Width, value.View.Frame.Height);
                    ContentView = value.View;
                }
            }
        }

        public virtual NSObject WeakDelegate { get; set; }

        public INSWindowDelegate Delegate
        {
            get => WeakDelegate as INSWindowDelegate;
            set => WeakDelegate = (NSObject)value;
        }

        public virtual string Title { get; set; } = "";

        public virtual NSWindowStyle StyleMask { get; set; }

        public virtual bool IsMovable { get; set; } = true;

        public virtual bool ShowsResizeIndicator { get; set; }

        /// <summary>
        /// AppKit returns the screen the window mostly lies on, or null when it is on none; here
        /// every window reports MainScreen, visible or not.
        /// </summary>
        public virtual NSScreen Screen => NSScreen.MainScreen;

        public virtual bool IsVisible { get; private set; }

        public virtual bool IsKeyWindow => NSApplication.SharedApplication.KeyWindow == this;

        public virtual bool CanBecomeKeyWindow => StyleMask != NSWindowStyle.Borderless;

        public virtual bool CanBecomeMainWindow => StyleMask != NSWindowStyle.Borderless;

        public virtual void SetFrame(CGRect frameRect, bool display)
        {
            _frame = frameRect;
            if (_contentView != null)
            {
                _contentView.Frame = new CGRect(0, 0, frameRect.Width, frameRect.Height);
            }
        }

        public virtual void SetFrame(CGRect frameRect, bool display, bool animate) => SetFrame(frameRect, display);

        public virtual CGRect ConvertRectToScreen(CGRect aRect) => new CGRect(aRect.X + _frame.X, aRect.Y + _frame.Y, aRect.Width, aRect.Height);

        public virtual void OrderFront(NSObject sender)
        {
            if (IsVisible)
            {
                return;
            }
            IsVisible = true;
            NSApplication.SharedApplication.WindowShown(this);
            _contentView?.LayoutSubtreeIfNeeded();
            _contentView?.MovedOnScreen(true);
        }

        /// <summary>The responder takes the keyboard focus when it accepts it.</summary>
        public virtual bool MakeFirstResponder(NSResponder aResponder) => aResponder == null || aResponder.BecomeFirstResponder();

        public virtual void MakeKeyAndOrderFront(NSObject sender)
        {
            OrderFront(sender);
            MakeKeyWindow();
        }

        public virtual void MakeKeyWindow()
        {
            var app = NSApplication.SharedApplication;
            if (!CanBecomeKeyWindow || app.KeyWindow == this)
            {
                return;
            }
            var previous = app.KeyWindow;
            app.KeyWindow = this;
            previous?.ResignKeyWindow();
        }

        public virtual void ResignKeyWindow()
        {
            var app = NSApplication.SharedApplication;
            if (app.KeyWindow == this)
            {
                app.KeyWindow = null;
            }
            DidResignKey?.Invoke(this, EventArgs.Empty);
            SendMessage(WeakDelegate, "windowDidResignKey:", NSNotification.FromName("NSWindowDidResignKeyNotification", this));
        }

        public virtual void OrderOut(NSObject sender)
        {
            if (!IsVisible)
            {
                return;
            }
            if (IsKeyWindow)
            {
                ResignKeyWindow();
            }
            IsVisible = false;
            _contentView?.MovedOnScreen(false);
        }

        public void Close()
        {
            if (_closing)
            {
                return;
            }
            _closing = true;
            try
            {
                WillClose?.Invoke(this, EventArgs.Empty);
                SendMessage(WeakDelegate, "windowWillClose:", NSNotification.FromName("NSWindowWillCloseNotification", this));
                OrderOut(this);
            }
            finally
            {
                _closing = false;
            }
        }

        private void Decode(XElement element)
        {
            var rect = element?.Elements("rect").FirstOrDefault(e => (string)e.Attribute("key") == "contentRect");
            if (rect != null)
            {
                _frame = NibLoader.Rect(rect);
            }
            Title = (string)element?.Attribute("title") ?? "";
            var style = element?.Elements("windowStyleMask").FirstOrDefault();
            StyleMask = style == null ? NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable
                : new[] { "titled", "closable", "miniaturizable", "resizable" }.Select((name, bit) => (string)style.Attribute(name) == "YES" ? (NSWindowStyle)(1UL << bit) : 0).Aggregate((a, b) => a | b);
            ContentView = new NSView();
        }
    }

    public class NSPanel : NSWindow
    {
    }

    public class NSSavePanel : NSPanel
    {
        public virtual bool CanCreateDirectories { get; set; }

        public virtual bool ShowsHiddenFiles { get; set; }

        public virtual NSUrl Url { get; private set; }

        internal NSUrl[] Chosen { get; private set; } = Array.Empty<NSUrl>();

        public virtual nint RunModal()
        {
            Chosen = (Environment.GetEnvironmentVariable("NSOPENPANEL_PATHS") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Where(Accepts).Take(AllowsMany ? int.MaxValue : 1).Select(NSUrl.FromFilename).ToArray();
            Url = Chosen.FirstOrDefault();
            return (nint)(Url == null ? NSModalResponse.Cancel : NSModalResponse.OK);
        }

        internal virtual bool AllowsMany => false;

        internal virtual bool Accepts(string path) => File.Exists(path) || Directory.Exists(Path.GetDirectoryName(path));
    }

    public class NSOpenPanel : NSSavePanel
    {
        public virtual bool AllowsMultipleSelection { get; set; }

        public virtual bool CanChooseDirectories { get; set; }

        public virtual bool CanChooseFiles { get; set; } = true;

        public virtual NSUrl[] Urls => Chosen;

        internal override bool AllowsMany => AllowsMultipleSelection;

        internal override bool Accepts(string path) => (CanChooseFiles && File.Exists(path)) || (CanChooseDirectories && Directory.Exists(path));
    }

    public class NSViewController : NSResponder
    {
        private NSView _view;
        private bool _loadingView;
        private bool _appeared;

        public NSViewController()
        {
        }

        public NSViewController(NSCoder coder) : base(coder)
        {
        }

        protected internal NSViewController(NativeHandle handle) : base(handle)
        {
        }

        public NSViewController(string nibNameOrNull, NSBundle nibBundleOrNull)
        {
            NibName = nibNameOrNull;
            NibBundle = nibBundleOrNull;
        }

        public virtual string NibName { get; }

        public virtual NSBundle NibBundle { get; }

        public virtual NSStoryboard Storyboard { get; internal set; }

        /// <summary>The controller's element in its storyboard, when it was made from one.</summary>
        internal XElement Scene { get; set; }

        public virtual NSView View
        {
            get
            {
                NibLoader.LoadOnce(() => _view != null, ref _loadingView, LoadView, ViewDidLoad);
                return _view;
            }
            set
            {
                if (_view != null)
                {
                    _view.ViewController = null;
                }
                _view = value;
                if (value != null)
                {
                    value.ViewController = this;
                }
            }
        }

        public virtual void LoadView() => NibLoader.LoadView(this);

        public virtual void ViewDidLoad()
        {
        }

        public virtual void ViewDidAppear()
        {
        }

        public virtual void ViewDidDisappear()
        {
        }

        internal void Appear(bool onScreen)
        {
            if (onScreen == _appeared)
            {
                return;
            }
            _appeared = onScreen;
            if (onScreen)
            {
                ViewDidAppear();
            }
            else
            {
                ViewDidDisappear();
            }
        }
    }

    public class NSWindowController : NSResponder
    {
        private NSWindow _window;
        private NSViewController _contentViewController;
        private bool _loadingWindow;

        public NSWindowController(string windowNibName)
        {
            WindowNibName = windowNibName;
        }

        public NSWindowController(NSCoder coder) : base(coder)
        {
        }

        protected internal NSWindowController(NativeHandle handle) : base(handle)
        {
        }

        public virtual string WindowNibName { get; }

        public virtual NSStoryboard Storyboard { get; internal set; }

        internal XElement Scene { get; set; }

        public virtual NSWindow Window
        {
            get
            {
                NibLoader.LoadOnce(() => _window != null, ref _loadingWindow, LoadWindow, WindowDidLoad);
                return _window;
            }
            set
            {
                _window = value;
                if (value != null && _contentViewController != null)
                {
                    value.ContentViewController = _contentViewController;
                }
            }
        }

        public virtual NSViewController ContentViewController
        {
            get => _contentViewController;
            set
            {
                _contentViewController = value;
                var window = Window;
                if (window != null)
                {
                    window.ContentViewController = value;
                }
            }
        }

        public virtual void LoadWindow() => NibLoader.LoadWindow(this);

        public virtual void WindowDidLoad()
        {
        }

        public virtual void ShowWindow(NSObject sender) => Window?.MakeKeyAndOrderFront(sender);

        public virtual void Close() => _window?.Close();
    }
}
