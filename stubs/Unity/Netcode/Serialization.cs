// Stand-in for the engine: Netcode's serialization interfaces. In one world nothing is sent, so the
// serializer only has to let the game's NetworkSerialize methods compile; its calls do nothing.
using UnityEngine;

namespace Unity.Netcode
{
    public interface IReaderWriter
    {
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        public bool IsWriter => false;

        public void SerializeValue<T>(ref T value) { }
        public void SerializeValue(ref string s, bool oneByteChars = false) { }
        public void SerializeValue(ref Vector3 value) { }
    }
}
