/*
 * Adds a store-in-backpack button to each inventory row of the pawn gear tab. The prefix saves the
 * row's y position, so the postfix can place the button on the row the original method just drew.
 * A click moves a single item directly, or opens a slider for stacks and stores the chosen count.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace DeltaTacticalBackpacks;

[HarmonyPatch(typeof(ITab_Pawn_Gear), "DrawThingRow")]
public static class ITab_Pawn_Gear_DrawThingRow_Patch
{
public static void Prefix(float y, out float __state)
{
__state = y;
}

public static void Postfix(float width, Thing thing, bool inventory, float __state)
{
if (!inventory || thing == null)
{
return;
}

Pawn pawn = BackpackUtility.InventoryOwner(thing);
CompBackpackUi backpack = BackpackUtility.EquippedBackpack(pawn);
// Backpacks get no button, including the worn one, so a backpack is never stored inside another.
if (pawn == null || backpack == null || thing == backpack.parent || BackpackUtility.IsTacticalBackpack(thing))
{
return;
}

Rect rect = new Rect(width - 154f, __state + 2f, 24f, 24f);
TooltipHandler.TipRegion(rect, "DeltaTacticalBackpack_StoreInBackpack".Translate());
if (!Widgets.ButtonImage(rect, backpack.parent.def.uiIcon))
{
return;
}

if (thing.stackCount > 1)
{
// The slider runs from 1 to the full stack and starts at the full stack.
Find.WindowStack.Add(new Dialog_Slider("DeltaTacticalBackpack_SelectStoreCount".Translate(thing.LabelCap), 1, thing.stackCount, delegate(int count)
{
TryStoreCount(backpack, thing, count);
}, thing.stackCount));
return;
}

// A failed store shows the component's reason as a rejected-input message.
if (!backpack.TryAddThing(thing, out var rejectReason))
{
Messages.Message(rejectReason, MessageTypeDefOf.RejectInput, historical: false);
}
}

private static void TryStoreCount(CompBackpackUi backpack, Thing thing, int count)
{
    if (!backpack.TryAddThing(thing, count, out string rejectReason))
    {
        Messages.Message(rejectReason, MessageTypeDefOf.RejectInput, historical: false);
    }
}
}
