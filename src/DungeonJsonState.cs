/*
 * Wraps a JSON string as a value Unity Netcode can serialize, such as in a network variable. A
 * null string is treated as empty, so serialization, equality, hashing and ToString all see a
 * missing string and an empty one the same way.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    public struct DungeonJsonState : INetworkSerializable, IEquatable<DungeonJsonState>
    {
        private string json;
        public DungeonJsonState(string value) { json = value ?? ""; }
        public bool IsEmpty => string.IsNullOrEmpty(json);
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // Only the writing side swaps null for empty before sending; on the reading side,
            // SerializeValue overwrites json with whatever string arrives.
            if (serializer.IsWriter && json == null) json = "";
            serializer.SerializeValue(ref json);
        }
        public bool Equals(DungeonJsonState other) => string.Equals(json ?? "", other.json ?? "", StringComparison.Ordinal);
        public override bool Equals(object other) => other is DungeonJsonState state && Equals(state);
        public override int GetHashCode() => (json ?? "").GetHashCode();
        public override string ToString() => json ?? "";
    }
}
