// Stand-in for AppKit of .NET for macOS, which cannot be had here: colours, fonts, images, events,
// tracking areas, animations and the workspace. Nothing is drawn; images hold the bytes of their file.
// NSWorkspace records each URL or path it is asked to open (one line each in nsworkspace.log in the
// temp folder, or the file named by NSWORKSPACE_LOG); nothing is opened.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    /// <summary>
    /// Keeps only the values the app reads back: colour components, font size, image bytes and
    /// size, and an event's click count. Everything else passed in is dropped.
    /// </summary>
    public class NSColor : NSObject
    {
        private NSColor(NFloat red, NFloat green, NFloat blue, NFloat alpha)
        {
            RedComponent = NFloat.Clamp(red, 0, 1);
            GreenComponent = NFloat.Clamp(green, 0, 1);
            BlueComponent = NFloat.Clamp(blue, 0, 1);
            AlphaComponent = NFloat.Clamp(alpha, 0, 1);
        }

        public static NSColor Black => new NSColor(0, 0, 0, 1);

        public static NSColor White => new NSColor(1, 1, 1, 1);

        public static NSColor Clear => new NSColor(0, 0, 0, 0);

        public virtual NFloat RedComponent { get; }

        public virtual NFloat GreenComponent { get; }

        public virtual NFloat BlueComponent { get; }

        public virtual NFloat AlphaComponent { get; }

        public virtual CGColor CGColor => new CGColor(RedComponent, GreenComponent, BlueComponent, AlphaComponent);

        public static NSColor FromDeviceRgb(int red, int green, int blue) => FromDeviceRgba(red, green, blue, 255);

        public static NSColor FromDeviceRgba(int red, int green, int blue, int alpha) => new NSColor(red / 255f, green / 255f, blue / 255f, alpha / 255f);

        public static NSColor FromDeviceRgba(NFloat red, NFloat green, NFloat blue, NFloat alpha) => new NSColor(red, green, blue, alpha);

        public static NSColor FromRgba(int red, int green, int blue, int alpha) => FromDeviceRgba(red, green, blue, alpha);
    }

    public class NSFont : NSObject
    {
        private NSFont(string fontName, NFloat fontSize)
        {
            PointSize = fontSize;
        }

        public virtual NFloat PointSize { get; }

        /// <summary>The app's fonts are taken as installed: every name gives a font.</summary>
        public static NSFont FromFontName(string fontName, NFloat fontSize) => new NSFont(fontName, fontSize);
    }

    public class NSImage : NSObject
    {
        private static readonly ConcurrentDictionary<string, NSImage> _named = new ConcurrentDictionary<string, NSImage>();
        private static readonly string[] _extensions = { "png", "pdf", "jpg", "jpeg", "tiff", "icns" };

        public NSImage(NSUrl url)
        {
            ArgumentNullException.ThrowIfNull(url);
            try
            {
                Data = url.IsFileUrl ? File.ReadAllBytes(url.Path) : new HttpClient().GetByteArrayAsync(url.AbsoluteString).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is IOException or HttpRequestException or UnauthorizedAccessException)
            {
                throw new Exception($"Could not initialize an instance of the type 'AppKit.NSImage': the native 'initWithContentsOfURL:' method returned nil ({url}).", ex);
            }
            // A PNG file gives its pixel size in its header.
            if (Data.Length >= 24 && Data[1] == 'P' && Data[2] == 'N' && Data[3] == 'G')
            {
                Size = new CGSize(BinaryPrimitives.ReadInt32BigEndian(Data.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(Data.AsSpan(20)));
            }
        }

        internal byte[] Data { get; }

        /// <summary>
        /// Only a PNG file sets Size in the constructor; any other format leaves it empty, where
        /// AppKit reads the size of every image format it can load.
        /// </summary>
        public virtual CGSize Size { get; set; }

        /// <summary>The image of that name among the app's resources, or null when there is none.</summary>
        public static NSImage ImageNamed(string name)
        {
            if (_named.TryGetValue(name, out var image))
            {
                return image;
            }
            var path = _extensions.Select(e => NSBundle.MainBundle.PathForResource(name, e)).FirstOrDefault(p => p != null);
            if (path == null)
            {
                return null;
            }
            image = new NSImage(NSUrl.FromFilename(path));
            return _named.GetOrAdd(name, image);
        }
    }

    public class NSParagraphStyle : NSObject
    {
    }

    public class NSMutableParagraphStyle : NSParagraphStyle
    {
        public virtual NFloat LineSpacing { get; set; }

        public virtual NFloat MinimumLineHeight { get; set; }

        public virtual NFloat MaximumLineHeight { get; set; }

        public virtual NSTextAlignment Alignment { get; set; }
    }

    public class NSStringAttributes
    {
        public NSFont Font { get; set; }

        public NSColor ForegroundColor { get; set; }

        public NSParagraphStyle ParagraphStyle { get; set; }
    }

    public class NSGraphicsContext : NSObject
    {
    }

    public class NSEvent : NSObject
    {
        private NSEvent()
        {
        }

        public virtual nint ClickCount { get; private set; }

        /// <summary>
        /// Keeps only the click count; AppKit's event also keeps the type, location, modifier
        /// flags, time and window.
        /// </summary>
        public static NSEvent MouseEvent(NSEventType type, CGPoint location, NSEventModifierMask modifierFlags, double time, nint wNum, NSGraphicsContext context, nint eNum, nint cCount, float pressure) =>
            new NSEvent { ClickCount = cCount };
    }

    public class NSTrackingArea : NSObject
    {
        /// <summary>
        /// All arguments are ignored, unlike AppKit, which keeps the rect, options and owner and
        /// sends the owner mouse-entered and mouse-exited events.
        /// </summary>
        public NSTrackingArea(CGRect rect, NSTrackingAreaOptions options, NSObject owner, NSDictionary userInfo)
        {
        }
    }

    public class NSAnimationContext : NSObject
    {
        public virtual double Duration { get; set; } = 0.25;

        /// <summary>The changes are made at once; nothing is animated.</summary>
        public static void RunAnimation(Action<NSAnimationContext> changes) => changes(new NSAnimationContext());
    }

    public static class NSStringAttributeKey
    {
        public static NSString UnderlineStyle { get; } = new NSString("NSUnderline");
    }

    public static class NSCollectionElementKind
    {
        public static NSString SectionHeader { get; } = new NSString("UICollectionElementKindSectionHeader");
    }

    public class NSWorkspace : NSObject
    {
        private static readonly object _lock = new object();

        public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

        public virtual bool OpenUrl(NSUrl url)
        {
            var target = url.IsFileUrl ? url.Path : url.AbsoluteString;
            Record("open", target);
            return true;
        }

        public virtual bool SelectFile(string fullPath, string rootFullPath)
        {
            var path = string.IsNullOrEmpty(fullPath) ? rootFullPath : fullPath;
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return false;
            }
            Record("select", path);
            return true;
        }

        private static void Record(string kind, string target)
        {
            lock (_lock)
            {
                var log = Environment.GetEnvironmentVariable("NSWORKSPACE_LOG") ?? Path.Combine(Path.GetTempPath(), "nsworkspace.log");
                File.AppendAllText(log, $"{kind}\t{target}{Environment.NewLine}");
            }
        }
    }
}
