/*
 * Plugin entry point: declares the required R2API modules and the optional Risk of Options
 * dependency. On Awake it binds config, then sets up assets, buffs, spells, skills, the passive,
 * language tokens and network messages before applying every Harmony patch in the assembly. Each
 * frame it ticks the orb key handling and then the HUD attacher.
 */
using BepInEx;
using BepInEx.Logging;
using ElementalWeave.Compat;
using ElementalWeave.Content;
using ElementalWeave.Core;
using ElementalWeave.UI;
using HarmonyLib;

namespace ElementalWeave
{
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(Guid, Name, Version)]
    public class WeavePlugin : BaseUnityPlugin
    {
        public const string Guid = "com.ixdevio.elementalweave";
        public const string Name = "ElementalWeave";
        public const string Version = "1.1.2";

        internal static ManualLogSource Log;

        private void Awake()
        {
            // Log is set before any init step, so those steps and later patches can write to it.
            Log = Logger;

            WeaveConfig.Bind(Config);
            WeaveAssets.Init();
            WeaveBuffs.Init();
            SpellBook.Init();
            WeaveSkills.Init();
            WeavePassive.Init();
            WeaveTokens.Init();
            OrbSync.Register();

            // Applied after the content init calls; PatchAll picks up every HarmonyPatch class in
            // the assembly, such as the loadout panel postfix.
            new Harmony(Guid).PatchAll(typeof(WeavePlugin).Assembly);
            RiskOfOptionsCompat.Init();

            Log.LogInfo("Elemental Weave loaded: Artificer can now weave ice, lightning and fire.");
        }

        private void Update()
        {
            OrbKeys.Tick();
            WeaveHud.Tick();
        }
    }
}
