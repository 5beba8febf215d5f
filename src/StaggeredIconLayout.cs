/*
 * Computes icon rects, block height and a hit test for half-offset columns; At and Height share
 * Capacity and the same row pitch.
 */
using UnityEngine;

namespace LabScavs
{
    /// Pure geometry for staggered rows of square icons.
    /// Successive columns are offset by half a square, so added icons simply add rows.
    public static class StaggeredIconLayout
    {
        /// <summary>
        /// Width 100, size 20, gap 4 gives 1 + floor(80 / 14) = 6 columns, never fewer than 1.
        /// </summary>
        public static int Capacity(float width, float size, float gap) =>
            Mathf.Max(1, 1 + Mathf.FloorToInt((width - size) / (size * .5f + gap)));

        public static Rect At(Rect area, int index, float size, float gap, bool fromRight = false)
        {
            size = Mathf.Min(size, area.width);
            int capacity = Capacity(area.width, size, gap);
            // Index 7 at 6 per row: column 1, row 1, so x = 14 and y = 38 + 14 = 52 from the
            // corner.
            int column = index % capacity, row = index / capacity;
            float step = size * .5f + gap;
            float verticalStep = size + (capacity > 1 ? step : 0) + gap;
            return new Rect(fromRight ? area.xMax - size - column * step : area.x + column * step,
                area.y + row * verticalStep + column % 2 * step, size, size);
        }

        public static float Height(int count, float width, float size, float gap)
        {
            if (count <= 0) return 0;
            size = Mathf.Min(size, width);
            int capacity = Capacity(width, size, gap);
            float verticalStep = size + (capacity > 1 ? size * .5f + gap : 0) + gap;
            // Seven icons give 2 × 38 − 4 = 72.
            return Mathf.Ceil(count / (float)capacity) * verticalStep - gap;
        }

        /// <summary>
        /// Hits a diamond inscribed in the rect.
        /// </summary>
        public static bool Contains(Rect rect, Vector2 pointer) =>
            Mathf.Abs(pointer.x - rect.center.x) / (rect.width * .5f) +
            Mathf.Abs(pointer.y - rect.center.y) / (rect.height * .5f) <= 1;
    }
}
