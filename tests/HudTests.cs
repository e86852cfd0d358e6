/*
 * Tests the weave HUD: the orb key labels on the skill bar, the small teleport icon and its
 * cooldown, and the weave panel with its spell list, orb colours, cooldown timers and mana bar.
 * Each test boots a fresh host, spawns the player with a kit, runs frames with Host.Run, and then
 * reads transforms and TextMeshPro texts under the HUD's MainContainer. Config entries, the input
 * source and the language are static state that every test shares. Tests that change them put the
 * old values back in finally blocks, so later tests start from unbound keys, mouse input, English
 * and mana off.
 */
using System.Linq;
using BepInEx.Configuration;
using ElementalWeave.Core;
using ElementalWeave.UI;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static ElementalWeave.Tests.CastTests;
using static ElementalWeave.Tests.TeleportTests;

namespace ElementalWeave.Tests
{
    /// <summary>The skill bar's orb keys and teleport icon, and the weave panel.</summary>
    public class HudTests
    {
        /// <summary>
        /// Every test constructs a new instance, so each one boots the host again and gets its own
        /// game and HUD before any lookup through Game.hud.
        /// </summary>
        public HudTests() => Host.Boot();

        /// <summary>
        /// Paths are relative to MainContainer. Transform.Find returns null for a missing child,
        /// which is why the hidden-element checks accept a null transform as well as an inactive
        /// one.
        /// </summary>
        private static Transform Hud(string path) => Game.hud.transform.Find("MainContainer/" + path);
        private static string Text(string path) => Hud(path).GetComponent<TMP_Text>().text;
        /// <summary>
        /// Skill numbers start at 1, so Skill1 is the primary and Skill2 to Skill4 are the three
        /// orb slots.
        /// </summary>
        private static string KeyLabel(int skill) => Text("SkillBar/Skill" + skill + "/KeyText");

        [Fact]
        public void SkillIconsShowTheBoundOrbKeysAndTheStockLabelOtherwise()
        {
            // The keys are bound before the body spawns. The label shows the modifier first in
            // short form, so "E + LeftControl" reads "LCtrl+E", and Mouse3 is shown as "M4".
            WeaveConfig.Keys.IceOrb.Value = KeyboardShortcut.Deserialize("Q");
            WeaveConfig.Keys.LightningOrb.Value = KeyboardShortcut.Deserialize("E + LeftControl");
            WeaveConfig.Keys.FireOrb.Value = KeyboardShortcut.Deserialize("Mouse3");
            try
            {
                Host.Spawn(Host.WeaveKit);
                Host.Run(0.1f);
                // The primary has no orb binding, so it keeps the stock label.
                Assert.Equal("Mouse0", KeyLabel(1));
                Assert.Equal("Q", KeyLabel(2));
                Assert.Equal("LCtrl+E", KeyLabel(3));
                Assert.Equal("M4", KeyLabel(4));
                // Clearing the binding while the game runs brings the stock label back one tick
                // later, which shows the labels are refreshed each frame rather than set once at
                // spawn.
                WeaveConfig.Keys.IceOrb.Value = KeyboardShortcut.Empty;
                Host.Run(0.1f);
                Assert.Equal("Mouse1", KeyLabel(2));
                // With gamepad input the bound keyboard shortcut no longer applies, and slot 3
                // shows the pad's button name.
                Game.localUser.eventSystem.currentInputSource = MPEventSystem.InputSource.Gamepad;
                Host.Run(0.1f);
                Assert.Equal("RB", KeyLabel(3));
            }
            finally
            {
                // This runs even when an assert fails, so no later test inherits gamepad input or
                // a bound orb key.
                Game.localUser.eventSystem.currentInputSource = MPEventSystem.InputSource.MouseAndKeyboard;
                WeaveConfig.Keys.IceOrb.Value = WeaveConfig.Keys.LightningOrb.Value = WeaveConfig.Keys.FireOrb.Value = KeyboardShortcut.Empty;
            }
        }

