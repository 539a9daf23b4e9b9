/*
 * Halves the game's computed sell price for any tactical backpack the player sells.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace DeltaTacticalBackpacks;

[HarmonyPatch(typeof(TradeUtility), "GetPricePlayerSell")]
public static class TradeUtility_GetPricePlayerSell_Patch
{
public static void Postfix(Thing thing, ref float __result)
{
if (BackpackUtility.IsTacticalBackpack(thing))
{
__result *= 0.5f;
}
}
}
