// Stand-in for the engine: Unity.Collections fixed strings. Each holds a managed string (so it is not unmanaged) with the
// real UTF-8 byte limit; a longer string throws ArgumentException.
using System;
using System.Text;

namespace Unity.Collections
{
    internal static class FixedStringRules
    {
        internal static string Check(string value, int capacity, string typeName)
        {
            value = value ?? "";
            if (Encoding.UTF8.GetByteCount(value) > capacity)
                throw new ArgumentException("Value '" + value + "' is too long to fit in a " + typeName + " (" + capacity + " bytes of UTF-8).");
            return value;
        }
    }

    /// <summary>
    /// This type has no IsEmpty, Length or Capacity, which Unity's FixedString32Bytes has, and it
    /// keeps only the value and the comparisons.
    /// </summary>
    [Serializable]
    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>, IComparable<FixedString32Bytes>
    {
        public const int UTF8MaxLengthInBytes = 29;
        private string m_Value;

        public FixedString32Bytes(string source)
        {
            m_Value = FixedStringRules.Check(source, UTF8MaxLengthInBytes, "FixedString32Bytes");
        }

        public static implicit operator FixedString32Bytes(string b) => new FixedString32Bytes(b);

        public string Value => m_Value ?? "";

        public bool Equals(FixedString32Bytes other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
        public int CompareTo(FixedString32Bytes other) => string.CompareOrdinal(Value, other.Value);
        public override bool Equals(object obj) => obj is FixedString32Bytes other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }

    [Serializable]
    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>, IComparable<FixedString64Bytes>
    {
        public const int UTF8MaxLengthInBytes = 61;
        private string m_Value;

        public FixedString64Bytes(string source)
        {
            m_Value = FixedStringRules.Check(source, UTF8MaxLengthInBytes, "FixedString64Bytes");
        }

        public static implicit operator FixedString64Bytes(string b) => new FixedString64Bytes(b);

        public bool IsEmpty => string.IsNullOrEmpty(m_Value);
        public string Value => m_Value ?? "";

        public bool Equals(FixedString64Bytes other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
        public int CompareTo(FixedString64Bytes other) => string.CompareOrdinal(Value, other.Value);
        public override bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }

    [Serializable]
    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>, IComparable<FixedString128Bytes>
    {
        public const int UTF8MaxLengthInBytes = 125;
        private string m_Value;

        public FixedString128Bytes(string source)
        {
            m_Value = FixedStringRules.Check(source, UTF8MaxLengthInBytes, "FixedString128Bytes");
        }

        public static implicit operator FixedString128Bytes(string b) => new FixedString128Bytes(b);

        public string Value => m_Value ?? "";

        public bool Equals(FixedString128Bytes other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
        public int CompareTo(FixedString128Bytes other) => string.CompareOrdinal(Value, other.Value);
        public override bool Equals(object obj) => obj is FixedString128Bytes other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }

    [Serializable]
    public struct FixedString512Bytes : IEquatable<FixedString512Bytes>, IComparable<FixedString512Bytes>
    {
        public const int UTF8MaxLengthInBytes = 509;
        private string m_Value;

        public FixedString512Bytes(string source)
        {
            m_Value = FixedStringRules.Check(source, UTF8MaxLengthInBytes, "FixedString512Bytes");
        }

        public static implicit operator FixedString512Bytes(string b) => new FixedString512Bytes(b);

        public string Value => m_Value ?? "";

        public bool Equals(FixedString512Bytes other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
        public int CompareTo(FixedString512Bytes other) => string.CompareOrdinal(Value, other.Value);
        public override bool Equals(object obj) => obj is FixedString512Bytes other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }

    [Serializable]
    public struct FixedString4096Bytes : IEquatable<FixedString4096Bytes>, IComparable<FixedString4096Bytes>
    {
        public const int UTF8MaxLengthInBytes = 4093;
        private string m_Value;

        /// <summary>
        /// No implicit conversion from string is declared for this size, so assigning a string does
        /// not compile, whereas Unity's FixedString4096Bytes converts implicitly like the smaller
        /// sizes.
        /// </summary>
        public FixedString4096Bytes(string source)
        {
            m_Value = FixedStringRules.Check(source, UTF8MaxLengthInBytes, "FixedString4096Bytes");
        }

        public bool IsEmpty => string.IsNullOrEmpty(m_Value);
        public string Value => m_Value ?? "";

        public bool Equals(FixedString4096Bytes other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
        public int CompareTo(FixedString4096Bytes other) => string.CompareOrdinal(Value, other.Value);
        public override bool Equals(object obj) => obj is FixedString4096Bytes other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }
}
