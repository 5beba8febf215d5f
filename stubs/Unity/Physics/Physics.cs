// Stand-in for the engine: scene queries (rays, sphere and capsule sweeps, overlaps) over the live colliders.
// Transforms are read at query time, so there is nothing to synchronise.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit
    {
        Collider m_Collider;
        Vector3 m_Point;
        Vector3 m_Normal;
        float m_Distance;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider;
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
        }

        public Collider collider => m_Collider;

        public Vector3 point
        {
            get => m_Point;
            set => m_Point = value;
        }

        public Vector3 normal
        {
            get => m_Normal;
            set => m_Normal = value;
        }

        public float distance
        {
            get => m_Distance;
            set => m_Distance = value;
        }
    }

    public static class Physics
    {
        public const int AllLayers = ~0;

        /// <summary>
        /// Does nothing in this stub; Unity's Physics.SyncTransforms pushes pending Transform
        /// changes into the physics scene.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        // Turns contacts between the two colliders off or on again: a CharacterController moves through a
        // collider it ignores. Queries are not affected.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore)
            {
                collider1.m_Ignored.Add(collider2);
                collider2.m_Ignored.Add(collider1);
            }
            else
            {
                collider1.m_Ignored.Remove(collider2);
                collider2.m_Ignored.Remove(collider1);
            }
        }

        // True when the ray meets any collider; rays never report a collider that holds their origin.
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            CastAll(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, true);

        // Colliders that overlap the sphere at the start are reported at distance 0, with point zero and the
        // normal opposite to the sweep.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            CastAll(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false);

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            CastAll(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction, false).ToArray();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Overlap(point0, point1, radius, layerMask, queryTriggerInteraction, false).ToArray();

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Overlap(start, end, radius, layerMask, queryTriggerInteraction, true).Count > 0;

        // The colliders physics sees: enabled, on objects active in the hierarchy.
        internal static List<Collider> Colliders()
        {
            var colliders = new List<Collider>();
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (collider.InWorld)
                {
                    colliders.Add(collider);
                }
            }
            return colliders;
        }

        // Queries.queriesHitTriggers is true unless changed, so UseGlobal reports triggers as Collide does.
        static bool Accepts(Collider collider, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            (layerMask & (1 << collider.gameObject.layer)) != 0
            && !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore);

        internal static bool Disjoint(Bounds a, Bounds b, float margin) =>
            a.min.x > b.max.x + margin || b.min.x > a.max.x + margin
            || a.min.y > b.max.y + margin || b.min.y > a.max.y + margin
            || a.min.z > b.max.z + margin || b.min.z > a.max.z + margin;

        // The box around a segment grown by radius and swept by offset.
        internal static Bounds SweptBounds(Vector3 a, Vector3 b, float radius, Vector3 offset)
        {
            var bounds = new Bounds(a, Vector3.zero);
            bounds.Encapsulate(b);
            bounds.Encapsulate(a + offset);
            bounds.Encapsulate(b + offset);
            bounds.Expand(radius * 2f);
            return bounds;
        }

        static List<Collider> Overlap(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction, bool first)
        {
            var found = new List<Collider>();
            Bounds reach = SweptBounds(a, b, radius, Vector3.zero);
            D3 p = new D3(a), q = new D3(b);
            foreach (Collider collider in Colliders())
            {
                if (!Accepts(collider, layerMask, queryTriggerInteraction))
                {
                    continue;
                }
                PhysicsShape shape = collider.Shape();
                if (Disjoint(reach, shape.Bounds(), 1e-4f))
                {
                    continue;
                }
                if (shape.CoreDistance(p, q, out _, out _) - radius - shape.Radius <= 0)
                {
                    found.Add(collider);
                    if (first)
                    {
                        break;
                    }
                }
            }
            return found;
        }

        static RaycastHit[] CastAll(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction, bool ray)
        {
            var hits = new List<RaycastHit>();
            D3 dir = new D3(direction);
            double length = dir.Length;
            if (length <= 0 || double.IsNaN(length))
            {
                if (ray)
                {
                    return hits.ToArray();
                }
                dir = new D3(0, 0, 1);
                maxDistance = 0f;
            }
            else
            {
                dir = dir * (1 / length);
            }
            double distance = Math.Clamp(double.IsNaN(maxDistance) ? 0.0 : maxDistance, 0.0, 1e7);
            Bounds reach = SweptBounds(a, b, radius, dir.ToVector3() * (float)distance);
            D3 p = new D3(a), q = new D3(b);
            foreach (Collider collider in Colliders())
            {
                if (!Accepts(collider, layerMask, queryTriggerInteraction))
                {
                    continue;
                }
                PhysicsShape shape = collider.Shape();
                if (Disjoint(reach, shape.Bounds(), 1e-4f))
                {
                    continue;
                }
                SweepResult result = Sweep.Cast(shape, p, q, radius, dir, distance, false, out double at, out D3 point, out D3 normal);
                if (result == SweepResult.Hit)
                {
                    hits.Add(new RaycastHit(collider, point.ToVector3(), normal.ToVector3(), (float)at));
                }
                else if (result == SweepResult.Overlap && !ray)
                {
                    hits.Add(new RaycastHit(collider, Vector3.zero, (-dir).ToVector3(), 0f));
                }
            }
            return hits.ToArray();
        }
    }
}
