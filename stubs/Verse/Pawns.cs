/*
 * Stand-in for the game's pawns and combat helpers: Pawn with its trackers, stuns and stances,
 * Verb, radial and line-of-sight searches, Rand, text motes and the vanilla explosion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public class Pawn : ThingWithComps
    {
        public readonly Pawn_JobTracker jobs = new Pawn_JobTracker();
        public readonly Pawn_StanceTracker stances = new Pawn_StanceTracker();
        public readonly Pawn_ApparelTracker apparel = new Pawn_ApparelTracker();
        public readonly Pawn_PathFollower pather;
        public readonly Pawn_EquipmentTracker equipment;

        public Pawn()
        {
            pather = new Pawn_PathFollower(this);
            equipment = new Pawn_EquipmentTracker(this);
        }

        public Pawn_DrawTracker Drawer { get; } = new Pawn_DrawTracker();
        /// <summary>
        /// Set directly here; in the game it is worked out from the pawn's health.
        /// </summary>
        public bool Downed { get; set; }
        public Job CurJob => jobs.curJob;
    }

    public class Pawn_EquipmentTracker
    {
        private readonly Pawn pawn;
        public ThingWithComps Primary;

        public Pawn_EquipmentTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>
        /// Equips the weapon, so that its verbs fire from this pawn.
        /// </summary>
        public void AddEquipment(ThingWithComps newEq)
        {
            Primary = newEq;
            foreach (Verb verb in newEq.GetComp<CompEquippable>().AllVerbs)
                verb.caster = pawn;
        }
    }

    public class Pawn_DrawTracker
    {
        public readonly PawnLeaner leaner = new PawnLeaner();
    }

    public class PawnLeaner
    {
        // The game works this out from the pawn's shooting stance; here it is set directly.
        public Vector3 LeanOffset;
    }

    public class Pawn_StanceTracker
    {
        public readonly StunHandler stunner = new StunHandler();
        public Stance curStance;

        public void SetStance(Stance newStance) => curStance = newStance;
    }

    public class StunHandler
    {
        public int StunTicksLeft { get; private set; }

        /// <summary>
        /// Only the tick count is kept; the game also uses the instigator and the flags for the
        /// battle log, the stun mote and the pawn's turning.
        /// </summary>
        public void StunFor(int ticks, Thing instigator, bool addBattleLog = true, bool showMote = true, bool disableRotation = false)
        {
            StunTicksLeft = Math.Max(StunTicksLeft, ticks);
        }
    }

    public abstract class Stance
    {
    }

    public class Stance_Cooldown : Stance
    {
        public readonly int ticksLeft;
        public readonly LocalTargetInfo focusTarg;
        public readonly Verb verb;

        public Stance_Cooldown(int ticks, LocalTargetInfo focusTarg, Verb verb)
        {
            ticksLeft = ticks;
            this.focusTarg = focusTarg;
            this.verb = verb;
        }
    }

    public abstract class Verb
    {
        public VerbProperties verbProps;
        public Thing caster;
        public ThingWithComps EquipmentSource;
        public Action castCompleteCallback;
        public LocalTargetInfo currentTarget;

        public Pawn CasterPawn => caster as Pawn;

        /// <summary>
        /// Fires the burst, here a single shot, then reports the burst complete.
        /// </summary>
        public virtual void WarmupComplete()
        {
            TryCastShot();
            castCompleteCallback?.Invoke();
        }

        public abstract bool TryCastShot();
    }

    public static class GenRadial
    {
        /// <summary>
        /// Each thing is tested only by its Position, so a building of several cells counts only if
        /// that cell is in range; the game checks every cell in the radius.
        /// </summary>
        public static IEnumerable<Thing> RadialDistinctThingsAround(IntVec3 center, Map map, float radius, bool useCenter)
        {
            return map.listerThings.AllThings
                .Where(t => (t.Position - center).LengthHorizontalSquared <= radius * radius
                    && (useCenter || t.Position != center))
                .ToList();
        }
    }

    public static class GenSight
    {
        /// <summary>
        /// False when an impassable thing stands on a cell of the line strictly between the ends.
        /// </summary>
        public static bool LineOfSight(IntVec3 start, IntVec3 end, Map map)
        {
            int steps = Math.Max(Math.Abs(end.x - start.x), Math.Abs(end.z - start.z));
            for (int i = 1; i < steps; i++)
            {
                float t = (float)i / steps;
                IntVec3 cell = new IntVec3(
                    (int)Math.Round(start.x + (end.x - start.x) * t), 0,
                    (int)Math.Round(start.z + (end.z - start.z) * t));
                if (cell.Impassable(map))
                    return false;
            }
            return true;
        }
    }

    public static class Rand
    {
        /// <summary>
        /// Unseeded, so unlike the game's Rand it can't be seeded or pushed and popped for
        /// repeatable draws.
        /// </summary>
        private static readonly System.Random random = new System.Random();

        public static float Value => (float)random.NextDouble();

        public static Vector2 InsideUnitCircle
        {
            get
            {
                Vector2 v;
                do
                {
                    v = new Vector2(Value * 2f - 1f, Value * 2f - 1f);
                }
                while (v.magnitude > 1f);
                return v;
            }
        }
    }

    public static class MoteMaker
    {
        /// <summary>
        /// The texts thrown so far; the stand-in draws nothing.
        /// </summary>
        public static readonly List<string> ThrownTexts = new List<string>();

        public static void ThrowText(Vector3 loc, Map map, string text, float timeBeforeStartFadeout = -1f)
        {
            ThrownTexts.Add(text);
        }
    }

    public static class GenExplosion
    {
        public static void DoExplosion(IntVec3 center, Map map, float radius, DamageDef damType, Thing instigator,
            int damAmount = -1, float armorPenetration = -1f)
        {
            DoExplosion(center, map, radius, damType, instigator, damAmount, armorPenetration, null);
        }

        /// <summary>
        /// The game spawns an explosion that deals its damage over later ticks, with sound and
        /// fire; here damage is taken at once, and the instigator, armour and later arguments go
        /// unused.
        /// </summary>
        public static void DoExplosion(IntVec3 center, Map map, float radius, DamageDef damType, Thing instigator,
            int damAmount, float armorPenetration, SoundDef explosionSound, ThingDef weapon = null,
            ThingDef projectile = null, Thing intendedTarget = null, ThingDef postExplosionSpawnThingDef = null,
            float postExplosionSpawnChance = 0f, int postExplosionSpawnThingCount = 1,
            bool applyDamageToExplosionCellsNeighbors = false, float chanceToStartFire = 0f, bool damageFalloff = false)
        {
            Log.Message($"Vanilla explosion at {center}, radius {radius}, damage {damAmount}");
            DamageThingsAround(center, map, radius, damType, damAmount);
        }

        /// <summary>
        /// Takes the damage from every thing in the radius; a negative amount means the damage
        /// def's default.
        /// </summary>
        internal static void DamageThingsAround(IntVec3 center, Map map, float radius, DamageDef damType, int damAmount)
        {
            int amount = damAmount >= 0 ? damAmount : damType.defaultDamage;
            foreach (Thing thing in GenRadial.RadialDistinctThingsAround(center, map, radius, true))
                thing.HitPoints -= amount;
        }
    }
}

namespace Verse.AI
{
    public enum JobCondition
    {
        None,
        Succeeded,
        Incompletable,
        InterruptForced
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public class ThinkNode
    {
    }

    public class Pawn_JobTracker
    {
        public Job curJob;

        public void StopAll() => curJob = null;

        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None, ThinkNode jobGiver = null,
            bool resumeCurJobAfterwards = false, bool cancelBusyStances = true)
        {
            // Only curJob changes; the game also ends the old job and starts the new job's driver.
            curJob = newJob;
        }

        public void EndCurrentJob(JobCondition condition, bool startNewJob = true, bool canReturnToPool = true)
        {
            curJob = null;
        }
    }

    public class Pawn_PathFollower
    {
        private readonly Pawn pawn;
        public bool Moving;
        public IntVec3 nextCell;

        public Pawn_PathFollower(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public void StopDead() => Moving = false;
        public void ResetToCurrentPosition() => nextCell = pawn.Position;
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        /// <summary>
        /// The sounds played so far; the stand-in has no audio.
        /// </summary>
        public static readonly List<SoundDef> PlayedOneShots = new List<SoundDef>();

        public static void PlayOneShot(this SoundDef soundDef, TargetInfo info) => PlayedOneShots.Add(soundDef);
    }
}

namespace Verse.AI.Group
{
    /// <summary>
    /// The mod imports this namespace but uses none of it; the type only makes it exist.
    /// </summary>
    public class Lord
    {
    }
}
