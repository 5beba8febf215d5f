/*
 * Replaces whatever the parent renders with one solid, extruded arrow mesh tinted in the hunter
 * color. `Create` hides every renderer under the parent and adds a child object scaled so the
 * unit-sized mesh ends up at the requested world width and length. It then calls `Build`, which
 * extrudes four flat polygons into prisms and assigns the mesh and a material. The component
 * creates its own mesh and material and frees both in `OnDestroy`.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LabScavs
{
    // One solid arrow including a triangular head.
    public sealed class HunterCloudArrowVisual : MonoBehaviour
    {
        private Mesh mesh;
        private Material material;

        /// <summary>
        /// The mesh spans x from -0.5 to 0.5, so its local width is 1. Transforming that width to
        /// world space gives back the width passed to Create. This property is only valid after
        /// Build has assigned the mesh.
        /// </summary>
        public float WorldWidth => transform.TransformVector(Vector3.right * mesh.bounds.size.x).magnitude;

        public static HunterCloudArrowVisual Create(Transform parent, float width, float length)
        {
            foreach (Renderer child in parent.GetComponentsInChildren<Renderer>())
            {
                child.enabled = false;
            }
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            GameObject body = new("Cloud arrow body") { layer = 2 };
            body.transform.SetParent(parent, false);
            Vector3 parentScale = parent.lossyScale;
            // Dividing by the parent's lossy scale cancels that scale. Example: width 2 under a
            // parent scaled (4,1,1) gives local x 0.5, which is world width 2. The thickness is
            // 15% of the width.
            body.transform.localScale = new Vector3(
                width / parentScale.x,
                width * 0.15f / parentScale.y,
                length / parentScale.z);
            HunterCloudArrowVisual visual = body.AddComponent<HunterCloudArrowVisual>();
            visual.Build();
            return visual;
        }

        private void Build()
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Extrudes one polygon into a prism. The first n vertices form the bottom cap at y
            // -0.5 and the next n form the top cap at y 0.5. Both caps are fan-triangulated from
            // vertex 0, which only covers the polygon correctly when it is convex, and the two
            // caps use opposite winding. Each edge then adds a side quad made of two triangles.
            void Piece(Vector2[] polygon)
            {
                int n = polygon.Length;
                int start = vertices.Count;
                for (int cap = 0; cap < 2; cap++)
                {
                    foreach (Vector2 p in polygon)
                    {
                        vertices.Add(new Vector3(p.x, cap == 0 ? -0.5f : 0.5f, p.y));
                    }
                }
                for (int i = 1; i < n - 1; i++)
                {
                    triangles.Add(start);
                    triangles.Add(start + i + 1);
                    triangles.Add(start + i);
                    triangles.Add(start + n);
                    triangles.Add(start + n + i);
                    triangles.Add(start + n + i + 1);
                }
                for (int i = 0; i < n; i++)
                {
                    int next = (i + 1) % n;
                    triangles.Add(start + i);
                    triangles.Add(start + next);
                    triangles.Add(start + n + next);
                    triangles.Add(start + i);
                    triangles.Add(start + n + next);
                    triangles.Add(start + n + i);
                }
            }
            // The four polygons are the triangular head, the shaft (which overlaps the head
            // slightly), and two tail fletchings. They stay separate, overlapping prisms rather
            // than one merged outline.
            Piece(new[] { new Vector2(0, .5f), new Vector2(-.5f, .1f), new Vector2(.5f, .1f) });
            Piece(new[] { new Vector2(-.065f, .12f), new Vector2(-.065f, -.5f), new Vector2(.065f, -.5f), new Vector2(.065f, .12f) });
            Piece(new[] { new Vector2(-.06f, -.24f), new Vector2(-.27f, -.4f), new Vector2(-.27f, -.5f), new Vector2(-.06f, -.4f) });
            Piece(new[] { new Vector2(.06f, -.24f), new Vector2(.06f, -.4f), new Vector2(.27f, -.5f), new Vector2(.27f, -.4f) });
            mesh = new Mesh { name = "Cloud arrow solid silhouette" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Each instance gets its own material, which OnDestroy destroys along with the mesh.
            material = CombatEffectMaterial.Create();
            material.SetColor("_BaseColor", HunterVisualsHelper.Color(SkillCatalog.Current.Data.presentation.hunterColor));
            gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        private void OnDestroy()
        {
            if (mesh != null)
            {
                Destroy(mesh);
            }
            if (material != null)
            {
                Destroy(material);
            }
        }
    }
}
