/*
 * The error keyword as a statement with no data: it writes itself as a single "error" statement
 * and hands itself to the executor.
 */
using System;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Signals an error from the current or currently executing template or action.
    /// </summary>
    public sealed class ErrorStatement : Statement
    {
        public ErrorStatement()
        {
        }

        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            writer.BeginStatement();
            writer.Write("error");
            writer.EndStatement();
        }

        /// <summary>
        /// The executor's overload for ErrorStatement decides what the signal does.
        /// </summary>
        internal override Task ExecuteAsync(ExecuterThread executer) => executer.ExecuteAsync(this);
    }
}
