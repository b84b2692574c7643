/*
 * A prefix on Combat Extended's BoundsInjector.ExtractBounds. For any graphic whose path contains
 * MNLantern, it returns fixed bounds of 1 by 1 and skips the original method, so those textures
 * are never measured for cropping. All other graphics, including those with a null or empty path,
 * go through the original method.
 */
using CombatExtended;
using HarmonyLib;
using UnityEngine;
using Verse;
using System.Reflection;

namespace MonolynCEPatch
{
    [HarmonyPatch]
    public static class SkipCropOnMNLanternTextures
    {
        private const int MaxLogs = 0;
        private static int _logCount = 0;

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(BoundsInjector), nameof(BoundsInjector.ExtractBounds),
                new System.Type[] { typeof(Graphic), typeof(BoundsInjector.GraphicType) });
        }

        [HarmonyPrefix]
        public static bool Prefix(Graphic graphic, ref Vector2 __result)
        {
            string graphicPath = null;
            // Reading the path is wrapped so that an exception from the getter leaves graphicPath
            // null, which sends the call on to the original method.
            try { graphicPath = graphic?.path; } catch { }

            if (_logCount < MaxLogs)
            {
                _logCount++;
                Verse.Log.Message($"[MonolynCEPatch.DEBUG #{_logCount}] "
                    + $"ExtractBounds prefix: graphic.path='{graphicPath ?? "(null)"}'");
            }

            if (!string.IsNullOrEmpty(graphicPath) && graphicPath.Contains("MNLantern"))
            {
                __result = new Vector2(1f, 1f);
                return false;
            }

            return true;
        }
    }
}
