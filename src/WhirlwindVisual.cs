using UnityEngine;
using UnityEngine.Rendering;

namespace LabScavs
{
    /// <summary>
    /// One whirlwind swing: a ring at the swing's radius with swordCount blades on it, turning
    /// once around the unit over whirlwindSeconds and then removed. Presentation only.
    /// </summary>
    public sealed class WhirlwindVisual : MonoBehaviour
    {
        static Material material;
        float age;
        float seconds;

        /// <summary>
        /// Must run once, right after the component is added. A skill swing is drawn in the warrior
        /// colour and an attack swing in white; an empowered swing takes the magic weapon tint.
        /// </summary>
        public void Initialize(float radius, bool skill, bool empowered)
        {
            var presentation = SkillCatalog.Current.Data.presentation;
            seconds = presentation.whirlwindSeconds;
            if (material == null) material = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "Whirlwind" };
            var color = skill ? HunterVisualsHelper.Color(presentation.warriorColor) : Color.white;
            transform.localPosition = Vector3.up * presentation.whirlwindHeight;
            var ring = gameObject.AddComponent<LineRenderer>();
            ring.useWorldSpace = false; ring.loop = true; ring.sharedMaterial = material;
            ring.startWidth = ring.endWidth = presentation.lineWidth;
            ring.startColor = ring.endColor = color;
            ring.shadowCastingMode = ShadowCastingMode.Off; ring.receiveShadows = false;
            ring.positionCount = presentation.circleSegments;
            for (int i = 0; i < ring.positionCount; i++)
            {
                float a = Mathf.PI * 2 * i / ring.positionCount;
                ring.SetPosition(i, new Vector3(Mathf.Sin(a) * radius, 0, Mathf.Cos(a) * radius));
            }
            var block = new MaterialPropertyBlock(); block.SetColor("_BaseColor", color);
            for (int i = 0; i < presentation.swordCount; i++)
            {
                // Blades lie flat on the ring, each turned along the ring's tangent, and reach a
                // third of the radius.
                float yaw = 360f * i / presentation.swordCount;
                var blade = GameObject.CreatePrimitive(PrimitiveType.Cube); blade.name = "Whirlwind blade"; blade.layer = gameObject.layer;
                var collider = blade.GetComponent<Collider>(); collider.enabled = false; Destroy(collider);
                blade.transform.SetParent(transform, false);
                blade.transform.localRotation = Quaternion.Euler(0, yaw + 90, 0);
                blade.transform.localPosition = Quaternion.Euler(0, yaw, 0) * Vector3.forward * radius;
                blade.transform.localScale = new Vector3(presentation.lineWidth, presentation.lineWidth, radius / 3f);
                var renderer = blade.GetComponent<Renderer>();
                renderer.sharedMaterial = material; renderer.SetPropertyBlock(block);
                renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            }
            if (empowered) MageVisuals.Tint(gameObject, "mage.magic-weapon");
        }

        void Update()
        {
            age += Time.deltaTime;
            if (age >= seconds) { Destroy(gameObject); return; }
            transform.localRotation = Quaternion.Euler(0, 360f * age / seconds, 0);
        }
    }
}
