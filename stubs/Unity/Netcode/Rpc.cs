// Stand-in for the engine: Netcode's RPC attribute and parameters. [Rpc] methods are plain methods that run
// where they are called; RpcParams.Receive.SenderClientId reads the client the call is made for
// (NetworkManager.ActAs), or the local client, unless it was set explicitly.
using System;

namespace Unity.Netcode
{
    public enum SendTo
    {
        Owner,
        Server,
        Everyone,
        ClientsAndHost,
        SpecifiedInParams,
    }

    public enum RpcDelivery
    {
        Reliable,
        Unreliable,
    }

    public enum RpcInvokePermission
    {
        Server,
        Owner,
        Everyone,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target) { Target = target; }
        public SendTo Target { get; }
        public RpcDelivery Delivery { get; set; }
        public RpcInvokePermission InvokePermission { get; set; }
        public bool RequireOwnership { get; set; }
    }

    public struct RpcReceiveParams
    {
        bool senderSet;
        ulong sender;

        public ulong SenderClientId
        {
            get => senderSet ? sender : NetworkManager.CurrentSender;
            set { sender = value; senderSet = true; }
        }
    }

    public struct RpcParams
    {
        public RpcReceiveParams Receive;

        // The call runs locally; the target only names who would receive it.
        public static implicit operator RpcParams(BaseRpcTarget target) => default;
    }

    public enum RpcTargetUse
    {
        Temp,
    }

    public abstract class BaseRpcTarget
    {
    }

    public sealed class RpcTarget : BaseRpcTarget
    {
        RpcTarget(ulong clientId) { ClientId = clientId; }

        public ulong ClientId { get; }

        public static BaseRpcTarget Single(ulong clientId, RpcTargetUse use) => new RpcTarget(clientId);
    }
}
