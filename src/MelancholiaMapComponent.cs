/*
 * On each map, every 300 game ticks, adds the marker condition to free colonists who have a mood
 * need and lack it. This overlaps the game component's sweep, and the existence check stops a
 * second copy from being added.
 */
using RimWorld;
using Verse;

namespace VelneVan
{
    public class MelancholiaMapComponent : MapComponent
    {
        public MelancholiaMapComponent(Map map) : base(map) { }

        public override void MapComponentTick()
        {
            // Keyed to the absolute game tick, so every map runs its check on the same ticks.
            if (Find.TickManager.TicksGame % 300 != 0) return;

            var def = DefDatabase<HediffDef>.GetNamedSilentFail("Lanrirel_MoodDepression");
            if (def == null) return;

            foreach (var pawn in map.mapPawns.FreeColonists)
            {
                if (pawn == null || pawn.Dead || pawn.health == null) continue;

                // Only pawns with a mood need get the hediff
                if (pawn.needs?.mood == null) continue;

                if (pawn.health.hediffSet.GetFirstHediffOfDef(def) == null)
                    pawn.health.AddHediff(def);
            }
        }
    }
}
