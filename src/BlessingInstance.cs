/*
 * Holds one blessing's values as a struct that Unity Netcode can serialize field by field and
 * compare by value.
 */
using System;
using Unity.Netcode;

namespace LabScavs
{
    /// <summary>
    /// One active blessing.
    /// </summary>
    public struct BlessingInstance : INetworkSerializable, IEquatable<BlessingInstance>
    {
        public int Kind;
        public int Token;
        public float Amount;
        public double End;
        public ulong Source;

        /// <summary>
        /// The same method both writes and reads, so fields must keep this order; reordering or
        /// adding one changes the wire format.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref Kind);
            s.SerializeValue(ref Token);
            s.SerializeValue(ref Amount);
            s.SerializeValue(ref End);
            s.SerializeValue(ref Source);
        }

        /// <summary>
        /// Amount and End are compared exactly, so two instances match only when all five values
        /// are identical.
        /// </summary>
        public bool Equals(BlessingInstance b) =>
            Kind == b.Kind && Token == b.Token && Amount == b.Amount && End == b.End && Source == b.Source;
    }
}
