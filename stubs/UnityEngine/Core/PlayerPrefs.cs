// Stand-in for Unity: PlayerPrefs, kept as Unity's Linux player keeps them (an XML "prefs" file) under persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace UnityEngine
{
    public partial class PlayerPrefs
    {
        static Dictionary<string, object> prefs;
        static readonly object gate = new object();

        static string FilePath => Path.Combine(StandIn.Host.PersistentDataPath, "prefs");

        static Dictionary<string, object> Prefs
        {
            get
            {
                if (prefs != null) return prefs;
                prefs = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var e in XDocument.Load(FilePath).Root.Elements("pref"))
                        {
                            string key = (string)e.Attribute("name"), type = (string)e.Attribute("type"), v = e.Value;
                            prefs[key] = type == "int" ? int.Parse(v, CultureInfo.InvariantCulture)
                                : type == "float" ? float.Parse(v, CultureInfo.InvariantCulture)
                                : (object)System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(v));
                        }
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: couldn't read " + FilePath + ": " + e.Message); }
                return prefs;
            }
        }

        internal static void Unload() { lock (gate) prefs = null; }

        static T Get<T>(string key, T defaultValue)
        {
            lock (gate) return key != null && Prefs.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }
        static void Set(string key, object value) { lock (gate) Prefs[key] = value; }

        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Set(key, value);
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static void DeleteKey(string key) { lock (gate) Prefs.Remove(key); }

        public static void Save()
        {
            lock (gate)
            {
                if (prefs == null) return;
                var root = new XElement("unity_prefs", new XAttribute("version_major", 1), new XAttribute("version_minor", 1));
                foreach (var kv in prefs)
                {
                    string type = kv.Value is int ? "int" : kv.Value is float ? "float" : "string";
                    string text = kv.Value is string s ? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s))
                        : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                    root.Add(new XElement("pref", new XAttribute("name", kv.Key), new XAttribute("type", type), text));
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    root.Save(FilePath);
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: couldn't write " + FilePath + ": " + e.Message); }
            }
        }
    }
}
