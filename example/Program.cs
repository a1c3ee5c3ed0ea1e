/*
 * Does the game's part for the mod: loads it from the repo root through the stand-in's mod
 * loading, then either runs a small colony for 600 ticks and prints what the mod made of each
 * pawn, or draws the settings window once with the typed slider values and clicked labels given.
 * Run from the repo root; settings go to Config/ there unless --config DIR is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RimWorld;
using UnityEngine;
using Verse;

namespace VelneVan.Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 0 after a run and 2 on any usage or input error. The --config pair may stand
        /// anywhere among the arguments, and it is removed before the first remaining argument
        /// picks the mode, so "--config DIR colony 0.5" and "colony 0.5 --config DIR" act alike.
        /// </summary>
        public static int Main(string[] args)
        {
            // float.TryParse and string interpolation both follow the current culture, so setting
            // it here makes moods and slider values read and print with a dot on any machine.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var rest = new List<string>(args);
            // Only the first --config is taken. A trailing --config with nothing after it stays in
            // the list and then fails as an unknown mode.
            int config = rest.IndexOf("--config");
            if (config >= 0 && config + 1 < rest.Count)
            {
                // Set before the mod loads, since ModSettings builds its file path from this field
                // each time it reads or writes.
                GenFilePaths.ConfigFolderPath = rest[config + 1];
                rest.RemoveRange(config, 2);
            }
            if (rest.Count > 0 && rest[0] == "colony")
                return Colony(rest.GetRange(1, rest.Count - 1));
            if (rest.Count > 0 && rest[0] == "settings")
                return Settings(rest.GetRange(1, rest.Count - 1));
            Console.WriteLine("usage: colony MOOD... | settings [--slider N=VALUE]... [--click LABEL]...  [--config DIR]");
            return 2;
        }

        /// <summary>
        /// Every mood is checked before anything loads, so one bad value exits with 2 and leaves
        /// the mod and the config folder untouched.
        /// </summary>
        private static int Colony(List<string> moods)
        {
            var levels = new List<float>();
            foreach (var text in moods)
            {
                float level;
                if (!float.TryParse(text, out level) || level < 0f || level > 1f)
                {
                    Console.WriteLine($"mood '{text}' is not a number between 0 and 1");
                    return 2;
                }
                levels.Add(level);
            }
            if (levels.Count == 0)
            {
                Console.WriteLine("give at least one mood between 0 and 1");
                return 2;
            }

            // Loaded before the Game and Map are built, because their constructors create one
            // instance of each GameComponent and MapComponent subclass found in the assemblies
            // loaded so far.
            LoadedModManager.LoadMod(".");
            var game = new Game();
            var map = new Map();
            game.Maps.Add(map);
            var pawns = new List<(string, Pawn)>();
            for (int i = 0; i < levels.Count; i++)
            {
                // Registering marks the pawn spawned and puts it in AllPawnsSpawned, which
                // Game.Tick walks for health ticks.
                var colonist = MakePawn(Faction.OfPlayer, levels[i]);
                map.mapPawns.RegisterPawn(colonist);
                pawns.Add(($"colonist {i + 1}", colonist));
            }
            // The two extra pawns reuse the first mood. The world pawn is ticked only through the
            // world list, and the stranger's new Faction fails IsColonist, which compares
            // references with Faction.OfPlayer.
            var worldPawn = MakePawn(Faction.OfPlayer, levels[0]);
            game.worldPawns.AllPawnsAliveOrDead.Add(worldPawn);
            pawns.Add(("world pawn", worldPawn));
            var stranger = MakePawn(new Faction(), levels[0]);
            map.mapPawns.RegisterPawn(stranger);
            pawns.Add(("non-player pawn", stranger));

            // 600 ticks pass both tick 300 and tick 500, where the tests expect the map sweep and
            // the game sweep to mark pawns.
            for (int tick = 0; tick < 600; tick++)
                game.Tick();

            // If the def is missing this is null, no hediff's def matches, and every pawn reports
            // none.
            var def = DefDatabase<HediffDef>.GetNamedSilentFail("Lanrirel_MoodDepression");
            foreach (var (name, pawn) in pawns)
            {
                var hediff = pawn.health.hediffSet.GetFirstHediffOfDef(def);
                // A condition at severity 0.85 prints as severity 0.85; one that was removed or
                // never added prints none.
                string condition = hediff == null ? "none" : $"\"{hediff.LabelBase}\" severity {hediff.Severity:0.00}";
                Console.WriteLine(
                    $"{name} (mood {pawn.needs.mood.CurLevelPercentage:0.00}): condition {condition}; " +
                    $"consciousness {Level(pawn, PawnCapacityDefOf.Consciousness):0.00}, moving {Level(pawn, PawnCapacityDefOf.Moving):0.00}, " +
                    $"sight {Level(pawn, PawnCapacityDefOf.Sight):0.00}; mental break started: {(pawn.MentalStateHandler.TryStartMentalState("Berserk") ? "yes" : "no")}");
            }
            return 0;
        }

        /// <summary>
        /// A new pawn's needs tracker has no mood, so each pawn made here gets one at the given
        /// fraction.
        /// </summary>
        private static Pawn MakePawn(Faction faction, float mood)
        {
            var pawn = new Pawn { Faction = faction };
            pawn.needs.mood = new Need_Mood { CurLevelPercentage = mood };
            return pawn;
        }

        /// <summary>
        /// The capacity is asked from CalculateCapacityLevel each time, so any patch on it shows up
        /// in the report; unpatched, it gives 1.
        /// </summary>
        private static float Level(Pawn pawn, PawnCapacityDef capacity) =>
            PawnCapacityUtility.CalculateCapacityLevel(pawn.health.hediffSet, capacity);

        private static int Settings(List<string> input)
        {
            // Pairs are read before the count is checked, so for "--click A --slider" the loop
            // stops after the first pair and the odd-count message names "--slider".
            for (int i = 0; i + 1 < input.Count; i += 2)
            {
                // "3=0.9" splits into index 3 and value 0.9, while "1=2=3" has three parts and is
                // refused. The split is made for --click too, but nothing reads it there.
                string[] slider = input[i + 1].Split('=');
                float value;
                int index;
                if (input[i] == "--click")
                    Listing_Standard.ClickedLabels.Add(input[i + 1]);
                else if (input[i] == "--slider" && slider.Length == 2 && int.TryParse(slider[0], out index)
                    && float.TryParse(slider[1], out value))
                    Listing_Standard.TypedSliders[index] = value;
                else
                {
                    Console.WriteLine($"cannot read '{input[i]} {input[i + 1]}': use --slider N=VALUE or --click LABEL");
                    return 2;
                }
            }
            if (input.Count % 2 != 0)
            {
                Console.WriteLine($"'{input[input.Count - 1]}' needs a value");
                return 2;
            }

            // Each concrete Mod subclass in the loaded assemblies prints its category as a heading
            // and draws once into a 600 by 700 rect; Listing_Standard prints every line it draws.
            foreach (var mod in LoadedModManager.LoadMod("."))
            {
                Console.WriteLine($"== {mod.SettingsCategory()} ==");
                mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 700f));
            }
            // Only the folder is reported, whether or not the window wrote a file.
            Console.WriteLine($"settings written to {GenFilePaths.ConfigFolderPath}");
            return 0;
        }
    }
}
