/*
 * Mortar turret verb that charges light and recomputes its aim in the same way as the direct-fire
 * turret verb, but on the mortar base class. Its ShotAngle override, called from ShiftTarget,
 * solves for the launch angle from shot speed, gravity, horizontal distance and height difference.
 * It falls back to the base angle whenever those inputs give no real answer.
 */
using System.Reflection;
using CombatExtended;
using RimWorld;
using UnityEngine;
using Verse;

namespace MonolynCEPatch
{
    /// <summary>
    /// Exotic turret mortar verb that draws its light cost from CompLightStorage.
    /// Overrides ShotAngle(source, targetPos) to compute the launch angle with the vacuum
    /// ballistic formula.
    /// </summary>
    public class Verb_ShootCE_Mortar_LB : Verb_ShootMortarCE
    {
        /// <summary>
        /// Private base-class field, written at the end of ShiftTarget with the recomputed
        /// distance.
        /// </summary>
        private static readonly FieldInfo EstimatedTargDistField = typeof(Verb_LaunchProjectileCE)
            .GetField("estimatedTargDist", BindingFlags.NonPublic | BindingFlags.Instance);

        protected Thing GetTurret()
        {
            if (caster is Pawn)
            {
                // A pawn caster counts as no turret, so no light is charged.
                return null;
            }
            return caster;
        }

        public override void WarmupComplete()
        {
            Thing turret = GetTurret();
            int cost = turret != null ? LightCostUtility.GetLightCost(turret) : 0;
            // An unpaid shot gets the turret feedback and skips the base warmup, so it never
            // fires.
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
                    // The shot still fires here; the signal only asks for a refill ahead of the
                    // next charge.
                    LightCostUtility.SignalDistributorsToDistribute(turret);
                }
            }

            return base.TryCastShot();
        }

        public override void ShiftTarget(ShiftVecReport report, Vector3 v, out float targetHeight, bool calculateMechanicalOnly = false, bool isInstant = false)
        {
            base.ShiftTarget(report, v, out targetHeight, calculateMechanicalOnly, isInstant);

            if (calculateMechanicalOnly)
            {
                return;
            }

            Vector3 targetLoc = v;
            if (report?.targetPawn != null)
            {
                try
                {
                    // Half of the target pawn's lean offset is added, and any exception in that
                    // chain is ignored.
                    targetLoc += report.targetPawn.Drawer.leaner.LeanOffset * 0.5f;
                }
                catch
                {
                }
            }

            float forcedRadius = ForcedMissUtility.GetForcedMissRadius(this);
            // Gives a random offset inside a circle of the forced-miss radius, or no offset when
            // the radius is 0.
            Vector2 forcedOffset = forcedRadius > 0f
                ? Rand.InsideUnitCircle * forcedRadius
                : Vector2.zero;

            newTargetLoc = new Vector2(targetLoc.x, targetLoc.z) + forcedOffset;
            var newLoc = new Vector3(newTargetLoc.x, 0f, newTargetLoc.y);
            var source = new Vector3(sourceLoc.x, ShotHeight, sourceLoc.y);
            // Dispatches to the override below, so the mortar arc is built from the recomputed aim
            // point.
            shotAngle = ShotAngle(source, newLoc);
            shotRotation = ShotRotation(source, newLoc);
            distance = (newTargetLoc - sourceLoc).magnitude;
            EstimatedTargDistField.SetValue(this, distance);
        }

        /// <summary>
        /// Launch angle from the vacuum ballistic formula, falling back to the base calculation
        /// when the projectile data is missing or the target is out of reach.
        /// </summary>
        protected override float ShotAngle(Vector3 source, Vector3 targetPos)
        {
            // Without CE projectile properties there is no gravity value, so the base angle is
            // used.
            var pp = this.projectilePropsCE;
            if (pp == null)
            {
                return base.ShotAngle(source, targetPos);
            }

            float v = this.ShotSpeed;
            float g = pp.GravityPerWidth;

            // Validate physics values
            if (v <= 0f || g <= 0f)
            {
                // Zero or negative speed or gravity can't give a usable arc, so the base angle is
                // used.
                return base.ShotAngle(source, targetPos);
            }

            // Calculate horizontal and vertical displacement
            var from = new Vector2(source.x, source.z);
            var to = new Vector2(targetPos.x, targetPos.z);
            float dx = (to - from).magnitude;
            // h is the height of the launch point above the target. ShiftTarget passes a target at
            // height 0, so there h equals ShotHeight.
            float h = source.y - targetPos.y;

            // Avoid division by zero
            if (dx <= 0.001f)
            {
                // A target almost directly above or below the muzzle, under 0.001 apart
                // horizontally, would make g·dx near zero in the division below.
                return base.ShotAngle(source, targetPos);
            }

            // tan(θ) = (v² - sqrt(v⁴ - g(g·dx² - 2·h·v²))) / (g·dx)
            float v2 = v * v;
            float v4 = v2 * v2;

            // Example with h = 0, v = 10, g = 1 and dx = 50: 10000 − 1·(2500 − 0) = 7500.
            float discriminant = v4 - g * (g * dx * dx - 2f * h * v2);

            // A negative value means the target can't be reached at this speed: with h = 0, v = 10
            // and g = 1, any dx above 100 gives a negative value. NaN fails the < 0 test, so it is
            // checked separately.
            if (discriminant < 0f || float.IsNaN(discriminant))
            {
                // Quadratic has no real solution - target out of range
                return base.ShotAngle(source, targetPos);
            }

            // This is the square root of the discriminant, about 86.6 in the example.
            float sqrtDiscriminant = Mathf.Sqrt(discriminant);

            // Lower-angle solution
            float angle = Mathf.Atan((v2 - sqrtDiscriminant) / (g * dx));

            return angle;
        }
    }
}
