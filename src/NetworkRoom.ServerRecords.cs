/*
 * Declares two field-only classes nested inside NetworkRoom, with no methods or constructors, so
 * every field keeps its default until set from outside.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    public sealed partial class NetworkRoom : NetworkBehaviour
    {
        sealed class GoblinMissile
        {
            /// <summary>
            /// Only tarWarning is initialized here, to -1; id, epoch and burn start at the int
            /// default of 0.
            /// </summary>
            public int id, epoch, burn, tarWarning = -1;
            public ulong source;
            public Vector3 position;
            public Vector3 direction;
            public float remaining, speed, radius, explosion;
            public DamageResult damage;
            public bool groundFireCaptured;
            public DungeonFireSourceSnapshot fireSource;
            public DungeonFireAreaSettings fireSettings;
        }
        sealed class InitialSpawnRequest
        {
            public int group, member;
            public float radius;
            public Vector3 center, point;
            /// <summary>
            /// An array field with no initializer, so it is null until assigned.
            /// </summary>
            public Vector3[] candidates;
        }
    }
}
