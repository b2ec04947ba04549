// Stand-in for Foundation's NSUserDefaults of .NET for macOS, which cannot be had here. Each suite is
// kept as an XML property list, Preferences/<suite>.plist under the user's local application-data
// folder, written on every change; the threads of this process take turns with it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Foundation
{
    public enum NSUserDefaultsType
    {
        SuiteName = 1,
    }

    public class NSUserDefaults : NSObject
    {
        private static readonly object Gate = new object();
        private readonly string _path;
        private Dictionary<string, object> _values;

        public NSUserDefaults(string name, NSUserDefaultsType type)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Preferences");
            _path = Path.Combine(folder, name + ".plist");
            Synchronize();
        }

        /// <summary>
        /// Reads only the values cached at construction or at the last Synchronize or Store, so a
        /// write through another instance for the same suite is not seen until then, unlike real
        /// NSUserDefaults, whose instances share their values at once.
        /// </summary>
        public virtual bool BoolForKey(string defaultName) => _values.TryGetValue(defaultName, out var value) && value switch
        {
            bool flag => flag,
            string text => text.Length > 0 && "YyTt123456789".Contains(text[0]),
            _ => false,
        };

        public virtual void SetBool(bool value, string defaultName) => Store(defaultName, value);

        public void SetString(string value, string defaultName) => Store(defaultName, value);

        public virtual bool Synchronize()
        {
            lock (Gate)
            {
                _values = File.Exists(_path) ? PropertyList.Read(_path) : new Dictionary<string, object>();
            }
            return true;
        }

        private void Store(string key, object value)
        {
            lock (Gate)
            {
                Synchronize();
                if (value == null)
                {
                    _values.Remove(key);
                }
                else
                {
                    _values[key] = value;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                PropertyList.Write(_path, _values);
            }
        }
    }

    /// <summary>
    /// Reads and writes the string and boolean entries of an XML property list's top dictionary.
    /// </summary>
    internal static class PropertyList
    {
        internal static Dictionary<string, object> Read(string path)
        {
            var values = new Dictionary<string, object>();
            var entries = XDocument.Load(path).Root?.Element("dict")?.Elements().ToList() ?? new List<XElement>();
            for (var i = 0; i + 1 < entries.Count; i += 2)
            {
                var value = entries[i + 1];
                // Only true and false keep a type, and any other element comes back as its text; a
                // real property list also keeps numbers, dates and nested collections typed.
                values[entries[i].Value] = value.Name.LocalName switch
                {
                    "true" => true,
                    "false" => false,
                    _ => value.Value,
                };
            }
            return values;
        }

        internal static void Write(string path, Dictionary<string, object> values)
        {
            var dict = new XElement("dict", values.SelectMany(pair => new[]
            {
                new XElement("key", pair.Key),
                pair.Value is bool flag ? new XElement(flag ? "true" : "false") : new XElement("string", pair.Value.ToString()),
            }));
            new XDocument(new XElement("plist", new XAttribute("version", "1.0"), dict)).Save(path);
        }
    }
}
