/*
 * Draws the inventory window for one backpack and turns mouse input on its grid into calls on the
 * backpack component. Every call to DoWindowContents lays out a header with a sort button, a left
 * panel showing the backpack icon and details of the inspected item, and a right panel holding the
 * cell grid. DrawGrid draws cells, layout outlines and stored entries, then runs HandleGridInput,
 * and finally draws any dragged entry under the cursor. Drag, rotation, double-click and
 * inspection state lives in fields, so it carries over from one GUI event to the next. Stack
 * counts for returning or splitting are picked in a slider dialog, and the chosen count goes to
 * the backpack.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace DeltaTacticalBackpacks
{
    /// <summary>
    /// Window that doesn't pause the game, can be dragged, and closes on a click outside it. It
    /// keeps no copy of the contents and reads backpack.Entries and LayoutRects again on every
    /// draw.
    /// </summary>
    public class Dialog_BackpackGrid : Window
    {
        private static readonly Color PanelColor = new(0.075f, 0.105f, 0.115f, 0.96f);
        private static readonly Color HeaderColor = new(0.110f, 0.145f, 0.155f, 1f);
        private static readonly Color SlotColor = new(0.095f, 0.125f, 0.130f, 0.98f);
        private static readonly Color SlotBorderColor = new(0.280f, 0.360f, 0.360f, 0.85f);
        private static readonly Color ItemColor = new(0.420f, 0.480f, 0.430f, 0.70f);
        /// <summary>
        /// Background tints for entries whose backgroundStyle is 1 to 5, chosen in
        /// ItemBackgroundColor; any other style gets ItemColor.
        /// </summary>
        private static readonly Color QualityNormalColor = new(0.09411765f, 0.18823530f, 0.09411765f, 0.82f);
        private static readonly Color QualityGoodColor = new(0.15686275f, 0.18823530f, 0.25098040f, 0.82f);
        private static readonly Color QualityExcellentColor = new(0.18823530f, 0.15686275f, 0.25098040f, 0.82f);
        private static readonly Color QualityMasterworkColor = new(0.25098040f, 0.18823530f, 0.15686275f, 0.82f);
        private static readonly Color QualityLegendaryColor = new(0.21960784f, 0.12549020f, 0.15686275f, 0.82f);

        private readonly CompBackpackUi backpack;
        private readonly Pawn wearer;
        /// <summary>
        /// Entry picked up by a left press. While set, DrawGrid leaves it out of the normal pass
        /// and draws it only under the cursor.
        /// </summary>
        private BackpackEntry dragging;
        private bool dragRotated;
        /// <summary>
        /// Cell inside the entry where it was grabbed, measured in its unrotated footprint and
        /// clamped to its size. On drop it is subtracted from the target cell so the grabbed cell
        /// lands under the mouse.
        /// </summary>
        private int dragOffsetX;
        private int dragOffsetY;
        /// <summary>
        /// Used to detect a double-click: a second left press on the same entry within 0.35
        /// seconds.
        /// </summary>
        private double lastClickTime;
        private BackpackEntry lastClicked;
        /// <summary>
        /// Entry shown in the preview's info box. It is ignored when its thing is destroyed or it
        /// is no longer in backpack.Entries.
        /// </summary>
        private BackpackEntry inspectedEntry;
        private Vector2 gridScroll = Vector2.zero;
        private Vector2 inspectScroll = Vector2.zero;

        public Dialog_BackpackGrid(CompBackpackUi backpack, Pawn wearer)
        {
            this.backpack = backpack;
            this.wearer = wearer;
            forcePause = false;
            doCloseX = true;
            absorbInputAroundWindow = false;
            closeOnClickedOutside = true;
            draggable = true;
        }

        public override Vector2 InitialSize => new(740f, 520f);

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.DrawBoxSolid(inRect, PanelColor);
            Rect headerRect = new(inRect.x, inRect.y, inRect.width, 42f);
            Widgets.DrawBoxSolid(headerRect, HeaderColor);

            Text.Font = GameFont.Medium;
            Text.Anchor = TextAnchor.MiddleLeft;
            // The label width leaves 160 px at the right of the header for the sort button.
            Widgets.Label(new Rect(headerRect.x + 14f, headerRect.y, headerRect.width - 160f, headerRect.height), backpack.parent.LabelCap);
            Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Small;

            // After SortEntries the grid shows the new order on the next draw, because entries are
            // read fresh each time.
            if (Widgets.ButtonText(new Rect(headerRect.xMax - 128f, headerRect.y + 7f, 104f, 28f), "DeltaTacticalBackpack_Sort".Translate()))
            {
                backpack.SortEntries();
            }

            // The body is inset 14 px on each side and below the header. The preview panel is
            // fixed at 214 px and the grid gets the rest minus a 16 px gap, so a body 700 px wide
            // gives a grid panel 470 px wide.
            Rect bodyRect = new(inRect.x + 14f, headerRect.yMax + 14f, inRect.width - 28f, inRect.height - headerRect.height - 28f);
            Rect previewRect = new(bodyRect.x, bodyRect.y, 214f, bodyRect.height);
            Rect gridRect = new(previewRect.xMax + 16f, bodyRect.y, bodyRect.width - previewRect.width - 16f, bodyRect.height);
            DrawPreview(previewRect);
            DrawGridPanel(gridRect);
        }

        private void DrawPreview(Rect rect)
        {
            Widgets.DrawBoxSolid(rect, new Color(0.055f, 0.075f, 0.085f, 0.98f));
            Widgets.DrawBox(rect);
            Widgets.Label(new Rect(rect.x + 12f, rect.y + 10f, rect.width - 24f, 24f), "DeltaTacticalBackpack_TacticalPack".Translate());
            // The icon is drawn as a square whose side is the panel width minus 68, so 146 px for
            // the 214 px panel.
            GUI.DrawTexture(new Rect(rect.x + 34f, rect.y + 72f, rect.width - 68f, rect.width - 68f), backpack.parent.def.uiIcon, ScaleMode.ScaleToFit, true);
            // The info box is anchored 170 px above the panel bottom and is 148 px tall.
            Rect infoRect = new(rect.x + 12f, rect.yMax - 170f, rect.width - 24f, 148f);
            Widgets.DrawBoxSolid(infoRect, new Color(0.080f, 0.105f, 0.110f, 1f));
            Widgets.DrawBox(infoRect);
            DrawInspectInfo(infoRect);
            Text.Anchor = TextAnchor.UpperLeft;
        }

        private void DrawInspectInfo(Rect rect)
        {
            Thing thing = inspectedEntry?.thing;
            // A stale selection falls back to the backpack itself, so the box always shows
            // something.
            if (thing == null || thing.Destroyed || !backpack.Entries.Contains(inspectedEntry))
            {
                thing = backpack.parent;
            }

            Rect iconRect = new(rect.x + 8f, rect.y + 8f, 42f, 42f);
            // A thing without a graphic or material just gets no icon; the label and text are
            // still drawn.
            Texture icon = thing.Graphic?.MatSingle?.mainTexture;
            if (icon != null)
            {
                GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit, true);
            }

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            Widgets.Label(new Rect(iconRect.xMax + 8f, rect.y + 8f, rect.width - iconRect.width - 24f, 24f), thing.LabelCap);
            if (thing.stackCount > 1)
            {
                Widgets.Label(new Rect(iconRect.xMax + 8f, rect.y + 30f, rect.width - iconRect.width - 24f, 22f), "x" + thing.stackCount);
            }

            Rect textRect = new(rect.x + 8f, rect.y + 58f, rect.width - 16f, rect.height - 66f);
            // The inspect string is preferred, and the detailed description is used only when it
            // is null or empty.
            string description = thing.GetInspectString();
            if (description.NullOrEmpty())
            {
                description = thing.DescriptionDetailed;
            }

            // The text is measured 16 px narrower than the view to leave room for the scrollbar.
            // The content is at least as tall as the view, so short text doesn't shrink the scroll
            // area.
            float height = Text.CalcHeight(description, textRect.width - 16f);
            Rect content = new(0f, 0f, textRect.width - 16f, Mathf.Max(textRect.height, height));
            Widgets.BeginScrollView(textRect, ref inspectScroll, content);
            Widgets.Label(new Rect(0f, 0f, content.width, height), description);
            Widgets.EndScrollView();
        }

        private void DrawGridPanel(Rect rect)
        {
            Widgets.DrawBoxSolid(rect, new Color(0.055f, 0.075f, 0.085f, 0.98f));
            Widgets.DrawBox(rect);
            Widgets.Label(new Rect(rect.x + 12f, rect.y + 10f, rect.width - 24f, 24f), "DeltaTacticalBackpack_BackpackSpace".Translate());

            Rect viewRect = new(rect.x + 12f, rect.y + 42f, rect.width - 24f, rect.height - 54f);
            // Cells sit on a 48 px pitch (46 px cell plus 2 px gap) with no trailing gap, so 8
            // columns make 8*48-2 = 382 px.
            float gridWidth = backpack.Columns * (CellSize + CellGap) - CellGap;
            float gridHeight = backpack.Rows * (CellSize + CellGap) - CellGap;
            Rect gridRect = new(viewRect.x, viewRect.y, gridWidth, gridHeight);
            // Each axis is centred on its own when it fits. This centred rect is used only in the
            // no-scroll branch.
            if (gridWidth <= viewRect.width)
            {
                gridRect.x += (viewRect.width - gridWidth) / 2f;
            }
            if (gridHeight <= viewRect.height)
            {
                gridRect.y += (viewRect.height - gridHeight) / 2f;
            }

            // If either axis overflows, the whole grid goes into a scroll view drawn from (0,0)
            // without centring. The content is padded by 16 px for the scrollbars.
            if (gridWidth > viewRect.width || gridHeight > viewRect.height)
            {
                Rect scrollContent = new(0f, 0f, gridWidth + 16f, gridHeight + 16f);
                Widgets.BeginScrollView(viewRect, ref gridScroll, scrollContent);
                DrawGrid(new Rect(0f, 0f, gridWidth, gridHeight));
                Widgets.EndScrollView();
            }
            else
            {
                DrawGrid(gridRect);
            }
        }

        /// <summary>
        /// Drawing order matters: cells first, then layout outlines over them, then entries, then
        /// input, then the drag preview last so it sits on top.
        /// </summary>
        private void DrawGrid(Rect gridRect)
        {
            for (int y = 0; y < backpack.Rows; y++)
            {
                for (int x = 0; x < backpack.Columns; x++)
                {
                    // Cells the backpack marks invalid get no slot, so the grid can have a shape
                    // other than a full rectangle.
                    if (!backpack.IsValidCell(x, y))
                    {
                        continue;
                    }

                    Rect cell = CellRect(gridRect, x, y, 1, 1);
                    Widgets.DrawBoxSolid(cell, SlotColor);
                    GUI.color = SlotBorderColor;
                    Widgets.DrawBox(cell);
                    GUI.color = Color.white;
                }
            }

            // Layout rects are only outlined, with a 2 px border over the cells they span.
            foreach (BackpackLayoutRect layoutRect in backpack.LayoutRects)
            {
                Rect cell = CellRect(gridRect, layoutRect.x, layoutRect.y, layoutRect.width, layoutRect.height);
                GUI.color = new Color(0.720f, 0.780f, 0.760f, 0.90f);
                Widgets.DrawBox(cell, 2);
                GUI.color = Color.white;
            }

            foreach (BackpackEntry entry in backpack.Entries)
            {
                if (entry == dragging)
                {
                    continue;
                }

                DrawEntry(gridRect, entry);
            }

            HandleGridInput(gridRect);
            if (dragging != null)
            {
                Vector2 mouse = Event.current.mousePosition;
                // Rotation swaps width and height.
                int width = dragRotated ? dragging.height : dragging.width;
                int height = dragRotated ? dragging.width : dragging.height;
                // The preview is centred on the mouse rather than placed at the grab offset. A 2x3
                // entry rotated becomes 3x2 and is drawn 138x92 px around the cursor.
                Rect previewRect = new(mouse.x - width * CellSize / 2f, mouse.y - height * CellSize / 2f, width * CellSize, height * CellSize);
                DrawDraggedThing(previewRect, dragging);
            }
        }

        private void DrawEntry(Rect gridRect, BackpackEntry entry)
        {
            Rect cell = CellRect(gridRect, entry.x, entry.y, entry.width, entry.height);
            Widgets.DrawBoxSolid(cell, ItemBackgroundColor(entry.backgroundStyle));
            // The icon is inset by 4 px on each side of the entry's full multi-cell rect.
            GUI.DrawTexture(new Rect(cell.x + 4f, cell.y + 4f, cell.width - 8f, cell.height - 8f), entry.thing.Graphic.MatSingle.mainTexture, ScaleMode.ScaleToFit, true);
            Widgets.DrawBox(cell);
            // The count is drawn in the lower-right corner only for stacks above 1.
            if (entry.thing.stackCount > 1)
            {
                Text.Anchor = TextAnchor.LowerRight;
                Widgets.Label(cell.ContractedBy(3f), entry.thing.stackCount.ToString());
                Text.Anchor = TextAnchor.UpperLeft;
            }
        }

        private void DrawDraggedThing(Rect rect, BackpackEntry entry)
        {
            // The tint is dropped to 0.45 alpha so the cells under the dragged entry stay visible.
            // A null entry falls back to style 0, which is ItemColor.
            Color cellColor = ItemBackgroundColor(entry?.backgroundStyle ?? BackpackEntry.BackgroundDefault);
            Widgets.DrawBoxSolid(rect, new Color(cellColor.r, cellColor.g, cellColor.b, 0.45f));
            if (entry?.thing?.Graphic?.MatSingle?.mainTexture != null)
            {
                GUI.DrawTexture(rect.ContractedBy(4f), entry.thing.Graphic.MatSingle.mainTexture, ScaleMode.ScaleToFit, true);
            }
            Widgets.DrawBox(rect);
        }

        private static Color ItemBackgroundColor(int backgroundStyle)
        {
            return backgroundStyle switch
            {
                BackpackEntry.BackgroundNormal => QualityNormalColor,
                BackpackEntry.BackgroundGood => QualityGoodColor,
                BackpackEntry.BackgroundExcellent => QualityExcellentColor,
                BackpackEntry.BackgroundMasterwork => QualityMasterworkColor,
                BackpackEntry.BackgroundLegendary => QualityLegendaryColor,
                _ => ItemColor
            };
        }

        /// <summary>
        /// A single item goes back to the wearer right away. For a stack, a slider from 1 to the
        /// full count opens, starting at the full stack, and the return happens only in the
        /// dialog's callback.
        /// </summary>
        private void ReturnEntryToPawn(BackpackEntry entry)
        {
            if (entry?.thing == null)
            {
                return;
            }

            if (entry.thing.stackCount > 1)
            {
                Find.WindowStack.Add(new Dialog_Slider(
                    "DeltaTacticalBackpack_SelectReturnCount".Translate(entry.thing.LabelCap).ToString(),
                    1,
                    entry.thing.stackCount,
                    count => backpack.TryReturnToPawn(entry, wearer, count),
                    entry.thing.stackCount));
                return;
            }

            backpack.TryReturnToPawn(entry, wearer);
        }

        /// <summary>
        /// The slider's top value is stackCount-1, so at least one item stays in the original
        /// entry. It starts at half the stack rounded down, with a floor of 1: a stack of 7 starts
        /// at 3.
        /// </summary>
        private void SplitEntry(BackpackEntry entry)
        {
            if (!backpack.CanSplitEntry(entry))
            {
                return;
            }

            Find.WindowStack.Add(new Dialog_Slider(
                "DeltaTacticalBackpack_SelectSplitCount".Translate(entry.thing.LabelCap).ToString(),
                1,
                entry.thing.stackCount - 1,
                count => backpack.TrySplitEntry(entry, count),
                Mathf.Max(1, entry.thing.stackCount / 2)));
        }

        /// <summary>
        /// CanSplitEntry is checked before the menu opens and again by SplitEntry when the option
        /// is chosen.
        /// </summary>
        private void ShowSplitMenu(BackpackEntry entry)
        {
            if (!backpack.CanSplitEntry(entry))
            {
                return;
            }

            Find.WindowStack.Add(new FloatMenu(new List<FloatMenuOption>
            {
                new FloatMenuOption("DeltaTacticalBackpack_SplitStack".Translate().ToString(), () => SplitEntry(entry))
            }));
        }

        private void HandleGridInput(Rect gridRect)
        {
            Event current = Event.current;
            // Input is handled only while the mouse is over the grid rect, except that a left
            // release anywhere ends a drag, leaving the entry where it was.
            if (!Mouse.IsOver(gridRect))
            {
                if (current.type == EventType.MouseUp && current.button == 0)
                {
                    dragging = null;
                }

                return;
            }

            // The pixel offset is divided by the 48 px pitch, so a 2 px gap counts toward the cell
            // to its left or above. An offset of 100 px gives cell 2.
            int cellX = Mathf.FloorToInt((current.mousePosition.x - gridRect.x) / (CellSize + CellGap));
            int cellY = Mathf.FloorToInt((current.mousePosition.y - gridRect.y) / (CellSize + CellGap));
            // Invalid cells are ignored only when nothing is being dragged, so a drop or rotate
            // still goes through over a hole in the grid.
            if (!backpack.IsValidCell(cellX, cellY) && dragging == null)
            {
                return;
            }

            if (current.type == EventType.MouseDown && current.button == 0)
            {
                BackpackEntry entry = backpack.EntryAt(cellX, cellY);
                if (entry != null)
                {
                    // A second press within 0.35 s returns the entry. Clearing lastClicked makes a
                    // third quick press start a new drag rather than another return.
                    if (entry == lastClicked && Time.realtimeSinceStartupAsDouble - lastClickTime < 0.35d)
                    {
                        ReturnEntryToPawn(entry);
                        lastClicked = null;
                    }
                    else
                    {
                        dragging = entry;
                        dragRotated = false;
                        dragOffsetX = Mathf.Clamp(cellX - entry.x, 0, entry.width - 1);
                        dragOffsetY = Mathf.Clamp(cellY - entry.y, 0, entry.height - 1);
                        lastClicked = entry;
                        lastClickTime = Time.realtimeSinceStartupAsDouble;
                    }
                    // Using the event stops other controls in the window from also reacting to
                    // this press.
                    current.Use();
                }
            }
            else if (current.type == EventType.MouseDown && current.button == 2)
            {
                BackpackEntry entry = backpack.EntryAt(cellX, cellY);
                if (entry != null)
                {
                    ShowSplitMenu(entry);
                    current.Use();
                }
            }
            else if (current.type == EventType.MouseDown && current.button == 1 && dragging == null)
            {
                BackpackEntry entry = backpack.EntryAt(cellX, cellY);
                if (entry?.thing != null)
                {
                    inspectedEntry = entry;
                    // The info text scroll is reset so a newly inspected item starts at the top.
                    inspectScroll = Vector2.zero;
                    current.Use();
                }
            }
            else if (current.type == EventType.MouseDown && current.button == 1 && dragging != null)
            {
                dragRotated = !dragRotated;
                current.Use();
            }
            else if (current.type == EventType.MouseUp && current.button == 0 && dragging != null)
            {
                // When rotated, the grab offset is transposed to match the swapped footprint.
                // Grabbing (1,0) on a 2x1 entry, rotating, and dropping on cell (4,5) gives offset
                // (0,1) and target (4,4).
                int offsetX = dragRotated ? dragOffsetY : dragOffsetX;
                int offsetY = dragRotated ? dragOffsetX : dragOffsetY;
                backpack.TryMoveOrSwapNear(dragging, Mathf.Max(0, cellX - offsetX), Mathf.Max(0, cellY - offsetY), dragRotated);
                // The drag ends whether or not the backpack accepts the move or swap.
                dragging = null;
                current.Use();
            }
        }

        private static Rect CellRect(Rect gridRect, int x, int y, int width, int height)
        {
            // The position uses the 48 px pitch, and the size spans the gaps inside the block: a
            // 2-wide entry is 2*46+2 = 94 px.
            return new Rect(gridRect.x + x * (CellSize + CellGap), gridRect.y + y * (CellSize + CellGap), width * CellSize + (width - 1) * CellGap, height * CellSize + (height - 1) * CellGap);
        }

        /// <summary>
        /// Positions and hit tests use the pitch CellSize + CellGap, 48 px.
        /// </summary>
        private const float CellSize = 46f;
        private const float CellGap = 2f;
    }
}
