/*
 * Lets players trigger orb skills with configurable keyboard shortcuts instead of the skill slot
 * buttons. A Harmony prefix on PlayerCharacterMasterController.PollButtonInput records the
 * pre-poll button state of each secondary, utility or special slot holding an orb skill whose
 * element has a bound key. The postfix throws away what the game polled and pushes the shortcut's
 * state onto that saved state instead. With the gamepad option on and a gamepad active, it pushes
 * the slot button's own polled state. Tick latches key-down edges into tapped, and Held consumes
 * them on the next poll. Label and Short turn shortcuts into short display text.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace ElementalWeave.Core
{
    /// <summary>Remaps the three spell keys onto the orbs.</summary>
    internal static class OrbKeys
    {
        /// <summary>
        /// Returns null for any other element, including None, and callers treat that as no key.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> EntryFor(Element element)
        {
            switch (element)
            {
                case Element.Ice: return WeaveConfig.Keys.IceOrb;
                case Element.Lightning: return WeaveConfig.Keys.LightningOrb;
                case Element.Fire: return WeaveConfig.Keys.FireOrb;
                default: return null;
            }
        }

        internal static bool HasKey(Element element)
        {
            var entry = EntryFor(element);
            // A shortcut whose MainKey is None counts as unbound.
            return entry != null && entry.Value.MainKey != UnityEngine.KeyCode.None;
        }

        internal static void Tick()
        {
            // Runs through every enum value from Ice up to Fire and latches a key-down for each
            // bound one.
            for (var element = Element.Ice; element <= Element.Fire; element++)
            {
                var entry = EntryFor(element);
                if (entry == null || entry.Value.MainKey == UnityEngine.KeyCode.None)
                {
                    continue;
                }
                if (BepInEx.UnityInput.Current.GetKeyDown(entry.Value.MainKey))
                {
                    tapped[(byte)element] = true;
                }
            }
        }

        /// <summary>
        /// Held reads keys only through this delegate, so replacing it changes where key states
        /// come from.
        /// </summary>
        internal static System.Func<UnityEngine.KeyCode, bool> KeyReader = (key) => BepInEx.UnityInput.Current.GetKey(key);

        internal static System.Func<UnityEngine.KeyCode, bool> KeyDownReader = (key) => BepInEx.UnityInput.Current.GetKeyDown(key);

        /// <summary>A shortcut can complete while the game isn't reading it -- at a menu, say -- and the change arrives a poll late. OR the recent change into the reading.</summary>
        private static readonly bool[] tapped = new bool[4];

        /// <summary>
        /// Only called for elements that passed HasKey, so the entry is not null here.
        /// </summary>
        private static bool Held(Element element)
        {
            var shortcut = EntryFor(element).Value;
            var down = KeyReader(shortcut.MainKey) || tapped[(byte)element];
            // The latch is cleared on every read, so one tap counts for a single poll.
            tapped[(byte)element] = false;
            if (!down)
            {
                return false;
            }
            // Every modifier must be held at poll time. Taps are latched only for the main key.
            foreach (var modifier in shortcut.Modifiers)
            {
                if (!KeyReader(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Which device is driving the player right now.</summary>
        internal static bool UsesGamepad(LocalUser user)
        {
            return user != null && user.eventSystem && user.eventSystem.currentInputSource == MPEventSystem.InputSource.Gamepad;
        }

        private static bool CanSend(NetworkUser networkUser, out LocalUser user)
        {
            // Refuses without a local user, a camera rig, or control allowed by that rig.
            user = networkUser ? networkUser.localUser : null;
            if (user == null || !networkUser.cameraRigController || !networkUser.cameraRigController.isControlAllowed)
            {
                return false;
            }
            // With UI focused, input still passes if a UI passthrough exists and allows more than
            // movement.
            if (user.isUIFocused)
            {
                var passthrough = user.GetUIPassthrough();
                return passthrough && !passthrough.OnlyAllowMovement;
            }
            return true;
        }

        private static bool Remapped(GenericSkill slot, out Element element)
        {
            var orb = slot ? slot.skillDef as ElementalWeave.Skills.OrbSkillDef : null;
            // An empty slot or a non-orb skill gives Element.None and is never remapped.
            element = orb != null ? orb.element : Element.None;
            return element != Element.None && HasKey(element);
        }

        internal static string Label(BepInEx.Configuration.KeyboardShortcut shortcut)
        {
            var label = Short(shortcut.MainKey);
            // Each modifier is prepended, so the last modifier ends up first. Example: Alpha1 with
            // LeftShift gives "LShift+1".
            foreach (var modifier in shortcut.Modifiers)
            {
                label = Short(modifier) + "+" + label;
            }
            return label;
        }

        private static string Short(UnityEngine.KeyCode key)
        {
            // Alpha3 gives "3", Keypad3 gives "Num3", and Mouse0 gives "M1" because mouse labels
            // count from one.
            if (key >= UnityEngine.KeyCode.Alpha0 && key <= UnityEngine.KeyCode.Alpha9)
            {
                return ((int)key - (int)UnityEngine.KeyCode.Alpha0).ToString();
            }
            if (key >= UnityEngine.KeyCode.Keypad0 && key <= UnityEngine.KeyCode.Keypad9)
            {
                return "Num" + ((int)key - (int)UnityEngine.KeyCode.Keypad0);
            }
            if (key >= UnityEngine.KeyCode.Mouse0 && key <= UnityEngine.KeyCode.Mouse6)
            {
                return "M" + ((int)key - (int)UnityEngine.KeyCode.Mouse0 + 1);
            }
            switch (key)
            {
                case UnityEngine.KeyCode.LeftShift: return "LShift";
                case UnityEngine.KeyCode.RightShift: return "RShift";
                case UnityEngine.KeyCode.LeftControl: return "LCtrl";
                case UnityEngine.KeyCode.RightControl: return "RCtrl";
                case UnityEngine.KeyCode.LeftAlt: return "LAlt";
                case UnityEngine.KeyCode.RightAlt: return "RAlt";
                case UnityEngine.KeyCode.BackQuote: return "`";
                case UnityEngine.KeyCode.Minus: return "-";
                case UnityEngine.KeyCode.Equals: return "=";
                case UnityEngine.KeyCode.LeftBracket: return "[";
                case UnityEngine.KeyCode.RightBracket: return "]";
                case UnityEngine.KeyCode.Semicolon: return ";";
                case UnityEngine.KeyCode.Quote: return "'";
                case UnityEngine.KeyCode.Comma: return ",";
                case UnityEngine.KeyCode.Period: return ".";
                case UnityEngine.KeyCode.Slash: return "/";
                case UnityEngine.KeyCode.Backslash: return "\\";
                case UnityEngine.KeyCode.CapsLock: return "Caps";
                default: return key.ToString();
            }
        }

        internal struct Saved
        {
            /// <summary>
            /// Bits 1, 2 and 4 stand for secondary, utility and special. A set bit means that
            /// slot's saved state and orb element are valid.
            /// </summary>
            internal int mask;
            internal InputBankTest.ButtonState secondary;
            internal InputBankTest.ButtonState utility;
            internal InputBankTest.ButtonState special;
            internal Element secondaryOrb;
            internal Element utilityOrb;
            internal Element specialOrb;
        }

        [HarmonyPatch(typeof(PlayerCharacterMasterController), "PollButtonInput")]
        internal static class PollButtonInputPatch
        {
            private static void Prefix(InputBankTest ___bodyInputs, CharacterBody ___body, out Saved __state)
            {
                // On an early return the mask stays 0, so the postfix does nothing.
                __state = default(Saved);
                var skills = ___body ? ___body.skillLocator : null;
                if (!___bodyInputs || !skills)
                {
                    return;
                }
                // Button states are captured before the original method runs.
                if (Remapped(skills.secondary, out __state.secondaryOrb)) { __state.mask |= 1; __state.secondary = ___bodyInputs.skill2; }
                if (Remapped(skills.utility, out __state.utilityOrb)) { __state.mask |= 2; __state.utility = ___bodyInputs.skill3; }
                if (Remapped(skills.special, out __state.specialOrb)) { __state.mask |= 4; __state.special = ___bodyInputs.skill4; }
            }

            private static void Postfix(PlayerCharacterMasterController __instance, InputBankTest ___bodyInputs, Saved __state)
            {
                if (__state.mask == 0 || !___bodyInputs)
                {
                    return;
                }
                LocalUser user;
                var allowed = CanSend(__instance.networkUser, out user);
                // Slot buttons are used only when the option is on and the gamepad is the current
                // input source.
                var gamepad = WeaveConfig.Keys.GamepadUsesSlotButtons.Value && UsesGamepad(user);
                if ((__state.mask & 1) != 0) Replace(ref ___bodyInputs.skill2, __state.secondary, __state.secondaryOrb, allowed, gamepad);
                if ((__state.mask & 2) != 0) Replace(ref ___bodyInputs.skill3, __state.utility, __state.utilityOrb, allowed, gamepad);
                if ((__state.mask & 4) != 0) Replace(ref ___bodyInputs.skill4, __state.special, __state.specialOrb, allowed, gamepad);
            }

            private static void Replace(ref InputBankTest.ButtonState button, InputBankTest.ButtonState before, Element orb, bool allowed, bool gamepad)
            {
                var down = button.down;
                // Held runs even in gamepad mode, so a pending tap is cleared either way.
                var pressed = Held(orb);
                var active = allowed && (gamepad ? down : pressed);
                before.PushState(active);
                // The result is the pre-poll state advanced by exactly one PushState of the orb's
                // input, replacing the original poll's push. A disallowed poll pushes false and
                // releases the button.
                button = before;
            }
        }
    }
}
