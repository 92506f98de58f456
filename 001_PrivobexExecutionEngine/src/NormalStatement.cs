/*
 * A statement with no data, written as the two words "force normal"; the executor's overload for
 * this type does the work.
 */
using System;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Forces the script to continue execution when a handled statement previously used error handling.
    /// </summary>
    public sealed class NormalStatement : Statement
    {
        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            writer.BeginStatement();
            // Both words go out as one string, so the script text is exactly those two words
            // followed by the normal statement ending.
            writer.Write("force normal");
            writer.EndStatement();
        }

        internal override Task ExecuteAsync(ExecuterThread executer) => executer.ExecuteAsync(this);
    }
}
