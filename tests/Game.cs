/*
 * Starts the game's part once for all tests, as the example does, and spawns things from their
 * defs. The stand-ins keep their log, texts and sounds in statics, so the tests run one at a time.
 */
using MonolynCEPatch;
using RimWorld;
using Verse;
using Verse.Sound;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonolynCEPatch.Tests
{
    internal static class Game
    {
        /// <summary>
        /// Loads the defs and runs the startup step, then clears what earlier tests left behind.
        /// </summary>
        public static Map Start()
        {
            PlayDataLoader.LoadAllPlayData(typeof(HarmonyInit).Assembly);
            Log.Clear();
            MoteMaker.ThrownTexts.Clear();
            SoundStarter.PlayedOneShots.Clear();
            return new Map(40, 40);
        }

        public static T Make<T>(string defName) where T : Thing
        {
            return (T)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamedSilentFail(defName));
        }

        public static T Spawn<T>(T thing, int x, int z, Map map, Faction faction = null) where T : Thing
        {
            thing.SetFaction(faction ?? Faction.OfPlayer);
            GenSpawn.Spawn(thing, new IntVec3(x, 0, z), map);
            return thing;
        }

        public static Building_MNGravCannonCE GravCannon(Map map, bool attractor, Faction faction = null)
        {
            var turret = Make<Building_MNGravCannonCE>("MN_GravCannonTurret");
            turret.Attractor = attractor;
            return Spawn(turret, 5, 5, map, faction);
        }

        public static T Spawn<T>(string defName, int x, int z, Map map, Faction faction = null) where T : Thing
        {
            return Spawn(Make<T>(defName), x, z, map, faction);
        }
    }
}
