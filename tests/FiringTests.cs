/*
 * The turret verbs' highlight and aim, the mortar's arc, and what the graviton and repulsor shells
 * do to the pawns around their impact.
 */
using System;
using System.Linq;
using System.Reflection;
using CombatExtended;
using UnityEngine;
using Verse;
using Xunit;

namespace MonolynCEPatch.Tests
{
    public class FiringTests
    {
        /// <summary>
        /// Single() throws unless the gun has exactly one verb, so every turret gun used here must
        /// declare exactly one verb property.
        /// </summary>
        private static Verb_LaunchProjectileCE GunVerb(Building_TurretGunCE turret)
        {
            return (Verb_LaunchProjectileCE)turret.Gun.TryGetComp<CompEquippable>().AllVerbs.Single();
        }

        /// <summary>
        /// The cached distance is private, so it is read by reflection; if the field is renamed,
        /// GetField returns null and the call throws.
        /// </summary>
        private static float EstimatedTargDist(Verb_LaunchProjectileCE verb)
        {
            return (float)typeof(Verb_LaunchProjectileCE)
                .GetField("estimatedTargDist", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(verb);
        }

        [Fact]
        public void TurretVerbsWidenTheHighlightByTheirForcedMissRadius()
        {
            Map map = Game.Start();
            Verb_LaunchProjectileCE gravVerb = GunVerb(Game.GravCannon(map, true));
            Verb_LaunchProjectileCE mortarVerb = GunVerb(Game.Spawn<Building_TurretGunCE>("MN_DownpourTurret", 9, 9, map));
            // Same verb properties and source as gravVerb but a different verb class, so its
            // unchanged radius shows that the widening follows the verb's class.
            var plain = new Verb_ShootCE { verbProps = gravVerb.verbProps, EquipmentSource = gravVerb.EquipmentSource };
            // A second verb class with a rifle as its source must also keep the plain radius.
            var otherWeapon = new Verb_ShootCE_LB { verbProps = gravVerb.verbProps, EquipmentSource = Game.Make<ThingWithComps>("MN_LightRifle") };

            // Each expected value is written as the plain radius plus the added one: 4 + 5 = 9 for
            // the grav gun and 2 + 10 = 12 for the mortar.
            Assert.Equal(4f + 5f, gravVerb.HighlightFieldRadiusAroundTarget(out _));
            Assert.Equal(2f + 10f, mortarVerb.HighlightFieldRadiusAroundTarget(out _));
            Assert.Equal(4f, plain.HighlightFieldRadiusAroundTarget(out _));
            Assert.Equal(4f, otherWeapon.HighlightFieldRadiusAroundTarget(out _));
        }

        [Fact]
        public void TurretAimsWithinTheForcedMissRadiusOfTheLeaningTarget()
        {
            Map map = Game.Start();
            Verb_LaunchProjectileCE verb = GunVerb(Game.GravCannon(map, true));
            var target = Game.Spawn<Pawn>("Human", 25, 5, map);
            target.Drawer.leaner.LeanOffset = new Vector3(2f, 0f, 0f);

            verb.ShiftTarget(new ShiftVecReport { targetPawn = target }, target.DrawPos, out _);

            // The expected aim point is moved by 1, half of the 2-cell lean set above, toward the
            // side the target leans.
            Vector2 leaning = new Vector2(target.DrawPos.x + 1f, target.DrawPos.z);
            // The new aim must fall within 5 cells of that leaning point.
            Assert.InRange((verb.newTargetLoc - leaning).magnitude, 0f, 5f);
            // The distance is the flat length from source to new aim, and the private cached
            // distance must hold the same value.
            Assert.Equal((verb.newTargetLoc - verb.sourceLoc).magnitude, verb.distance);
            Assert.Equal(verb.distance, EstimatedTargDist(verb));
            // A straight shot that drops 1 over the whole distance, so the angle is slightly
            // negative and shrinks as the target gets farther away.
            Assert.Equal(Mathf.Atan2(-1f, verb.distance), verb.shotAngle, 4);
            Vector2 aim = verb.newTargetLoc - verb.sourceLoc;
            // The rotation is the aim vector's heading in degrees, checked to 3 decimal places.
            Assert.Equal(Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg, verb.shotRotation, 3);

            // A mechanical-only pass keeps the base aim at the given point.
            verb.ShiftTarget(new ShiftVecReport { targetPawn = target }, target.DrawPos, out _, true);
            Assert.Equal(new Vector2(target.DrawPos.x, target.DrawPos.z), verb.newTargetLoc);
        }

        [Fact]
        public void MortarPaysLightAndItsLowArcLandsAtTheAimedPoint()
        {
            Map map = Game.Start();
            var turret = Game.Spawn<Building_TurretGunCE>("MN_DownpourTurret", 5, 5, map);
            // Stored light goes from 5 to 3 in the later assert, so one mortar shot costs 2.
            turret.GetComp<ASEL.CompLightStorage>().currentLight = 5f;
            Verb_LaunchProjectileCE verb = GunVerb(turret);
            verb.currentTarget = new LocalTargetInfo(new IntVec3(35, 0, 5));

            verb.WarmupComplete();

            Assert.Equal(3f, turret.GetComp<ASEL.CompLightStorage>().currentLight);
            // A log line starting "CE explosion" is the tests' sign that the shell went off.
            Assert.Contains(Log.Messages, m => m.text.StartsWith("CE explosion"));
            // Height of the arc at the aimed distance, from a launch height of 1 at speed 12 and
            // gravity 1: it must come down to the ground there, below 45°.
            float d = verb.distance, theta = verb.shotAngle;
            // 144 is the speed of 12 squared; the ±0.01 range below allows for float rounding.
            double height = 1 + d * Math.Tan(theta) - d * d / (2 * 144 * Math.Cos(theta) * Math.Cos(theta));
            Assert.InRange(height, -0.01, 0.01);
            // Of the two angles that reach the point, the flatter one, below 45°, is expected.
            Assert.InRange(theta, 0f, (float)Math.PI / 4f);
        }

        [Fact]
        public void MortarFallsBackToTheBaseAngleOutOfReach()
        {
            Map map = Game.Start();
            Verb_LaunchProjectileCE verb = GunVerb(Game.Spawn<Building_TurretGunCE>("MN_DownpourTurret", 5, 5, map));

            // From (5, 5) the aim lies about 395 cells away, well past the roughly 144 cells that
            // a speed of 12 under gravity 1 can reach, so no arc exists.
            verb.ShiftTarget(new ShiftVecReport(), new Vector3(400f, 0f, 5f), out _);

            Assert.Equal((float)Math.PI / 4f, verb.shotAngle);
        }

        private static ProjectileCE Shell(string defName, Map map)
        {
            // Every shell starts at (10, 10), so that cell is the impact centre for the pawns
            // placed around it.
            return Game.Spawn<ProjectileCE>(defName, 10, 10, map);
        }

        [Fact]
        public void GravitonShellPullsPawnsInSightAndStunsThem()
        {
            Map map = Game.Start();
            // This pawn is 2 cells east of the impact with a clear line and has a running job,
            // which the pull must cancel.
            var inSight = Game.Spawn<Pawn>("Human", 12, 10, map);
            inSight.jobs.StartJob(new Verse.AI.Job());
            var downed = Game.Spawn<Pawn>("Human", 8, 10, map);
            downed.Downed = true;
            // The wall at (10, 12) blocks the line from the impact to the pawn just behind it at
            // (10, 13).
            Game.Spawn<Building>("Wall", 10, 12, map);
            var behindWall = Game.Spawn<Pawn>("Human", 10, 13, map);

            Shell("Bullet_GravitonCannon_CE", map).Impact(null);

            Assert.Equal(new IntVec3(10, 0, 10), inSight.Position);
            Assert.Null(inSight.CurJob);
            Assert.Equal(60, inSight.stances.stunner.StunTicksLeft);
            Assert.Equal(new IntVec3(10, 0, 10), downed.Position);
            // The downed pawn is pulled the same way but stunned for 120 ticks, twice the 60 given
            // to the standing one.
            Assert.Equal(120, downed.stances.stunner.StunTicksLeft);
            Assert.Equal(new IntVec3(10, 0, 13), behindWall.Position);
            // Behind the wall the pawn is neither moved nor stunned.
            Assert.Equal(0, behindWall.stances.stunner.StunTicksLeft);
            // 100 − 70 = 30 damage from the shell on the pulled pawn.
            Assert.Equal(70, inSight.HitPoints);
        }

        [Fact]
        public void RepulsorShellKnocksNearPawnsBackAndStunsTheFartherOnes()
        {
            Map map = Game.Start();
            // One cell east of the impact, so it is knocked farther east along x.
            var near = Game.Spawn<Pawn>("Human", 11, 10, map);
            var far = Game.Spawn<Pawn>("Human", 10, 13, map);

            Shell("Bullet_RepulsorCannon_CE", map).Impact(null);

            // 6 - 1 - 3.5 = 1.5 cells, which the knock-back rounds to 2.
            Assert.Equal(new IntVec3(13, 0, 10), near.Position);
            Assert.Equal(60, near.stances.stunner.StunTicksLeft);
            // Three cells away, this pawn is not moved but still gets the 60-tick stun.
            Assert.Equal(new IntVec3(10, 0, 13), far.Position);
            Assert.Equal(60, far.stances.stunner.StunTicksLeft);
        }
    }
}
