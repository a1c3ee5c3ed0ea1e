/*
 * At startup, looks up the game's mental-state handler by name and patches its break-start method
 * with a prefix that reports no break and skips the original. It then attaches three postfixes to
 * the capacity calculation, one each for consciousness, moving and sight. Each postfix checks that
 * the pawn is a colonist with a mood need and the marker condition. It then shifts the computed
 * level by a flat amount chosen from the pawn's mood fraction and the shared settings. The
 * movement and sight postfixes also check their toggles at call time, and all three run Sanitize
 * before comparing thresholds.
 */
using System;
using System.Reflection;
using RimWorld;
using Verse;
using HarmonyLib;
using UnityEngine;

namespace VelneVan
{
    [StaticConstructorOnStartup]
    public static class VelneVanCore
    {
        static VelneVanCore()
        {
            // The Harmony id groups every patch made through this instance.
            var harmony = new Harmony("Lanrirel.Melancholia");

            // --- Block mental breaks ---
            Type mentalStateHandlerType =
                AccessTools.TypeByName("Verse.MentalStateHandler")
             ?? AccessTools.TypeByName("RimWorld.MentalStateHandler")
             ?? AccessTools.TypeByName("MentalStateHandler");

            if (mentalStateHandlerType != null)
            {
                // The prefix is attached only when both the type and this method resolve.
                var mentalStateMethod = AccessTools.Method(mentalStateHandlerType, "TryStartMentalState");
                if (mentalStateMethod != null)
                {
                    harmony.Patch(mentalStateMethod,
                        prefix: new HarmonyMethod(typeof(Patch_BlockMentalBreaks), nameof(Patch_BlockMentalBreaks.Prefix)));
                    Log.Message("[Lanrirel's Melancholia] Patched MentalStateHandler.TryStartMentalState");
                }
            }
            else
            {
                // Fallback: iterate all loaded assemblies and match by simple type name only.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    foreach (var t in asm.GetTypes())
                    {
                        if (t.Name == "MentalStateHandler")
                        {
                            mentalStateHandlerType = t;
                            Log.Message($"[Lanrirel's Melancholia] Found MentalStateHandler in: {asm.FullName}");
                            break;
                        }
                    }
                    if (mentalStateHandlerType != null) break;
                }

                // Warns only when no assembly contains a type with that name. A type found here
                // gets the same prefix.
                if (mentalStateHandlerType == null)
                    Log.Warning("[Lanrirel's Melancholia] MentalStateHandler not found — mental breaks may still occur.");
                else if (AccessTools.Method(mentalStateHandlerType, "TryStartMentalState") is MethodInfo fallbackMethod)
                    harmony.Patch(fallbackMethod,
                        prefix: new HarmonyMethod(typeof(Patch_BlockMentalBreaks), nameof(Patch_BlockMentalBreaks.Prefix)));
            }

            // --- Consciousness modifier (via CalculateCapacityLevel) ---
            var calcCapacity = AccessTools.Method(
                typeof(PawnCapacityUtility),
                "CalculateCapacityLevel");

            if (calcCapacity != null)
            {
                // The three postfixes run on every call to this method, but each returns early
                // unless the capacity is its own. So on any single call, at most one of them
                // changes the result.
                harmony.Patch(calcCapacity,
                    postfix: new HarmonyMethod(typeof(Patch_InjectConsciousness), nameof(Patch_InjectConsciousness.Postfix)));
                Log.Message("[Lanrirel's Melancholia] Patched PawnCapacityUtility.CalculateCapacityLevel");

                // Patch movement separately (reads applyToMovement setting at call time)
                harmony.Patch(calcCapacity,
                    postfix: new HarmonyMethod(typeof(Patch_InjectMovement), nameof(Patch_InjectMovement.Postfix)));
                Log.Message("[Lanrirel's Melancholia] Patched PawnCapacityUtility.CalculateCapacityLevel (movement)");

                // Patch sight separately (reads applyToSight setting at call time)
                harmony.Patch(calcCapacity,
                    postfix: new HarmonyMethod(typeof(Patch_InjectSight), nameof(Patch_InjectSight.Postfix)));
                Log.Message("[Lanrirel's Melancholia] Patched PawnCapacityUtility.CalculateCapacityLevel (sight)");
            }
            else
            {
                Log.Warning("[Lanrirel's Melancholia] CalculateCapacityLevel not found — consciousness modifier inactive.");
            }

