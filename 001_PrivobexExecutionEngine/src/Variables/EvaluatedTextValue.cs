/*
 * Wraps another fragment in the $( ... ) syntax. Evaluation passes straight through to the inner
 * expression, and writing emits the inner expression in its inner, escaped form between the
 * delimiters.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Variables
{
    /// <summary>
    /// Represents a text value expression that is evaluated as is at runtime.
    /// </summary>
    public sealed class EvaluatedTextValue : TextValueFragment, IEvaluatedValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EvaluatedTextValue"/> class.
        /// </summary>
        /// <param name="expression">The expression that is evaluated.</param>
        public EvaluatedTextValue(TextValueFragment expression)
        {
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));

            this.Expression = expression;
        }

        /// <summary>
        /// Gets the expression that is evaluated.
        /// </summary>
        public TextValueFragment Expression { get; }

        /// <summary>
        /// Always declares scalar, whatever the wrapped expression is. Containers that check
        /// declared types therefore accept this wrapper as scalar, even though evaluation returns
        /// the inner result unchanged.
        /// </summary>
        RuntimeValueType IEvaluatedValue.Type => RuntimeValueType.Scalar;

        /// <summary>
        /// Returns a string representation of this object.
        /// </summary>
        /// <returns>String representation.</returns>
        public override string ToString() => "$(" + this.Expression.ToString() + ")";
        internal override ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context) => this.Expression.EvaluateAsync(context);
        internal override void WriteOuter(TextWriter writer)
        {
            writer.Write("$(");
            this.Expression.WriteInner(writer);
            writer.Write(')');
        }
    }
}
