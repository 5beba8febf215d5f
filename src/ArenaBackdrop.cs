/*
 * Places client-side scenery around the arena and returns how many pieces were built, or 0 when
 * the backdrop settings are missing or disabled or there is no graphics device. For each placement
 * it loads a prefab, positions it from fractions of the arena's size, skips it if its rotated
 * footprint overlaps the arena, then scales and rotates it under the parent.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace LabScavs
{
    /// <summary>
    /// Client-side scenery around the arena: each placement's prefab is loaded from
    /// Resources, scaled to the placement's size and placed outside the play area.
    /// Nothing is built when there is no graphics device.
    /// </summary>
    public static class ArenaBackdrop
    {
        public const string ResourceRoot = "ArenaBackdrop/";

        public static int Build(Transform parent,ArenaRuleData rules)
        {
            var settings = ArtTuning.Current.arenaBackdrop;
            if (settings == null || !settings.enabled || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) { return 0; }
            // Arena extent in world units; for example, 10 columns with a cellSize of 2 give a
            // width of 20.
            float width = rules.columns * rules.cellSize, depth = rules.rows * rules.cellSize;
            int built = 0;
            foreach (var placement in settings.placements)
            {
                var source = Resources.Load<GameObject>(ResourceRoot + "Prefabs/" + placement.id);
                // A placement whose prefab is not found at ArenaBackdrop/Prefabs/<id> is skipped
                // and not counted.
                if (source == null) { continue; }
                Vector3 localPosition = new Vector3(placement.mapFraction.x * width, 0f, placement.mapFraction.z * depth) + placement.offset;
                Quaternion rotation = Quaternion.Euler(0f, placement.yaw, 0f);
                Matrix4x4 orientation = Matrix4x4.Rotate(rotation);
                // Half extents of the axis-aligned box around the yawed footprint, using |cos|·x +
                // |sin|·z on each axis. With yaw 90, size.x 4 and size.z 2, half is (1, 0, 2).
                Vector3 half = new Vector3(Mathf.Abs(orientation[0, 0]) * placement.size.x + Mathf.Abs(orientation[0, 2]) * placement.size.z, 0f, Mathf.Abs(orientation[2, 0]) * placement.size.x + Mathf.Abs(orientation[2, 2]) * placement.size.z) * .5f;
                // The arena is treated as centred on the parent's origin. A placement is kept if
                // its box clears the arena on either axis: with width 20, x 12 and half.x 1, 11 <
                // 10 is false, so it is kept.
                bool insideArena = Mathf.Abs(localPosition.x) - half.x < width * .5f && Mathf.Abs(localPosition.z) - half.z < depth * .5f;
                if (insideArena) { continue; }
                var instance = UnityEngine.Object.Instantiate(source, parent, false);
                instance.name = "Arena backdrop " + placement.id;
                var bounds = WorldArt.LocalBounds(instance);
                // Maps the prefab's unscaled local bounds onto the placement's size.
                instance.transform.localScale = new Vector3(placement.size.x / bounds.size.x, placement.size.y / bounds.size.y, placement.size.z / bounds.size.z);
                instance.transform.localPosition = localPosition;
                instance.transform.localRotation = rotation;
                built += 1;
                if (placement.id == "S02")
                {
                    // The light is a child of the scaled instance, so this local height lands at
                    // lanternHeightFraction of the placement's height.
                    var lanternLight = new GameObject("Backdrop lantern light").AddComponent<Light>(); lanternLight.transform.SetParent(instance.transform, false); lanternLight.transform.localPosition = new Vector3(0f, bounds.size.y * settings.lanternHeightFraction, 0f);
                    var render = ArtTuning.Current.arenaRender; lanternLight.type = LightType.Point; lanternLight.color = render.lanternColor; lanternLight.intensity = render.lanternIntensity; lanternLight.range = render.lanternRange; lanternLight.shadows = LightShadows.None;
                }
            }
            return built;
        }
    }

    [Serializable] public sealed class ArenaBackdropTuning { public bool enabled; public float smoothness; public float lanternHeightFraction; public int textureMaxSize; public ArenaBackdropPlacement[] placements; }
    [Serializable] public sealed class ArenaBackdropPlacement { public string id; public Vector3 mapFraction; public Vector3 offset; public Vector3 size; public float yaw; }
}
