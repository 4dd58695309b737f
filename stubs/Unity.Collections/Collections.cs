// Stand-in for the Unity.Collections package: the allocator kinds the scripts name (the stand-in
// allocates managed memory whatever is asked) and the FixedString types, short strings of at most
// their size less 3 UTF-8 bytes (2 for the length and 1 for a terminator: 29 for FixedString32Bytes);
// a longer string is refused with an exception, as the package does.
using System;
using System.Text;

namespace Unity.Collections
{
    /// <summary>
    /// Only Temp is declared here, with the package's value 2; the package also has other kinds,
    /// such as TempJob and Persistent, which this stub lacks.
    /// </summary>
    public enum Allocator { Temp = 2 }

    [Serializable]
    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        public const int UTF8MaxLengthInBytes = 29;
        /// <summary>
        /// This holds a managed string reference where the package keeps inline bytes, so unlike
        /// the package's type this struct is not unmanaged.
        /// </summary>
        string m_Value;

        public FixedString32Bytes(string source) { m_Value = FixedStrings.Checked(source, UTF8MaxLengthInBytes, nameof(FixedString32Bytes)); }

        public override string ToString() => m_Value ?? "";
        public static implicit operator FixedString32Bytes(string s) => new FixedString32Bytes(s);

        public bool Equals(FixedString32Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString32Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    [Serializable]
    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        public const int UTF8MaxLengthInBytes = 61;
        string m_Value;
        public FixedString64Bytes(string source) { m_Value = FixedStrings.Checked(source, UTF8MaxLengthInBytes, nameof(FixedString64Bytes)); }
        public override string ToString() => m_Value ?? "";
        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);
        public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString64Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    [Serializable]
    public struct FixedString512Bytes : IEquatable<FixedString512Bytes>
    {
        public const int UTF8MaxLengthInBytes = 509;
        string m_Value;
        public FixedString512Bytes(string source) { m_Value = FixedStrings.Checked(source, UTF8MaxLengthInBytes, nameof(FixedString512Bytes)); }
        public override string ToString() => m_Value ?? "";
        public static implicit operator FixedString512Bytes(string s) => new FixedString512Bytes(s);
        public bool Equals(FixedString512Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString512Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    static class FixedStrings
    {
        internal static string Checked(string source, int maxBytes, string typeName)
        {
            source = source ?? "";
            int bytes = Encoding.UTF8.GetByteCount(source);
            if (bytes > maxBytes)
                throw new ArgumentException($"String '{source}' ({bytes} UTF-8 bytes) is too long to fit in a {typeName} (at most {maxBytes} bytes).");
            return source;
        }
    }
}
