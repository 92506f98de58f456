/*
 * Pairs a body block with an error-handler block. The constructor stores copies of both and sets
 * this statement as their parent. WriteInternal emits a try block followed by a catch block, and
 * ExecuteAsync dispatches to the executer thread's overload for this type. The Enumerate methods
 * yield the body first and the handler second, so any walker sees them in that order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Executes a body of code and if an error occurs, executes an error handler.
    /// </summary>
    public sealed class TryStatement : Statement
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TryStatement"/> class.
        /// </summary>
        /// <param name="body">The statements to execute.</param>
        /// <param name="errorHandler">The statements to execute if there is an error in the <paramref name="body"/>.</param>
        public TryStatement(ScopedStatementBlock body, ScopedStatementBlock errorHandler)
        {
            // Both blocks are mandatory; a statement with no handler statements must be given an
            // empty block, not null.
            if (body == null)
                throw new ArgumentNullException(nameof(body));
            if (errorHandler == null)
                throw new ArgumentNullException(nameof(errorHandler));

            // Each stored block is what Copy returned, with Parent set here, so walking up from
            // either block leads to this try statement.
            this.Body = body.Copy();
            this.Body.Parent = this;
            this.ErrorHandler = errorHandler.Copy();
            this.ErrorHandler.Parent = this;
        }

        /// <summary>
        /// Gets the statements that are execuded.
        /// </summary>
        public ScopedStatementBlock Body { get; }
        /// <summary>
        /// Gets the statements that are executed when there is an error in the <see cref="Body"/>.
        /// </summary>
        public ScopedStatementBlock ErrorHandler { get; }
        internal override bool RequiresStatementSeparator => false;

        /// <summary>
        /// Writes this statement as BuildMaster script code.
        /// </summary>
        /// <param name="writer">The writer that will be used to write this statement.</param>
        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            // Written as two statements: try with the body in a block, then catch with the handler
            // in a block. Neither one ends with EndStatement, which is why
            // RequiresStatementSeparator is false.
            writer.BeginStatement();
            writer.Write("try");
            writer.EnterBlock();
            this.Body.Write(writer);
            writer.ExitBlock();

            writer.BeginStatement();
            writer.Write("catch");
            writer.EnterBlock();
            this.ErrorHandler.Write(writer);
            writer.ExitBlock();
        }
        /// <summary>
        /// When overridden in a derived class, asynchronously executes the <see cref="Statement"/>.
        /// </summary>
        /// <param name="executer">The script executer that defines the execution context.</param>
        /// <returns>
        /// A <see cref="Task"/> representing the execution state of the statement.
        /// </returns>
        internal override Task ExecuteAsync(ExecuterThread executer) => executer.ExecuteAsync(this);
        internal override IEnumerable<ScriptTraversalContext> EnumerateChildContexts(ScriptTraversalContext parent)
        {
            // Both child contexts share the same parent context, so the handler is treated as a
            // sibling of the body, not as nested inside it.
            yield return new ScriptTraversalContext(this.Body, parent);
            yield return new ScriptTraversalContext(this.ErrorHandler, parent);
        }
        internal override IEnumerable<ScopedStatementBlock> EnumerateChildScopes()
        {
            yield return this.Body;
            yield return this.ErrorHandler;
        }
    }
}
