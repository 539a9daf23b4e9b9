/*
 * Adds the pawn's mass capacity offset stat to carrying capacity. A null pawn, or one with no
 * apparel tracker, keeps the base value.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace DeltaTacticalBackpacks;

[HarmonyPatch(typeof(MassUtility), nameof(MassUtility.Capacity))]
public static class MassUtility_Capacity_Patch
{
public static void Postfix(Pawn p, ref float __result)
{
if (p?.apparel != null)
{
__result += p.GetStatValue(DeltaTacticalBackpackStatDefOf.DeltaTacticalBackpack_MassCapacityOffset);
}
}
}
