/*
 * Models a foreach loop that binds each element of a source expression to a named variable and
 * runs a copied body for each one. Validation parses the source and reports an error unless it is
 * exactly one evaluated value of vector type. Writing emits "foreach", the variable, "in" and the
 * source, then the braced body. The body is the single child scope reported for traversal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Creates a foreach loop by enumerating an value iteration source.
    /// </summary>
    public sealed class IterationBlockStatement : Statement
    {
        public IterationBlockStatement(RuntimeVariableName iterationVariableName, string source, ScopedStatementBlock statements)
        {
            if (iterationVariableName == null)
                throw new ArgumentNullException(nameof(iterationVariableName));
            // Unlike the context loop, only null or empty sources are rejected here; a whitespace
            // source passes construction.
            if (string.IsNullOrEmpty(source))
                throw new ArgumentNullException(nameof(source));
            if (statements == null)
                throw new ArgumentNullException(nameof(statements));

            this.IterationVariableName = iterationVariableName;
            this.Source = source;
            this.Body = statements.Copy();
            this.Body.Parent = this;
        }
        /// <summary>
        /// The string overload parses the variable name with RuntimeVariableName.Parse.
        /// </summary>
        public IterationBlockStatement(string iterationVariableName, string source, ScopedStatementBlock statements)
            : this(RuntimeVariableName.Parse(iterationVariableName), source, statements)
        {
        }

        public RuntimeVariableName IterationVariableName { get; }
        public string Source { get; }
        public ScopedStatementBlock Body { get; }

        internal override bool RequiresStatementSeparator => false;

        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            writer.BeginStatement();
            writer.Write("foreach ");
            writer.Write(this.IterationVariableName.ToString());
            writer.Write(" in ");
            // Only the opening brace is passed to WriteLiteral here.
            writer.WriteLiteral(this.Source, '{');
            writer.EnterBlock();
            this.Body.Write(writer);
            writer.ExitBlock();
        }
        internal override System.Threading.Tasks.Task ExecuteAsync(Executer.ExecuterThread executer)
        {
            return executer.ExecuteAsync(this);
        }

        internal override IEnumerable<ScriptTraversalContext> EnumerateChildContexts(ScriptTraversalContext parent)
        {
            yield return new ScriptTraversalContext(this.Body, parent);
        }
        internal override IEnumerable<ScopedStatementBlock> EnumerateChildScopes()
        {
            return new[] { this.Body };
        }

        internal override IEnumerable<ScriptErrorInfo> ValidateInternal(ScriptTraversalContext context)
        {
            bool isValidType = false;
            // Any exception from parsing is swallowed and leaves isValidType false, so a malformed
            // source is reported as the validation error instead of escaping from validation.
            try
            {
                var iteration = ProcessedString.Parse(this.Source);
                // A source made of more than one parsed value fails. So does a single value that
                // is not an IEvaluatedValue, because the null-conditional yields null, which never
                // equals Vector.
                if (iteration.Values.Count == 1)
                    isValidType = (iteration.Values[0] as IEvaluatedValue)?.Type == RuntimeValueType.Vector;
            }
            catch
            {
            }

            if (!isValidType)
                return new[] { new ScriptErrorInfo(ScriptErrorLevel.Error, "Iteration source must be a vector value.", this.LineNumber) };

            return Enumerable.Empty<ScriptErrorInfo>();
        }
    }
}
