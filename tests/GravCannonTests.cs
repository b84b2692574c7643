/*
 * The grav cannon turret and the Monolyn turret base: the gun of each mode, the toggle, saving the
 * mode, the stats rows and the player-only forced target.
 */
using System.IO;
using System.Linq;
using CombatExtended;
using RimWorld;
using Verse;
using Xunit;

namespace MonolynCEPatch.Tests
{
    public class GravCannonTests
    {
        private static Command_Action Toggle(Building_TurretGunCE turret)
        {
            // The toggle is the only command with an action; SingleOrDefault gives null when there
            // is none and throws if there are two.
            return turret.GetGizmos().OfType<Command_Action>().SingleOrDefault(c => c.action != null);
        }

        [Theory]
        [InlineData(false, "MN_RepulsorCannon")]
        [InlineData(true, "MN_GravitonCannon")]
        public void SpawningBuildsTheGunOfItsModeWithVerbsBoundToTheTurret(bool attractor, string gunDef)
        {
            var turret = Game.GravCannon(Game.Start(), attractor);

            Assert.Equal(gunDef, turret.Gun.def.defName);
            Verb verb = turret.Gun.TryGetComp<CompEquippable>().AllVerbs.Single();
            // The verb's caster must be the turret, not the gun, so completing a cast reaches the
            // turret's cooldown.
            Assert.Same(turret, verb.caster);
            verb.castCompleteCallback();
            Assert.Equal(60, turret.burstCooldownTicksLeft);
        }

        [Fact]
        public void SpawningAgainKeepsTheGunOfTheSameMode()
        {
            Map map = Game.Start();
            var turret = Game.GravCannon(map, true);
            Thing gun = turret.Gun;

            // Respawning with respawningAfterLoad true must keep the existing gun and its binding
            // rather than build a new one.
            GenSpawn.Spawn(turret, new IntVec3(8, 0, 8), map, true);

            Assert.Same(gun, turret.Gun);
            Assert.Same(turret, gun.TryGetComp<CompEquippable>().AllVerbs.Single().caster);
        }

        [Fact]
        public void ToggleSwapsGunAndModeWithLabelAndIconOfTheMode()
        {
            var turret = Game.GravCannon(Game.Start(), false);

            Command_Action toggle = Toggle(turret);
            // The label names the current mode, and the description names the mode a click
            // switches to.
            Assert.Equal("척력 모드", toggle.defaultLabel);
            Assert.Contains("인력 모드로 전환", toggle.defaultDesc);
            // The icon is taken from the current gun's def.
            Assert.Same(turret.Gun.def.uiIcon, toggle.icon);

            // Each click flips the mode and swaps in the other gun, so two clicks return to the
            // start.
            toggle.action();
            Assert.True(turret.Attractor);
            Assert.Equal("MN_GravitonCannon", turret.Gun.def.defName);
            Assert.Equal("인력 모드", Toggle(turret).defaultLabel);

            Toggle(turret).action();
            Assert.False(turret.Attractor);
            Assert.Equal("MN_RepulsorCannon", turret.Gun.def.defName);
        }

        [Fact]
        public void ModeIsSavedAndLoadedUnderWeaponMode()
        {
            Map map = Game.Start();
            string path = Path.GetTempFileName();
            Scribe.SaveState(path, Game.GravCannon(map, true));
            // Scribe_Values writes a value only when it differs from its default, so True appears
            // here, while the repulsor mode would write nothing.
            Assert.Contains("<weaponMode>True</weaponMode>", File.ReadAllText(path));

            // The turret is made and loaded before it is spawned, so the spawn builds the gun of
            // the loaded mode.
            var loaded = Game.Make<Building_MNGravCannonCE>("MN_GravCannonTurret");
            Scribe.LoadState(path, loaded);
            Game.Spawn(loaded, 8, 8, map);

            Assert.True(loaded.Attractor);
            Assert.Equal("MN_GravitonCannon", loaded.Gun.def.defName);
        }

        [Fact]
        public void StatsShowTheDamageOfBothShells()
        {
            var rows = Game.GravCannon(Game.Start(), false).SpecialDisplayStats().ToList();

            // Two rows, one for each shell, with 30 first and 25 second; the higher priority of
            // 5500 keeps that order.
            Assert.Equal(new[] { "30", "25" }, rows.Select(r => r.ValueString));
            Assert.Equal(new[] { 5500, 5499 }, rows.Select(r => r.DisplayPriorityWithinCategory));
            Assert.All(rows, r => Assert.Same(StatCategoryDefOf.Weapon_Ranged, r.category));
        }

        [Fact]
        public void OnlyThePlayersTurretsTakeAForcedTargetAndTheToggle()
        {
            Map map = Game.Start();
            var target = Game.Spawn<Pawn>("Human", 20, 5, map);
            var player = Game.Spawn<Building_MonolynTurretCE>("MN_DownpourTurret", 10, 10, map);
            // A new Faction() is not the player's, so this turret and the grav cannon below must
            // ignore attack orders and show no gizmos.
            var other = Game.Spawn<Building_MonolynTurretCE>("MN_DownpourTurret", 12, 10, map, new Faction());
            var otherGrav = Game.GravCannon(map, false, new Faction());

            player.OrderAttack(target);
            other.OrderAttack(target);

            Assert.Same(target, player.ForcedTarget.Thing);
            Assert.False(other.ForcedTarget.IsValid);
            Assert.Empty(other.GetGizmos());
            Assert.Empty(otherGrav.GetGizmos());
        }

        [Fact]
        public void MissingGunDefIsLoggedAndTheGunStays()
        {
            var turret = Game.GravCannon(Game.Start(), false);
            Thing gun = turret.Gun;
            ThingDef gunDef = DefDatabase<ThingDef>.GetNamedSilentFail("MN_GravitonCannon");
            // The name is changed on the shared def object so that lookups by "MN_GravitonCannon"
            // fail.
            gunDef.defName = "MN_GravitonCannon_Gone";
            try
            {
                turret.MakeGunA();
            }
            finally
            {
                // The name is restored in finally, even if MakeGunA throws, so later lookups by
                // the name find the def again.
                gunDef.defName = "MN_GravitonCannon";
            }

            // A failed lookup leaves the old gun in place and logs an error that names the missing
            // def.
            Assert.Same(gun, turret.Gun);
            Assert.Contains(Log.Messages, m => m.type == LogMessageType.Error
                && m.text == "[MonolynCEPatch] ThingDef 'MN_GravitonCannon' not found.");
        }
    }
}
