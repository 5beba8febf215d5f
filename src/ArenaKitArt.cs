using System.Collections.Generic;
using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// The arena kit: models and materials loaded from Resources under ArenaKit/, by id.
    /// </summary>
    public static class ArenaKitArt
    {
        public const string ResourceRoot = "ArenaKit/";
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        /// <summary>
        /// Places a copy of the kit model, named "Arena model " + id, at position,
        /// turned by yaw and scaled so its measured bounds span size. Returns null when the kit
        /// has no such model; failed loads are cached too, so each id is looked up once.
        /// </summary>
        public static GameObject Model(string id, Transform parent, Vector3 position, Vector3 size, float yaw)
        {
            if (!prefabs.TryGetValue(id, out var prefab)) { prefab = Resources.Load<GameObject>(ResourceRoot + "Prefabs/" + id); prefabs[id] = prefab; }
            if (prefab == null) return null;
            var instance = Object.Instantiate(prefab, parent, false);
            instance.name = "Arena model " + id;
            // Bounds are measured before scaling, so the model ends up exactly size. Bounds 2 wide
            // with size.x 6 give scale 3.
            var bounds = WorldArt.LocalBounds(instance);
            instance.transform.localScale = new Vector3(size.x / bounds.size.x, size.y / bounds.size.y, size.z / bounds.size.z);
            instance.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            instance.transform.localPosition = position;
            return instance;
        }

        /// <summary>
        /// The kit material of that name, or, when the kit has none, the shared world material
        /// "Arena " + name. Loaded once per name.
        /// </summary>
        public static Material Material(string name)
        {
            if (!materials.TryGetValue(name, out var material) || material == null)
            {
                material = Resources.Load<Material>(ResourceRoot + "Materials/" + name) ?? WorldArt.Material("Arena " + name);
                materials[name] = material;
            }
            return material;
        }
    }
}
