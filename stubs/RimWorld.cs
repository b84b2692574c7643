/*
 * Stand-in for the RimWorld namespace parts that the mod uses: factions, stats and their display
 * rows, [DefOf] classes bound when the defs load, apparel and the stun comp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace RimWorld
{
    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction();
    }

    public class StatDef : Def
    {
        public float defaultBaseValue;
    }

    public class StatCategoryDef : Def
    {
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public static class StatExtension
    {
        /// <summary>
        /// The stat's base value from the thing's def, or the stat's default where the def sets none.
        /// </summary>
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true, int cacheStaleAfterTicks = -1)
        {
            StatModifier modifier = thing.def.statBases.FirstOrDefault(m => m.stat == stat);
            return modifier != null ? modifier.value : stat.defaultBaseValue;
        }
    }

    public class StatDrawEntry
    {
        public StatCategoryDef category;

        public StatDrawEntry(StatCategoryDef category, string label, string valueString, string reportText, int displayPriorityWithinCategory)
        {
            this.category = category;
            LabelCap = label;
            ValueString = valueString;
            ReportText = reportText;
            DisplayPriorityWithinCategory = displayPriorityWithinCategory;
        }

        public string LabelCap { get; }
        public string ValueString { get; }
        public string ReportText { get; }
        public int DisplayPriorityWithinCategory { get; }
    }

    /// <summary>
    /// Each public static field of a class marked so gets the loaded def of its own name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }

    [DefOf]
    public static class StatCategoryDefOf
    {
        public static StatCategoryDef Weapon_Ranged;
    }

    [DefOf]
    public static class JobDefOf
    {
        public static JobDef Goto;
    }

    [DefOf]
    public static class DamageDefOf
    {
        public static DamageDef Bomb;
    }

    public class Apparel : ThingWithComps
    {
    }

    public class Pawn_ApparelTracker
    {
        public readonly List<Apparel> WornApparel = new List<Apparel>();

        public void Wear(Apparel newApparel) => WornApparel.Add(newApparel);
    }

    public class CompStunnable : ThingComp
    {
        public StunHandler StunHandler { get; } = new StunHandler();
    }
}
