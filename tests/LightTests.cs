/*
 * Light paid per shot: from the worn lantern for pawn weapons, from the turret's storage for
 * turret weapons, with the feedback when it can't be paid.
 */
using System.Linq;
using ASEL;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.Sound;
using Xunit;

namespace MonolynCEPatch.Tests
{
    public class LightTests
    {
        /// <summary>
        /// Set by Shooter or Turret at the start of each test and read by the helpers and the
        /// asserts.
        /// </summary>
        private static Map map;
        private static Pawn target;

        private static Verb Armed(Pawn pawn, string weapon, float? light)
        {
            // A null light means no lantern is worn at all; otherwise its private stored light is
            // set through the reflected field.
            if (light != null)
            {
                var lantern = Game.Make<Apparel>("MN_Lantern");
                pawn.apparel.Wear(lantern);
                LightCostUtility.LanternCurrentLightField.SetValue(lantern.GetComp<CompLightStorageLantern>(), light.Value);
            }
            var gun = Game.Make<ThingWithComps>(weapon);
            pawn.equipment.AddEquipment(gun);
            Verb verb = gun.GetComp<CompEquippable>().AllVerbs.Single();
            // Converted to LocalTargetInfo by the implicit operator from Thing.
            verb.currentTarget = target;
            return verb;
        }

        private static Verb Shooter(string weapon, float? light, Faction faction = null)
        {
            map = Game.Start();
            target = Game.Spawn<Pawn>("Human", 10, 5, map);
            // The shooter stands at (5, 5), 5 cells west of the target at (10, 5).
            return Armed(Game.Spawn<Pawn>("Human", 5, 5, map, faction), weapon, light);
        }

        private static float Lantern(Pawn pawn)
        {
            return (float)LightCostUtility.LanternCurrentLightField.GetValue(MonolynUtility.FindLightComp(pawn));
        }

        [Fact]
        public void PawnWeaponPaysFromTheLanternAndFires()
        {
            Verb verb = Shooter("MN_LightRifle", 5.5f);

            verb.WarmupComplete();

            // 5.5 − 3.5 = 2 light per rifle shot, and 100 − 88 = 12 damage to the target.
            Assert.Equal(3.5f, Lantern(verb.CasterPawn));
            Assert.Equal(88, target.HitPoints);
        }

        [Fact]
        public void PawnWithoutEnoughLightGetsTextSoundAndCooldownAndDoesNotFire()
        {
            Verb verb = Shooter("MN_LightRifle", 1f);

            verb.WarmupComplete();

            // With 1 light, below the cost of 2, nothing is taken from the lantern.
            Assert.Equal(1f, Lantern(verb.CasterPawn));
            Assert.Equal(100, target.HitPoints);
            Assert.Equal(new[] { "Insufficient light" }, MoteMaker.ThrownTexts);
            Assert.Equal("MNNoLight", SoundStarter.PlayedOneShots.Single().defName);
            // The pawn is put into a 50-tick cooldown and its job is dropped.
            var cooldown = Assert.IsType<Stance_Cooldown>(verb.CasterPawn.stances.curStance);
            Assert.Equal(50, cooldown.ticksLeft);
            Assert.Null(verb.CasterPawn.CurJob);
        }

        [Fact]
        public void NonPlayerPawnWithoutLightWalksAwayFromItsTarget()
        {
            Verb verb = Shooter("MN_LightRifle", null, new Faction());
            Pawn pawn = verb.CasterPawn;

            verb.WarmupComplete();

            Assert.Same(JobDefOf.Goto, pawn.CurJob.def);
            // The Goto destination must be farther from the target than where the pawn stands now.
            Assert.True(pawn.CurJob.targetA.Cell.DistanceTo(target.Position) > pawn.Position.DistanceTo(target.Position));
        }

        [Fact]
        public void CostBelowOneFiresWithoutALantern()
        {
            // The pistol fires with no lantern and does the same 12 damage.
            Shooter("MN_LightPistol", null).WarmupComplete();

            Assert.Equal(88, target.HitPoints);
        }

        private static (Verb verb, CompLightStorage storage) Turret(float stored)
        {
            map = Game.Start();
            target = Game.Spawn<Pawn>("Human", 15, 5, map);
            // The grav cannon in repulsor mode stands at (5, 5) and the target at (15, 5).
            var turret = Game.GravCannon(map, false);
            var storage = turret.GetComp<CompLightStorage>();
            storage.currentLight = stored;
            Verb verb = turret.Gun.TryGetComp<CompEquippable>().AllVerbs.Single();
            verb.currentTarget = target;
            return (verb, storage);
        }

        /// <summary>
        /// Firing is detected only through the explosion log line, since the turret's shell is
        /// checked by that text.
        /// </summary>
        private static bool Fired() => Log.Messages.Any(m => m.text.StartsWith("CE explosion"));

        [Fact]
        public void TurretPaysFromItsStorageAndFires()
        {
            var (verb, storage) = Turret(5f);

            verb.WarmupComplete();

            Assert.Equal(3f, storage.currentLight);
            Assert.True(Fired());
        }

        [Theory]
        // Short at warmup: the signal refills it before the cost is paid.
        [InlineData(1f, 4f)]
        // Paid at warmup, then short at the shot: the signal refills it for the next one.
        [InlineData(3f, 6f)]
        public void ShortTurretIsRefilledByItsDistributors(float stored, float left)
        {
            var (verb, storage) = Turret(stored);
            var distributor = Game.Spawn<Building>("MN_LightDistributor", 30, 30, map);
            distributor.GetComp<CompLightStorage>().currentLight = 5f;

            verb.WarmupComplete();

            // First case: 1 + 5 − 2 = 4. Second case: 3 − 2 = 1 at warmup, then 1 + 5 = 6 after
            // the shot. Either way the distributor is emptied.
            Assert.Equal(left, storage.currentLight);
            Assert.Equal(0f, distributor.GetComp<CompLightStorage>().currentLight);
            Assert.True(Fired());
        }

        [Fact]
        public void ShortTurretWithoutDistributorsIsStunnedAndDoesNotFire()
        {
            var (verb, storage) = Turret(1f);

            verb.WarmupComplete();

            Assert.Equal(1f, storage.currentLight);
            Assert.False(Fired());
            Assert.Equal(new[] { "Insufficient light" }, MoteMaker.ThrownTexts);
            Assert.Equal("MNNoLight", SoundStarter.PlayedOneShots.Single().defName);
            // Unlike a pawn, which gets a 50-tick cooldown, a short turret with no distributor is
            // stunned for 300 ticks and its storage stays at 1.
            Assert.Equal(300, ((ThingWithComps)verb.caster).GetComp<CompStunnable>().StunHandler.StunTicksLeft);
        }
    }
}
