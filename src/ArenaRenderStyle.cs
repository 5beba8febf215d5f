using UnityEngine;
using UnityEngine.Rendering;

namespace LabScavs
{
    /// <summary>
    /// The arena's look: while the arena is shown the ambient light comes from the arena render
    /// tuning, and Contact lays the soft dark blots that ground the wall modules.
    /// </summary>
    public sealed class ArenaRenderStyle : MonoBehaviour
    {
        static Mesh contactMesh;
        static Material contactMaterial;

        void OnEnable()
        {
            RenderSettings.ambientLight = ArtTuning.Current.arenaRender.ambientColor;
        }

        /// <summary>
        /// A flat square of side size centred on position, tinted shadowTint at contactOpacity.
        /// All contacts share one unit quad and one material, scaled by their transforms.
        /// </summary>
        public static void Contact(Transform parent, Vector3 position, float size)
        {
            var render = ArtTuning.Current.arenaRender;
            if (contactMesh == null)
            {
                contactMesh = new Mesh { name = "Arena contact quad" };
                contactMesh.vertices = new[] { new Vector3(-.5f, 0, -.5f), new Vector3(-.5f, 0, .5f), new Vector3(.5f, 0, .5f), new Vector3(.5f, 0, -.5f) };
                contactMesh.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right }; contactMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 }; contactMesh.RecalculateNormals();
            }
            if (contactMaterial == null)
            {
                var tint = render.shadowTint; tint.a = render.contactOpacity;
                contactMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "Arena contact shadow", color = tint };
            }
            var go = new GameObject("Arena contact shadow", typeof(MeshFilter), typeof(MeshRenderer)); go.transform.SetParent(parent, false);
            go.transform.localPosition = position; go.transform.localScale = new Vector3(size, 1f, size);
            go.GetComponent<MeshFilter>().sharedMesh = contactMesh;
            var renderer = go.GetComponent<MeshRenderer>(); renderer.sharedMaterial = contactMaterial; renderer.shadowCastingMode = ShadowCastingMode.Off;
        }
    }
}
