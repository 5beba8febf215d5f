using System.Collections.Generic;
using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// Lets a dashing body pass through other units for the length of one dash. Walls, crates and
    /// water still stop it; where the dash ends inside a unit, PlayerMotor rewinds it to the last
    /// spot where DashWaterTraversal.CanLand allows it to stand.
    /// </summary>
    public sealed class DashUnitCollision
    {
        readonly CharacterController body;
        /// <summary>
        /// Every unit whose collisions with the body are off; Restore turns them back on.
        /// </summary>
        readonly List<Collider> ignored = new List<Collider>();

        public DashUnitCollision(CharacterController body) { this.body = body; }

        /// <summary>
        /// A unit is a player body, a training dummy, a hound or a goblin, or any other
        /// character controller. Walls, crates, ground and water are not units.
        /// </summary>
        public static bool IsUnit(Collider collider) => collider is CharacterController || CombatTargets.IsTarget(collider);

        /// <summary>
        /// Turns off collisions between the body and every unit it could touch while moving
        /// distance further in any direction. Called with the whole dash length when the dash
        /// begins and with each fixed step's length before the step moves, so units that walk
        /// into the path are let through too. Units already let through stay so until Restore.
        /// </summary>
        public void Refresh(float distance)
        {
            // The body's capsule in world units: its centre, and the largest distance from the
            // centre to its surface, which is half the height when it stands taller than wide.
            Vector3 scale = body.transform.lossyScale;
            Vector3 center = body.transform.TransformPoint(body.center);
            float radius = body.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float reach = Mathf.Max(radius, body.height * Mathf.Abs(scale.y) * .5f) + body.skinWidth + distance;
            foreach (Collider other in Physics.OverlapSphere(center, reach, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (other == body || !IsUnit(other) || ignored.Contains(other)) continue;
                Physics.IgnoreCollision(body, other, true);
                ignored.Add(other);
            }
        }

        /// <summary>
        /// Turns collisions back on with every unit Refresh let through; units destroyed since are
        /// skipped.
        /// </summary>
        public void Restore()
        {
            foreach (Collider other in ignored)
                if (other != null) Physics.IgnoreCollision(body, other, false);
            ignored.Clear();
        }
    }
}
