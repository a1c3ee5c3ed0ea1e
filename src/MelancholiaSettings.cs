/*
 * Holds the player-tunable penalties, bonus, toggles and mood thresholds that the capacity patches
 * and the health-tab condition read, and saves and loads them by key with the same defaults as the
 * field initialisers. Sanitize forces the three thresholds into a strictly rising order, and every
 * reader calls it before comparing a mood fraction against them.
 */
using Verse;
using UnityEngine;

namespace VelneVan
{
    // Persisted mod settings
    public class MelancholiaSettings : ModSettings
    {
        public float severeDepressedPenalty = 0.50f;   // 0.0 - 1.0
        public float lowMoodPenalty = 0.25f;   // 0.0 - 1.0
        public float motivatedBonus = 0.50f;   // 0.0 - 1.0
        public bool applyToMovement = true;   // also affects move speed
        public bool applyToSight = true;   // Sight (eyesight) also affects shooting accuracy

        // Mood zone thresholds (expressed as 0-1 fractions of maximum mood)
        public float severeThreshold = 0.25f;  // below this = severely depressed (default 25%)
        public float lowThreshold = 0.50f;  // below this = low mood           (default 50%)
        public float motivatedThreshold = 0.70f;  // above this = motivated      (default 70%)

        /// <summary>
        /// Each Look call pairs a field with a save key and a default that applies when the key is
        /// absent, so renaming a key silently resets that value to its default.
        /// </summary>
        public override void ExposeData()
        {
            Scribe_Values.Look(ref severeDepressedPenalty, "severeDepressedPenalty", 0.50f);
            Scribe_Values.Look(ref lowMoodPenalty, "lowMoodPenalty", 0.25f);
            Scribe_Values.Look(ref motivatedBonus, "motivatedBonus", 0.50f);
            Scribe_Values.Look(ref applyToMovement, "applyToMovement", true);
            Scribe_Values.Look(ref applyToSight, "applyToSight", true);
            Scribe_Values.Look(ref severeThreshold, "severeThreshold", 0.25f);
            Scribe_Values.Look(ref lowThreshold, "lowThreshold", 0.50f);
            Scribe_Values.Look(ref motivatedThreshold, "motivatedThreshold", 0.70f);
            base.ExposeData();
        }

        // Clamp thresholds to avoid crossing (severe < low < motivated)
        public void Sanitize()
        {
            // Each bound uses the threshold clamped just before it, so these three lines must stay
            // in this order. For example, 0.40/0.42/0.44 becomes 0.40/0.45/0.50. The upper caps
            // leave room for the 0.05 gaps: severe at most 0.45 lets low reach 0.50, and low at
            // most 0.70 lets motivated reach 0.75.
            severeThreshold = Mathf.Clamp(severeThreshold, 0.05f, 0.45f);
            lowThreshold = Mathf.Clamp(lowThreshold, severeThreshold + 0.05f, 0.70f);
            motivatedThreshold = Mathf.Clamp(motivatedThreshold, lowThreshold + 0.05f, 0.95f);
        }
    }
}
