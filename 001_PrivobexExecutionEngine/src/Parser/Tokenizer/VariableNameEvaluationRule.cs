/*
 * Reads a variable name that starts with '$', '@' or '%'. After that character, a '{' makes it
 * read through the first '}' or the end of input, keeping the braces; otherwise it takes letters,
 * digits and '_' and pushes back the character that stopped it. Any other first character is
 * pushed back, and null lets the next rule try.
 */
using System;
using System.Text;

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal sealed class VariableNameEvaluationRule : TokenEvaluationRule
    {
        public override TokenResultSet EvaluateRule(RewindableReader reader)
        {
            var c = reader.Read();
            if (c < 0)
                return null;

            int lineNumber = reader.LineNumber;

            switch (c)
            {
                case '$':
                case '@':
                case '%':
                    break;
                default:
                    reader.Unread((char)c);
                    return null;
            }

            var text = new StringBuilder();

            text.Append((char)c);
            c = reader.Read();

            // Example: '${a b}' keeps the space inside the braces, while '$foo.bar' yields '$foo'
            // with '.' pushed back.
            if (c == '{')
            {
                text.Append('{');

                while (true)
                {
                    c = reader.Read();
                    if (c >= 0)
                        text.Append((char)c);

                    if (c == '}' || c < 0)
                        break;
                }
            }
            else
            {
                while ((c >= 0) && Char.IsLetterOrDigit((char)c) || (c == '_'))
                {
                    text.Append((char)c);
                    c = reader.Read();
                }

                if (c >= 0)
                    reader.Unread((char)c);
            }

            return new TokenResultSet(
                new[] { new Token(text.ToString(), TokenType.VariableName, lineNumber) },
                null,
                false
            );
        }
    }
}
