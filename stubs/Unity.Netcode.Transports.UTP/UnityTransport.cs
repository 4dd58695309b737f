// Stand-in for Unity Transport's Netcode adapter (com.unity.transport through Unity.Netcode.Transports.UTP):
// UnityTransport. It holds the connection data (address, port, listen address). In this stand-in the
// session runs in one process: the host needs no socket, and a client started with no host in the
// process stays connecting until it is shut down.
using System;
using UnityEngine;

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777, ServerListenAddress = "" };

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData.Address = ipv4Address;
            ConnectionData.Port = port;
            if (!string.IsNullOrEmpty(listenAddress)) ConnectionData.ServerListenAddress = listenAddress;
        }
    }
}
