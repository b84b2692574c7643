/*
 * Stand-in for the ASEL parts that the mod uses and patches: light storage on lanterns and
 * buildings with a plain light network, knock-back, and the types whose vanilla explosions the mod
 * redirects, each with the one method that sets one off.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;

namespace ASEL
{
    /// <summary>
    /// The light a worn lantern holds. ASEL keeps it private; the mod reaches it by reflection.
    /// </summary>
    public class CompLightStorageLantern : ThingComp
    {
#pragma warning disable CS0169
        private float currentLight;
#pragma warning restore CS0169
    }

    public class CompLightStorage : ThingComp
    {
        public float currentLight;

        public void UseLight(float amount) => currentLight -= amount;
    }

    /// <summary>
    /// Marks a building that hands its stored light on to receivers on its map.
    /// </summary>
    public class CompLightDistributor : ThingComp
    {
    }

    public class CompLightReceiver : ThingComp
    {
        /// <summary>
        /// Moves all the light of the distributors on this map into this building's storage.
        /// </summary>
        public void SignalDistributorsToDistribute()
        {
            CompLightStorage own = parent.GetComp<CompLightStorage>();
            foreach (ThingWithComps distributor in parent.Map.listerThings.AllThings.OfType<ThingWithComps>()
                .Where(t => t.GetComp<CompLightDistributor>() != null))
            {
                CompLightStorage source = distributor.GetComp<CompLightStorage>();
                own.currentLight += source.currentLight;
                source.currentLight = 0f;
            }
        }
    }

    public static class MonolynUtility
    {
        public static CompLightStorageLantern FindLightComp(Pawn pawn)
        {
            return pawn.apparel.WornApparel.Select(a => a.GetComp<CompLightStorageLantern>()).FirstOrDefault(c => c != null);
        }
    }

    public static class KnockBackUtility
    {
        /// <summary>
        /// Moves the pawn cell by cell away from origin for the rounded distance, stopping before a
        /// cell it can't stand on. The last number is passed as 0 by the mod and not used here.
        /// </summary>
        public static void KnockBack(Pawn pawn, IntVec3 origin, float distance, int extra)
        {
            Vector3 start = pawn.Position.ToVector3Shifted();
            Vector3 direction = (pawn.Position - origin).ToVector3().normalized;
            for (int step = 1; step <= Mathf.RoundToInt(distance); step++)
            {
                IntVec3 next = (start + direction * step).ToIntVec3();
                if (!next.Standable(pawn.Map))
                    break;
                pawn.Position = next;
            }
        }
    }

    public class MNPunishment : ThingWithComps
    {
        public Thing instigator;

        public override void Tick()
        {
            GenExplosion.DoExplosion(Position, Map, 2.9f, DamageDefOf.Bomb, instigator, 60, 1f);
            Destroy();
        }
    }

    public class Building_BaptismalFont : Building
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Purify()
        {
            GenExplosion.DoExplosion(Position, Map, 2.9f, DamageDefOf.Bomb, this, 20, 0.5f, null, chanceToStartFire: 0.1f);
        }
    }

    public class CompAbilityEffect_ThermalCleave
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(Pawn caster, IntVec3 target)
        {
            GenExplosion.DoExplosion(target, caster.Map, 1.9f, DamageDefOf.Bomb, caster, 15, 0.3f);
        }
    }

    public class CompAbilityEffect_PurificationSlash
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(Pawn caster, IntVec3 target)
        {
            GenExplosion.DoExplosion(target, caster.Map, 1.9f, DamageDefOf.Bomb, caster, 18, 0.3f);
        }
    }

    public class CompAbilityEffect_FireSpewPurification
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(Pawn caster, IntVec3 target)
        {
            GenExplosion.DoExplosion(target, caster.Map, 2.9f, DamageDefOf.Bomb, caster, 12, 0f, null, chanceToStartFire: 0.5f);
        }
    }

    public class Hediff_PurificationMN
    {
        public Pawn pawn;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PostRemoved()
        {
            GenExplosion.DoExplosion(pawn.Position, pawn.Map, 1.9f, DamageDefOf.Bomb, pawn, 10, 0f);
        }
    }

    public class TrailProjectile_Explosion : ThingWithComps
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Explode()
        {
            GenExplosion.DoExplosion(Position, Map, 1.9f, DamageDefOf.Bomb, this, 25, 0.2f);
            Destroy();
        }
    }
}
