/*
 * Holds the execution state of one running block: a cursor over its statements, block-local
 * variables, an optional value iterator, a retry count, a timeout source and an external context.
 * Dispose frees the timeout source and the iterator and, when flagged, releases the external
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Privobex.ExecutionEngine.Executer
{
    internal sealed class ExecuterStackFrame : IDisposable
    {
        /// <summary>
        /// Block-local variables keyed by name. Creating a variable with an existing name replaces
        /// the old one.
        /// </summary>
        private readonly Dictionary<RuntimeVariableName, ExecutionOnlyRuntimeVariable> variables = new Dictionary<RuntimeVariableName, ExecutionOnlyRuntimeVariable>();

        public ExecuterStackFrame(ScopedStatementBlock block)
        {
            this.Block = block;
        }

        public ExecuterStackFrame(ScopedStatementBlock block, IEnumerator<RuntimeValue> iterator) : this(block)
        {
            this.Iterator = iterator;
        }

        public ScopedStatementBlock Block { get; }
        public IEnumerator<RuntimeValue> Iterator { get; }

        public int StatementIndex { get; private set; }
        public object ExternalContext { get; set; }
        public int RetryAttempt { get; set; }
        public CancellationTokenSource TimeoutCancelTokenSource { get; set; }
        public string ContextIterationType { get; set; }

        public string ExclusiveToken { get; set; }

        public bool ReleaseExternalContext { get; set; }
        public bool HasDescription => !string.IsNullOrWhiteSpace(this.Block.Parent?.Description);

        public ExecutionOnlyRuntimeVariable TryGetVariable(RuntimeVariableName name)
        {
            this.variables.TryGetValue(name, out var variable);
            return variable;
        }
        public void CreateVariable(ExecutionOnlyRuntimeVariable variable)
        {
            this.variables[variable.Name] = variable;
        }
        public Statement NextStatement()
        {
            // Hands out statements in order, advancing the index, and returns null once all have
            // been given. Reset rewinds to the first statement so the block can run again.
            if (this.StatementIndex < this.Block.Statements.Count)
                return this.Block.Statements[this.StatementIndex++];
            else
                return null;
        }
        public void Reset()
        {
            this.StatementIndex = 0;
        }
        public IEnumerable<ExecutionOnlyRuntimeVariable> EnumerateVariables()
        {
            return this.variables.Values;
        }
        public string GetScopeName()
        {
            var s = this.Block.Parent?.Description?.Trim();
            if (string.IsNullOrEmpty(s))
                return null;

            // Only the first line of the trimmed description is used, with dots changed to
            // underscores: "Deploy app.v2\nsteps" gives "Deploy app_v2". With no newline, the
            // trimmed text is used, its dots changed the same way.
            int firstNewline = s.IndexOf('\n');
            if (firstNewline <= 0)
                return s.Replace('.', '_');

            var line = s[..firstNewline].Trim();
            if (string.IsNullOrEmpty(line))
                return null;

            return line.Replace('.', '_');
        }

        public void Dispose()
        {
            this.TimeoutCancelTokenSource?.Dispose();
            this.Iterator?.Dispose();

            // The external context is released only when this frame was marked to do so and the
            // context implements IDisposableContext.
            if (this.ReleaseExternalContext && this.ExternalContext is IDisposableContext context)
                context.Release();
        }
    }
}
