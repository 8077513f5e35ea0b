// Stands in for the Unity engine: PlayerPrefs, small key/value settings kept in PlayerPrefs.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// This stub has no SetString, DeleteKey or DeleteAll, all of which Unity's PlayerPrefs offers,
    /// so a string value can only come from a PlayerPrefs.json that is already on disk.
    /// </summary>
    public class PlayerPrefs
    {
        private const string FileName = "PlayerPrefs.json";

        /// <summary>
        /// Every call locks this gate and works from any thread, whereas Unity throws when
        /// PlayerPrefs is used off the main thread.
        /// </summary>
        private static readonly object gate = new object();
        // Values are int, float or string; a Get of another type returns the default, as in Unity.
        private static Dictionary<string, object> values;
        private static string loadedFromPath;

        public static void SetInt(string key, int value)
        {
            Store(key, value);
        }

        public static int GetInt(string key, int defaultValue)
        {
            return Fetch(key, out object value) && value is int i ? i : defaultValue;
        }

        public static int GetInt(string key)
        {
            return GetInt(key, 0);
        }

        public static void SetFloat(string key, float value)
        {
            Store(key, value);
        }

        public static float GetFloat(string key, float defaultValue)
        {
            return Fetch(key, out object value) && value is float f ? f : defaultValue;
        }

        public static float GetFloat(string key)
        {
            return GetFloat(key, 0f);
        }

        public static string GetString(string key, string defaultValue)
        {
            return Fetch(key, out object value) && value is string s ? s : defaultValue;
        }

        public static string GetString(string key)
        {
            return GetString(key, string.Empty);
        }

        public static bool HasKey(string key)
        {
            return Fetch(key, out _);
        }

        /// <summary>
        /// Only this call writes the file, while Unity also writes preferences to disk on its own
        /// when the application quits, which this stub never does.
        /// </summary>
        public static void Save()
        {
            lock (gate)
            {
                EnsureLoaded();
                string directory = Path.GetDirectoryName(loadedFromPath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(loadedFromPath, Serialize(values));
            }
        }

        internal static void ResetModuleState()
        {
            lock (gate)
            {
                values = null;
                loadedFromPath = null;
            }
        }

        private static void Store(string key, object value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate)
            {
                EnsureLoaded();
                values[key] = value;
            }
        }

        private static bool Fetch(string key, out object value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate)
            {
                EnsureLoaded();
                return values.TryGetValue(key, out value);
            }
        }

        private static string CurrentPath()
        {
            // Unity keeps preferences in platform storage, such as the Windows registry, rather
            // than in a file under persistentDataPath; this stub puts them in a file there.
            return Path.Combine(Application.persistentDataPath ?? string.Empty, FileName);
        }

        // Loads on first use and again whenever persistentDataPath points somewhere else.
        private static void EnsureLoaded()
        {
            string path = CurrentPath();
            if (values != null && string.Equals(path, loadedFromPath, StringComparison.Ordinal)) return;
            values = new Dictionary<string, object>(StringComparer.Ordinal);
            loadedFromPath = path;
            if (!File.Exists(path)) return;
            try
            {
                Deserialize(File.ReadAllText(path), values);
            }
            catch (Exception exception) when (exception is JsonException || exception is IOException
                || exception is UnauthorizedAccessException || exception is FormatException)
            {
                values.Clear();
                Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + exception.Message);
            }
        }

        // Floats always carry a '.' or exponent so they read back as floats; NaN/Infinity go as {"float":"NaN"}.
        private static string Serialize(Dictionary<string, object> map)
        {
            var options = new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                writer.WriteStartObject();
                foreach (KeyValuePair<string, object> pair in map)
                {
                    writer.WritePropertyName(pair.Key);
                    switch (pair.Value)
                    {
                        case int i:
                            writer.WriteNumberValue(i);
                            break;
                        case float f when float.IsFinite(f):
                            string text = f.ToString("R", CultureInfo.InvariantCulture);
                            if (text.IndexOfAny(new[] { '.', 'E', 'e' }) < 0) text += ".0";
                            writer.WriteRawValue(text);
                            break;
                        case float f:
                            writer.WriteStartObject();
                            writer.WriteString("float", f.ToString("R", CultureInfo.InvariantCulture));
                            writer.WriteEndObject();
                            break;
                        default:
                            writer.WriteStringValue((string)pair.Value);
                            break;
                    }
                }
                writer.WriteEndObject();
            }
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        private static void Deserialize(string json, Dictionary<string, object> map)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException("The root is not an object.");
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                JsonElement value = property.Value;
                switch (value.ValueKind)
                {
                    case JsonValueKind.String:
                        map[property.Name] = value.GetString();
                        break;
                    case JsonValueKind.Number:
                        string raw = value.GetRawText();
                        if (raw.IndexOfAny(new[] { '.', 'E', 'e' }) < 0 && value.TryGetInt32(out int i)) map[property.Name] = i;
                        else map[property.Name] = float.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture);
                        break;
                    case JsonValueKind.Object:
                        if (value.TryGetProperty("float", out JsonElement special) && special.ValueKind == JsonValueKind.String)
                        {
                            map[property.Name] = float.Parse(special.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture);
                        }
                        break;
                }
            }
        }
    }
}
