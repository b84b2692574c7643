/*
 * Raises a hard-coded damage constant in ASEL.MNPunishment.Tick from 60 to NewDamage. TargetMethod
 * finds the method by name and returns null with a warning when it is missing. Transpiler then
 * rewrites one constant load in place and leaves all other IL as it was.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Verse;

namespace MonolynCEPatch
{
    [HarmonyPatch]
    public static class MNPunishmentDamagePatch
    {
        public const int NewDamage = 400;

        public static MethodBase TargetMethod()
        {
            Type t = AccessTools.TypeByName("ASEL.MNPunishment");
            if (t == null)
            {
                Log.Warning("[MonolynCEPatch] ASEL.MNPunishment not found — Punishment damage patch skipped.");
                return null;
            }

            MethodInfo tick = AccessTools.Method(t, "Tick");
            if (tick == null)
            {
                Log.Warning("[MonolynCEPatch] ASEL.MNPunishment.Tick not found — Punishment damage patch skipped.");
            }
            return tick;
        }

        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> il = new List<CodeInstruction>(instructions);
            bool patched = false;

            for (int idx = 0; idx < il.Count; idx++)
            {
                CodeInstruction ins = il[idx];
                // Only the short form ldc.i4.s with operand 60 is matched; Harmony stores that
                // operand as an sbyte, hence the sbyte pattern.
                bool isLdcI4S60 = ins.opcode == OpCodes.Ldc_I4_S
                    && (ins.operand is sbyte sb && sb == 60);
                if (!isLdcI4S60)
                    continue;

                // This 60 is identified by its neighbours: a load of a field named instigator just
                // before it and a 1f float constant just after. Other loads of 60 in Tick are left
                // alone.
                bool priorIsInstigatorLdfld = idx >= 1
                    && il[idx - 1].opcode == OpCodes.Ldfld
                    && il[idx - 1].operand is FieldInfo fi
                    && fi.Name == "instigator";

                bool nextIsLdcR41 = idx + 1 < il.Count
                    && il[idx + 1].opcode == OpCodes.Ldc_R4
                    && il[idx + 1].operand is float f
                    && Math.Abs(f - 1f) < 0.0001f;

                if (priorIsInstigatorLdfld && nextIsLdcR41)
                {
                    // The opcode is widened to ldc.i4 because 400 is outside the -128 to 127 range
                    // of ldc.i4.s. Editing the existing instruction keeps any labels attached to
                    // it.
                    ins.opcode = OpCodes.Ldc_I4;
                    ins.operand = NewDamage;
                    patched = true;
                    // Only the first matching site is rewritten.
                    break;
                }
            }

            if (!patched)
            {
                Log.Warning("[MonolynCEPatch] Could not locate the ldc.i4.s 60 in MNPunishment.Tick — "
                    + "IL layout changed? Punishment damage NOT modified.");
            }
            else
            {
                Log.Message($"[MonolynCEPatch] MNPunishment damage rewritten 60 → {NewDamage}.");
            }

            return il;
        }
    }
}