        [Fact]
        public void TheTeleportIconSitsUpLeftOfThePrimaryTrackingTheCooldown()
        {
            // TeleportButton comes from TeleportTests and gives a kit that includes the teleport
            // skill.
            Host.Spawn(TeleportButton);
            Host.Run(0.1f);
            var icon = Hud("SkillBar/ElementalWeaveTeleportIcon");
            Assert.True(icon.gameObject.activeInHierarchy);
            Assert.Equal("Space", icon.Find("KeyText").GetComponent<TMP_Text>().text);
            var primary = Hud("SkillBar/Skill1");
            // In world space a smaller x is further left and a larger y is higher, so this checks
            // that the icon sits up and to the left of the primary.
            Assert.True(icon.position.x < primary.position.x && icon.position.y > primary.position.y);
            Assert.True(icon.localScale.x < 1f);
            Teleport(new Vector3(0f, 4f, 30f));
            Host.Run(0.5f);
            // Half a second after the teleport, the icon's cooldown text reads whole seconds.
            Assert.Equal("10", icon.Find("CooldownText").GetComponent<TMP_Text>().text);

            // Turning ShowHudIcon off hides the icon that already exists within a tick, without a
            // respawn.
            WeaveConfig.Teleport.ShowHudIcon.Value = false;
            Host.Run(0.1f);
            Assert.False(icon.gameObject.activeInHierarchy);
            WeaveConfig.Teleport.ShowHudIcon.Value = true;
            // A body spawned without the teleport skill must show no icon, either because there is
            // no object or because it is inactive.
            Host.Spawn();
            Host.Run(0.1f);
            var hidden = Hud("SkillBar/ElementalWeaveTeleportIcon");
            Assert.True(!hidden || !hidden.gameObject.activeInHierarchy);
        }

        [Fact]
        public void ThePanelShowsSpellsOrbsThePendingSpellAndCooldowns()
        {
            Host.Spawn(Host.WeaveKit);
            Aim(new Vector3(0f, 0f, 30f));
            Host.Run(0.1f);
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order. corners[1] is the primary's top-left corner, and the panel is expected to sit
            // exactly 10 units above it.
            var corners = new Vector3[4];
            ((RectTransform)Hud("SkillBar/Skill1")).GetWorldCorners(corners);
            var above = corners[1] + new Vector3(0f, 10f, 0f);
            Assert.Equal(above, Hud("ElementalWeaveHud").position);
            var spells = Hud("ElementalWeaveHud/Spells");
            // Before any orbs are gathered, the spell list holds exactly ten children, Spell1 to
            // Spell10, in that order.
            Assert.Equal(Enumerable.Range(1, 10).Select(i => "Spell" + i), spells.Cast<Transform>().Select(t => t.name));
            Assert.Equal("texMageBodyIceBombIcon", spells.Find("Spell1/Icon").GetComponent<Image>().sprite.name);
            // With no orbs, the name line shows a greyed prompt instead of a spell.
            Assert.Equal("<color=#9AA3B5>Gather 3 orbs</color>", Text("ElementalWeaveHud/SpellName"));

            // Fire, Ice, Fire composes Fire Imps. Gathering it must not move the panel away from
            // its anchor above the primary.
            Gather(Element.Fire, Element.Ice, Element.Fire);
            Host.Run(0.5f);
            Assert.Equal(above, Hud("ElementalWeaveHud").position);
            Assert.Equal("<color=#FFE9A0>Fire Imps</color>", Text("ElementalWeaveHud/SpellName"));
            var imps = spells.Find("Spell7");
            // The selected spell moves to the last child so it draws over its neighbours. It is
            // also scaled to about 1.45 and its frame becomes nearly opaque.
            Assert.Equal("Spell7", spells.GetChild(9).name);
            Assert.InRange(imps.localScale.x, 1.4f, 1.5f);
            Assert.True(imps.Find("Frame").GetComponent<Image>().color.a > 0.9f);
            // The orb balls follow gather order: Orb0 holds the first orb (Fire) and Orb1 the
            // second (Ice).
            Assert.Equal(Elements.FireColor, Hud("ElementalWeaveHud/Orb0/Ball").GetComponent<Image>().color);
            Assert.Equal(Elements.IceColor, Hud("ElementalWeaveHud/Orb1/Ball").GetComponent<Image>().color);

            // 0.05 s after the cast, the slot flashes, its timer reads "24", and the sweep is
            // still almost full.
            Host.Tap(KeyCode.Mouse0);
            Host.Run(0.05f);
            Assert.True(imps.Find("Icon/Flash").GetComponent<Image>().color.a > 0.3f);
            Assert.Equal("24", imps.Find("Icon/Timer").GetComponent<TMP_Text>().text);
            Assert.InRange(imps.Find("Icon/Sweep").GetComponent<Image>().fillAmount, 0.99f, 1f);
            // About 3.x s of cooldown are left after 20 more seconds. Gathering the same recipe
            // again appends the whole seconds left to the name in a coloured suffix, after two
            // spaces, and the primary gets its own sweep and timer.
            Host.Run(20f);
            Gather(Element.Fire, Element.Ice, Element.Fire);
            Assert.Matches("^Fire Imps  <color=#FF7A6B>3</color>$", Text("ElementalWeaveHud/SpellName"));
            var sweep = Hud("SkillBar/Skill1/IconImage/ElementalWeaveCastSweep");
            Assert.True(sweep.gameObject.activeInHierarchy);
            Assert.Equal("3", Hud("SkillBar/Skill1/IconImage/ElementalWeaveCastTimer").GetComponent<TMP_Text>().text);
            // The host runs until about 0.55 s remain. Below one second the timer shows one
            // decimal, and the frame step decides whether it reads 0.5 or 0.6. After one more
            // second the cooldown is over and the sweep on the primary hides.
            Host.Run(Weave.GetCooldown(SpellId.FireImps) - 0.55f);
            Assert.Matches("^0\\.[56]$", imps.Find("Icon/Timer").GetComponent<TMP_Text>().text);
            Host.Run(1f);
            Assert.False(sweep.gameObject.activeInHierarchy);
        }

