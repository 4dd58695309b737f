// Stand-in for Unity Netcode for GameObjects: named messages and the buffers they carry (named messages
// cross between processes through the transport; objects and variables do not). FastBufferWriter really
// writes the values into bytes and FastBufferReader reads them back; a named message sent to the local
// client (to all, or to its own id) reaches the local handler at once with a reader over those bytes;
// a message to any other peer goes to the transport (NetworkManager.DeliverNamedMessage), which hands it
// to the other process's handlers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced = 3 }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager m_Manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> m_Handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { m_Manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => m_Handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => m_Handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => m_Manager.DeliverNamedMessage(clientId, messageName, messageStream.ToArray());

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] bytes = messageStream.ToArray();
            foreach (var id in clientIds) m_Manager.DeliverNamedMessage(id, messageName, bytes);
        }

        /// <summary>From the server to every connected client (the host's own client included).</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!m_Manager.IsServer) { Debug.LogError("[Netcode] Only the server can send a named message to all clients"); return; }
            SendNamedMessage(messageName, new List<ulong>(m_Manager.ConnectedClientsIds), messageStream, networkDelivery);
        }

        /// <summary>Runs the handler registered under the name, if any, with a reader over a copy of the bytes.</summary>
        internal void Invoke(ulong senderClientId, string name, byte[] payload)
        {
            if (!m_Handlers.TryGetValue(name, out var handler)) return;
            var reader = new FastBufferReader((byte[])payload.Clone());
            UnityEngine.StandIn.PlayerLoop.Guard(() => handler(senderClientId, reader));
        }
    }

    /// <summary>Writes values as bytes (unmanaged values as they lie in memory, strings with their length).</summary>
    public struct FastBufferWriter : IDisposable
    {
        byte[] m_Buffer;
        int m_Position;
        int m_Length;
        int m_MaxCapacity;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            m_Buffer = new byte[Math.Max(0, size)];
            m_Position = 0;
            m_Length = 0;
            m_MaxCapacity = maxSize < size ? size : maxSize;
        }

        public byte[] ToArray()
        {
            var copy = new byte[m_Length];
            if (m_Buffer != null) Array.Copy(m_Buffer, copy, m_Length);
            return copy;
        }

        public void Dispose() { m_Buffer = null; m_Position = m_Length = m_MaxCapacity = 0; }

        Span<byte> Reserve(int count)
        {
            if (m_Buffer == null) throw new InvalidOperationException("The FastBufferWriter is not initialized");
            int end = m_Position + count;
            if (end > m_MaxCapacity) throw new OverflowException("Writing past the end of the buffer");
            if (end > m_Buffer.Length)
            {
                int grown = Math.Min(m_MaxCapacity, Math.Max(end, m_Buffer.Length * 2));
                Array.Resize(ref m_Buffer, grown);
            }
            var span = new Span<byte>(m_Buffer, m_Position, count);
            m_Position = end;
            if (m_Position > m_Length) m_Length = m_Position;
            return span;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
            => MemoryMarshal.Write(Reserve(Unsafe.SizeOf<T>()), in value);

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s = s ?? "";
            WriteValueSafe((uint)s.Length);
            var span = Reserve(s.Length * (oneByteChars ? 1 : 2));
            for (int i = 0; i < s.Length; i++)
            {
                if (oneByteChars) span[i] = (byte)s[i];
                else { span[2 * i] = (byte)s[i]; span[2 * i + 1] = (byte)(s[i] >> 8); }
            }
        }
    }

    /// <summary>Reads back, in order, the values a FastBufferWriter wrote.</summary>
    public struct FastBufferReader : IDisposable
    {
        byte[] m_Buffer;
        int m_Position;
        int m_Length;

        internal FastBufferReader(byte[] bytes)
        {
            m_Buffer = bytes ?? new byte[0];
            m_Position = 0;
            m_Length = m_Buffer.Length;
        }

        public void Dispose() { m_Buffer = null; m_Position = m_Length = 0; }

        ReadOnlySpan<byte> Take(int count)
        {
            if (m_Buffer == null) throw new InvalidOperationException("The FastBufferReader is not initialized");
            if (m_Position + count > m_Length) throw new OverflowException("Reading past the end of the buffer");
            var span = new ReadOnlySpan<byte>(m_Buffer, m_Position, count);
            m_Position += count;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
            => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint length);
            var span = Take((int)length * (oneByteChars ? 1 : 2));
            var chars = new char[length];
            for (int i = 0; i < chars.Length; i++)
                chars[i] = oneByteChars ? (char)span[i] : (char)(span[2 * i] | (span[2 * i + 1] << 8));
            s = new string(chars);
        }
    }
}
