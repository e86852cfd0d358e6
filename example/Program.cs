// The start: does the game's and the mod loader's part for the plug-in (stand-ins in stubs/), then runs
// frames at 60 a second while it reads commands from standard input, printing the stand-in log.
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ElementalWeave;
using ElementalWeave.Core;
using RoR2;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Every command that advances time does so in frames of this fixed length, one sixtieth of a
    /// second, so a run with the same input gives the same log.
    /// </summary>
    private const float FrameStep = 1f / 60f;

    private static int Main(string[] args)
    {
        // Subscribed before Game.Boot so that log lines written during boot and plug-in start-up
        // are printed too.
        World.OnLog += Console.WriteLine;
        // Only with this flag is the Risk of Options GUID put in Chainloader.PluginInfos, so a
        // lookup of that GUID finds it only in runs started with --options-menu.
        if (args.Contains("--options-menu"))
            Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();
        Game.Boot();

        // The loader: the plug-in's component on a manager object, so Awake runs now and Update every frame.
        Chainloader.PluginInfos[WeavePlugin.Guid] = new PluginInfo();
        new GameObject("BepInEx_Manager").AddComponent<WeavePlugin>();
        // This works right after AddComponent because Awake has already run there, so any options
        // it registered are listed before the first frame.
        foreach (var option in RiskOfOptions.ModSettingsManager.Options)
            Console.WriteLine("[Options] " + option.Kind + " " + option.Entry.Definition.Section + " / " + option.Entry.Definition.Key);

        Game.OpenLoadout();
        // One frame runs before the first command is read, so the opened loadout screen has had a
        // frame before any input.
        World.Frame(FrameStep);
        string line;
        // The loop ends at the end of standard input, when ReadLine gives null, or at a "quit"
        // line.
        while ((line = Console.ReadLine()) != null)
        {
            // RemoveEmptyEntries keeps repeated spaces from making empty words, and a blank or
            // all-space line gives no words and is skipped without being echoed.
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            Console.WriteLine("> " + line.Trim());
            if (words[0] == "quit") break;
            // Only these three kinds of error are reported with "?" and the loop goes on. For
            // example, "down" with no key gives IndexOutOfRangeException, "down Foo" gives
            // ArgumentException from Enum.Parse, and "wait x" gives FormatException. Any other
            // exception ends the program.
            try { Run(words); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("? " + e.Message);
            }
        }
        return 0;
    }

    private static void Run(string[] words)
    {
        switch (words[0])
        {
            case "click":
                // An unknown button is reported, but the frame below still runs.
                if (!Game.Click(words[1])) Console.WriteLine("? no button " + words[1]);
                World.Frame(FrameStep);
                break;
            case "spawn":
                Game.Spawn();
                World.Frame(FrameStep);
                break;
            case "down":
                Input.Press(Key(words[1]));
                World.Frame(FrameStep);
                break;
            case "up":
                Input.Release(Key(words[1]));
                World.Frame(FrameStep);
                break;
            case "tap":
                // Press and release fall on separate frames, so the key is down for exactly one
                // frame; two more frames follow the release.
                Input.Press(Key(words[1]));
                World.Frame(FrameStep);
                Input.Release(Key(words[1]));
                World.Frame(FrameStep);
                World.Frame(FrameStep);
                break;
            case "device":
                // Any word other than "gamepad" selects mouse and keyboard.
                Game.localUser.eventSystem.currentInputSource = words[1] == "gamepad"
                    ? MPEventSystem.InputSource.Gamepad : MPEventSystem.InputSource.MouseAndKeyboard;
                World.Frame(FrameStep);
                break;
            case "aim":
                // With no player master or no controller the command is silently ignored; no frame
                // runs, so a new aim point takes effect at the next command that runs frames.
                var controller = Game.playerMaster ? Game.playerMaster.GetComponent<PlayerCharacterMasterController>() : null;
                if (controller) controller.aimPoint = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
                break;
            case "wait":
                World.Run(Number(words[1]), FrameStep);
                break;
            case "language":
                // The name is lower-cased before it is set. The loadout panel is rebuilt only
                // while the loadout screen exists, and a frame runs either way.
                Language.currentLanguageName = words[1].ToLowerInvariant();
                if (Game.loadoutScreen) Game.loadoutScreen.GetComponentInChildren<RoR2.UI.LoadoutPanelController>().Rebuild();
                World.Frame(FrameStep);
                break;
            case "screen":
                Console.Write(Game.ScreenDump());
                break;
            case "world":
                Console.Write(Game.WorldDump());
                PrintWeave();
                break;
            default:
                Console.WriteLine("? unknown command " + words[0]);
                break;
        }
    }

    /// <summary>The player's orbs, pending spell, cooldowns, global delay and mana.</summary>
    private static void PrintWeave()
    {
        var weave = Game.player ? Game.player.GetComponent<WeaveController>() : null;
        // With no player, or a player without a WeaveController, nothing is printed.
        if (!weave) return;
        var orbs = Enumerable.Range(0, weave.OrbCount).Select(i => weave.GetOrb(i).ToString());
        // Only spells with a cooldown above zero are listed, each as its name and seconds with one
        // decimal, for example "Fireball 2.5s".
        var cooldowns = Enum.GetValues(typeof(SpellId)).Cast<SpellId>().Where(s => weave.GetCooldown(s) > 0f)
            .Select(s => s + " " + weave.GetCooldown(s).ToString("0.0", CultureInfo.InvariantCulture) + "s");
        Console.WriteLine("weave: orbs [" + string.Join(", ", orbs) + "] pending " + weave.PendingSpell
                          + " cooldowns [" + string.Join(", ", cooldowns) + "] delay "
                          + weave.GlobalDelayRemaining.ToString("0.00", CultureInfo.InvariantCulture)
                          + " mana " + weave.Mana.ToString("0.#", CultureInfo.InvariantCulture) + " casts " + weave.CastCount);
    }

    /// <summary>
    /// Key names match regardless of case, so "space" and "Space" give the same key; an unknown
    /// name throws ArgumentException, which the loop reports.
    /// </summary>
    private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    /// <summary>
    /// Invariant culture makes "2.5" parse the same in every locale; text that is not a number
    /// throws FormatException, which the loop reports.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}
