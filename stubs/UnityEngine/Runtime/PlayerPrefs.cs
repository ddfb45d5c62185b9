// Stands in for part of the Unity engine: PlayerPrefs, a key-value store kept in one file,
// $HOME/.config/unity3d/<company>.<product>.prefs (read again whenever HOME points elsewhere).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Entry> Values = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private static string _loadedPath;

        internal static string FilePath => Path.Combine(Application.UnityConfigRoot, Application.CompanyName + "." + Application.ProductName + ".prefs");

        public static int GetInt(string key)
        {
            return GetInt(key, 0);
        }

        public static int GetInt(string key, int defaultValue)
        {
            lock (Gate)
            {
                EnsureLoaded();
                return Values.TryGetValue(key, out Entry entry) && entry.Kind == "int" && int.TryParse(entry.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                    ? value
                    : defaultValue;
            }
        }

        public static float GetFloat(string key)
        {
            return GetFloat(key, 0f);
        }

        public static float GetFloat(string key, float defaultValue)
        {
            lock (Gate)
            {
                EnsureLoaded();
                return Values.TryGetValue(key, out Entry entry) && entry.Kind == "float" && float.TryParse(entry.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                    ? value
                    : defaultValue;
            }
        }

        public static string GetString(string key)
        {
            return GetString(key, string.Empty);
        }

        public static string GetString(string key, string defaultValue)
        {
            lock (Gate)
            {
                EnsureLoaded();
                return Values.TryGetValue(key, out Entry entry) && entry.Kind == "string" ? entry.Value : defaultValue;
            }
        }

        public static bool HasKey(string key)
        {
            lock (Gate)
            {
                EnsureLoaded();
                return Values.ContainsKey(key);
            }
        }

        public static void SetInt(string key, int value)
        {
            Set(key, "int", value.ToString(CultureInfo.InvariantCulture));
        }

        public static void SetFloat(string key, float value)
        {
            Set(key, "float", value.ToString("R", CultureInfo.InvariantCulture));
        }

        public static void SetString(string key, string value)
        {
            Set(key, "string", value ?? string.Empty);
        }

        public static void DeleteKey(string key)
        {
            lock (Gate)
            {
                EnsureLoaded();
                if (Values.Remove(key))
                {
                    // As with Set, a removed key is written out at once here, while Unity keeps
                    // the removal in memory until Save or quit.
                    WriteFile();
                }
            }
        }

        public static void Save()
        {
            lock (Gate)
            {
                // Set and DeleteKey have already written every change, so Save only rewrites the
                // file. It does nothing if no key has been read or set yet, or if HOME has changed
                // since the file was last read.
                if (_loadedPath != null && _loadedPath == FilePath)
                {
                    WriteFile();
                }
            }
        }

        // Drops what was read so the next call reads the file again.
        internal static void Reload()
        {
            lock (Gate)
            {
                _loadedPath = null;
                Values.Clear();
            }
        }

        private static void Set(string key, string kind, string value)
        {
            lock (Gate)
            {
                EnsureLoaded();
                Values[key] = new Entry(kind, value);
                // Each call writes the whole file at once, which differs from Unity, where changes
                // stay in memory until Save is called or the application quits.
                WriteFile();
            }
        }

        private static void EnsureLoaded()
        {
            string path = FilePath;
            if (path == _loadedPath)
            {
                return;
            }
            Values.Clear();
            _loadedPath = path;
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    string kind = property.Value.GetProperty("type").GetString();
                    string value = property.Value.GetProperty("value").GetString();
                    Values[property.Name] = new Entry(kind, value);
                }
            }
            catch (Exception exception) when (exception is JsonException || exception is IOException || exception is InvalidOperationException || exception is KeyNotFoundException)
            {
                Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + exception.Message);
                Values.Clear();
            }
        }

        private static void WriteFile()
        {
            string path = _loadedPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    writer.WriteStartObject();
                    foreach (KeyValuePair<string, Entry> pair in Values)
                    {
                        writer.WriteStartObject(pair.Key);
                        writer.WriteString("type", pair.Value.Kind);
                        writer.WriteString("value", pair.Value.Value);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                }
                string temporary = path + ".tmp";
                File.WriteAllBytes(temporary, stream.ToArray());
                File.Move(temporary, path, true);
            }
        }

        private readonly struct Entry
        {
            public Entry(string kind, string value)
            {
                Kind = kind;
                Value = value;
            }

            public string Kind { get; }

            public string Value { get; }
        }
    }
}
