/*
 * Holds a context type, a context value and one statement block, so that statements in the block
 * run against that context. The constructor validates its input and attaches the block to this
 * statement through its Parent link. WriteInternal renders the statement as a for header followed
 * by the block, and ExecuteAsync hands the statement to the executer thread's overload for this
 * type. The two Enumerate methods expose the block as the only child scope, so validation and
 * traversal can walk into it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Used to determine how relative paths are resolved within the body of the scoped block. If a statement's path is relative, it is relative to the context.
    /// </summary>
    public sealed class SetContextStatement : Statement
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SetContextStatement"/> class.
        /// </summary>
        /// <param name="contextType">The type of context.</param>
        /// <param name="contextValue">The context value (i.e. value of server context or directory context).</param>
        /// <param name="body">The statements within the scoped block.</param>
        public SetContextStatement(string contextType, string contextValue, ScopedStatementBlock body)
        {
            // Only the type is required; an empty type is rejected just like null, whereas a null
            // value is allowed and is stored below as an empty string.
            if (string.IsNullOrEmpty(contextType))
                throw new ArgumentNullException(nameof(contextType));

            if (body == null)
                throw new ArgumentNullException(nameof(body));

            this.ContextType = contextType;
            this.ContextValue = contextValue ?? string.Empty;
            // Keeps what body.Copy() returns and sets that block's Parent to this statement, so
            // walking up from the stored block reaches this statement.
            this.Body = body.Copy();
            this.Body.Parent = this;
        }

        /// <summary>
        /// Gets the type of context.
        /// </summary>
        public string ContextType { get; }
        /// <summary>
        /// Gets the context value.
        /// </summary>
        public string ContextValue { get; }
        /// <summary>
        /// Gets the statements within the scoped block.
        /// </summary>
        public ScopedStatementBlock Body { get; }

        /// <summary>
        /// Gets a value indicating whether this statement requires a semicolon when serialized.
        /// </summary>
        internal override bool RequiresStatementSeparator => false;

        /// <summary>
        /// Writes this statement as BuildMaster script code.
        /// </summary>
        /// <param name="writer">The writer that will be used to write this statement.</param>
        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            // For type server and value web1 this writes for, then server, a space and web1 as
            // rendered by WriteLiteral, which is also given the newline and brace characters. The
            // body follows between EnterBlock and ExitBlock, and no EndStatement is written, which
            // matches RequiresStatementSeparator being false.
            writer.BeginStatement();
            writer.Write("for ");
            writer.Write(this.ContextType);
            writer.Write(' ');
            writer.WriteLiteral(this.ContextValue, '\n', '{');
            writer.EnterBlock();
            this.Body.Write(writer);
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
            // The child context is built from the given parent context, so a walker that descends
            // into the body keeps the enclosing chain.
            yield return new ScriptTraversalContext(this.Body, parent);
        }
        internal override IEnumerable<ScopedStatementBlock> EnumerateChildScopes()
        {
            yield return this.Body;
        }
    }
}
