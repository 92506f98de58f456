/*
 * A script value: a scalar text value ($x), a vector of values (@x) or a map of named values (%x).
 * Vectors and maps hold their items by reference, so a member assignment through AsList or AsMap
 * changes the value that every holder sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ExecutionEngine
{
    public enum RuntimeValueType
    {
        Scalar,
        Vector,
        Map
    }

    public readonly struct RuntimeValue : IEquatable<RuntimeValue>
    {
        private readonly string scalar;
        private readonly List<RuntimeValue> vector;
        private readonly Dictionary<string, RuntimeValue> map;

        public RuntimeValue(string value)
        {
            this.scalar = value ?? string.Empty;
            this.vector = null;
            this.map = null;
        }
        public RuntimeValue(IEnumerable<RuntimeValue> values)
        {
            this.scalar = null;
            this.vector = values?.ToList() ?? throw new ArgumentNullException(nameof(values));
            this.map = null;
        }
        public RuntimeValue(IDictionary<string, RuntimeValue> values)
        {
            if (values == null)
                throw new ArgumentNullException(nameof(values));
            this.scalar = null;
            this.vector = null;
            this.map = new Dictionary<string, RuntimeValue>(values, StringComparer.OrdinalIgnoreCase);
        }

        public RuntimeValueType ValueType => this.vector != null ? RuntimeValueType.Vector : this.map != null ? RuntimeValueType.Map : RuntimeValueType.Scalar;

        public static RuntimeValue Default(RuntimeValueType type)
        {
            switch (type)
            {
                case RuntimeValueType.Vector:
                    return new RuntimeValue(Enumerable.Empty<RuntimeValue>());
                case RuntimeValueType.Map:
                    return new RuntimeValue(new Dictionary<string, RuntimeValue>());
                default:
                    return new RuntimeValue(string.Empty);
            }
        }
        public static bool Equals(RuntimeValue a, RuntimeValue b) => a.Equals(b);

        /// <summary>
        /// Returns the text of a scalar, or null for a vector or map.
        /// </summary>
        public string AsString() => this.ValueType == RuntimeValueType.Scalar ? this.scalar ?? string.Empty : null;
        public int? AsInt32() => int.TryParse(this.AsString(), out var i) ? i : (int?)null;
        /// <summary>
        /// Reads true or false, ignoring case; any other value gives null.
        /// </summary>
        public bool? AsBoolean() => bool.TryParse(this.AsString()?.Trim(), out var b) ? b : (bool?)null;
        public IList<RuntimeValue> AsList() => this.vector;
        public IEnumerable<RuntimeValue> AsEnumerable() => this.vector;
        public IDictionary<string, RuntimeValue> AsMap() => this.map;
        public IDictionary<string, RuntimeValue> AsDictionary() => this.map;

        public bool Equals(RuntimeValue other)
        {
            if (this.ValueType != other.ValueType)
                return false;
            if (this.vector != null)
                return this.vector.SequenceEqual(other.vector);
            if (this.map != null)
                return this.map.Count == other.map.Count && this.map.All(p => other.map.TryGetValue(p.Key, out var v) && p.Value.Equals(v));

            return string.Equals(this.AsString(), other.AsString(), StringComparison.Ordinal);
        }
        public override bool Equals(object obj) => obj is RuntimeValue v && this.Equals(v);
        public override int GetHashCode() => this.ValueType == RuntimeValueType.Scalar ? this.AsString().GetHashCode() : (int)this.ValueType;
        public override string ToString()
        {
            if (this.vector != null)
                return "@(" + string.Join(", ", this.vector) + ")";
            if (this.map != null)
                return "%(" + string.Join(", ", this.map.Select(p => p.Key + ": " + p.Value)) + ")";

            return this.AsString();
        }

        public static implicit operator RuntimeValue(string value) => new RuntimeValue(value);
        /// <summary>
        /// The truth of a condition: a scalar is false when it is empty or reads as false, and a
        /// vector or map is false when it is empty.
        /// </summary>
        public static implicit operator bool(RuntimeValue value)
        {
            if (value.vector != null)
                return value.vector.Count > 0;
            if (value.map != null)
                return value.map.Count > 0;

            var s = value.AsString();
            return !string.IsNullOrEmpty(s) && value.AsBoolean() != false;
        }
    }
}