            Log.Message("[Lanrirel's Melancholia] Loaded. Mental breaks suppressed. Consciousness system active.");
        }
    }

    // ---------------------------------------------------------------
    // Patches
    // ---------------------------------------------------------------

    // 1. Block MentalStateHandler.TryStartMentalState from ever starting a break.
    //    Returning false prevents the break from starting at all.
    public static class Patch_BlockMentalBreaks
    {
        /// <summary>
        /// Setting __result gives callers false, and returning false makes Harmony skip the
        /// original method body.
        /// </summary>
        public static bool Prefix(ref bool __result)
        {
            __result = false;  // "no mental state was started"
            return false;      // skip original method
        }
    }

    // 2. Inject a consciousness modifier into every colonist's Consciousness capacity calculation.
    //
    //    Patches PawnCapacityUtility.CalculateCapacityLevel. Non-colonist pawns are skipped,
    //    as are colonists without the mood hediff.
    //
    //    The offset depends on the pawn's current mood percentage:
    //      Severe    -->  -settings severeDepressedPenalty (default -50%)
    //      Low       -->  -settings lowMoodPenalty         (default -25%)
    //      Balanced  -->  no change
    //      Motivated -->  +settings motivatedBonus         (default +50%)
    //
    //    Result is clamped so Consciousness can never drop below 0.
    public static class Patch_InjectConsciousness
    {
        /// <summary>
        /// Harmony binds diffSet and capacity by name to the original method's arguments. __result
        /// holds the level the original computed.
        /// </summary>
        public static void Postfix(HediffSet diffSet, PawnCapacityDef capacity, ref float __result)
        {
            if (capacity != PawnCapacityDefOf.Consciousness)
                return;

            var pawn = diffSet?.pawn;
            if (pawn == null || pawn.needs?.mood == null)
                return;

            // Only colonists are affected.
            if (!pawn.IsColonist)
                return;

            // The def is looked up by name on each call. GetNamedSilentFail returns null without
            // logging when the def is missing, and that turns this patch off.
            var def = DefDatabase<HediffDef>.GetNamedSilentFail("Lanrirel_MoodDepression");
            if (def == null)
                return;

            // The condition acts as an opt-in marker. A colonist gets no modifier until a
            // component sweep has added it.
            if (diffSet.GetFirstHediffOfDef(def) == null)
                return; // hediff not yet added — skip until it is

            float pct = pawn.needs.mood.CurLevelPercentage;
            var s = MelanchodiaMod.Settings;
            // Sanitize changes the shared settings object in place on every capacity calculation.
            s.Sanitize();
            float offset;
            // The comparisons are `>=`, so a boundary value belongs to the higher zone. With the
            // defaults, mood 0.50 is balanced and gets offset 0. Mood 0.30 is low and gets -0.25,
            // and mood 0.10 is severe and gets -0.50.
            if (pct >= s.motivatedThreshold)
                offset = s.motivatedBonus;
            else if (pct >= s.lowThreshold)
                offset = 0f;
            else if (pct >= s.severeThreshold)
                offset = -s.lowMoodPenalty;
            else
                offset = -s.severeDepressedPenalty;

            // The offset is added, not multiplied. A level of 1.0 in a motivated zone becomes 1.5.
            // A level of 0.3 with -0.5 would be -0.2, so it is clamped to 0.
            __result = Mathf.Max(0f, __result + offset);
        }
    }

    // 3. Inject a movement speed modifier into every colonist's Moving capacity calculation.
    //    Uses the same method and same hediff guards as the consciousness patch.
    //    Only applied when MelancholiaSettings.applyToMovement is enabled.
    public static class Patch_InjectMovement
    {
        public static void Postfix(HediffSet diffSet, PawnCapacityDef capacity, ref float __result)
        {
            if (capacity != PawnCapacityDefOf.Moving)
                return;

            var s = MelanchodiaMod.Settings;
            // Also covers settings still being null before the mod constructor has run.
            if (s == null || !s.applyToMovement) return;

            var pawn = diffSet?.pawn;
            if (pawn == null || pawn.needs?.mood == null) return;
            if (!pawn.IsColonist) return;

            var def = DefDatabase<HediffDef>.GetNamedSilentFail("Lanrirel_MoodDepression");
            if (def == null) return;

            if (diffSet.GetFirstHediffOfDef(def) == null) return;

            float pct = pawn.needs.mood.CurLevelPercentage;
            s.Sanitize();
            float offset;
            if (pct >= s.motivatedThreshold)
                offset = s.motivatedBonus;
            else if (pct >= s.lowThreshold)
                offset = 0f;
            else if (pct >= s.severeThreshold)
                offset = -s.lowMoodPenalty;
            else
                offset = -s.severeDepressedPenalty;

            // The floor is 0.05, not 0. A Moving level of 0.4 with -0.5 gives -0.1, which becomes
            // 0.05, so the colonist keeps a minimal capacity.
            __result = Mathf.Max(0.05f, __result + offset);
        }
    }

    // 4. Inject a sight modifier into every colonist's Sight capacity calculation.
    //    Sight affects shooting accuracy. Only applied when MelancholiaSettings.applyToSight is enabled.
    public static class Patch_InjectSight
    {
        public static void Postfix(HediffSet diffSet, PawnCapacityDef capacity, ref float __result)
        {
            if (capacity != PawnCapacityDefOf.Sight)
                return;

            var s = MelanchodiaMod.Settings;
            if (s == null || !s.applyToSight) return;

            var pawn = diffSet?.pawn;
            if (pawn == null || pawn.needs?.mood == null) return;
            if (!pawn.IsColonist) return;

            var def = DefDatabase<HediffDef>.GetNamedSilentFail("Lanrirel_MoodDepression");
            if (def == null) return;

            if (diffSet.GetFirstHediffOfDef(def) == null) return;

            float pct = pawn.needs.mood.CurLevelPercentage;
            s.Sanitize();
            float offset;
            if (pct >= s.motivatedThreshold)
                offset = s.motivatedBonus;
            else if (pct >= s.lowThreshold)
                offset = 0f;
            else if (pct >= s.severeThreshold)
                offset = -s.lowMoodPenalty;
            else
                offset = -s.severeDepressedPenalty;

            // Uses the same 0.05 floor as movement. A Sight level of 0.2 in the severe zone with
            // the default penalty ends at 0.05.
            __result = Mathf.Max(0.05f, __result + offset);
        }
    }
}
