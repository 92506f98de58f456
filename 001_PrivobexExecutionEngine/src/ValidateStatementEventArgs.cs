/*
 * Carries one statement under validation, identified by its traversal context and its index in
 * that context's scope. It also collects the warnings and errors that handlers report for that
 * statement. Each message is stamped with the statement's line number and stored in a list that is
 * created on first use.
 */
using System;
using System.Collections.Generic;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Contains information about the <see cref="Runtime.ScriptRunner.StatementValidationStarted"/> event.
    /// </summary>
    public sealed class ValidateStatementEventArgs : EventArgs
    {
        /// <summary>
        /// Stays null until the first message is added; Errors returns the field directly, so a
        /// reader sees null when nothing was reported.
        /// </summary>
        private List<ScriptErrorInfo> errors;

        internal ValidateStatementEventArgs(ScriptTraversalContext context, int index)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            // Only negative indexes are rejected here.
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index));

            this.Context = context;
            this.StatementIndex = index;
        }

        /// <summary>
        /// Gets the context of the statement.
        /// </summary>
        public ScriptTraversalContext Context { get; }
        /// <summary>
        /// Gets the index of the statement being executed in the current <see cref="Context"/>.
        /// </summary>
        public int StatementIndex { get; }

        /// <summary>
        /// Gets the statement being executed.
        /// </summary>
        public Statement Statement => this.Context.Scope.Statements[this.StatementIndex];
        internal List<ScriptErrorInfo> Errors => this.errors;

        /// <summary>
        /// Report a warning or error during validation.
        /// </summary>
        /// <param name="level">The severity of the message.</param>
        /// <param name="message">The message to display.</param>
        public void AddMessage(ScriptErrorLevel level, string message)
        {
            // Null, empty and whitespace-only messages are all rejected with
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(message))
                throw new ArgumentNullException(nameof(message));

            // Created lazily with room for ten messages before the list has to grow.
            if (this.errors == null)
                this.errors = new List<ScriptErrorInfo>(10);

            // The line number is read from the current statement when the message is reported, and
            // it can be null if the statement has none.
            this.errors.Add(new ScriptErrorInfo(level, message, this.Statement.LineNumber));
        }
        /// <summary>
        /// Reports a warning during validation.
        /// </summary>
        /// <param name="message">The message to display.</param>
        public void AddWarning(string message)
        {
            this.AddMessage(ScriptErrorLevel.Warning, message);
        }
        /// <summary>
        /// Reports an error during validation.
        /// </summary>
        /// <param name="message">The message to display.</param>
        public void AddError(string message)
        {
            this.AddMessage(ScriptErrorLevel.Error, message);
        }
    }
}
