// Stand-in for the BepInEx mod loader (BepInEx.dll), which can't be had here: the plug-in
// attribute, the plug-in base class, its log and its config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
        public ConfigFile Config { get; private set; }
        public ManualLogSource Logger { get; private set; }
    }

    /// <summary>
    /// Prints each line to standard output with its level and the plug-in's name.
    /// </summary>
    public sealed class ManualLogSource {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { System.Console.WriteLine("[Info   :" + source + "] " + data); }
        public void LogWarning(object data) { System.Console.WriteLine("[Warning:" + source + "] " + data); }
    }
}

namespace BepInEx.Configuration {
    /// <summary>
    /// A file of [Section] headers and "Key = Value" lines, each entry after its "##" description.
    /// </summary>
    public sealed class ConfigFile {
        private readonly string path;
        public ConfigFile(string path) { this.path = path; }

        /// <summary>
        /// Reads the entry from the file; a missing file or key gets the entry written there with
        /// its description and default, and a value that can't be read keeps the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            string current = null;
            int end = -1;
            for (int i = 0; i < lines.Count; i++) {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { current = line.Substring(1, line.Length - 2).Trim(); continue; }
                if (current != section) continue;
                end = i;
                int equals = line.IndexOf('=');
                if (line.StartsWith("#") || equals < 0 || line.Substring(0, equals).Trim() != key) continue;
                return new ConfigEntry<T>(Parse(line.Substring(equals + 1).Trim(), defaultValue));
            }
            var entry = new List<string> { "", "## " + description, key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture) };
            if (end < 0) {
                entry.Insert(0, "[" + section + "]");
                if (lines.Count > 0) entry.Insert(0, "");
                lines.AddRange(entry);
            } else lines.InsertRange(end + 1, entry);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T>(defaultValue);
        }

        private static T Parse<T>(string text, T defaultValue) {
            try {
                if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            } catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException) { return defaultValue; }
        }
    }

    public sealed class ConfigEntry<T> {
        internal ConfigEntry(T value) { Value = value; }
        public T Value { get; private set; }
    }
}
