/*
 * Lets exotic weapons pay a per-shot light cost. GetLightCost reads the cost from a stat, and the
 * shot is then checked and paid from a worn lantern for pawns or from the turret's own light
 * storage for turrets. Lantern light is read and written through reflection on a private field.
 * Turret storage is read directly and charged through UseLight, and connected distributors are
 * signalled when it runs short. When a shot can't be paid, the feedback methods show text, play a
 * sound and pause the shooter, and non-player pawns are also sent to a cell farther from a pawn
 * target.
 */
using System;
using System.Reflection;
using ASEL;
using CombatExtended;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;

namespace MonolynCEPatch
{
    /// <summary>
    /// Helpers for using ASEL's "Light" resource as a per-shot cost for exotic CE weapons.
    ///
    /// Pawns: consume from the worn ASEL lantern (CompLightStorageLantern) through its
    /// private currentLight field.
    ///
    /// Buildings (exotic turrets): consume from CompLightStorage via UseLight, signalling
    /// connected distributors when the storage is short.
    /// </summary>
    public static class LightCostUtility
    {
        /// <summary>
        /// Each cached member is paired with a resolved flag that is set before the lookup, so a
        /// lookup that finds nothing runs only once and its null result is kept.
        /// </summary>
        private static FieldInfo _lanternCurrentLightField;
        private static bool _lanternFieldResolved;
        private static FieldInfo _storageCurrentLightField;
        private static bool _storageFieldResolved;

        private static MethodInfo _findLightCompMethod;
        private static bool _findLightCompResolved;
        private static StatDef _lightCostStat;
        private static bool _lightCostStatResolved;
        private static SoundDef _noLightSound;
        private static bool _noLightSoundResolved;

        /// <summary>
        /// Accessor for the lantern's private currentLight field.
        /// </summary>
        public static FieldInfo LanternCurrentLightField
        {
            get
            {
                if (!_lanternFieldResolved)
                {
                    _lanternFieldResolved = true;
                    _lanternCurrentLightField = AccessTools.Field(typeof(CompLightStorageLantern), "currentLight");
                }
                return _lanternCurrentLightField;
            }
        }

        /// <summary>
        /// Accessor for the storage's currentLight field.
        /// </summary>
        public static FieldInfo StorageCurrentLightField
        {
            get
            {
                if (!_storageFieldResolved)
                {
                    _storageFieldResolved = true;
                    _storageCurrentLightField = AccessTools.Field(typeof(CompLightStorage), "currentLight");
                }
                return _storageCurrentLightField;
            }
        }

        /// <summary>
        /// The "lightCostToUse" StatDef, or null if it is not defined.
        /// </summary>
        public static StatDef LightCostStat
        {
            get
            {
                if (!_lightCostStatResolved)
                {
                    _lightCostStatResolved = true;
                    // GetNamedSilentFail gives null without an error when no such def exists, and
                    // GetLightCost then returns 0 for every weapon.
                    _lightCostStat = DefDatabase<StatDef>.GetNamedSilentFail("lightCostToUse");
                }
                return _lightCostStat;
            }
        }

        private static SoundDef NoLightSound
        {
            get
            {
                if (!_noLightSoundResolved)
                {
                    _noLightSoundResolved = true;
                    // If the sound def is missing this stays null, and both feedback methods skip
                    // the sound.
                    _noLightSound = DefDatabase<SoundDef>.GetNamedSilentFail("MNNoLight");
                }
                return _noLightSound;
            }
        }

