/*
 * Reads a value enclosed in the configured quote character and returns the text between the quotes
 * as a String token. The value must fit on one line, and there is no escape handling.
 */
using System;
using System.Linq;
using System.Text;
using Privobex.ExecutionEngine.Parser;

#nullable disable

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal sealed class QuotedValueEvaluationRule : TokenEvaluationRule
    {
        public QuotedValueEvaluationRule(char quote)
        {
            this.Quote = quote;
        }

        public char Quote { get; }
        public override TokenResultSet EvaluateRule(RewindableReader reader)
        {
            int ch = reader.Read();
            if (ch < 0)
                return null;

            int lineNumber = reader.LineNumber;

            if (ch != this.Quote)
            {
                reader.Unread((char)ch);
                return null;
            }

            var buffer = new StringBuilder();
            ch = reader.Read();
            // The closing quote, or a newline that ends the value early, is consumed and not
            // pushed back.
            while (ch >= 0 && ch != this.Quote && ch != '\n')
            {
                buffer.Append((char)ch);
                ch = reader.Read();
            }

            var token = new Token(buffer.ToString(), TokenType.String, lineNumber);
            // Errors are attached to the token rather than thrown, so tokenizing continues with
            // the partial text.
            if (ch < 0)
                token.AddError(new ScriptErrorInfo(ScriptErrorLevel.Error, "Unterminated string.", lineNumber));
            else if (ch == '\n')
                token.AddError(new ScriptErrorInfo(ScriptErrorLevel.Error, "Newline in string.", lineNumber));

            return new TokenResultSet(
                new Token[]
                {
                    token
                }
            );
        }
    }
}
