using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Lorvevo.Services
{
    /// <summary>
    /// Persistent key/value settings of the app (session, user, PAUSED, ...), kept as JSON in the
    /// application-data folder so that a restart keeps them. A shared name selects a store of its own.
    /// </summary>
    public class SettingsService
    {
        public static string DefaultFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), ".lorvevo", "lorvevo_transfer");

        private readonly string _folder;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Dictionary<string, JsonElement>> _stores = new Dictionary<string, Dictionary<string, JsonElement>>();

        public SettingsService(string folder = null)
        {
            _folder = folder ?? DefaultFolder;
        }

        public T Get<T>(string key, T defaultValue = default, string sharedName = null)
        {
            lock (_lock)
            {
                if (!Load(sharedName).TryGetValue(key, out var element))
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
                var store = Load(null);
                store[key] = JsonSerializer.SerializeToElement(value);
                Directory.CreateDirectory(_folder);
                File.WriteAllText(FilePath(null), JsonSerializer.Serialize(store));
            }
        }

        private string FilePath(string sharedName) => Path.Combine(_folder, sharedName == null ? "settings.json" : $"settings.{sharedName}.json");

        private Dictionary<string, JsonElement> Load(string sharedName)
        {
            var name = sharedName ?? "";
            if (!_stores.TryGetValue(name, out var store))
            {
                var path = FilePath(sharedName);
                store = File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? new Dictionary<string, JsonElement>()
                    : new Dictionary<string, JsonElement>();
                _stores[name] = store;
            }
            return store;
        }
    }
}
