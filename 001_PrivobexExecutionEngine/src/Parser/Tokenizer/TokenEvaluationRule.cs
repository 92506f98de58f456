/*
 * Base of every tokenizer rule; a null result from EvaluateRule means the rule did not match.
 */
namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    internal abstract class TokenEvaluationRule
    {
        public abstract TokenResultSet EvaluateRule(RewindableReader reader);
    }
}
