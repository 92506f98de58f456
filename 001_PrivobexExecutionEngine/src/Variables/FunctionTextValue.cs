/*
 * Represents a call to a named function with fragment arguments. At evaluation every argument is
 * evaluated in order, and then the evaluation context is asked to resolve and run the function; a
 * name that cannot be resolved becomes a VariableEvaluationException. When written, the name is
 * followed by a comma-separated argument list in parentheses, and the list is left out entirely
 * when there are no arguments.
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
    /// Represents a function invocation in text.
    /// </summary>
    public sealed class FunctionTextValue : TextValueFragment, IEvaluatedValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FunctionTextValue"/> class.
        /// </summary>
        /// <param name="functionName">The name of the function to invoke.</param>
        /// <param name="arguments">The arguments to pass to the function.</param>
        public FunctionTextValue(RuntimeVariableName functionName, IEnumerable<TextValueFragment> arguments)
        {
            // Arguments are checked before the name, so when both are null the exception names
            // arguments.
            if (arguments == null)
                throw new ArgumentNullException(nameof(arguments));

            this.FunctionName = functionName ?? throw new ArgumentNullException(nameof(functionName));
            // The sequence is materialized before the null scan, so it is enumerated exactly once.
            this.Arguments = arguments.ToReadOnlyArray();
            foreach (var arg in this.Arguments)
            {
                if (arg == null)
                    throw new ArgumentException("Arguments cannot be null.");
            }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="FunctionTextValue"/> class.
        /// </summary>
        /// <param name="functionName">The name of the function to invoke.</param>
        public FunctionTextValue(RuntimeVariableName functionName)
            : this (functionName, Enumerable.Empty<TextValueFragment>())
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="FunctionTextValue"/> class.
        /// </summary>
        /// <param name="functionName">The name of the function to invoke.</param>
        /// <param name="arguments">The arguments to pass to the function.</param>
        public FunctionTextValue(RuntimeVariableName functionName, params TextValueFragment[] arguments) 
            : this(functionName, (IEnumerable<TextValueFragment>)arguments)
        {
        }

        /// <summary>
        /// Gets the name of the function to invoke.
        /// </summary>
        public RuntimeVariableName FunctionName { get; }
        /// <summary>
        /// Gets the arguments to pass to the function.
        /// </summary>
        public ReadOnlyArray<TextValueFragment> Arguments { get; }

        /// <summary>
        /// The declared type comes from the function name, so a container can reject, for example,
        /// a vector-typed call inside compound text at construction.
        /// </summary>
        RuntimeValueType IEvaluatedValue.Type => this.FunctionName.Type;

        /// <summary>
        /// Returns a string representation of this object.
        /// </summary>
        /// <returns>String representation.</returns>
        public override string ToString() => this.FunctionName?.ToString() + "(" + string.Join<TextValueFragment>(", ", this.Arguments) + ")";
        internal override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
        {
            // Arguments are awaited one at a time, left to right, before the function is looked
            // up. Their side effects therefore happen even when the function then fails to
            // resolve.
            RuntimeValue[] args = new RuntimeValue[this.Arguments.Count];
            for (int i = 0; i < args.Length; i++)
                args[i] = await this.Arguments[i].EvaluateAsync(context).ConfigureAwait(false);

            var result = await context.TryEvaluateFunctionAsync(this.FunctionName, args).ConfigureAwait(false);
            // A result with no value means the context could not resolve the name; any error
            // raised by an argument has already surfaced before this point.
            if (!result.HasValue)
                throw new VariableEvaluationException($"Could not resolve function {this.FunctionName}.");

            return result.Value;
        }
        internal override void WriteOuter(TextWriter writer)
        {
            writer.Write(this.FunctionName.ToString());
            // With no arguments only the bare name is written, with no parentheses. With arguments
            // a and b the output is f(a, b), and each argument is escaped by WriteInner.
            if (this.Arguments.Count > 0)
            {
                writer.Write('(');
                bool first = true;
                foreach (var arg in this.Arguments)
                {
                    if (!first)
                        writer.Write(", ");
                    else
                        first = false;
                    arg.WriteInner(writer);
                }
                writer.Write(')');
            }
        }
    }
}
