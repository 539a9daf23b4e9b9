/*
 * Doubles the hunting stealth stat for a pawn wearing the recon tactical backpack. The pawn comes
 * from the request itself or from its thing; every other stat passes through untouched.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace DeltaTacticalBackpacks;

[HarmonyPatch(typeof(StatWorker), nameof(StatWorker.GetValue), typeof(StatRequest), typeof(bool))]
public static class StatWorker_GetValue_Patch
{
public static void Postfix(StatDef ___stat, StatRequest req, ref float __result)
{
Pawn pawn = req.Pawn ?? (req.Thing as Pawn);
if (___stat == StatDefOf.HuntingStealth && pawn?.apparel?.WornApparel != null)
{
foreach (Apparel apparel in pawn.apparel.WornApparel)
{
if (apparel?.def?.defName == "DeltaTacticalBackpack_ReconTactical")
{
__result *= 2f;
// Stopping at the first match applies the doubling only once.
break;
}
}
}
}
}
