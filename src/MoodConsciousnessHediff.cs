/*
 * A health-tab condition whose label and severity show a colonist's mood zone. The capacity
 * changes themselves come from the Harmony postfixes, which only check that this condition is
 * present. The label is computed from live mood each time it is read. Severity is refreshed every
 * 200 ticks, with a random phase per instance so that colonists don't all update on the same tick.
 */
using Verse;

namespace VelneVan
{
    public class MoodConsciousnessHediff : HediffWithComps
    {
        // Ticks between severity updates (avoids doing mood checks every single tick).
        private const int UpdateIntervalTicks = 200;

        /// <summary>
        /// Not saved by this class, so it resets to 0 when the condition is loaded and only
        /// PostMake randomises it.
        /// </summary>
        private int tickOffset = 0;

        // Override the label shown in the health tab
        public override string LabelBase
        {
            get
            {
                if (pawn?.needs?.mood == null)
                    return base.LabelBase;

                float pct = pawn.needs.mood.CurLevelPercentage;
                var s = MelanchodiaMod.Settings;
                if (s != null) s.Sanitize();
                // The fallbacks apply only while the settings are null. Otherwise the sanitized
                // thresholds decide the zone, as in the patches.
                float motivThresh = s != null ? s.motivatedThreshold : 0.75f;
                float lowThresh = s != null ? s.lowThreshold : 0.50f;
                float sevThresh = s != null ? s.severeThreshold : 0.25f;

                if (pct >= motivThresh) return "motivated";
                else if (pct >= lowThresh) return "balanced";
                else if (pct >= sevThresh) return "low mood";
                else return "severely depressed";
            }
        }

        public override void PostMake()
        {
            base.PostMake();
            // With an offset of 37, updates fall on ticks where TicksGame + 37 is a multiple of
            // 200, that is, ticks 163, 363 and so on.
            tickOffset = Rand.Range(0, UpdateIntervalTicks);
            // Neutral starting value; the next severity update corrects it from the actual mood.
            this.Severity = 0.5f;
        }

        public override void Tick()
        {
            base.Tick();

            if ((Find.TickManager.TicksGame + tickOffset) % UpdateIntervalTicks != 0)
                return;

            // Dead or unspawned pawns, such as those away on a caravan, keep their last severity
            // until they are spawned again.
            if (pawn?.needs?.mood == null || pawn.Dead || !pawn.Spawned)
                return;

            UpdateSeverity();
        }

        private void UpdateSeverity()
        {
            float pct = pawn.needs.mood.CurLevelPercentage;
            var s = MelanchodiaMod.Settings;
            if (s != null) s.Sanitize();
            float motivThresh = s != null ? s.motivatedThreshold : 0.75f;
            float lowThresh = s != null ? s.lowThreshold : 0.50f;
            float sevThresh = s != null ? s.severeThreshold : 0.25f;

            // Each zone maps to a fixed severity that falls as mood rises. The severity is not
            // proportional to the mood amount.
            if (pct >= motivThresh) this.Severity = 0.10f;      // motivated
            else if (pct >= lowThresh) this.Severity = 0.35f;      // balanced
            else if (pct >= sevThresh) this.Severity = 0.60f;      // low mood
            else this.Severity = 0.85f;      // severely depressed
        }

        // Never removed automatically
        public override bool ShouldRemove => false;

        // Cannot be tended
        public override bool TendableNow(bool ignoreTimer = false) => false;
    }
}
