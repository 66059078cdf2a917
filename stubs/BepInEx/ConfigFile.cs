// Stand-in for the BepInEx mod loader's configuration (ConfigFile, ConfigEntry, ConfigDescription,
// acceptable values): a small working replacement written from its callers. Settings live in a
// plain "[Section]" / "Key = value" text file read at start and rewritten after each Bind.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        // Every setting in file order, then in bind order; the text is what the file holds or will.
        private readonly List<(string Section, string Key)> _order = new List<(string, string)>();
        private readonly Dictionary<(string, string), string> _values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();

        internal ConfigFile(string path)
        {
            _path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string text = line.Trim();
                int eq = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]")) section = text.Substring(1, text.Length - 2).Trim();
                else if (!text.StartsWith("#") && eq > 0) Set((section, text.Substring(0, eq).Trim()), text.Substring(eq + 1).Trim());
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call makes a new entry and replaces any earlier one for the same section and key,
        /// where BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var id = (section, key);
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            if (_values.TryGetValue(id, out string saved))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    // An unreadable value gives way to the default.
                }
            }
            _entries[id] = entry;
            Set(id, Format(entry.Value));
            Save();
            return entry;
        }

        private void Set((string, string) id, string value)
        {
            if (!_values.ContainsKey(id)) _order.Add(id);
            _values[id] = value;
        }

        private void Save()
        {
            var text = new StringBuilder();
            foreach (string section in _order.Select(id => id.Section).Distinct())
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var id in _order.Where(id => id.Section == section))
                {
                    if (_entries.TryGetValue(id, out ConfigEntryBase entry))
                        text.Append("# ").Append(entry.Description.Description).Append('\n');
                    text.Append(id.Key).Append(" = ").Append(_values[id]).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }

        private static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigDescription description) => Description = description;

        public ConfigDescription Description { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(T defaultValue, ConfigDescription description) : base(description) => Value = defaultValue;

        /// <summary>Always inside the acceptable values.</summary>
        public T Value
        {
            get => _value;
            set => _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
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
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        /// <summary>
        /// This stub does not check that the minimum is below the maximum, unlike BepInEx, which
        /// throws.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value) => _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
    }
}
