// Stand-in for BepInEx's ConfigFile: binds entries and keeps them in a .cfg file in BepInEx's text format.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> byDefinition = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file whose keys are not bound (yet); written back on save.</summary>
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        /// <summary>Reads the file if it exists; with saveOnInit the file is written at once.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            path = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(path))
            {
                Read();
            }
            // Here saveOnInit writes the file even after an existing one was read; BepInEx saves
            // on init only when no file exists.
            if (saveOnInit)
            {
                Save();
            }
        }

        /// <summary>
        /// Binding a key again gives the entry already bound. A value stored in the file is taken
        /// when it parses as T; otherwise the entry keeps its default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!ConfigValues.Supports(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T).Name + " is not supported by the config system.");
            }
            // Section and key are trimmed here, while BepInEx rejects names with whitespace at
            // either end by throwing ArgumentException.
            var definition = new ConfigDefinition(section.Trim(), key.Trim());
            if (byDefinition.TryGetValue(definition, out var bound))
            {
                return (ConfigEntry<T>)bound;
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, new ConfigDescription(description));
            if (orphans.TryGetValue(definition, out string stored))
            {
                entry.SetSerializedValue(stored);
                orphans.Remove(definition);
            }
            entries.Add(entry);
            byDefinition.Add(definition, entry);
            Save();
            return entry;
        }

        /// <summary>The bound entries in the order they were bound.</summary>
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Writes every bound entry and every orphaned value, sections sorted by name.</summary>
        internal void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                text.AppendLine("## Plugin GUID: " + owner.GUID);
                text.AppendLine();
            }
            var sections = entries.Select(e => e.Definition.Section).Concat(orphans.Keys.Select(d => d.Section))
                                  .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]");
                text.AppendLine();
                foreach (var entry in entries.Where(e => e.Definition.Section == section))
                {
                    Write(text, entry);
                }
                foreach (var orphan in orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                {
                    text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    text.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        }

        private static void Write(StringBuilder text, ConfigEntryBase entry)
        {
            if (entry.Description.Description.Length > 0)
            {
                foreach (string line in entry.Description.Description.Replace("\r", "").Split('\n'))
                {
                    text.AppendLine("## " + line);
                }
            }
            text.AppendLine("# Setting type: " + entry.SettingType.Name);
            text.AppendLine("# Default value: " + ConfigValues.Serialize(entry.DefaultValue, entry.SettingType));
            if (entry.SettingType.IsEnum)
            {
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
            }
            text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
            text.AppendLine();
        }

        /// <summary>Collects "key = value" lines under their [section]; comments and blank lines are skipped.</summary>
        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                orphans[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }
    }

    /// <summary>The text form of each setting type BepInEx's file format supports here.</summary>
    internal static class ConfigValues
    {
        internal static bool Supports(Type type)
        {
            return type == typeof(bool) || type == typeof(int) || type == typeof(float)
                || type == typeof(string) || type.IsEnum || type == typeof(KeyboardShortcut);
        }

        internal static string Serialize(object value, Type type)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case int i: return i.ToString(CultureInfo.InvariantCulture);
                case KeyboardShortcut k: return k.Serialize();
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            const NumberStyles number = NumberStyles.Float | NumberStyles.AllowThousands;
            if (type == typeof(string))
            {
                value = text;
            }
            else if (type == typeof(bool) && bool.TryParse(text, out bool b))
            {
                value = b;
            }
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                value = i;
            }
            else if (type == typeof(float) && float.TryParse(text, number, CultureInfo.InvariantCulture, out float f))
            {
                value = f;
            }
            else if (type == typeof(KeyboardShortcut) && KeyboardShortcut.TryDeserialize(text, out var shortcut))
            {
                value = shortcut;
            }
            else if (type.IsEnum && TryParseName(type, text, out object named))
            {
                value = named;
            }
            return value != null;
        }

        /// <summary>An enum value by its name (any case); numbers and unknown names are refused.</summary>
        internal static bool TryParseName(Type enumType, string text, out object value)
        {
            // Numeric text is refused here, unlike BepInEx, whose enum converter calls Enum.Parse
            // with case ignored and so also takes numbers.
            string name = Enum.GetNames(enumType).FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
            value = name != null ? Enum.Parse(enumType, name) : null;
            return value != null;
        }
    }
}
