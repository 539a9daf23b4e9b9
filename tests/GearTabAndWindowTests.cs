// The gear tab's store button and the backpack window, driven by mouse events as a player drives them.
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace DeltaTacticalBackpacks.Tests
{
    public class GearTabAndWindowTests : HostTest
    {
        /// <summary>
        /// Single throws if the thing has no entry or more than one, so a failed store or an
        /// unmerged split fails the test here.
        /// </summary>
        private static BackpackEntry EntryOf(CompBackpackUi pack, Thing thing) => pack.Entries.Single(e => e.thing == thing);

        private static (int, int, int, int) Place(BackpackEntry entry) => (entry.x, entry.y, entry.width, entry.height);

        [Fact]
        public void StoreButton_StoresASingleAtOnce_AndTheChosenCountOfAStack()
        {
            Thing gun = Make("Gun_Revolver");
            Thing steel = Make("Steel", 30);
            Pawn pawn = Colonist("DeltaTacticalBackpack_SimpleSatchel", gun, steel);

            // A single unit is stored without a slider, upright as 1 by 2, in the first cell (0,
            // 0).
            ClickStore(pawn, gun);
            Assert.Equal((0, 0, 1, 2), Place(EntryOf(Pack(pawn), gun)));
            Assert.DoesNotContain(gun, pawn.inventory.innerContainer);

            // A stack of 30 opens a count slider instead, and nothing is stored until it is
            // accepted.
            ClickStore(pawn, steel);
            Assert.Single(Pack(pawn).Entries);
            AcceptSlider(12);
            Assert.Equal(12, Pack(pawn).Entries.Single(e => e.thing.def.defName == "Steel").thing.stackCount);
            // Twelve go into the pack, and the original thing keeps the other 18 in the inventory.
            Assert.Equal(18, steel.stackCount);
            // A successful store shows no message.
            Assert.Empty(Messages.shown);
        }

        [Fact]
        public void StoreRefusals_ShowTheirReason()
        {
            // Seven revolvers, each 1 by 2, for a satchel that holds six of them.
            Thing[] guns = Enumerable.Range(0, 7).Select(_ => Make("Gun_Revolver")).ToArray();
            Thing spare = Make("DeltaTacticalBackpack_SimpleTactical");
            Pawn pawn = Colonist("DeltaTacticalBackpack_SimpleSatchel", guns.Append(spare).ToArray());

            foreach (Thing gun in guns)
            {
                ClickStore(pawn, gun);
            }

            // The seventh click is refused. Six entries exist, the seventh gun stays in the
            // inventory, and the reason is shown once.
            Assert.Equal(6, Pack(pawn).Entries.Count);
            Assert.Contains(guns[6], pawn.inventory.innerContainer);
            Assert.Equal(new[] { "Not enough space in the backpack." }, Messages.shown);

            // A backpack in the inventory gets no store button, and the backpack itself refuses it.
            ClickStore(pawn, spare);
            Assert.Contains(spare, pawn.inventory.innerContainer);
            // TryAddThing returns its refusal reason through the out parameter.
            Assert.False(Pack(pawn).TryAddThing(spare, out string reason));
            Assert.Equal("A backpack cannot be stored in a backpack.", reason);
        }

        [Fact]
        public void Gizmo_OpensTheBackpackWindow_AndDrawsIt()
        {
            Pawn pawn = Colonist("DeltaTacticalBackpack_SimpleSatchel");
            Assert.Null(Find.WindowStack.WindowOfType<Dialog_BackpackGrid>());

            // OpenWindow presses the wearer's only Command_Action and draws once, so the labels
            // checked below come from that first draw.
            Assert.NotNull(OpenWindow(pawn));
            Assert.Contains("Backpack space", Widgets.labelsDrawn);
            Assert.Contains("Sort", Widgets.labelsDrawn);
        }

        [Fact]
        public void DraggingInTheWindow_MovesSwapsRotatesAndMerges()
        {
            Thing gun = Make("Gun_Revolver");
            Thing steel = Make("Steel", 10);
            Thing meal = Make("MealSimple");
            (Pawn pawn, CompBackpackUi pack) = WearerWith("DeltaTacticalBackpack_SimpleTactical", gun, steel, meal);

            OpenWindow(pawn);
            // Grabbing the gun by its lower cell (0, 1) and releasing on (3, 1) keeps the grab
            // offset, so its top-left lands on (3, 0).
            Drag(pack, 0, 1, 3, 1);
            Assert.Equal((3, 0, 1, 2), Place(EntryOf(pack, gun)));

            // Dropping the steel on the meal's cell swaps the two.
            Drag(pack, 1, 0, 2, 0);
            Assert.Equal((2, 0), (EntryOf(pack, steel).x, EntryOf(pack, steel).y));
            Assert.Equal((1, 0), (EntryOf(pack, meal).x, EntryOf(pack, meal).y));

            // A right press during the drag rotates the gun, so it lands lying as 2 by 1 at (0,
            // 3).
            Drag(pack, 3, 0, 0, 3, rotate: true);
            Assert.Equal((0, 3, 2, 1), Place(EntryOf(pack, gun)));

            // A release outside the grid ends the drag, so a later click on an empty cell moves nothing.
            Input(EventType.MouseDown, 0, Cell(pack, 1, 0));
            // (5, 5) lies outside the grid.
            Input(EventType.MouseUp, 0, new Vector2(5f, 5f));
            Input(EventType.MouseDown, 0, Cell(pack, 3, 3));
            Input(EventType.MouseUp, 0, Cell(pack, 3, 3));
            // The meal stays at (1, 0), because the later click hit an empty cell with no drag
            // held.
            Assert.Equal((1, 0), (EntryOf(pack, meal).x, EntryOf(pack, meal).y));

            // Splits 4 off the steel into a new entry. The drag from (0, 0), which the gun has
            // freed, picks up that split stack.
            pack.TrySplitEntry(EntryOf(pack, steel), 4);
            Drag(pack, 0, 0, 2, 0);
            // Dropping it on the other steel merges them back into one entry of 10, leaving the
            // gun, the steel and the meal.
            Assert.Equal(10, EntryOf(pack, steel).thing.stackCount);
            Assert.Equal(3, pack.Entries.Count);
        }

        [Fact]
        public void DoubleClick_ReturnsASingle_AndTheChosenCountOfAStack()
        {
            Thing gun = Make("Gun_Revolver");
            Thing steel = Make("Steel", 10);
            (Pawn pawn, CompBackpackUi pack) = WearerWith("DeltaTacticalBackpack_SimpleSatchel", gun, steel);
            OpenWindow(pawn);

            // Down, up, down on the same cell is a double click. (0, 0) holds the gun and (1, 0)
            // the steel beside it.
            foreach (var (x, y) in new[] { (0, 0), (1, 0) })
            {
                Input(EventType.MouseDown, 0, Cell(pack, x, y));
                Input(EventType.MouseUp, 0, Cell(pack, x, y));
                Input(EventType.MouseDown, 0, Cell(pack, x, y));
            }

            // The single gun returns at once, while the steel stack waits on a slider.
            Assert.Contains(gun, pawn.inventory.innerContainer);
            AcceptSlider(3);
            Assert.Equal(7, EntryOf(pack, steel).thing.stackCount);
            // Three steel go back to the inventory as one stack and 7 stay stored. The gun's entry
            // is gone, so one entry is left.
            Assert.Equal(3, pawn.inventory.innerContainer.Single(t => t.def.defName == "Steel").stackCount);
            Assert.Single(pack.Entries);
        }

        [Fact]
        public void MiddleClickOnAStack_SplitsTheChosenCountIntoANewCell()
        {
            Thing steel = Make("Steel", 10);
            (Pawn pawn, CompBackpackUi pack) = WearerWith("DeltaTacticalBackpack_SimpleSatchel", steel);
            OpenWindow(pawn);

            // Button 2 is the middle click, and the first option of its menu opens the split
            // slider.
            Input(EventType.MouseDown, 2, Cell(pack, 0, 0));
            Find.WindowStack.WindowOfType<FloatMenu>().Choose(0);
            // The slider starts at half the stack, 5 of 10.
            Assert.Equal(5, Find.WindowStack.WindowOfType<Dialog_Slider>().curValue);
            AcceptSlider(4);

            Assert.Equal(new[] { 6, 4 }, pack.Entries.Select(e => e.thing.stackCount));
            // The split-off 4 take the next free cell, (1, 0), and the original keeps 6.
            Assert.Equal((1, 0), (pack.Entries[1].x, pack.Entries[1].y));
        }

        [Fact]
        public void Split_KeepsOneUnit_AndASingleCannotSplit()
        {
            Thing steel = Make("Steel", 10);
            (Pawn pawn, CompBackpackUi pack) = WearerWith("DeltaTacticalBackpack_SimpleSatchel", steel);

            // Asking for all 10 still leaves 1 behind: the split moves 9 and returns true.
            Assert.True(pack.TrySplitEntry(pack.Entries[0], 10));
            Assert.Equal(new[] { 1, 9 }, pack.Entries.Select(e => e.thing.stackCount));
            // A single unit has nothing to split off, so the call returns false.
            Assert.False(pack.TrySplitEntry(pack.Entries[0], 1));
        }

        [Fact]
        public void SortButton_MergesStacksAndRepacks()
        {
            Thing steel = Make("Steel", 10);
            Thing gun = Make("Gun_Revolver");
            (Pawn pawn, CompBackpackUi pack) = WearerWith("DeltaTacticalBackpack_SimpleTactical", steel, gun);
            // Leaves the steel split into 6 and 4 before sorting.
            pack.TrySplitEntry(EntryOf(pack, steel), 4);
            OpenWindow(pawn);

            // The press at (600, 20) falls on the Sort button.
            Input(EventType.MouseDown, 0, new Vector2(600f, 20f));

            // Sorting merges both steel stacks back into the original thing at 10. It then repacks
            // with the gun first at (0, 0) and the steel beside it at (1, 0).
            Assert.Equal(2, pack.Entries.Count);
            Assert.Equal((0, 0, 1, 2), Place(EntryOf(pack, gun)));
            Assert.Equal((1, 0), (EntryOf(pack, steel).x, EntryOf(pack, steel).y));
            Assert.Equal(10, steel.stackCount);
        }

        [Fact]
        public void RightClick_ShowsTheEntryInTheInfoBox()
        {
            Thing meal = Make("MealSimple");
            (Pawn pawn, CompBackpackUi pack) = WearerWith("DeltaTacticalBackpack_SimpleSatchel", meal);
            OpenWindow(pawn);
            // Before any selection, the info box does not show the meal's inspect text.
            Assert.DoesNotContain(meal.GetInspectString(), Widgets.labelsDrawn);

            // Button 1 is the right click, and the repaint that follows draws the info box for the
            // clicked entry.
            Input(EventType.MouseDown, 1, Cell(pack, 0, 0));
            Input(EventType.Repaint, 0, Vector2.zero);

            Assert.Contains(meal.LabelCap, Widgets.labelsDrawn);
            Assert.Contains(meal.GetInspectString(), Widgets.labelsDrawn);
        }

        [Fact]
        public void SwapThatCannotPack_RestoresEveryPosition()
        {
            Thing gun = Make("Gun_Revolver");
            Thing steel = Make("Steel", 5);
            (Pawn pawn, CompBackpackUi pack) = WearerWith("DeltaTacticalBackpack_SimpleTactical", gun, steel);
            // Moves the steel to (3, 4) first, so swapping it with the gun would need the gun to
            // fit at (3, 4).
            pack.TryMoveOrSwap(EntryOf(pack, steel), 3, 4, false);

            // The swap is refused, and both entries go back to where they were before the attempt
            // instead of being left half moved.
            Assert.False(pack.TryMoveOrSwap(EntryOf(pack, steel), 0, 0, false));
            Assert.Equal((0, 0, 1, 2), Place(EntryOf(pack, gun)));
            Assert.Equal((3, 4, 1, 1), Place(EntryOf(pack, steel)));
        }

        [Fact]
        public void MoveOntoAHoleInTheLayout_IsRefused()
        {
            Thing steel = Make("Steel", 5);
            (Pawn pawn, CompBackpackUi pack) = WearerWith("DeltaTacticalBackpack_LargeMountaineering", steel);

            // The large mountaineering layout has a hole at (0, 4), which the grid reports as
            // invalid.
            Assert.False(pack.IsValidCell(0, 4));
            Assert.False(pack.TryMoveOrSwap(pack.Entries[0], 0, 4, false));
            Assert.Equal((0, 0), (pack.Entries[0].x, pack.Entries[0].y));
            // The neighbouring cell (1, 4) is a real cell and accepts the move.
            Assert.True(pack.TryMoveOrSwap(pack.Entries[0], 1, 4, false));
        }
    }
}
