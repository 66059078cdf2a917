// Stand-in for the BepInEx mod loader's configuration (ConfigFile, ConfigEntry, ConfigDescription,
// acceptable values): a small working replacement written from its callers. Settings live in a
// plain "[Section]" / "Key = value" text file read at start and rewritten after each Bind.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        // Every setting in file order, then in bind order: bound ones and ones only read from the file.
        private readonly List<(string Section, string Key)> _order = new List<(string, string)>();
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();

        internal ConfigFile(string path)
        {
            _path = path;
            if (File.Exists(path))
            {
                Read(File.ReadAllLines(path));
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var id = (section, key);
            if (_entries.TryGetValue(id, out ConfigEntryBase existing))
            {
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"[{section}] {key} is already bound as {existing.SettingType.Name}.");
            }

            Type type = typeof(T);
            if (!type.IsEnum && !typeof(IConvertible).IsAssignableFrom(type))
            {
                throw new NotSupportedException("Settings of type " + type.Name + " are not supported.");
            }

            var entry = new ConfigEntry<T>(defaultValue, configDescription ?? new ConfigDescription(""));
            if (_fileValues.TryGetValue(id, out string raw) && TryParse(raw, out T saved))
            {
                entry.Value = saved;
            }
            _entries[id] = entry;
            if (!_order.Contains(id))
            {
                _order.Add(id);
            }
            Save();
            return entry;
        }

        private void Read(string[] lines)
        {
            string section = "";
            foreach (string line in lines)
            {
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#"))
                {
                    continue;
                }
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    section = text.Substring(1, text.Length - 2).Trim();
                    continue;
                }
                int eq = text.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                var id = (section, text.Substring(0, eq).Trim());
                if (!_fileValues.ContainsKey(id))
                {
                    _order.Add(id);
                }
                _fileValues[id] = text.Substring(eq + 1).Trim();
            }
        }

        private void Save()
        {
            var text = new StringBuilder();
            var sections = new List<string>();
            foreach (var id in _order)
            {
                if (!sections.Contains(id.Section))
                {
                    sections.Add(id.Section);
                }
            }
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var id in _order)
                {
                    if (id.Section != section)
                    {
                        continue;
                    }
                    if (_entries.TryGetValue(id, out ConfigEntryBase entry))
                    {
                        foreach (string line in entry.Description.Description.Split('\n'))
                        {
                            text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                        }
                        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(Format(entry.DefaultBoxed)).Append('\n');
                        if (entry.Description.AcceptableValues != null)
                        {
                            text.Append("# ").Append(entry.Description.AcceptableValues.Describe()).Append('\n');
                        }
                        text.Append(id.Key).Append(" = ").Append(Format(entry.BoxedValue)).Append("\n\n");
                    }
                    else
                    {
                        text.Append(id.Key).Append(" = ").Append(_fileValues[id]).Append("\n\n");
                    }
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }

        internal static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        // Only enums and IConvertible types (bool, numbers, string) are bound, as checked in Bind.
        private static bool TryParse<T>(string raw, out T value)
        {
            value = default;
            try
            {
                Type type = typeof(T);
                if (type.IsEnum)
                {
                    value = (T)Enum.Parse(type, raw, ignoreCase: true);
                }
                else
                {
                    value = (T)Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
                }
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }

    /// <summary>The untyped part of a bound setting, used to write the file.</summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigDescription description) => Description = description;

        internal ConfigDescription Description { get; }
        internal abstract Type SettingType { get; }
        internal abstract object DefaultBoxed { get; }
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T _default;
        private T _value;

        internal ConfigEntry(T defaultValue, ConfigDescription description) : base(description)
        {
            _default = defaultValue;
            Value = defaultValue;
        }

        /// <summary>The saved value, or the default; always inside the acceptable values.</summary>
        public T Value
        {
            get => _value;
            internal set => _value = Description.AcceptableValues != null
                ? (T)Description.AcceptableValues.Clamp(value)
                : value;
        }

        internal override Type SettingType => typeof(T);
        internal override object DefaultBoxed => _default;
        internal override object BoxedValue => _value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);

        /// <summary>A comment line for the config file.</summary>
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue == null || maxValue == null)
            {
                throw new ArgumentNullException(minValue == null ? nameof(minValue) : nameof(maxValue));
            }
            if (minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue must not be greater than maxValue.");
            }
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value)
        {
            if (value is not T v)
            {
                throw new ArgumentException($"A {typeof(T).Name} range cannot hold {value?.GetType().Name ?? "null"}.");
            }
            if (_min.CompareTo(v) > 0)
            {
                return _min;
            }
            if (_max.CompareTo(v) < 0)
            {
                return _max;
            }
            return v;
        }

        internal override string Describe() =>
            "Acceptable value range: From " + ConfigFile.Format(_min) + " to " + ConfigFile.Format(_max);
    }
}
