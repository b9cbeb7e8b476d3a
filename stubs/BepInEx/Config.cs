/*
 * Stand-in for the BepInEx configuration file: Bind gives a typed entry, the file is read when the
 * ConfigFile is made and written whenever a value is set, as "[Section]" and "Key = value" lines.
 * Values are strings, bools, ints, enums and Vector2 ("x, y").
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                // Saves on every set, even of an equal value, and raises no SettingChanged event;
                // BepInEx skips a value equal to the current one.
                _file.Save();
            }
        }

        internal override string Text
        {
            get
            {
                object value = _value;
                return value is Vector2 vector
                    ? vector.x.ToString(CultureInfo.InvariantCulture) + ", " + vector.y.ToString(CultureInfo.InvariantCulture)
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            set
            {
                object parsed;
                if (typeof(T) == typeof(Vector2))
                {
                    float[] parts = value.Split(',').Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
                    parsed = new Vector2(parts[0], parts[1]);
                }
                else if (typeof(T).IsEnum)
                    parsed = Enum.Parse(typeof(T), value, true);
                else
                    parsed = Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                _value = (T)parsed;
            }
        }
    }

    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _loaded = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
                return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#", StringComparison.Ordinal) && line.Contains('='))
                {
                    int equals = line.IndexOf('=');
                    _loaded[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// A value saved in the file wins over the default; one that does not parse keeps it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A key bound twice gives two entries here, and both are written on save; BepInEx
            // returns the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            if (_loaded.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.Text = text; }
                catch (FormatException) { }
                catch (ArgumentException) { }
                catch (OverflowException) { }
            }
            _entries.Add(entry);
            return entry;
        }

        internal void Save()
        {
            List<string> lines = new List<string>();
            // Values read from the file that no Bind took are lost on save, where BepInEx keeps
            // them and writes them back.
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(entry => entry.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("# " + entry.Description);
                    lines.Add(entry.Key + " = " + entry.Text);
                }
                lines.Add(string.Empty);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }
}
