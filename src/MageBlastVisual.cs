/*
 * Draws the front of a spell wave that moves away from its origin, split into lanes across its
 * width. Each lane stops drawing once the front passes the nearest wall found for that lane.
 * `Initialize` has to run first, because it sets the geometry, the lane count, the mesh and the
 * material. After that, `Update` moves the front by speed × elapsed time and rebuilds the mesh
 * through `SetFront`, destroying the object once the front reaches its range. The component
 * creates its own mesh and material and frees both in `OnDestroy`.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LabScavs
{
    // Short-lived presentation-only wave, clipped at walls.
    public sealed class MageBlastVisual : MonoBehaviour
    {
        private CombatTuning tuning;
        private Vector3 origin;
        private Vector3 direction;
        private Vector3 right;
        private float width;
        private float range;
        private float speed;
        private float age;
        private float height;
        private int lanes;
        private readonly List<Vector3> vertices = new();
        private readonly List<int> triangles = new();
        private Mesh mesh;
        private Material material;
        /// <summary>
        /// These are refreshed on every SetFront call, so they describe the frame that was drawn
        /// last.
        /// </summary>
        public int VisibleLanes { get; private set; }
        public int TotalLanes => lanes;
        public float Front { get; private set; }

        public void Initialize(RoomMember source, Vector3 start, Vector3 facing, float fullWidth, float distance, float velocity)
        {
            tuning = source.GetComponent<NetworkPlayer>().Tuning;
            origin = start;
            direction = facing.normalized;
            right = Vector3.Cross(Vector3.up, direction);
            width = fullWidth;
            range = distance;
            speed = velocity;
            height = tuning.attackHeight;
            // Example: width 3 with a lane width of 0.8 gives ceil(3.75) = 4 lanes. There is
            // always at least 1 lane.
            lanes = Mathf.Max(1, Mathf.CeilToInt(width / SkillCatalog.Current.Data.mage.blastVisualLaneWidth));
            // LookRotation makes local z the travel direction and local x the same `right` vector
            // used when sampling walls, so lane offsets in the mesh match the sampled positions.
            transform.SetPositionAndRotation(start + Vector3.up * .1f, Quaternion.LookRotation(direction));
            mesh = new Mesh { name = "Wall clipped arcane front" };
            // Marked dynamic because SetFront rebuilds the mesh every frame.
            mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            material = CombatEffectMaterial.Create();
            gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            SetFront(0f);
        }

        /// <summary>
        /// Adds the quad as two triangles and then the same two triangles with reversed winding.
        /// </summary>
        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int i = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            vertices.Add(d);
            triangles.Add(i);
            triangles.Add(i + 1);
            triangles.Add(i + 2);
            triangles.Add(i);
            triangles.Add(i + 2);
            triangles.Add(i + 3);
            // Closed wedges require visible interior faces as well.
            triangles.Add(i + 2);
            triangles.Add(i + 1);
            triangles.Add(i);
            triangles.Add(i + 3);
            triangles.Add(i + 2);
            triangles.Add(i);
        }

        /// <summary>
        /// Rebuilds the whole mesh. For each lane, the wall distance is the minimum over three rays
        /// cast at attack height from the lane's left edge, centre and right edge. A lane is drawn
        /// only while the front has not passed its wall, as a slab 0.35 high running from front -
        /// 0.06 to front + 0.06, clipped to the range 0 to the wall distance.
        /// </summary>
        public void SetFront(float front)
        {
            Front = front;
            vertices.Clear();
            triangles.Clear();
            VisibleLanes = 0;
            for (int i = 0; i < lanes; ++i)
            {
                float a = -width * .5f + width * i / lanes;
                float b = -width * .5f + width * (i + 1) / lanes;
                // Because contact starts at range and only takes minimums, it never exceeds range.
                float contact = range;
                for (int sample = 0; sample < 3; ++sample)
                {
                    float lateral = Mathf.Lerp(a, b, sample * .5f);
                    contact = Mathf.Min(contact, SkillTargets.WallDistance(origin + right * lateral + Vector3.up * height, direction, range, tuning));
                }
                // A wall at distance 0 hides the lane for the whole flight.
                if (front <= contact && contact > 0f)
                {
                    float near = Mathf.Max(0f, front - .06f);
                    float far = Mathf.Min(contact, front + .06f);
                    ++VisibleLanes;
                    // The three quads are the near face, the top and the far face of the slab.
                    Quad(new Vector3(a, 0f, near), new Vector3(b, 0f, near), new Vector3(b, .35f, near), new Vector3(a, .35f, near));
                    Quad(new Vector3(a, .35f, near), new Vector3(b, .35f, near), new Vector3(b, .35f, far), new Vector3(a, .35f, far));
                    Quad(new Vector3(a, 0f, far), new Vector3(a, .35f, far), new Vector3(b, .35f, far), new Vector3(b, 0f, far));
                }
            }
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
        }

        private void Update()
        {
            age += Time.deltaTime;
            float front = age * speed;
            // Example: speed 10 and range 6 destroy the object about 0.6 s after it starts, so a
            // front exactly at range is never drawn.
            if (front >= range)
            {
                Destroy(gameObject);
                return;
            }
            SetFront(front);
        }

        private void OnDestroy()
        {
            // The null checks cover an object destroyed before Initialize ran.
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