        [Fact]
        public void TheCastSweepCoversThePrimaryWhenOnlyTheGlobalDelayHoldsTheSpell()
        {
            Host.Spawn(Host.WeaveKit);
            Host.Run(0.1f);
            var weave = Weave;
            // Icicle is cast, and three Fire orbs then compose a different spell that has no
            // cooldown of its own. Only the delay shared by all casts holds it, yet the primary's
            // sweep is still full, with "0.4" left after 0.1 s.
            weave.CommitCast(SpellId.Icicle);
            weave.AddOrbAuthority(Element.Fire);
            weave.AddOrbAuthority(Element.Fire);
            weave.AddOrbAuthority(Element.Fire);
            Host.Run(0.1f);
            Assert.Equal(1f, Hud("SkillBar/Skill1/IconImage/ElementalWeaveCastSweep").GetComponent<Image>().fillAmount);
            Assert.Equal("0.4", Hud("SkillBar/Skill1/IconImage/ElementalWeaveCastTimer").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void ManaShowsItsBarAndTextsFollowTheLanguage()
        {
            WeaveConfig.Mana.Enabled.Value = true;
            try
            {
                Host.Spawn(Host.WeaveKit);
                // One Wave cast leaves 57 or 58 mana out of 100 after 0.6 s, depending on
                // regeneration by frame. The fill amount has to match that same ratio.
                Weave.CommitCast(SpellId.Wave);
                Host.Run(0.6f);
                Assert.Matches("^Mana 5[78] / 100$", Text("ElementalWeaveHud/Mana/Text"));
                Assert.InRange(Hud("ElementalWeaveHud/Mana/Fill").GetComponent<Image>().fillAmount, 0.575f, 0.59f);
                // A second Wave drains too much for Meteor (Fire, Lightning, Fire), so its name
                // gets the not-enough-mana suffix instead of a cooldown.
                Weave.CommitCast(SpellId.Wave);
                Gather(Element.Fire, Element.Lightning, Element.Fire);
                Assert.Equal("Meteor  <color=#7FA8FF>not enough mana</color>", Text("ElementalWeaveHud/SpellName"));
                // After a language switch the mana label is rebuilt from the new language table
                // within one tick.
                Language.currentLanguageName = "ru";
                Host.Run(0.05f);
                Assert.StartsWith(Language.Table("ru")["ELEMENTALWEAVE_HUD_MANA"], Text("ElementalWeaveHud/Mana/Text"));
            }
            finally
            {
                Language.currentLanguageName = "en";
                WeaveConfig.Mana.Enabled.Value = false;
            }
        }

        [Fact]
        public void ThePanelHidesForABodyWithoutOrbs()
        {
            // A body with no orbs hides the panel, but the WeaveHudPanel component stays on the
            // HUD. Hiding is done by the component, not by removing it.
            Host.Spawn();
            Host.Run(0.1f);
            var panel = Hud("ElementalWeaveHud");
            Assert.True(!panel || !panel.gameObject.activeInHierarchy);
            Assert.True(Game.hud.GetComponent<WeaveHudPanel>());
        }
    }
}
