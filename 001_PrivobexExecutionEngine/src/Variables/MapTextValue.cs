/*
 * Represents a map literal whose values are text fragments. Construction puts the caller's entries
 * into a new read-only map. Evaluation evaluates each value in the map's enumeration order into a
 * map runtime value, and writing emits %( key: value, ... ).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Collections;

namespace Privobex.ExecutionEngine.Variables
{
    /// <summary>
    /// Represents an evaluated map in text that compiles to values.
    /// </summary>
    public sealed class MapTextValue : TextValueFragment, IEvaluatedValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MapTextValue"/> class.
        /// </summary>
        /// <param name="dictionary">The keys and values that comprise the map.</param>
        public MapTextValue(IDictionary<string, TextValueFragment> dictionary)
        {
            if (dictionary == null)
                throw new ArgumentNullException(nameof(dictionary));

            // A new Dictionary is built from the input, so later changes to the caller's
            // dictionary do not reach this map. That copy uses the default string comparer, not
            // the caller's.
            this.Map = new ReadOnlyDictionary<string, TextValueFragment>(new Dictionary<string, TextValueFragment>(dictionary), true);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="MapTextValue"/> class.
        /// </summary>
        /// <param name="dictionary">Dictionary of string keys to literal string values.</param>
        public MapTextValue(IDictionary<string, string> dictionary)
        {
            if (dictionary == null)
                throw new ArgumentNullException(nameof(dictionary));

            // Each string is wrapped in a LiteralTextValue, so a null value becomes an empty
            // literal; for example, key version mapped to 1.0 evaluates to the text 1.0.
            this.Map = new ReadOnlyDictionary<string, TextValueFragment>(
                dictionary.ToDictionary(i => i.Key, i => (TextValueFragment)new LiteralTextValue(i.Value)), 
                false
            );
        }

        /// <summary>
        /// Gets the keys and values that comprise the map.
        /// </summary>
        public ReadOnlyDictionary<string, TextValueFragment> Map { get; }

        RuntimeValueType IEvaluatedValue.Type => RuntimeValueType.Map;

        internal override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
        {
            // Values are awaited one at a time, and keys cannot repeat because the source is
            // already a dictionary.
            var items = new Dictionary<string, RuntimeValue>();
            foreach (var pair in this.Map)
                items[pair.Key] = await pair.Value.EvaluateAsync(context).ConfigureAwait(false);
            return new RuntimeValue(items);
        }
        internal override void WriteOuter(TextWriter writer)
        {
            writer.Write("%(");

            bool first = true;
            foreach (var pair in this.Map)
            {
                if (!first)
                    writer.Write(", ");
                else
                    first = false;

                // Keys are written as they are, while values go through WriteInner, so a value a,b
                // is written a`,b.
                writer.Write(pair.Key);
                writer.Write(": ");
                pair.Value.WriteInner(writer);
            }

            writer.Write(')');
        }
    }
}
