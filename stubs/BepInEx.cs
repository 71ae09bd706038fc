// Stand-in for the BepInEx plugin loader (BepInEx.dll): the plugin attribute, the plugin base class
// with its config file and logger. The host creates the plugin object itself, as BepInEx's
// chainloader does; the config file is BepInEx/config/<GUID>.cfg under the working directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string source) { _source = source; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + _source + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error  :" + _source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// One "key = value" file in sections. Bind gives the saved value or the default; with
    /// SaveOnConfigSet every value set writes the file at once.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            // Binding the same section and key twice adds a second entry here, whereas BepInEx
            // hands back the entry it already holds.
            _entries.Add(entry);
            // A saved value that parses returns without writing the file, unlike BepInEx, which
            // saves on every Bind while SaveOnConfigSet is on.
            if (_saved.TryGetValue(section + "\n" + key, out string text) && entry.TryParse(text)) return entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            // Only bound entries are written, so saved keys never bound are lost, whereas BepInEx
            // keeps such orphaned entries when saving.
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in section)
                    sb.Append("## ").Append(e.Description).Append("\n# Default value: ").Append(e.Format(e.DefaultValue))
                      .Append('\n').Append(e.Key).Append(" = ").Append(e.Format(e.BoxedValue)).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(false));
        }

        internal void OnSet() { if (SaveOnConfigSet) Save(); }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract object BoxedValue { get; }
        internal abstract object DefaultValue { get; }
        internal abstract bool TryParse(string text);
        internal string Format(object v) { return v is float f ? f.ToString(CultureInfo.InvariantCulture) : v is bool b ? (b ? "true" : "false") : v.ToString(); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file; Section = section; Key = key; Description = description; _default = _value = defaultValue;
        }

        /// <summary>
        /// Every set saves, even an unchanged value, unlike BepInEx, which ignores sets that change
        /// nothing.
        /// </summary>
        public T Value { get { return _value; } set { _value = value; _file.OnSet(); } }
        internal override object BoxedValue { get { return _value; } }
        internal override object DefaultValue { get { return _default; } }

        /// <summary>bool, float (invariant culture) and enums by name.</summary>
        internal override bool TryParse(string text)
        {
            object v = null;
            if (typeof(T) == typeof(bool) && bool.TryParse(text, out bool b)) v = b;
            else if (typeof(T) == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) v = f;
            else if (typeof(T).IsEnum && Enum.GetNames(typeof(T)).Contains(text)) v = Enum.Parse(typeof(T), text);
            if (v == null) return false;
            _value = (T)v;
            return true;
        }
    }
}
