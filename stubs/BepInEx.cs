/*
 * Stand-in for BepInEx 5, the loader the game loads this plug-in through: BaseUnityPlugin (its
 * Config and Logger made from the BepInPlugin attribute), BepInPlugin, BepInProcess, Paths, a
 * ManualLogSource that writes to the console, and a ConfigFile that writes <ConfigPath>/<GUID>.cfg
 * ([Section], the description as a comment, Key = value), reads saved values back as a setting is
 * bound, and saves on every change. AcceptableValueRange clamps; KeyboardShortcut reads and writes
 * itself as "Key + Modifier".
 */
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
        /// <summary>
        /// Version is dropped here, whereas BepInEx keeps it as the plug-in's Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is dropped here, whereas BepInEx keeps it and loads the plug-in only in
        /// the named process.
        /// </summary>
        public BepInProcess(string ProcessName)
        {
        }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable, with a path relative to the working folder, whereas BepInEx sets it read-only
        /// from its install root.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to the console, whereas BepInEx hands each message to every registered
        /// log listener.
        /// </summary>
        private void Write(string level, object data) => System.Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>The entry bound under that section and key, or null.</summary>
        public ConfigEntryBase this[string section, string key] =>
            _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // An entry bound under the same section and key with another type is not returned
            // here; a second entry is added, whereas BepInEx's cast throws.
            if (this[section, key] is ConfigEntry<T> bound) return bound;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries.Add(entry);
            if (_saved.TryGetValue(section + "\n" + key, out string text)) entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        public void Save()
        {
            // Values read from the file that no entry has bound are lost on save here, whereas
            // BepInEx writes them back.
            StringBuilder sb = new StringBuilder();
            foreach (string section in _entries.Select(e => e.Definition.Section).Distinct())
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in _entries.Where(e => e.Definition.Section == section))
                {
                    if (e.Description != null && e.Description.Description.Length > 0) sb.Append("## ").Append(e.Description.Description).Append('\n');
                    // BepInEx also writes a header and setting-type and acceptable-value lines,
                    // which this stub leaves out.
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultValue)).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// Tags are dropped here, whereas BepInEx keeps them in Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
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
        /// <summary>
        /// No check that min is below max here, whereas BepInEx throws ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>Sets the value from its text; text that does not read as the setting's type is ignored with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = Parse(value.Trim(), SettingType); }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                System.Console.WriteLine("[Warning: BepInEx] " + Definition.Key + " = " + value + " is not a " + SettingType.Name + "; kept " + GetSerializedValue());
            }
        }

        internal static string Serialize(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case IFormattable number when !(value is Enum): return number.ToString(null, CultureInfo.InvariantCulture);
                case KeyboardShortcut shortcut: return shortcut.Serialize();
                default: return value?.ToString() ?? "";
            }
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            throw new ArgumentException("No reader for " + type.Name);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                T clamped = Clamp(value);
                if (Equals(clamped, _value)) return;
                _value = clamped;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        private T Clamp(T value) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            // Keys are kept as given, whereas BepInEx drops repeated modifiers and sorts them.
            _keys = new[] { mainKey }.Concat(modifiers).ToArray();
        }

        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => _keys != null ? _keys.Skip(1) : Enumerable.Empty<KeyCode>();

        public string Serialize() => _keys != null ? string.Join(" + ", _keys) : "";

        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here, whereas BepInEx logs an error and returns an empty
            // shortcut.
            KeyCode[] keys = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object other) => other is KeyboardShortcut k && k.Serialize() == Serialize();

        public override int GetHashCode() => Serialize().GetHashCode();
    }
}
