using System;

namespace Privobex
{
    /// <summary>
    /// Small helpers shared by all parts.
    /// </summary>
    public static partial class AH
    {
        public static int GetHashCode(byte[] data)
        {
            var hash = new HashCode();
            hash.AddBytes(data);
            return hash.ToHashCode();
        }

        public static bool Equals(byte[]? a, byte[]? b)
        {
            if (a == null || b == null)
                return a == b;

            return a.AsSpan().SequenceEqual(b);
        }
    }
}
