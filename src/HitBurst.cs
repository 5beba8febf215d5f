/*
 * Plays a short spark burst at a hit point. Show builds a temporary object with hitSparkCount line
 * rays spread evenly around it in the horizontal plane. Update animates them over hitSparkSeconds
 * of unscaled time: each inner end moves out from hitSparkInnerStart of the radius to the full
 * radius, each outer end grows, and the width shrinks to zero. The object is destroyed when the
 * duration ends.
 */
using UnityEngine;

namespace LabScavs {
    public sealed class HitBurst : MonoBehaviour {
        /// <summary>
        /// Shared by all bursts. Its color comes from the tuning passed when the material is first
        /// created.
        /// </summary>
        static Material material;
        LineRenderer[] rays;
        RoomTuning tuning;
        float began;

        public static void Show(Vector3 position, RoomTuning values) {
            // Nothing is built when there is no graphics device.
            if (values == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            var root = new GameObject("Confirmed hit sparks");
            root.transform.position = position;
            var burst = root.AddComponent<HitBurst>();
            burst.tuning = values;
            burst.began = Time.unscaledTime;
            if (material == null) {
                material = CombatEffectMaterial.Create();
                material.SetColor("_BaseColor", values.hitSparkColor);
            }
            burst.rays = new LineRenderer[values.hitSparkCount];
            for (int i = 0; i < burst.rays.Length; i++) {
                var child = new GameObject("Spark");
                var ray = child.AddComponent<LineRenderer>();
                ray.transform.SetParent(root.transform, false);
                ray.useWorldSpace = false;
                ray.sharedMaterial = material;
                ray.positionCount = 2;
                burst.rays[i] = ray;
            }
            // Runs once right away, so the rays have positions on the first rendered frame.
            burst.Update();
            Destroy(root, values.hitSparkSeconds);
        }

        void Update() {
            if (rays == null) return;
            // Progress from 0 to 1. With hitSparkSeconds 0.2 and 0.1 s elapsed, p is 0.5 and the
            // width is halved.
            float p = Mathf.Clamp01((Time.unscaledTime - began) / tuning.hitSparkSeconds);
            for (int i = 0; i < rays.Length; i++) {
                // Rays are evenly spaced. With 4 rays they sit at 0°, 90°, 180° and 270°.
                float angle = i * Mathf.PI * 2 / rays.Length;
                var direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                rays[i].SetPosition(0, direction *
                    tuning.hitSparkRadius * Mathf.Lerp(tuning.hitSparkInnerStart, 1, p));
                rays[i].SetPosition(1, direction *
                    tuning.hitSparkRadius * (1 + tuning.hitSparkOuterGrowth * p));
                rays[i].startWidth = rays[i].endWidth = tuning.hitSparkWidth * (1 - p);
            }
        }
    }
}
