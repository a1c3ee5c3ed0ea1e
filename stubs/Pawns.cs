/*
 * Stand-in of the game for running the mod here: pawns with a faction, a mood need, health
 * conditions and a mental state handler, and the capacity calculation, which gives a healthy
 * pawn's level. The two methods the mod patches are kept from inlining so the patches reach them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;
using Verse.AI;

namespace Verse
{
    public class Pawn
    {
        public Faction Faction;
        public bool Dead;
        public readonly Pawn_NeedsTracker needs = new Pawn_NeedsTracker();
        public readonly Pawn_HealthTracker health;
        public readonly MentalStateHandler MentalStateHandler = new MentalStateHandler();

        public Pawn()
        {
            health = new Pawn_HealthTracker(this);
        }

        public bool Spawned { get; internal set; }

        public bool IsColonist => Faction == Faction.OfPlayer;
    }

    public class Hediff
    {
        public Pawn pawn;
        public HediffDef def;

        public float Severity { get; set; }

        public virtual string LabelBase => def.label;

        public virtual bool ShouldRemove => Severity <= 0f;

        public virtual void PostMake()
        {
        }

        public virtual void Tick()
        {
        }

        /// <summary>In the stand-in every condition can be tended unless its class says otherwise.</summary>
        public virtual bool TendableNow(bool ignoreTimer = false) => true;
    }

    public class HediffWithComps : Hediff
    {
    }

    public class HediffSet
    {
        public readonly Pawn pawn;
        public readonly List<Hediff> hediffs = new List<Hediff>();

        public HediffSet(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public readonly HediffSet hediffSet;

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            hediffSet = new HediffSet(pawn);
        }

        /// <summary>Creates the def's hediffClass for this pawn, runs its PostMake and adds it.</summary>
        public Hediff AddHediff(HediffDef def)
        {
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.pawn = pawn;
            hediff.def = def;
            hediff.PostMake();
            hediffSet.hediffs.Add(hediff);
            return hediff;
        }

        internal void HealthTick()
        {
            hediffSet.hediffs.ForEach(h => h.Tick());
            hediffSet.hediffs.RemoveAll(h => h.ShouldRemove);
        }
    }

    public class PawnCapacityDef : Def
    {
    }

    public static class PawnCapacityUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float CalculateCapacityLevel(HediffSet diffSet, PawnCapacityDef capacity) => 1f;
    }

    public static class Rand
    {
        private static readonly Random random = new Random();

        /// <summary>A whole number from min up to, not including, max.</summary>
        public static int Range(int min, int max) => random.Next(min, max);
    }
}

namespace Verse.AI
{
    public class MentalStateHandler
    {
        public string CurStateName { get; private set; }

        public bool InMentalState => CurStateName != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStartMentalState(string stateName)
        {
            CurStateName = stateName;
            return true;
        }
    }
}

namespace RimWorld
{
    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction();
    }

    public class Need_Mood
    {
        public float CurLevelPercentage { get; set; }
    }

    public class Pawn_NeedsTracker
    {
        public Need_Mood mood;
    }

    public static class PawnCapacityDefOf
    {
        public static readonly PawnCapacityDef Consciousness = new PawnCapacityDef { defName = "Consciousness" };
        public static readonly PawnCapacityDef Moving = new PawnCapacityDef { defName = "Moving" };
        public static readonly PawnCapacityDef Sight = new PawnCapacityDef { defName = "Sight" };
    }
}
