/*
 * Reads a template name made of letters, digits, '_' and '-' and emits it as a TemplateName token
 * without changing the tokenizer state. If the first character is outside that set, it is pushed
 * back and the rule declines. The character that ends the name is also pushed back.
 */
using System.Linq;
using System.Text;
using Privobex.ExecutionEngine.Parser;

#nullable disable

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal sealed class TemplateNameEvaluationRule : TokenEvaluationRule
    {
        public override TokenResultSet EvaluateRule(RewindableReader reader)
        {
            var lineNumber = reader.LineNumber;
            int read = reader.Read();
            if (read < 0)
                return null;

            if (!IsLegalTemplateCharacter((char)read))
            {
                reader.Unread((char)read);
                return null;
            }

            var buffer = new StringBuilder();

            buffer.Append((char)read);
            read = reader.Read();
            while (read >= 0 && IsLegalTemplateCharacter((char)read))
            {
                buffer.Append((char)read);
                read = reader.Read();
            }

            if (read >= 0)
                reader.Unread((char)read);

            return new TokenResultSet(
                new Token[] { new Token(buffer.ToString(), TokenType.TemplateName, lineNumber) }
            );
        }
        private static bool IsLegalTemplateCharacter(char c)
        {
            // For example, "my-template_2" is read whole, while "a.b" stops before the '.'.
            return char.IsLetterOrDigit(c) || c == '_' || c == '-';
        }
    }
}
