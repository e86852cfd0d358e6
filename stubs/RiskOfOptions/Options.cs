// Stand-in for Risk Of Options' option types: each menu control edits one config entry.
using BepInEx.Configuration;

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        private protected BaseOption(ConfigEntryBase configEntry)
        {
            Entry = configEntry;
        }

        /// <summary>Stand-in: the entry the control edits (Entry.Definition gives section and key).</summary>
        public ConfigEntryBase Entry { get; }

        /// <summary>Stand-in: the kind of control, the type name without "Option" (CheckBox, Slider, ...).</summary>
        public string Kind => GetType().Name.Substring(0, GetType().Name.Length - "Option".Length);
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry) { }
    }

    public class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> configEntry) : base(configEntry) { }
    }

    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> configEntry) : base(configEntry) { }
    }

    public class StringInputFieldOption : BaseOption
    {
        public StringInputFieldOption(ConfigEntry<string> configEntry) : base(configEntry) { }
    }

    public class ChoiceOption : BaseOption
    {
        /// <summary>The choices are the enum's names.</summary>
        public ChoiceOption(ConfigEntryBase configEntry) : base(configEntry) { }
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) : base(configEntry) { }
    }
}
