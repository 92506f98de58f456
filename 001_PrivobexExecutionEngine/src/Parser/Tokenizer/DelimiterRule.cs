/*
 * Describes one delimiter that DelimiterTokenEvaluationRule can match. It holds the delimiter, the
 * token type to emit for it, an optional token type for a symbol before it, and the tokenizer
 * state change. The private constructor means instances are made only through the three factories.
 */
#nullable disable

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal sealed class DelimiterRule
    {
        private DelimiterRule()
        {
        }

        /// <summary>
        /// Moves into targetState, optionally leaving the current state first.
        /// </summary>
        public static DelimiterRule Enter(Delimiter delimiter, TokenType delimiterToken, TokenizerState targetState, TokenType? tokenNameOverride = null, bool includeToken = false)
        {
            return new DelimiterRule
            {
                Delimiter = delimiter,
                DelimiterToken = delimiterToken,
                TargetState = targetState,
                SymbolToken = tokenNameOverride,
                ExitState = includeToken
            };
        }
        /// <summary>
        /// Leaves the current state without naming a target state.
        /// </summary>
        public static DelimiterRule Exit(Delimiter delimiter, TokenType delimiterToken, TokenType? symbolToken = null)
        {
            return new DelimiterRule
            {
                Delimiter = delimiter,
                DelimiterToken = delimiterToken,
                SymbolToken = symbolToken,
                ExitState = true
            };
        }
        /// <summary>
        /// Emits tokens without any state change.
        /// </summary>
        public static DelimiterRule NoChange(Delimiter delimiter, TokenType delimiterToken, TokenType? symbolToken = null)
        {
            return new DelimiterRule
            {
                Delimiter = delimiter,
                DelimiterToken = delimiterToken,
                SymbolToken = symbolToken
            };
        }

        public Delimiter Delimiter { get; private set; }
        public TokenType? SymbolToken { get; private set; }
        public TokenType DelimiterToken { get; private set; }
        public TokenizerState? TargetState { get; private set; }
        public bool ExitState { get; private set; }
    }
}
