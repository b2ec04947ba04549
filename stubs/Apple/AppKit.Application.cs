// Stand-in for AppKit of .NET for macOS, which cannot be had here: the application, its delegate, the
// status bar and storyboards. NSApplication.Main makes the app delegate that Info.plist's main
// storyboard (NSMainStoryboardFile) or main nib (NSMainNibFile) names, shows the storyboard's initial
// controller, calls the delegate's launch methods, then runs the main-thread queue until Terminate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    /// <summary>
    /// Only the delegate's DidFinishLaunching and WillTerminate are ever called; AppKit sends the
    /// delegate further launch and activation messages as well. On each idle turn of the main
    /// queue, the content of every shown, visible window is laid out.
    /// </summary>
    public interface INSApplicationDelegate : INativeObject, IDisposable
    {
    }

    public class NSApplicationDelegate : NSObject, INSApplicationDelegate
    {
        public virtual void DidFinishLaunching(NSNotification notification)
        {
        }

        public virtual void WillTerminate(NSNotification notification)
        {
        }
    }

    public class NSApplication : NSResponder
    {
        private static NSApplication _sharedApplication;
        private readonly List<NSWindow> _windows = new List<NSWindow>();

        public static NSApplication SharedApplication => _sharedApplication ??= new NSApplication();

        public virtual INSApplicationDelegate Delegate { get; set; }

        public NSApplicationActivationPolicy ActivationPolicy { get; set; }

        public virtual NSWindow KeyWindow { get; internal set; }

        public static void Init() => MainQueue.MarkMainThread();

        public static void Main(string[] args)
        {
            var app = SharedApplication;
            MainQueue.Idle = () =>
            {
                foreach (var window in app._windows.Where(w => w.IsVisible))
                {
                    window.ContentView?.LayoutSubtreeIfNeeded();
                }
            };
            MainQueue.Run(() =>
            {
                var storyboardName = NSBundle.MainBundle.InfoValue("NSMainStoryboardFile") as string;
                var nibName = NSBundle.MainBundle.InfoValue("NSMainNibFile") as string;
                NSStoryboard storyboard = null;
                if (storyboardName != null)
                {
                    storyboard = NSStoryboard.FromName(storyboardName, NSBundle.MainBundle);
                    storyboard.LoadApplicationScene(app);
                }
                else if (nibName != null)
                {
                    NibLoader.LoadNib(NSBundle.MainBundle, nibName, app);
                }
                var appDelegate = app.Delegate as NSApplicationDelegate;
                switch (storyboard?.InstantiateInitialController())
                {
                    case NSWindowController controller:
                        controller.ShowWindow(app);
                        break;
                    case NSViewController controller:
                        new NSWindow { ContentViewController = controller }.MakeKeyAndOrderFront(app);
                        break;
                }
                appDelegate?.DidFinishLaunching(NSNotification.FromName("NSApplicationDidFinishLaunchingNotification", app));
            });
        }

        /// <summary>
        /// Does nothing, unlike AppKit, which brings the app to the front.
        /// </summary>
        public virtual void ActivateIgnoringOtherApps(bool flag)
        {
        }

        /// <summary>Tells the delegate, then ends the main loop (NSApplication.Main returns).</summary>
        public virtual void Terminate(NSObject sender)
        {
            (Delegate as NSApplicationDelegate)?.WillTerminate(NSNotification.FromName("NSApplicationWillTerminateNotification", this));
            // Ending the loop lets NSApplication.Main return to its caller, whereas AppKit's
            // terminate: exits the process and never returns.
            MainQueue.Stop();
        }

        internal void WindowShown(NSWindow window)
        {
            if (!_windows.Contains(window))
            {
                _windows.Add(window);
            }
        }
    }

    public class NSStatusBar : NSObject
    {
        public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar();

        public virtual NSStatusItem CreateStatusItem(NFloat length) => new NSStatusItem(length);

        public NSStatusItem CreateStatusItem(NSStatusItemLength length) => CreateStatusItem((NFloat)(long)length);
    }

    /// <summary>Its button sits in a small borderless window at the top right of the main screen.</summary>
    public class NSStatusItem : NSObject
    {
        internal NSStatusItem(NFloat length)
        {
            var screen = NSScreen.MainScreen.Frame;
            var window = new NSWindow(new CGRect(screen.Width - 120, screen.Height - 24, 30, 24), NSWindowStyle.Borderless, NSBackingStore.Buffered, false);
            window.ContentView = Button;
            window.OrderFront(this);
        }

        public virtual NSStatusBarButton Button { get; } = new NSStatusBarButton();

        public virtual NSMenu Menu { get; set; }
    }

    /// <summary>A menu keeps its items; it is never shown, so there is no tracking to cancel.</summary>
    public class NSMenu : NSObject
    {
        private readonly List<NSMenuItem> _items = new List<NSMenuItem>();

        public virtual NSMenuItem[] Items => _items.ToArray();

        public virtual void AddItem(NSMenuItem newItem) => _items.Add(newItem);

        public virtual void CancelTracking()
        {
        }
    }

    public class NSMenuItem : NSObject
    {
        /// <summary>
        /// The title is dropped, where AppKit's item keeps it as its Title.
        /// </summary>
        public NSMenuItem(string title)
        {
        }

        public virtual NSView View { get; set; }
    }

    public class NSStoryboard : NSObject
    {
        private readonly XDocument _document;

        private NSStoryboard(XDocument document)
        {
            _document = document;
        }

        public static NSStoryboard FromName(string name, NSBundle storyboardBundleOrNil)
        {
            var path = (storyboardBundleOrNil ?? NSBundle.MainBundle).PathForResource(name, "storyboard")
                ?? throw new InvalidOperationException($"Could not find a storyboard named '{name}' in bundle {NSBundle.MainBundle.ResourcePath}");
            return new NSStoryboard(XDocument.Load(path));
        }

        public virtual NSObject InstantiateInitialController()
        {
            var id = (string)_document.Root.Attribute("initialViewController");
            return id == null ? null : InstantiateWithId(id);
        }

        public virtual NSObject InstantiateControllerWithIdentifier(string identifier) =>
            Instantiate(Controllers().FirstOrDefault(e => (string)e.Attribute("storyboardIdentifier") == identifier)
                ?? throw new InvalidOperationException($"Storyboard doesn't contain a controller with identifier '{identifier}'"));

        internal NSObject InstantiateWithId(string id) => Instantiate(Controllers().FirstOrDefault(e => (string)e.Attribute("id") == id));

        /// <summary>Makes the app delegate of the application scene.</summary>
        internal void LoadApplicationScene(NSApplication app)
        {
            var scene = _document.Descendants("application").FirstOrDefault();
            if (scene != null)
            {
                NibLoader.LoadScene(scene.Parent, app, (string)scene.Attribute("id"));
            }
        }

        private IEnumerable<XElement> Controllers() => _document.Root.Element("scenes")?.Elements("scene").SelectMany(s => s.Element("objects")?.Elements() ?? Enumerable.Empty<XElement>())
            .Where(e => (string)e.Attribute("sceneMemberID") == "viewController") ?? Enumerable.Empty<XElement>();

        private NSObject Instantiate(XElement element)
        {
            if (element == null)
            {
                return null;
            }
            var controller = NibLoader.Create(element);
            switch (controller)
            {
                case NSViewController viewController:
                    viewController.Storyboard = this;
                    viewController.Scene = element;
                    break;
                case NSWindowController windowController:
                    windowController.Storyboard = this;
                    windowController.Scene = element;
                    break;
            }
            controller?.AwakeFromNib();
            return controller;
        }
    }
}
