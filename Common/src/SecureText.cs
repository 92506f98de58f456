using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Privobex
{
    public static partial class AH
    {
        /// <summary>
        /// A read-only SecureString holding the text; null stays null.
        /// </summary>
        public static SecureString? CreateSecureString(string? value)
        {
            if (value == null)
                return null;

            var secure = new SecureString();
            foreach (var c in value)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }
        /// <summary>
        /// The text of a SecureString; null stays null.
        /// </summary>
        public static string? Unprotect(SecureString? value)
        {
            if (value == null)
                return null;

            var ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }

    public static class HexString
    {
        /// <summary>
        /// Reads hex digits, two per byte; throws FormatException on anything else.
        /// </summary>
        public static byte[] Parse(string value) => Convert.FromHexString(value);
    }
}
