/*
 * Keeps a backpack's stored things in a grid of cells; each stored thing is an entry with a
 * position and a size derived from its mass, and stacks of the same kind merge into one another.
 * Adding an item takes it out of its current holder and puts it in the first free spot found
 * scanning rows from the top left. Moves, swaps, splits, sorting and returns to the wearer's
 * inventory all edit positions or stack counts in one shared entries list. Every placement goes
 * through the same checks: inside the grid, inside a layout rect, and not overlapping another
 * entry. Rearrangements that touch several entries snapshot their positions first and restore them
 * if packing fails, and stored rottables age every 250 ticks at the wearer's temperature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace DeltaTacticalBackpacks
{
    public class CompBackpackUi : ThingComp
    {
        /// <summary>
        /// The single source of truth for what is stored and where; every placement, merge and
        /// removal reads and edits this list, and it is saved deeply with the item.
        /// </summary>
        private List<BackpackEntry> entries = new List<BackpackEntry>();
        /// <summary>
        /// Game tick at which contents next age; it is saved so the schedule carries over a load.
        /// </summary>
        private int nextContentsTick;
        private const int ContentsTickInterval = 250;

        public CompProperties_BackpackUi Props
        {
            get { return (CompProperties_BackpackUi)props; }
        }

        public IReadOnlyList<BackpackEntry> Entries
        {
            get { return entries; }
        }

        public int Columns
        {
            // Clamped to at least 1 so CellX and CellY never divide by zero and a zero-sized grid
            // still has one cell.
            get { return Mathf.Max(1, Props.columns); }
        }

        public int Rows
        {
            get { return Mathf.Max(1, Props.rows); }
        }

        public IEnumerable<BackpackLayoutRect> LayoutRects
        {
            get
            {
                // Configured layout rects win; if none are configured, the whole Columns by Rows
                // grid counts as one usable rect.
                if (Props.layoutRects != null && Props.layoutRects.Count > 0)
                {
                    return Props.layoutRects;
                }

                return new[]
                {
                    new BackpackLayoutRect
                    {
                        x = 0,
                        y = 0,
                        width = Columns,
                        height = Rows
                    }
                };
            }
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Collections.Look(ref entries, "entries", LookMode.Deep);
            Scribe_Values.Look(ref nextContentsTick, "nextContentsTick");
            // A save with no entries list can load as null, and every other method iterates
            // entries, so it is replaced with an empty list once loading finishes.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && entries == null)
            {
                entries = new List<BackpackEntry>();
            }
        }

        public override IEnumerable<Gizmo> CompGetWornGizmosExtra()
        {
            foreach (var gizmo in base.CompGetWornGizmosExtra())
            {
                yield return gizmo;
            }

            // The button is offered only while the backpack is worn, because the dialog needs the
            // wearer to return items to.
            var wearer = (parent as Apparel)?.Wearer;
            if (wearer != null)
            {
                yield return new Command_Action
                {
                    defaultLabel = "DeltaTacticalBackpack_OpenInventory".Translate(),
                    defaultDesc = "DeltaTacticalBackpack_OpenInventoryDesc".Translate(),
                    icon = parent.def.uiIcon,
                    action = delegate
                    {
                        Find.WindowStack.Add(new Dialog_BackpackGrid(this, wearer));
                    }
                };
            }
        }

        public override void CompTick()
        {
            base.CompTick();
            // Contents tick on the comp's own schedule rather than on every tick.
            TickContentsIfDue();
        }

        public void TickContentsIfDue()
        {
            int now = Find.TickManager.TicksGame;
            if (now < nextContentsTick)
            {
                return;
            }

            // Ageing is always applied as a fixed 250-tick step, not as the time actually elapsed;
            // a long gap between calls still yields one step.
            nextContentsTick = now + ContentsTickInterval;
            TickStoredRottables(ContentsTickInterval);
        }

        public override void PostDestroy(DestroyMode mode, Map previousMap)
        {
            base.PostDestroy(mode, previousMap);

            // Stored things are destroyed with the backpack rather than dropped, so the contents
            // are lost with it.
            foreach (var entry in entries)
            {
                entry.thing?.Destroy(DestroyMode.Vanish);
            }

            entries.Clear();
        }

        public bool TryAddThing(Thing thing, out string reason)
        {
            // Defaults to moving the whole stack; a null thing passes 0, which the overload
            // rejects before using the count.
            return TryAddThing(thing, thing?.stackCount ?? 0, out reason);
        }

        public bool TryAddThing(Thing thing, int count, out string reason)
        {
            reason = null;
            if (thing == null || thing.Destroyed)
            {
                reason = "DeltaTacticalBackpack_CannotStore".Translate();
                return false;
            }
            if (thing == parent || BackpackUtility.IsTacticalBackpack(thing))
            {
                reason = "DeltaTacticalBackpack_CannotStoreBackpack".Translate();
                return false;
            }

            // Any requested count is forced into 1..stackCount, so 0 becomes 1 and a request of 50
            // from a stack of 20 becomes 20.
            count = Mathf.Clamp(count, 1, thing.stackCount);

            if (CanUseStacking(thing))
            {
                // Stackable items first fill partial stacks already stored; only the remainder
                // needs a new 1x1 cell. Example: a 70-of-75 stack leaves 5 of space, so adding 10
                // overflows by 5 and a free cell is required before anything moves.
                var availableSpace = AvailableStackSpaceFor(thing);
                var overflow = Mathf.Max(0, count - availableSpace);
                if (overflow > 0 && !TryFindFreeRect(1, 1, out _, out _))
                {
                    reason = "DeltaTacticalBackpack_NoSpace".Translate();
                    return false;
                }

                // The source is changed only after space is confirmed, so a failed add leaves the
                // original stack untouched.
                var moving = TakeFromSource(thing, count);
                AddStackableThing(moving);
                return true;
            }

            var gridSize = GetThingGridSize(thing);
            int x;
            int y;
            // Tries the mass-based size first, then the rotated shape; a 1x2 item that does not
            // fit upright may go in as 2x1. Square sizes are not retried.
            if (!TryFindFreeRect(gridSize.x, gridSize.z, out x, out y))
            {
                if (gridSize.x != gridSize.z && TryFindFreeRect(gridSize.z, gridSize.x, out x, out y))
                {
                    gridSize = new IntVec2(gridSize.z, gridSize.x);
                }
                else
                {
                    reason = "DeltaTacticalBackpack_NoSpace".Translate();
                    return false;
                }
            }

            // Taking from the source after the spot is found means a full grid never detaches the
            // item from its holder.
            var singleThing = TakeFromSource(thing, count);
            entries.Add(new BackpackEntry
            {
                thing = singleThing,
                x = x,
                y = y,
                width = gridSize.x,
                height = gridSize.z,
                backgroundStyle = BackpackEntry.BackgroundStyleFor(singleThing)
            });
            return true;
        }

        public bool TryReturnToPawn(BackpackEntry entry, Pawn pawn)
        {
            return TryReturnToPawn(entry, pawn, entry?.thing?.stackCount ?? 0);
        }

        public bool TryReturnToPawn(BackpackEntry entry, Pawn pawn, int count)
        {
            if (entry?.thing == null || pawn?.inventory?.innerContainer == null)
            {
                return false;
            }

            count = Mathf.Clamp(count, 1, entry.thing.stackCount);
            // A partial return splits off the requested amount; if the inventory rejects it, the
            // split part is absorbed back into the stored stack so nothing is lost.
            if (count < entry.thing.stackCount)
            {
                var moving = entry.thing.SplitOff(count);
                if (TryForceAddToInventory(pawn, moving))
                {
                    return true;
                }

                entry.thing.TryAbsorbStack(moving, false);
                return false;
            }

            // For a full return, the entry is removed before the transfer and re-added on failure;
            // it keeps its saved x, y and size but moves to the end of the list.
            entries.Remove(entry);
            if (TryForceAddToInventory(pawn, entry.thing))
            {
                return true;
            }

            entries.Add(entry);
            return false;
        }

        public bool CanSplitEntry(BackpackEntry entry)
        {
            // Splitting needs a stackable def, at least two units, and a free 1x1 cell for the new
            // entry.
            if (entry?.thing == null || entry.thing.Destroyed || !(entry.thing.def?.stackLimit > 1) || entry.thing.stackCount <= 1)
            {
                return false;
            }

            return TryFindFreeRect(1, 1, out _, out _);
        }

        public bool TrySplitEntry(BackpackEntry entry, int count)
        {
            if (!CanSplitEntry(entry))
            {
                return false;
            }

            // The upper bound of stackCount - 1 keeps at least one unit in the original entry:
            // asking for 10 from a stack of 10 splits off 9.
            count = Mathf.Clamp(count, 1, entry.thing.stackCount - 1);
            int x;
            int y;
            if (!TryFindFreeRect(1, 1, out x, out y))
            {
                return false;
            }

            // The new stack is always a 1x1 cell and copies the source entry's background style.
            var moving = entry.thing.SplitOff(count);
            entries.Add(new BackpackEntry
            {
                thing = moving,
                x = x,
                y = y,
                width = 1,
                height = 1,
                backgroundStyle = entry.backgroundStyle
            });
            return true;
        }

        public BackpackEntry EntryAt(int x, int y)
        {
            // Returns the first entry whose rect covers the cell, or null for an empty cell.
            return entries.FirstOrDefault(entry => entry.Occupies(x, y));
        }

        public bool TryMoveOrSwapNear(BackpackEntry entry, int x, int y, bool rotated)
        {
            // Candidates are the drop cell, then its eight neighbours at radius 1 ordered by
            // Manhattan distance, so the four edge neighbours (distance 1) come before the
            // diagonals (distance 2).
            var candidates = new List<IntVec2> { new IntVec2(x, y) };
            for (var radius = 1; radius <= 1; radius++)
            {
                candidates.AddRange(Enumerable.Range(-radius, radius * 2 + 1)
                    .SelectMany(dx => Enumerable.Range(-radius, radius * 2 + 1), (dx, dy) => new { dx, dy })
                    .Where(candidate => Mathf.Max(Mathf.Abs(candidate.dx), Mathf.Abs(candidate.dy)) == radius)
                    .OrderBy(candidate => Mathf.Abs(candidate.dx) + Mathf.Abs(candidate.dy))
                    .Select(candidate => new IntVec2(x + candidate.dx, y + candidate.dy)));
            }

            // Every candidate is tried as a merge before any is tried as a move, so dropping a
            // stack next to a compatible stack merges it instead of moving it into an empty cell.
            foreach (var candidate in candidates)
            {
                if (TryMergeAt(entry, candidate.x, candidate.z, rotated))
                {
                    return true;
                }
            }

            // Any stops at the first candidate that moves or swaps successfully.
            return candidates.Any(candidate => TryMoveOrSwap(entry, candidate.x, candidate.z, rotated));
        }

        public bool TryMoveOrSwap(BackpackEntry entry, int x, int y, bool rotated)
        {
            if (entry == null)
            {
                return false;
            }

            var oldX = entry.x;
            var oldY = entry.y;
            var oldWidth = entry.width;
            var oldHeight = entry.height;
            // Rotation swaps width and height for the target rect only; the entry itself changes
            // only once the move succeeds.
            var newW = rotated ? oldHeight : oldWidth;
            var newH = rotated ? oldWidth : oldHeight;

            if (!CanPlaceRectInLayout(x, y, newW, newH))
            {
                return false;
            }

            var blockers = entries
                .Where(e => e != entry && RectsOverlap(x, y, newW, newH, e.x, e.y, e.width, e.height))
                .ToList();

            // A target covered by exactly one compatible stack merges into it instead of moving; a
            // merge moves as much as fits, so the source may keep a remainder.
            if (blockers.Count == 1 && TryMergeEntries(entry, blockers[0]))
            {
                return true;
            }

            if (blockers.Count == 0)
            {
                entry.x = x;
                entry.y = y;
                entry.width = newW;
                entry.height = newH;
                return true;
            }

            if (blockers.Count > 0)
            {
                // The moved entry is saved along with the blockers so a failed swap puts
                // everything back as it was, rotation included.
                var saved = blockers.Concat(new[] { entry }).Select(SavedEntryPos.From).ToList();
                // Blockers may only be repacked into cells freed or covered by this exchange.
                // Example: a 2x2 at (0,0) dropped on a 1x2 at (2,0) allows cells x 0..3, y 0..1;
                // the entry takes x 2..3, and the nearest spot left for the 1x2 is (1,0).
                var allowedCells = ExchangeCells(oldX, oldY, oldWidth, oldHeight, x, y, newW, newH, blockers);
                entry.x = x;
                entry.y = y;
                entry.width = newW;
                entry.height = newH;
                if (!TryPackEntriesIntoCells(blockers, allowedCells, entry))
                {
                    foreach (var item in saved)
                    {
                        item.Restore();
                    }

                    return false;
                }

                // A second check after packing confirms the result is valid in the layout and
                // overlap-free before it is kept; otherwise every position is restored.
                if (!CanPlaceRectInLayout(entry.x, entry.y, entry.width, entry.height) ||
                    HasOverlap(entry) ||
                    blockers.Any(HasOverlap))
                {
                    foreach (var item in saved)
                    {
                        item.Restore();
                    }

                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Same target and blocker logic as TryMoveOrSwap, but it only succeeds when the spot holds
        /// exactly one entry the stack can merge into; it never moves anything.
        /// </summary>
        private bool TryMergeAt(BackpackEntry entry, int x, int y, bool rotated)
        {
            if (entry == null)
            {
                return false;
            }

            var width = rotated ? entry.height : entry.width;
            var height = rotated ? entry.width : entry.height;

            if (!CanPlaceRectInLayout(x, y, width, height))
            {
                return false;
            }

            var blockers = entries
                .Where(existing => existing != entry && RectsOverlap(x, y, width, height, existing.x, existing.y, existing.width, existing.height))
                .ToList();

            return blockers.Count == 1 && TryMergeEntries(entry, blockers[0]);
        }

        /// <summary>
        /// Builds the set of cells blockers may be repacked into: the entry's old rect, its new
        /// rect and every blocker's rect, clipped to the grid.
        /// </summary>
        private HashSet<int> ExchangeCells(int oldX, int oldY, int oldW, int oldH, int newX, int newY, int newW, int newH, List<BackpackEntry> blockers)
        {
            var cells = new HashSet<int>();
            AddRectCells(cells, oldX, oldY, oldW, oldH);
            AddRectCells(cells, newX, newY, newW, newH);
            foreach (var blocker in blockers)
            {
                AddRectCells(cells, blocker.x, blocker.y, blocker.width, blocker.height);
            }

            return cells;
        }

        private void AddRectCells(HashSet<int> cells, int x, int y, int width, int height)
        {
            for (var cy = y; cy < y + height; cy++)
            {
                for (var cx = x; cx < x + width; cx++)
                {
                    // Cells outside the grid are skipped, since their keys would alias cells in
                    // other rows.
                    if (cx >= 0 && cy >= 0 && cx < Columns && cy < Rows)
                    {
                        cells.Add(CellKey(cx, cy));
                    }
                }
            }
        }

        /// <summary>
        /// Greedy packing with no backtracking: the first blocker that finds no spot fails the
        /// whole pack. Placed blockers keep their new positions, so the caller must restore on
        /// failure.
        /// </summary>
        private bool TryPackEntriesIntoCells(List<BackpackEntry> movingEntries, HashSet<int> allowedCells, BackpackEntry fixedEntry)
        {
            var placed = new List<BackpackEntry>();
            var movingSet = movingEntries.Concat(new[] { fixedEntry }).ToList();
            // Largest area first, then the longest side, so bulky blockers claim room before small
            // ones fill the gaps.
            foreach (var moving in movingEntries.OrderByDescending(e => e.width * e.height).ThenByDescending(e => Mathf.Max(e.width, e.height)))
            {
                var placedNow = false;
                // Cells are tried nearest first by Manhattan distance from the fixed entry's
                // top-left, so displaced items settle close to where the swap happened.
                foreach (var cell in allowedCells.OrderBy(c => Mathf.Abs(CellX(c) - fixedEntry.x) + Mathf.Abs(CellY(c) - fixedEntry.y)))
                {
                    var x = CellX(cell);
                    var y = CellY(cell);
                    foreach (var size in CandidateSizes(moving))
                    {
                        // The layout check runs first, keeping coordinates in bounds before they
                        // become cell keys.
                        if (!CanPlaceRectInLayout(x, y, size.x, size.z) || !RectInsideCells(allowedCells, x, y, size.x, size.z))
                        {
                            continue;
                        }

                        var overlapsFixed = RectsOverlap(x, y, size.x, size.z, fixedEntry.x, fixedEntry.y, fixedEntry.width, fixedEntry.height);
                        var overlapsPlaced = placed.Any(e => RectsOverlap(x, y, size.x, size.z, e.x, e.y, e.width, e.height));
                        // Entries outside this exchange must not be overlapped; blockers not yet
                        // placed are ignored because they will move anyway.
                        var overlapsOther = entries.Any(e => !movingSet.Contains(e) && RectsOverlap(x, y, size.x, size.z, e.x, e.y, e.width, e.height));
                        if (overlapsFixed || overlapsPlaced || overlapsOther)
                        {
                            continue;
                        }

                        moving.x = x;
                        moving.y = y;
                        moving.width = size.x;
                        moving.height = size.z;
                        placed.Add(moving);
                        placedNow = true;
                        break;
                    }

                    if (placedNow)
                    {
                        break;
                    }
                }

                if (!placedNow)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Yields the current shape, then the rotated one only when it differs, so a square is
        /// never tried twice.
        /// </summary>
        private IEnumerable<IntVec2> CandidateSizes(BackpackEntry entry)
        {
            yield return new IntVec2(entry.width, entry.height);
            if (entry.width != entry.height)
            {
                yield return new IntVec2(entry.height, entry.width);
            }
        }

        private bool RectInsideCells(HashSet<int> cells, int x, int y, int width, int height)
        {
            for (var cy = y; cy < y + height; cy++)
            {
                for (var cx = x; cx < x + width; cx++)
                {
                    if (!cells.Contains(CellKey(cx, cy)))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private int CellKey(int x, int y)
        {
            // Row-major key: with 4 columns, cell (1,2) becomes 9, and CellX and CellY turn 9 back
            // into 9 % 4 = 1 and 9 / 4 = 2. This holds only for x within 0..Columns-1.
            return y * Columns + x;
        }

        private int CellX(int cell)
        {
            return cell % Columns;
        }

        private int CellY(int cell)
        {
            return cell / Columns;
        }

        /// <summary>
        /// First-fit packing inside a rectangular area, scanning rows from the top left. Entries
        /// keep their current size, are placed largest area first, and must not overlap each other
        /// or any entry outside the list.
        /// </summary>
        private bool TryPackEntriesIntoArea(List<BackpackEntry> movingEntries, int areaX, int areaY, int areaWidth, int areaHeight)
        {
            var placed = new List<BackpackEntry>();
            foreach (var moving in movingEntries.OrderByDescending(e => e.width * e.height))
            {
                var placedNow = false;
                for (var yy = areaY; yy <= areaY + areaHeight - moving.height && !placedNow; yy++)
                {
                    for (var xx = areaX; xx <= areaX + areaWidth - moving.width; xx++)
                    {
                        if (!CanPlaceRectInLayout(xx, yy, moving.width, moving.height))
                        {
                            continue;
                        }

                        var overlapsPlaced = placed.Any(e => RectsOverlap(xx, yy, moving.width, moving.height, e.x, e.y, e.width, e.height));
                        var overlapsOther = entries.Any(e => e != moving && !movingEntries.Contains(e) && RectsOverlap(xx, yy, moving.width, moving.height, e.x, e.y, e.width, e.height));
                        if (overlapsPlaced || overlapsOther)
                        {
                            continue;
                        }

                        moving.x = xx;
                        moving.y = yy;
                        placed.Add(moving);
                        placedNow = true;
                        break;
                    }
                }

                if (!placedNow)
                {
                    return false;
                }
            }

            return true;
        }

        public void SortEntries()
        {
            // Merging first frees the cells of stacks that get absorbed before the layout is
            // rebuilt.
            MergeAllStacks();

            var saved = entries.Select(SavedEntryPos.From).ToList();
            // Largest area first, then taller, then wider, so big items claim space before small
            // ones fill the gaps.
            var sorted = entries
                .OrderByDescending(e => e.width * e.height)
                .ThenByDescending(e => e.height)
                .ThenByDescending(e => e.width)
                .ToList();

            var newEntries = new List<BackpackEntry>();
            // Pointing entries at the new empty list makes TryFindFreeRect see only entries
            // already re-placed, so items not yet sorted do not block the grid.
            entries = newEntries;
            foreach (var entry in sorted)
            {
                var placed = TryFindFreeRect(entry.width, entry.height, out var x, out var y);
                if (!placed && entry.width != entry.height && TryFindFreeRect(entry.height, entry.width, out x, out y))
                {
                    var oldWidth = entry.width;
                    entry.width = entry.height;
                    entry.height = oldWidth;
                    placed = true;
                }

                if (!placed || !CanPlaceRectInLayout(x, y, entry.width, entry.height))
                {
                    // If any item cannot be placed, every position is restored and the list
                    // becomes the sorted order, so no entry is dropped even though the layout is
                    // unchanged.
                    foreach (var item in saved)
                    {
                        item.Restore();
                    }

                    entries = sorted;
                    return;
                }

                entry.x = x;
                entry.y = y;
                newEntries.Add(entry);
            }
        }

        public float StoredMass()
        {
            var total = 0f;
            foreach (var entry in entries)
            {
                if (entry.thing != null)
                {
                    // Mass is per unit, so it is multiplied by the stack count: 30 units of 0.5
                    // each give 15.
                    total += entry.thing.GetStatValue(StatDefOf.Mass) * entry.thing.stackCount;
                }
            }

            return total;
        }

        public static IntVec2 GetThingGridSize(Thing thing)
        {
            // Stackable things always take one cell whatever their mass; only non-stackables are
            // sized by mass.
            if (thing == null || thing.def?.stackLimit > 1)
            {
                return new IntVec2(1, 1);
            }

            var mass = 0f;
            try
            {
                // If the mass stat throws, the item falls back to one cell.
                mass = thing.GetStatValue(StatDefOf.Mass);
            }
            catch
            {
                return new IntVec2(1, 1);
            }

            // Mass thresholds map to sizes given as width by height: up to 1 gives 1x1, up to 2
            // gives 1x2, up to 5 gives 2x2, up to 10 gives 2x3, up to 20 gives 3x3, and anything
            // heavier 3x4. Example: 3.5 gives 2x2.
            if (mass <= 1f)
            {
                return new IntVec2(1, 1);
            }

            if (mass <= 2f)
            {
                return new IntVec2(1, 2);
            }

            if (mass <= 5f)
            {
                return new IntVec2(2, 2);
            }

            if (mass <= 10f)
            {
                return new IntVec2(2, 3);
            }
            if (mass <= 20f)
            {
                return new IntVec2(3, 3);
            }

            return new IntVec2(3, 4);
        }

        private bool TryFindFreeRect(int width, int height, out int x, out int y)
        {
            // First fit in row-major order from the top left: the lowest row wins, then the
            // leftmost column.
            for (var yy = 0; yy <= Rows - height; yy++)
            {
                for (var xx = 0; xx <= Columns - width; xx++)
                {
                    if (CanPlaceRectInLayout(xx, yy, width, height) && !HasOverlap(xx, yy, width, height, null))
                    {
                        x = xx;
                        y = yy;
                        return true;
                    }
                }
            }

            // On failure the outputs are zeroed; callers must use the return value, not the
            // coordinates.
            x = 0;
            y = 0;
            return false;
        }

        /// <summary>
        /// Checks an entry against every other entry, skipping itself.
        /// </summary>
        private bool HasOverlap(BackpackEntry moving)
        {
            return HasOverlap(moving.x, moving.y, moving.width, moving.height, moving);
        }

        private bool HasOverlap(int x, int y, int width, int height, BackpackEntry ignore)
        {
            return entries.Any(e => e != ignore && RectsOverlap(x, y, width, height, e.x, e.y, e.width, e.height));
        }

        private bool InBounds(int x, int y, int width, int height)
        {
            return x >= 0 && y >= 0 && x + width <= Columns && y + height <= Rows;
        }

        public bool IsValidCell(int x, int y)
        {
            // A cell is usable only if it is in the grid and inside at least one layout rect, so a
            // layout can leave holes in the rectangular grid.
            return InBounds(x, y, 1, 1) && LayoutRects.Any(rect => rect.ContainsCell(x, y));
        }

        private bool CanPlaceRectInLayout(int x, int y, int width, int height)
        {
            // A rect must be accepted whole by a single layout rect's ContainsRect; being inside
            // the grid alone is not enough.
            return InBounds(x, y, width, height) && LayoutRects.Any(rect => rect.ContainsRect(x, y, width, height));
        }

        private static bool RectsOverlap(int ax, int ay, int aw, int ah, int bx, int by, int bw, int bh)
        {
            // Half-open test: rects that only share an edge, such as x 0..1 and x 2..3, do not
            // overlap.
            return ax < bx + bw && ax + aw > bx && ay < by + bh && ay + ah > by;
        }

        private Thing TakeFromSource(Thing thing, int count)
        {
            // A partial count splits off a new thing and leaves the rest in place; a full count
            // detaches the original thing from whatever holds it.
            if (count < thing.stackCount)
            {
                return thing.SplitOff(count);
            }

            thing.holdingOwner?.Remove(thing);
            return thing;
        }

        private bool TryForceAddToInventory(Pawn pawn, Thing thing)
        {
            if (pawn?.inventory?.innerContainer == null || thing == null || thing.Destroyed)
            {
                return false;
            }

            // The result reports whether the inventory accepted the thing, so callers can undo
            // their own removal on failure.
            return pawn.inventory.innerContainer.TryAdd(thing);
        }

        private bool CanUseStacking(Thing thing)
        {
            return thing?.def != null && thing.def.stackLimit > 1;
        }

        /// <summary>
        /// Sums the free room in every stored stack this thing can merge with; full stacks add
        /// nothing because CanMergeThings rejects them.
        /// </summary>
        private int AvailableStackSpaceFor(Thing thing)
        {
            var space = 0;
            foreach (var entry in entries)
            {
                if (CanMergeThings(entry.thing, thing))
                {
                    space += Mathf.Max(0, entry.thing.def.stackLimit - entry.thing.stackCount);
                }
            }

            return space;
        }

        private void AddStackableThing(Thing thing)
        {
            // Iterates a copy because the loop absorbs and splits stacks; a thing fully absorbed
            // ends up destroyed, which ends the loop early.
            foreach (var entry in entries.ToList())
            {
                if (thing == null || thing.Destroyed)
                {
                    return;
                }

                if (!CanMergeThings(entry.thing, thing))
                {
                    continue;
                }

                // Existing stacks fill in list order. Example: with limit 75 and stacks of 70 and
                // 60, adding 30 puts 5 into the first, 15 into the second and leaves 10 for a new
                // cell.
                var space = entry.thing.def.stackLimit - entry.thing.stackCount;
                if (space <= 0)
                {
                    continue;
                }

                if (thing.stackCount <= space)
                {
                    entry.thing.TryAbsorbStack(thing, false);
                    return;
                }

                var part = thing.SplitOff(space);
                entry.thing.TryAbsorbStack(part, false);
            }

            if (thing != null && !thing.Destroyed)
            {
                int x;
                int y;
                // The remainder always gets a 1x1 entry at the spot found.
                TryFindFreeRect(1, 1, out x, out y);
                entries.Add(new BackpackEntry
                {
                    thing = thing,
                    x = x,
                    y = y,
                    width = 1,
                    height = 1,
                    backgroundStyle = BackpackEntry.BackgroundStyleFor(thing)
                });
            }
        }

        private bool TryMergeEntries(BackpackEntry source, BackpackEntry target)
        {
            if (source == null || target == null || !CanMergeThings(target.thing, source.thing))
            {
                return false;
            }

            // Moves as much as the target has room for. Example: a target at 70 of 75 takes 5 from
            // a source of 10, and the source entry stays with 5.
            var space = target.thing.def.stackLimit - target.thing.stackCount;
            if (space <= 0)
            {
                return false;
            }

            // If the whole source fits, it is absorbed into the target and its entry is removed
            // from the grid.
            if (source.thing.stackCount <= space)
            {
                target.thing.TryAbsorbStack(source.thing, false);
                entries.Remove(source);
                return true;
            }

            var part = source.thing.SplitOff(space);
            target.thing.TryAbsorbStack(part, false);
            // A partial merge still reports success, because units moved even though the source
            // entry remains.
            return true;
        }

        private void MergeAllStacks()
        {
            CleanupInvalidEntries();
            // Each entry in turn pulls from the entries after it; walking j backwards keeps the
            // indices valid while merged or invalid sources are removed.
            for (var i = 0; i < entries.Count; i++)
            {
                var target = entries[i];
                if (target?.thing == null || target.thing.Destroyed)
                {
                    continue;
                }

                for (var j = entries.Count - 1; j > i; j--)
                {
                    var source = entries[j];
                    if (source?.thing == null || source.thing.Destroyed)
                    {
                        entries.RemoveAt(j);
                        continue;
                    }

                    if (!CanMergeThings(target.thing, source.thing))
                    {
                        continue;
                    }

                    if (!TryMergeEntries(source, target))
                    {
                        continue;
                    }

                    if (source.thing == null || source.thing.Destroyed || source.thing.stackCount <= 0)
                    {
                        entries.Remove(source);
                    }
                }
            }
        }

        private static bool CanMergeThings(Thing target, Thing source)
        {
            // A target that is already full, not stackable or destroyed is never mergeable, so
            // callers skip full stacks without checking space themselves.
            return target != null &&
                   source != null &&
                   !target.Destroyed &&
                   !source.Destroyed &&
                   target.def != null &&
                   target.def.stackLimit > 1 &&
                   target.stackCount < target.def.stackLimit &&
                   target.CanStackWith(source);
        }

        private void CleanupInvalidEntries()
        {
            // Drops entries whose thing is gone, destroyed or empty, so later loops can read
            // entry.thing without repeated null checks.
            entries.RemoveAll(entry => entry?.thing == null || entry.thing.Destroyed || entry.thing.stackCount <= 0);
        }

        private void TickStoredRottables(int delta)
        {
            CleanupInvalidEntries();
            var contentsTemperature = ContentsTemperature();
            // Walks backwards so RemoveAt on the current index does not skip the next entry.
            for (var i = entries.Count - 1; i >= 0; i--)
            {
                var storedThingWithComps = entries[i].thing as ThingWithComps;
                var rot = storedThingWithComps?.GetComp<CompRottable>();
                if (rot == null || !rot.Active)
                {
                    continue;
                }

                var oldProgress = rot.RotProgress;
                // Progress advances by the temperature-scaled rot rate times the ticks elapsed, so
                // colder surroundings slow the ageing.
                rot.RotProgress += GenTemperature.RotRateAtTemperature(contentsTemperature) * delta;

                // Things whose rot props destroy them at the rotting stage vanish from the grid as
                // soon as they reach it.
                if (rot.Stage == RotStage.Rotting && rot.PropsRot.rotDestroys)
                {
                    storedThingWithComps.Destroy();
                    entries.RemoveAt(i);
                    continue;
                }

                // Progress is in ticks, and damage is dealt only when it crosses a 60000-tick day
                // boundary, so it lands once per day rather than every step. Example: 59900 plus
                // 250 gives 60150, which crosses day 0 into day 1.
                if (Mathf.FloorToInt(oldProgress / 60000f) == Mathf.FloorToInt(rot.RotProgress / 60000f))
                {
                    continue;
                }

                if (rot.Stage == RotStage.Rotting && rot.PropsRot.rotDamagePerDay > 0f)
                {
                    // The daily damage amount is rounded randomly to a whole number, so a
                    // fractional value still averages out over many days.
                    storedThingWithComps.TakeDamage(new DamageInfo(DamageDefOf.Rotting, GenMath.RoundRandom(rot.PropsRot.rotDamagePerDay)));
                }
                else if (rot.Stage == RotStage.Dessicated && rot.PropsRot.dessicatedDamagePerDay > 0f)
                {
                    storedThingWithComps.TakeDamage(new DamageInfo(DamageDefOf.Rotting, GenMath.RoundRandom(rot.PropsRot.dessicatedDamagePerDay)));
                }

                // Damage may destroy the thing, in which case its entry is removed here.
                if (storedThingWithComps.Destroyed)
                {
                    entries.RemoveAt(i);
                }
            }
        }

        private float ContentsTemperature()
        {
            try
            {
                // Worn backpacks use the wearer's ambient temperature; otherwise the backpack's
                // own ambient temperature is used.
                if (parent is Apparel apparel && apparel.Wearer != null)
                {
                    return apparel.Wearer.AmbientTemperature;
                }

                return parent.AmbientTemperature;
            }
            catch
            {
                // If the temperature lookup throws, a fixed 21 is used so ageing can still
                // proceed.
                return 21f;
            }
        }

        /// <summary>
        /// Snapshot of one entry's position and size; Restore writes them back onto the same entry
        /// object, undoing moves, resizes and rotations made since the snapshot.
        /// </summary>
        private struct SavedEntryPos
        {
            private BackpackEntry entry;
            private int x;
            private int y;
            private int width;
            private int height;

            public static SavedEntryPos From(BackpackEntry entry)
            {
                return new SavedEntryPos
                {
                    entry = entry,
                    x = entry.x,
                    y = entry.y,
                    width = entry.width,
                    height = entry.height
                };
            }

            public void Restore()
            {
                entry.x = x;
                entry.y = y;
                entry.width = width;
                entry.height = height;
            }
        }
    }
}
