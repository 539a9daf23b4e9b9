/*
 * Adds 20 percent to the computed buy price of the heavy tactical backpack only; other items keep
 * their price.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace DeltaTacticalBackpacks;

[HarmonyPatch(typeof(TradeUtility), "GetPricePlayerBuy")]
public static class TradeUtility_GetPricePlayerBuy_Patch
{
public static void Postfix(Thing thing, ref float __result)
{
if (thing?.def?.defName == "DeltaTacticalBackpack_HeavyTactical")
{
__result *= 1.2f;
}
}
}
