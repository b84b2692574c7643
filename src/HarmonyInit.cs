/*
 * Runs once at game startup through the static constructor. It applies every attribute-declared
 * Harmony patch in this assembly, then the explosion redirect, which is registered in code rather
 * than by attributes.
 */
using System.Reflection;
using HarmonyLib;
using Verse;

namespace MonolynCEPatch
{
    [StaticConstructorOnStartup]
    public static class HarmonyInit
    {
        public const string HarmonyId = "valvazo.Monolyn.CEPatch";

        static HarmonyInit()
        {
            Harmony harmony = new Harmony(HarmonyId);
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            GenExplosionToCEPatcher.ApplyAll(harmony);
        }
    }
}
