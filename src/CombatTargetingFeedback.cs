/*
 * Holds two helpers. CombatAim turns a client's aim into a server direction and turns a screen
 * point into a point on a horizontal plane. CombatEffectMaterial moves renderers onto materials
 * built from the combat effect shader, creating one material per source material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LabScavs
{
    public static class CombatAim
    {
        public static bool TryServerDirection(Vector3 origin, Vector3 intent, bool worldPoint, out Vector3 direction)
        {
            // A world-point intent is handled by SkillAim relative to the origin. Otherwise the
            // intent is read as a direction.
            if (worldPoint) return SkillAim.TryDirection(origin, intent, out direction);
            direction = Vector3.zero;
            // Reject the unused Unity Y component before sanitizing the client's compact XZ vector.
            return !float.IsNaN(intent.y) && !float.IsInfinity(intent.y) && AttackGate.TryDirection(new Vector2(intent.x, intent.z), out direction);
        }
        /// <summary>
        /// The plane sits height above the origin. Raycast reports false when the ray is parallel
        /// to it or the hit lies behind the camera.
        /// </summary>
        public static bool TryPoint(Camera camera, Vector2 screen, Vector3 origin, float height, out Vector3 point)
        {
            point = origin;
            if (camera == null) return false;
            Ray ray = camera.ScreenPointToRay(screen);
            if (!new Plane(Vector3.up, origin + Vector3.up * height).Raycast(ray, out float distance)) return false;
            point = ray.GetPoint(distance); return true;
        }
    }
    public static class CombatEffectMaterial
    {
        /// <summary>
        /// Keyed by source material, so renderers sharing a material also share one effect
        /// material. Entries are never removed.
        /// </summary>
        static readonly Dictionary<Material, Material> materials = new Dictionary<Material, Material>();
        public static Material Create()
        {
            var shader = Resources.Load<Shader>("CombatEffect");
            // Throws rather than building a material with no shader.
            if (shader == null) throw new System.InvalidOperationException("Combat effect shader is missing.");
            return new Material(shader);
        }
        public static void Apply(Renderer renderer)
        {
            Material source = renderer.sharedMaterial; if (source == null) return;
            // Only _BaseColor is copied, and only when the effect material is first created.
            if (!materials.TryGetValue(source, out var material)) { material = Create(); if (source.HasProperty("_BaseColor")) material.SetColor("_BaseColor", source.GetColor("_BaseColor")); materials[source] = material; }
            renderer.sharedMaterial = material;
        }
    }
}
