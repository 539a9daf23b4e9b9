// Capacity, half mass, ageing of stored food, destruction, saving, quality tiers and item sizes,
// reached from the host's stat, mass, tick, destroy and save code.
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using RimWorld;
using Verse;
using Xunit;

namespace DeltaTacticalBackpacks.Tests
{
    public class BackpackRulesTests : HostTest
    {
        /// <summary>
        /// Runs the game's ticks up to the next rare tick.
        /// </summary>
        private static void TickRare()
        {
            // The do-while ticks once before it tests, so a call made exactly on a multiple of 250
            // still runs a full 250 ticks instead of returning at once.
            do
            {
                Find.TickManager.DoSingleTick();
            }
            while (Find.TickManager.TicksGame % 250 != 0);
        }

        [Fact]
        public void WornBackpack_RaisesCapacityByItsOffset()
        {
            // Without a backpack the capacity is 35, and the satchel adds 10 to give 45.
            Assert.Equal(35f, MassUtility.Capacity(Colonist(null)));
            Assert.Equal(45f, MassUtility.Capacity(Colonist("DeltaTacticalBackpack_SimpleSatchel")));
        }

        [Fact]
        public void StoredItems_CountAtHalfMass()
        {
            Thing steel = Make("Steel", 20);
            Pawn pawn = Colonist("DeltaTacticalBackpack_SimpleSatchel", steel, Make("Gun_Revolver"));
            // Twenty steel and the loose revolver weigh 11.4 in full. The revolver's 1.4 appears
            // again below, so the steel weighs 10.
            Assert.Equal(11.4f, MassUtility.InventoryMass(pawn), 3);

            ClickStore(pawn, steel);
            AcceptSlider(20);
            // Once all 20 steel are stored, their 10 counts as 5, while the revolver stays in the
            // inventory at its full 1.4.
            Assert.Equal(1.4f + 5f, MassUtility.InventoryMass(pawn), 3);
        }

        [Fact]
        public void StoredFood_AgesEveryRareTick_SlowerInTheCold()
        {
            Thing meal = Make("MealSimple");
            WearerWith("DeltaTacticalBackpack_SimpleTactical", meal);
            var rot = meal.TryGetComp<CompRottable>();

            TickRare();
            // One rare interval at the map's 21 degrees adds all 250 ticks of rot progress at
            // once.
            Assert.Equal(250f, rot.RotProgress);
            Find.TickManager.DoSingleTick();
            // A single extra tick adds nothing, because stored food ages only on rare ticks.
            Assert.Equal(250f, rot.RotProgress);

            Find.CurrentMap.temperature = 5f;
            try
            {
                TickRare();
            }
            finally
            {
                // Restoring the temperature in finally keeps the shared map at 21 degrees for
                // later tests, even if ticking throws.
                Find.CurrentMap.temperature = 21f;
            }

            // The cold interval adds 125, half of 250, for a total of 375.
            Assert.Equal(375f, rot.RotProgress);
        }

        [Fact]
        public void Rot_DamagesOnceADay_AndDestroysWhatRotDestroys()
        {
            Thing meat = Make("Meat_Raw", 10);
            Thing meal = Make("MealSimple");
            (_, CompBackpackUi pack) = WearerWith("DeltaTacticalBackpack_SimpleTactical", meat, meal);
            // The meat stands 100 ticks before its third day ends, at 179900, so the 250-tick
            // interval carries it past 180000.
            meat.TryGetComp<CompRottable>().RotProgress = 2 * 60000f + 59900f;
            // The meal stands 100 ticks short of four days, so the same interval carries it past
            // 240000.
            meal.TryGetComp<CompRottable>().RotProgress = 4 * 60000f - 100f;
            meat.HitPoints = 60;

            TickRare();
            // Crossing one day boundary costs the meat 5 hit points, taking it from 60 to 55.
            Assert.Equal(55, meat.HitPoints);
            Assert.True(meal.Destroyed);
            // The destroyed meal leaves the entry list, and only the meat's entry remains.
            Assert.Equal(new[] { meat }, pack.Entries.Select(e => e.thing));

            TickRare();
            // The second interval stays inside the same day, so the meat takes no further damage.
            Assert.Equal(55, meat.HitPoints);
        }

