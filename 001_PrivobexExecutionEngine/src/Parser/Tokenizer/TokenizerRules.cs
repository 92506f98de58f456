/*
 * Builds the table that maps each tokenizer state to an ordered list of rules. TokenReader looks
 * up the list for the state on top of its stack, tries the rules in order and takes the first one
 * that returns a result, so the order inside each array decides which reading wins. Keyword and
 * delimiter rules that name a state push it, Exit delimiters pop back to the enclosing state, and
 * value rules read one piece of text. Several rule objects are built once and shared by many
 * lists.
 */
using System;
using System.Collections.Generic;

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    /// <summary>
    /// Each call builds a new table; TokenReader calls BuildRules once through a lazy static, so
    /// all readers share one table.
    /// </summary>
    internal static class TokenizerRules
    {
        public static SortedList<TokenizerState, TokenEvaluationRule[]> BuildRules()
        {
            // These instances appear in many state lists. The comment rule heads every list, so a
            // comment is recognised in any state before other rules run.
            var comment = new CommentEvaluationRule();
            var singleQuoteString = new QuotedValueEvaluationRule('\'');
            var doubleQuoteString = new QuotedValueEvaluationRule('"');
            var sentinelString = new SentinelValueEvaluationRule();
            var variableName = new VariableNameEvaluationRule();

            // At statement level, keywords that open a construct push its state, while bare
            // keywords such as else, try, catch or force only give a token. '{' pushes a nested
            // Block and '}' exits it. '(' pushes ActionArgumentList with ActionName as the name
            // type for the text before it, and '::' keeps the state with Namespace as that type.
            // The positional-argument action rule is tried last, only after every keyword and
            // delimiter failed.
            var blockRules = new TokenEvaluationRule[]
            {
                comment,

                new KeywordEvaluationRule("module", TokenizerState.TemplateName),
                new KeywordEvaluationRule("template", TokenizerState.TemplateName),
                new KeywordEvaluationRule("call", TokenizerState.CallMethodName),

                new KeywordEvaluationRule("set", TokenizerState.AssignVariable),
                new KeywordEvaluationRule("global", TokenizerState.AssignVariable),

                new KeywordEvaluationRule("for", TokenizerState.ForKeyword),
                new KeywordEvaluationRule("foreach", TokenizerState.ForEachKeyword),

                new KeywordEvaluationRule("if", TokenizerState.Predicate),
                new KeywordEvaluationRule("with", TokenizerState.WithKeyword),
                new KeywordEvaluationRule("log-debug", TokenizerState.LogKeyword),
                new KeywordEvaluationRule("log-information", TokenizerState.LogKeyword),
                new KeywordEvaluationRule("log-warning", TokenizerState.LogKeyword),
                new KeywordEvaluationRule("log-error", TokenizerState.LogKeyword),

                new KeywordEvaluationRule("else"),

                new KeywordEvaluationRule("try"),
                new KeywordEvaluationRule("catch"),
                new KeywordEvaluationRule("throw", TokenizerState.ThrowMessage),

                new KeywordEvaluationRule("warn"),
                new KeywordEvaluationRule("error"),
                new KeywordEvaluationRule("normal"),
                new KeywordEvaluationRule("fail"),
                new KeywordEvaluationRule("force"),

                new KeywordEvaluationRule("await", TokenizerState.AsyncToken),

                new DelimiterTokenEvaluationRule(
                    DelimiterRule.Enter('{', TokenType.BeginBlock, TokenizerState.Block),

                    DelimiterRule.Enter('(', TokenType.BeginActionArgumentList, TokenizerState.ActionArgumentList, TokenType.ActionName),
                    DelimiterRule.NoChange(';', TokenType.StatementSeparator),
                    DelimiterRule.Exit('}', TokenType.EndBlock),

                    DelimiterRule.NoChange("::", TokenType.ScopeResolutionOperator, TokenType.Namespace)
                ),

                new ActionWithPositionalArgumentEvaluationRule()
            };

            // After for, only the comment rule and a symbol-string rule are tried; the
            // symbol-string rule gets ForContextValue and true, the same state and flag that the
            // 'in' keyword gets under foreach.
            var forRules = new TokenEvaluationRule[]
            {
                comment,
                new SymbolStringEvaluationRule(TokenizerState.ForContextValue, true)
            };

            // After foreach, three rules are tried in order: a loop variable name starting with
            // '$', '@' or '%', then the 'in' keyword that moves to ForContextValue, then a
            // symbol-string rule for any other text.
            var forEachRules = new TokenEvaluationRule[]
            {
                comment,
                variableName,
                new KeywordEvaluationRule("in", TokenizerState.ForContextValue, true),
                new SymbolStringEvaluationRule()
            };

            // In a with clause, WithValueEvaluationRule reads a key made of letters, digits and
            // '!'. Then '=' pushes WithExpressionValue for its value, ',' separates items, and '{'
            // pushes Block for the body.
            var withRules = new TokenEvaluationRule[]
            {
                comment,
                new WithValueEvaluationRule(),

                new DelimiterTokenEvaluationRule(
                    DelimiterRule.Enter('=', TokenType.WithKeyValueSeparator, TokenizerState.WithExpressionValue),
                    DelimiterRule.NoChange(',', TokenType.WithItemSeparator),
                    DelimiterRule.Enter('{', TokenType.BeginBlock, TokenizerState.Block, null, includeToken: true)
                )
            };

            // While reading the value of one with item, ',' and '{' are Exit delimiters that pop
            // back to WithKeyword, and a repeated '=' stays a separator. The delimiters come
            // first, so a ',' or '{' at the current position is taken before any value rule runs.
            // The value itself is a quoted, sentinel or implicit string, and the implicit rule is
            // given the same ',' and '{' that the Exit delimiters handle.
            var withExpressionValueRules = new TokenEvaluationRule[]
            {
                comment,
                new DelimiterTokenEvaluationRule(DelimiterRule.NoChange('=', TokenType.WithKeyValueSeparator)),
                new DelimiterTokenEvaluationRule(DelimiterRule.Exit(',', TokenType.WithItemSeparator)),
                new DelimiterTokenEvaluationRule(DelimiterRule.Exit('{', TokenType.BeginBlock)),
                new OverrideStateChangeRule(singleQuoteString, includeToken: true),
                new OverrideStateChangeRule(doubleQuoteString, includeToken: true),
                new OverrideStateChangeRule(sentinelString, includeToken: true),
                new OverrideStateChangeRule(new ImplicitValueEvaluationRule(',', '{'), includeToken: true)
            };

            // After module or template, the name is read, then '<' pushes TemplateArgumentList for
            // parameters, or '{' pushes Block for the body.
            var templateRules = new TokenEvaluationRule[]
            {
                comment,
                new TemplateNameEvaluationRule(),
                new DelimiterTokenEvaluationRule(
                    DelimiterRule.Enter('<', TokenType.BeginTemplateArgumentList, TokenizerState.TemplateArgumentList),
                    DelimiterRule.Enter('{', TokenType.BeginBlock, TokenizerState.Block, tokenNameOverride: null, includeToken: true)
                )
            };

            // Each template parameter is an optional out keyword and a variable name. '=' pushes
            // TemplateArgumentDefaultValue for a default, ',' separates parameters and '>' exits
            // the list.
            var templateArgumentListRules = new TokenEvaluationRule[]
            {
                comment,
                new KeywordEvaluationRule("out"),
                variableName,
                new DelimiterTokenEvaluationRule(
                    DelimiterRule.Enter('=', TokenType.TemplateDefaultArgumentValueSeparator, TokenizerState.TemplateArgumentDefaultValue),
                    DelimiterRule.NoChange(',', TokenType.ArgumentSeparator),
                    DelimiterRule.Exit('>', TokenType.EndTemplateArgumentList)
                )
            };

            // After call, '::' splits namespace parts, with Namespace as the name type for the
            // text before it. '(' pushes CallMethodArgumentList, with TemplateName as the name
            // type for the text before it.
            var callMethodRules = new TokenEvaluationRule[]
            {
                comment,
                new DelimiterTokenEvaluationRule(
                    DelimiterRule.NoChange("::", TokenType.ScopeResolutionOperator, TokenType.Namespace),
                    DelimiterRule.Enter('(', TokenType.BeginCallTemplateArgumentList, TokenizerState.CallMethodArgumentList, TokenType.TemplateName, includeToken: true)
                )
            };

            // Call arguments: ',' separates them, and ':' or '=>' after a name pushes
            // ArgumentValue with ArgumentName as the name type. ')' exits the list as
            // EndCallTemplateArgumentList.
            var endCallTemplateArgumentListRules = new TokenEvaluationRule[]
            {
                comment,
                new DelimiterTokenEvaluationRule(
                    DelimiterRule.NoChange(',', TokenType.ArgumentSeparator),
                    DelimiterRule.Enter(':', TokenType.ArgumentNameSeparator, TokenizerState.ArgumentValue, TokenType.ArgumentName),
                    DelimiterRule.Enter("=>", TokenType.ArgumentNameSeparator, TokenizerState.ArgumentValue, TokenType.ArgumentName),
                    DelimiterRule.Exit(')', TokenType.EndCallTemplateArgumentList)
                )
            };

            // Same shape as the call argument list, but ')' gives EndActionArgumentList, so later
            // stages can tell action calls from template calls.
            var endActionArgumentListRules = new TokenEvaluationRule[]
            {
                comment,
                new DelimiterTokenEvaluationRule(
                    DelimiterRule.NoChange(',', TokenType.ArgumentSeparator),
                    DelimiterRule.Enter(':', TokenType.ArgumentNameSeparator, TokenizerState.ArgumentValue, TokenType.ArgumentName),
                    DelimiterRule.Enter("=>", TokenType.ArgumentNameSeparator, TokenizerState.ArgumentValue, TokenType.ArgumentName),
                    DelimiterRule.Exit(')', TokenType.EndActionArgumentList)
                )
            };

            // Operators and parentheses in a condition are NoChange delimiters, so nesting is left
            // to PredicateProcessor rather than to tokenizer state; '{' pushes Block for the body.
            // Values are quoted, sentinel or implicit strings, and the implicit rule is given the
            // first characters of the operators plus ')' and '{'.
            var predicateRules = new TokenEvaluationRule[]
            {
                comment,
                new DelimiterTokenEvaluationRule(
                    DelimiterRule.NoChange('!', TokenType.PredicateOperator),
                    DelimiterRule.NoChange("&&", TokenType.PredicateOperator),
                    DelimiterRule.NoChange("||", TokenType.PredicateOperator),
                    DelimiterRule.NoChange("==", TokenType.PredicateOperator),
                    DelimiterRule.NoChange("=", TokenType.PredicateOperator),
                    DelimiterRule.NoChange("!=", TokenType.PredicateOperator),
                    DelimiterRule.NoChange('(', TokenType.BeginPredicate),
                    DelimiterRule.NoChange(')', TokenType.EndPredicate),
                    DelimiterRule.Enter('{', TokenType.BeginBlock, TokenizerState.Block, null, true)
                ),
                singleQuoteString,
                doubleQuoteString,
                sentinelString,
                new ImplicitValueEvaluationRule('&', '|', '=', '!', ')', '{')
            };

            // The variable name is read by an implicit rule up to '=' or ';', whose targetState
            // moves to AssignVariableValue. A ';' that comes before any name exits the statement
            // directly.
            var assignVariableRules = new TokenEvaluationRule[]
            {
                comment,
                new OverrideStateChangeRule(new ImplicitValueEvaluationRule('=', ';'), targetState: TokenizerState.AssignVariableValue, includeToken: true),
                new DelimiterTokenEvaluationRule(DelimiterRule.Exit(';', TokenType.StatementSeparator))
            };

            // '=' gives a separator token, and ';' exits and ends the statement. The value is read
            // by a quoted, sentinel or implicit rule, with ';' as the implicit rule's character.
            var assignVariableValueRules = new TokenEvaluationRule[]
            {
                comment,
                new DelimiterTokenEvaluationRule(DelimiterRule.NoChange('=', TokenType.VariableValueSeparator)),
                new DelimiterTokenEvaluationRule(DelimiterRule.Exit(';', TokenType.StatementSeparator)),
                new OverrideStateChangeRule(singleQuoteString, includeToken: true),
                new OverrideStateChangeRule(doubleQuoteString, includeToken: true),
                new OverrideStateChangeRule(sentinelString, includeToken: true),
                new OverrideStateChangeRule(new ImplicitValueEvaluationRule(';'), includeToken: true)
            };

            // A named argument's value is a quoted, sentinel or implicit string, with ',' and ')'
            // as the implicit rule's characters, the same ones the argument-list delimiters
            // handle.
            var argumentValueRules = new TokenEvaluationRule[]
            {
                comment,
                new OverrideStateChangeRule(singleQuoteString, includeToken: true),
                new OverrideStateChangeRule(doubleQuoteString, includeToken: true),
                new OverrideStateChangeRule(sentinelString, includeToken: true),
                new OverrideStateChangeRule(new ImplicitValueEvaluationRule(',', ')'), includeToken: true)
            };

            // Same value rules as ArgumentValue, with only ')' given to the implicit rule.
            var parenthesizedValueRules = new TokenEvaluationRule[]
            {
                comment,
                new OverrideStateChangeRule(singleQuoteString, includeToken: true),
                new OverrideStateChangeRule(doubleQuoteString, includeToken: true),
                new OverrideStateChangeRule(sentinelString, includeToken: true),
                new OverrideStateChangeRule(new ImplicitValueEvaluationRule(')'), includeToken: true)
            };

            // The for/foreach source value: newline is one of the implicit rule's characters here,
            // next to '{'.
            var forContextValue = new TokenEvaluationRule[]
            {
                comment,
                new OverrideStateChangeRule(singleQuoteString, includeToken: true),
                new OverrideStateChangeRule(doubleQuoteString, includeToken: true),
                new OverrideStateChangeRule(sentinelString, includeToken: true),
                new OverrideStateChangeRule(new ImplicitValueEvaluationRule('\n', '{'), includeToken: true)
            };

            // For an action's default argument, '(' pushes ActionArgumentList and ';' exits. The
            // value rules are used directly here, not wrapped in OverrideStateChangeRule, with
            // '(', ',' and ';' given to the implicit rule.
            var actionDefaultArgumentRules = new TokenEvaluationRule[]
            {
                comment,
                new DelimiterTokenEvaluationRule(
                    DelimiterRule.Enter('(', TokenType.BeginActionArgumentList, TokenizerState.ActionArgumentList, null, true),
                    DelimiterRule.Exit(';', TokenType.StatementSeparator)
                ),
                singleQuoteString,
                doubleQuoteString,
                sentinelString,
                new ImplicitValueEvaluationRule('(', ',', ';')
            };

            // After await, ';' exits; otherwise a symbol-string rule with no state and true reads
            // the text.
            var asyncTokenRules = new TokenEvaluationRule[]
            {
                comment,
                new DelimiterTokenEvaluationRule(
                    DelimiterRule.Exit(';', TokenType.StatementSeparator)
                ),
                new SymbolStringEvaluationRule(null, true)
            };

            // For a template parameter default, only quoted and implicit strings are tried, with
            // no sentinel rule; ',' and '>' are given to the implicit rule.
            var templateDefaultArgumentValueRules = new TokenEvaluationRule[]
            {
                comment,
                new OverrideStateChangeRule(singleQuoteString, includeToken: true),
                new OverrideStateChangeRule(doubleQuoteString, includeToken: true),
                new OverrideStateChangeRule(new ImplicitValueEvaluationRule(',', '>'), includeToken: true)
            };

            // A log keyword's message is a quoted, sentinel or implicit string, with ';' given to
            // the implicit rule.
            var logExpressionTokenRules = new TokenEvaluationRule[]
            {
                comment,
                new OverrideStateChangeRule(singleQuoteString, includeToken: true),
                new OverrideStateChangeRule(doubleQuoteString, includeToken: true),
                new OverrideStateChangeRule(sentinelString, includeToken: true),
                new OverrideStateChangeRule(new ImplicitValueEvaluationRule(';'), includeToken: true)
            };

            // A throw message ends at ';', which exits. The value rules are used unwrapped, as in
            // the predicate and default-argument lists.
            var throwMessageRules = new TokenEvaluationRule[]
            {
                comment,
                new DelimiterTokenEvaluationRule(
                    DelimiterRule.Exit(';', TokenType.StatementSeparator)
                ),
                singleQuoteString,
                doubleQuoteString,
                sentinelString,
                new ImplicitValueEvaluationRule(';')
            };

            // Capacity comes from the number of TokenizerState values. TokenReader indexes this
            // list by the current state, so pushing a state with no entry here makes that lookup
            // throw KeyNotFoundException.
            return new SortedList<TokenizerState, TokenEvaluationRule[]>(Enum.GetValues(typeof(TokenizerState)).Length)
            {
                { TokenizerState.Block, blockRules },
                { TokenizerState.TemplateName, templateRules },
                { TokenizerState.TemplateArgumentList, templateArgumentListRules },
                { TokenizerState.ActionArgumentList, endActionArgumentListRules },
                { TokenizerState.Predicate, predicateRules },
                { TokenizerState.CallMethodName, callMethodRules },
                { TokenizerState.CallMethodArgumentList, endCallTemplateArgumentListRules },
                { TokenizerState.AssignVariable, assignVariableRules },
                { TokenizerState.AssignVariableValue, assignVariableValueRules },
                { TokenizerState.ForKeyword, forRules },
                { TokenizerState.ForEachKeyword, forEachRules },
                { TokenizerState.WithKeyword, withRules },
                { TokenizerState.WithExpressionValue, withExpressionValueRules },
                { TokenizerState.ArgumentValue, argumentValueRules },
                { TokenizerState.ForContextValue, forContextValue },
                { TokenizerState.ActionDefaultArgumentValue, actionDefaultArgumentRules },
                { TokenizerState.ParenthesizedValue, parenthesizedValueRules },
                { TokenizerState.AsyncToken, asyncTokenRules },
                { TokenizerState.TemplateArgumentDefaultValue, templateDefaultArgumentValueRules },
                { TokenizerState.LogKeyword, logExpressionTokenRules },
                { TokenizerState.ThrowMessage, throwMessageRules }
            };
        }
    }
}
