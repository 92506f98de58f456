/*
 * Base type for every script statement; the internal constructor limits subclasses to this
 * assembly. Write is the public entry point: it separates the statement with a blank line, emits
 * the optional description as a comment and then calls the subclass's WriteInternal. Execution,
 * validation and child traversal are left to subclasses, with empty defaults for statements that
 * contain no blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Represents a statement in a BuildMaster script and that can be serialized as BuildMaster script code.
    /// </summary>
    public abstract class Statement
    {
        internal Statement() { }

        /// <summary>
        /// Gets or sets a value indicating the line number in the script that corresponds to this statement.
        /// </summary>
        public int? LineNumber { get; internal set; }
        /// <summary>
        /// Gets or sets a description of the statement.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// True by default; block statements such as the try and for-context statements override it
        /// to false because their output ends with a closed block.
        /// </summary>
        internal virtual bool RequiresStatementSeparator => true;

        /// <summary>
        /// Writes this statement as BuildMaster script code.
        /// </summary>
        /// <param name="writer">The writer that will be used to write this statement.</param>
        public void Write(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            // The blank line comes before the description, so the comment stays next to the
            // statement it describes; a whitespace-only description produces no comment at all.
            writer.EnsureBlankLine();
            if (!string.IsNullOrWhiteSpace(this.Description))
                writer.WriteComment(this.Description);
            this.WriteInternal(writer);
        }

        /// <summary>
        /// When overridden in a derived class, asynchronously executes the <see cref="Statement"/>.
        /// </summary>
        /// <param name="executer">The script executer that defines the execution context.</param>
        /// <returns>
        /// A <see cref="Task"/> representing the execution state of the statement.
        /// </returns>
        internal abstract Task ExecuteAsync(ExecuterThread executer);
        /// <summary>
        /// When overridden in a derived class, writes this statement as BuildMaster script code.
        /// </summary>
        /// <param name="writer">The writer that will be used to write this statement.</param>
        protected abstract void WriteInternal(ScriptWriter writer);
        /// <summary>
        /// These default hooks return empty sequences, so a leaf statement reports no validation
        /// errors and has no nested scopes or contexts to walk.
        /// </summary>
        internal virtual IEnumerable<ScriptErrorInfo> ValidateInternal(ScriptTraversalContext context) => Enumerable.Empty<ScriptErrorInfo>();
        internal virtual IEnumerable<ScriptTraversalContext> EnumerateChildContexts(ScriptTraversalContext parent) => Enumerable.Empty<ScriptTraversalContext>();
        internal virtual IEnumerable<ScopedStatementBlock> EnumerateChildScopes() => Enumerable.Empty<ScopedStatementBlock>();
    }
}
