/*
 * Wraps a 256-bit key as a 32-byte array that is checked on construction, and converts it to and
 * from Base64 text or generates it at random. A default instance holds null Data, which ToString,
 * GetHashCode and Equals accept. Parse throws on bad input, while TryParse reports bad input
 * through its result.
 */
using System;
using System.Security.Cryptography;

namespace Privobex.ServiceMessaging
{
    public readonly struct EncryptionKey : IEquatable<EncryptionKey>
    {
        public EncryptionKey(byte[]? data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            // Any length other than exactly 32 bytes is rejected, so every constructed key fits
            // AES-256. Only default(EncryptionKey) can have null Data.
            if (data.Length != 32)
                throw new ArgumentException("Encryption key must be 32 bytes long.");

            this.Data = data;
        }

        public byte[]? Data { get; }

        public override string ToString()
        {
            if (this.Data == null)
                return string.Empty;

            return Convert.ToBase64String(this.Data);
        }

        public override int GetHashCode()
        {
            if (this.Data == null)
                return 0;

            return AH.GetHashCode(this.Data);
        }

        public bool Equals(EncryptionKey other)
        {
            return AH.Equals(this.Data, other.Data);
        }

        public override bool Equals(object? obj)
        {
            static bool equals(EncryptionKey e1, EncryptionKey e2)
            {
                return AH.Equals(e1.Data, e2.Data);
            }

            if (obj is EncryptionKey e)
                return equals(this, e);
            else
                return false;
        }

        public static EncryptionKey Generate()
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                var bytes = new byte[32];
                rng.GetBytes(bytes);
                return new EncryptionKey(bytes);
            }
        }

        public static EncryptionKey Parse(string s)
        {
            // Whitespace-only input is also reported as ArgumentNullException. Invalid Base64
            // throws from Convert.FromBase64String, and a wrong decoded length throws from the
            // constructor.
            if (string.IsNullOrWhiteSpace(s))
                throw new ArgumentNullException(nameof(s));

            return new EncryptionKey(Convert.FromBase64String(s));
        }

        public static bool TryParse(string? s, out EncryptionKey key)
        {
            if (!string.IsNullOrWhiteSpace(s))
            {
                try
                {
                    var bytes = Convert.FromBase64String(s);
                    // The length is checked here rather than by relying on the constructor's
                    // exception. Malformed Base64 is caught by the empty catch and treated as a
                    // failure.
                    if (bytes.Length == 32)
                    {
                        key = new EncryptionKey(bytes);
                        return true;
                    }
                }
                catch
                {
                }
            }

            // Every failure path leaves key as the default, whose Data is null.
            key = default;
            return false;
        }
    }
}
