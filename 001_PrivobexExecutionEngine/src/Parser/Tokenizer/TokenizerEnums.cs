/*
 * Defines the two enumerations the tokenizer works with. The first names the kinds of token it can
 * give for a piece of script text, and the second names the states it moves through to decide what
 * may come next. Both are plain enums with no explicit values.
 */
namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    /// <summary>
    /// The kind of a token read from script text.
    /// </summary>
    public enum TokenType
    {
        /// <summary>
        /// First member, value 0, so default(TokenType) is Unknown.
        /// </summary>
        Unknown,
        ActionName,
        ArgumentName,
        ArgumentNameSeparator,
        ArgumentSeparator,
        BeginActionArgumentList,
        BeginBlock,
        BeginCallTemplateArgumentList,
        BeginPredicate,
        BeginTemplateArgumentList,
        Comment,
        EndActionArgumentList,
        EndBlock,
        EndCallTemplateArgumentList,
        EndPredicate,
        EndTemplateArgumentList,
        Keyword,
        Namespace,
        PredicateOperator,
        ScopeResolutionOperator,
        StatementSeparator,
        String,
        TemplateDefaultArgumentValueSeparator,
        TemplateName,
        VariableName,
        VariableValueSeparator,
        WithItemSeparator,
        WithKeyValueSeparator
    }

    /// <summary>
    /// What the tokenizer expects next; each state has its own rules.
    /// </summary>
    public enum TokenizerState
    {
        /// <summary>
        /// First member, value 0, so default(TokenizerState) is Block.
        /// </summary>
        Block,
        ActionArgumentList,
        ActionDefaultArgumentValue,
        ArgumentValue,
        AssignVariable,
        AssignVariableValue,
        AsyncToken,
        CallMethodArgumentList,
        CallMethodName,
        ForContextValue,
        ForEachKeyword,
        ForKeyword,
        LogKeyword,
        ParenthesizedValue,
        Predicate,
        TemplateArgumentDefaultValue,
        TemplateArgumentList,
        TemplateName,
        ThrowMessage,
        WithExpressionValue,
        WithKeyword
    }
}
