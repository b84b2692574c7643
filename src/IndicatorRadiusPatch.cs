/*
 * Widens the target highlight radius of Combat Extended projectile verbs by the weapon's
 * forced-miss radius from ForcedMissUtility, but only for two verb types.
 */
using CombatExtended;
using HarmonyLib;
using Verse;
using System.Reflection;

namespace MonolynCEPatch
{
    [HarmonyPatch]
    public static class IndicatorRadiusPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(
                typeof(Verb_LaunchProjectileCE),
                "HighlightFieldRadiusAroundTarget",
                null, null);
        }

        [HarmonyPostfix]
        public static void Postfix(object __instance, ref float __result)
        {
            if (!(__instance is Verb_ShootCE_Mortar_LB)
                && !(__instance is Verb_ShootCE_LB))
                return;

            // For example, a graviton cannon with a base radius of 1 shows 1 + 5 = 6. Weapons not
            // in the table return 0 and the radius stays the same.
            float forcedMissRadius = ForcedMissUtility.GetForcedMissRadius(__instance as Verb);
            if (forcedMissRadius > 0f)
            {
                __result += forcedMissRadius;
            }
        }
    }
}
