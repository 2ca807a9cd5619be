// Stand-in for BepInEx's configuration (plain, not BepInEx's code): a file of sections and
// "Key = Value" lines with their descriptions; loaded values with no entry stay as orphans.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>The tags are for a settings editor; none reads them here.</summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The tags are dropped here, while BepInEx keeps them in the Tags property.
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub does not check that the minimum is below the maximum; BepInEx throws an
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigEntryBase.Write(MinValue) + " to " + ConfigEntryBase.Write(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object dflt, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = dflt; Description = description;
        }

        public string GetSerializedValue() => Write(BoxedValue);

        public void SetSerializedValue(string value)
        {
            // A value that does not convert throws here; BepInEx instead logs a warning and leaves
            // the setting as it was.
            BoxedValue = Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
        }

        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T dflt, ConfigDescription description)
            : base(file, definition, typeof(T), dflt, description)
        {
            _value = Clamp(dflt);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(value, _value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T value) =>
            Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file that no entry has been bound to.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (File.Exists(path))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                    {
                        int eq = line.IndexOf('=');
                        OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                    }
                }
            }
        }

        /// <summary>An entry by its section and key, as a settings editor finds it.</summary>
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var def = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            _entries[def] = entry;
            if (OrphanedEntries.TryGetValue(def, out string saved))
            {
                OrphanedEntries.Remove(def);
                try { entry.SetSerializedValue(saved); } catch (FormatException) { }
            }
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = _entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach (var e in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    sb.Append("\n## ").Append(e.Description?.Description).Append('\n')
                      .Append("# Setting type: ").Append(e.SettingType.Name).Append('\n')
                      .Append("# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).Append('\n');
                    if (e.Description?.AcceptableValues != null)
                        sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                }
                foreach (var o in OrphanedEntries.Where(o => o.Key.Section == section))
                    sb.Append('\n').Append(o.Key.Key).Append(" = ").Append(o.Value).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, sb.ToString());
        }
    }
}
