/*
 * Turns a DungeonLayout character grid ('~' water, '.' floor, 'X' supplies, '#' solid) into kit
 * prefabs, then merges them into a few static meshes. Build runs three passes. The first lays
 * tiles, water, walls and outer vegetation. The second adds decoration from a second seeded random
 * stream. The third sets lanterns around the boundary walls. Every instance is parented under a
 * temporary staging object, which Combine batches by material into child meshes and then destroys.
 * The component keeps those generated meshes and destroys them in OnDestroy. Tuning and the prefab
 * cache are static, so they are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace LabScavs
{
[Serializable]
public sealed class DungeonArtTuning
{
    public bool enabled;
    public float sourceCellSize, vegetationChance, shoreGrassChance, wallGrassChance, secondaryDecorChance, blockedDecorChance, pavingChance,
        grassMinimumScale, grassMaximumScale, grassOffset, secondaryScale, blockedScale, decorationMargin, protectedRadius, motionBlendSeconds,
        moveThreshold, runReferenceSpeed;
    public int lanternCount;
    public string coinIcon, coinSource;
    public int coinMaxTextureSize;
    public float coinMarkerSize;
    static DungeonArtTuning current;
    /// <summary>
    /// Parsed on first access and kept in a static field, so the file is read once while that field
    /// stays set.
    /// </summary>
    public static DungeonArtTuning Current => current ?? (current = JsonUtility.FromJson<DungeonArtTuning>(TuningJson.Read("dungeon-art.json")));
}

public sealed class DungeonKitArt : MonoBehaviour
{
    /// <summary>
    /// Results are stored even when Resources.Load returns null, so a missing prefab is not looked
    /// up again.
    /// </summary>
    static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    readonly List<Mesh> ownedMeshes = new List<Mesh>();
    public int WaterCells { get; private set; }
    public int DecorationCount { get; private set; }
    /// <summary>
    /// Needs both the tuning switch and a loadable ground-2u prefab, which is the base tile Build
    /// places under most cells.
    /// </summary>
    public static bool Available => DungeonArtTuning.Current.enabled && Prefab("ground-2u") != null;
    static GameObject Prefab(string id)
    {
        if (!prefabs.TryGetValue(id, out var prefab)) { prefab = Resources.Load<GameObject>("DungeonKit/Prefabs/" + id); prefabs[id] = prefab; }
        return prefab;
    }
    /// <summary>
    /// Returns null when the prefab is missing, so callers must check. Position, uniform scale and
    /// yaw are all local to parent.
    /// </summary>
    public static GameObject Model(string id, Transform parent, Vector3 position, float scale = 1f, float yaw = 0f)
    {
        var prefab = Prefab(id);
        if (prefab == null) return null;
        var instance = Instantiate(prefab, parent, false);
        instance.transform.localPosition = position;
        instance.transform.localScale = Vector3.one * scale;
        instance.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        return instance;
    }
    /// <summary>
    /// Maps goblin definition ids to kit prefab names; any other id gives null.
    /// </summary>
    public static string NpcModel(string id)
    {
        switch (id)
        {
            case "goblin_scout": return "N01-goblin-scout";
            case "goblin_warrior": return "N02-goblin-warrior";
            case "goblin_archer": return "N03-goblin-archer";
            case "goblin_shaman": return "N04-goblin-shaman";
            case "goblin_witch_doctor": return "N05-goblin-witch-doctor";
            case "goblin_brute": return "N06-goblin-brute";
            case "goblin_tar_priest": return "N07-goblin-tar-priest";
            case "goblin_elder": return "N08-goblin-elder";
            case "goblin_chief": return "N09-goblin-chief";
            default: return null;
        }
    }
    /// <summary>
    /// The body height from the definition becomes the model's uniform scale.
    /// </summary>
    public static GameObject Npc(GoblinDefinition definition, Transform parent)
    {
        if (!Available) return null;
        return Model(NpcModel(definition.id), parent, Vector3.zero, definition.BodyHeight);
    }
    /// <summary>
    /// A bit is set for each side whose neighbour is not water: north (z+1) = 1, east = 2, south =
    /// 4, west = 8. Cells outside the grid count as '#'. Example: water continuing only north and
    /// south gives 2|8 = 10, so the tile is "water-mask-10-2u".
    /// </summary>
    public static int WaterMask(DungeonLayout map, int x, int z)
    {
        char Cell(int cx, int cz) => cx >= 0 && cz >= 0 && cx < map.columns && cz < map.rows ? map.cells[cz * map.columns + cx] : '#';
        return (Cell(x, z + 1) == '~' ? 0 : 1) | (Cell(x + 1, z) == '~' ? 0 : 2) | (Cell(x, z - 1) == '~' ? 0 : 4) | (Cell(x - 1, z) == '~' ? 0 : 8);
    }
    public void Build(DungeonLayout map)
    {
        // Converts kit units to map units. For example, a map cellSize of 4 with a sourceCellSize
        // of 2 gives a scale of 2.
        var cfg = DungeonArtTuning.Current; float scale = map.cellSize / cfg.sourceCellSize;
        var staging = new GameObject("Dungeon art assembly"); staging.transform.SetParent(transform, false);
        char Cell(int x, int z) => x >= 0 && z >= 0 && x < map.columns && z < map.rows ? map.cells[z * map.columns + x] : '#';
        GameObject Place(string id, int x, int z, float yaw = 0f) => Model(id, staging.transform, map.Position(x, z), scale, yaw);
        // A '#' cell that touches any non-'#' cell among its 8 neighbours is a visible boundary
        // wall; any other '#' stays hidden.
        bool Adjacent(int x, int z) => Cell(x, z) == '#' && Enumerable.Range(-1, 3).Any(dx => Enumerable.Range(-1, 3).Any(dz => (dx != 0 || dz != 0) && Cell(x + dx, z + dz) != '#'));
        var boundaryWalls = new List<Vector2Int>();
        // XOR with a fixed constant makes placement repeatable for a given map seed.
        var rng = new System.Random(map.seed ^ 6614403);
        for (int z = 0; z < map.rows; z++) for (int x = 0; x < map.columns; x++)
        {
            char c = Cell(x, z);
            if (c == '~')
            {
                Place("water-mask-" + WaterMask(map, x, z).ToString("00") + "-2u", x, z);
                WaterCells++;
                var inner = new[] { new Vector2Int(1, 1), new Vector2Int(-1, 1), new Vector2Int(-1, -1), new Vector2Int(1, -1) };
                // Each entry pairs an x and a z direction (NE, NW, SW, SE, rotated by -90° per
                // step). An inner shore corner is placed when both orthogonal neighbours are water
                // but the diagonal between them is not.
                for (int i = 0; i < inner.Length; i++) if (Cell(x + inner[i].x, z) == '~' && Cell(x, z + inner[i].y) == '~' && Cell(x + inner[i].x, z + inner[i].y) != '~')
                    Place("shore-inner-corner-ne", x, z, -90 * i);
            }
            else if (c == '.' || c == 'X')
            {
                Place("ground-2u", x, z);
                if (c == 'X') Place("supplies-2u", x, z);
            }
            else if (Adjacent(x, z))
            {
                Place("ground-2u", x, z);
                // Flags which sides also hold boundary walls, in the same N, E, S, W bit order as
                // WaterMask.
                var open = new[] { Adjacent(x, z + 1), Adjacent(x + 1, z), Adjacent(x, z - 1), Adjacent(x - 1, z) };
                int mask = 0; for (int i = 0; i < 4; i++) if (open[i]) mask |= 1 << i;
                // Two perpendicular wall neighbours make a corner: 9 = N+W at 0°, 12 = S+W at
                // -90°, 6 = E+S at -180°, 3 = N+E at -270°. An isolated wall (mask 0) gets
                // supplies instead. Anything else is a straight wall, turned 90° when a north or
                // south neighbour is a wall.
                if (mask is 9 or 12 or 6 or 3)
                    Place("wall-corner-2u", x, z, mask == 9 ? 0 : mask == 12 ? -90 : mask == 6 ? -180 : -270);
                else if (mask == 0) Place("supplies-2u", x, z);
                else Place("wall-straight-2u", x, z, open[0] || open[2] ? 90 : 0);
                // Collected for lantern placement after decoration.
                boundaryWalls.Add(new Vector2Int(x, z));
            }
            else if (rng.NextDouble() < cfg.vegetationChance && new[] { new Vector2Int(0, 2), new Vector2Int(2, 0), new Vector2Int(0, -2), new Vector2Int(-2, 0) }.Any(d => Cell(x + d.x, z + d.y) != '#'))
            {
                Place("ground-2u", x, z);
                Place("outside-vegetation-2u", x, z);
            }
        }
        // Decoration draws restart from their own seed-derived state.
        rng = new System.Random(map.seed ^ 6072090);
        void Decorate(string id, int x, int z, Vector2 offset, float size)
        {
            // Spawned at the staging origin with a random yaw so its bounds can be measured
            // relative to where it will be moved.
            var decoration = Model(id, staging.transform, Vector3.zero, scale * size, (float)rng.NextDouble() * 360f);
            if (decoration == null) return;
            // Keep every decorative prop inside its source tile.
            var itemBounds = new Bounds();
            bool firstCorner = true;
            foreach (var renderer in decoration.GetComponentsInChildren<Renderer>())
            {
                var b = renderer.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Each of the 8 corners of the renderer's world-space box is taken into
                    // staging space, giving a box that still fits after rotation.
                    Vector3 p = staging.transform.InverseTransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                    if (firstCorner) { itemBounds = new Bounds(p, Vector3.zero); firstCorner = false; } else itemBounds.Encapsulate(p);
                }
            }
            float halfTile = map.cellSize * 0.5f - cfg.decorationMargin;
            // halfTile is half a cell minus the margin. A prop wider than the usable span is
            // destroyed instead of spilling over. Example: cellSize 2 and margin 0.1 give halfTile
            // 0.9, so a prop 1.9 wide is dropped.
            if (itemBounds.size.x > halfTile * 2f || itemBounds.size.z > halfTile * 2f) { DestroyImmediate(decoration); return; }
            // The requested offset is clamped so the measured bounds stay within ±halfTile of the
            // cell centre, and the prop is lifted slightly above the ground.
            var safeCenter = map.Position(x, z) + new Vector3(
                Mathf.Clamp(offset.x * scale, -halfTile - itemBounds.min.x, halfTile - itemBounds.max.x),
                0.004f,
                Mathf.Clamp(offset.y * scale, -halfTile - itemBounds.min.z, halfTile - itemBounds.max.z));
            decoration.transform.localPosition = safeCenter;
            DecorationCount++;
        }
        // Compares squared distances to every spawn, the exit and the service point, so no square
        // root is needed.
        bool Protected(Vector3 p) => map.spawns.Any(s => (s - p).sqrMagnitude < cfg.protectedRadius * cfg.protectedRadius) || (map.exit - p).sqrMagnitude < cfg.protectedRadius * cfg.protectedRadius || (map.service - p).sqrMagnitude < cfg.protectedRadius * cfg.protectedRadius;
        for (int z = 0; z < map.rows; z++) for (int x = 0; x < map.columns; x++)
        {
            char c = Cell(x, z); if (Protected(map.Position(x, z))) continue;
            var edges = new[] { Vector2Int.up, Vector2Int.right, Vector2Int.down, Vector2Int.left };
            if (c == '.')
            {
                // Keep vegetation out of the central area of the map; grass belongs at the outer edges.
                if (Mathf.Abs(x + .5f - map.columns * .5f) < map.columns * .18f && Mathf.Abs(z + .5f - map.rows * .5f) < map.rows * .18f) continue;
                // Water edges are sorted first, so shore grass is chosen over wall grass. OrderBy
                // is stable, so ties keep N, E, S, W order. Neighbours of type 'X' also count as
                // edges.
                var edge = edges.Where(d => Cell(x + d.x, z + d.y) != '.').OrderBy(d => Cell(x + d.x, z + d.y) == '~' ? 0 : 1).ToArray();
                if (edge.Length == 0) continue;
                var d = edge[0]; char next = Cell(x + d.x, z + d.y);
                // The chance to place grass depends on whether the chosen edge is water or not.
                if (rng.NextDouble() > (next == '~' ? cfg.shoreGrassChance : cfg.wallGrassChance)) continue;
                Decorate("D01-grass-patch", x, z, new Vector2(d.x, d.y) * cfg.grassOffset, Mathf.Lerp(cfg.grassMinimumScale, cfg.grassMaximumScale, (float)rng.NextDouble()));
                // The secondary prop sits at right angles to the edge direction, at 70% of the
                // grass offset.
                if (rng.NextDouble() < cfg.secondaryDecorChance) Decorate(next == '~' ? "D06-mushrooms" : "D02-rubble", x, z, new Vector2(-d.y, d.x) * cfg.grassOffset * .7f, cfg.secondaryScale);
                if (rng.NextDouble() < cfg.pavingChance) Decorate("D05-worn-paving", x, z, Vector2.zero, cfg.secondaryScale);
            }
            else if (c == '#' && Adjacent(x, z) && rng.NextDouble() < cfg.blockedDecorChance)
            {
                // Only floor neighbours qualify; the prop leans toward the first of them in N, E,
                // S, W order.
                var support = edges.Where(d => Cell(x + d.x, z + d.y) == '.').ToArray();
                if (support.Length > 0) Decorate(rng.NextDouble() < .5 ? "D04-barrel-sack" : "D03-firewood", x, z, new Vector2(support[0].x, support[0].y) * cfg.grassOffset, cfg.blockedScale);
            }
        }
        // Sorting by angle around the map centre orders the walls around the perimeter.
        var lit = boundaryWalls.OrderBy(p => Mathf.Atan2(p.y - map.rows * .5f, p.x - map.columns * .5f)).ToArray();
        for (int i = 0; i < cfg.lanternCount && i < lit.Length; i++)
        {
            // Picks evenly spaced walls. Example: 40 walls and 6 lanterns give indices 0, 6, 13,
            // 20, 26 and 33, alternating lantern post and brazier.
            var p = lit[i * lit.Length / cfg.lanternCount];
            Decorate(i % 2 == 0 ? "M06-lantern-post" : "M09-brazier", p.x, p.y, Vector2.zero, .55f);
        }
        // Once merged, the individual instances are destroyed with the staging object.
        Combine(staging); DestroyImmediate(staging);
    }
    void Combine(GameObject staging)
    {
        // One batch per material; each submesh of a renderer goes into the batch of its own
        // material.
        var batches = new Dictionary<Material, List<CombineInstance>>();
        foreach (var renderer in staging.GetComponentsInChildren<MeshRenderer>())
        {
            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh; if (mesh == null) continue;
            for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
            {
                var material = renderer.sharedMaterials[submesh];
                if (!batches.TryGetValue(material, out var entries)) { entries = new List<CombineInstance>(); batches[material] = entries; }
                // Maps each mesh into this component's local space, so batch children placed at
                // identity line up with the original instances.
                entries.Add(new CombineInstance { mesh = mesh, subMeshIndex = submesh, transform = transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix });
            }
        }
        foreach (var batch in batches)
        {
            // 32-bit indices let a batch exceed 65535 vertices.
            var mesh = new Mesh { name = "Dungeon batch " + batch.Key.name, indexFormat = IndexFormat.UInt32 };
            // Submeshes are merged into one, because the whole batch uses a single material.
            mesh.CombineMeshes(batch.Value.ToArray(), true, true); ownedMeshes.Add(mesh);
            var child = new GameObject(mesh.name); child.transform.SetParent(transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>(); renderer.sharedMaterial = batch.Key;
            // Materials in render queue 3000 and above (the transparent range) cast no shadows.
            renderer.shadowCastingMode = batch.Key.renderQueue >= 3000 ? ShadowCastingMode.Off : ShadowCastingMode.On;
            // Passing true frees the CPU-side copy and makes the mesh non-readable.
            mesh.UploadMeshData(true);
        }
    }
    /// <summary>
    /// Meshes created at runtime are not freed along with their GameObjects, so the component
    /// destroys the ones it made.
    /// </summary>
    void OnDestroy() { foreach (var mesh in ownedMeshes) Destroy(mesh); }
}
}
