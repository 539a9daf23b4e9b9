/*
 * Adds half the mass of items stored in the worn backpack to the pawn's inventory mass, so stored
 * items count at half weight.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace DeltaTacticalBackpacks;

[HarmonyPatch(typeof(MassUtility), nameof(MassUtility.InventoryMass))]
public static class MassUtility_InventoryMass_Patch
{
public static void Postfix(Pawn p, ref float __result)
{
CompBackpackUi backpack = BackpackUtility.EquippedBackpack(p);
if (backpack != null)
{
__result += backpack.StoredMass() * 0.5f;
}
}
}
