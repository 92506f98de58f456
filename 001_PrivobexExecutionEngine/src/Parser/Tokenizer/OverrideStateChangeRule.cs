/*
 * Runs another rule and keeps its tokens, but replaces that rule's state change with its own.
 */
using Privobex.ExecutionEngine.Parser;

#nullable disable

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal sealed class OverrideStateChangeRule : TokenEvaluationRule
    {
        public OverrideStateChangeRule(TokenEvaluationRule rule, TokenizerState? targetState = null, bool includeToken = false)
        {
            this.Rule = rule;
            this.TargetState = targetState;
            this.ExitCurrentState = includeToken;
        }

        public TokenEvaluationRule Rule { get; }
        public TokenizerState? TargetState { get; }
        public bool ExitCurrentState { get; }
        public override TokenResultSet EvaluateRule(RewindableReader reader)
        {
            var result = this.Rule.EvaluateRule(reader);
            if (result == null)
                return null;

            // The inner result's state change is discarded even when TargetState is null and
            // ExitCurrentState is false, so wrapping a rule can also suppress its transition.
            return new TokenResultSet(result.Tokens, this.TargetState, this.ExitCurrentState);
        }
    }
}
