/*
 * Starts the mod as the game does: loads the defs with the mod beside them, which runs every
 * [StaticConstructorOnStartup] class, then prints what HarmonyInit patched and the startup log.
 */
using System;
using HarmonyLib;
using MonolynCEPatch;
using Verse;

PlayDataLoader.LoadAllPlayData(typeof(HarmonyInit).Assembly);

Console.WriteLine("Patched methods:");
foreach (var method in Harmony.GetAllPatchedMethods())
{
    Console.WriteLine($"  {method.DeclaringType.FullName}.{method.Name}: "
        + string.Join(", ", Harmony.GetPatchInfo(method).Owners));
}

Console.WriteLine("Startup log:");
foreach (LogMessage message in Log.Messages)
    Console.WriteLine("  " + message);
