/*
 * A graviton shell that first runs the normal explosive impact. It then pulls every spawned pawn
 * within the explosion radius that has line of sight to the impact cell onto that cell, ends its
 * job and pathing, and stuns it.
 */
using System.Linq;
using Verse;

namespace MonolynCEPatch
{
    public class Projectile_Graviton_CE : CombatExtended.ProjectileCE_Explosive
    {
        public override void Impact(Thing hitThing)
        {
            // Map, cell and radius are read before base.Impact, because the impact may destroy the
            // projectile and leave Map null. A zero or missing radius skips the pull.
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

                if (p.jobs != null && p.CurJob != null)
                    p.jobs.EndCurrentJob(Verse.AI.JobCondition.InterruptForced, false, true);

                // Setting Position moves the pawn instantly. The pather reset after it stops the
                // pawn from continuing its old path as if it were still in the old cell.
                p.Position = center;

                if (p.pather != null)
                {
                    p.pather.StopDead();
                    p.pather.ResetToCurrentPosition();
                }

                if (p.stances?.stunner != null)
                {
                    p.stances.stunner.StunFor(60, null, true, false, false);
                    // A downed pawn gets a second, longer stun call on top of the 60-tick one.
                    if (p.Downed)
                        p.stances.stunner.StunFor(120, null, false, true, false);
                }
            }
        }
    }
}
