/*
 * One rule match: its tokens plus the state change TokenReader applies, popping when ExitState is
 * set and then pushing TargetState if present.
 */
using System.Collections.Generic;

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal sealed class TokenResultSet
    {
        public TokenResultSet(IEnumerable<Token> tokens, TokenizerState? targetState = null, bool exitState = false)
        {
            this.Tokens = tokens;
            this.TargetState = targetState;
            this.ExitState = exitState;
        }
        public IEnumerable<Token> Tokens { get; }
        public TokenizerState? TargetState { get; }
        public bool ExitState { get; }
    }
}
