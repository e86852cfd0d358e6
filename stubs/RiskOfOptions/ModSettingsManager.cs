// Stand-in for Risk Of Options' ModSettingsManager: keeps the options mods add to the settings menu, in order.
using System.Collections.Generic;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        /// <summary>Stand-in: every option added so far, in the order added (the example prints them).</summary>
        public static readonly List<BaseOption> Options = new List<BaseOption>();

        public static void AddOption(BaseOption option) => Options.Add(option);
    }
}
