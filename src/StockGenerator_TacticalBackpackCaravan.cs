/*
 * Stocks caravan traders with tactical backpacks chosen by the visiting faction's tech level.
 * GenerateThings finds the faction's level in the fixed TradeGroups table and resolves that
 * group's def names to loaded ThingDefs. It then yields zero or one randomly picked def, built
 * through StockGeneratorUtility. HandlesThingDef claims every tactical backpack def for this
 * generator.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace DeltaTacticalBackpacks
{
    public class StockGenerator_TacticalBackpackCaravan : StockGenerator
    {
        private struct TradeGroup
        {
            public readonly TechLevel techLevel;

            public readonly string[] defNames;

            public TradeGroup(TechLevel techLevel, params string[] defNames)
            {
                this.techLevel = techLevel;
                this.defNames = defNames;
            }
        }

        /// <summary>
        /// Tech levels with no entry here, such as Neolithic or Medieval, get no backpacks.
        /// </summary>
        private static readonly TradeGroup[] TradeGroups = new TradeGroup[]
        {
            new TradeGroup(TechLevel.Industrial, "DeltaTacticalBackpack_SimpleSatchel"),
            new TradeGroup(TechLevel.Spacer, "DeltaTacticalBackpack_SimpleTactical", "DeltaTacticalBackpack_LargeMountaineering"),
            new TradeGroup(TechLevel.Ultra, "DeltaTacticalBackpack_ReconTactical", "DeltaTacticalBackpack_SurvivalTactical", "DeltaTacticalBackpack_HeavyTactical")
        };

        public override bool HandlesThingDef(ThingDef thingDef)
        {
            return BackpackUtility.IsTacticalBackpackDef(thingDef);
        }

        public override IEnumerable<Thing> GenerateThings(PlanetTile forTile, Faction faction)
        {
            // Nothing is stocked without a faction def, or for any trader whose defName lacks
            // "Caravan".
            if (faction?.def == null || trader == null || trader.defName?.Contains("Caravan") != true)
            {
                yield break;
            }

            TradeGroup? tradeGroup = TradeGroupFor(faction.def.techLevel);
            if (!tradeGroup.HasValue)
            {
                yield break;
            }

            // Names that fail to resolve are silently dropped, so a missing def shrinks the pool
            // instead of throwing.
            List<ThingDef> defs = tradeGroup.Value.defNames.Select(defName => DefDatabase<ThingDef>.GetNamedSilentFail(defName)).Where(def => def != null).ToList();
            // The roll gives 0 or 1, capped by the pool size: an empty pool or a roll of 0 stocks
            // nothing. Removing each picked def keeps a def from repeating if more picks were
            // allowed.
            int pickCount = Mathf.Min(Rand.RangeInclusive(0, 1), defs.Count);
            for (int i = 0; i < pickCount; i++)
            {
                ThingDef pickedDef = defs.RandomElement();
                defs.Remove(pickedDef);
                // The heavy model always comes as a single item; the others come as 1 or 2.
                int count = pickedDef.defName == "DeltaTacticalBackpack_HeavyTactical" ? 1 : Rand.RangeInclusive(1, 2);
                foreach (Thing item in StockGeneratorUtility.TryMakeForStock(pickedDef, count, faction))
                {
                    yield return item;
                }
            }
        }

        private static TradeGroup? TradeGroupFor(TechLevel techLevel)
        {
            for (int i = 0; i < TradeGroups.Length; i++)
            {
                TradeGroup group = TradeGroups[i];
                if (group.techLevel == techLevel)
                {
                    return group;
                }
            }

            return null;
        }
    }
}
