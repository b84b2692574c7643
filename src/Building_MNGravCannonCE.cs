/*
 * A turret building that switches its mounted weapon between two gun definitions, chosen by the
 * Attractor flag. The player-only toggle gizmo, and SpawnSetup when the installed gun is not the
 * flag's, go through MakeGunA or MakeGunR. These create a new gun thing and use reflection to
 * write it, with its ammo comp, into the base turret's non-public fields, then call the base's
 * non-public InitGun. UpdateGunVerbs then binds each verb of the new gun back to this building.
 * The flag is saved under the key weaponMode, and the stats panel adds one damage row for each
 * projectile definition that exists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CombatExtended;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI.Group;
using Verse.Sound;

namespace MonolynCEPatch
{
    public class Building_MNGravCannonCE : Building_MonolynTurretCE
    {
        /// <summary>
        /// Reflection handles, filled on first access by the properties below. A null means
        /// Building_TurretGunCE has no member by that name, and SetGunByDefName then refuses to
        /// swap.
        /// </summary>
        private static FieldInfo gunIntField;
        private static FieldInfo compAmmoField;
        private static MethodInfo initGunMethod;

        private static FieldInfo GunIntField { get { return gunIntField ?? (gunIntField = typeof(Building_TurretGunCE).GetField("gunInt", BindingFlags.NonPublic | BindingFlags.Instance)); } }
        private static FieldInfo CompAmmoField { get { return compAmmoField ?? (compAmmoField = typeof(Building_TurretGunCE).GetField("compAmmo", BindingFlags.NonPublic | BindingFlags.Instance)); } }
        private static MethodInfo InitGunMethod { get { return initGunMethod ?? (initGunMethod = typeof(Building_TurretGunCE).GetMethod("InitGun", BindingFlags.NonPublic | BindingFlags.Instance)); } }

        /// <summary>
        /// True selects the MN_GravitonCannon gun and false selects MN_RepulsorCannon. ExposeData
        /// restores it and SpawnSetup reads it to decide whether the installed gun must be rebuilt.
        /// </summary>
        public bool Attractor = false;

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);

            // This runs after base.SpawnSetup, so the gun chosen by the flag is the one left
            // installed. A gun that already matches the flag, as after loading or reinstalling,
            // is kept with its magazine and only its verbs are bound again.
            if (Gun?.def.defName == (Attractor ? "MN_GravitonCannon" : "MN_RepulsorCannon"))
                UpdateGunVerbs();
            else if (Attractor)
                MakeGunA();
            else
                MakeGunR();
        }

        // ── Gun source ────────────────────────────────────────────

        public void MakeGunR()
        {
            SetGunByDefName("MN_RepulsorCannon");
        }

        public void MakeGunA()
        {
            SetGunByDefName("MN_GravitonCannon");
        }

        private void SetGunByDefName(string defName)
        {
            // A missing def is logged and the current gun stays untouched; nothing is thrown.
            ThingDef gun = DefDatabase<ThingDef>.GetNamedSilentFail(defName);
            if (gun == null)
            {
                Log.Error("[MonolynCEPatch] ThingDef '" + defName + "' not found.");
                return;
            }

            FieldInfo gunIntFi = GunIntField;
            FieldInfo compAmmoFi = CompAmmoField;
            MethodInfo initGunMi = InitGunMethod;

            // All three members must resolve before anything is written. Any one failing aborts
            // the swap, so gunInt and compAmmo are never set from different guns.
            if (gunIntFi == null || compAmmoFi == null || initGunMi == null)
            {
                Log.Error("[MonolynCEPatch] Building_TurretGunCE reflection failed "
                    + string.Format("(gunInt={0}, compAmmo={1}, InitGun={2}). ",
                        gunIntFi != null, compAmmoFi != null, initGunMi != null)
                    + "CE version mismatch?");
                return;
            }

            // Each call makes a new gun instance, including every toggle, so the stored ammo comp
            // always belongs to the new gun.
            Thing gunThing = ThingMaker.MakeThing(gun);

            // gunInt and compAmmo are assigned before InitGun is invoked, so the base initializer
            // works on the new gun.
            gunIntFi.SetValue(this, gunThing);
            compAmmoFi.SetValue(this, gunThing.TryGetComp<CompAmmoUser>());
            initGunMi.Invoke(this, null);

            // This is called last, after InitGun, so the caster and callback set here are the
            // final values on each verb.
            UpdateGunVerbs();
        }

        private void UpdateGunVerbs()
        {
            Thing gun = Gun;
            if (gun == null)
                return;

            CompEquippable equippable = gun.TryGetComp<CompEquippable>();
            if (equippable == null)
                return;

            List<Verb> verbs = equippable.AllVerbs;
            for (int i = 0; i < verbs.Count; i++)
            {
                Verb verb = verbs[i];
                // Each verb needs this turret as its caster and BurstComplete as its completion
                // callback. Without this loop nothing shown here connects the new gun's verbs to
                // the building.
                verb.caster = this;
                verb.castCompleteCallback = new Action(this.BurstComplete);
            }
        }

        // ── Gizmo / mode toggle ───────────────────────────────────

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo gizmo in base.GetGizmos())
            {
                yield return gizmo;
            }

            // Turrets not owned by the player get only the base gizmos.
            if (Faction != Faction.OfPlayer)
                yield break;

            // The label and description name the current mode; clicking switches to the other one.
            Command_Action weaponModeToggle = new Command_Action
            {
                defaultLabel = Attractor ? "인력 모드" : "척력 모드",
                defaultDesc = Attractor ? "현재 인력 발사. 클릭하여 척력 모드로 전환." : "현재 척력 발사. 클릭하여 인력 모드로 전환.",
                action = new Action(this.ToggleMode)
            };

            // The icon comes from the gun def of the current mode. If the def or its icon is
            // missing, the command keeps its default icon.
            ThingDef toggleIconDef = DefDatabase<ThingDef>.GetNamedSilentFail(
                Attractor ? "MN_GravitonCannon" : "MN_RepulsorCannon");
            if (toggleIconDef != null && toggleIconDef.uiIcon != null)
            {
                weaponModeToggle.icon = toggleIconDef.uiIcon;
            }

            yield return weaponModeToggle;
        }

        private void ToggleMode()
        {
            // Each click builds the opposite gun first and then records the new mode in the flag.
            if (this.Attractor)
            {
                this.MakeGunR();
                this.Attractor = false;
            }
            else
            {
                this.MakeGunA();
                this.Attractor = true;
            }
        }

        // ── Save / load ─────────────────────────────────────────────

        public override void ExposeData()
        {
            base.ExposeData();
            // Saves without this key load with false, which is repulsor mode.
            Scribe_Values.Look(ref Attractor, "weaponMode", false);
        }

        // ── Stats display ───────────────────────────────────────────

        public override IEnumerable<StatDrawEntry> SpecialDisplayStats()
        {
            foreach (StatDrawEntry entry in base.SpecialDisplayStats())
                yield return entry;

            // Both rows are read straight from the projectile defs, so both modes' damage is shown
            // whatever the current flag. A missing def or projectile drops only its own row.
            ThingDef gravBullet = DefDatabase<ThingDef>.GetNamedSilentFail("Bullet_GravitonCannon_CE");
            ThingDef repulBullet = DefDatabase<ThingDef>.GetNamedSilentFail("Bullet_RepulsorCannon_CE");

            if (gravBullet?.projectile != null)
            {
                // GetDamageAmount is called with a null weapon, so the row shows the def's own
                // damage. The priorities 5500 and 5499 place the graviton row just above the
                // repulsor row.
                yield return new StatDrawEntry(
                    StatCategoryDefOf.Weapon_Ranged,
                    "인력 모드 피해량",
                    gravBullet.projectile.GetDamageAmount(null).ToString(),
                    "인력 (검은 촉매를 통한 끌어당김) 모드의 발사 피해량.",
                    5500);
            }
            if (repulBullet?.projectile != null)
            {
                yield return new StatDrawEntry(
                    StatCategoryDefOf.Weapon_Ranged,
                    "척력 모드 피해량",
                    repulBullet.projectile.GetDamageAmount(null).ToString(),
                    "척력 (검은 촉매를 통한 밀어냄) 모드의 발사 피해량.",
                    5499);
            }
        }
    }
}
