/*
 * Exception with a message and an optional script line number, null when none is given.
 */
using System;

namespace Privobex.ExecutionEngine.Parser.Processor
{
    internal sealed class ScriptProcessorException : Exception
    {
        public ScriptProcessorException(string message, int? lineNumber = null)
            : base(message)
        {
            this.LineNumber = lineNumber;
        }

        public int? LineNumber { get; }
    }
}
