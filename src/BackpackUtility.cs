/*
 * Static helpers that find the backpack component among a pawn's worn apparel, recognize backpack
 * things and defs, and find the pawn whose inventory holds a thing.
 */
using System.Linq;
using RimWorld;
using Verse;

namespace DeltaTacticalBackpacks
{
    public static class BackpackUtility
    {
        private const string BackpackLayerDefName = "DeltaTacticalBackpackLayer";

        /// <summary>
        /// Returns the first worn apparel carrying CompBackpackUi, in WornApparel order. It returns
        /// null for a null pawn or a pawn with no apparel tracker.
        /// </summary>
        public static CompBackpackUi EquippedBackpack(Pawn pawn)
        {
            if (pawn?.apparel?.WornApparel == null)
            {
                return null;
            }

            foreach (Apparel apparel in pawn.apparel.WornApparel)
            {
                CompBackpackUi comp = apparel.GetComp<CompBackpackUi>();
                if (comp != null)
                {
                    return comp;
                }
            }

            return null;
        }

        public static bool IsTacticalBackpack(Thing thing)
        {
            return thing?.def != null && IsTacticalBackpackDef(thing.def);
        }

        /// <summary>
        /// A def counts as a backpack if it declares the component's properties, or failing that if
        /// it is worn on the named layer, even when it lacks the component.
        /// </summary>
        public static bool IsTacticalBackpackDef(ThingDef def)
        {
            if (def == null)
            {
                return false;
            }

            if (def.GetCompProperties<CompProperties_BackpackUi>() != null)
            {
                return true;
            }

            return def.apparel?.layers != null && def.apparel.layers.Any(layer => layer.defName == BackpackLayerDefName);
        }

        /// <summary>
        /// Returns null unless the thing is held by a pawn's inventory tracker.
        /// </summary>
        public static Pawn InventoryOwner(Thing thing)
        {
            return (thing?.holdingOwner?.Owner as Pawn_InventoryTracker)?.pawn;
        }
    }
}
