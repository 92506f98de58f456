/*
 * Reads a run of letters and digits as a String token and applies the configured state change. It
 * declines, consuming nothing, when the first character is not a letter or digit. The character
 * that ends the run is pushed back for the next rule.
 */
using System.Linq;
using System.Text;
using Privobex.ExecutionEngine.Parser;

#nullable disable

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal sealed class SymbolStringEvaluationRule : TokenEvaluationRule
    {
        public SymbolStringEvaluationRule(TokenizerState? targetState = null, bool exitCurrentState = false)
        {
            this.TargetState = targetState;
            this.ExitCurrentState = exitCurrentState;
        }

        public TokenizerState? TargetState { get; }
        public bool ExitCurrentState { get; }
        public override TokenResultSet EvaluateRule(RewindableReader reader)
        {
            var lineNumber = reader.LineNumber;
            int read = reader.Read();
            if (read < 0)
                return null;

            var symbol = new StringBuilder();
            while (read >= 0 && char.IsLetterOrDigit((char)read))
            {
                symbol.Append((char)read);
                read = reader.Read();
            }

            if (read >= 0)
                reader.Unread((char)read);

            if (symbol.Length == 0)
                return null;

            return new TokenResultSet(
                new Token[] { new Token(symbol.ToString(), TokenType.String, lineNumber) },
                this.TargetState,
                this.ExitCurrentState
            );
        }
    }
}
