using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LabScavs
{
    /// <summary>
    /// The physical arena of a room, built by every peer from the room's grid: the ground, the
    /// boundary walls, one breakable crate per '#' cell and the water of the '~' cells. Walls,
    /// ground and crates are on the Default layer, which the combat mask blocks on; water is on
    /// layer 4, so walking stops at it, dashes may cross it and attacks pass over it. With a
    /// graphics device ArenaArt draws the arena and the boxes stay only as hidden colliders.
    /// </summary>
    public sealed class ArenaScene : MonoBehaviour
    {
        NetworkRoom room;
        readonly List<ArenaCrate> crates = new List<ArenaCrate>();

        GameObject Box(string name, Vector3 position, Vector3 scale, int layer, bool visible)
        {
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube); box.name = name; box.layer = layer;
            box.transform.SetParent(transform, false); box.transform.localPosition = position; box.transform.localScale = scale;
            box.GetComponent<Renderer>().enabled = visible;
            return box;
        }

        public void Build(NetworkRoom owner, string grid)
        {
            room = owner;
            var rules = ArenaRules.Current;
            var generator = new ArenaGenerator(rules);
            bool art = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
            float size = rules.cellSize, width = rules.columns * size, depth = rules.rows * size, thickness = rules.boundaryThickness;
            float height = ArtTuning.Current.arenaKit.wallHeight;
            // The ground is one cell thick with its top at y 0. The walls stand just outside the
            // grid, their centres half a thickness beyond its edges, and the long pair runs over
            // the corners so no gap is left.
            Box("Arena ground", Vector3.down * size * .5f, new Vector3(width, size, depth), 0, !art);
            Box("Arena north wall", new Vector3(0f, height * .5f, (depth + thickness) * .5f), new Vector3(width + 2f * thickness, height, thickness), 0, !art);
            Box("Arena south wall", new Vector3(0f, height * .5f, -(depth + thickness) * .5f), new Vector3(width + 2f * thickness, height, thickness), 0, !art);
            Box("Arena east wall", new Vector3((width + thickness) * .5f, height * .5f, 0f), new Vector3(thickness, height, depth), 0, !art);
            Box("Arena west wall", new Vector3(-(width + thickness) * .5f, height * .5f, 0f), new Vector3(thickness, height, depth), 0, !art);
            // Crates are numbered in grid order, matching the room's hit counts.
            for (int cell = 0; cell < grid.Length; cell++)
            {
                if (grid[cell] != '#') continue;
                var center = generator.Position(cell); center.y = size * .5f;
                var body = Box("Arena crate", center, Vector3.one * size, 0, true);
                if (art) body.GetComponent<Renderer>().sharedMaterial = ArenaKitArt.Material("Crate");
                var crate = body.AddComponent<ArenaCrate>();
                crate.Configure(owner, crates.Count);
                crate.gameObject.AddComponent<ArenaCrateVisual>();
                crates.Add(crate);
            }
            // Runs of water in a row are merged into one box. The thin surface is what shows; the
            // invisible full-height barrier stops walking into the water.
            for (int row = 0; row < rules.rows; row++)
                for (int start = 0; start < rules.columns;)
                {
                    int end = start;
                    while (end < rules.columns && grid[row * rules.columns + end] == '~') end++;
                    if (end == start) { start++; continue; }
                    var center = (generator.Position(row * rules.columns + start) + generator.Position(row * rules.columns + end - 1)) * .5f;
                    center.y = .025f;
                    Box("Arena water", center, new Vector3((end - start) * size, .05f, size), 4, !art);
                    center.y = height * .5f;
                    Box("Arena water walking barrier", center, new Vector3((end - start) * size, height, size), 4, false);
                    start = end;
                }
            if (art) gameObject.AddComponent<ArenaArt>().Build(grid);
            Refresh();
            // Pushes the new transforms into physics so queries in this frame see the arena.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Brings the crates up to the room's hit counts: a crate with no hits left is hidden,
        /// which also takes its collider out of physics, and a restored one comes back.
        /// </summary>
        public void Refresh()
        {
            if (room == null) return;
            bool changed = false;
            foreach (var crate in crates)
            {
                if (crate == null) continue;
                int remaining = room.CrateRemaining(crate.Index);
                crate.GetComponent<ArenaCrateVisual>().Show(remaining);
                if (crate.gameObject.activeSelf == remaining > 0) continue;
                crate.gameObject.SetActive(remaining > 0);
                changed = true;
            }
            if (changed) Physics.SyncTransforms();
        }
    }
}