        [Fact]
        public void DestroyingABackpack_DestroysItsContents()
        {
            Thing steel = Make("Steel", 5);
            (_, CompBackpackUi pack) = WearerWith("DeltaTacticalBackpack_SimpleTactical", steel);

            pack.parent.Destroy();

            Assert.True(steel.Destroyed);
            // Besides destroying the stored steel, the pack's entry list is emptied.
            Assert.Empty(pack.Entries);
        }

        [Fact]
        public void SavingAndLoading_KeepsEntriesAndTheAgeingSchedule()
        {
            Thing gun = Make("Gun_Revolver");
            gun.TryGetComp<CompQuality>().SetQuality(QualityCategory.Good);
            Thing meal = Make("MealSimple");
            (Pawn pawn, CompBackpackUi pack) = WearerWith("DeltaTacticalBackpack_SimpleTactical", Make("Steel", 7), gun, meal);
            // Moves the revolver to (2, 2) with rotation, so the saved layout differs from the
            // default packing.
            Assert.True(pack.TryMoveOrSwap(pack.Entries[1], 2, 2, true));
            // Ages the meal to 250 before saving.
            TickRare();

            string xml = Scribe.SaveDeep(pawn, "pawn");
            CompBackpackUi loaded = Pack(Scribe.LoadDeep<Pawn>(xml, "pawn"));
            // A due check right after loading must not age the meal again, because the loaded
            // schedule says the next rare interval has not come yet.
            loaded.TickContentsIfDue();

            // Def, count, cell, size and background are compared in entry order.
            var expected = pack.Entries.Select(e => (e.thing.def, e.thing.stackCount, e.x, e.y, e.width, e.height, e.backgroundStyle));
            Assert.Equal(expected, loaded.Entries.Select(e => (e.thing.def, e.thing.stackCount, e.x, e.y, e.width, e.height, e.backgroundStyle)));
            Assert.Equal(250f, loaded.Entries[2].thing.TryGetComp<CompRottable>().RotProgress);

            var doc = new XmlDocument();
            doc.LoadXml(xml);
            // Removing the entries node gives a save with no entries at all, and the pack then
            // loads with an empty list.
            XmlNode entries = doc.SelectSingleNode("//entries");
            entries.ParentNode.RemoveChild(entries);
            Assert.Empty(Pack(Scribe.LoadDeep<Pawn>(doc.OuterXml, "pawn")).Entries);
        }

        [Fact]
        public void StoredQuality_GivesItsTier_AndBelowNormalNone()
        {
            Thing good = Make("Gun_Revolver");
            good.TryGetComp<CompQuality>().SetQuality(QualityCategory.Legendary);
            Thing poor = Make("Gun_Revolver");
            poor.TryGetComp<CompQuality>().SetQuality(QualityCategory.Poor);
            (_, CompBackpackUi pack) = WearerWith("DeltaTacticalBackpack_SimpleTactical", good, poor, Make("Steel", 3));

            // Legendary gets its own background, while Poor, which is below Normal, and the
            // quality-less steel both get the default.
            Assert.Equal(new[] { BackpackEntry.BackgroundLegendary, BackpackEntry.BackgroundDefault, BackpackEntry.BackgroundDefault }, pack.Entries.Select(e => e.backgroundStyle));
        }

        [Theory]
        [InlineData(2f, 1, 2)]
        [InlineData(2.01f, 2, 2)]
        [InlineData(20f, 3, 3)]
        [InlineData(20.01f, 3, 4)]
        public void ItemSize_FollowsTheMassTableAtItsEdges(float mass, int width, int height)
        {
            // A bare def with only a mass stat keeps the size table apart from any other def data.
            var def = new ThingDef
            {
                defName = "TestMass",
                thingClass = typeof(ThingWithComps),
                statBases = new List<StatModifier> { new StatModifier { stat = StatDefOf.Mass, value = mass } }
            };

            // A mass of 2 gives 1 by 2 and just above it 2 by 2, while 20 gives 3 by 3 and just
            // above it 3 by 4. Each edge therefore belongs to the smaller size.
            IntVec2 size = CompBackpackUi.GetThingGridSize(ThingMaker.MakeThing(def));
            Assert.Equal((width, height), (size.x, size.z));
        }
    }
}
