// Stand-in of UnityEngine.PlayerPrefs: int and string preferences kept in one JSON file, PlayerPrefs.json, under Application.persistentDataPath; Save writes it, as does quitting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public partial class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, object> values;
        static bool dirty;

        /// <summary>
        /// Unity keeps PlayerPrefs in a platform store, such as the registry on Windows or a plist
        /// on macOS, not in a file under Application.persistentDataPath.
        /// </summary>
        internal static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        public static bool HasKey(string key)
        {
            lock (gate) return Values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            lock (gate) dirty |= Values.Remove(key);
        }

        public static int GetInt(string key) => GetInt(key, 0);

        public static int GetInt(string key, int defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out var value) && value is int number ? number : defaultValue;
        }

        public static string GetString(string key) => GetString(key, "");

        public static string GetString(string key, string defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out var value) && value is string text ? text : defaultValue;
        }

        public static void SetInt(string key, int value) { Set(key, value); }

        public static void SetString(string key, string value) { Set(key, value ?? ""); }

        static void Set(string key, object value)
        {
            lock (gate)
            {
                Values[key] = value;
                dirty = true;
            }
        }

        public static void Save()
        {
            lock (gate)
            {
                if (values == null || !dirty) return;
                Directory.CreateDirectory(Application.persistentDataPath);
                string temporary = FilePath + ".tmp";
                using (var stream = File.Create(temporary))
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    writer.WriteStartObject();
                    foreach (var pair in values)
                    {
                        if (pair.Value is int number) writer.WriteNumber(pair.Key, number);
                        else writer.WriteString(pair.Key, (string)pair.Value);
                    }
                    writer.WriteEndObject();
                }
                File.Move(temporary, FilePath, true);
                dirty = false;
            }
        }

        /// <summary>
        /// Read from the file on first use: numbers are ints, strings are strings.
        /// </summary>
        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                    {
                        using var document = JsonDocument.Parse(File.ReadAllBytes(FilePath));
                        foreach (var property in document.RootElement.EnumerateObject())
                        {
                            if (property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out int number))
                                values[property.Name] = number;
                            else if (property.Value.ValueKind == JsonValueKind.String)
                                values[property.Name] = property.Value.GetString();
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException)
                {
                    Debug.LogWarning("PlayerPrefs: " + FilePath + " could not be read: " + e.Message);
                }
                return values;
            }
        }

        /// <summary>
        /// Forgets the values in memory; the next use reads the file again.
        /// </summary>
        internal static void Reset()
        {
            lock (gate)
            {
                values = null;
                dirty = false;
            }
        }
    }
}
