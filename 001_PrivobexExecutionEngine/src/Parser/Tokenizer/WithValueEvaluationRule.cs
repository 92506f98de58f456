/*
 * Reads a with-clause word of letters, digits and '!' as a String token and pushes back the
 * character that ended it. Example: 'a!b=1' yields 'a!b' and leaves '=' to be read next. When no
 * such character starts the text, it returns null so the delimiter rules get that character.
 */
using System;
using System.Text;

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal sealed class WithValueEvaluationRule : TokenEvaluationRule
    {
        public override TokenResultSet EvaluateRule(RewindableReader reader)
        {
            var lineNumber = reader.LineNumber;
            var c = reader.Read();
            if (c < 0)
                return null;

            var text = new StringBuilder();

            while ((c >= 0) && Char.IsLetterOrDigit((char)c) || (c == '!'))
            {
                text.Append((char)c);
                c = reader.Read();
            }

            if (c >= 0)
                reader.Unread((char)c);

            if (text.Length == 0)
                return null;

            return new TokenResultSet(
                new[] { new Token(text.ToString(), TokenType.String, lineNumber) },
                null,
                false
            );
        }
    }
}
