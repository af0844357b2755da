// Stand-in for BepInEx's configuration: a ConfigFile of sections and keys kept in a plain text
// file (read when made, written with every bound entry and change), ConfigEntry, ConfigDescription,
// AcceptableValueRange and KeyboardShortcut.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// There is no check here that minValue is below maxValue. BepInEx throws an
        /// ArgumentException when minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        internal override string Describe() => "From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// Tags are accepted but dropped, as this stub has no Tags property. BepInEx keeps them on
        /// ConfigDescription.Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        public void SetSerializedValue(string value) => BoxedValue = ConfigFile.Read(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            // Every real change saves the file, and there is no SettingChanged event to raise.
            // BepInEx raises SettingChanged and saves only while the file's SaveOnConfigSet is on,
            // which it is by default.
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly string path;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        // How a config manager finds an entry to change.
        public ConfigEntryBase this[string section, string key] => entries.First(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // A key already bound under another type fails this pattern match, so a second entry
            // is added for the same section and key. BepInEx casts the existing entry instead and
            // throws on the mismatch.
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            entries.Add(entry);
            if (stored.TryGetValue((section, key), out var text))
            {
                try
                {
                    entry.SetSerializedValue(text);
                }
                catch (Exception)
                {
                    // An unreadable value keeps the default.
                }
            }
            Save();
            return entry;
        }

        // Reads "[Section]" headers and "Key = value" lines; lines starting with '#' are comments.
        public void Reload()
        {
            stored.Clear();
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                var split = line.IndexOf('=');
                if (split > 0) stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        // Writes the bound entries and keeps the values of keys not bound yet.
        public void Save()
        {
            foreach (var entry in entries) stored[(entry.Section, entry.Key)] = entry.GetSerializedValue();
            var text = new StringBuilder();
            foreach (var section in stored.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var pair in stored.Where(p => p.Key.Item1 == section))
                {
                    var entry = entries.FirstOrDefault(e => e.Section == section && e.Key == pair.Key.Item2);
                    if (entry != null)
                    {
                        if (entry.Description.Description.Length > 0) text.Append("## ").AppendLine(entry.Description.Description);
                        text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                        text.Append("# Default value: ").AppendLine(Write(entry.DefaultValue));
                        if (entry.Description.AcceptableValues != null) text.Append("# Acceptable value range: ").AppendLine(entry.Description.AcceptableValues.Describe());
                    }
                    text.Append(pair.Key.Item2).Append(" = ").AppendLine(pair.Value).AppendLine();
                }
            }
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, text.ToString());
        }

        /// <summary>
        /// Strings are written exactly as given, and Read takes them back as they are. BepInEx
        /// escapes and unescapes string values, such as line breaks and backslashes.
        /// </summary>
        internal static string Write(object value)
            => value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        // Down in the frame its main key goes down while its modifiers are held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString()
            => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Select(m => m.ToString()).Concat(new[] { MainKey.ToString() }));

        internal static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0 && k != "Not set")
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys.Last(), keys.Take(keys.Length - 1).ToArray());
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && other.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
