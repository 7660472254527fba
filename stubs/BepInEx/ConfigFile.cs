// Stand-in for BepInEx's configuration (plain text settings file). Not BepInEx's code.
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
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        // Values in the file that nothing has bound yet.
        readonly Dictionary<ConfigDefinition, string> _unbound = new();
        bool _loading, _binding;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            Reload();
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Only SettingChanged exists here. BepInEx also has a ConfigReloaded event, which Reload
        /// raises.
        /// </summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var bound))
            {
                return (ConfigEntry<T>)bound;
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_unbound.Remove(definition, out var text))
            {
                _binding = true;
                entry.SetText(text);
                _binding = false;
            }
            Save();
            return entry;
        }

        // Reads the file again; bound entries take its values (raising SettingChanged where they change).
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }
            string section = "";
            var read = new List<(ConfigDefinition, string)>();
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (line.Length > 0 && !line.StartsWith("#") && eq > 0)
                {
                    read.Add((new ConfigDefinition(section, line.Substring(0, eq).Trim()), line.Substring(eq + 1).Trim()));
                }
            }
            bool changed = false;
            _loading = true;
            try
            {
                foreach (var (definition, text) in read)
                {
                    if (_entries.TryGetValue(definition, out var entry))
                    {
                        changed |= entry.SetText(text);
                    }
                    else
                    {
                        _unbound[definition] = text;
                    }
                }
            }
            finally
            {
                _loading = false;
            }
            if (changed)
            {
                Save();
            }
        }

        public void Save()
        {
            if (_loading)
            {
                return;
            }
            // Each entry is written as its ## description and key = value only. BepInEx also
            // writes a header and the setting type, default value and acceptable values as #
            // lines.
            var rows = _entries.Values.Select(e => (e.Definition, e.Description?.Description, e.GetText()))
                .Concat(_unbound.Select(u => (u.Key, (string)null, u.Value)));
            var sb = new StringBuilder();
            foreach (var group in rows.GroupBy(r => r.Item1.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var (definition, description, text) in group)
                {
                    if (!string.IsNullOrEmpty(description))
                    {
                        sb.Append("## ").Append(description.Replace("\n", "\n## ")).Append('\n');
                    }
                    sb.Append(definition.Key).Append(" = ").Append(text).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
            Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnChanged(ConfigEntryBase entry)
        {
            if (_binding)
            {
                return;
            }
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }

    /// <summary>
    /// The section and key are not checked here. BepInEx throws ArgumentException when either holds
    /// characters such as '=', '[', ']' or a line break.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The tags are dropped here, whereas BepInEx keeps them in the Tags property.
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // The bounds are not checked here. BepInEx throws ArgumentException when the minimum
            // is not lower than the maximum.
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        internal string GetText() => BoxedValue switch
        {
            bool b => b ? "true" : "false",
            Color c => $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}{Byte(c.a):X2}",
            KeyboardShortcut k => k.ToString(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            var v => v?.ToString() ?? ""
        };

        // Sets the value from file text; a text that does not parse leaves it. True when it changed.
        internal bool SetText(string text)
        {
            object value, old = BoxedValue;
            try
            {
                value = Parse(text, SettingType);
            }
            catch (Exception)
            {
                // A text that does not parse is dropped silently here, whereas BepInEx logs a
                // warning that the value will be ignored.
                return false;
            }
            BoxedValue = value;
            return !Equals(old, BoxedValue);
        }

        static int Byte(float x) => (int)Math.Round(Math.Clamp(x, 0f, 1f) * 255f);

        static object Parse(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(Color))
            {
                uint u = uint.Parse(text.TrimStart('#').PadRight(8, 'F'), NumberStyles.HexNumber);
                return new Color((u >> 24) / 255f, (u >> 16 & 255) / 255f, (u >> 8 & 255) / 255f, (u & 255) / 255f);
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Parse(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        T Clamp(T value) => Description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        public bool IsDown() => Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", Modifiers.Prepend(MainKey));

        internal static KeyboardShortcut Parse(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => MainKey.GetHashCode();
    }
}
