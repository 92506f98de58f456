/*
 * Holds one delimiter, either a single character or a longer string. Single characters, including
 * one-character strings, are stored in value. Longer strings are stored in stringValue, with value
 * left as '\0'. Implicit conversions let rules be written with plain char or string literals.
 */
using System;

#nullable disable

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal struct Delimiter : IEquatable<Delimiter>
    {
        private char value;
        private string stringValue;

        public Delimiter(char c)
        {
            // Whitespace characters are stored as '\0', the same as a null or empty string
            // delimiter.
            if (!char.IsWhiteSpace(c))
                this.value = c;
            else
                this.value = '\0';
            this.stringValue = null;
        }
        public Delimiter(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                this.value = '\0';
                this.stringValue = null;
            }
            else if (s.Length == 1)
            {
                this.value = s[0];
                this.stringValue = null;
            }
            else
            {
                this.value = '\0';
                this.stringValue = s;
            }
        }

        public static bool operator ==(Delimiter a, Delimiter b) => Equals(a, b);
        public static bool operator !=(Delimiter a, Delimiter b) => !Equals(a, b);
        public static implicit operator Delimiter(char c) => new Delimiter(c);
        public static implicit operator Delimiter(string s) => new Delimiter(s);

        public char Value => this.value;
        public string StringValue => this.stringValue ?? this.value.ToString();
        /// <summary>
        /// Counts 1 for every single-character form and the string length otherwise.
        /// </summary>
        public int Length => this.stringValue?.Length ?? 1;

        public static bool Equals(Delimiter a, Delimiter b)
        {
            // Both fields are compared, so the char 'x' and the string "x" give equal delimiters.
            return a.value == b.value && a.stringValue == b.stringValue;
        }
        public bool Equals(Delimiter other) => Equals(this, other);
        public override bool Equals(object obj)
        {
            if (!(obj is Delimiter))
                return false;
            return this.Equals((Delimiter)obj);
        }
        /// <summary>
        /// Hashing only value is consistent with Equals: every multi-character delimiter hashes the
        /// same as '\0'.
        /// </summary>
        public override int GetHashCode() => this.value.GetHashCode();

        public override string ToString() => this.StringValue;
    }
}
