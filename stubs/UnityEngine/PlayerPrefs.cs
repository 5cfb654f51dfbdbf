// Stand-in for the Unity engine: PlayerPrefs, kept in a JSON file under persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        /// <summary>
        /// Every public method takes this lock, so PlayerPrefs can be used from any thread in this
        /// stub, unlike Unity, which allows PlayerPrefs calls only from the main thread.
        /// </summary>
        private static readonly object gate = new object();
        private static Dictionary<string, object> values;
        private static bool dirty;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
                        foreach (var kind in doc.RootElement.EnumerateObject())
                        {
                            foreach (var entry in kind.Value.EnumerateObject())
                            {
                                switch (kind.Name)
                                {
                                    case "int": values[entry.Name] = entry.Value.GetInt32(); break;
                                    case "float": values[entry.Name] = entry.Value.GetSingle(); break;
                                    case "string": values[entry.Name] = entry.Value.GetString() ?? ""; break;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("PlayerPrefs not read: " + e.Message);
                }
                return values;
            }
        }

        public static int GetInt(string key, int defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        }

        public static string GetString(string key, string defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");

        private static void Set(string key, object value)
        {
            lock (gate)
            {
                Values[key] = value;
                dirty = true;
            }
        }

        public static bool HasKey(string key)
        {
            lock (gate) return Values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            lock (gate)
            {
                if (Values.Remove(key)) dirty = true;
            }
        }

        public static void Save()
        {
            lock (gate)
            {
                if (!dirty) return;
                var file = new Dictionary<string, Dictionary<string, object>>
                {
                    ["int"] = new Dictionary<string, object>(),
                    ["float"] = new Dictionary<string, object>(),
                    ["string"] = new Dictionary<string, object>(),
                };
                foreach (var pair in Values)
                {
                    string kind = pair.Value is int ? "int" : pair.Value is float ? "float" : "string";
                    file[kind][pair.Key] = pair.Value;
                }
                string path = FilePath;
                string temp = path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temp, path, true);
                dirty = false;
            }
        }
    }
}
