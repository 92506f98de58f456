/*
 * Represents text that mixes literals and variable expressions, such as a literal followed by a
 * variable. Construction rejects nulls, nested compounds and fragments that declare a non-scalar
 * type. Evaluation evaluates every part in order and concatenates their string forms. Writing
 * emits the parts back to back, switching a variable to its delimited form when the literal after
 * it would otherwise run into its name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Collections;

namespace Privobex.ExecutionEngine.Variables
{
    /// <summary>
    /// Represents a text expression with embedded variables.
    /// </summary>
    public sealed class CompoundTextValue : TextValueFragment
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CompoundTextValue"/> class.
        /// </summary>
        /// <param name="values">The values that comprise the compound value.</param>
        public CompoundTextValue(IEnumerable<TextValueFragment> values)
        {
            if (values == null)
                throw new ArgumentNullException(nameof(values));

            foreach (var value in values)
            {
                if (value == null)
                    throw new ArgumentException("Values cannot be null.");
                // Fragments that do not implement IEvaluatedValue, such as LiteralTextValue, pass
                // this check and are type-checked only at evaluation.
                if (value is IEvaluatedValue v1 && v1.Type != RuntimeValueType.Scalar)
                    throw new ArgumentException("Only scalar values can be part of a compound value.");
                if (value is CompoundTextValue)
                    throw new ArgumentException("Compound values cannot contain other compound values.");
            }

            this.Values = values.ToReadOnlyArray();
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="CompoundTextValue"/> class.
        /// </summary>
        /// <param name="values">The values that comprise the compound value.</param>
        public CompoundTextValue(params TextValueFragment[] values)
            : this((IEnumerable<TextValueFragment>)values)
        {
        }

        /// <summary>
        /// Gets the values that comprise the compound value.
        /// </summary>
        public ReadOnlyArray<TextValueFragment> Values { get; }

        internal override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
        {
            // Every part is evaluated before concatenation starts, so a non-scalar result is
            // reported only after all the parts have been evaluated.
            List<RuntimeValue> results = new List<RuntimeValue>(this.Values.Count);
            foreach (var value in this.Values)
                results.Add(await value.EvaluateAsync(context).ConfigureAwait(false));

            var builder = new System.Text.StringBuilder();
            foreach (var val in results)
            {
                if (val.ValueType != RuntimeValueType.Scalar)
                    throw new InvalidOperationException($"Invalid use of {val.ValueType} value inside text expression.");
                // A part whose string form is null adds nothing. Literal v plus a part that
                // evaluates to 1.2 gives v1.2, and literal v plus a part with a null string gives
                // just v.
                builder.Append(val.AsString() ?? string.Empty);
            }

            // The built string is converted to the RuntimeValue result implicitly on return.
            return builder.ToString();
        }
        internal override void WriteOuter(TextWriter writer)
        {
            for (int i = 0; i < this.Values.Count; i++)
            {
                // The check looks only one part ahead and never applies to the last part. A
                // variable followed by another variable, or by an empty literal, keeps its normal
                // form.
                if (i < this.Values.Count - 1
                    && this.Values[i] is VariableTextValue varValue
                    && this.Values[i + 1] is LiteralTextValue nextLiteralValue
                    && nextLiteralValue.Text.Length > 0
                    && RuntimeVariableName.IsLegalBasicVariableCharacter(nextLiteralValue.Text[0]))
                {
                    // use the {varName} syntax only when a literal immediately follows a simple variable expression (including $ )
                    // and that literal starts with a character that could be part of the name
                    varValue.Write(writer, true);
                }
                else
                {
                    this.Values[i].WriteOuter(writer);
                }
            }
        }
    }
}
