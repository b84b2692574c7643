/*
 * A repulsor shell that first runs the normal explosive impact. It then knocks back pawns within
 * the explosion radius that have line of sight to the impact cell, and stuns each of them for 60
 * ticks.
 */
using System.Linq;
using ASEL;
using UnityEngine;
using Verse;

namespace MonolynCEPatch
{
    public class Projectile_Repulsor_CE : CombatExtended.ProjectileCE_Explosive
    {
        public override void Impact(Thing hitThing)
        {
            Map map = base.Map;
            IntVec3 center = base.Position;
            float radius = def?.projectile?.explosionRadius ?? 0f;

            base.Impact(hitThing);

            if (map == null || radius <= 0f)
                return;

            var pawns = GenRadial.RadialDistinctThingsAround(center, map, radius, true)
                .OfType<Pawn>()
                .Where(p => GenSight.LineOfSight(center, p.Position, p.Map))
                .ToList();

            for (int i = 0; i < pawns.Count; i++)
            {
                Pawn p = pawns[i];
                if (p == null || p.Destroyed || !p.Spawned)
                    continue;

                float dist = p.Position.DistanceTo(center);
                // Only pawns more than 3.5 cells inside the radius are moved. For example, with
                // radius 6, a pawn 1 cell away gives 6 - 1 - 3.5 = 1.5 and is knocked back. A pawn
                // 3 cells away gives 0 and is only stunned.
                float moveBlocks = Mathf.Max(0f, radius - dist - 3.5f);
                if (moveBlocks > 0f)
                    KnockBackUtility.KnockBack(p, center, moveBlocks, 0);

                if (p.stances?.stunner != null)
                    p.stances.stunner.StunFor(60, null, true, true, false);
            }
        }
    }
}
