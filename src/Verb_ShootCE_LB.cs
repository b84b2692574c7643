/*
 * Turret verb that charges the turret's light storage when warmup ends, and refuses the shot with
 * turret feedback when it can't pay. At cast time it signals distributors if the store can no
 * longer cover a shot. The cost stat is read from the turret itself, not from equipment.
 * ShiftTarget runs the base aiming and then recomputes the aim point, angle, rotation and distance
 * from the target position, lean offset and forced-miss radius.
 */
using System.Reflection;
using CombatExtended;
using RimWorld;
using UnityEngine;
using Verse;

namespace MonolynCEPatch
{
    /// <summary>
    /// Exotic turret verb that draws its light cost from CompLightStorage, the same stored
    /// energy pool ASEL defense turrets use.
    /// </summary>
    public class Verb_ShootCE_LB : Verb_ShootCE
    {
        /// <summary>
        /// Private field of the base launch verb, written at the end of ShiftTarget with the
        /// recomputed distance.
        /// </summary>
        private static readonly FieldInfo EstimatedTargDistField = typeof(Verb_LaunchProjectileCE)
            .GetField("estimatedTargDist", BindingFlags.NonPublic | BindingFlags.Instance);

        protected Thing GetTurret()
        {
            // A pawn caster counts as no turret, so the cost and the feedback are skipped
            // entirely.
            if (caster is Pawn)
            {
                return null;
            }
            return caster;
        }

        public override void WarmupComplete()
        {
            Thing turret = GetTurret();
            int cost = turret != null ? LightCostUtility.GetLightCost(turret) : 0;
            if (cost > 0 && turret != null && !LightCostUtility.TryConsumeTurretLight(turret, cost))
            {
                LightCostUtility.DoInsufficientLightFeedbackTurret(turret);
                return;
            }

            base.WarmupComplete();
        }

        public override bool TryCastShot()
        {
            Thing turret = GetTurret();
            if (turret != null)
            {
                int cost = LightCostUtility.GetLightCost(turret);
                if (cost > 0 && !LightCostUtility.HasEnoughTurretLight(turret, cost))
                {
                    // The shot still fires here. The signal only asks for a refill; payment
                    // happens in WarmupComplete.
                    LightCostUtility.SignalDistributorsToDistribute(turret);
                }
            }

            return base.TryCastShot();
        }

        public override void ShiftTarget(ShiftVecReport report, Vector3 v, out float targetHeight, bool calculateMechanicalOnly = false, bool isInstant = false)
        {
            base.ShiftTarget(report, v, out targetHeight, calculateMechanicalOnly, isInstant);

            // When calculateMechanicalOnly is set, the base result is left as it is.
            if (calculateMechanicalOnly)
            {
                return;
            }

            Vector3 targetLoc = v;
            if (report?.targetPawn != null)
            {
                try
                {
                    // Adds half of the target pawn's lean offset. If anything in that chain
                    // throws, the lean is dropped and the aim stays at v.
                    targetLoc += report.targetPawn.Drawer.leaner.LeanOffset * 0.5f;
                }
                catch
                {
                }
            }

            float forcedRadius = ForcedMissUtility.GetForcedMissRadius(this);
            // The forced miss moves the aim to a random point inside a circle of that radius, so
            // radius 2 shifts it by up to 2 cells. Radius 0 keeps the aim exact.
            Vector2 forcedOffset = forcedRadius > 0f
                ? Rand.InsideUnitCircle * forcedRadius
                : Vector2.zero;

            newTargetLoc = new Vector2(targetLoc.x, targetLoc.z) + forcedOffset;
            // The target is placed at height 0 and the source at ShotHeight. The 2D y component
            // maps to world z.
            var newLoc = new Vector3(newTargetLoc.x, 0f, newTargetLoc.y);
            var source = new Vector3(sourceLoc.x, ShotHeight, sourceLoc.y);
            shotAngle = ShotAngle(source, newLoc);
            shotRotation = ShotRotation(source, newLoc);
            distance = (newTargetLoc - sourceLoc).magnitude;
            EstimatedTargDistField.SetValue(this, distance);
        }
    }
}
