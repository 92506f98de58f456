/*
 * Exception with a message and an optional script line number, null when none is given.
 */
using System;
using Privobex.ExecutionEngine.Parser.Tokenizer;

namespace Privobex.ExecutionEngine.Parser.Processor
{
    internal sealed class ScriptProcessorException : Exception
    {
        public ScriptProcessorException(string message, int? lineNumber = null)
            : base(message)
        {
            this.LineNumber = lineNumber;
        }

        public ScriptProcessorException(string message, Token token)
            : this(message, token?.LineNumber)
        {
        }

        public int? LineNumber { get; }
    }
}
