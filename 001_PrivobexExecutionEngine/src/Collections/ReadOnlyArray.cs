/*
 * Wraps sequences and dictionaries in read-only views used for statement arguments. ReadOnlyArray
 * copies its input into its own array once, so later changes to the source do not show.
 * ReadOnlyDictionary by default only wraps the given dictionary, so changes made through the
 * original reference stay visible and its comparer is kept. The extension methods are shorthands
 * for the two constructors.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Privobex.ExecutionEngine.Collections
{
    /// <summary>
    /// An immutable list of items.
    /// </summary>
    public sealed class ReadOnlyArray<T> : IReadOnlyList<T>
    {
        private readonly T[] items;

        /// <summary>
        /// The input is enumerated once through List; a null sequence throws ArgumentNullException.
        /// </summary>
        public ReadOnlyArray(IEnumerable<T> items) => this.items = new List<T>(items).ToArray();

        /// <summary>
        /// Shared by every caller; nothing changes a ReadOnlyArray's items after construction.
        /// </summary>
        public static ReadOnlyArray<T> Empty { get; } = new ReadOnlyArray<T>(Array.Empty<T>());

        public T this[int index] => this.items[index];
        public int Count => this.items.Length;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)this.items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    /// <summary>
    /// A read-only view of a dictionary.
    /// </summary>
    public sealed class ReadOnlyDictionary<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>
    {
        private readonly IDictionary<TKey, TValue> dictionary;

        public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary) : this(dictionary, false)
        {
        }
        public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary, bool copy)
        {
            // A copy takes a snapshot but uses the default comparer, so a dictionary that ignored
            // case becomes case-sensitive.
            this.dictionary = copy ? new Dictionary<TKey, TValue>(dictionary) : dictionary;
        }

        public TValue this[TKey key] => this.dictionary[key];
        public IEnumerable<TKey> Keys => this.dictionary.Keys;
        public IEnumerable<TValue> Values => this.dictionary.Values;
        public int Count => this.dictionary.Count;

        public bool ContainsKey(TKey key) => this.dictionary.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => this.dictionary.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => this.dictionary.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    public static class ReadOnlyCollectionExtensions
    {
        public static ReadOnlyArray<T> ToReadOnlyArray<T>(this IEnumerable<T> items) => new ReadOnlyArray<T>(items);
        public static ReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<TKey, TValue>(this IDictionary<TKey, TValue> dictionary) => new ReadOnlyDictionary<TKey, TValue>(dictionary);
    }
}
