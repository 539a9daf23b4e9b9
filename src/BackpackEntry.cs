/*
 * Describes one stored backpack item and saves it with the game. Each entry keeps the item, its
 * top-left grid cell, its size in cells and a background tier. The tier comes from the item's
 * quality, and the entry can test whether it covers a grid cell.
 */
using Verse;
using RimWorld;

namespace DeltaTacticalBackpacks
{
    public class BackpackEntry : IExposable
    {
        public Thing thing;
        public int x;
        public int y;
        public int width = 1;
        public int height = 1;
        public int backgroundStyle;
        /// <summary>
        /// Tier codes kept in backgroundStyle: 1 to 5 follow quality Normal through Legendary, 0
        /// means no quality or below Normal.
        /// </summary>
        public const int BackgroundDefault = 0;
        public const int BackgroundNormal = 1;
        public const int BackgroundGood = 2;
        public const int BackgroundExcellent = 3;
        public const int BackgroundMasterwork = 4;
        public const int BackgroundLegendary = 5;

        public void ExposeData()
        {
            // Scribe_Deep writes the whole item into the entry, not a reference to a thing stored
            // elsewhere.
            Scribe_Deep.Look(ref thing, "thing");
            // Defaults match the field initializers, so missing keys load as a 1x1 entry at cell
            // 0,0 with the default tier.
            Scribe_Values.Look(ref x, "x", 0);
            Scribe_Values.Look(ref y, "y", 0);
            Scribe_Values.Look(ref width, "width", 1);
            Scribe_Values.Look(ref height, "height", 1);
            Scribe_Values.Look(ref backgroundStyle, "backgroundStyle", BackgroundDefault);
        }

        /// <summary>
        /// Uses the same half-open test as ContainsCell: at x=2 with width 2, the entry covers
        /// columns 2 and 3 but not 4.
        /// </summary>
        public bool Occupies(int cellX, int cellY)
        {
            return cellX >= x && cellX < x + width && cellY >= y && cellY < y + height;
        }

        public static int BackgroundStyleFor(Thing thing)
        {
            // A null item or one without a quality component gives the default tier.
            CompQuality quality = thing?.TryGetComp<CompQuality>();
            if (quality == null)
            {
                return BackgroundDefault;
            }

            switch (quality.Quality)
            {
                case QualityCategory.Normal:
                    return BackgroundNormal;
                case QualityCategory.Good:
                    return BackgroundGood;
                case QualityCategory.Excellent:
                    return BackgroundExcellent;
                case QualityCategory.Masterwork:
                    return BackgroundMasterwork;
                case QualityCategory.Legendary:
                    return BackgroundLegendary;
                default:
                    // Qualities below Normal, such as Awful or Poor, land here and get the default
                    // tier.
                    return BackgroundDefault;
            }
        }
    }
}
