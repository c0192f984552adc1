// Stands in for BepInEx.Configuration: a .cfg file of [sections] and "key = value" lines. Bind reads a saved
// value when the file has one, else takes the default, and saves; setting Value raises SettingChanged (and
// saves). Values in the file that nothing bound stay as orphaned entries, and are saved back unchanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// BepInEx's ConfigDefinition throws ArgumentException for a section or key that holds
        /// characters such as '=', '[', ']' or a line break, or that has whitespace at either end;
        /// this stub takes any text.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// BepInEx throws ArgumentException unless minValue is lower than maxValue; this stub takes
        /// any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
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

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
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

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        internal string Text() => Converters.Write(BoxedValue);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            m_value = Clamp(defaultValue);
        }

        public T Value
        {
            get => m_value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(m_value, clamped)) return;
                m_value = clamped;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        /// <summary>
        /// BepInEx also logs a warning when a saved value can't be read; this stub drops it
        /// silently.
        /// </summary>
        internal void Load(string text)
        {
            try { m_value = Clamp((T)Converters.Read(text, typeof(T))); }
            catch (Exception) { /* a value that doesn't read keeps the default, as BepInEx does */ }
        }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        // Read by name (non-public) by the plugin to carry old keys over.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath => m_path;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            m_path = configPath;
            if (File.Exists(m_path)) Reload();
            else if (saveOnInit) Save();
        }

        private void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(m_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(definition, out ConfigEntryBase had)) return (ConfigEntry<T>)had;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (OrphanedEntries.TryGetValue(definition, out string saved))
            {
                entry.Load(saved);
                OrphanedEntries.Remove(definition);
            }
            m_entries[definition] = entry;
            Save();
            return entry;
        }

        /// <summary>
        /// BepInEx also writes an "# Acceptable value range: From min to max" line above a setting
        /// that has a range; this stub leaves that line out.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            var sections = m_entries.Keys.Select(d => d.Section).Concat(OrphanedEntries.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in m_entries.Values.Where(e => e.Definition.Section == section))
                {
                    foreach (string line in e.Description.Description.Split('\n')) text.Append("## ").Append(line).Append('\n');
                    text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(Converters.Write(e.DefaultValue)).Append('\n');
                    text.Append(e.Definition.Key).Append(" = ").Append(e.Text()).Append("\n\n");
                }
                foreach (var o in OrphanedEntries.Where(o => o.Key.Section == section))
                    text.Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            File.WriteAllText(m_path, text.ToString());
        }
    }

    // How each bound type is written in the file and read back.
    internal static class Converters
    {
        internal static string Write(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case Color c: return string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => ((int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f)).ToString("X2")));
                case IFormattable x: return x.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Color) && text.Trim('#').Length == 8)
            {
                float[] v = Enumerable.Range(0, 4).Select(i => int.Parse(text.Trim('#').Substring(i * 2, 2), NumberStyles.HexNumber) / 255f).ToArray();
                return new Color(v[0], v[1], v[2], v[3]);
            }
            throw new FormatException("can't read " + text + " as " + type.Name);
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_keys;

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        /// <summary>
        /// BepInEx removes duplicate modifiers and the main key from the modifiers, and throws when
        /// the main key is None but modifiers are given; this stub keeps the keys as passed.
        /// </summary>
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            m_keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public KeyCode MainKey => m_keys != null && m_keys.Length > 0 ? m_keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => (m_keys ?? new KeyCode[0]).Skip(1);

        // Down this frame: the main key went down while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && UnityInput.Current.GetKeyDown(MainKey) && Modifiers.All(UnityInput.Current.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", m_keys.Select(k => k.ToString()));

        /// <summary>
        /// BepInEx also splits on spaces, commas, semicolons and '|', and returns Empty with a
        /// logged error for a name it can't read; here Enum.Parse throws, so Converters.Read fails
        /// and ConfigEntry.Load keeps the default.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
