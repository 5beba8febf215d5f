/*
 * Sizes and places the named child boxes of an arena from tuning values: a ground slab whose top
 * sits at y 0, four walls on the edges of a square, and three obstacles. Every child must already
 * exist under the arena. A missing one throws, and the children after it are not updated.
 */
using System;
using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// Applies JSON tuning to the disposable prototype arena.
    /// </summary>
    public static class GrayboxLayout
    {
        public static void Apply(Transform arena, PrototypeTuning t)
        {
            float half = t.arenaHalfSize;
            // Walls are centered at half their height so their base rests at y 0; a wall height of
            // 3 gives a center y of 1.5.
            float wallY = t.wallHeight * 0.5f;
            // The ground is shifted down by half its thickness, so a thickness of 0.5 puts its
            // center at y -0.25 and its top at 0.
            Set(arena, "Ground", new Vector3(0f, -t.groundThickness * 0.5f, 0f), new Vector3(half * 2f, t.groundThickness, half * 2f));
            Set(arena, "North wall", new Vector3(0f, wallY, half), new Vector3(half * 2f, t.wallHeight, t.wallThickness));
            Set(arena, "South wall", new Vector3(0f, wallY, -half), new Vector3(half * 2f, t.wallHeight, t.wallThickness));
            Set(arena, "East wall", new Vector3(half, wallY, 0f), new Vector3(t.wallThickness, t.wallHeight, half * 2f));
            Set(arena, "West wall", new Vector3(-half, wallY, 0f), new Vector3(t.wallThickness, t.wallHeight, half * 2f));
            Set(arena, "Central obstacle", Vector3.up * t.obstacleSize.y * 0.5f, t.obstacleSize);
            Set(arena, "West obstacle", t.westObstaclePosition, t.westObstacleSize);
            Set(arena, "East obstacle", t.eastObstaclePosition, t.eastObstacleSize);
        }

        /// <summary>
        /// Each piece keeps its rotation; only local position and scale are overwritten.
        /// </summary>
        static void Set(Transform parent, string name, Vector3 position, Vector3 scale)
        {
            Transform item = parent.Find(name);
            if (item == null)
            {
                throw new InvalidOperationException("Graybox geometry is missing: " + name);
            }
            item.localPosition = position;
            item.localScale = scale;
        }
    }
}
