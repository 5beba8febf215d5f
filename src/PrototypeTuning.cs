/*
 * Holds movement, arena and camera tuning that TuningJson fills from a JSON file when the asset is
 * enabled or reloaded, and throws when the values fail IsUsable. ActiveSkillLoadout decides when
 * and how equipped active-skill slots may change: Valid checks a whole slot array, and TryChange
 * returns a copy with one skill placed or removed.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// JSON-backed tuning for this replaceable movement prototype.
    /// </summary>
    [CreateAssetMenu(menuName = "LabScavs/JSON prototype tuning")]
    public sealed class PrototypeTuning : UnityEngine.ScriptableObject
    {
        /// <summary>
        /// Move speed is not read from the JSON; each read returns
        /// CharacterBalance.Current.baseMoveSpeed.
        /// </summary>
        public float moveSpeed => CharacterBalance.Current.baseMoveSpeed;
        public float turnSpeed;
        public float gravity;
        public float groundedVelocity;
        public float bodyHeight;
        public float bodyRadius;
        public float skinWidth;
        public Vector3 spawnPosition;
        public float arenaHalfSize;
        public float wallHeight;
        public float wallThickness;
        public Vector3 obstacleSize;
        public Vector3 cameraPosition;
        public float cameraSize;
        public float gridSpacing;
        public float groundThickness;
        public Vector3 westObstaclePosition;
        public Vector3 westObstacleSize;
        public Vector3 eastObstaclePosition;
        public Vector3 eastObstacleSize;
        public float fixedDeltaTime;
        public float dashRecoveryStep;

        void OnEnable()
        {
            ReloadFromJson();
        }

        public void ReloadFromJson()
        {
            TuningJson.Apply(this, "movement-tuning.json");
            if (!IsUsable)
            {
                throw new InvalidDataException("Movement tuning JSON is invalid.");
            }
        }

        /// <summary>
        /// Every listed bound must hold; for example a radius of 0.4 needs a height of at least
        /// 0.8, a skin width under 0.4, and a dashRecoveryStep no larger than 0.4.
        /// </summary>
        public bool IsUsable => moveSpeed > 0f
            && turnSpeed > 0f
            && gravity < 0f
            && groundedVelocity < 0f
            && bodyRadius > 0f
            && bodyHeight >= bodyRadius * 2f
            && skinWidth > 0f
            && skinWidth < bodyRadius
            && arenaHalfSize > 4f
            && wallHeight > 0f
            && wallThickness > 0f
            && cameraSize > 0f
            && gridSpacing > 0f
            && groundThickness > 0f
            && fixedDeltaTime > 0f && fixedDeltaTime <= 0.1f
            && dashRecoveryStep > 0f && dashRecoveryStep <= bodyRadius
            && obstacleSize.x > 0f && obstacleSize.y > 0f && obstacleSize.z > 0f
            && westObstacleSize.x > 0f && westObstacleSize.y > 0f && westObstacleSize.z > 0f
            && eastObstacleSize.x > 0f && eastObstacleSize.y > 0f && eastObstacleSize.z > 0f;
    }

    public static class ActiveSkillLoadout
    {
        public static bool Editable(RoomPhase phase) =>
            phase == RoomPhase.Preparing || phase == RoomPhase.SkillSelection;

        /// <summary>
        /// Empty slots are accepted anywhere; equipped skills must be distinct,
        /// learned, implemented and active.
        /// </summary>
        public static bool Valid(
            SkillCatalog catalog, IReadOnlyCollection<string> learned, string[] slots) => slots?.Length == catalog.MaxActiveSkills
                && (from id in slots where !string.IsNullOrEmpty(id) select id).ToArray() is var equipped
                && equipped.Distinct().Count() == equipped.Length
                && equipped.All(id => learned.Contains(id) && catalog.IsImplemented(id)
                    && catalog.Find(id).type == "主动");

        /// <summary>
        /// Fails when the current slots are invalid, the id is empty, not learned or not of the
        /// active type, or targetSlot is outside -1 to Length-1. For example, slots ["a","",""]
        /// with id "b" and target 0 give ["b","",""], while id "a" with target -1 gives ["","",""].
        /// </summary>
        public static bool TryChange(
            SkillCatalog catalog, IReadOnlyCollection<string> learned, string[] slots,
            string id, int targetSlot, out string[] next)
        {
            next = null;
            if (!Valid(catalog, learned, slots) || string.IsNullOrEmpty(id)
                || !learned.Contains(id) || catalog.Find(id)?.type != "主动"
                || targetSlot < -1 || targetSlot >= slots.Length)
            {
                return false;
            }
            int sourceSlot = Array.IndexOf(slots, id);
            // An equipped skill cannot be placed again, and an unequipped
            // skill cannot be removed.
            if (targetSlot == -1 ? sourceSlot < 0 : sourceSlot >= 0)
            {
                return false;
            }
            // The input array stays unchanged, and next remains null on every failure path.
            next = (string[])slots.Clone();
            if (targetSlot == -1)
            {
                next[sourceSlot] = "";
            }
            else
            {
                next[targetSlot] = id;
            }
            return true;
        }
    }
}
