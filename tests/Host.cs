using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElementalWeave.Tests
{
    /// <summary>Boots the plug-in once per run as the loader does, in a temporary game folder.</summary>
    internal static class Host
    {
        internal const float Frame = 1f / 60f;
        internal static string Dir { get; private set; }
        internal static string ConfigPath => Path.Combine(Dir, "BepInEx", "config", WeavePlugin.Guid + ".cfg");
        private static bool booted;

        internal static void Boot()
        {
            if (booted) return;
            booted = true;
            Dir = Path.Combine(Path.GetTempPath(), "ew-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Directory.SetCurrentDirectory(Dir);
            Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();
            Game.Boot();
            Chainloader.PluginInfos[WeavePlugin.Guid] = new PluginInfo();
            new GameObject("BepInEx_Manager").AddComponent<WeavePlugin>();
            World.Frame(Frame);
        }

        /// <summary>Log lines written while the action runs.</summary>
        internal static List<string> LogOf(Action action)
        {
            int from = World.Lines.Count;
            action();
            return World.Lines.Skip(from).ToList();
        }

        internal static void Run(float seconds) => World.Run(seconds, Frame);

        /// <summary>Down for one frame, then up; the frame after lets a fixed step act on the press.</summary>
        internal static void Tap(KeyCode key)
        {
            Input.Press(key);
            World.Frame(Frame);
            Input.Release(key);
            World.Frame(Frame);
            World.Frame(Frame);
        }

        /// <summary>Opens the loadout screen, clicks the named variant buttons (row/button), and spawns the Mage.</summary>
        internal static CharacterBody Spawn(params string[] buttons)
        {
            Boot();
            foreach (var key in Input.Held.ToList()) Input.Release(key);
            Game.localUser.userProfile = new UserProfile();
            Game.OpenLoadout();
            foreach (var button in buttons) Assert.True(Game.Click(button), "no button " + button);
            var body = Game.Spawn();
            // No crits, so damage figures are exact.
            body.baseCrit = 0f;
            body.RecalculateStats();
            World.Frame(Frame);
            return body;
        }

        /// <summary>The four orb and bolt variants: Elemental Bolt and the three orbs.</summary>
        internal static readonly string[] WeaveKit = { "Row0/ButtonContainer/Button1", "Row1/ButtonContainer/Button1", "Row2/ButtonContainer/Button1", "Row3/ButtonContainer/Button1" };
    }
}
