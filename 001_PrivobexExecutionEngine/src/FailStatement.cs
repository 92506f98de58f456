/*
 * The fail keyword as a statement with no data: it writes itself as "fail" and leaves all behavior
 * to the executor's overload for this type.
 */
using System;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Causes execution to fail without signaling error handling;
    /// this statement cannot be handled.
    /// </summary>
    public sealed class FailStatement : Statement
    {
        public FailStatement()
        {
        }

        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            // It uses the normal statement start and end, unlike the block statements, which close
            // with a brace.
            writer.BeginStatement();
            writer.Write("fail");
            writer.EndStatement();
        }

        internal override Task ExecuteAsync(ExecuterThread executer) => executer.ExecuteAsync(this);
    }
}
