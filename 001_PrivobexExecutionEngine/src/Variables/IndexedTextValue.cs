/*
 * Represents indexing into a list or map, as value[index], and can also be the target of an
 * assignment through IMemberAssignableValue. Reading evaluates the container and then the index,
 * and picks the element according to the container's runtime type. Assigning evaluates them in the
 * same order and stores into the list or map it finds. Types are checked at construction for
 * fragments that declare them, and at run time for all other fragments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Variables
{
    /// <summary>
    /// Represents an element of an array or map in text.
    /// </summary>
    public sealed class IndexedTextValue : TextValueFragment, IMemberAssignableValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IndexedTextValue"/> class.
        /// </summary>
        /// <param name="value">The array or map being indexed.</param>
        /// <param name="index">The index into the <paramref name="value"/>.</param>
        public IndexedTextValue(TextValueFragment value, TextValueFragment index)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            if (index == null)
                throw new ArgumentNullException(nameof(index));
            // Only fragments that declare their type are checked here; a fragment without a
            // declared type passes and is checked when evaluated.
            if (value is IEvaluatedValue v1 && v1.Type == RuntimeValueType.Scalar)
                throw new ArgumentException("Value must be a vector or a map.");
            if (index is IEvaluatedValue v2 && v2.Type != RuntimeValueType.Scalar)
                throw new ArgumentException("Index must be a scalar.");

            this.Value = value;
            this.Index = index;
        }

        /// <summary>
        /// Gets the array or map being indexed.
        /// </summary>
        public TextValueFragment Value { get; }
        /// <summary>
        /// Gets the index into the <see cref="Value"/>.
        /// </summary>
        public TextValueFragment Index { get; }

        /// <summary>
        /// Returns a string representation of this object.
        /// </summary>
        /// <returns>String representation.</returns>
        public override string ToString() => this.Value.ToString() + "[" + this.Index.ToString() + "]";
        internal override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
        {
            // The container is evaluated before the index, so their side effects happen in that
            // order.
            var value = await this.Value.EvaluateAsync(context).ConfigureAwait(false);
            var index = await this.Index.EvaluateAsync(context).ConfigureAwait(false);
            return this.EvaluateInternal(value, index);
        }
        internal override void WriteOuter(TextWriter writer)
        {
            this.Value.WriteOuter(writer);
            writer.Write('[');
            this.Index.WriteInner(writer);
            writer.Write(']');
        }
        private RuntimeValue EvaluateInternal(RuntimeValue value, RuntimeValue index)
        {
            RuntimeValue result;
            // A list needs an index that AsInt32 can produce, and a map needs a key that AsString
            // can produce; any other runtime type fails with a VariableEvaluationException.
            if (value.ValueType == RuntimeValueType.Vector)
            {
                // If the index converts to 1, a list holding a and b yields b; a null conversion
                // is reported as an invalid list index.
                int? intIndex = index.AsInt32();
                if (intIndex == null)
                    throw new VariableEvaluationException($"Invalid list index for {this.Value}; the value must be a nonnegative integer.");

                var list = value.AsList();
                try
                {
                    result = list[intIndex.Value];
                }
                catch (ArgumentOutOfRangeException)
                {
                    throw new VariableEvaluationException($"Index {intIndex} is outside the bounds of the list.");
                }
            }
            else if (value.ValueType == RuntimeValueType.Map)
            {
                // The key is looked up exactly as converted, so key name returns the value stored
                // under name; a missing key is reported with the key in the message.
                string strIndex = index.AsString();
                if (strIndex == null)
                    throw new VariableEvaluationException($"Invalid map key for {this.Value}; the key must be a string.");

                var map = value.AsMap();
                try
                {
                    result = map[strIndex];
                }
                catch (KeyNotFoundException)
                {
                    throw new VariableEvaluationException("Key " + strIndex + " not present in the map.");
                }
            }
            else
                throw new VariableEvaluationException("Indexer is only valid on list or map values.");

            return result;
        }
        private void AssignMemberInternal(RuntimeValue value, RuntimeValue instance, RuntimeValue index)
        {
            // Assignment picks its branch by whether AsList or AsMap returns non-null, rather than
            // by ValueType as reading does, and it tries the list first.
            var list = instance.AsList();
            if (list != null)
            {
                int? intIndex = index.AsInt32();
                // A null or negative index is rejected before the list is written.
                if (intIndex == null || intIndex < 0)
                    throw new VariableEvaluationException($"Invalid list index for {this.Value}; the value must be a nonnegative integer.");

                list[intIndex.Value] = value;
                return;
            }

            var map = instance.AsMap();
            if (map != null)
            {
                string strIndex = index.AsString();
                if (strIndex == null)
                    throw new VariableEvaluationException($"Invalid map key for {this.Value}; the key must be a string.");

                // The value is stored through the indexer setter rather than a lookup, so the
                // missing-key check from the read path does not apply here.
                map[strIndex] = value;
                return;
            }

            // Reached when the instance is neither a list nor a map. Here this raises
            // InvalidOperationException, whereas reading reports the same case as
            // VariableEvaluationException.
            throw new InvalidOperationException("Indexer is only valid on lists and maps.");
        }
        async Task IMemberAssignableValue.AssignMemberAsync(RuntimeValue value, IVariableEvaluationContext context)
        {
            // The instance is evaluated before the index, in the same order reading uses; the
            // value being assigned has already been evaluated by the caller.
            var instance = await this.Value.EvaluateAsync(context).ConfigureAwait(false);
            var index = await this.Index.EvaluateAsync(context).ConfigureAwait(false);
            this.AssignMemberInternal(value, instance, index);
        }
    }
}
