// Stand-in for Unity Netcode for GameObjects: NetworkVariable, not replicated between processes (only
// the connection and named messages cross). It holds its value in a plain field (so Instantiate copies
// it) and raises OnValueChanged(previous, current) when a different value is set; the permissions are
// kept.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone }
    public enum NetworkVariableWritePermission { Server, Owner }

    [Serializable]
    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        /// <summary>Raised on every change of Value, here on the writer's side.</summary>
        public OnValueChangedDelegate OnValueChanged;

        T m_InternalValue;
        NetworkVariableReadPermission m_ReadPerm;
        NetworkVariableWritePermission m_WritePerm;

        public NetworkVariable() : this(default) { }
        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            m_InternalValue = value;
            m_ReadPerm = readPerm;
            m_WritePerm = writePerm;
        }

        public NetworkVariableReadPermission ReadPerm => m_ReadPerm;
        public NetworkVariableWritePermission WritePerm => m_WritePerm;

        public T Value
        {
            get => m_InternalValue;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_InternalValue, value)) return;
                T previous = m_InternalValue;
                m_InternalValue = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }
}
