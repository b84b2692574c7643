/*
 * The startup step and the Harmony patches on CE and ASEL: what is patched, lantern textures,
 * Punishment's damage and the vanilla explosions redirected to CE's.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using ASEL;
using CombatExtended;
using HarmonyLib;
using UnityEngine;
using Verse;
using Xunit;

namespace MonolynCEPatch.Tests
{
    /// <summary>
    /// Each test calls Game.Start first, so the Harmony patches are in place before any patched
    /// method runs or is inspected.
    /// </summary>
    public class PatchTests
    {
        [Fact]
        public void StartupPatchesCeAndTheAselExplosionCallers()
        {
            Game.Start();
            MethodBase[] targets =
            {
                AccessTools.Method(typeof(Verb_LaunchProjectileCE), "HighlightFieldRadiusAroundTarget"),
                AccessTools.Method(typeof(BoundsInjector), "ExtractBounds"),
                AccessTools.Method(typeof(MNPunishment), "Tick"),
                AccessTools.Method(typeof(Building_BaptismalFont), "Purify"),
                AccessTools.Method(typeof(CompAbilityEffect_ThermalCleave), "Apply"),
                AccessTools.Method(typeof(CompAbilityEffect_PurificationSlash), "Apply"),
                AccessTools.Method(typeof(CompAbilityEffect_FireSpewPurification), "Apply"),
                AccessTools.Method(typeof(Hediff_PurificationMN), "PostRemoved"),
                AccessTools.Method(typeof(TrailProjectile_Explosion), "Explode"),
            };

            // A method with no patches at all makes GetPatchInfo return null, so the test then
            // fails with an exception rather than a failed assertion.
            Assert.All(targets, m => Assert.Contains(HarmonyInit.HarmonyId, Harmony.GetPatchInfo(m).Owners));
        }

        /// <summary>
        /// A lantern path gives a fixed 1×1. Another path and a null path both keep the 2×3 draw
        /// size, so the patch must accept a null path.
        /// </summary>
        [Theory]
        [InlineData("Things/MNLantern_A", 1f, 1f)]
        [InlineData("Things/Rifle", 2f, 3f)]
        [InlineData(null, 2f, 3f)]
        public void LanternTexturesSkipTheBoundsMeasure(string path, float x, float y)
        {
            Game.Start();

            Vector2 bounds = BoundsInjector.ExtractBounds(
                new Graphic { path = path, drawSize = new Vector2(2f, 3f) }, BoundsInjector.GraphicType.Apparel);

            Assert.Equal(x, bounds.x);
            Assert.Equal(y, bounds.y);
        }

        [Fact]
        public void PunishmentHitsFor400ThroughCeExplosion()
        {
            Map map = Game.Start();
            var caster = Game.Spawn<Pawn>("Human", 30, 30, map);
            // The victim stands two cells from the Punishment at (10,10), while the caster is far
            // off at (30,30).
            var victim = Game.Spawn<Pawn>("Human", 12, 10, map);
            var punishment = new MNPunishment { instigator = caster };
            GenSpawn.Spawn(punishment, new IntVec3(10, 0, 10), map);

            punishment.Tick();

            // Starting from 100 hit points, the expected 100 - 400 = -300 shows the full 400 is
            // applied without clamping at zero.
            Assert.Equal(100 - 400, victim.HitPoints);
            // The log line shows the damage went through a CE explosion rather than the vanilla
            // one.
            Assert.Contains(Log.Messages, m => m.text.StartsWith("CE explosion") && m.text.Contains("damage 400"));
        }

        [Fact]
        public void ListedTypesExplodeThroughCeWithTheVanillaDefaults()
        {
            Map map = Game.Start();
            var pawn = Game.Spawn<Pawn>("Human", 10, 10, map);
            Action[] explosions =
            {
                () => ((Building_BaptismalFont)GenSpawn.Spawn(new Building_BaptismalFont(), pawn.Position, map)).Purify(),
                () => new CompAbilityEffect_ThermalCleave().Apply(pawn, pawn.Position),
                () => new CompAbilityEffect_PurificationSlash().Apply(pawn, pawn.Position),
                () => new CompAbilityEffect_FireSpewPurification().Apply(pawn, pawn.Position),
                () => new Hediff_PurificationMN { pawn = pawn }.PostRemoved(),
                () => ((TrailProjectile_Explosion)GenSpawn.Spawn(new TrailProjectile_Explosion(), pawn.Position, map)).Explode(),
            };

            foreach (Action explode in explosions)
                explode();

            // The damage is taken from between "damage " and the next comma in each CE log line
            // ending in "spawn count 1". The order follows the explosions array: font 20, cleave
            // 15, slash 18, spew 12, hediff 10, projectile 25.
            Assert.Equal(new[] { 20, 15, 18, 12, 10, 25 }, Log.Messages
                .Where(m => m.text.StartsWith("CE explosion") && m.text.EndsWith("spawn count 1"))
                .Select(m => int.Parse(m.text.Split("damage ")[1].Split(',')[0])));
            Assert.DoesNotContain(Log.Messages, m => m.text.StartsWith("Vanilla explosion"));
            // The pawn is at the centre of all six blasts, and 20+15+18+12+10+25 = 100, so it goes
            // from 100 to 0.
            Assert.Equal(100 - 100, pawn.HitPoints);
        }

        [Fact]
        public void DamageTranspilerWarnsAndKeepsIlWithoutThePattern()
        {
            Game.Start();
            // This IL lacks the damage pattern the transpiler searches for.
            CodeInstruction[] il = { new CodeInstruction(OpCodes.Ldc_I4_S, (sbyte)60), new CodeInstruction(OpCodes.Ret) };

            var result = MNPunishmentDamagePatch.Transpiler(il).ToList();

            // Opcodes and operands are compared pairwise, so without a match the transpiler must
            // return every instruction unchanged and only log a warning.
            Assert.Equal(il.Select(i => (i.opcode, i.operand)), result.Select(i => (i.opcode, i.operand)));
            Assert.Contains(Log.Messages, m => m.type == LogMessageType.Warning && m.text.Contains("Could not locate"));
        }
    }
}
