using System.Collections.Generic;
using System.Linq;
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

namespace Privobex
{
    public static partial class AH
    {
        /// <summary>
        /// Null when value equals nullValue, else value.
        /// </summary>
        public static string? NullIf(string? value, string? nullValue) => value == nullValue ? null : value;
        /// <summary>
        /// The first value that is neither null nor empty.
        /// </summary>
        public static string? CoalesceString(params string?[] values) => Array.Find(values, v => !string.IsNullOrEmpty(v));
        /// <summary>
        /// Compares two sets of items by key: items only in the source, only in the target, and
        /// present in both but not equal.
        /// </summary>
        public static DiffResult<T> ComputeDiffs<T, TKey>(IEnumerable<T> source, IEnumerable<T> target, Func<T, TKey> keySelector) where TKey : notnull
        {
            var targetItems = target.ToDictionary(keySelector);
            var sourceKeys = new HashSet<TKey>();
            var sourceOnly = new List<T>();
            var modified = new List<ModifiedItem<T>>();
            foreach (var item in source)
            {
                var key = keySelector(item);
                sourceKeys.Add(key);
                if (!targetItems.TryGetValue(key, out var targetItem))
                    sourceOnly.Add(item);
                else if (!EqualityComparer<T>.Default.Equals(item, targetItem))
                    modified.Add(new ModifiedItem<T>(item, targetItem));
            }

            return new DiffResult<T>(sourceOnly, targetItems.Where(p => !sourceKeys.Contains(p.Key)).Select(p => p.Value).ToList(), modified);
        }

        public sealed record DiffResult<T>(IReadOnlyList<T> SourceOnly, IReadOnlyList<T> TargetOnly, IReadOnlyList<ModifiedItem<T>> Modified);
        public sealed record ModifiedItem<T>(T Original, T Updated);
    }
}
