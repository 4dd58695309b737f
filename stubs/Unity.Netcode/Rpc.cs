// Stand-in for Unity Netcode for GameObjects: the RPC attributes and parameter types. In this stand-in
// RPCs do not cross between processes (only the connection and named messages do): an RPC is a plain
// method call that runs where it is called; the attributes only mark methods, and the sender an RPC
// sees is the local client.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum SendTo { Owner, Server, NotServer, Everyone }
    public enum RpcInvokePermission { Everyone }
    public enum RpcDelivery { Reliable }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public SendTo Target;
        public RpcDelivery Delivery { get; set; } = RpcDelivery.Reliable;
        public RpcInvokePermission InvokePermission { get; set; } = RpcInvokePermission.Everyone;
        public bool RequireOwnership { get; set; }
        public RpcAttribute(SendTo target) { Target = target; }
        protected RpcAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : RpcAttribute
    {
        public ServerRpcAttribute() { RequireOwnership = true; Target = SendTo.Server; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : RpcAttribute
    {
        public ClientRpcAttribute() { Target = SendTo.NotServer; }
    }

    static class LocalSender
    {
        internal static ulong Id { get { var nm = NetworkManager.Singleton; return nm != null ? nm.LocalClientId : 0; } }
    }

    /// <summary>What the receiver of an RPC learns: unless set, the sender is the local client.</summary>
    public struct RpcReceiveParams
    {
        ulong? m_Sender;
        public ulong SenderClientId { get => m_Sender ?? LocalSender.Id; set => m_Sender = value; }
    }
    public struct RpcParams
    {
        public RpcReceiveParams Receive;
    }

    public struct ServerRpcReceiveParams
    {
        ulong? m_Sender;
        public ulong SenderClientId { get => m_Sender ?? LocalSender.Id; set => m_Sender = value; }
    }
    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }
    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }
}
