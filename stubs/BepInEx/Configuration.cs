// Stand-in for BepInEx.Configuration: a .cfg file per plug-in. Values a user wrote there apply when an entry
// is bound; bound entries are written back with their descriptions and defaults.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly object m_lock = new object();
        readonly Dictionary<(string, string), string> m_orphans = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        /// <summary>
        /// saveOnInit is ignored in this stub, so a missing file is first written by Bind, unlike
        /// BepInEx, which saves at once when it is true and no file exists.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Load();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) m_orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (m_lock)
            {
                var existing = m_entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
                if (existing != null) return existing;
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                if (m_orphans.TryGetValue((section, key), out string text))
                {
                    try { entry.SetSilently((T)TomlTypeConverter.Parse(text, typeof(T))); }
                    catch (Exception) { /* an unreadable value keeps the default, as the loader does */ }
                    m_orphans.Remove((section, key));
                }
                m_entries.Add(entry);
                // Saves on every new bind, even with SaveOnConfigSet false, unlike BepInEx, which
                // saves here only when that flag is set.
                Save();
                return entry;
            }
        }

        public void Save()
        {
            lock (m_lock)
            {
                var sb = new StringBuilder();
                var sections = m_entries.Select(e => e.Section).Concat(m_orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.Append('[').Append(section).Append("]\n");
                    foreach (ConfigEntryBase e in m_entries.Where(e => e.Section == section))
                    {
                        sb.Append("\n## ").Append((e.Description ?? "").Replace("\n", "\n## ")).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(TomlTypeConverter.Write(e.DefaultValue)).Append('\n');
                        sb.Append(e.Key).Append(" = ").Append(TomlTypeConverter.Write(e.BoxedValue)).Append('\n');
                    }
                    foreach (var o in m_orphans.Where(o => o.Key.Item1 == section))
                        sb.Append('\n').Append(o.Key.Item2).Append(" = ").Append(o.Value).Append('\n');
                    sb.Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, string description)
        {
            ConfigFile = file; Section = section; Key = key; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, typeof(T), defaultValue, description) { m_value = defaultValue; }

        public T Value
        {
            get => m_value;
            // Assigning saves even when the value is unchanged and raises no SettingChanged event,
            // unlike BepInEx, which returns early on an equal value and raises that event before
            // any save.
            set { m_value = value; if (ConfigFile.SaveOnConfigSet) ConfigFile.Save(); }
        }

        public override object BoxedValue => m_value;
        internal void SetSilently(T value) => m_value = value;
    }

    /// <summary>A key with modifiers, written in the file as "F10" or "F10 + LeftControl".</summary>
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? Array.Empty<KeyCode>(); }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? Array.Empty<KeyCode>()).All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? Array.Empty<KeyCode>()));

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    static class TomlTypeConverter
    {
        public static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public static string Write(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f when !(value is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
    }
}
