// NPC backpacks, hunting stealth, trade prices and caravan stock, reached from the host's pawn
// generation, stats, prices and trader stock.
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

namespace DeltaTacticalBackpacks.Tests
{
    public class NpcAndTradeTests : HostTest
    {
        private static Faction FactionOf(string defName) => new Faction { def = DefDatabase<FactionDef>.GetNamed(defName) };

        private static List<Pawn> Generate(string factionDefName, bool forceNoGear = false)
        {
            // Seeding with 1 makes the 2000 generated pawns the same on every run, so the counts
            // below are repeatable.
            Rand.Seed = 1;
            return Enumerable.Range(0, 2000).Select(_ => PawnGenerator.GeneratePawn(new PawnGenerationRequest(FactionOf(factionDefName), forceNoGear))).ToList();
        }

        private static List<List<Thing>> Stock(string traderKind, string factionDefName)
        {
            Rand.Seed = 1;
            // Takes the trader kind's own backpack generator, or binds a fresh one to that kind,
            // so kinds without it can still be asked what it would stock.
            StockGenerator generator = DefDatabase<TraderKindDef>.GetNamed(traderKind).stockGenerators.OfType<StockGenerator_TacticalBackpackCaravan>().SingleOrDefault()
                ?? new StockGenerator_TacticalBackpackCaravan { trader = DefDatabase<TraderKindDef>.GetNamed(traderKind) };
            // Generates 200 stocks on tile 0 for the given faction.
            return Enumerable.Range(0, 200).Select(_ => generator.GenerateThings(new PlanetTile(0), FactionOf(factionDefName)).ToList()).ToList();
        }

        [Fact]
        public void GeneratedNpcs_SometimesWearABackpackOfTheirTechLevel_Biocoded()
        {
            var worn = Generate("Empire").Select(p => (pawn: p, pack: BackpackUtility.EquippedBackpack(p))).Where(w => w.pack != null).ToList();
            var ultra = new[] { "DeltaTacticalBackpack_ReconTactical", "DeltaTacticalBackpack_SurvivalTactical", "DeltaTacticalBackpack_HeavyTactical", "DeltaTacticalBackpack_HeavyTacticalMountaineering" };

            // Between 10 and 60 of the 2000 Empire pawns wear a backpack, and each one is of the
            // four listed defs.
            Assert.InRange(worn.Count, 10, 60);
            Assert.All(worn, w => Assert.Contains(w.pack.parent.def.defName, ultra));
            // Only backpacks with CompBiocodable are checked. At least one must exist, and each is
            // coded to the pawn wearing it.
            var biocodable = worn.Where(w => w.pack.parent.TryGetComp<CompBiocodable>() != null).ToList();
            Assert.NotEmpty(biocodable);
            Assert.All(biocodable, w => Assert.Same(w.pawn, w.pack.parent.TryGetComp<CompBiocodable>().CodedPawn));
        }

        [Fact]
        public void PlayerPawnsAndForceNoGear_NeverGetABackpack()
        {
            // Player colonists never get a backpack, and neither do Empire pawns generated with
            // forceNoGear.
            Assert.All(Generate("PlayerColony"), p => Assert.Null(BackpackUtility.EquippedBackpack(p)));
            Assert.All(Generate("Empire", forceNoGear: true), p => Assert.Null(BackpackUtility.EquippedBackpack(p)));
        }

        [Fact]
        public void ReconBackpack_DoublesHuntingStealthOnly()
        {
            Pawn recon = Colonist("DeltaTacticalBackpack_ReconTactical");
            Pawn survival = Colonist("DeltaTacticalBackpack_SurvivalTactical");

            // The recon pack gives 0.6 hunting stealth against the survival pack's 0.3, yet both
            // have the same market value.
            Assert.Equal(0.6f, recon.GetStatValue(StatDefOf.HuntingStealth), 5);
            Assert.Equal(0.3f, survival.GetStatValue(StatDefOf.HuntingStealth), 5);
            Assert.Equal(survival.GetStatValue(StatDefOf.MarketValue), recon.GetStatValue(StatDefOf.MarketValue));
        }

        [Fact]
        public void HeavyBackpack_CostsMoreToBuy_AndBackpacksSellForHalf()
        {
            Thing heavy = Make("DeltaTacticalBackpack_HeavyTactical");
            Thing satchel = Make("DeltaTacticalBackpack_SimpleSatchel");
            Thing steel = Make("Steel");
            float satchelValue = satchel.GetStatValue(StatDefOf.MarketValue);

            // Buying the heavy pack costs 900 times 1.2, which is 1080, while the satchel's buy
            // price is its plain market value.
            Assert.Equal(900f * 1.2f, TradeUtility.GetPricePlayerBuy(heavy), 3);
            Assert.Equal(satchelValue, TradeUtility.GetPricePlayerBuy(satchel));
            // Selling a backpack gives half its value, 450 for the heavy pack. Steel keeps its
            // market value both ways.
            Assert.Equal(450f, TradeUtility.GetPricePlayerSell(heavy), 3);
            Assert.Equal(satchelValue / 2f, TradeUtility.GetPricePlayerSell(satchel), 3);
            Assert.Equal(steel.GetStatValue(StatDefOf.MarketValue), TradeUtility.GetPricePlayerSell(steel));
            Assert.Equal(steel.GetStatValue(StatDefOf.MarketValue), TradeUtility.GetPricePlayerBuy(steel));
        }

        [Fact]
        public void CaravanStock_HoldsAtMostOneKindOfBackpackByTechLevel()
        {
            List<List<Thing>> stocks = Stock("Caravan_Outlander_BulkGoods", "Empire");
            var ultra = new[] { "DeltaTacticalBackpack_HeavyTactical", "DeltaTacticalBackpack_ReconTactical", "DeltaTacticalBackpack_SurvivalTactical" };

            // Some of the 200 stocks are empty, and together they hold exactly the three listed
            // defs, which are already in name order.
            Assert.Contains(stocks, stock => stock.Count == 0);
            Assert.Equal(ultra, stocks.SelectMany(s => s).Select(t => t.def.defName).Distinct().OrderBy(n => n));
            // Each stock holds at most one def: a single heavy pack, or one or two of the others.
            // At least one stock has two.
            Assert.All(stocks, stock => Assert.True(stock.Select(t => t.def).Distinct().Count() <= 1));
            Assert.All(stocks.Where(s => s.Count > 0), stock => Assert.InRange(stock.Count, 1, stock[0].def.defName == "DeltaTacticalBackpack_HeavyTactical" ? 1 : 2));
            Assert.Contains(stocks, stock => stock.Count == 2);
        }

        [Fact]
        public void NonCaravanTradersAndPrimitiveFactions_StockNoBackpacks()
        {
            // An orbital trader stocks nothing even with a generator bound to it, and neither does
            // a caravan of the TribeCivil faction.
            Assert.All(Stock("Orbital_BulkGoods", "Empire"), Assert.Empty);
            Assert.All(Stock("Caravan_Outlander_BulkGoods", "TribeCivil"), Assert.Empty);
        }
    }
}
