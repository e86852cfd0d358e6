/*
 * Checks how configured orb keys feed orbs into the caster. Each test binds keys through the
 * static WeaveConfig entries with Keys, spawns a body through Host, taps keys and compares the orb
 * list from CastTests.Orbs. The config, the input source and the key latch are process-wide, so
 * every test restores them in a finally block and later tests start unbound. The loadout test
 * drives the key button on each skill row through binding, moving, cancelling, timing out and
 * clearing. It reads each result from both the screen dump and the saved config file.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ElementalWeave.Core;
using RoR2;
using UnityEngine;
using Xunit;
using static ElementalWeave.Tests.CastTests;

namespace ElementalWeave.Tests
{
    /// <summary>Configured orb keys, the input remap and the key buttons on the loadout screen.</summary>
    public class OrbKeyTests
    {
        /// <summary>
        /// Boots the host in the constructor, which xUnit runs once per test method because it
        /// creates a new instance for each test.
        /// </summary>
        public OrbKeyTests() => Host.Boot();

        /// <summary>
        /// Writes the ice and lightning keys as serialized shortcuts straight into the shared
        /// config entries, so the next input poll sees them. Fire is never rebound here, so R stays
        /// its slot button.
        /// </summary>
        private static void Keys(string ice, string lightning)
        {
            WeaveConfig.Keys.IceOrb.Value = KeyboardShortcut.Deserialize(ice);
            WeaveConfig.Keys.LightningOrb.Value = KeyboardShortcut.Deserialize(lightning);
        }

        [Fact]
        public void ABoundKeyTakesOverItsOrbAndModifiersMustBeHeld()
        {
            // Ice goes to a bare Q and lightning to E with LeftControl as a modifier, so one test
            // covers both the plain and the modified shortcut.
            Keys("Q", "LeftControl + E");
            try
            {
                Host.Spawn(Host.WeaveKit);
                // Mouse1 adds nothing because Q now serves the slot it drives: a bound key takes
                // the slot button's place instead of adding to it.
                Host.Tap(KeyCode.Mouse1);
                Assert.Empty(Orbs());
                Host.Tap(KeyCode.Q);
                Assert.Equal(new[] { Element.Ice }, Orbs());
                Host.Run(0.3f);
                // E alone must not count: without LeftControl held the shortcut does not match and
                // the list stays one orb long.
                Host.Tap(KeyCode.E);
                Assert.Equal(new[] { Element.Ice }, Orbs());
                Input.Press(KeyCode.LeftControl);
                Host.Tap(KeyCode.E);
                Input.Release(KeyCode.LeftControl);
                Assert.Equal(new[] { Element.Ice, Element.Lightning }, Orbs());
                // Fire has no configured key, so its slot button R still adds it.
                Host.Tap(KeyCode.R);
                Assert.Equal(new[] { Element.Ice, Element.Lightning, Element.Fire }, Orbs());

                // A press and release between two frames is latched and counts once.
                Host.Run(0.3f);
                // Press and release both land before any frame runs, so only the latch lets the
                // poll see Q. The list holds three orbs: Ice drops from the front and the new Ice
                // is appended at the back.
                Input.Press(KeyCode.Q);
                Input.Release(KeyCode.Q);
                Host.Run(0.5f);
                Assert.Equal(new[] { Element.Lightning, Element.Fire, Element.Ice }, Orbs());

                // A slot that holds no orb keeps the game's button.
                Host.Spawn(Host.WeaveKit[0], Host.WeaveKit[2]);
                Host.Tap(KeyCode.Mouse1);
                // Stock 0 shows the secondary fired as a game skill and spent its charge instead
                // of adding an orb.
                Assert.Equal(0, Game.player.skillLocator.secondary.stock);
                Assert.Empty(Orbs());
            }
            finally
            {
                // Restores the keys in a finally block because WeaveConfig is static and shared by
                // every test.
                Keys("", "");
            }
        }

        [Fact]
        public void OnAGamepadTheSlotButtonsCastOrbsWhileTheOptionIsOn()
        {
            Keys("Q", "");
            try
            {
                Host.Spawn(Host.WeaveKit);
                // With the local user's input source set to Gamepad and GamepadUsesSlotButtons
                // still true, Mouse1 adds Ice even though Q is bound.
                Game.localUser.eventSystem.currentInputSource = MPEventSystem.InputSource.Gamepad;
                Host.Tap(KeyCode.Mouse1);
                Assert.Equal(new[] { Element.Ice }, Orbs());
                // With the option off, the gamepad goes back to the bound keys: Mouse1 adds
                // nothing and Q adds the second Ice.
                WeaveConfig.Keys.GamepadUsesSlotButtons.Value = false;
                Host.Run(0.3f);
                Host.Tap(KeyCode.Mouse1);
                Assert.Equal(new[] { Element.Ice }, Orbs());
                Host.Tap(KeyCode.Q);
                Assert.Equal(new[] { Element.Ice, Element.Ice }, Orbs());
            }
            finally
            {
                // Puts the input source and the option back for the tests that follow.
                Game.localUser.eventSystem.currentInputSource = MPEventSystem.InputSource.MouseAndKeyboard;
                WeaveConfig.Keys.GamepadUsesSlotButtons.Value = true;
                Keys("", "");
            }
        }

        [Fact]
        public void BlockedInputAddsNoOrbs()
        {
            Keys("Q", "");
            var rig = Game.networkUser.cameraRigController;
            try
            {
                Host.Spawn(Host.WeaveKit);
                // Three states are tried, each with a bound key (Q) and a slot button (LeftShift,
                // the lightning slot): camera control off, then UI focus, then UI focus with an
                // input passthrough. Only the last lets orbs through.
                rig.isControlAllowed = false;
                Host.Tap(KeyCode.Q);
                Host.Tap(KeyCode.LeftShift);
                Assert.Empty(Orbs());
                rig.isControlAllowed = true;
                Game.localUser.isUIFocused = true;
                Host.Tap(KeyCode.Q);
                Host.Tap(KeyCode.LeftShift);
                Assert.Empty(Orbs());
                Game.localUser.uiPassthrough = new GameObject("Passthrough").AddComponent<UIInputPassthrough>();
                Host.Tap(KeyCode.Q);
                Host.Tap(KeyCode.LeftShift);
                Assert.Equal(new[] { Element.Ice, Element.Lightning }, Orbs());
            }
            finally
            {
                rig.isControlAllowed = true;
                Game.localUser.isUIFocused = false;
                Game.localUser.uiPassthrough = null;
                Keys("", "");
            }
        }

        /// <summary>
        /// Splits the screen dump on the row marker; index 0 is the text before the first row, so
        /// row n is element n + 1.
        /// </summary>
        private static string Row(int row) => Game.ScreenDump().Split("    Row")[row + 1];

        [Fact]
        public void LoadoutKeyButtonsBindClearCancelAndMoveKeys()
        {
            Host.Boot();
            Game.localUser.userProfile = new UserProfile();
            Game.OpenLoadout();
            World.Frame(Host.Frame);
            try
            {
                // Row 0 gets no orb key button. Row 1 shows one faded to alpha 0.5, with caption
                // KEY, the slot's own key Mouse1 and the slot key footnote.
                Assert.DoesNotContain("ElementalWeaveOrbKey", Row(0));
                Assert.Matches("ElementalWeaveOrbKey .*\\(alpha 0.5\\)\\s+Caption \"KEY\".*\\s+Key \"Mouse1\".*\\s+Footnote \"slot key\"", Row(1));
                // Choosing Button1 in row 1 removes the fade, and the key button's tooltip then
                // names the Ice Orb.
                Game.Click("Row1/ButtonContainer/Button1");
                World.Frame(Host.Frame);
                Assert.DoesNotContain("alpha", Row(1).Split("ElementalWeaveOrbKey")[1]);
                var tooltip = Game.loadoutScreen.GetComponentsInChildren<RoR2.UI.TooltipProvider>().Single(t => t.name == "ElementalWeaveOrbKey" && t.transform.parent.parent.name == "Row1");
                Assert.Equal("Orb key: Ice Orb", tooltip.overrideTitleText);

                // Clicking the key button starts a capture shown as PRESS. The next tapped key
                // appears on the row and is saved to the config file under IceOrbKey.
                Game.Click("Row1/ButtonContainer/ElementalWeaveOrbKey");
                Host.Run(0.2f);
                Assert.Contains("Caption \"PRESS\"", Row(1));
                Host.Tap(KeyCode.Q);
                Assert.Matches("Key \"Q\"", Row(1));
                Assert.Contains("IceOrbKey = Q", File.ReadAllText(Host.ConfigPath));

                // Binding Q to lightning while ice holds it moves the key: lightning gets Q and
                // ice is cleared, so no two orbs share a key.
                Game.Click("Row2/ButtonContainer/ElementalWeaveOrbKey");
                Host.Run(0.2f);
                Host.Tap(KeyCode.Q);
                Assert.Equal(KeyCode.Q, WeaveConfig.Keys.LightningOrb.Value.MainKey);
                Assert.Equal(KeyboardShortcut.Empty, WeaveConfig.Keys.IceOrb.Value);

                Game.Click("Row2/ButtonContainer/ElementalWeaveOrbKey");
                Host.Run(0.2f);
                // Escape cancels the capture: the binding stays Q and the caption returns to KEY.
                Host.Tap(KeyCode.Escape);
                Assert.Equal(KeyCode.Q, WeaveConfig.Keys.LightningOrb.Value.MainKey);
                Assert.Contains("Caption \"KEY\"", Row(2));

                Game.Click("Row2/ButtonContainer/ElementalWeaveOrbKey");
                Host.Run(0.2f);
                // A Mouse0 click at the screen origin also cancels the capture and leaves Q bound.
                Input.mousePosition = Vector3.zero;
                Host.Tap(KeyCode.Mouse0);
                Assert.Contains("Caption \"KEY\"", Row(2));
                Assert.Equal(KeyCode.Q, WeaveConfig.Keys.LightningOrb.Value.MainKey);

                Game.Click("Row2/ButtonContainer/ElementalWeaveOrbKey");
                // Waiting 8.1 s lets the capture lapse, so the W tapped afterwards is not taken.
                Host.Run(8.1f);
                Host.Tap(KeyCode.W);
                Assert.Equal(KeyCode.Q, WeaveConfig.Keys.LightningOrb.Value.MainKey);

                Game.Click("Row2/ButtonContainer/ElementalWeaveOrbKey");
                Host.Run(0.2f);
                // Backspace clears the binding, and the row falls back to showing the slot's own
                // key, LeftShift.
                Host.Tap(KeyCode.Backspace);
                Assert.Equal(KeyboardShortcut.Empty, WeaveConfig.Keys.LightningOrb.Value);
                Assert.Contains("Key \"LeftShift\"", Row(2));
            }
            finally
            {
                Keys("", "");
                // The key presses made at the menu stay latched for the next poll; no body will read them here.
                var tapped = (bool[])typeof(OrbKeys).GetField("tapped", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
                System.Array.Clear(tapped);
            }
        }

        [Theory]
        [InlineData("Alpha7", "7")]
        [InlineData("Keypad3", "Num3")]
        [InlineData("Backslash", "\\")]
        [InlineData("F5", "F5")]
        [InlineData("E + LeftControl + RightAlt", "RAlt+LCtrl+E")]
        public void KeyLabelsAreShort(string shortcut, string label)
        {
            // Labels shorten key names: Alpha7 becomes 7, Keypad3 becomes Num3 and Backslash
            // becomes its symbol. Parts are joined by plus signs without spaces. The main key E,
            // written first in the shortcut, comes last in the label, after RAlt and then LCtrl.
            Assert.Equal(label, OrbKeys.Label(KeyboardShortcut.Deserialize(shortcut)));
        }
    }
}
