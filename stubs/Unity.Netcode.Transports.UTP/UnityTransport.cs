// Stand-in for Unity Transport's Netcode adapter (com.unity.transport through Unity.Netcode.Transports.UTP):
// UnityTransport. It holds the connection data (address, port, listen address) and carries a session
// between processes on this machine over TCP (System.Net.Sockets, non-blocking, polled once a frame).
// The host listens at ServerListenAddress (Address when empty) and Port; a client connects to Address and
// Port and, while it is refused, tries again at each poll until the game shuts it down. What crosses: the
// connection (the host accepts a client and sends it its id; either side learns when the other is gone)
// and named messages with their bytes. Objects, network variables and RPCs do not cross (see
// NetworkManager). On the wire each frame is a 4-byte little-endian length and a body: 'A' and the
// client's id (the host accepted this client), or 'M', the name (2-byte length, UTF-8) and the payload.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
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

        /// <summary>One socket to a peer, with the bytes that came in and the bytes still to go out.</summary>
        sealed class Link
        {
            public Socket Socket;
            public ulong ClientId;
            public bool Accepted;          // client side: the host has sent this client its id
            public byte[] In = new byte[1024];
            public int InLength;
            public byte[] Out = new byte[0];
        }

        [NonSerialized] NetworkManager m_Manager;
        [NonSerialized] Socket m_Listener;                                           // host side
        [NonSerialized] readonly Dictionary<ulong, Link> m_Clients = new Dictionary<ulong, Link>();
        [NonSerialized] IPEndPoint m_ServerEndPoint;                                 // client side
        [NonSerialized] Socket m_Pending;                                            // client side, while the socket connects
        [NonSerialized] Link m_Server;                                               // client side, once it has connected
        // Raised on every stop, so that a poll stops once a callback it raised has ended the session.
        [NonSerialized] int m_Generation;

        internal override bool StartServerSide(NetworkManager manager)
        {
            string listen = string.IsNullOrEmpty(ConnectionData.ServerListenAddress) ? ConnectionData.Address : ConnectionData.ServerListenAddress;
            Socket listener = null;
            try
            {
                var address = IPAddress.Parse(listen);
                listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { Blocking = false };
                listener.Bind(new IPEndPoint(address, ConnectionData.Port));
                listener.Listen(16);
            }
            catch (Exception ex) when (ex is SocketException || ex is FormatException)
            {
                listener?.Dispose();
                Debug.LogError($"[UnityTransport] Cannot listen at {listen}:{ConnectionData.Port}: {ex.Message}");
                return false;
            }
            m_Manager = manager;
            m_Listener = listener;
            return true;
        }

        internal override bool StartClientSide(NetworkManager manager)
        {
            if (!IPAddress.TryParse(ConnectionData.Address, out var address))
            {
                Debug.LogError($"[UnityTransport] Invalid network endpoint: {ConnectionData.Address}:{ConnectionData.Port}");
                return false;
            }
            m_Manager = manager;
            m_ServerEndPoint = new IPEndPoint(address, ConnectionData.Port);
            return true;
        }

        internal override void SendNamed(ulong targetClientId, string name, byte[] payload)
        {
            Link link;
            if (m_Listener != null) m_Clients.TryGetValue(targetClientId, out link);
            else link = m_Server != null && m_Server.Accepted && targetClientId == NetworkManager.ServerClientId ? m_Server : null;
            if (link == null) return; // a client reaches only the host; a client id the host does not know
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            var body = new byte[1 + 2 + nameBytes.Length + payload.Length];
            body[0] = (byte)'M';
            BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(1), (ushort)nameBytes.Length);
            nameBytes.CopyTo(body, 3);
            payload.CopyTo(body, 3 + nameBytes.Length);
            Send(link, body);
        }

        internal override void Poll()
        {
            int generation = m_Generation;
            if (m_Listener != null)
            {
                AcceptClients(generation);
                foreach (var link in m_Clients.Values.ToArray())
                {
                    if (generation != m_Generation) return;
                    if (m_Clients.ContainsKey(link.ClientId)) Receive(link, generation);
                }
            }
            else if (m_ServerEndPoint != null)
            {
                if (m_Server == null) Connect();
                if (m_Server != null) Receive(m_Server, generation);
            }
        }

        internal override void ShutdownSide()
        {
            m_Generation++;
            foreach (var link in m_Clients.Values) Close(link);
            m_Clients.Clear();
            if (m_Server != null) Close(m_Server);
            m_Server = null;
            m_Listener?.Dispose();
            m_Listener = null;
            m_Pending?.Dispose();
            m_Pending = null;
            m_ServerEndPoint = null;
            m_Manager = null;
        }

        // ---------------------------------------------------------------- host side

        void AcceptClients(int generation)
        {
            while (generation == m_Generation)
            {
                Socket socket;
                try { socket = m_Listener.Accept(); }
                catch (SocketException) { return; } // none waiting
                socket.Blocking = false;
                socket.NoDelay = true;
                var link = new Link { Socket = socket };
                // The client learns its id before any message the connected callback sends it.
                m_Manager.HandleRemoteClientConnected(id =>
                {
                    link.ClientId = id;
                    m_Clients[id] = link;
                    var body = new byte[9];
                    body[0] = (byte)'A';
                    BinaryPrimitives.WriteUInt64LittleEndian(body.AsSpan(1), id);
                    Send(link, body);
                });
            }
        }

        // ---------------------------------------------------------------- client side

        /// <summary>Starts a connection, or sees whether the one under way has been made or refused.</summary>
        void Connect()
        {
            if (m_Pending == null)
            {
                var socket = new Socket(m_ServerEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { Blocking = false, NoDelay = true };
                try { socket.Connect(m_ServerEndPoint); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.WouldBlock || ex.SocketErrorCode == SocketError.InProgress) { }
                catch (SocketException) { socket.Dispose(); return; } // refused at once: again at the next poll
                m_Pending = socket;
            }
            bool made = m_Pending.Poll(0, SelectMode.SelectWrite), failed = m_Pending.Poll(0, SelectMode.SelectError);
            if (!made && !failed) return;
            var pending = m_Pending;
            m_Pending = null;
            if (failed || (int)pending.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error) != 0)
            {
                pending.Dispose(); // refused: again at the next poll
                return;
            }
            m_Server = new Link { Socket = pending }; // connected; the host's 'A' makes it this client's session
        }

        // ---------------------------------------------------------------- both sides

        void Send(Link link, byte[] body)
        {
            var frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            link.Out = link.Out.Length == 0 ? frame : link.Out.Concat(frame).ToArray();
            Flush(link);
        }

        static void Flush(Link link)
        {
            while (link.Out.Length > 0)
            {
                int sent;
                try { sent = link.Socket.Send(link.Out); }
                catch (SocketException) { return; } // full for now, or gone (the next receive finds out)
                catch (ObjectDisposedException) { return; }
                link.Out = link.Out.AsSpan(sent).ToArray();
            }
        }

        /// <summary>Takes in what the peer sent and hands on each whole frame; a closed socket is a disconnection.</summary>
        void Receive(Link link, int generation)
        {
            Flush(link);
            bool closed = false;
            while (true)
            {
                if (link.InLength == link.In.Length) Array.Resize(ref link.In, link.In.Length * 2);
                int n;
                try { n = link.Socket.Receive(link.In, link.InLength, link.In.Length - link.InLength, SocketFlags.None); }
                catch (SocketException ex) { closed = ex.SocketErrorCode != SocketError.WouldBlock; break; }
                if (n == 0) { closed = true; break; }
                link.InLength += n;
            }

            int offset = 0;
            while (link.InLength - offset >= 4)
            {
                int length = BinaryPrimitives.ReadInt32LittleEndian(link.In.AsSpan(offset));
                if (link.InLength - offset - 4 < length) break;
                var body = link.In.AsSpan(offset + 4, length).ToArray();
                offset += 4 + length;
                Dispatch(link, body);
                if (generation != m_Generation) return;
            }
            Array.Copy(link.In, offset, link.In, 0, link.InLength - offset);
            link.InLength -= offset;

            if (closed) Lost(link);
        }

        void Dispatch(Link link, byte[] body)
        {
            if (body.Length == 0) return;
            if (body[0] == (byte)'A' && m_Listener == null && !link.Accepted)
            {
                link.Accepted = true;
                link.ClientId = BinaryPrimitives.ReadUInt64LittleEndian(body.AsSpan(1));
                m_Manager.HandleConnectedToServer(link.ClientId);
            }
            else if (body[0] == (byte)'M' && (m_Listener != null || link.Accepted))
            {
                int nameLength = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(1));
                string name = Encoding.UTF8.GetString(body, 3, nameLength);
                byte[] payload = body.AsSpan(3 + nameLength).ToArray();
                m_Manager.HandleNamedMessage(m_Listener != null ? link.ClientId : NetworkManager.ServerClientId, name, payload);
            }
        }

        void Lost(Link link)
        {
            Close(link);
            if (m_Listener != null)
            {
                m_Clients.Remove(link.ClientId);
                m_Manager.HandleRemoteClientDisconnected(link.ClientId);
            }
            else
            {
                m_Server = null;
                if (link.Accepted) m_Manager.HandleDisconnectedFromServer();
                // Closed before the host accepted it: the client tries again at the next poll.
            }
        }

        static void Close(Link link)
        {
            Flush(link);
            try { link.Socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { } catch (ObjectDisposedException) { }
            link.Socket.Dispose();
        }
    }
}
