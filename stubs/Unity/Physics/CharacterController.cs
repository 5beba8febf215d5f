// Stand-in for the engine: the CharacterController, an upright capsule moved by collide-and-slide.
// Move runs an up pass (rising motion plus the step offset when grounded), a side pass that slides along
// what it meets, and a down pass (falling motion plus the step taken). The capsule keeps skinWidth away from
// other colliders, so a body resting on a floor stands skinWidth above it, and before moving it is pushed
// out of static colliders that reach into that skin (overlap recovery).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4,
    }

    public class ControllerColliderHit
    {
        internal ControllerColliderHit(CharacterController controller, Collider collider, Vector3 point, Vector3 normal, Vector3 moveDirection, float moveLength)
        {
            this.controller = controller;
            this.collider = collider;
            this.point = point;
            this.normal = normal;
            this.moveDirection = moveDirection;
            this.moveLength = moveLength;
        }

        public CharacterController controller { get; }
        public Collider collider { get; }
        public Vector3 point { get; }
        public Vector3 normal { get; }
        // The direction of the pass that met the collider, and how far it travelled before touching.
        public Vector3 moveDirection { get; }
        public float moveLength { get; }
    }

    public class CharacterController : Collider
    {
        // Distance kept from surfaces when a sweep stops, so float rounding never leaves the capsule inside.
        const double Clearance = 1e-4;

        [SerializeField] Vector3 m_Center = Vector3.zero;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_Height = 2f;
        [SerializeField] float m_SkinWidth = 0.08f;
        [SerializeField] float m_StepOffset = 0.3f;
        [SerializeField] float m_MinMoveDistance = 0.001f;
        [NonSerialized] bool m_Grounded;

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

        public float skinWidth
        {
            get => m_SkinWidth;
            set => m_SkinWidth = value;
        }

        public float stepOffset
        {
            get => m_StepOffset;
            set => m_StepOffset = value;
        }

        public float minMoveDistance
        {
            get => m_MinMoveDistance;
            set => m_MinMoveDistance = value;
        }

        // Whether the last Move touched something below.
        public bool isGrounded => m_Grounded;

        // Always upright: radius scales with the larger horizontal scale, height with the vertical one.
        internal override PhysicsShape Shape()
        {
            Vector3 scale = transform.lossyScale;
            return Capsule(transform.TransformPoint(m_Center), Vector3.up, m_Height * Math.Abs(scale.y), m_Radius * MaxAbs(scale.x, scale.z));
        }

        readonly struct Blocker
        {
            public readonly Collider Collider;
            public readonly PhysicsShape Shape;
            public readonly bool Static;

            public Blocker(Collider collider, PhysicsShape shape)
            {
                Collider = collider;
                Shape = shape;
                Static = !(collider is CharacterController);
            }
        }

        // A disabled or inactive controller does not move. A move shorter than minMoveDistance is not made.
        public CollisionFlags Move(Vector3 motion)
        {
            if (!InWorld || motion.magnitude < m_MinMoveDistance)
            {
                return CollisionFlags.None;
            }
            PhysicsShape self = Shape();
            double skin = Math.Max(0f, m_SkinWidth), radius = self.Radius + skin;
            // The capsule's core relative to the transform position.
            D3 origin = new D3(transform.position), low = self.A - origin, high = self.B - origin;
            List<Blocker> blockers = Blockers(self, motion, skin);
            var hits = new List<ControllerColliderHit>();
            D3 position = origin;
            Recover(ref position, low, high, radius, blockers);

            var flags = CollisionFlags.None;
            double rise = Math.Max(0.0, motion.y), fall = Math.Max(0.0, -motion.y);
            D3 side = new D3(motion.x, 0, motion.z);
            double step = m_Grounded && side.SqrLength > 0 ? Math.Max(0f, m_StepOffset) : 0;
            double stepTaken = 0;
            if (rise + step > 0)
            {
                double travelled = SweepMove(ref position, low, high, radius, new D3(0, 1, 0), rise + step, blockers, hits, out _);
                if (travelled < rise)
                {
                    flags |= CollisionFlags.Above;
                }
                stepTaken = Math.Max(0, travelled - rise);
            }
            D3 remaining = side;
            for (int i = 0; i < 4 && remaining.SqrLength > 1e-18; i++)
            {
                double length = remaining.Length;
                D3 direction = remaining * (1 / length);
                double travelled = SweepMove(ref position, low, high, radius, direction, length, blockers, hits, out D3 normal);
                if (travelled >= length)
                {
                    break;
                }
                flags |= CollisionFlags.Sides;
                // Slide along the flattened surface normal with what is left of the move.
                D3 flat = new D3(normal.x, 0, normal.z);
                if (flat.SqrLength < 1e-12)
                {
                    break;
                }
                flat = flat * (1 / flat.Length);
                remaining = direction * (length - travelled);
                double into = D3.Dot(remaining, flat);
                if (into < 0)
                {
                    remaining = remaining - flat * into;
                }
            }
            if (fall + stepTaken > 0)
            {
                double distance = fall + stepTaken;
                if (SweepMove(ref position, low, high, radius, new D3(0, -1, 0), distance, blockers, hits, out _) < distance)
                {
                    flags |= CollisionFlags.Below;
                }
            }
            m_Grounded = (flags & CollisionFlags.Below) != 0;
            transform.position = position.ToVector3();
            foreach (ControllerColliderHit hit in hits)
            {
                Messages.Send(gameObject, "OnControllerColliderHit", hit);
            }
            return flags;
        }

        // The colliders this controller collides with near the move: not triggers, not on its own object, not
        // paired by Physics.IgnoreCollision, and with neither side's excludeLayers holding the other's layer.
        List<Blocker> Blockers(PhysicsShape self, Vector3 motion, double skin)
        {
            var blockers = new List<Blocker>();
            // Sliding may turn the move, so everything within its length of the capsule is considered.
            float reach = (float)(skin + Math.Max(0f, m_StepOffset) + 2 * Clearance) + motion.magnitude;
            Bounds near = Physics.SweptBounds(self.A.ToVector3(), self.B.ToVector3(), (float)self.Radius + reach, Vector3.zero);
            int ownLayer = 1 << gameObject.layer;
            foreach (Collider collider in Physics.Colliders())
            {
                if (collider == this || collider.isTrigger || collider.gameObject == gameObject || m_Ignored.Contains(collider)
                    || (excludeLayers.value & (1 << collider.gameObject.layer)) != 0
                    || (collider.excludeLayers.value & ownLayer) != 0)
                {
                    continue;
                }
                PhysicsShape shape = collider.Shape();
                if (!Physics.Disjoint(near, shape.Bounds(), 1e-3f))
                {
                    blockers.Add(new Blocker(collider, shape));
                }
            }
            return blockers;
        }

        // Pushes the capsule out of static colliders that reach into its skin, along the separating direction.
        static void Recover(ref D3 position, D3 low, D3 high, double radius, List<Blocker> blockers)
        {
            for (int pass = 0; pass < 3; pass++)
            {
                bool moved = false;
                foreach (Blocker blocker in blockers)
                {
                    if (!blocker.Static)
                    {
                        continue;
                    }
                    double distance = blocker.Shape.CoreDistance(position + low, position + high, out D3 onSelf, out D3 onOther);
                    double depth = radius + blocker.Shape.Radius - distance;
                    // A core already inside the other shape has no direction to leave by; it is left alone.
                    if (depth <= 0 || distance < 1e-9)
                    {
                        continue;
                    }
                    position = position + (onSelf - onOther) * ((depth + Clearance) / distance);
                    moved = true;
                }
                if (!moved)
                {
                    break;
                }
            }
        }

        // Moves the capsule along direction until the first collider that it would enter, stopping Clearance
        // short of it; returns the distance travelled (distance itself when nothing is met). A touch that only
        // grazes the surface does not stop it.
        double SweepMove(ref D3 position, D3 low, D3 high, double radius, D3 direction, double distance, List<Blocker> blockers,
            List<ControllerColliderHit> hits, out D3 normal)
        {
            normal = default;
            double nearest = double.PositiveInfinity;
            Collider met = null;
            D3 contact = default;
            foreach (Blocker blocker in blockers)
            {
                SweepResult result = Sweep.Cast(blocker.Shape, position + low, position + high, radius, direction, distance, true,
                    out double at, out D3 point, out D3 toward);
                if (result == SweepResult.Miss || D3.Dot(direction, toward) > -1e-6)
                {
                    continue;
                }
                if (result == SweepResult.Overlap)
                {
                    at = 0;
                }
                if (at < nearest)
                {
                    nearest = at;
                    met = blocker.Collider;
                    contact = point;
                    normal = toward;
                }
            }
            if (met == null)
            {
                position = position + direction * distance;
                return distance;
            }
            double travelled = Math.Max(0, nearest - Clearance);
            position = position + direction * travelled;
            hits.Add(new ControllerColliderHit(this, met, contact.ToVector3(), normal.ToVector3(), direction.ToVector3(), (float)travelled));
            return travelled;
        }
    }
}
