// Stand-in for the engine: Netcode's transport base and the Unity Transport that the session configures.
// There is no wire in one world: the settings are kept, a client's start fails with a reason naming the
// address it was given, and round trips are 0.
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour
    {
        public abstract ulong GetCurrentRtt(ulong clientId);
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };
        public bool UseWebSockets { get; set; }
        public bool UseEncryption { get; set; }
        public int MaxPacketQueueSize { get; set; } = 128;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
        }

        public void SetClientSecrets(string serverCommonName, string caCertificate = null) { }

        // Peers share the process: no round trip to measure.
        public override ulong GetCurrentRtt(ulong clientId) => 0;
    }
}
