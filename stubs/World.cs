/*
 * Stand-in of the game for running the mod here: a game with its maps, world pawns and tick
 * counter. The game and each map create one of every GameComponent and MapComponent subclass of
 * the loaded mods, and one game tick advances the counter, then runs the game components, the map
 * components and the health conditions of every pawn.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld.Planet;
using Verse;

namespace Verse
{
    public abstract class GameComponent
    {
        public virtual void GameComponentTick()
        {
        }
    }

    public abstract class MapComponent
    {
        public readonly Map map;

        protected MapComponent(Map map)
        {
            this.map = map;
        }

        public virtual void MapComponentTick()
        {
        }
    }

    public class Game
    {
        public readonly List<Map> Maps = new List<Map>();
        public readonly WorldPawns worldPawns = new WorldPawns();
        public readonly TickManager tickManager = new TickManager();
        private readonly List<GameComponent> components;

        /// <summary>Becomes the current game that Find reads.</summary>
        public Game()
        {
            Find.game = this;
            components = LoadedModManager.CreateAll<GameComponent>(this);
        }

        public void Tick()
        {
            tickManager.TicksGame++;
            components.ForEach(c => c.GameComponentTick());
            foreach (var map in Maps)
                map.components.ForEach(c => c.MapComponentTick());
            foreach (var pawn in Maps.SelectMany(m => m.mapPawns.AllPawnsSpawned).Concat(worldPawns.AllPawnsAliveOrDead))
                pawn.health.HealthTick();
        }
    }

    public class Map
    {
        public readonly MapPawns mapPawns = new MapPawns();
        internal readonly List<MapComponent> components;

        public Map()
        {
            components = LoadedModManager.CreateAll<MapComponent>(this);
        }
    }

    public class MapPawns
    {
        public readonly List<Pawn> AllPawnsSpawned = new List<Pawn>();

        public IEnumerable<Pawn> FreeColonists => AllPawnsSpawned.Where(p => p.IsColonist);

        public void RegisterPawn(Pawn pawn)
        {
            pawn.Spawned = true;
            AllPawnsSpawned.Add(pawn);
        }
    }

    public class TickManager
    {
        public int TicksGame { get; internal set; }
    }

    public static class Find
    {
        internal static Game game;

        public static List<Map> Maps => game.Maps;

        public static WorldPawns WorldPawns => game.worldPawns;

        public static TickManager TickManager => game.tickManager;
    }
}

namespace RimWorld.Planet
{
    public class WorldPawns
    {
        public readonly List<Pawn> AllPawnsAliveOrDead = new List<Pawn>();

        public IEnumerable<Pawn> AllPawnsAlive => AllPawnsAliveOrDead.Where(p => !p.Dead);
    }
}
