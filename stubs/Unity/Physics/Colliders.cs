// Stand-in for the engine: colliders as world-space shapes read live from their transforms, and
// GameObject.CreatePrimitive with the collider each primitive carries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5,
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;
        [SerializeField] LayerMask m_ExcludeLayers;
        // Colliders that Physics.IgnoreCollision has paired with this one.
        [NonSerialized] internal readonly HashSet<Collider> m_Ignored = new HashSet<Collider>(ReferenceEqualityComparer.Instance);

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger
        {
            get => m_IsTrigger;
            set => m_IsTrigger = value;
        }

        public LayerMask excludeLayers
        {
            get => m_ExcludeLayers;
            set => m_ExcludeLayers = value;
        }

        // As documented: an empty box at the origin while the collider is disabled or its object inactive.
        public Bounds bounds => InWorld ? Shape().Bounds() : new Bounds(Vector3.zero, Vector3.zero);

        // The point of the collider nearest to position; a position inside is returned unchanged.
        public Vector3 ClosestPoint(Vector3 position)
        {
            PhysicsShape shape = Shape();
            D3 p = new D3(position);
            double distance = shape.CoreDistance(p, p, out _, out D3 onCore);
            if (distance <= shape.Radius)
            {
                return position;
            }
            return (onCore + (p - onCore) * (shape.Radius / distance)).ToVector3();
        }

        // Enabled, on a live object that is active in the hierarchy: the colliders that physics sees.
        internal bool InWorld => this != null && m_Enabled && gameObject.activeInHierarchy;

        internal virtual PhysicsShape Shape() => PhysicsShape.Segment(new D3(transform.position), new D3(transform.position), 0);

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));

        // A capsule along a unit axis through its centre; the straight part is height minus both caps.
        internal static PhysicsShape Capsule(Vector3 center, Vector3 axis, float height, float radius)
        {
            double half = Math.Max(0.0, height * 0.5 - radius);
            D3 c = new D3(center), a = new D3(axis);
            return PhysicsShape.Segment(c - a * half, c + a * half, radius);
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center = Vector3.zero;
        [SerializeField] Vector3 m_Size = Vector3.one;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public Vector3 size
        {
            get => m_Size;
            set => m_Size = value;
        }

        internal override PhysicsShape Shape()
        {
            Vector3 scale = transform.lossyScale;
            D3 half = new D3(Math.Abs(m_Size.x * scale.x) * 0.5, Math.Abs(m_Size.y * scale.y) * 0.5, Math.Abs(m_Size.z * scale.z) * 0.5);
            return PhysicsShape.Box(new D3(transform.TransformPoint(m_Center)), transform.rotation, half);
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] Vector3 m_Center = Vector3.zero;
        [SerializeField] float m_Radius = 0.5f;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public float radius
        {
            get => m_Radius;
            set => m_Radius = value;
        }

        internal override PhysicsShape Shape()
        {
            Vector3 scale = transform.lossyScale;
            D3 c = new D3(transform.TransformPoint(m_Center));
            return PhysicsShape.Segment(c, c, m_Radius * MaxAbs(MaxAbs(scale.x, scale.y), scale.z));
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] Vector3 m_Center = Vector3.zero;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_Height = 2f;
        [SerializeField] int m_Direction = 1;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public float radius
        {
            get => m_Radius;
            set => m_Radius = value;
        }

        public float height
        {
            get => m_Height;
            set => m_Height = value;
        }

        // 0, 1 and 2 are the local X, Y and Z axes.
        public int direction
        {
            get => m_Direction;
            set => m_Direction = value;
        }

        internal override PhysicsShape Shape()
        {
            Vector3 scale = transform.lossyScale;
            Vector3 axis = m_Direction == 0 ? Vector3.right : m_Direction == 2 ? Vector3.forward : Vector3.up;
            float along = m_Direction == 0 ? Math.Abs(scale.x) : m_Direction == 2 ? Math.Abs(scale.z) : Math.Abs(scale.y);
            float across = m_Direction == 0 ? MaxAbs(scale.y, scale.z) : m_Direction == 2 ? MaxAbs(scale.x, scale.y) : MaxAbs(scale.x, scale.z);
            return Capsule(transform.TransformPoint(m_Center), transform.rotation * axis, m_Height * along, m_Radius * across);
        }
    }

    public partial class GameObject
    {
        // A primitive carries a mesh, a renderer and the collider of its shape: a unit box for the cube, a sphere
        // of radius 0.5, and an upright capsule of radius 0.5 and height 2 for both the capsule and the cylinder.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshFilter>();
            primitive.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    primitive.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    primitive.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    primitive.AddComponent<CapsuleCollider>();
                    break;
            }
            return primitive;
        }
    }
}
