/*
 * Models a foreach loop over instances of a named context type taken from a source expression,
 * with a body that runs on each iteration. All three constructor inputs are required. The body is
 * copied, parented to this statement and reported as the single child scope for traversal and
 * recursive settings. Writing emits "foreach", the type, "in" and the source, then the braced
 * body.
 */
using System;
using System.Collections.Generic;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Creates a foreach loop that iterates instances of a registered serializable context type.
    /// </summary>
    public sealed class ContextIterationStatement : Statement
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ContextIterationStatement"/> class.
        /// </summary>
        /// <param name="contextType">Name of the context type to iterate.</param>
        /// <param name="source">Value of the iteration source.</param>
        /// <param name="body">Statement block containing statements to execute for each iteration of the loop.</param>
        public ContextIterationStatement(string contextType, string source, ScopedStatementBlock body)
        {
            // Whitespace-only type names and sources are rejected just like null or empty ones.
            if (string.IsNullOrWhiteSpace(contextType))
                throw new ArgumentNullException(nameof(contextType));
            if (string.IsNullOrWhiteSpace(source))
                throw new ArgumentNullException(nameof(source));
            if (body == null)
                throw new ArgumentNullException(nameof(body));

            this.ContextType = contextType;
            this.Source = source;
            // Copying leaves the caller's block with its own Parent, while the statement list
            // itself is shared with the copy.
            this.Body = body.Copy();
            this.Body.Parent = this;
        }

        /// <summary>
        /// Gets the name of the context type to iterate.
        /// </summary>
        public string ContextType { get; }
        /// <summary>
        /// Gets the value of the iteration source as a literal.
        /// </summary>
        public string Source { get; }
        /// <summary>
        /// Gets the statement block containing statements to execute for each iteration of the loop.
        /// </summary>
        public ScopedStatementBlock Body { get; }

        /// <summary>
        /// The output ends with the body's closing brace instead of EndStatement, so no separator
        /// is required.
        /// </summary>
        internal override bool RequiresStatementSeparator => false;

        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            writer.BeginStatement();
            writer.Write("foreach ");
            writer.Write(this.ContextType);
            writer.Write(" in ");
            // The source goes to WriteLiteral with both a newline and an opening brace, whereas
            // the value-based foreach passes only the brace.
            writer.WriteLiteral(this.Source, '\n', '{');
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
            // The body's context takes the given context as its parent, so a validator such as
            // DeclareGlobalStatement's sees a non-null ParentContext inside the loop body.
            yield return new ScriptTraversalContext(this.Body, parent);
        }
        internal override IEnumerable<ScopedStatementBlock> EnumerateChildScopes()
        {
            return new[] { this.Body };
        }
    }
}
