// Stand-in for the nib and storyboard loading of AppKit in .NET for macOS, which cannot be had here. It
// reads the app's Interface Builder XML files (.storyboard, .xib) from the main bundle: it makes each
// object through the class its customClass names ([Register] name, else the class name) with the
// initWithCoder: constructor (else the handle constructor), builds the view tree, fills the outlets
// from the outlet connections, then calls AwakeFromNib on what it made. Controllers load their view or
// window from their scene only when first asked for it, as AppKit does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    /// <summary>
    /// Reads the Interface Builder XML at run time, where AppKit loads the compiled .nib and
    /// .storyboardc files that the build makes from it. Each Nib collects the objects of one file
    /// or scene by id, so Finish can match outlet connections to both ends. Create files the
    /// element under a fresh handle only while the constructor runs, which is how ElementOf lets a
    /// coder constructor read its own archived element.
    /// </summary>
    internal static class NibLoader
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly ConcurrentDictionary<IntPtr, XElement> _archived = new ConcurrentDictionary<IntPtr, XElement>();
        private static readonly Dictionary<string, Type> _defaultClasses = new Dictionary<string, Type>
        {
            ["window"] = typeof(NSWindow),
            ["panel"] = typeof(NSPanel),
            ["view"] = typeof(NSView),
            ["customView"] = typeof(NSView),
            ["clipView"] = typeof(NSView),
            ["box"] = typeof(NSView),
            ["button"] = typeof(NSButton),
            ["textField"] = typeof(NSTextField),
            ["secureTextField"] = typeof(NSSecureTextField),
            ["imageView"] = typeof(NSImageView),
            ["progressIndicator"] = typeof(NSProgressIndicator),
            ["scrollView"] = typeof(NSScrollView),
            ["collectionView"] = typeof(NSCollectionView),
            ["textView"] = typeof(NSTextView),
            ["viewController"] = typeof(NSViewController),
            ["collectionViewItem"] = typeof(NSCollectionViewItem),
            ["windowController"] = typeof(NSWindowController),
            ["customObject"] = typeof(NSObject),
        };
        private static readonly string[] _partKeys = { "view", "contentView", "documentView", "window" };
        private static readonly object _classesLock = new object();
        private static Dictionary<string, Type> _classes;

        /// <summary>The archived element of an object being made from a nib, while its constructor runs.</summary>
        internal static XElement ElementOf(NativeHandle handle) => _archived.TryGetValue(handle.Handle, out var element) ? element : null;

        internal static CGRect Rect(XElement rect) => new CGRect(Number(rect, "x"), Number(rect, "y"), Number(rect, "width"), Number(rect, "height"));

        internal static NSObject Create(XElement element)
        {
            var type = ClassOf(element);
            if (type == null)
            {
                return null;
            }
            var handle = NativeHandle.Allocate();
            _archived[handle.Handle] = element;
            try
            {
                if (type.GetConstructor(AnyInstance, new[] { typeof(NSCoder) }) is { } fromCoder)
                {
                    return (NSObject)Construct(fromCoder, new NSCoder(handle));
                }
                if (type.GetConstructor(AnyInstance, new[] { typeof(NativeHandle) }) is { } fromHandle)
                {
                    return (NSObject)Construct(fromHandle, handle);
                }
                // A class with neither a coder nor a handle constructor is made here through its
                // parameterless constructor and decoded afterwards, where .NET for macOS cannot
                // make a managed instance of such a class.
                var made = (NSObject)Construct(type.GetConstructor(AnyInstance, Type.EmptyTypes)
                    ?? throw new InvalidOperationException($"{type.FullName} has no constructor to make it from an Interface Builder file."));
                (made as NSView)?.Decode(element);
                return made;
            }
            finally
            {
                _archived.TryRemove(handle.Handle, out _);
            }
        }

        /// <summary>
        /// Loads a controller's view or window the first time it is asked for (not again while it
        /// loads), then tells the controller it loaded.
        /// </summary>
        internal static void LoadOnce(Func<bool> loaded, ref bool loading, Action load, Action didLoad)
        {
            if (loaded() || loading)
            {
                return;
            }
            loading = true;
            try
            {
                load();
            }
            finally
            {
                loading = false;
            }
            if (loaded())
            {
                didLoad();
            }
        }

        /// <summary>Makes a view of a registered class, through initWithFrame: when it has one.</summary>
        internal static NSView CreateView(Type type, CGRect frame)
        {
            if (type.GetConstructor(AnyInstance, new[] { typeof(CGRect) }) is { } withFrame)
            {
                return (NSView)Construct(withFrame, frame);
            }
            var view = (NSView)Construct(type.GetConstructor(AnyInstance, Type.EmptyTypes));
            view.Frame = frame;
            return view;
        }

        internal static void LoadView(NSViewController controller)
        {
            var view = Part(controller.Scene, "view");
            if (view != null)
            {
                var nib = new Nib();
                nib.Objects[(string)controller.Scene.Attribute("id") ?? ""] = controller;
                controller.View = Build(view, nib) as NSView;
                nib.Finish(controller.Scene);
                return;
            }
            var bundle = controller.NibBundle ?? NSBundle.MainBundle;
            var name = controller.NibName ?? new[] { Trim(controller.GetType().Name, "Controller"), controller.GetType().Name }
                .FirstOrDefault(n => bundle.PathForResource(n, "xib") != null);
            LoadNib(bundle, name, controller);
        }

        internal static void LoadWindow(NSWindowController controller)
        {
            var window = Part(controller.Scene, "window");
            if (window != null)
            {
                var nib = new Nib();
                nib.Objects[(string)controller.Scene.Attribute("id") ?? ""] = controller;
                controller.Window = Build(window, nib) as NSWindow;
                nib.Finish(controller.Scene);
                var content = controller.Scene.Element("connections")?.Elements("segue")
                    .FirstOrDefault(s => (string)s.Attribute("relationship") == "window.shadowedContentViewController");
                if (content != null)
                {
                    controller.ContentViewController = (NSViewController)controller.Storyboard.InstantiateWithId((string)content.Attribute("destination"));
                }
            }
            else if (controller.WindowNibName != null)
            {
                LoadNib(NSBundle.MainBundle, controller.WindowNibName, controller);
            }
        }

        /// <summary>Loads a .xib with <paramref name="owner"/> as its File's Owner; gives its top-level objects.</summary>
        internal static NSObject[] LoadNib(NSBundle bundle, string name, NSObject owner)
        {
            var path = name == null ? null : bundle.PathForResource(name, "xib");
            if (path == null)
            {
                throw new InvalidOperationException($"-[NSNib _initWithNibNamed:bundle:options:] could not load the nibName: {name} in bundle {bundle.ResourcePath}.");
            }
            var objects = XDocument.Load(path).Root.Element("objects");
            var nib = new Nib();
            nib.Objects["-2"] = owner;
            nib.Objects["-3"] = NSApplication.SharedApplication;
            var topLevel = objects.Elements().Where(e => !((string)e.Attribute("id") ?? "").StartsWith("-")).Select(e => Build(e, nib)).Where(o => o != null).ToArray();
            nib.Finish(objects);
            owner?.AwakeFromNib();
            return topLevel;
        }

        /// <summary>Makes the objects of a storyboard's application scene and connects them to the application.</summary>
        internal static void LoadScene(XElement objects, NSApplication app, string appId)
        {
            var nib = new Nib();
            nib.Objects[appId ?? ""] = app;
            // Only the scene's custom objects, such as the app delegate, are made; AppKit also
            // makes the rest of the application scene, such as the main menu.
            foreach (var element in objects.Elements("customObject").Where(e => e.Attribute("sceneMemberID") == null))
            {
                Build(element, nib);
            }
            nib.Finish(objects);
        }

        private static NSObject Build(XElement element, Nib nib)
        {
            var made = Create(element);
            if (made == null)
            {
                return null;
            }
            nib.Objects[(string)element.Attribute("id") ?? ""] = made;
            nib.Made.Add(made);
            switch (made)
            {
                case NSViewController viewController:
                    viewController.Scene = element;
                    return made;
                case NSWindowController windowController:
                    windowController.Scene = element;
                    return made;
            }
            foreach (var child in element.Elements())
            {
                var key = (string)child.Attribute("key");
                if (child.Name.LocalName == "subviews")
                {
                    foreach (var view in child.Elements().Select(e => Build(e, nib)).OfType<NSView>())
                    {
                        (made as NSView)?.AddSubview(view);
                    }
                }
                else if (_partKeys.Contains(key) && Build(child, nib) is { } part && !SetProperty(made, key, part) && made is NSView parent && part is NSView view)
                {
                    parent.AddSubview(view);
                }
            }
            return made;
        }

        private static bool SetProperty(NSObject target, string name, NSObject value)
        {
            var names = new[] { name, char.ToUpperInvariant(name[0]) + name.Substring(1) };
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var property = names.Select(n => type.GetProperty(n, AnyInstance | BindingFlags.DeclaredOnly)).FirstOrDefault(p => p?.CanWrite == true);
                if (property == null)
                {
                    continue;
                }
                if (value != null && !property.PropertyType.IsInstanceOfType(value))
                {
                    throw new InvalidCastException($"Outlet '{name}' of {target.GetType().Name} is a {property.PropertyType.Name}, but the Interface Builder file connects a {value.GetType().Name} to it.");
                }
                property.SetValue(target, value);
                return true;
            }
            return false;
        }

        private static Type ClassOf(XElement element)
        {
            _defaultClasses.TryGetValue(element.Name.LocalName, out var standard);
            var name = (string)element.Attribute("customClass");
            if (name == null)
            {
                return standard;
            }
            var type = FindClass(name);
            if (type == null)
            {
                Console.Error.WriteLine($"Unknown class {name} in Interface Builder file.");
            }
            return type ?? standard;
        }

        private static Type FindClass(string name)
        {
            lock (_classesLock)
            {
                if (_classes == null || !_classes.ContainsKey(name))
                {
                    _classes = ScanClasses();
                }
                return _classes.TryGetValue(name, out var type) ? type : null;
            }
        }

        /// <summary>
        /// The NSObject classes of the app's assemblies built on this stand-in: those loaded and those
        /// in the program's folder (the app bundle).
        /// </summary>
        private static Dictionary<string, Type> ScanClasses()
        {
            var standIn = typeof(NSObject).Assembly;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    assemblies.Add(Assembly.Load(AssemblyName.GetAssemblyName(file)));
                }
                catch (Exception ex) when (ex is IOException or BadImageFormatException)
                {
                }
            }
            assemblies = assemblies.Distinct().Where(a => a == standIn || a.GetReferencedAssemblies().Any(r => r.Name == standIn.GetName().Name)).ToList();
            var classes = new Dictionary<string, Type>();
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(NSObject).IsAssignableFrom(t)))
            {
                classes.TryAdd(type.GetCustomAttribute<RegisterAttribute>(false)?.Name ?? type.Name, type);
            }
            return classes;
        }

        internal static XElement Part(XElement element, string key) => element?.Elements().FirstOrDefault(e => (string)e.Attribute("key") == key);

        private static string Trim(string name, string suffix) => name.EndsWith(suffix) ? name.Substring(0, name.Length - suffix.Length) : name;

        private static double Number(XElement element, string name) => double.Parse((string)element.Attribute(name) ?? "0", CultureInfo.InvariantCulture);

        private static object Construct(ConstructorInfo constructor, params object[] arguments)
        {
            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        /// <summary>The objects made from one Interface Builder file (or scene), by their id.</summary>
        private sealed class Nib
        {
            internal Dictionary<string, NSObject> Objects { get; } = new Dictionary<string, NSObject>();

            internal List<NSObject> Made { get; } = new List<NSObject>();

            /// <summary>Fills the outlets connected under <paramref name="scope"/>, then awakes what was made.</summary>
            internal void Finish(XElement scope)
            {
                // Only outlet connections are applied; action connections, which AppKit sets as
                // each control's target and action, are passed over.
                foreach (var outlet in scope.DescendantsAndSelf("connections").Elements("outlet"))
                {
                    var source = (string)outlet.Parent.Parent.Attribute("id");
                    var property = (string)outlet.Attribute("property");
                    if (source != null && Objects.TryGetValue(source, out var target) && target != null
                        && Objects.TryGetValue((string)outlet.Attribute("destination") ?? "", out var destination)
                        && !SetProperty(target, property, destination))
                    {
                        throw new InvalidOperationException($"[<{target.GetType().Name}> setValue:forUndefinedKey:]: this class is not key value coding-compliant for the key {property}.");
                    }
                }
                foreach (var made in Made)
                {
                    made.AwakeFromNib();
                }
            }
        }
    }
}
