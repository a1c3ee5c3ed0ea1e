/*
 * Registers the mod, loads its saved settings into a static field that the patches and the
 * condition read, and draws the settings window. The window is redrawn every frame while open.
 * Sliders write straight into the shared settings object, and a reset button restores the
 * defaults. After that, Sanitize reorders the thresholds and the settings are written to disk.
 */
using Verse;
using UnityEngine;

namespace VelneVan
{
    public class MelanchodiaMod : Mod
    {
        /// <summary>
        /// Static so the Harmony patch classes and the condition can reach the settings without an
        /// instance. It is null until the constructor runs, which is why some readers check it for
        /// null.
        /// </summary>
        public static MelancholiaSettings Settings;

        public MelanchodiaMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<MelancholiaSettings>();
        }

        public override string SettingsCategory() => "Lanrirel's Melancholia";

        public override void DoSettingsWindowContents(Rect inRect)
        {
            var s = Settings;
            var listing = new Listing_Standard();
            listing.Begin(inRect);

            // --- Mood thresholds ---
            listing.Label("--- Mood zone thresholds ---");
            listing.Gap(4f);

            listing.Label($"Severely depressed  up to:   {Mathf.RoundToInt(s.severeThreshold * 100)}%  mood");
            // These slider ranges match the ones in Sanitize, so a slider value never gets pulled
            // back by the clamp.
            s.severeThreshold = listing.Slider(s.severeThreshold, 0.05f, 0.45f);

            listing.Gap(8f);
            listing.Label($"Low mood            up to:   {Mathf.RoundToInt(s.lowThreshold * 100)}%  mood  (must be > severely depressed threshold)");
            // The minimum follows the current severe threshold. With severe at 0.30, this slider
            // offers 0.35 to 0.70, so raising severe also pushes low up.
            s.lowThreshold = listing.Slider(s.lowThreshold, s.severeThreshold + 0.05f, 0.70f);

            listing.Gap(8f);
            listing.Label($"Motivated           from:    {Mathf.RoundToInt(s.motivatedThreshold * 100)}%  mood  (must be > low mood threshold)");
            s.motivatedThreshold = listing.Slider(s.motivatedThreshold, s.lowThreshold + 0.05f, 0.95f);

            listing.Gap(16f);

            // --- Consciousness modifiers ---
            listing.Label("--- Consciousness modifiers ---");
            listing.Gap(4f);

            // The percentages shown are flat amounts added to the capacity level, not scaled by
            // it. A penalty of 0.5 reads "-50%" and takes 0.5 off the level.
            listing.Label($"Severely depressed  (0 – {Mathf.RoundToInt(s.severeThreshold * 100)}%):   -{Mathf.RoundToInt(s.severeDepressedPenalty * 100)}% Consciousness");
            s.severeDepressedPenalty = listing.Slider(s.severeDepressedPenalty, 0f, 1f);

            listing.Gap(8f);
            listing.Label($"Low mood  ({Mathf.RoundToInt(s.severeThreshold * 100)} – {Mathf.RoundToInt(s.lowThreshold * 100)}%):   -{Mathf.RoundToInt(s.lowMoodPenalty * 100)}% Consciousness");
            s.lowMoodPenalty = listing.Slider(s.lowMoodPenalty, 0f, 1f);

            listing.Gap(8f);
            listing.Label($"Motivated  ({Mathf.RoundToInt(s.motivatedThreshold * 100)} – 100%):   +{Mathf.RoundToInt(s.motivatedBonus * 100)}% Consciousness");
            s.motivatedBonus = listing.Slider(s.motivatedBonus, 0f, 1f);

            listing.Gap(20f);
            listing.Gap(8f);
            // The movement and sight patches read these toggles each time they run, so a change
            // applies without a restart.
            listing.CheckboxLabeled("Apply same modifier to movement speed", ref s.applyToMovement,
                "When enabled, the consciousness modifier also applies to movement speed by the same amount.");
            listing.Gap(8f);
            listing.CheckboxLabeled("Apply same modifier to sight (affects shooting accuracy)", ref s.applyToSight,
                "When enabled, the consciousness modifier also applies to sight by the same amount.");
            listing.Gap(20f);

            // Reset to defaults button
            if (listing.ButtonText("Reset to defaults"))
            {
                s.severeDepressedPenalty = 0.50f;
                s.lowMoodPenalty = 0.25f;
                s.motivatedBonus = 0.50f;
                s.severeThreshold = 0.25f;
                s.lowThreshold = 0.50f;
                s.motivatedThreshold = 0.70f;
                s.applyToMovement = true;
                s.applyToSight = true;
            }

            // Runs after both the sliders and the reset, so the thresholds stored in the object
            // are always ordered before they are written.
            s.Sanitize();
            listing.End();
            // Writes the settings file on every frame the window is drawn, not only when it
            // closes.
            Settings.Write();
        }
    }
}
