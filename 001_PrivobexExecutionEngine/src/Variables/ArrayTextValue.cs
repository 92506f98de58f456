/*
 * Represents an array literal whose elements are other text fragments. The elements are fixed at
 * construction and evaluated one at a time, in order, into a vector runtime value. WriteOuter
 * writes them back as @( ... ), with each element in its inner, escaped form.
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
    /// Represents an evaluated array in text that compiles to values.
    /// </summary>
    public sealed class ArrayTextValue : TextValueFragment, IEvaluatedValue 
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ArrayTextValue"/> class.
        /// </summary>
        /// <param name="items">The items that comprise the array.</param>
        public ArrayTextValue(IEnumerable<TextValueFragment> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            // The sequence is materialized before the check, so the input is enumerated only once,
            // and a null element anywhere rejects the whole array.
            this.Items = items.ToReadOnlyArray();
            foreach (var item in this.Items)
            {
                if (item == null)
                    throw new ArgumentException("Array elements cannot be null.");
            }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ArrayTextValue"/> class.
        /// </summary>
        /// <param name="items">The items that comprise the array.</param>
        public ArrayTextValue(params TextValueFragment[] items)
            : this((IEnumerable<TextValueFragment>)items)
        {
        }

        /// <summary>
        /// Gets the items that comprise the array.
        /// </summary>
        public ReadOnlyArray<TextValueFragment> Items { get; }

        /// <summary>
        /// Declares a vector whatever the element types are, which lets CompoundTextValue and
        /// IndexedTextValue check how the array is used when the tree is built.
        /// </summary>
        RuntimeValueType IEvaluatedValue.Type => RuntimeValueType.Vector;

        /// <summary>
        /// Returns a string representation of this object.
        /// </summary>
        /// <returns>String representation.</returns>
        public override string ToString() => "@(" + string.Join<TextValueFragment>(", ", this.Items) + ")";
        internal override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
        {
            // Each element is awaited before the next one starts, so element evaluations never
            // overlap and their side effects happen in list order. An empty array yields an empty
            // vector.
            var items = new RuntimeValue[this.Items.Count];
            for (int i = 0; i < items.Length; i++)
                items[i] = await this.Items[i].EvaluateAsync(context).ConfigureAwait(false);
            return new RuntimeValue(items);
        }
        internal override void WriteOuter(TextWriter writer)
        {
            // Elements a and b are written as @(a, b). Because elements go through WriteInner, a
            // comma or closing parenthesis inside an element is escaped and cannot end the list
            // early.
            writer.Write("@(");

            bool first = true;
            foreach (var item in this.Items)
            {
                if (!first)
                    writer.Write(", ");
                else
                    first = false;
                item.WriteInner(writer);
            }

            writer.Write(')');
        }
    }
}
