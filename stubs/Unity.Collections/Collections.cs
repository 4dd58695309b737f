// Stand-in for the Unity.Collections package: the allocator kinds the scripts name (the stand-in
// allocates managed memory whatever is asked) and FixedString32Bytes, a short string of at most 29
// UTF-8 bytes (32 less 2 for the length and 1 for a terminator); a longer string is refused with an
// exception, as the package does.
using System;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    [Serializable]
    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        public const int UTF8MaxLengthInBytes = 29;
        string m_Value;

        public FixedString32Bytes(string source)
        {
            source = source ?? "";
            int bytes = Encoding.UTF8.GetByteCount(source);
            if (bytes > UTF8MaxLengthInBytes)
                throw new ArgumentException($"String '{source}' ({bytes} UTF-8 bytes) is too long to fit in a FixedString32Bytes (at most {UTF8MaxLengthInBytes} bytes).");
            m_Value = source;
        }

        /// <summary>The length in UTF-8 bytes, as the package counts it.</summary>
        public int Length => Encoding.UTF8.GetByteCount(m_Value ?? "");

        public override string ToString() => m_Value ?? "";
        public static implicit operator FixedString32Bytes(string s) => new FixedString32Bytes(s);

        public bool Equals(FixedString32Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString32Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString32Bytes a, FixedString32Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString32Bytes a, FixedString32Bytes b) => !a.Equals(b);
    }
}
