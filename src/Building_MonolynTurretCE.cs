/*
 * A turret base that accepts a forced target only when the player faction owns it; an unowned
 * turret returns false.
 */
using CombatExtended;
using RimWorld;

namespace MonolynCEPatch
{
    public class Building_MonolynTurretCE : Building_TurretGunCE
    {
        protected override bool CanSetForcedTarget
        {
            get
            {
                Faction f = Faction;
                return f != null && f == Faction.OfPlayer;
            }
        }
    }
}
