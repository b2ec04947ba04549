/*
 * Keeps the app's settings as one JSON object in settings.json under a folder, DefaultFolder
 * unless one is given, so that values survive a restart. The file is read on the first Get or Set
 * and cached in _store; later reads use that dictionary, and each Set rewrites the whole file.
 * Both public methods hold _lock, so calls on one instance from several threads run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Lorvevo.Services
{
    /// <summary>
    /// Persistent key/value settings of the app (session, user, PAUSED, ...), kept as JSON in the
    /// application-data folder so that a restart keeps them. The callers pass no shared name (null): there is one store.
    /// </summary>
    public class SettingsService
    {
        /// <summary>
        /// DoNotVerify returns the path even when the folder does not exist yet; Set creates it.
        /// </summary>
        public static string DefaultFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), ".lorvevo", "lorvevo_transfer");

        private readonly string _folder;
        private readonly object _lock = new object();
        private Dictionary<string, JsonElement> _store;

        public SettingsService(string folder = null)
        {
            _folder = folder ?? DefaultFolder;
        }

        public T Get<T>(string key, T defaultValue = default, string sharedName = null)
        {
            lock (_lock)
            {
                // A key never set, or one whose stored JSON cannot be read as T, gives
                // defaultValue; a settings file that is not valid JSON makes Load throw here
                // instead.
                if (!Load().TryGetValue(key, out var element))
                {
                    return defaultValue;
                }
                try
                {
                    return element.Deserialize<T>();
                }
                catch (Exception ex) when (ex is JsonException || ex is NotSupportedException)
                {
                    return defaultValue;
                }
            }
        }

        public void Set<T>(string key, T value)
        {
            lock (_lock)
            {
                var store = Load();
                // The cache is changed before the write, so a failed write still leaves the new
                // value for later Get calls.
                store[key] = JsonSerializer.SerializeToElement(value);
                Directory.CreateDirectory(_folder);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(store));
            }
        }

        private string FilePath => Path.Combine(_folder, "settings.json");

        private Dictionary<string, JsonElement> Load()
        {
            if (_store == null)
            {
                _store = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, JsonElement>()
                    : new Dictionary<string, JsonElement>();
            }
            return _store;
        }
    }
}
