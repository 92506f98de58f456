/*
 * Represents the warn statement with an optional force flag. Writing it emits warn or force warn
 * as a single statement. Executing it is handed to the executer thread's overload for this type,
 * which decides at run time what the flag does.
 */
using System;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// If an error occurs, ignores it and continues execution.
    /// </summary>
    public sealed class WarnStatement : Statement
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WarnStatement"/> class.
        /// </summary>
        /// <param name="force">
        /// A value indicating whether to force the command to be executed but to ignore the outcome.
        /// If <c>false</c>, a preflight may be performed and the execution may be skipped.
        /// </param>
        public WarnStatement(bool force)
        {
            // The parameterless constructor chains here with false, so a plain warn is the
            // default.
            this.Force = force;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="WarnStatement"/> class.
        /// </summary>
        public WarnStatement() : this (false)
        {
        }

        /// <summary>
        /// Gets a value indicating whether to force the command to be executed but to ignore the outcome.
        /// </summary>
        /// <remarks>
        /// If <c>false</c>, a preflight may be performed and the execution may be skipped.
        /// </remarks>
        public bool Force { get; }

        /// <summary>
        /// Writes this statement as BuildMaster script code.
        /// </summary>
        /// <param name="writer">The writer that will be used to write this statement.</param>
        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            writer.BeginStatement();
            // With Force true the output is force warn, otherwise just warn. EndStatement closes
            // it because this type keeps the default separator requirement.
            if (this.Force)
                writer.Write("force ");
            writer.Write("warn");
            writer.EndStatement();
        }
        /// <summary>
        /// When overridden in a derived class, asynchronously executes the <see cref="Statement"/>.
        /// </summary>
        /// <param name="executer">The script executer that defines the execution context.</param>
        /// <returns>
        /// A <see cref="Task"/> representing the execution state of the statement.
        /// </returns>
        internal override Task ExecuteAsync(ExecuterThread executer) => executer.ExecuteAsync(this);
    }
}