        /// <summary>
        /// Finds the pawn's worn ASEL lantern, if any.
        /// </summary>
        public static CompLightStorageLantern FindLanternComp(Pawn pawn)
        {
            // A pawn with no apparel tracker can't wear a lantern, so null is returned before any
            // lookup.
            if (pawn == null || pawn.apparel == null)
            {
                return null;
            }

            if (!_findLightCompResolved)
            {
                _findLightCompResolved = true;
                // The helper on MonolynUtility is looked up once. If it isn't found, every call
                // goes straight to the apparel scan below.
                _findLightCompMethod = AccessTools.Method(
                    typeof(MonolynUtility),
                    "FindLightComp",
                    new Type[] { typeof(Pawn) });
            }

            if (_findLightCompMethod != null)
            {
                try
                {
                    // Whatever the helper returns is used as-is, including null. The scan below
                    // runs only when the method is missing or its invocation throws, and the empty
                    // catch swallows the exception.
                    return _findLightCompMethod.Invoke(null, new object[] { pawn }) as CompLightStorageLantern;
                }
                catch
                {
                }
            }

            // Fallback: scan worn apparel directly
            var wornApparel = pawn.apparel?.WornApparel;
            if (wornApparel == null)
            {
                return null;
            }

            // Returns the lantern comp of the first worn item that has one, in WornApparel order.
            for (int i = 0; i < wornApparel.Count; i++)
            {
                var comp = wornApparel[i].GetComp<CompLightStorageLantern>();
                if (comp != null)
                {
                    return comp;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the per-shot light cost from the weapon's lightCostToUse stat, floored to a whole
        /// number. Returns 0 when the weapon is not configured with a cost.
        /// </summary>
        public static int GetLightCost(Thing weapon)
        {
            if (weapon == null)
            {
                return 0;
            }

            var lightCostStat = LightCostStat;
            if (lightCostStat == null)
            {
                return 0;
            }

            var value = weapon.GetStatValue(lightCostStat);
            // A zero or negative stat value means the weapon has no cost.
            if (value <= 0f)
            {
                return 0;
            }

            // Flooring drops the fraction: 2.7 costs 2, and 0.5 floors to 0, so that weapon fires
            // for free.
            return (int)Math.Floor(value);
        }

        /// <summary>
        /// True if the pawn's lantern currently holds at least `cost` light.
        /// </summary>
        public static bool HasEnoughPawnLight(Pawn pawn, int cost)
        {
            // A zero cost always passes, even for a pawn with no lantern. A positive cost fails
            // when the lantern or its field can't be found.
            if (cost <= 0)
            {
                return true;
            }
            var lantern = FindLanternComp(pawn);
            var field = LanternCurrentLightField;
            if (lantern == null || field == null)
            {
                return false;
            }
            // The field value is unboxed as float and compared with the integer cost, so 2.5 light
            // covers a cost of 2 but not a cost of 3.
            return (float)field.GetValue(lantern) >= cost;
        }

        /// <summary>
        /// Attempts to deduct `cost` light from the pawn's lantern by writing its private
        /// currentLight field.
        /// </summary>
        /// <returns>True if the cost was paid, false if the pawn had insufficient light.</returns>
        public static bool TryConsumePawnLight(Pawn pawn, int cost)
        {
            if (cost <= 0)
            {
                return true;
            }

            var lantern = FindLanternComp(pawn);
            var field = LanternCurrentLightField;
            if (lantern == null || field == null)
            {
                return false;
            }

            // The check is repeated so this method also works without a prior HasEnoughPawnLight
            // call. When light is short, nothing is written.
            float current = (float)field.GetValue(lantern);
            if (current < cost)
            {
                return false;
            }

            // Writes the reduced value straight into the private field: 5.5 light minus a cost of
            // 2 leaves 3.5. The clamp keeps the stored value from going below zero.
            field.SetValue(lantern, Math.Max(0f, current - cost));
            return true;
        }

        /// <summary>
        /// Asks the light distributors connected to the turret's receiver to distribute now.
        /// </summary>
        public static void SignalDistributorsToDistribute(Thing turret)
        {
            // Things without comps, or without a CompLightReceiver, are left alone.
            if (turret is not ThingWithComps thingWithComps)
            {
                return;
            }
            var receiver = thingWithComps.GetComp<CompLightReceiver>();
            receiver?.SignalDistributorsToDistribute();
        }

        /// <summary>
        /// True if the turret's CompLightStorage has at least `cost` light right now.
        /// Non-ASEL turrets return true unconditionally (no storage, nothing to gate).
        /// </summary>
        public static bool HasEnoughTurretLight(Thing turret, int cost)
        {
            if (cost <= 0)
            {
                return true;
            }
            // Only things that carry a CompLightStorage are gated. Any other caster passes, so its
            // shot is free.
            if (turret is not ThingWithComps thingWithComps)
            {
                return true;
            }
            var storage = thingWithComps.GetComp<CompLightStorage>();
            if (storage == null)
            {
                return true;
            }
            return storage.currentLight >= cost;
        }

        /// <summary>
        /// Deducts `cost` light from a turret's CompLightStorage. If the storage is short, the
        /// connected distributors are signalled once and the storage is checked again.
        /// </summary>
        /// <returns>True if cost was paid, false if the turret had insufficient light.</returns>
        public static bool TryConsumeTurretLight(Thing turret, int cost)
        {
            if (cost <= 0)
            {
                return true;
            }
            if (turret is not ThingWithComps thingWithComps)
            {
                return true;
            }
            var storage = thingWithComps.GetComp<CompLightStorage>();
            if (storage == null)
            {
                return true;
            }

            // When light is short, distributors are signalled once and currentLight is read again.
            // The cost is paid only if the store already meets it at the second check; otherwise
            // false is returned and nothing is deducted.
            if (storage.currentLight < cost)
            {
                var receiver = thingWithComps.GetComp<CompLightReceiver>();
                if (receiver != null)
                {
                    receiver.SignalDistributorsToDistribute();
                }
                if (storage.currentLight < cost)
                {
                    return false;
                }
            }

            // UseLight is reached only after a check has passed, so the storage holds at least the
            // cost at that moment.
            storage.UseLight(cost);
            return true;
        }

        /// <summary>
        /// Feedback for a pawn that fired an exotic weapon without enough ASEL light: floating
        /// "insufficient light" text, a warning sound, a short cooldown stance, and for
        /// non-player pawns a move away from a pawn target.
        /// </summary>
        public static void DoInsufficientLightFeedbackPawn(Pawn casterPawn, LocalTargetInfo currentTarget, Verb verb)
        {
            if (casterPawn == null)
            {
                return;
            }

            // The text mote is wrapped in try/catch so that an exception there doesn't stop the
            // sound and cooldown that follow.
            try
            {
                MoteMaker.ThrowText(casterPawn.DrawPos, casterPawn.Map, "TextMote_InsufficientLight".Translate(), 1.9f);
            }
            catch
            {
            }

            SoundDef sound = NoLightSound;
            if (sound != null && casterPawn.Map != null)
            {
                sound.PlayOneShot(new TargetInfo(casterPawn.Position, casterPawn.Map));
            }

            // Puts the pawn in a 50-tick cooldown stance on the same target and verb. Pawns
            // without a stance tracker skip this step.
            casterPawn.stances?.SetStance(new Stance_Cooldown(50, currentTarget, verb));

            // Non-player pawns step away from their target instead of standing still.
            if (casterPawn.Faction != Faction.OfPlayer && casterPawn.Map != null)
            {
                // Only a pawn target triggers the retreat. Against any other target the pawn just
                // takes the cooldown.
                if (currentTarget.Thing is Pawn targetPawn)
                {
                    // A radius of 10 gives a 7 by 7 search square around the caster; see
                    // GetMoveAwayPosition.
                    IntVec3 retreatPos = GetMoveAwayPosition(casterPawn, targetPawn.Position, 10f);
                    Job moveJob = JobMaker.MakeJob(JobDefOf.Goto, retreatPos);
                    // All current jobs are cleared before the Goto starts, and InterruptForced is
                    // passed as the end condition for the job being replaced.
                    casterPawn.jobs?.StopAll();
                    casterPawn.jobs?.StartJob(moveJob, JobCondition.InterruptForced, null, false, true);
                }
            }
        }

        /// <summary>
        /// Feedback for an exotic turret: floating text, warning sound and a 300-tick stun.
        /// </summary>
        public static void DoInsufficientLightFeedbackTurret(Thing turret)
        {
            // A turret that is not on a map gets no feedback and no stun.
            if (turret == null || turret.Map == null)
            {
                return;
            }

            try
            {
                MoteMaker.ThrowText(turret.DrawPos, turret.Map, "TextMote_InsufficientLight".Translate(), 1.9f);
            }
            catch
            {
            }

            SoundDef sound = NoLightSound;
            if (sound != null)
            {
                sound.PlayOneShot(new TargetInfo(turret.Position, turret.Map));
            }

            if (turret is ThingWithComps thingWithComps)
            {
                var stunComp = thingWithComps.GetComp<CompStunnable>();
                if (stunComp?.StunHandler != null)
                {
                    // Stuns for 300 ticks with no battle log entry and no stun mote. A turret
                    // without CompStunnable gets only the text and the sound.
                    stunComp.StunHandler.StunFor(300, null, addBattleLog: false, showMote: false);
                }
            }
        }

        /// <summary>
        /// Picks the in-bounds, standable cell in a square around the pawn that lies farthest from
        /// target by squared distance. The pawn's own cell is the starting best.
        /// </summary>
        private static IntVec3 GetMoveAwayPosition(Pawn pawn, IntVec3 target, float radius)
        {
            if (pawn?.Map == null)
            {
                // A pawn that is not on a map stays where it is, and a null pawn gives
                // IntVec3.Invalid.
                return pawn?.Position ?? IntVec3.Invalid;
            }

            IntVec3 bestCell = pawn.Position;
            float bestDistSq = (pawn.Position - target).LengthHorizontalSquared;

            // The half-width of the square is radius × 0.3 rounded, and at least 1: radius 10
            // gives 3, which makes 49 candidate cells.
            int halfWidth = Mathf.Max(1, Mathf.RoundToInt(radius * 0.3f));
            for (int dx = -halfWidth; dx <= halfWidth; dx++)
            {
                for (int dz = -halfWidth; dz <= halfWidth; dz++)
                {
                    IntVec3 candidate = pawn.Position + new IntVec3(dx, 0, dz);
                    if (!candidate.InBounds(pawn.Map) || !candidate.Standable(pawn.Map))
                    {
                        continue;
                    }

                    float distSq = (candidate - target).LengthHorizontalSquared;
                    // The comparison is strictly greater, so on a tie the earlier cell is kept. If
                    // no cell beats the pawn's own distance, the pawn's own position is returned.
                    if (distSq > bestDistSq)
                    {
                        bestDistSq = distSq;
                        bestCell = candidate;
                    }
                }
            }

            return bestCell;
        }
    }
}
