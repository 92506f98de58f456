/*
 * Matches one keyword case-insensitively and emits it as a Keyword token in its declared spelling,
 * with an optional state change. A match needs the keyword to end either at the end of input or
 * before a character that is not a letter, digit, '_' or '-'.
 */
using System;
using Privobex.ExecutionEngine.Parser;

#nullable disable

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal sealed class KeywordEvaluationRule : TokenEvaluationRule
    {
        public KeywordEvaluationRule(string keyword, TokenizerState? targetState = null, bool exitState = false)
        {
            this.Keyword = keyword;
            this.TargetState = targetState;
            this.ExitCurrentState = exitState;
        }

        public string Keyword { get; }
        public TokenizerState? TargetState { get; }
        public bool ExitCurrentState { get; }
        public override TokenResultSet EvaluateRule(RewindableReader reader)
        {
            var lineNumber = reader.LineNumber;
            var testKeyword = reader.ReadStringWithExactLength(this.Keyword.Length);
            // Too few characters are left, and the reader has already restored them.
            if (testKeyword == null)
                return null;

            if (string.Equals(testKeyword, this.Keyword, StringComparison.OrdinalIgnoreCase))
            {
                var next = reader.Read();
                if (next < 0)
                    return this.Result(lineNumber);

                reader.Unread((char)next);
                // For example, keyword "set" against "SETTINGS" reads "SET", then sees 'T', so all
                // three characters are pushed back and the rule declines. Against "set x" it
                // matches.
                if (!char.IsLetterOrDigit((char)next) && next != '_' && next != '-')
                    return this.Result(lineNumber);
            }

            reader.Unread(testKeyword);
            return null;
        }

        private TokenResultSet Result(int lineNumber)
        {
            return new TokenResultSet(
                new Token[] { new Token(this.Keyword, TokenType.Keyword, lineNumber) },
                this.TargetState,
                this.ExitCurrentState
            );
        }
    }
}
