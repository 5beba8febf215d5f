using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LabScavs
{
    /// <summary>
    /// Shared world materials, the scene light and simple procedural models.
    /// </summary>
    public static class WorldArt
    {
        /// <summary>
        /// One material per name, kept for the process lifetime.
        /// </summary>
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        static Light sun;

        /// <summary>
        /// "Identity" is the unlit line material of team rings; every other name is a lit surface.
        /// </summary>
        public static Material Material(string name)
        {
            if (!materials.TryGetValue(name, out var material) || material == null)
            {
                material = new Material(Shader.Find(name == "Identity" ? "Universal Render Pipeline/Unlit" : "Universal Render Pipeline/Lit")) { name = "World " + name };
                materials[name] = material;
            }
            return material;
        }

        /// <summary>
        /// Sets the ambient colour and one directional light from the art tuning. The light is
        /// created once and reused by later calls.
        /// </summary>
        public static void Lighting()
        {
            var tuning = ArtTuning.Current;
            RenderSettings.ambientLight = tuning.ambientColor;
            if (sun == null)
            {
                sun = new GameObject("World light").AddComponent<Light>();
                sun.type = LightType.Directional;
            }
            sun.transform.rotation = Quaternion.Euler(tuning.lightRotation);
            sun.color = tuning.lightColor;
            sun.intensity = tuning.lightIntensity;
            sun.shadows = LightShadows.Soft;
        }

        /// <summary>
        /// A box model whose pivot is the middle of its base: the root carries position, yaw and
        /// size, and the box spans y 0 to size.y. So a sword held at the pivot holds the end of
        /// its grip. The layer is applied to the root and the box; the box has no collider.
        /// </summary>
        public static GameObject Model(string name, Transform parent, Vector3 position, Vector3 size, float yaw = 0f, int layer = 0)
        {
            var root = new GameObject(name); root.layer = layer;
            root.transform.SetParent(parent, false);
            root.transform.localPosition = position;
            root.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            root.transform.localScale = size;
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube); box.name = name + " mesh"; box.layer = layer;
            var collider = box.GetComponent<Collider>(); collider.enabled = false; Object.Destroy(collider);
            box.transform.SetParent(root.transform, false);
            box.transform.localPosition = Vector3.up * .5f;
            var renderer = box.GetComponent<Renderer>();
            renderer.sharedMaterial = Material(name);
            return root;
        }

        /// <summary>
        /// Bounds of every mesh under the instance, in the instance's own space, so its scale is
        /// not included. A model without meshes measures as a unit cube at its pivot, which keeps
        /// callers that divide by the size finite.
        /// </summary>
        public static Bounds LocalBounds(GameObject instance)
        {
            var root = instance.transform;
            var bounds = new Bounds(Vector3.zero, Vector3.one);
            bool found = false;
            void Add(Transform owner, Mesh mesh)
            {
                if (mesh == null) return;
                var b = mesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    var p = root.InverseTransformPoint(owner.TransformPoint(b.center + Vector3.Scale(b.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
                    if (!found) { bounds = new Bounds(p, Vector3.zero); found = true; } else bounds.Encapsulate(p);
                }
            }
            foreach (var filter in instance.GetComponentsInChildren<MeshFilter>()) Add(filter.transform, filter.sharedMesh);
            foreach (var skinned in instance.GetComponentsInChildren<SkinnedMeshRenderer>()) Add(skinned.transform, skinned.sharedMesh);
            return bounds;
        }
    }
}
