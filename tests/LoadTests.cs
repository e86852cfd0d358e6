/*
 * Checks what loading leaves behind: the config file written at boot, how old config files are
 * migrated, the English and Russian text tables, and one options-menu entry per config entry.
 * Migrated writes a config body to a uniquely named file and binds WeaveConfig to it, which runs
 * the migration. It collects the log while doing so and then binds WeaveConfig back to the
 * original file, so other tests keep reading the boot config.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ElementalWeave.Compat;
using ElementalWeave.Content;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using Xunit;

namespace ElementalWeave.Tests
{
    public class LoadTests
    {
        public LoadTests() => Host.Boot();

        [Fact]
        public void LoadingWritesEveryEntryAndASecondStartReadsItBackUnchanged()
        {
            // World.Lines holds every log line written since boot, including the plugin's load
            // message.
            Assert.Contains("[Info   :ElementalWeave] Elemental Weave loaded: Artificer can now weave ice, lightning and fire.", World.Lines);
            string text = File.ReadAllText(Host.ConfigPath);
            var file = WeaveConfig.General.ShowHud.ConfigFile;
            // For each bound entry, its key must appear somewhere after its own section header in
            // the file text.
            foreach (var pair in file)
                Assert.Contains(pair.Key.Key + " = ", text.Substring(text.IndexOf("[" + pair.Key.Section + "]")));
            Assert.Contains("[04 Secondary - Ice Orb]", text);
            Assert.Contains("ConfigVersion = 2", text);
            // Both orb slots must get a 0.25 s recharge from the loaded skill definitions.
            Assert.Equal(0.25f, WeaveSkills.IceOrb.baseRechargeInterval);
            Assert.Equal(0.25f, WeaveSkills.FireOrb.baseRechargeInterval);

            // A second ConfigFile on the same path stands for a second game start. The file must
            // come out byte-for-byte the same, and no migration message may be logged.
            var log = Host.LogOf(() => WeaveConfig.Bind(new ConfigFile(Host.ConfigPath, true,
                new BepInEx.BepInPlugin(WeavePlugin.Guid, WeavePlugin.Name, WeavePlugin.Version))));
            Assert.Equal(text, File.ReadAllText(Host.ConfigPath));
            Assert.DoesNotContain(log, l => l.Contains("values moved"));
            // This binds WeaveConfig back to the boot file so that later tests do not read the
            // second file's entries.
            WeaveConfig.Bind(file);
        }

        private static string Migrated(string body, out System.Collections.Generic.List<string> log)
        {
            // A new GUID for each call keeps every migration on its own file.
            string path = Path.Combine(Host.Dir, "old-" + System.Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllText(path, body);
            var original = WeaveConfig.General.ShowHud.ConfigFile;
            // The second argument saves the file when it is created, and binding then rewrites it
            // with migrated values and descriptions.
            log = Host.LogOf(() => WeaveConfig.Bind(new ConfigFile(path, true)));
            WeaveConfig.Bind(original);
            return File.ReadAllText(path);
        }

        [Fact]
        public void MigrationMovesOldDefaultsOnceAndKeepsHandEdits()
        {
            // A file without ConfigVersion counts as 1.0. Icicle's 3, Ice Wall's 7 spikes and its
            // 2.4000001 spacing equal the old defaults and move to 5, 11 and 1.45, which makes
            // three moves. Vanish's 4 differs from its old default, so it is kept as a hand edit.
            string text = Migrated("[Spell 01 - Icicle (Ice+Ice+Ice)]\nCooldown = 3\n[Spell 02 - Vanish (Ice+Ice+Lightning)]\nCooldown = 4\n"
                                   + "[Spell 03 - Ice Wall (Ice+Ice+Fire)]\nSpikeCount = 7\nSpacing = 2.4000001\n", out var log);
            Assert.Contains("[Info   :ElementalWeave] Config: 3 values moved from the 1.0 defaults to the new ones.", log);
            // The rewritten file puts a blank line and a "## " description under each section
            // header.
            Assert.Contains("[Spell 01 - Icicle (Ice+Ice+Ice)]\n\n## ", text.Replace("\r", ""));
            Assert.Matches(@"Icicle[^\[]*\nCooldown = 5\r?\n", text);
            Assert.Matches(@"Vanish[^\[]*\nCooldown = 4\r?\n", text);
            Assert.Matches(@"Ice Wall[^\[]*\nSpikeCount = 11\r?\n", text);
            Assert.Matches(@"Ice Wall[^\[]*\nSpacing = 1.45\r?\n", text);
            Assert.Contains("ConfigVersion = 2", text);

            // Migrating the result again must change nothing and log no move, so the migration
            // runs only once.
            string again = Migrated(text, out var second);
            Assert.DoesNotContain(second, l => l.Contains("values moved"));
            Assert.Equal(text, again);
        }

        [Fact]
        public void MigrationStampsTheVersionAndLeavesVersionTwoFilesAlone()
        {
            // A file marked version 1 whose value is not an old default moves nothing, but it is
            // still stamped as version 2.
            string stamped = Migrated("[00 General]\nConfigVersion = 1\n[Spell 01 - Icicle (Ice+Ice+Ice)]\nCooldown = 4\n", out var log);
            Assert.DoesNotContain(log, l => l.Contains("values moved"));
            Assert.Contains("ConfigVersion = 2", stamped);

            // A version 2 file keeps Cooldown = 3 even though that equals an old default.
            string kept = Migrated("[00 General]\nConfigVersion = 2\n[Spell 01 - Icicle (Ice+Ice+Ice)]\nCooldown = 3\n", out log);
            Assert.Matches(@"Icicle[^\[]*\nCooldown = 3\r?\n", kept);
            Assert.DoesNotContain(log, l => l.Contains("values moved"));
        }

        [Fact]
        public void TextsAreInEnglishAndRussianWithTheConfiguredNumbers()
        {
            // Every ELEMENTALWEAVE_ key must exist in both languages. The count check guards
            // against two empty tables matching.
            var en = Language.Table("en").Keys.Where(k => k.StartsWith("ELEMENTALWEAVE_")).ToList();
            var ru = Language.Table("ru").Keys.Where(k => k.StartsWith("ELEMENTALWEAVE_")).ToList();
            Assert.True(en.Count > 30);
            Assert.Equal(en.OrderBy(k => k), ru.OrderBy(k => k));
            // Descriptions are filled in from the configured numbers, for example the 500% and the
            // 22.
            Assert.Contains("500%", Language.Table("en")["ELEMENTALWEAVE_SPELL_ICICLE_DESCRIPTION"]);
            Assert.Contains("500%", Language.Table("ru")["ELEMENTALWEAVE_SPELL_ICICLE_DESCRIPTION"]);
            Assert.Contains("22", Language.Table("en")["ELEMENTALWEAVE_PASSIVE_TELEPORT_DESCRIPTION"]);
        }

        [Fact]
        public void OptionsMenuGetsEveryEntryOnlyWhenInstalled()
        {
            var file = WeaveConfig.General.ShowHud.ConfigFile;
            // Each config entry gets one option, of a kind that fits its type: key binds for keys,
            // a choice for an enum, and an int slider for counts.
            Assert.Equal(file.Count(), ModSettingsManager.Options.Count);
            Assert.Contains(ModSettingsManager.Options, o => o.Kind == "KeyBind" && o.Entry.Definition.Key == "IceOrbKey");
            Assert.Contains(ModSettingsManager.Options, o => o.Kind == "Choice" && o.Entry.Definition.Key == "ElementMode");
            Assert.Contains(ModSettingsManager.Options, o => o.Kind == "IntSlider" && o.Entry.Definition.Key == "SpikeCount");

            // Once the options plugin is missing from the Chainloader's plugin list, Init must add
            // no options.
            BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("com.rune580.riskofoptions");
            int before = ModSettingsManager.Options.Count;
            RiskOfOptionsCompat.Init();
            Assert.Equal(before, ModSettingsManager.Options.Count);
        }
    }
}
