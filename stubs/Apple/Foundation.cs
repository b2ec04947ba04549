// Stand-in for Foundation of .NET for macOS, which cannot be had here: NSObject and the value, URL,
// bundle and attributed-string classes the Mac front end uses, with plain .NET behind them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using ObjCRuntime;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The isWrapper argument is dropped here, where the real attribute keeps it as IsWrapper.
        /// </summary>
        public RegisterAttribute(string name, bool isWrapper)
        {
            Name = name;
        }

        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute()
        {
        }

        public ExportAttribute(string selector)
        {
            Selector = selector;
        }

        public string Selector { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OutletAttribute : ExportAttribute
    {
        public OutletAttribute()
        {
        }
    }

    public class NSObject : INativeObject, IDisposable
    {
        public NSObject()
        {
            Handle = NativeHandle.Allocate();
        }

        protected internal NSObject(NativeHandle handle)
        {
            Handle = handle == NativeHandle.Zero ? NativeHandle.Allocate() : handle;
        }

        internal NSObject(NSCoder coder)
        {
            Handle = coder.ObjectHandle;
        }

        public NativeHandle Handle { get; private set; }

        public virtual void AwakeFromNib()
        {
        }

        /// <summary>
        /// Gives a shallow managed copy that shares this object's Handle, unlike the real Copy,
        /// which sends copy and yields a separate native object.
        /// </summary>
        public virtual NSObject Copy() => (NSObject)MemberwiseClone();

        public void InvokeOnMainThread(Action action) => MainQueue.Invoke(action);

        public void BeginInvokeOnMainThread(Action action) => MainQueue.Post(action);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases nothing and leaves Handle as it is, whereas the real NSObject releases the
        /// native object when disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Sends an Objective-C message the way the runtime does for a managed object: the method
        /// carrying [Export(selector)] is called, and nothing happens when there is none.
        /// </summary>
        internal static void SendMessage(NSObject target, string selector, params object[] args)
        {
            var method = target?.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == selector);
            try
            {
                method?.Invoke(target, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }

    /// <summary>
    /// Handed to an initWithCoder: constructor by the nib loader; it names the archived object being
    /// decoded.
    /// </summary>
    public class NSCoder : NSObject
    {
        internal NSCoder(NativeHandle objectHandle)
        {
            ObjectHandle = objectHandle;
        }

        internal NativeHandle ObjectHandle { get; }
    }

    public class NSString : NSObject
    {
        private readonly string _value;

        public NSString(string str)
        {
            _value = str;
        }

        public override string ToString() => _value;

        public override bool Equals(object obj) => obj is NSString other && other._value == _value;

        public override int GetHashCode() => _value?.GetHashCode() ?? 0;

        public static implicit operator string(NSString str) => str?._value;
    }

    public class NSNotification : NSObject
    {
        /// <summary>
        /// The name and object are ignored here, unlike the real FromName, which builds a
        /// notification carrying both.
        /// </summary>
        public static NSNotification FromName(string name, NSObject obj) => new NSNotification();
    }

    public class NSDictionary : NSObject
    {
        public NSDictionary()
        {
        }
    }

    public class NSValue : NSObject
    {
    }

    public class NSNumber : NSValue
    {
        private readonly double _value;

        public NSNumber(int value)
        {
            _value = value;
        }

        public NSNumber(double value)
        {
            _value = value;
        }

        public override string ToString() => _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public struct NSRange
    {
        public nint Location;
        public nint Length;

        public NSRange(nint start, nint len)
        {
            Location = start;
            Length = len;
        }
    }

    public class NSUrl : NSObject
    {
        private readonly Uri _uri;

        public NSUrl(string urlString)
        {
            if (urlString == null || !Uri.TryCreate(urlString, UriKind.RelativeOrAbsolute, out _uri))
            {
                throw new Exception($"Could not initialize an instance of the type 'Foundation.NSUrl': the native 'initWithString:' method returned nil ({urlString}).");
            }
            AbsoluteString = _uri.IsAbsoluteUri ? _uri.AbsoluteUri : urlString;
        }

        public static NSUrl FromFilename(string url) => new NSUrl(new Uri(System.IO.Path.GetFullPath(url)).AbsoluteUri);

        public static NSUrl FromString(string s) => s != null && Uri.TryCreate(s, UriKind.RelativeOrAbsolute, out _) ? new NSUrl(s) : null;

        public virtual string AbsoluteString { get; }

        public virtual bool IsFileUrl => _uri.IsAbsoluteUri && _uri.IsFile;

        public virtual string Path => !_uri.IsAbsoluteUri ? _uri.OriginalString : _uri.IsFile ? _uri.LocalPath : Uri.UnescapeDataString(_uri.AbsolutePath);

        public override string ToString() => AbsoluteString;
    }

    public class NSIndexPath : NSObject
    {
        private NSIndexPath(nint item, nint section)
        {
            Item = item;
            Section = section;
        }

        public static NSIndexPath FromItemSection(nint item, nint section) => new NSIndexPath(item, section);

        public virtual nint Item { get; }

        public virtual nint Section { get; }

        public override bool Equals(object obj) => obj is NSIndexPath other && other.Item == Item && other.Section == Section;

        public override int GetHashCode() => HashCode.Combine(Item, Section);
    }

    public class NSSet : NSObject
    {
    }

    public sealed class NSSet<TKey> : NSSet, IEnumerable<TKey> where TKey : class, INativeObject
    {
        private readonly List<TKey> _items;

        public NSSet(params TKey[] objs)
        {
            _items = objs.Distinct().ToList();
        }

        public IEnumerator<TKey> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>
    /// The main bundle is the program's output folder: Info.plist, the storyboards, nibs and the
    /// other resources are read from there.
    /// </summary>
    public class NSBundle : NSObject
    {
        private static NSBundle _mainBundle;
        private Dictionary<string, object> _infoDictionary;

        private NSBundle(string path)
        {
            ResourcePath = path;
        }

        public static NSBundle MainBundle => _mainBundle ??= new NSBundle(AppContext.BaseDirectory);

        public virtual string ResourcePath { get; }

        public virtual string PathForResource(string name, string ofType)
        {
            var path = Path.Combine(ResourcePath, string.IsNullOrEmpty(ofType) ? name : name + "." + ofType);
            return File.Exists(path) ? path : null;
        }

        public virtual NSUrl GetUrlForResource(string name, string fileExtension)
        {
            var path = PathForResource(name, fileExtension);
            return path == null ? null : NSUrl.FromFilename(path);
        }

        /// <summary>
        /// Only string entries give a value, and a boolean entry gives null, where the real bundle
        /// would return an NSNumber.
        /// </summary>
        public virtual NSObject ObjectForInfoDictionary(string key) => InfoValue(key) is string value ? new NSString(value) : null;

        internal object InfoValue(string key)
        {
            _infoDictionary ??= PathForResource("Info", "plist") is { } path ? PropertyList.Read(path) : new Dictionary<string, object>();
            return _infoDictionary.TryGetValue(key, out var value) ? value : null;
        }
    }

    public class NSAttributedString : NSObject
    {
        public NSAttributedString()
        {
            Value = "";
        }

        public NSAttributedString(string str)
        {
            Value = str ?? "";
        }

        /// <summary>
        /// The attributes are dropped here; only the text is kept.
        /// </summary>
        public NSAttributedString(string str, AppKit.NSStringAttributes attributes) : this(str)
        {
        }

        /// <summary>
        /// Reads a plain-text or RTF file; the RTF markup is dropped and its text kept.
        /// </summary>
        public NSAttributedString(NSUrl url, out NSDictionary resultDocumentAttributes)
        {
            ArgumentNullException.ThrowIfNull(url);
            Value = TextOf(url.IsFileUrl ? File.ReadAllText(url.Path) : new HttpClient().GetStringAsync(url.AbsoluteString).GetAwaiter().GetResult());
            // The document attributes come back empty, unlike the real initializer, which reports
            // the document's attributes.
            resultDocumentAttributes = new NSDictionary();
        }

        public string Value { get; protected set; }

        public virtual nint Length => Value.Length;

        public override string ToString() => Value;

        private static string TextOf(string document)
        {
            if (!document.StartsWith("{\\rtf"))
            {
                return document;
            }
            var text = new StringBuilder();
            for (var i = 0; i < document.Length; i++)
            {
                Match match;
                if (_skippedGroup.Match(document, i).Success)
                {
                    for (var depth = 0; i < document.Length; i++)
                    {
                        depth += document[i] == '{' ? 1 : document[i] == '}' ? -1 : 0;
                        if (depth == 0)
                        {
                            break;
                        }
                    }
                }
                else if ((match = _controlWord.Match(document, i)).Success)
                {
                    text.Append(match.Groups[1].Value switch { "par" or "line" => "\n", "tab" => "\t", _ => "" });
                    i += match.Length - 1;
                }
                else if ((match = _hexCharacter.Match(document, i)).Success)
                {
                    text.Append(Encoding.Latin1.GetString(new[] { Convert.ToByte(match.Groups[1].Value, 16) }));
                    i += match.Length - 1;
                }
                else if (document[i] == '\\' && i + 1 < document.Length)
                {
                    text.Append(document[++i]);
                }
                else if (document[i] is not ('{' or '}' or '\r' or '\n'))
                {
                    text.Append(document[i]);
                }
            }
            return text.ToString().Trim();
        }

        private static readonly Regex _skippedGroup = new Regex(@"\G\{\\(\*|fonttbl|colortbl|stylesheet|info)");
        private static readonly Regex _controlWord = new Regex(@"\G\\([a-z]+)(-?\d+)? ?");
        private static readonly Regex _hexCharacter = new Regex(@"\G\\'([0-9a-fA-F]{2})");
    }

    public class NSMutableAttributedString : NSAttributedString
    {
        private readonly List<(NSString Name, NSObject Value, NSRange Range)> _attributes = new List<(NSString, NSObject, NSRange)>();

        public NSMutableAttributedString()
        {
        }

        public NSMutableAttributedString(string str) : base(str)
        {
        }

        /// <summary>
        /// The range is stored unchecked and never applied to the text, while the real method
        /// raises NSRangeException for a range past the end.
        /// </summary>
        public virtual void AddAttribute(NSString attributeName, NSObject value, NSRange range) => _attributes.Add((attributeName, value, range));

        /// <summary>
        /// Only the text is appended; the real Append also carries over the attributes of the
        /// appended string.
        /// </summary>
        public virtual void Append(NSAttributedString attrString) => Value += attrString.Value;
    }

    public class NSFileAttributes
    {
    }

    public enum NSSearchPathDirectory : ulong
    {
        DocumentDirectory = 9,
    }

    [Flags]
    public enum NSSearchPathDomain : ulong
    {
        User = 1,
    }

    public class NSFileManager : NSObject
    {
        public static NSFileManager DefaultManager { get; } = new NSFileManager();

        public virtual NSUrl[] GetUrls(NSSearchPathDirectory directory, NSSearchPathDomain domains)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
            // Any other directory or domain gives an empty array here, whereas the real GetUrls
            // returns their locations.
            return directory == NSSearchPathDirectory.DocumentDirectory && domains.HasFlag(NSSearchPathDomain.User)
                ? new[] { NSUrl.FromFilename(Path.Combine(home, "Documents")) }
                : Array.Empty<NSUrl>();
        }

        public bool CreateDirectory(string path, bool createIntermediates, NSFileAttributes attributes)
        {
            if (!createIntermediates && !Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path))))
            {
                return false;
            }
            // The attributes are ignored, and a failure to create throws an IOException or
            // UnauthorizedAccessException here, where the real method returns false.
            Directory.CreateDirectory(path);
            return true;
        }
    }

    public class NSError : NSObject
    {
        private NSError(NSString domain, nint code)
        {
            Domain = domain;
            Code = code;
        }

        public static NSError FromDomain(NSString domain, nint code) => new NSError(domain, code);

        public virtual string Domain { get; }

        public virtual nint Code { get; }

        public virtual string LocalizedDescription => $"The operation couldn't be completed. ({Domain} error {Code}.)";
    }

    public class NSErrorException : Exception
    {
        /// <summary>
        /// Only the description is kept, as the message; the real NSErrorException also keeps the
        /// NSError in its Error property.
        /// </summary>
        public NSErrorException(NSError error) : base(error.LocalizedDescription)
        {
        }
    }
}
