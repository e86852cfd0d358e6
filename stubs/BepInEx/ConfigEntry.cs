// Stand-in for BepInEx's config entries: a typed value bound to a section and key of a ConfigFile.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are kept unchecked here, unlike BepInEx, which throws ArgumentException
        /// for whitespace at either end or characters such as '=' or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        internal ConfigDescription(string description)
        {
            Description = description ?? "";
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
                                          object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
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

        /// <summary>Setting goes through the typed Value, so it saves.</summary>
        public abstract object BoxedValue { get; set; }

        internal string GetSerializedValue() => ConfigValues.Serialize(BoxedValue, SettingType);

        /// <summary>Takes a value read from the file without saving; false (value kept) when it does not parse.</summary>
        internal bool SetSerializedValue(string text)
        {
            if (!ConfigValues.TryParse(text, SettingType, out object parsed))
            {
                return false;
            }
            Load(parsed);
            return true;
        }

        private protected abstract void Load(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        /// <summary>A new value is written to the file at once.</summary>
        public T Value
        {
            get => value;
            // Each change saves at once and raises no SettingChanged event, unlike BepInEx, which
            // raises it and saves only while SaveOnConfigSet is on.
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private protected override void Load(object loaded) => value = (T)loaded;
    }
}
