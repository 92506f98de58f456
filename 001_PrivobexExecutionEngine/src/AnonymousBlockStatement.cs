/*
 * Wraps a statement block as a bare braced block in script text, so its statements run in a scope
 * of their own. The constructor takes a copy of the given block and makes itself the copy's
 * parent. Writing, traversal and execution all work on that copy, and the executor receives the
 * statement itself through ExecuteAsync.
 */
using System;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Introduces a new variable scope for the body.
    /// </summary>
    public sealed class AnonymousBlockStatement : Statement
    {
        public AnonymousBlockStatement(ScopedStatementBlock statements)
        {
            if (statements == null)
                throw new ArgumentNullException(nameof(statements));

            // Copy gives a new block object that shares the statement list, so setting Parent on
            // the next line leaves the Parent of the caller's block unchanged.
            this.Body = statements.Copy();
            this.Body.Parent = this;
        }

        /// <summary>
        /// Gets the body of the anonymous block.
        /// </summary>
        public ScopedStatementBlock Body { get; }

        /// <summary>
        /// False because the written form ends with the block's closing brace, not with
        /// EndStatement.
        /// </summary>
        internal override bool RequiresStatementSeparator => false;

        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            writer.EnterBlock();
            this.Body.Write(writer);
            writer.ExitBlock();
        }

        internal override System.Collections.Generic.IEnumerable<ScopedStatementBlock> EnumerateChildScopes()
        {
            // The body is the only child scope, so recursive settings and statement enumeration in
            // ScopedStatementBlock reach into it.
            return new[] { this.Body };
        }

        internal override System.Collections.Generic.IEnumerable<ScriptTraversalContext> EnumerateChildContexts(ScriptTraversalContext parent)
        {
            yield return new ScriptTraversalContext(this.Body, parent);
        }
        internal override System.Threading.Tasks.Task ExecuteAsync(Executer.ExecuterThread executer)
        {
            return executer.ExecuteAsync(this);
        }
    }
}
