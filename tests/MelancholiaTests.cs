/*
 * One short test for each job in JOBS.md, then the rules the jobs rest on. The mod is loaded as
 * the game does it, through the stand-in's mod loading from the repo root, and every test runs
 * alone because the Harmony patches and the static settings are process-wide.
 */
using System;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelneVan.Tests
{
    public class MelancholiaTests
    {
        /// <summary>
        /// Found once per process, starting from the test binaries' folder.
        /// </summary>
        private static readonly string Root = FindRoot(AppContext.BaseDirectory);

        // The static constructors run once per process, so the first load's log is kept here.
        private static readonly string FirstLoadLog = Capture(() => Load());

        /// <summary>
        /// Climbs one folder per call until About/About.xml is found. Trimming a trailing '/' makes
        /// the first step go to the parent instead of just stripping the slash.
        /// </summary>
        private static string FindRoot(string dir) =>
            File.Exists(Path.Combine(dir, "About", "About.xml")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

        // Loads the mod with settings from configFolder, or with a new, empty settings folder.
        private static MelanchodiaMod Load(string configFolder = null)
        {
            // Without an argument every load gets an empty temporary folder, so no settings file
            // is found and GetSettings gives new settings. Passing a folder reads what an earlier
            // test step wrote there.
            GenFilePaths.ConfigFolderPath = configFolder ?? Directory.CreateTempSubdirectory().FullName;
            // Single fails unless the assemblies hold exactly one concrete Mod subclass. Each call
            // re-reads the Defs, replacing the entry under the same defName, and builds a new mod
            // instance.
            return (MelanchodiaMod)LoadedModManager.LoadMod(Root).Single();
        }

        private static string Capture(Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Log and Listing_Standard both write through Console, so their lines end up in the
            // returned text.
            Console.SetOut(output);
            action();
            Console.SetOut(console);
            return output.ToString();
        }

        // Sums such as 0.40f + 0.05f miss 0.45f in the last bit.
        private static double Round(float value) => Math.Round(value, 4);

        /// <summary>
        /// Looked up on each use, so it yields the def from the latest Load.
        /// </summary>
        private static HediffDef Def => DefDatabase<HediffDef>.GetNamedSilentFail("Lanrirel_MoodDepression");

        private static Pawn MakePawn(Faction faction, float? mood)
        {
            var pawn = new Pawn { Faction = faction };
            // A null mood leaves needs.mood null, as in the pawns the tests expect the mod to
            // skip.
            if (mood != null)
                pawn.needs.mood = new Need_Mood { CurLevelPercentage = mood.Value };
            return pawn;
        }

        private static Pawn Spawn(Map map, Faction faction, float? mood)
        {
            var pawn = MakePawn(faction, mood);
            // Only registered pawns count as spawned and appear in FreeColonists and in the pawns
            // Game.Tick walks on maps.
            map.mapPawns.RegisterPawn(pawn);
            return pawn;
        }

        private static Map AddMap(Game game)
        {
            // The Map constructor builds the mod's MapComponents, so a map must be made after Load
            // to get them.
            var map = new Map();
            game.Maps.Add(map);
            return map;
        }

        private static void Run(Game game, int ticks)
        {
            for (int i = 0; i < ticks; i++)
                game.Tick();
        }

        /// <summary>
        /// Counts every hediff of the def rather than finding the first, so two sweeps adding a
        /// condition each would show as 2.
        /// </summary>
        private static int Conditions(Pawn pawn) => pawn.health.hediffSet.hediffs.Count(h => h.def == Def);

        private static float Level(Pawn pawn, PawnCapacityDef capacity) =>
            PawnCapacityUtility.CalculateCapacityLevel(pawn.health.hediffSet, capacity);

        // A colonist on a map that the map sweep has marked.
        private static Pawn MarkedColonist(float mood)
        {
            // The tests expect the map sweep to mark on tick 300, while the game sweep waits until
            // 500.
            var game = new Game();
            var pawn = Spawn(AddMap(game), Faction.OfPlayer, mood);
            Run(game, 300);
            return pawn;
        }

        private static string Draw(MelanchodiaMod mod, params string[] clicks)
        {
            // Both tables are static: clicks are reset on entry and both are cleared afterwards,
            // so nothing carries into the next draw. Typed sliders must be set by the caller
            // before calling Draw.
            Listing_Standard.ClickedLabels.Clear();
            Listing_Standard.ClickedLabels.UnionWith(clicks);
            string output = Capture(() => mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 700f)));
            Listing_Standard.ClickedLabels.Clear();
            Listing_Standard.TypedSliders.Clear();
            return output;
        }

        [Fact]
        public void LoadingTheModReadsDefaultSettingsFindsTheDefAndPatches()
        {
            Load();
            var s = MelanchodiaMod.Settings;
            // The tuple order follows the fields; every later test that reads these defaults uses
            // the same order.
            Assert.Equal((0.25f, 0.50f, 0.70f, 0.50f, 0.25f, 0.50f, true, true),
                (s.severeThreshold, s.lowThreshold, s.motivatedThreshold, s.severeDepressedPenalty, s.lowMoodPenalty, s.motivatedBonus, s.applyToMovement, s.applyToSight));
            Assert.Equal(typeof(MoodConsciousnessHediff), Def.hediffClass);
            Assert.Contains("Patched MentalStateHandler.TryStartMentalState", FirstLoadLog);
            Assert.Contains("Patched PawnCapacityUtility.CalculateCapacityLevel (sight)", FirstLoadLog);
            Assert.Contains("Loaded. Mental breaks suppressed.", FirstLoadLog);
        }

        [Fact]
        public void MentalBreakAttemptStartsNoBreak()
        {
            Load();
            // The pawn is neither spawned nor marked, so the refused break cannot come from its
            // condition.
            var pawn = MakePawn(Faction.OfPlayer, 0.05f);
            Assert.False(pawn.MentalStateHandler.TryStartMentalState("Berserk"));
            Assert.False(pawn.MentalStateHandler.InMentalState);
        }

        [Fact]
        public void GameSweepMarksColonistsAndPlayerWorldPawnsWithMoodEvery500Ticks()
        {
            Load();
            var game = new Game();
            var worldColonist = MakePawn(Faction.OfPlayer, 0.5f);
            var worldStranger = MakePawn(new Faction(), 0.5f);
            // Each world pawn breaks one rule: a non-player faction, no mood, or being dead.
            var worldWithoutMood = MakePawn(Faction.OfPlayer, null);
            var worldDead = MakePawn(Faction.OfPlayer, 0.5f);
            worldDead.Dead = true;
            game.worldPawns.AllPawnsAliveOrDead.AddRange(new[] { worldColonist, worldStranger, worldWithoutMood, worldDead });
            // After 499 ticks the counter is 499, so the game sweep has not run, and the map sweep
            // at 300 found no map.
            Run(game, 499);
            Assert.Equal(0, Conditions(worldColonist));

            // Added after tick 300, so only the game sweep at its 500th tick can mark them.
            var map = AddMap(game);
            var colonist = Spawn(map, Faction.OfPlayer, 0.5f);
            var stranger = Spawn(map, new Faction(), 0.5f);
            var withoutMood = Spawn(map, Faction.OfPlayer, null);
            // The 500th tick. The map was added too late for its own sweep at 300, so any mark
            // here comes from the game sweep.
            Run(game, 1);

            // Expected per pawn: only the spawned colonist and the live player world pawn with a
            // mood are marked.
            Assert.Equal(new[] { 1, 1, 0, 0, 0, 0, 0 },
                new[] { colonist, worldColonist, stranger, withoutMood, worldStranger, worldWithoutMood, worldDead }.Select(Conditions));
            Assert.IsType<MoodConsciousnessHediff>(colonist.health.hediffSet.GetFirstHediffOfDef(Def));
        }

        [Fact]
        public void MapSweepMarksFreeColonistsWithMoodOnTick300()
        {
            Load();
            var game = new Game();
            var map = AddMap(game);
            var colonist = Spawn(map, Faction.OfPlayer, 0.5f);
            var stranger = Spawn(map, new Faction(), 0.5f);
            var withoutMood = Spawn(map, Faction.OfPlayer, null);
            Run(game, 299);
            Assert.Equal(0, Conditions(colonist));
            // Tick 300 is the first one at which the map sweep is expected to mark anyone.
            Run(game, 1);
            Assert.Equal(new[] { 1, 0, 0 }, new[] { colonist, stranger, withoutMood }.Select(Conditions));
        }

        [Fact]
        public void ConditionShowsTheMoodZoneInLabelAndSeverity()
        {
            Load();
            var game = new Game();
            var pawn = Spawn(AddMap(game), Faction.OfPlayer, 0.5f);
            Run(game, 300);
            var condition = pawn.health.hediffSet.GetFirstHediffOfDef(Def);
            // Each label is checked before the 200 ticks run, so the test expects the label to
            // follow a mood change at once and the severity to reach its zone's value within those
            // ticks.
            foreach (var (mood, label, severity) in new[] { (0.9f, "motivated", 0.10f), (0.6f, "balanced", 0.35f), (0.3f, "low mood", 0.60f), (0.1f, "severely depressed", 0.85f) })
            {
                pawn.needs.mood.CurLevelPercentage = mood;
                Assert.Equal(label, condition.LabelBase);
                Run(game, 200);
                Assert.Equal(severity, condition.Severity);
            }
            // The condition is expected to stay, to refuse tending, and to be the only hediff
            // after all four zones.
            Assert.False(condition.ShouldRemove);
            Assert.False(condition.TendableNow());
            Assert.Same(condition, pawn.health.hediffSet.hediffs.Single());
        }

        [Fact]
        public void ConsciousnessShiftsByZone()
        {
            Load();
            // With the default settings: mood 0.9 gives 1 + 0.50 bonus = 1.5, 0.6 leaves 1, 0.3
            // gives 1 − 0.25 = 0.75, and 0.1 gives 1 − 0.50 = 0.5.
            Assert.Equal(new[] { 1.5f, 1f, 0.75f, 0.5f },
                new[] { 0.9f, 0.6f, 0.3f, 0.1f }.Select(mood => Level(MarkedColonist(mood), PawnCapacityDefOf.Consciousness)));
        }

        [Fact]
        public void MovingShiftsByZoneOnlyWhenToggledOn()
        {
            Load();
            var pawn = MarkedColonist(0.1f);
            Assert.Equal(0.5f, Level(pawn, PawnCapacityDefOf.Moving));
            // Settings are static, so turning the toggle off changes the next calculation without
            // a redraw, while sight keeps its 0.5.
            MelanchodiaMod.Settings.applyToMovement = false;
            Assert.Equal(1f, Level(pawn, PawnCapacityDefOf.Moving));
            Assert.Equal(0.5f, Level(pawn, PawnCapacityDefOf.Sight));
        }

        [Fact]
        public void SightShiftsByZoneOnlyWhenToggledOn()
        {
            Load();
            var pawn = MarkedColonist(0.9f);
            Assert.Equal(1.5f, Level(pawn, PawnCapacityDefOf.Sight));
            MelanchodiaMod.Settings.applyToSight = false;
            Assert.Equal(1f, Level(pawn, PawnCapacityDefOf.Sight));
            Assert.Equal(1.5f, Level(pawn, PawnCapacityDefOf.Moving));
        }

        [Fact]
        public void SettingsWindowTakesSlidersAndCheckboxesThenSanitizesAndWrites()
        {
            var mod = Load();
            // Slider indices follow the drawing order: 0 is the severe threshold, 1 the low
            // threshold, and 3 the severe penalty. The typed 0.42 is expected back as 0.45, 0.05
            // above the new 0.40.
            Listing_Standard.TypedSliders[0] = 0.40f;
            Listing_Standard.TypedSliders[1] = 0.42f;
            Listing_Standard.TypedSliders[3] = 0.9f;
            string output = Draw(mod, "Apply same modifier to movement speed");

            var s = MelanchodiaMod.Settings;
            Assert.Equal((0.40f, 0.45, 0.70f, 0.9f, false, true),
                (s.severeThreshold, Round(s.lowThreshold), s.motivatedThreshold, s.severeDepressedPenalty, s.applyToMovement, s.applyToSight));
            Assert.Contains("Severely depressed  up to:   25%  mood", output);
            Assert.Contains("Low mood  (40 – 45%):   -25% Consciousness", output);
            // Six sliders are drawn, one for each of the three thresholds and the three modifiers.
            Assert.Equal(6, output.Split("[slider").Length - 1);
            // Clicking the label flips the default true to false, shown as "[ ]", and the written
            // file holds False.
            Assert.Contains("[ ] Apply same modifier to movement speed", output);
            Assert.Contains("<applyToMovement>False</applyToMovement>", File.ReadAllText(Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_MelanchodiaMod.xml")));
        }

        [Fact]
        public void SettingsAreReadBackOnTheNextLoad()
        {
            Load();
            var s = MelanchodiaMod.Settings;
            (s.severeThreshold, s.lowThreshold, s.motivatedThreshold) = (0.1f, 0.2f, 0.3f);
            (s.severeDepressedPenalty, s.lowMoodPenalty, s.motivatedBonus) = (0.9f, 0.8f, 0.7f);
            (s.applyToMovement, s.applyToSight) = (false, false);
            // Written to the temporary folder that Load just chose.
            s.Write();

            Load(GenFilePaths.ConfigFolderPath);
            var read = MelanchodiaMod.Settings;
            // A new mod instance reads the file, so equal values here come from disk and not from
            // the old object.
            Assert.NotSame(s, read);
            Assert.Equal((0.1f, 0.2f, 0.3f, 0.9f, 0.8f, 0.7f, false, false),
                (read.severeThreshold, read.lowThreshold, read.motivatedThreshold, read.severeDepressedPenalty, read.lowMoodPenalty, read.motivatedBonus, read.applyToMovement, read.applyToSight));
        }

        [Fact]
        public void SanitizeOrdersAndBoundsTheThresholds()
        {
            // 0.40, 0.42 and 0.44 are expected to become 0.40, 0.45 and 0.50, each 0.05 above the
            // one below.
            var s = new MelancholiaSettings { severeThreshold = 0.40f, lowThreshold = 0.42f, motivatedThreshold = 0.44f };
            s.Sanitize();
            Assert.Equal((0.40, 0.45, 0.50), (Round(s.severeThreshold), Round(s.lowThreshold), Round(s.motivatedThreshold)));

            // From the extremes 0, 1 and 1 the test expects 0.05, 0.70 and 0.95; a severe
            // threshold of 0.9 above those is then expected to drop to 0.45.
            s = new MelancholiaSettings { severeThreshold = 0f, lowThreshold = 1f, motivatedThreshold = 1f };
            s.Sanitize();
            Assert.Equal((0.05f, 0.70f, 0.95f), (s.severeThreshold, s.lowThreshold, s.motivatedThreshold));
            s.severeThreshold = 0.9f;
            s.Sanitize();
            Assert.Equal(0.45f, s.severeThreshold);
        }

        // --- Rules the jobs rest on ---

        [Fact]
        public void BoundaryMoodBelongsToTheHigherZone()
        {
            Load();
            // A mood exactly on a threshold is expected to count in the zone above it: 0.25 is low
            // mood, 0.50 balanced and 0.70 motivated.
            foreach (var (mood, label, severity, level) in new[] { (0.25f, "low mood", 0.60f, 0.75f), (0.50f, "balanced", 0.35f, 1f), (0.70f, "motivated", 0.10f, 1.5f) })
            {
                var game = new Game();
                var pawn = Spawn(AddMap(game), Faction.OfPlayer, mood);
                // 500 ticks, so both the map sweep and the game sweep have run.
                Run(game, 500);
                var condition = pawn.health.hediffSet.GetFirstHediffOfDef(Def);
                Assert.Equal(label, condition.LabelBase);
                Assert.Equal(severity, condition.Severity);
                Assert.Equal(level, Level(pawn, PawnCapacityDefOf.Consciousness));
            }
        }

        [Fact]
        public void LevelsStopAtTheirFloors()
        {
            Load();
            // A penalty above 1 drives consciousness to 1 − 1.2 = −0.2, which is expected to stop
            // at 0; moving and sight are expected to stop at 0.05.
            MelanchodiaMod.Settings.severeDepressedPenalty = 1.2f;
            var pawn = MarkedColonist(0.1f);
            Assert.Equal((0f, 0.05f, 0.05f),
                (Level(pawn, PawnCapacityDefOf.Consciousness), Level(pawn, PawnCapacityDefOf.Moving), Level(pawn, PawnCapacityDefOf.Sight)));
        }

        [Fact]
        public void OnlyMarkedColonistsWithMoodAreShifted()
        {
            Load();
            var stranger = MakePawn(new Faction(), 0.1f);
            var withoutMood = MakePawn(Faction.OfPlayer, null);
            // These two pawns get the condition directly, and the third has a mood but no
            // condition; none of them is expected to shift.
            stranger.health.AddHediff(Def);
            withoutMood.health.AddHediff(Def);
            var unmarked = MakePawn(Faction.OfPlayer, 0.1f);
            foreach (var pawn in new[] { stranger, withoutMood, unmarked })
                Assert.Equal((1f, 1f, 1f),
                    (Level(pawn, PawnCapacityDefOf.Consciousness), Level(pawn, PawnCapacityDefOf.Moving), Level(pawn, PawnCapacityDefOf.Sight)));
        }

        [Fact]
        public void BothSweepsLeaveOneConditionAndUnspawnedPawnsKeepTheirSeverity()
        {
            Load();
            var game = new Game();
            var colonist = Spawn(AddMap(game), Faction.OfPlayer, 0.1f);
            var away = MakePawn(Faction.OfPlayer, 0.1f);
            game.worldPawns.AllPawnsAliveOrDead.Add(away);
            // 1500 ticks cover one map sweep and three game sweeps, yet each pawn is expected to
            // keep a single condition. Both pawns are health-ticked, but only the spawned one is
            // expected to reach 0.85.
            Run(game, 1500);
            Assert.Equal((1, 1), (Conditions(colonist), Conditions(away)));
            Assert.Equal(0.85f, colonist.health.hediffSet.GetFirstHediffOfDef(Def).Severity);
            Assert.Equal(0.5f, away.health.hediffSet.GetFirstHediffOfDef(Def).Severity);
        }

        [Fact]
        public void AbsentKeyTakesItsDefault()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // The file holds only two keys, so the other six are expected to load their defaults
            // through Scribe_Values.Look.
            File.WriteAllText(Path.Combine(folder, "Mod_MelanchodiaMod.xml"),
                "<SettingsBlock><lowMoodPenalty>0.1</lowMoodPenalty><applyToSight>False</applyToSight></SettingsBlock>");
            Load(folder);
            var s = MelanchodiaMod.Settings;
            Assert.Equal((0.1f, false, 0.50f, 0.70f, true), (s.lowMoodPenalty, s.applyToSight, s.severeDepressedPenalty, s.motivatedThreshold, s.applyToMovement));
        }

        [Fact]
        public void ResetRestoresAllEightDefaults()
        {
            var mod = Load();
            var s = MelanchodiaMod.Settings;
            (s.severeThreshold, s.lowThreshold, s.motivatedThreshold) = (0.1f, 0.2f, 0.3f);
            (s.severeDepressedPenalty, s.lowMoodPenalty, s.motivatedBonus) = (0.9f, 0.8f, 0.7f);
            (s.applyToMovement, s.applyToSight) = (false, false);
            // Clicking the reset button during the draw is expected to reset the same settings
            // object in place, so s shows the defaults afterwards.
            Draw(mod, "Reset to defaults");
            Assert.Equal((0.25f, 0.50f, 0.70f, 0.50f, 0.25f, 0.50f, true, true),
                (s.severeThreshold, s.lowThreshold, s.motivatedThreshold, s.severeDepressedPenalty, s.lowMoodPenalty, s.motivatedBonus, s.applyToMovement, s.applyToSight));
        }
    }
}
