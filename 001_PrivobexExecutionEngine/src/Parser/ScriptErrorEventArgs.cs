/*
 * Event arguments that carry a single script error to a handler.
 */
using System;

#nullable disable

namespace Privobex.ExecutionEngine.Parser
{
    internal sealed class ScriptErrorEventArgs : EventArgs
    {
        public ScriptErrorEventArgs(ScriptErrorInfo error)
        {
            this.Error = error;
        }

        public ScriptErrorInfo Error { get; }
    }
}
