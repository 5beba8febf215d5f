/*
 * Hunter effect visuals: falling arrow capsules that sink every frame and destroy themselves at
 * ground level, plus line-renderer circles and capsule silhouettes built from the legal-range ring
 * object. Ring creates one material lazily and shares it across all rings, tinting each ring
 * through its line colors and a property block. Outline reuses Ring and then rewrites its points
 * into a body profile.
 */
using UnityEngine;

namespace LabScavs
{
    public sealed class HunterFallingArrow : MonoBehaviour
    {
        private void Update() {
            transform.position += Vector3.down * SkillCatalog.Current.Data.presentation.rainVisualSpeed * Time.deltaTime;
            // Falls at rainVisualSpeed units per second and is removed once its world height
            // reaches zero.
            if (transform.position.y <= 0) Destroy(gameObject);
        }
    }
    public static class HunterVisualsHelper
    {
        private static Material material;

        public static Color Color(float[] rgb) => new(rgb[0], rgb[1], rgb[2]);
        public static GameObject Outline(CharacterController body) {
            var outline = Ring("Run and gun silhouette", body.radius);
            var line = outline.GetComponent<LineRenderer>();
            for (var i = 0; i < line.positionCount; i++) {
                var angle = Mathf.PI * 2 * i / line.positionCount;
                var c = Mathf.Cos(angle);
                // Traces a vertical capsule in the local XY plane: positive cosine gives the upper
                // cap, negative the lower. With height 2, radius .5 and center.y 1, angle 0 gives
                // y = 1 + .5 + .5 = 2 and angle π gives 0.
                line.SetPosition(i, new Vector3(Mathf.Sin(angle) * body.radius, body.center.y + Mathf.Sign(c) * (body.height * .5f - body.radius) + c * body.radius, 0));
            }
            return outline;
        }
        public static GameObject Ring(string name, float radius, Color? color = null) {
            var ring = SkillVisuals.LegalRange();
            ring.name = name;
            var line = ring.GetComponent<LineRenderer>();
            if (material == null) material = CombatEffectMaterial.Create();
            line.sharedMaterial = material;
            var c = color ?? Color(SkillCatalog.Current.Data.presentation.hunterColor); line.startColor = line.endColor = c;
            var block = new MaterialPropertyBlock(); block.SetColor("_BaseColor", c); line.SetPropertyBlock(block);
            // Points lie flat in the XZ plane, lifted by lineWidth.
            for (var i = 0; i < line.positionCount; i++) { var a = Mathf.PI * 2 * i / line.positionCount; line.SetPosition(i, new Vector3(Mathf.Sin(a) * radius, SkillCatalog.Current.Data.presentation.lineWidth, Mathf.Cos(a) * radius)); }
            return ring;
        }
    }
}
