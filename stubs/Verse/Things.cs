/*
 * Stand-in for the game's things and maps: Thing, ThingWithComps and its comps, ThingMaker,
 * GenSpawn, Map, cells and targets, saving through Scribe, gizmos and graphics. A map is a plain
 * list of its spawned things; cells are looked up by scanning it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public class Thing : IExposable
    {
        public ThingDef def;
        /// <summary>
        /// HitPoints start at a fixed 100 in this stub, while RimWorld sets them from the def's
        /// maximum when the thing is made.
        /// </summary>
        public int HitPoints = 100;
        private Map mapInt;
        private Faction factionInt;
        private bool destroyed;

        public IntVec3 Position { get; set; }
        public Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyed;
        public Faction Faction => factionInt;
        public Vector3 DrawPos => Position.ToVector3Shifted();

        public void SetFaction(Faction newFaction) => factionInt = newFaction;

        public virtual void PostMake()
        {
        }

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.listerThings.AllThings.Add(this);
        }

        public virtual void Destroy()
        {
            mapInt?.listerThings.AllThings.Remove(this);
            mapInt = null;
            destroyed = true;
        }

        public virtual void Tick()
        {
        }

        public virtual void ExposeData()
        {
        }

        public virtual IEnumerable<Gizmo> GetGizmos()
        {
            yield break;
        }

        public virtual IEnumerable<StatDrawEntry> SpecialDisplayStats()
        {
            yield break;
        }
    }

    public class ThingWithComps : Thing
    {
        private readonly List<ThingComp> comps = new List<ThingComp>();

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public override void PostMake()
        {
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comps.Add(comp);
                comp.Initialize(props);
            }
        }
    }

    public class Building : ThingWithComps
    {
    }

    public abstract class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;

        public virtual void Initialize(CompProperties props) => this.props = props;
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp => (thing as ThingWithComps)?.GetComp<T>();
    }

    /// <summary>
    /// Makes one verb for each of the gun def's verb properties, with the gun as its source.
    /// </summary>
    public class CompEquippable : ThingComp
    {
        public List<Verb> AllVerbs { get; } = new List<Verb>();

        public override void Initialize(CompProperties props)
        {
            base.Initialize(props);
            foreach (VerbProperties verbProps in parent.def.verbs)
            {
                Verb verb = (Verb)Activator.CreateInstance(verbProps.verbClass);
                verb.verbProps = verbProps;
                verb.EquipmentSource = parent;
                AllVerbs.Add(verb);
            }
        }
    }

    public static class ThingMaker
    {
        /// <summary>
        /// The stuff argument is ignored in this stub, unlike RimWorld, which gives the made thing
        /// that material.
        /// </summary>
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, bool respawningAfterLoad = false)
        {
            newThing.Position = loc;
            newThing.SpawnSetup(map, respawningAfterLoad);
            return newThing;
        }
    }

    public class Map
    {
        public readonly IntVec3 Size;
        public readonly ListerThings listerThings = new ListerThings();

        public Map(int sizeX, int sizeZ)
        {
            Size = new IntVec3(sizeX, 1, sizeZ);
        }

        public IEnumerable<Thing> ThingsAt(IntVec3 c) => listerThings.AllThings.Where(t => t.Position == c);
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x;
        public int y;
        public int z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public int LengthHorizontalSquared => x * x + z * z;

        public float DistanceTo(IntVec3 other) => (float)Math.Sqrt((this - other).LengthHorizontalSquared);
        public Vector3 ToVector3() => new Vector3(x, y, z);
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public bool Equals(IntVec3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is IntVec3 other && Equals(other);
        public override int GetHashCode() => (x * 397 ^ y) * 397 ^ z;
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public static class GenGrid
    {
        public static IntVec3 ToIntVec3(this Vector3 v) => new IntVec3((int)Math.Floor(v.x), 0, (int)Math.Floor(v.z));

        public static bool InBounds(this IntVec3 c, Map map)
        {
            return c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;
        }

        public static bool Impassable(this IntVec3 c, Map map)
        {
            return map.ThingsAt(c).Any(t => t.def.passability == Traversability.Impassable);
        }

        public static bool Standable(this IntVec3 c, Map map)
        {
            return c.InBounds(map) && map.ThingsAt(c).All(t => t.def.passability == Traversability.Standable);
        }
    }

    public struct LocalTargetInfo
    {
        private readonly Thing thingInt;
        private readonly IntVec3 cellInt;

        public LocalTargetInfo(Thing thing)
        {
            thingInt = thing;
            cellInt = IntVec3.Invalid;
        }

        public LocalTargetInfo(IntVec3 cell)
        {
            thingInt = null;
            cellInt = cell;
        }

        public static LocalTargetInfo Invalid => new LocalTargetInfo(IntVec3.Invalid);
        public Thing Thing => thingInt;
        public IntVec3 Cell => thingInt != null ? thingInt.Position : cellInt;
        public bool IsValid => thingInt != null || cellInt != IntVec3.Invalid;

        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);
    }

    public struct TargetInfo
    {
        public readonly IntVec3 Cell;
        public readonly Map Map;

        public TargetInfo(IntVec3 cell, Map map)
        {
            Cell = cell;
            Map = map;
        }
    }

    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars
    }

    /// <summary>
    /// Saves one exposable to an XML file and loads it back, each value under its own key.
    /// </summary>
    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement curNode;

        public static void SaveState(string filePath, IExposable exposable)
        {
            curNode = new XElement("savegame");
            mode = LoadSaveMode.Saving;
            exposable.ExposeData();
            mode = LoadSaveMode.Inactive;
            curNode.Save(filePath);
        }

        public static void LoadState(string filePath, IExposable exposable)
        {
            curNode = XElement.Load(filePath);
            mode = LoadSaveMode.LoadingVars;
            exposable.ExposeData();
            mode = LoadSaveMode.Inactive;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // As in the game, a value equal to its default is not written.
                if (!Equals(value, defaultValue))
                    Scribe.curNode.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement node = Scribe.curNode.Element(label);
                value = node == null
                    ? defaultValue
                    : (T)Convert.ChangeType(node.Value, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    public abstract class Gizmo
    {
    }

    public class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
    }

    /// <summary>
    /// A click runs the action.
    /// </summary>
    public class Command_Action : Command
    {
        public Action action;
    }

    public class Graphic
    {
        public string path;
        public Vector2 drawSize = Vector2.one;
    }
}
