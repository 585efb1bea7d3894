/*
 * Stand-in for the game (Verse, RimWorld, RimWorld.Planet): a game with its tick manager, world
 * and world components, game components, one map with spawned pawns in rooms, the calendar,
 * messages, saving and loading a game, and the frame loop (Root.Frame).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace Verse.AI { public class Job { } }

namespace RimWorld
{
    /// <summary>
    /// Time, saving and ticking are simpler here than in the game. Saving keeps only the tick
    /// counts, the next thing id, world-component data and the spawned pawns. Each frame advances a
    /// playing game by exactly one tick, whereas the game ticks by its speed setting and not at all
    /// while paused. The game's Quadrum also has an Undefined value, which this enum lacks.
    /// </summary>
    public enum Quadrum { Aprimay, Jugust, Septober, Decembary }

    public static class GenDate
    {
        public const int TicksPerHour = 2500, TicksPerDay = 60000, HoursPerDay = 24, DaysPerQuadrum = 15;
        public const int TicksPerQuadrum = TicksPerDay * DaysPerQuadrum, TicksPerYear = TicksPerQuadrum * 4;
        /// <summary>
        /// The longitude arguments of these date methods are ignored here; the game first shifts
        /// the ticks by a local offset worked out from the longitude, so dates agree with the
        /// game's only at longitude zero.
        /// </summary>
        public static int Year(long absTicks, float longitude) => 5500 + (int)(absTicks / TicksPerYear);
        public static RimWorld.Quadrum Quadrum(long absTicks, float longitude) => (RimWorld.Quadrum)(absTicks / TicksPerQuadrum % 4);
        public static int DayOfQuadrum(long absTicks, float longitude) => (int)(absTicks / TicksPerDay % DaysPerQuadrum) + 1;
        public static int DaysPassedAt(int gameTicks) => gameTicks / TicksPerDay;
    }

    public class Faction
    {
        public string name;
        public Faction(string name) { this.name = name; }
        public static Faction OfPlayer { get; } = new Faction("Colony");
        /// <summary>Host's faction for pawns that are not the player's.</summary>
        public static Faction Visitors { get; } = new Faction("Visitors");
    }

    public static class PawnsFinder
    {
        /// <summary>
        /// Only the current map and only player-faction pawns are used here; the game gathers the
        /// free colonists of every map.
        /// </summary>
        public static List<Pawn> AllMaps_FreeColonists =>
            Current.Game?.CurrentMap?.mapPawns.AllPawnsSpawned.Where(p => p.Faction == Faction.OfPlayer).ToList() ?? new List<Pawn>();
    }

    public class MessageTypeDef { public string defName; }

    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput = new MessageTypeDef { defName = "RejectInput" };
        public static MessageTypeDef CautionInput = new MessageTypeDef { defName = "CautionInput" };
        public static MessageTypeDef PositiveEvent = new MessageTypeDef { defName = "PositiveEvent" };
        public static MessageTypeDef SilentInput = new MessageTypeDef { defName = "SilentInput" };
        public static MessageTypeDef TaskCompletion = new MessageTypeDef { defName = "TaskCompletion" };
    }

    public class PlaySettings
    {
        /// <summary>Draws the row of toggles at the bottom right; the game's own toggles are left out.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoPlaySettingsGlobalControls(WidgetRow row, bool worldView) { }
    }
}

namespace RimWorld.Planet
{
    public class World
    {
        public List<WorldComponent> components = new List<WorldComponent>();
        public WorldPawns worldPawns = new WorldPawns();

        public World()
        {
            foreach (Type t in LoadedModManager.AllModTypes.Where(t => typeof(WorldComponent).IsAssignableFrom(t) && !t.IsAbstract))
                components.Add((WorldComponent)Activator.CreateInstance(t, this));
        }

        public T GetComponent<T>() where T : WorldComponent => components.OfType<T>().FirstOrDefault();
    }

    public abstract class WorldComponent : IExposable
    {
        public World world;
        protected WorldComponent(World world) { this.world = world; }
        public virtual void ExposeData() { }
    }

    public class WorldPawns
    {
        public List<Pawn> AllPawnsAliveOrDead = new List<Pawn>();
    }
}

namespace Verse
{
    public enum ProgramState { Entry, MapInitializing, Playing }

    public static class Current
    {
        public static Game Game;
        public static ProgramState ProgramState = ProgramState.Entry;
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game?.tickManager;
        public static World World => Current.Game?.World;
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static WindowStack WindowStack => UIRoot.windows;
        public static WorldPawns WorldPawns => Current.Game?.World?.worldPawns;
        public static PlaySettings PlaySettings => Current.Game?.playSettings;
    }

    public class TickManager
    {
        internal int ticksGame;
        /// <summary>Absolute tick at which this game started: the chosen starting quadrum's first day.</summary>
        public int gameStartAbsTick;
        public int TicksGame => ticksGame;
        public int TicksAbs => ticksGame + gameStartAbsTick;
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentUpdate() { }
        public virtual void FinalizeInit() { }
        public virtual void ExposeData() { }
    }

    public class Game : IExposable
    {
        public TickManager tickManager = new TickManager();
        public PlaySettings playSettings = new PlaySettings();
        public World World;
        public Map CurrentMap;
        public List<GameComponent> components = new List<GameComponent>();
        private int nextThingID = 1;

        public Game()
        {
            foreach (Type t in LoadedModManager.AllModTypes.Where(t => typeof(GameComponent).IsAssignableFrom(t) && !t.IsAbstract))
                components.Add((GameComponent)Activator.CreateInstance(t, this));
        }

        public int GetNextThingID() => nextThingID++;

        /// <summary>Starts a new game with a world and an empty map, in the given starting quadrum of the first year.</summary>
        public static Game InitNewGame(Quadrum startingQuadrum = Quadrum.Aprimay)
        {
            var game = new Game();
            game.tickManager.gameStartAbsTick = (int)startingQuadrum * GenDate.TicksPerQuadrum;
            Current.Game = game;
            Current.ProgramState = ProgramState.MapInitializing;
            game.World = new World();
            game.CurrentMap = new Map();
            game.FinalizeInit();
            return game;
        }

        private void FinalizeInit()
        {
            foreach (GameComponent c in components) c.FinalizeInit();
            Current.ProgramState = ProgramState.Playing;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.ticksGame, "ticksGame");
            Scribe_Values.Look(ref tickManager.gameStartAbsTick, "gameStartAbsTick");
            Scribe_Values.Look(ref nextThingID, "nextThingID", 1);
            if (Scribe.mode == LoadSaveMode.LoadingVars) { World = new World(); CurrentMap = new Map(); }
            XElement worldNode = Scribe.mode == LoadSaveMode.Saving ? new XElement("world") : Scribe.curNode?.Element("world");
            foreach (WorldComponent c in World.components)
            {
                XElement node = Scribe.mode == LoadSaveMode.Saving ? new XElement(c.GetType().Name) : worldNode?.Element(c.GetType().Name);
                if (node == null && Scribe.mode != LoadSaveMode.PostLoadInit) continue;
                Scribe.Within(node, c.ExposeData);
                if (Scribe.mode == LoadSaveMode.Saving) worldNode.Add(node);
            }
            if (Scribe.mode == LoadSaveMode.Saving) Scribe.curNode.Add(worldNode);
            Scribe_Collections.Look(ref CurrentMap.mapPawns.pawns, "pawns", LookMode.Deep);
        }

        public void SaveGame(string path)
        {
            var root = new XElement("savegame");
            Scribe.Run(LoadSaveMode.Saving, root, ExposeData);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            root.Save(path);
        }

        public static Game LoadGame(string path)
        {
            XElement root = XDocument.Load(path).Root;
            var game = new Game();
            Current.Game = game;
            Current.ProgramState = ProgramState.MapInitializing;
            Scribe.Run(LoadSaveMode.LoadingVars, root, game.ExposeData);
            Scribe.Run(LoadSaveMode.PostLoadInit, root, game.ExposeData);
            game.FinalizeInit();
            return game;
        }
    }

    /// <summary>The host's frame loop.</summary>
    public static class Root
    {
        public static void Frame()
        {
            Game game = Current.Game;
            if (game != null && Current.ProgramState == ProgramState.Playing)
            {
                game.tickManager.ticksGame++;
                foreach (GameComponent c in game.components) c.GameComponentUpdate();
            }
            UIRoot.OnGUI();
        }

        /// <summary>Game time passes by the given ticks, a frame for each in-game hour.</summary>
        public static void PassTime(int ticks)
        {
            for (; ticks > 0; ticks -= GenDate.TicksPerHour)
            {
                Current.Game.tickManager.ticksGame += Math.Min(ticks, GenDate.TicksPerHour) - 1;
                Frame();
            }
        }
    }

    public class Map
    {
        public MapPawns mapPawns = new MapPawns();

        /// <summary>Host's part: spawns a humanlike pawn, in the named room or outdoors.</summary>
        public Pawn SpawnPawn(string name, string roomRole, Faction faction)
        {
            var p = new Pawn { LabelShort = name, thingIDNumber = Current.Game.GetNextThingID(), Faction = faction, roomRole = roomRole };
            mapPawns.pawns.Add(p);
            return p;
        }
    }

    public class MapPawns
    {
        internal List<Pawn> pawns = new List<Pawn>();
        public List<Pawn> AllPawnsSpawned => pawns;
    }

    public class ThingDef { public string defName; }

    public class Thing
    {
        public ThingDef def = new ThingDef();
        public int thingIDNumber;
        /// <summary>
        /// Uses the def's defName; the game builds the label from the def's label.
        /// </summary>
        public virtual string Label => def.defName;
    }

    public class RaceProperties { public bool Humanlike = true; }

    public class Pawn : Thing, IExposable
    {
        public string LabelShort;
        public Faction Faction;
        public RaceProperties RaceProps = new RaceProperties();
        internal string roomRole;
        public override string Label => LabelShort;

        public void ExposeData()
        {
            Scribe_Values.Look(ref LabelShort, "name");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref roomRole, "room");
            bool colonist = Faction == Faction.OfPlayer;
            Scribe_Values.Look(ref colonist, "colonist", true);
            Faction = colonist ? Faction.OfPlayer : Faction.Visitors;
        }
    }

    public class RoomRoleDef
    {
        public string label;
        public TaggedString LabelCap => string.IsNullOrEmpty(label) ? label : char.ToUpper(label[0]) + label.Substring(1);
    }

    public class Room
    {
        public RoomRoleDef Role;
        public bool PsychologicallyOutdoors;
        public List<Thing> ContainedAndAdjacentThings = new List<Thing>();
    }

    public enum RegionType { Normal = 1, Set_All = 255 }

    public static class RegionAndRoomQuery
    {
        /// <summary>A spawned pawn's room, or null outdoors and off the map.</summary>
        public static Room GetRoom(Thing thing, RegionType allowedRegionTypes = RegionType.Set_All)
        {
            var p = thing as Pawn;
            // Each call makes a new Room, so two pawns in the same room never get the same Room
            // object, unlike the game; and where the game gives an outdoor room, this gives null.
            if (p?.roomRole == null || Find.CurrentMap?.mapPawns.pawns.Contains(p) != true) return null;
            return new Room { Role = new RoomRoleDef { label = p.roomRole } };
        }
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
    }

    public static class Messages
    {
        public static readonly List<string> Live = new List<string>();
        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            Live.Add(text);
            // Also echoed to the console; historical is ignored, and nothing is shown on a screen.
            Console.WriteLine($"[Message {def.defName}] {text}");
        }
    }

    public static class ContentFinder<T> where T : class
    {
        public static T Get(string itemPath, bool reportFailure = true) =>
            typeof(T) == typeof(Texture2D) ? new Texture2D(itemPath) as T : null;
    }

    public static class BaseContent
    {
        public static readonly Texture2D BadTex = new Texture2D("BadTex");
    }
}
