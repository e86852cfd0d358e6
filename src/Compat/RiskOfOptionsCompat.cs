using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;

namespace ElementalWeave.Compat
{
    /// <summary>Puts the config into the Risk Of Options menu when that mod is installed.</summary>
    internal static class RiskOfOptionsCompat
    {
        internal const string Guid = "com.rune580.riskofoptions";

        /// <summary>
        /// Does nothing without the menu. The menu's types are named only in AddOptions, so they
        /// are never loaded when it is absent.
        /// </summary>
        internal static void Init()
        {
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid))
            {
                AddOptions(WeaveConfig.General.ShowHud.ConfigFile);
            }
        }

        /// <summary>One control per entry, chosen by the entry's type, in bind order.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddOptions(ConfigFile config)
        {
            foreach (var pair in config)
            {
                switch (pair.Value)
                {
                    case ConfigEntry<bool> flag:
                        ModSettingsManager.AddOption(new CheckBoxOption(flag));
                        break;
                    case ConfigEntry<float> number:
                        ModSettingsManager.AddOption(new SliderOption(number));
                        break;
                    case ConfigEntry<int> count:
                        ModSettingsManager.AddOption(new IntSliderOption(count));
                        break;
                    case ConfigEntry<string> text:
                        ModSettingsManager.AddOption(new StringInputFieldOption(text));
                        break;
                    case ConfigEntry<KeyboardShortcut> shortcut:
                        ModSettingsManager.AddOption(new KeyBindOption(shortcut));
                        break;
                    case ConfigEntryBase entry when entry.SettingType.IsEnum:
                        ModSettingsManager.AddOption(new ChoiceOption(entry));
                        break;
                }
            }
        }
    }
}
