/*
 * An await statement with an optional token, left to the executor to carry out; it writes itself
 * as "await" or as "await" followed by a space and the token.
 */
using System;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Waits for all asynchronous operations to complete.
    /// </summary>
    public sealed class AwaitStatement : Statement
    {
        public AwaitStatement(string token)
        {
            // The token is stored as given, so it may be null, empty or whitespace.
            this.Token = token;
        }
        public AwaitStatement()
            : this(null)
        {
        }

        public string Token { get; }

        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            writer.BeginStatement();
            writer.Write("await");
            // A null, empty or whitespace token all write the bare keyword, so those three cases
            // produce the same script text.
            if (!string.IsNullOrWhiteSpace(this.Token))
            {
                writer.Write(' ');
                writer.Write(this.Token);
            }
            writer.EndStatement();
        }

        internal override System.Threading.Tasks.Task ExecuteAsync(Executer.ExecuterThread executer)
        {
            return executer.ExecuteAsync(this);
        }
    }
}
