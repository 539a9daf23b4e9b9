/*
 * Holds backpack grid settings set in definition data: a grid of columns by rows, 3 by 5 unless
 * set, and a list of rectangles marking usable areas. Each rectangle can test whether one cell or
 * a whole item footprint lies inside it.
 */
using Verse;
using System.Collections.Generic;

namespace DeltaTacticalBackpacks
{
    public class CompProperties_BackpackUi : CompProperties
    {
        public List<BackpackLayoutRect> layoutRects;

        public int columns = 3;
        public int rows = 5;

        public CompProperties_BackpackUi()
        {
            compClass = typeof(CompBackpackUi);
        }
    }

    public class BackpackLayoutRect
    {
        public int x;
        public int y;
        public int width = 1;
        public int height = 1;

        public bool ContainsCell(int cellX, int cellY)
        {
            return cellX >= x && cellX < x + width && cellY >= y && cellY < y + height;
        }

        public bool ContainsRect(int rectX, int rectY, int rectWidth, int rectHeight)
        {
            // Far edges are exclusive: an item at x=1, width 2, ends at 3 and fits a rectangle at
            // x=0, width 3.
            return rectX >= x && rectY >= y && rectX + rectWidth <= x + width && rectY + rectHeight <= y + height;
        }
    }
}
