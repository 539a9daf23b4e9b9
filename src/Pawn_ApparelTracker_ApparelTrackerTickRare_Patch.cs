/*
 * After each rare apparel tick, the pawn's first worn backpack gets to tick its stored contents
 * when they are due.
 */
using HarmonyLib;
using RimWorld;

namespace DeltaTacticalBackpacks
{
    [HarmonyPatch(typeof(Pawn_ApparelTracker), "ApparelTrackerTickRare")]
    public static class Pawn_ApparelTracker_ApparelTrackerTickRare_Patch
    {
        public static void Postfix(Pawn_ApparelTracker __instance)
        {
            BackpackUtility.EquippedBackpack(__instance?.pawn)?.TickContentsIfDue();
        }
    }
}
