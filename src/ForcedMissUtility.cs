/*
 * Maps a verb's source equipment def name to a forced-miss radius: 10 for MN_DownpourCannon, 5 for
 * MN_GravitonCannon and 2 for MN_RepulsorCannon. It returns 0 for any other name, or when the
 * verb, equipment or def is null.
 */
using Verse;

namespace MonolynCEPatch
{
    public static class ForcedMissUtility
    {
        public static float GetForcedMissRadius(Verb verb)
        {
            string defName = verb?.EquipmentSource?.def?.defName;
            if (string.IsNullOrEmpty(defName))
                return 0f;

            switch (defName)
            {
                case "MN_DownpourCannon":
                    return 10f;
                case "MN_GravitonCannon":
                    return 5f;
                case "MN_RepulsorCannon":
                    return 2f;
                default:
                    return 0f;
            }
        }
    }
}
