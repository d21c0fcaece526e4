// Stand-in for BepInEx.Configuration: a plug-in's .cfg file of [section] key = value entries.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public ConfigFile ConfigFile { get; }

        public string Section { get; }

        public string Key { get; }

        public T DefaultValue { get; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value))
                {
                    return;
                }
                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class ConfigFile
    {
        private readonly List<(string Section, string Key, object Entry, Func<string> Serialize)> _entries = new List<(string, string, object, Func<string>)>();
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                if (saveOnInit)
                {
                    Save();
                }
                return;
            }
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (eq > 0 && !line.StartsWith("#"))
                {
                    _stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            foreach (var existing in _entries)
            {
                if (existing.Section == section && existing.Key == key)
                {
                    return (ConfigEntry<T>)existing.Entry;
                }
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue);
            _entries.Add((section, key, entry, () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
            if (_stored.TryGetValue(section + "\n" + key, out var text))
            {
                entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            foreach (var entry in _entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    sb.Append('[').Append(section).Append("]\n");
                }
                sb.Append(entry.Key).Append(" = ").Append(entry.Serialize()).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
