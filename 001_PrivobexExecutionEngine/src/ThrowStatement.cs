/*
 * Represents a throw statement with an optional message. It is written as the keyword throw,
 * optionally followed by the message as a literal, and executing it is delegated to the executer
 * thread's overload for this type.
 */
using System;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Immediately throws an error.
    /// </summary>
    public sealed class ThrowStatement : Statement
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ThrowStatement"/> class.
        /// </summary>
        public ThrowStatement()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ThrowStatement"/> class.
        /// </summary>
        /// <param name="errorMessage">The message to associate with the error.</param>
        public ThrowStatement(string errorMessage)
        {
            // Null and empty both normalize to null, so a ThrowStatement built with an empty
            // string writes and behaves like one built with no message.
            this.ErrorMessage = !string.IsNullOrEmpty(errorMessage) ? errorMessage : null;
        }

        /// <summary>
        /// Gets the message to associate with the error.
        /// </summary>
        public string ErrorMessage { get; }

        /// <summary>
        /// Writes this statement as BuildMaster script code.
        /// </summary>
        /// <param name="writer">The writer that will be used to write this statement.</param>
        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            writer.BeginStatement();
            writer.Write("throw");
            // Without a message the output is only throw followed by the statement end. With the
            // message failed it is throw, a space and failed as written by WriteLiteral, which
            // also receives the semicolon character.
            if (!string.IsNullOrEmpty(this.ErrorMessage))
            {
                writer.Write(' ');
                writer.WriteLiteral(this.ErrorMessage, ';');
            }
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
