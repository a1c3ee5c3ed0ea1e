/*
 * Every 500 ticks of its own counter, adds the marker condition to each free colonist on every map
 * and to each living player-faction world pawn that has a mood need and lacks it. This way,
 * colonists off the maps are covered too.
 */
using Verse;
using RimWorld;

namespace VelneVan
{
    // GameComponent ensures player-faction pawns always have the hediff
    public class MelancholiaGameComponent : GameComponent
    {
        private const int CheckEveryTicks = 500;
        /// <summary>
        /// A plain counter rather than the game tick. The class saves nothing, so after a load the
        /// count restarts from zero.
        /// </summary>
        private int ticksSinceCheck = 0;

        public MelancholiaGameComponent(Game game) { }

        public override void GameComponentTick()
        {
            ticksSinceCheck++;
            if (ticksSinceCheck < CheckEveryTicks) return;
            ticksSinceCheck = 0;

            var def = DefDatabase<HediffDef>.GetNamedSilentFail("Lanrirel_MoodDepression");
            if (def == null) return;

            // Covers colonists on every map and player-faction world pawns
            foreach (var map in Find.Maps)
            {
                foreach (var pawn in map.mapPawns.FreeColonists)
                    EnsureHediff(pawn, def);
            }

            foreach (var pawn in Find.WorldPawns.AllPawnsAlive)
            {
                if (pawn.Faction == Faction.OfPlayer)
                    EnsureHediff(pawn, def);
            }
        }

        private static void EnsureHediff(Pawn pawn, HediffDef def)
        {
            if (pawn == null || pawn.Dead || pawn.health == null) return;
            if (pawn.needs?.mood == null) return;

            // Checking before adding keeps at most one instance per pawn, even though the map
            // component adds the same def.
            if (pawn.health.hediffSet.GetFirstHediffOfDef(def) == null)
                pawn.health.AddHediff(def);
        }
    }
}
