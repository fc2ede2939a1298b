/*
 * The assembly's one MelonMod. On start it applies the assembly's Harmony patches and gates the
 * builders' Aim; it builds the lot when the game's main scene loads and tears it and the property
 * kit down when that scene unloads; it runs Lot and PropKit each frame, draws Lot's prompt, saves
 * Lot with the game, and answers the mod's own words typed in the game's console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.Persistence;
using Schedule2.Game;

[assembly: MelonInfo(typeof(MansionBuild.MansionCore), "MansionBuild", "1.0.0", "MansionBuild")]
[assembly: MelonGame]

namespace MansionBuild
{
    public class MansionCore : MelonMod
    {
        /// <summary>
        /// The mod's logger, set on start; Lot and the property kit write through it.
        /// </summary>
        public static MelonLogger.Instance Log;
        /// <summary>
        /// The scene the lot stands in.
        /// </summary>
        const string MainScene = "Main";

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            var harmony = new HarmonyLib.Harmony("MansionBuild");
            harmony.PatchAll(typeof(MansionCore).Assembly);
            Lot.PatchHouseBuilder(harmony);
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            if (sceneName != MainScene)
                return;
            Lot.Load();
            Lot.Build();
        }

        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            if (sceneName != MainScene)
                return;
            Lot.Reset();
            PropKit.Reset();
            PropKitStaff.Reset();
        }

        public override void OnUpdate()
        {
            Lot.Update();
            PropKit.Tick();
        }

        public override void OnGUI()
        {
            Lot.Gui();
        }

        // Lot's flag goes into the save as the game writes it.
        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.Save))]
        static class SaveLot
        {
            static void Prefix() => Lot.Save();
        }

        /// <summary>
        /// The console words, each with its usage, its argument count and the call it makes.
        /// </summary>
        static readonly Dictionary<string, (string Usage, int Args, Func<string[], string> Run)> Commands = new Dictionary<string, (string, int, Func<string[], string>)>
        {
            ["mb_state"] = ("mb_state", 0, a => PropKit.DevState()),
            ["mb_place"] = ("mb_place <code> <item id> <x> <y>", 4, a => PropKit.DevPlace(a[0], a[1], int.Parse(a[2]), int.Parse(a[3]))),
            ["mb_go"] = ("mb_go <code>", 1, a => PropKit.DevGo(a[0])),
            ["mb_layerplace"] = ("mb_layerplace <code> <item id>", 2, a => PropKitLayers.DevPlace(a[0], a[1])),
            ["mb_layers"] = ("mb_layers", 0, a => PropKitLayers.Info()),
            ["mb_savetest"] = ("mb_savetest <folder>", 1, a => PropKitSave.DevTest(a[0])),
            ["mb_refence"] = ("mb_refence", 0, a => Lot.DevRefence()),
        };

        // The mod's own words are taken from the console's submit; any other line goes on to the game.
        [HarmonyPatch(typeof(Il2CppScheduleOne.Console), nameof(Il2CppScheduleOne.Console.SubmitCommand))]
        static class ConsoleWords
        {
            static bool Prefix(string args)
            {
                var words = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || !Commands.TryGetValue(words[0], out var c))
                    return true;
                var a = words.Skip(1).ToArray();
                try { Log.Msg(a.Length == c.Args ? c.Run(a) : "Usage: " + c.Usage); }
                catch (FormatException) { Log.Msg("Usage: " + c.Usage); }
                return false;
            }
        }
    }
}
