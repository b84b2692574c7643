/*
 * Charges the pawn's worn lantern for each shot at the moment warmup ends, using the equipped
 * weapon's lightCostToUse stat. A shot that can't be paid never reaches the base WarmupComplete.
 */
using CombatExtended;
using RimWorld;
using Verse;

namespace MonolynCEPatch
{
    /// <summary>
    /// Exotic pawn weapon verb that consumes ASEL lantern light when warmup completes.
    ///
    /// The cost comes from the weapon's "lightCostToUse" stat. On insufficient light the shot
    /// is cancelled and LightCostUtility.DoInsufficientLightFeedbackPawn gives feedback.
    /// </summary>
    public class Verb_ShootCE_L : Verb_ShootCE
    {
        public override void WarmupComplete()
        {
            int cost = LightCostUtility.GetLightCost(EquipmentSource);
            var casterPawn = CasterPawn;
            // Cost-free weapons and non-pawn casters go straight to the base warmup.
            if (cost > 0 && casterPawn != null)
            {
                if (!LightCostUtility.HasEnoughPawnLight(casterPawn, cost))
                {
                    LightCostUtility.DoInsufficientLightFeedbackPawn(casterPawn, currentTarget, this);
                    return;
                }
                // The result is ignored because HasEnoughPawnLight has just confirmed that the
                // lantern can pay.
                LightCostUtility.TryConsumePawnLight(casterPawn, cost);
            }
            base.WarmupComplete();
        }

        public override bool TryCastShot()
        {
            return base.TryCastShot();
        }
    }
}
