/*
 * Redirects vanilla explosion calls inside a fixed list of ASEL types to Combat Extended's
 * explosion routine. At startup, ApplyAll has TryResolveMethods pick the widest static DoExplosion
 * overload on each side. It then scans every declared method of the listed types for a call to the
 * vanilla one and attaches Transpile to those methods. Transpile replaces each such call with a
 * call to the CE overload. Before the call it pushes defaults for any vanilla parameters the
 * original call left out, then defaults for the CE-only trailing parameters. Both classes share
 * the two resolved methods through static fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using CombatExtended;
using HarmonyLib;
using Verse;

namespace MonolynCEPatch
{
    internal static class GenExplosionToCETranspiler
    {
        /// <summary>
        /// Set by TryResolveMethods. After it returns, both are set or both are null.
        /// </summary>
        private static MethodInfo _vanillaDoExplosion;
        private static MethodInfo _ceDoExplosion;

        internal static bool TryResolveMethods()
        {
            if (_vanillaDoExplosion != null && _ceDoExplosion != null)
                return true;

            // Overloads are matched only by name and by being static, and the one with the most
            // parameters wins. On a tie the first one found is kept.
            Type genExp = AccessTools.TypeByName("Verse.GenExplosion");
            if (genExp != null)
            {
                int maxParams = -1;
                List<MethodInfo> methods = AccessTools.GetDeclaredMethods(genExp);
                if (methods != null)
                {
                    foreach (MethodInfo m in methods)
                    {
                        if (m.Name != "DoExplosion" || !m.IsStatic)
                            continue;
                        int count = m.GetParameters().Length;
                        if (count > maxParams)
                        {
                            maxParams = count;
                            _vanillaDoExplosion = m;
                        }
                    }
                }
            }

            Type ceType = AccessTools.TypeByName("CombatExtended.GenExplosionCE");
            if (ceType != null)
            {
                int maxParams = -1;
                List<MethodInfo> methods = AccessTools.GetDeclaredMethods(ceType);
                if (methods != null)
                {
                    foreach (MethodInfo m in methods)
                    {
                        if (m.Name != "DoExplosion" || !m.IsStatic)
                            continue;
                        int count = m.GetParameters().Length;
                        if (count > maxParams)
                        {
                            maxParams = count;
                            _ceDoExplosion = m;
                        }
                    }
                }
            }

            // The CE overload must take at least as many parameters as the vanilla one. The
            // rewritten call uses the vanilla arguments already on the stack as its leading
            // arguments and only appends the rest.
            if (_vanillaDoExplosion != null && _ceDoExplosion != null
                && _ceDoExplosion.GetParameters().Length >= _vanillaDoExplosion.GetParameters().Length)
            {
                return true;
            }

            // Clearing both on failure makes the next call search again rather than return a
            // half-resolved pair.
            _vanillaDoExplosion = null;
            _ceDoExplosion = null;
            return false;
        }

        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            // If resolution fails, the method body passes through unchanged.
            if (!TryResolveMethods())
            {
                foreach (CodeInstruction ci in instructions)
                    yield return ci;
                yield break;
            }

            ParameterInfo[] ceParams = _ceDoExplosion.GetParameters();
            int vanillaParamCount = _vanillaDoExplosion.GetParameters().Length;
            // The CE-only trailing arguments are the same for every call site, so they are built
            // once. They cover the CE parameters from index vanillaParamCount onward.
            List<CodeInstruction> extraPushes = BuildExtraPushes(ceParams, vanillaParamCount);

            foreach (CodeInstruction ci in instructions)
            {
                bool isVanillaCall = false;
                int callParamCount = -1;
                // Matching is by method name and declaring type name, so a call to any DoExplosion
                // overload of GenExplosion is caught, whatever its parameter count.
                if (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt)
                {
                    MethodInfo target = ci.operand as MethodInfo;
                    if (target != null
                        && target.Name == "DoExplosion"
                        && target.DeclaringType != null
                        && target.DeclaringType.FullName == "Verse.GenExplosion")
                    {
                        isVanillaCall = true;
                        callParamCount = target.GetParameters().Length;
                    }
                }

                if (isVanillaCall)
                {
                    // A call to a shorter overload leaves fewer arguments on the stack. For
                    // example, a 10-parameter call measured against a 14-parameter widest overload
                    // is missing 4. Defaults for vanilla parameters 10 to 13 are pushed first,
                    // then the CE extras.
                    int missing = vanillaParamCount - callParamCount;
                    if (missing > 0)
                    {
                        ParameterInfo[] vanillaParamsInfo = _vanillaDoExplosion.GetParameters();
                        List<CodeInstruction> missingPushes = BuildExtraPushes(vanillaParamsInfo, callParamCount);
                        foreach (CodeInstruction ep in missingPushes)
                            yield return ep;
                    }
                    foreach (CodeInstruction ep in extraPushes)
                        yield return ep;
                    // This new call is yielded in place of the original call instruction, which is
                    // dropped.
                    yield return new CodeInstruction(OpCodes.Call, _ceDoExplosion);
                }
                else
                {
                    yield return ci;
                }
            }
        }

        /// <summary>
        /// Emits one constant load for each parameter from startIndex to the end. It uses the
        /// declared default when the parameter is optional and the default boxes as the matching
        /// type; otherwise it loads zero or false. Every type not listed below gets ldnull.
        /// </summary>
        private static List<CodeInstruction> BuildExtraPushes(ParameterInfo[] parameters, int startIndex)
        {
            List<CodeInstruction> pushes = new List<CodeInstruction>();
            for (int i = startIndex; i < parameters.Length; i++)
            {
                ParameterInfo p = parameters[i];
                Type pType = p.ParameterType;
                // A non-optional parameter gives null here, so it falls through to the zero value
                // chosen below.
                object defaultValue = p.IsOptional ? p.DefaultValue : null;

                if (pType == typeof(float))
                {
                    float v = defaultValue is float fv ? fv : 0f;
                    pushes.Add(new CodeInstruction(OpCodes.Ldc_R4, v));
                }
                else if (pType == typeof(double))
                {
                    double v = defaultValue is double dv ? dv : 0.0;
                    pushes.Add(new CodeInstruction(OpCodes.Ldc_R8, v));
                }
                else if (pType == typeof(int) || pType == typeof(uint))
                {
                    int v = defaultValue is int iv ? iv : 0;
                    pushes.Add(new CodeInstruction(OpCodes.Ldc_I4, v));
                }
                else if (pType == typeof(long) || pType == typeof(ulong))
                {
                    long v = defaultValue is long lv ? lv : 0L;
                    pushes.Add(new CodeInstruction(OpCodes.Ldc_I8, v));
                }
                else if (pType == typeof(bool))
                {
                    bool v = defaultValue is bool bv && bv;
                    pushes.Add(new CodeInstruction(v ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0));
                }
                else
                {
                    pushes.Add(new CodeInstruction(OpCodes.Ldnull));
                }
            }
            return pushes;
        }
    }

    public static class GenExplosionToCEPatcher
    {
        public static void ApplyAll(Harmony harmony)
        {
            // Resolving first reports a failure once and skips all patching, rather than leaving
            // Transpile to pass code through method by method.
            if (!GenExplosionToCETranspiler.TryResolveMethods())
            {
                Log.Warning("[MonolynCEPatch] CE explosion patch skipped — could not resolve GenExplosion or GenExplosionCE.");
                return;
            }

            HarmonyMethod transpilerMethod = new HarmonyMethod(
                AccessTools.Method(typeof(GenExplosionToCETranspiler), nameof(GenExplosionToCETranspiler.Transpile)));

            int patchedCount = 0;

            // Listed types that are not loaded are skipped, so the patch covers whichever of them
            // exist.
            foreach (string typeName in AselTypeNames)
            {
                Type t = AccessTools.TypeByName(typeName);
                if (t == null)
                    continue;

                // DeclaredOnly keeps inherited members out of the scan, so each method is patched
                // only through the type that declares it.
                MethodInfo[] methods = t.GetMethods(
                    BindingFlags.Instance | BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly);

                foreach (MethodInfo m in methods)
                {
                    // Abstract methods and open generic methods have no single body to rewrite, so
                    // they are skipped before the IL scan.
                    if (m.IsAbstract || m.ContainsGenericParameters)
                        continue;

                    // Only methods whose IL actually calls vanilla DoExplosion are transpiled, so
                    // the logged count matches the methods that were rewritten.
                    if (!CallsVanillaDoExplosion(m))
                        continue;

                    // A failure on one method is swallowed so the rest still get patched. A failed
                    // method is not counted.
                    try
                    {
                        harmony.Patch(m, transpiler: transpilerMethod);
                        patchedCount++;
                    }
                    catch
                    {
                        // Skip methods Harmony can't transpile.
                    }
                }
            }

            Log.Message($"[MonolynCEPatch] CE explosion transpiler applied to {patchedCount} method(s).");
        }

        private static bool CallsVanillaDoExplosion(MethodBase method)
        {
            try
            {
                // Reads the method's current IL, including any transpilers already applied, and
                // stops at the first call to a GenExplosion.DoExplosion overload.
                IEnumerable<CodeInstruction> instructions = PatchProcessor.GetCurrentInstructions(method);
                foreach (CodeInstruction ci in instructions)
                {
                    if (ci.opcode != OpCodes.Call && ci.opcode != OpCodes.Callvirt)
                        continue;
                    MethodInfo target = ci.operand as MethodInfo;
                    if (target == null)
                        continue;
                    if (target.Name == "DoExplosion"
                        && target.DeclaringType != null
                        && target.DeclaringType.FullName == "Verse.GenExplosion")
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // PatchProcessor.GetCurrentInstructions can fail for
                // some methods. Skip them.
            }
            return false;
        }

        /// <summary>
        /// Only these ASEL types are scanned. A type not in this list keeps its vanilla DoExplosion
        /// calls.
        /// </summary>
        private static readonly string[] AselTypeNames = new string[]
        {
            "ASEL.MNPunishment",
            "ASEL.Building_BaptismalFont",
            "ASEL.CompAbilityEffect_ThermalCleave",
            "ASEL.CompAbilityEffect_PurificationSlash",
            "ASEL.CompAbilityEffect_FireSpewPurification",
            "ASEL.Hediff_PurificationMN",
            "ASEL.TrailProjectile_Explosion",
        };
    }
}
