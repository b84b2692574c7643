/*
 * Stand-in for the Combat Extended parts that the mod uses and patches: the gun turret, the
 * projectile verbs with their aim, the projectiles with a plain flight that sets a shell down where
 * it was aimed, CE's explosion and the texture bounds measure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;

namespace CombatExtended
{
    public class CompAmmoUser : ThingComp
    {
    }

    public class Building_TurretGunCE : Building
    {
        private Thing gunInt;
        private CompAmmoUser compAmmo;
        private LocalTargetInfo forcedTarget = LocalTargetInfo.Invalid;
        public int burstCooldownTicksLeft;

        public Thing Gun => gunInt;
        public CompAmmoUser CompAmmo => compAmmo;
        public LocalTargetInfo ForcedTarget => forcedTarget;

        protected virtual bool CanSetForcedTarget => true;

        // The gun is made once with the turret, so spawning it again keeps the same gun.
        public override void PostMake()
        {
            base.PostMake();
            gunInt = ThingMaker.MakeThing(def.building.turretGunDef);
            compAmmo = gunInt.TryGetComp<CompAmmoUser>();
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            InitGun();
        }

        /// <summary>
        /// Readies the gun's verbs to fire from this turret.
        /// </summary>
        private void InitGun()
        {
            foreach (Verb verb in gunInt.TryGetComp<CompEquippable>().AllVerbs)
                verb.caster = this;
        }

        protected void BurstComplete() => burstCooldownTicksLeft = 60;

        public void OrderAttack(LocalTargetInfo targ)
        {
            if (CanSetForcedTarget)
                forcedTarget = targ;
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo gizmo in base.GetGizmos())
                yield return gizmo;
            // In the game this opens the targeter, which then calls OrderAttack.
            if (CanSetForcedTarget)
                yield return new Command_Action { defaultLabel = "CommandSetForceAttackTarget".Translate() };
        }
    }

    public class ShiftVecReport
    {
        public Pawn targetPawn;
    }

    public class ProjectilePropertiesCE : ProjectileProperties
    {
        public float speed;
        // Drop per tick squared, in cells.
        public float GravityPerWidth = 1f;
    }

    public class Verb_LaunchProjectileCE : Verb
    {
        public Vector2 newTargetLoc;
        public Vector2 sourceLoc;
        public float shotAngle;
        public float shotRotation;
        public float distance;
        private float estimatedTargDist = -1f;

        protected float ShotHeight => 1f;
        public float ShotSpeed => projectilePropsCE.speed;
        public ProjectilePropertiesCE projectilePropsCE => verbProps.defaultProjectile.projectile as ProjectilePropertiesCE;

        /// <summary>
        /// The straight line from source to target, in radians above the horizontal.
        /// </summary>
        protected virtual float ShotAngle(Vector3 source, Vector3 targetPos)
        {
            float dx = new Vector2(targetPos.x - source.x, targetPos.z - source.z).magnitude;
            return Mathf.Atan2(targetPos.y - source.y, dx);
        }

        /// <summary>
        /// The heading on the map, in degrees from the x axis toward the z axis.
        /// </summary>
        protected virtual float ShotRotation(Vector3 source, Vector3 targetPos)
        {
            return Mathf.Atan2(targetPos.z - source.z, targetPos.x - source.x) * Mathf.Rad2Deg;
        }

        public virtual float HighlightFieldRadiusAroundTarget(out bool needLOSToCenter)
        {
            needLOSToCenter = true;
            return verbProps.defaultProjectile.projectile.explosionRadius;
        }

        public virtual void ShiftTarget(ShiftVecReport report, Vector3 v, out float targetHeight, bool calculateMechanicalOnly = false, bool isInstant = false)
        {
            sourceLoc = new Vector2(caster.DrawPos.x, caster.DrawPos.z);
            newTargetLoc = new Vector2(v.x, v.z);
            targetHeight = 0f;
            var source = new Vector3(sourceLoc.x, ShotHeight, sourceLoc.y);
            var target = new Vector3(v.x, 0f, v.z);
            shotAngle = ShotAngle(source, target);
            shotRotation = ShotRotation(source, target);
            distance = (newTargetLoc - sourceLoc).magnitude;
            estimatedTargDist = distance;
        }

        public override bool TryCastShot()
        {
            var report = new ShiftVecReport { targetPawn = currentTarget.Thing as Pawn };
            ShiftTarget(report, currentTarget.Cell.ToVector3Shifted(), out float targetHeight);
            var projectile = (ProjectileCE)ThingMaker.MakeThing(verbProps.defaultProjectile);
            GenSpawn.Spawn(projectile, caster.Position, caster.Map);
            projectile.Launch(caster, sourceLoc, shotRotation, estimatedTargDist);
            return true;
        }
    }

    public class Verb_ShootCE : Verb_LaunchProjectileCE
    {
    }

    public class Verb_ShootMortarCE : Verb_ShootCE
    {
        /// <summary>
        /// The high arc that lands at the target: tan θ = (v² + √(v⁴ − g(g·dx² − 2·h·v²))) / (g·dx),
        /// with h the launch point's height above the target; 45° when the target is out of reach.
        /// </summary>
        protected override float ShotAngle(Vector3 source, Vector3 targetPos)
        {
            ProjectilePropertiesCE pp = projectilePropsCE;
            if (pp == null)
                return base.ShotAngle(source, targetPos);
            float v2 = ShotSpeed * ShotSpeed;
            float g = pp.GravityPerWidth;
            float dx = new Vector2(targetPos.x - source.x, targetPos.z - source.z).magnitude;
            float h = source.y - targetPos.y;
            float discriminant = v2 * v2 - g * (g * dx * dx - 2f * h * v2);
            if (discriminant < 0f)
                return (float)Math.PI / 4f;
            return Mathf.Atan((v2 + Mathf.Sqrt(discriminant)) / (g * dx));
        }
    }

    public class ProjectileCE : ThingWithComps
    {
        public Thing launcher;

        /// <summary>
        /// A plain flight: the projectile comes down the given distance along its heading and
        /// hits the first pawn on that cell, if any.
        /// </summary>
        public void Launch(Thing launcher, Vector2 origin, float shotRotation, float distance)
        {
            this.launcher = launcher;
            double heading = shotRotation / Mathf.Rad2Deg;
            Vector2 landing = origin + new Vector2((float)Math.Cos(heading), (float)Math.Sin(heading)) * distance;
            Position = new Vector3(landing.x, 0f, landing.y).ToIntVec3();
            Impact(Map.ThingsAt(Position).OfType<Pawn>().FirstOrDefault());
        }

        public virtual void Impact(Thing hitThing)
        {
            if (hitThing != null)
                hitThing.HitPoints -= def.projectile.GetDamageAmount(launcher);
            Destroy();
        }
    }

    public class ProjectileCE_Explosive : ProjectileCE
    {
        public override void Impact(Thing hitThing)
        {
            ProjectileProperties props = def.projectile;
            GenExplosionCE.DoExplosion(Position, Map, props.explosionRadius, props.damageDef, launcher,
                props.GetDamageAmount(launcher), 0f, null);
            base.Impact(hitThing);
        }
    }

    public static class GenExplosionCE
    {
        /// <summary>
        /// Takes the widest vanilla overload's parameters in its order, then CE's own; the radius
        /// is scaled by scaleFactor.
        /// </summary>
        public static void DoExplosion(IntVec3 center, Map map, float radius, DamageDef damType, Thing instigator,
            int damAmount, float armorPenetration, SoundDef explosionSound, ThingDef weapon = null,
            ThingDef projectile = null, Thing intendedTarget = null, ThingDef postExplosionSpawnThingDef = null,
            float postExplosionSpawnChance = 0f, int postExplosionSpawnThingCount = 1,
            bool applyDamageToExplosionCellsNeighbors = false, float chanceToStartFire = 0f, bool damageFalloff = false,
            float height = 0f, float scaleFactor = 1f)
        {
            Log.Message($"CE explosion at {center}, radius {radius * scaleFactor}, damage {damAmount}, "
                + $"spawn count {postExplosionSpawnThingCount}");
            GenExplosion.DamageThingsAround(center, map, radius * scaleFactor, damType, damAmount);
        }
    }

    public static class BoundsInjector
    {
        public enum GraphicType
        {
            Pawn,
            Apparel,
            Weapon
        }

        /// <summary>
        /// Measures the graphic plainly by its draw size; CE crops the texture to what it shows.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector2 ExtractBounds(Graphic graphic, GraphicType type)
        {
            return graphic.drawSize;
        }
    }
}
