using UnityEngine;

namespace LabScavs
{
    // Shared body facing rule. Movement is primary; aim is the idle or action direction.
    public static class CharacterMotion
    {
        [System.Serializable] sealed class Dimensions { public float bodyHeight; }
        static float height;
        /// <summary>
        /// Cached after the first read. A bodyHeight of 0 or less is never cached, so the file is
        /// read again on each access.
        /// </summary>
        public static float BodyHeight =>
            height > 0 ? height :
            height = JsonUtility.FromJson<Dimensions>(TuningJson.Read("movement-tuning.json")).bodyHeight;
        // Visual effects are centered at the torso/emission point, not the collider center.
        public static float EffectHeight => BodyHeight * ArtTuning.Current.motion.effectHeightFraction;
        /// <summary>
        /// Y is dropped from both vectors. Movement wins only above the threshold, while rolling or
        /// not acting. With a threshold of 0.1, a movement of (0.05,0,0.05), about 0.07 long,
        /// yields aim. A zero aim yields +Z.
        /// </summary>
        public static Vector3 Facing(Vector3 movement, Vector3 aim, bool acting, bool rolling, float threshold)
        {
            movement.y = 0;
            aim.y = 0;
            return movement.sqrMagnitude > threshold * threshold && (rolling || !acting)
                ? movement.normalized
                : aim.sqrMagnitude > 0
                    ? aim.normalized
                    : Vector3.forward;
        }
        public static Vector3 EffectOrigin(Vector3 attackOrigin, float attackHeight) =>
            attackOrigin + Vector3.up * (EffectHeight - attackHeight);
    }
}
