/*
 * Stand-in for the game's defs, def database and start: the Def classes that the mod reads,
 * DefDatabase, and PlayDataLoader, which loads the defs and keyed texts from the XML in Data/,
 * resolves the classes and defs that they name by string, binds the [DefOf] classes and then runs
 * every [StaticConstructorOnStartup] class, as the game does after the defs load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class Def
    {
        public string defName;

        public override string ToString() => defName;
    }

    public enum Traversability
    {
        Standable,
        PassThroughOnly,
        Impassable
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public Traversability passability;
        public List<CompProperties> comps = new List<CompProperties>();
        public List<VerbProperties> verbs = new List<VerbProperties>();
        public List<StatModifier> statBases = new List<StatModifier>();
        public ProjectileProperties projectile;
        public BuildingProperties building;
        // The game loads the icon from the def's texture; the stand-in has a blank one per def.
        public Texture2D uiIcon = new Texture2D(64, 64);
    }

    public class BuildingProperties
    {
        public ThingDef turretGunDef;
    }

    public class CompProperties
    {
        public Type compClass;
    }

    public class VerbProperties
    {
        public Type verbClass;
        public ThingDef defaultProjectile;
    }

    public class ProjectileProperties
    {
        public DamageDef damageDef;
        public int damageAmountBase = -1;
        public float explosionRadius;

        public int GetDamageAmount(Thing weapon)
        {
            return damageAmountBase >= 0 ? damageAmountBase : damageDef.defaultDamage;
        }
    }

    public class DamageDef : Def
    {
        public int defaultDamage;
    }

    public class SoundDef : Def
    {
    }

    public class JobDef : Def
    {
    }

    public static class DefDatabase<T> where T : Def
    {
        public static T GetNamedSilentFail(string defName)
        {
            return (T)PlayDataLoader.FindDef(typeof(T), defName);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public static class GenTypes
    {
        /// <summary>
        /// The game's own types and those of the loaded mods.
        /// </summary>
        public static IEnumerable<Type> AllTypes => PlayDataLoader.modAssemblies
            .Prepend(typeof(GenTypes).Assembly)
            .SelectMany(a => a.GetTypes());

        public static Type GetTypeInAnyAssembly(string typeName)
        {
            return AllTypes.FirstOrDefault(t => t.FullName == typeName)
                ?? AllTypes.FirstOrDefault(t => t.Name == typeName);
        }
    }

    public static class PlayDataLoader
    {
        internal static Assembly[] modAssemblies = new Assembly[0];
        internal static readonly List<Def> allDefs = new List<Def>();
        internal static readonly Dictionary<string, string> keyedTexts = new Dictionary<string, string>();

        public static bool Loaded { get; private set; }

        /// <summary>
        /// Loads the play data once, with the given mod assemblies loaded beside the game's.
        /// </summary>
        public static void LoadAllPlayData(params Assembly[] mods)
        {
            if (Loaded)
                return;
            Loaded = true;
            modAssemblies = mods;

            Assembly data = typeof(PlayDataLoader).Assembly;
            List<XElement> roots = data.GetManifestResourceNames()
                .Select(n => XDocument.Load(data.GetManifestResourceStream(n)).Root)
                .ToList();
            foreach (XElement text in roots.Where(r => r.Name == "LanguageData").SelectMany(r => r.Elements()))
                keyedTexts[text.Name.LocalName] = text.Value;

            // Every def is made before any is filled, so a def may name one that comes later.
            List<XElement> defNodes = roots.Where(r => r.Name == "Defs").SelectMany(r => r.Elements()).ToList();
            foreach (XElement node in defNodes)
            {
                Def def = (Def)Activator.CreateInstance(GenTypes.GetTypeInAnyAssembly(node.Name.LocalName));
                def.defName = node.Element("defName").Value;
                allDefs.Add(def);
            }
            for (int i = 0; i < defNodes.Count; i++)
                Fill(allDefs[i], defNodes[i]);

            foreach (Type defOf in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(DefOf), false)))
            {
                foreach (FieldInfo field in defOf.GetFields(BindingFlags.Public | BindingFlags.Static))
                    field.SetValue(null, FindDef(field.FieldType, field.Name));
            }

            foreach (Type type in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        internal static Def FindDef(Type type, string defName)
        {
            return allDefs.FirstOrDefault(d => type.IsInstanceOfType(d) && d.defName == defName);
        }

        private static void Fill(object obj, XElement node)
        {
            foreach (XElement child in node.Elements())
            {
                FieldInfo field = obj.GetType().GetField(child.Name.LocalName);
                if (field == null)
                    Log.Error("XML error: " + obj.GetType().Name + " has no field " + child.Name.LocalName);
                else
                    field.SetValue(obj, Read(child, field.FieldType));
            }
        }

        private static object Read(XElement node, Type type)
        {
            string className = (string)node.Attribute("Class");
            if (className != null)
                type = GenTypes.GetTypeInAnyAssembly(className);

            if (type == typeof(string))
                return node.Value;
            if (type == typeof(Type))
                return GenTypes.GetTypeInAnyAssembly(node.Value);
            if (type.IsEnum)
                return Enum.Parse(type, node.Value);
            if (type.IsPrimitive)
                return Convert.ChangeType(node.Value, type, CultureInfo.InvariantCulture);
            if (typeof(Def).IsAssignableFrom(type))
                return FindDef(type, node.Value);
            // Stats are written as <statDefName>value</statDefName>, as in the game's XML.
            if (type == typeof(List<StatModifier>))
            {
                return node.Elements().Select(e => new StatModifier
                {
                    stat = (StatDef)FindDef(typeof(StatDef), e.Name.LocalName),
                    value = float.Parse(e.Value, CultureInfo.InvariantCulture)
                }).ToList();
            }
            if (typeof(IList).IsAssignableFrom(type))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (XElement li in node.Elements("li"))
                    list.Add(Read(li, type.GetGenericArguments()[0]));
                return list;
            }

            object obj = Activator.CreateInstance(type);
            Fill(obj, node);
            return obj;
        }
    }

    public static class Translator
    {
        /// <summary>
        /// The keyed text loaded for this key, or the key itself where none is.
        /// </summary>
        public static string Translate(this string key)
        {
            return PlayDataLoader.keyedTexts.TryGetValue(key, out string text) ? text : key;
        }
    }

    public enum LogMessageType
    {
        Message,
        Warning,
        Error
    }

    public class LogMessage
    {
        public readonly LogMessageType type;
        public readonly string text;

        public LogMessage(LogMessageType type, string text)
        {
            this.type = type;
            this.text = text;
        }

        public override string ToString() => type + ": " + text;
    }

    /// <summary>
    /// Keeps every line it is given, so that what was logged can be read back.
    /// </summary>
    public static class Log
    {
        public static readonly List<LogMessage> Messages = new List<LogMessage>();

        public static void Message(string text) => Messages.Add(new LogMessage(LogMessageType.Message, text));
        public static void Warning(string text) => Messages.Add(new LogMessage(LogMessageType.Warning, text));
        public static void Error(string text) => Messages.Add(new LogMessage(LogMessageType.Error, text));
        public static void Clear() => Messages.Clear();
    }
}
