/*
 * Reads an action name at the start of a statement and moves the tokenizer into the state for the
 * action's default argument. Names that are reserved words are refused and pushed back, so keyword
 * rules can take them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Privobex.ExecutionEngine.Parser;

#nullable disable

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal sealed class ActionWithPositionalArgumentEvaluationRule : TokenEvaluationRule
    {
        /// <summary>
        /// Compared case-insensitively, so "IF" and "Set" are also refused as action names.
        /// </summary>
        private readonly HashSet<string> restrictedKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "template",
            "module",
            "call",
            "set",
            "for",
            "if",
            "with",
            "else",
            "catch",
            "throw",
            "warn",
            "error",
            "fail",
            "force",
            "foreach",
            "try",
            "await",
            "global"
        };
        public override TokenResultSet EvaluateRule(RewindableReader reader)
        {
            // The line is captured before reading, so the token keeps the line on which the name
            // starts.
            var offset = reader.LineNumber;

            int read = reader.Read();
            if (read < 0)
                return null;

            var buffer = new StringBuilder();
            while (read >= 0 && Token.IsValidTokenCharacter((char)read))
            {
                buffer.Append((char)read);
                read = reader.Read();
            }

            // The character that ends the name is pushed back for the next rule.
            if (read >= 0)
                reader.Unread((char)read);

            if (buffer.Length == 0)
                return null;

            var actionName = buffer.ToString();
            if (restrictedKeywords.Contains(actionName))
            {
                // The whole name is restored, so the input is unchanged when this rule declines.
                reader.Unread(actionName);
                return null;
            }

            return new TokenResultSet(
                new Token[] { new Token(actionName, TokenType.ActionName, offset) },
                TokenizerState.ActionDefaultArgumentValue
            );
        }
    }
}
