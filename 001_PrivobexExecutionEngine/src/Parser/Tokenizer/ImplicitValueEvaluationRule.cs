/*
 * Reads an unquoted value up to a delimiter or the end of the line and returns it, trimmed, as a
 * String token. It first lets a Variables.TextProcessor consume the text. If that throws
 * FormatException, it rewinds and falls back to a raw scan that stops at the same characters.
 */
using System;
using System.Linq;
using System.Text;
using Privobex.ExecutionEngine.Parser;

#nullable disable

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal sealed class ImplicitValueEvaluationRule : TokenEvaluationRule
    {
        public ImplicitValueEvaluationRule(params char[] delimiters)
        {
            this.Delimiters = delimiters;
        }

        public char[] Delimiters { get; }

        public override TokenResultSet EvaluateRule(RewindableReader reader)
        {
            var lineNumber = reader.LineNumber;
            string value;

            // Newline is always added to the stop characters, so a value never spans lines.
            var proc = new Variables.TextProcessor(reader, true, this.Delimiters.Concat(new[] { '\n' }).ToArray());

            try
            {
                while (proc.ReadNext() != null) { }
                value = proc.GetOriginalString();
            }
            catch (FormatException)
            {
                // Pushes back GetOriginalString(), so the raw scan starts again from where the
                // processor began.
                reader.Unread(proc.GetOriginalString());

                var buffer = new StringBuilder();
                int ch = reader.Read();
                while (ch >= 0 && ch != '\n' && !Delimiters.Contains((char)ch))
                {
                    buffer.Append((char)ch);
                    ch = reader.Read();
                }

                // The stopping character is pushed back so a delimiter rule can read it.
                if (ch >= 0)
                    reader.Unread((char)ch);

                value = buffer.ToString();
            }

            return new TokenResultSet(
                new Token[]
                {
                    new Token(value.Trim(), TokenType.String, lineNumber)
                }
            );
        }
    }
}
