/*
 * A log statement with a level and a message expression; it writes "Log-" and the level's enum
 * name, a space, then the message as a literal.
 */
using System;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Logs a message to the current execution context.
    /// </summary>
    public sealed class LogStatement : Statement
    {
        public LogStatement(LogLevel level, string text)
        {
            this.Level = level;
            // A null message becomes empty, so Text is never null.
            this.Text = text ?? string.Empty;
        }

        public LogLevel Level { get; }
        public string Text { get; }

        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            writer.BeginStatement();
            writer.Write("Log-");
            // The level's enum name follows the hyphen with no separator between them.
            writer.Write(this.Level.ToString());
            writer.Write(' ');
            writer.WriteLiteral(this.Text, ';');
            writer.EndStatement();
        }

        internal override Task ExecuteAsync(ExecuterThread executer) => executer.ExecuteAsync(this);
    }
}
