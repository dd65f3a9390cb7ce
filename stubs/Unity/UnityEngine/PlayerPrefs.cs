// Stands in for the Unity engine: player preferences kept in a file in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, string> _values;
        static bool _dirty;

        /// <summary>
        /// Unity keeps preferences in a store that depends on the platform, such as the Windows
        /// registry. This stub keeps them as a JSON file of string pairs in the persistent data
        /// folder.
        /// </summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, string>();
                try
                {
                    if (File.Exists(FilePath))
                        _values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs could not be read: " + e.Message); }
                return _values;
            }
        }

        public static void SetString(string key, string value)
        {
            Values[key] = value;
            _dirty = true;
        }

        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) ? v : defaultValue;

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void DeleteKey(string key)
        {
            if (Values.Remove(key)) _dirty = true;
        }

        public static void Save()
        {
            if (!_dirty || _values == null) return;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
            _dirty = false;
        }
    }
}
