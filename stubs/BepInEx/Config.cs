// Stand-in for BepInEx's configuration: ConfigFile (the .cfg file), ConfigEntry, ConfigDefinition,
// ConfigDescription, AcceptableValueRange and KeyboardShortcut.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// This stub accepts any section and key, whereas BepInEx's ConfigDefinition throws
        /// ArgumentException for names containing characters such as '=', brackets or quotes.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // This stub turns a null description into an empty text, whereas BepInEx's
            // ConfigDescription throws ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    /// <summary>
    /// Only clamping is modelled here. BepInEx's base type also has IsValid and a description of
    /// the allowed values, which it writes into the .cfg file above the setting.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue muss kleiner als maxValue sein");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => TomlConverter.Write(BoxedValue, SettingType);

        // A text that can't be read leaves the value as it is.
        public void SetSerializedValue(string value)
        {
            // This stub drops an unreadable text without any log line, while BepInEx also keeps
            // the old value but logs a warning that names the setting.
            if (TomlConverter.TryRead(value, SettingType, out object v)) BoxedValue = v;
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = (T)ClampValue(defaultValue);
        }

        // Kept inside the acceptable range; a change raises SettingChanged and saves the file.
        public T Value
        {
            get => value;
            set
            {
                T v = (T)ClampValue(value);
                if (Equals(this.value, v)) return;
                this.value = v;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file that no entry is bound to yet; written back as they are.
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries[(section, key)] = entry;
            if (orphans.Remove((section, key), out string text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var rows = entries.Values.Select(e => (e.Definition.Section, e.Definition.Key, Text: e.GetSerializedValue(), Entry: e))
                .Concat(orphans.Select(o => (Section: o.Key.Item1, Key: o.Key.Item2, Text: o.Value, Entry: (ConfigEntryBase)null)));
            var sb = new StringBuilder();
            foreach (var group in rows.GroupBy(r => r.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var row in group.OrderBy(r => r.Key, StringComparer.Ordinal))
                {
                    if (row.Entry != null)
                    {
                        foreach (string d in row.Entry.Description.Description.Split('\n')) sb.Append("## ").Append(d.Trim()).Append('\n');
                        sb.Append("# Typ: ").Append(row.Entry.SettingType.Name).Append(", Standard: ")
                          .Append(TomlConverter.Write(row.Entry.DefaultValue, row.Entry.SettingType)).Append('\n');
                    }
                    sb.Append(row.Key).Append(" = ").Append(row.Text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    // Reads and writes the setting types the file holds.
    static class TomlConverter
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Write(object value, Type type)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", Inv);
                case double d: return d.ToString("R", Inv);
                case Vector2 v: return "{\"x\":" + v.x.ToString("R", Inv) + ",\"y\":" + v.y.ToString("R", Inv) + "}";
                case IFormattable f: return f.ToString(null, Inv);
                default: return value?.ToString() ?? "";
            }
        }

        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type == typeof(bool)) value = bool.Parse(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
                else if (type == typeof(Vector2))
                {
                    MatchCollection m = Regex.Matches(text, @"-?[0-9.]+(?:[eE][-+]?[0-9]+)?");
                    if (m.Count != 2) return false;
                    value = new Vector2(float.Parse(m[0].Value, Inv), float.Parse(m[1].Value, Inv));
                }
                else value = Convert.ChangeType(text, type, Inv);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] keys; // the main key first, then the modifiers

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            keys = new[] { mainKey }.Concat(modifiers ?? Array.Empty<KeyCode>()).ToArray();
        }

        public KeyCode MainKey => keys != null && keys.Length > 0 ? keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        // The main key went down this frame while the modifiers, and no other key but mouse buttons, are held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && OnlyOwnHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && OnlyOwnHeld();

        bool OnlyOwnHeld()
        {
            KeyCode[] own = keys;
            return Enum.GetValues<KeyCode>().All(k => own.Contains(k) ? Input.GetKey(k) : k >= KeyCode.Mouse0 || !Input.GetKey(k));
        }

        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", keys);

        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] parts = str.Split('+').Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            return parts.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut k && MainKey == k.MainKey && Modifiers.SequenceEqual(k.Modifiers);
        public override int GetHashCode() => (int)MainKey;
    }
}
