/*
 * Turns a token stream into a tree of scoped statement blocks and named templates by recursive
 * descent. ProcessDocument creates a processor, which subscribes to the reader's token errors, and
 * parses the top level with ProcessBlock. ProcessBlock hands each statement start to
 * ProcessStatementOrMethod, which dispatches on the first token to a method for that construct,
 * and every construct with a body calls ProcessBlock again for the tokens up to its closing brace.
 * All methods share one reader, reading tokens forward and pushing a lookahead token back with
 * Unread when it belongs to the caller, and they share one error list. Recoverable problems are
 * logged and parsing continues, while a ScriptProcessorException ends the whole parse and becomes
 * one more error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser.Tokenizer;

namespace Privobex.ExecutionEngine.Parser.Processor
{
    /// <summary>
    /// Instances are created only inside ProcessDocument, since the constructor is private, and
    /// each one holds the state for a single parse of one token stream.
    /// </summary>
    public sealed class TokenProcessor
    {
        /// <summary>
        /// Shared cursor over the tokens; every Process method reads from it and relies on Unread
        /// to hand back a lookahead token it does not own.
        /// </summary>
        private readonly TokenReader reader;
        /// <summary>
        /// Collects logged errors and warnings from this parser and from the reader's TokenError
        /// event, in the order they arise; ProcessDocument decides success from its Error-level
        /// entries.
        /// </summary>
        private readonly List<ScriptErrorInfo> errors = new List<ScriptErrorInfo>();

        private TokenProcessor(TokenReader reader)
        {
            this.reader = reader;
            // Subscribing here, before any Read, makes tokenizer errors raised during parsing land
            // in the same list as parser errors.
            this.reader.TokenError += this.Reader_TokenError;
        }

        public static ScriptProcessorOutput ProcessDocument(TokenReader tokenReader)
        {
            if (tokenReader == null)
                throw new ArgumentNullException(nameof(tokenReader));

            var processor = new TokenProcessor(tokenReader);

            // Stays null if a ScriptProcessorException aborts the parse, so the output then
            // carries no block.
            ScopedStatementBlock block = null;

            try
            {
                // The top level has no closing brace, so reaching end of input is a normal finish
                // here rather than an error.
                block = processor.ProcessBlock(false);
            }
            catch (ScriptProcessorException ex)
            {
                // Only the first thrown error is recorded, because the exception unwinds the whole
                // recursive parse; errors logged before it stay in the list.
                processor.errors.Add(new ScriptErrorInfo(ScriptErrorLevel.Error, ex.Message, ex.LineNumber));
            }

            // Warnings alone do not suppress the block, but any Error-level entry does, including
            // ones the tokenizer reported.
            bool hasErrors = processor.errors.Any(e => e.Level == ScriptErrorLevel.Error);

            // Keeps header comments that match the reader's header pattern and takes the trimmed
            // text after the match as an option name, dropping empty ones. The query is lazy, so
            // it runs when Contains enumerates it.
            var options = tokenReader.HeaderComments
                .Select(t => (t, m: TokenReader.AHCommentRegex.Match(t.Text)))
                .Where(a => a.m.Success)
                .Select(a => (a.t, option: a.t.Text[a.m.Length..].Trim()))
                .Where(a => !string.IsNullOrEmpty(a.option))
                .Select(a => a.option);

            // The option name must match exactly, including case, because Contains uses default
            // string equality. The null-conditional call covers an aborted parse.
            if (options.Contains("EvaluateStatementDescriptions"))
                block?.SetEvaluateStatementDescriptionsRecursive(true);

            return new ScriptProcessorOutput(hasErrors ? null : block, processor.errors, options);
        }

        /// <summary>
        /// For a nested block the caller has already consumed the opening brace. This loop consumes
        /// statements up to and including the matching closing brace, or stops at end of input.
        /// </summary>
        private ScopedStatementBlock ProcessBlock(bool requiresEndBlock = true)
        {
            var statements = new List<Statement>();
            var templates = new List<NamedTemplate>();

            // True when the next token may start a statement: at the start, after a ;, or after a
            // statement whose RequiresStatementSeparator is false.
            bool expectStatement = true;

            var token = this.reader.Read();
            while (token != null && token.Type != TokenType.EndBlock)
            {
                // Repeated separators such as ;; only keep expectStatement true, so empty
                // statements are allowed.
                if (token.Type == TokenType.StatementSeparator)
                {
                    expectStatement = true;
                }
                else if (expectStatement)
                {
                    // The token is pushed back so ProcessStatementOrMethod can read it as its own
                    // first token.
                    this.reader.Unread(token);
                    var next = this.ProcessStatementOrMethod();
                    // Templates leave expectStatement unchanged. A null result, such as from an
                    // unknown token or a try without catch, adds nothing and leaves a new
                    // statement expected.
                    if (next is NamedTemplate template)
                    {
                        templates.Add(template);
                    }
                    else if (next is Statement s)
                    {
                        statements.Add(s);
                        expectStatement = !s.RequiresStatementSeparator;
                    }
                }
                else
                {
                    // Recovery for a missing separator: the error is logged and the token is
                    // pushed back, so the next pass, with expectStatement reset, parses it as a
                    // new statement instead of aborting.
                    this.LogError("Expected ;", token);
                    this.reader.Unread(token);
                    expectStatement = true;
                }

                token = this.reader.Read();
            }

            // A nested block that hits end of input before its closing brace aborts the parse,
            // while the top-level call accepts it.
            if (token == null && requiresEndBlock)
                throw new ScriptProcessorException("End of file reached inside block.");

            return new ScopedStatementBlock(statements, templates);
        }
        /// <summary>
        /// Returns a NamedTemplate, a Statement, or null when nothing usable was parsed;
        /// ProcessBlock tells them apart by type.
        /// </summary>
        private object ProcessStatementOrMethod()
        {
            var token = this.reader.Read();
            if (token == null)
                return null;

            Statement current = null;
            NamedTemplate template = null;
            // Comments gathered by the reader before this token become the statement's
            // description, and clearing them keeps them from being attached again to the next
            // statement.
            string description = ExtractDescription(this.reader.PreviousComments);
            this.reader.ClearComments();

            if (token.Type == TokenType.Keyword)
            {
                // Keyword matching ignores case. Both module and template introduce a named
                // template with the same syntax.
                if (string.Equals(token.Text, "module", StringComparison.OrdinalIgnoreCase))
                {
                    template = this.ProcessTemplate();
                }
                else if (string.Equals(token.Text, "template", StringComparison.OrdinalIgnoreCase))
                {
                    template = this.ProcessTemplate();
                }
                else if (string.Equals(token.Text, "if", StringComparison.OrdinalIgnoreCase))
                {
                    current = this.ProcessPredicate();
                }
                else if (string.Equals(token.Text, "set", StringComparison.OrdinalIgnoreCase))
                {
                    current = this.ProcessAssignVariable();
                }
                else if (string.Equals(token.Text, "global", StringComparison.OrdinalIgnoreCase))
                {
                    current = this.ProcessDeclareGlobalVariable();
                }
                else if (string.Equals(token.Text, "for", StringComparison.OrdinalIgnoreCase))
                {
                    current = this.ProcessSetContextBlock();
                }
                else if (string.Equals(token.Text, "foreach", StringComparison.OrdinalIgnoreCase))
                {
                    current = this.ProcessIterationBlock();
                }
                else if (string.Equals(token.Text, "call", StringComparison.OrdinalIgnoreCase))
                {
                    current = this.ProcessCall();
                }
                else if (string.Equals(token.Text, "throw", StringComparison.OrdinalIgnoreCase))
                {
                    current = this.ProcessThrow();
                }
                else if (string.Equals(token.Text, "warn", StringComparison.OrdinalIgnoreCase))
                {
                    current = new WarnStatement(false);
                }
                else if (string.Equals(token.Text, "force", StringComparison.OrdinalIgnoreCase))
                {
                    // force must be followed by warn or normal. On any other token the error is
                    // logged, the token is returned for the next statement, and a NormalStatement
                    // is produced so parsing goes on. For example, force warn gives
                    // WarnStatement(true), and a bare warn gives WarnStatement(false).
                    var t = this.reader.Read();
                    if (t == null || t.Type != TokenType.Keyword || (!string.Equals(t.Text, "warn", StringComparison.OrdinalIgnoreCase) && !string.Equals(t.Text, "normal", StringComparison.OrdinalIgnoreCase)))
                    {
                        this.LogError("Expected \"warn\" or \"normal\" after \"force\" keyword.", token);
                        if (t != null)
                            this.reader.Unread(t);
                    }
                    current = string.Equals(t?.Text, "warn", StringComparison.OrdinalIgnoreCase) ? new WarnStatement(true) : new NormalStatement();
                }
                else if (string.Equals(token.Text, "error", StringComparison.OrdinalIgnoreCase))
                {
                    current = new ErrorStatement();
                }
                else if (string.Equals(token.Text, "fail", StringComparison.OrdinalIgnoreCase))
                {
                    current = new FailStatement();
                }
                else if (string.Equals(token.Text, "normal", StringComparison.OrdinalIgnoreCase))
                {
                    // normal without force is reported but still yields a NormalStatement, which
                    // keeps the rest of the script parseable.
                    this.LogError("Expected \"force\" keyword before \"normal\" keyword.");
                    current = new NormalStatement();
                }
                else if (string.Equals(token.Text, "with", StringComparison.OrdinalIgnoreCase))
                {
                    current = this.ProcessExecutionDirectiveBlock();
                }
                else if (string.Equals(token.Text, "try", StringComparison.OrdinalIgnoreCase))
                {
                    current = this.ProcessTryCatchBlock();
                }
                else if (string.Equals(token.Text, "await", StringComparison.OrdinalIgnoreCase))
                {
                    current = this.ProcessAwait();
                }
                else if (string.Equals(token.Text, "log-debug", StringComparison.OrdinalIgnoreCase))
                {
                    current = this.ProcessLog(LogLevel.Debug);
                }
                else if (string.Equals(token.Text, "log-information", StringComparison.OrdinalIgnoreCase))
                {
                    current = this.ProcessLog(LogLevel.Information);
                }
                else if (string.Equals(token.Text, "log-warning", StringComparison.OrdinalIgnoreCase))
                {
                    current = this.ProcessLog(LogLevel.Warning);
                }
                else if (string.Equals(token.Text, "log-error", StringComparison.OrdinalIgnoreCase))
                {
                    current = this.ProcessLog(LogLevel.Error);
                }
                else
                {
                    // Unlike the logged errors above, an unrecognised keyword ends the whole
                    // parse.
                    throw new ScriptProcessorException("Unexpected keyword.", token);
                }
            }
            else if (token.Type == TokenType.ActionName || token.Type == TokenType.Namespace)
            {
                // Both a plain action name and a namespace followed by :: and an action name start
                // an action call.
                current = this.ProcessAction(token);
            }
            else if (token.Type == TokenType.BeginBlock)
            {
                current = this.ProcessAnonymousBlock();
            }
            else if (token.Type == TokenType.Unknown)
            {
                // The unknown token is consumed here, so the loop in ProcessBlock continues with
                // the token after it.
                this.LogError("Unexpected token: " + token.Text, token);
                return null;
            }

            // Templates get neither the line number nor the description; only statements do.
            if (template != null)
                return template;

            if (current != null)
            {
                // This is the line of the statement's first token, which is the keyword itself for
                // keyword statements. Statements built inside other methods, such as the nested if
                // of an else if, are not given a line or description here.
                current.LineNumber = token.LineNumber;
                current.Description = description;
                return current;
            }

            // Reached for token types with no branch above, such as a string at the start of a
            // statement, and that token has already been consumed.
            return null;
        }
        private LogStatement ProcessLog(LogLevel level)
        {
            var message = this.reader.Read();
            // The message must be a single string token, and it is stored as read.
            Ensure(message, "Expected log message.", TokenType.String);

            return new LogStatement(level, message.Text);
        }
        /// <summary>
        /// Parses a name, an optional argument list between template argument delimiters, and a
        /// body in braces. The keyword has already been consumed by ProcessStatementOrMethod.
        /// </summary>
        private NamedTemplate ProcessTemplate()
        {
            var name = this.reader.Read();
            if (name == null || name.Type != TokenType.TemplateName)
                throw new ScriptProcessorException("Expected template name.", name);

            var token = this.reader.Read();
            if (token == null)
                throw new ScriptProcessorException("Unexpected end of file.");

            List<TemplateArgumentInfo> templateArgs = new List<TemplateArgumentInfo>();

            // Without an argument list, the token read above must already be the opening brace,
            // which is checked after this block.
            if (token.Type == TokenType.BeginTemplateArgumentList)
            {
                var templateArgName = this.reader.Read();
                while (templateArgName?.Type != TokenType.EndTemplateArgumentList)
                {
                    // Each argument is a variable name, or the keyword out followed by one; any
                    // keyword other than out is rejected.
                    Ensure(templateArgName, "Expected template argument name.", TokenType.VariableName, TokenType.Keyword);
                    if (templateArgName.Type == TokenType.Keyword && !string.Equals(templateArgName.Text, "out", StringComparison.OrdinalIgnoreCase))
                        throw new ScriptProcessorException("Expected template argument name.", templateArgName);

                    bool outArg = templateArgName.Type == TokenType.Keyword;
                    var argNameToken = templateArgName;
                    if (outArg)
                    {
                        argNameToken = this.reader.Read();
                        Ensure(argNameToken, "Expected template argument name.", TokenType.VariableName);
                    }

                    Token defaultValue = null;
                    // Peeks for =. When the next token is something else, it is pushed back so the
                    // , or > check below reads it.
                    var eqOrDelimiter = this.reader.Read();
                    if (eqOrDelimiter == null)
                        throw new ScriptProcessorException("Expected , or >", argNameToken);
                    if (eqOrDelimiter.Type == TokenType.TemplateDefaultArgumentValueSeparator)
                    {
                        defaultValue = this.reader.Read();
                        Ensure(defaultValue, "Expected default value for template argument after =", TokenType.String);
                    }
                    else
                    {
                        this.reader.Unread(eqOrDelimiter);
                    }

                    // An out argument cannot have a default: the error is logged and the default
                    // is dropped. For example, a list holding a, b with default value x, and out c
                    // gives three entries: a with no default, b with default x, and c marked out.
                    if (outArg)
                    {
                        if (defaultValue != null)
                            this.LogError("Keyword \"out\" cannot be used with a template argument that has a default value.", defaultValue);

                        templateArgs.Add(new TemplateArgumentInfo(RuntimeVariableName.Parse(argNameToken.Text), true));
                    }
                    else
                    {
                        templateArgs.Add(new TemplateArgumentInfo(RuntimeVariableName.Parse(argNameToken.Text), defaultValue?.Text));
                    }

                    // After each argument only , or > may follow. After a comma the next token is
                    // read as the next argument name, so a > right after a comma also closes the
                    // list.
                    templateArgName = this.reader.Read();
                    Ensure(templateArgName, "Expected , or >", TokenType.ArgumentSeparator, TokenType.EndTemplateArgumentList);

                    if (templateArgName.Type == TokenType.ArgumentSeparator)
                        templateArgName = this.reader.Read();
                }

                token = this.reader.Read();
            }

            // The parsed body keeps its own statements and nested templates in one
            // ScopedStatementBlock.
            if (token?.Type != TokenType.BeginBlock)
                throw new ScriptProcessorException("Expected {", token);

            var block = this.ProcessBlock();

            return new NamedTemplate(name.Text, templateArgs, block);
        }
        /// <summary>
        /// Accepted forms are a name alone, or a namespace, :: and a name, then an optional string
        /// source, then either ; or a parenthesised argument list. The first token has already been
        /// read by the caller.
        /// </summary>
        private ActionStatement ProcessAction(Token firstToken)
        {
            QualifiedName qName;

            if (firstToken.Type == TokenType.Namespace)
            {
                Ensure(this.reader.Read(), "Expected ::", TokenType.ScopeResolutionOperator);
                var actionName = this.reader.Read();
                Ensure(actionName, "Expected name", TokenType.ActionName);
                // Names are swapped for interned instances when one exists, so equal names can
                // share one string.
                qName = new QualifiedName(GetStringReference(actionName.Text), GetStringReference(firstToken.Text));
            }
            else
            {
                qName = new QualifiedName(GetStringReference(firstToken.Text));
            }

            var token = this.reader.Read();
            Ensure(token, "Expected ( or ;", TokenType.BeginActionArgumentList, TokenType.StatementSeparator, TokenType.String);

            string source = null;
            if (token.Type == TokenType.String)
            {
                source = token.Text;
                token = this.reader.Read();
                Ensure(token, "Expected ( or ;", TokenType.BeginActionArgumentList, TokenType.StatementSeparator);
            }

            // The ; is pushed back so ProcessBlock sees the separator and ends the statement.
            if (token.Type == TokenType.StatementSeparator)
            {
                this.reader.Unread(token);
                return new ActionStatement(qName, null, new[] { source });
            }

            // Both maps compare names ignoring case, so a name repeated in any case is an error.
            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var bindingArgs = new Dictionary<string, RuntimeVariableName>(StringComparer.OrdinalIgnoreCase);

            while (true)
            {
                var name = this.reader.Read();
                // Reading ) instead of a name ends the list, which also accepts an empty list and
                // a trailing comma.
                Ensure(name, "Expected argument name.", TokenType.ArgumentName, TokenType.EndActionArgumentList);

                if (name.Type == TokenType.EndActionArgumentList)
                    break;

                var sep = this.reader.Read();
                Ensure(sep, "Expected : or =>", TokenType.ArgumentNameSeparator);

                var value = this.reader.Read();
                Ensure(value, "Expected argument value.", TokenType.String);

                // A : separator gives a literal value; the other separator, =>, binds the argument
                // to a runtime variable parsed from the value text.
                if (sep.Text == ":" ? args.ContainsKey(name.Text) : bindingArgs.ContainsKey(name.Text))
                    throw new ScriptProcessorException("Argument " + name.Text + " is given more than once.", name);
                if (sep.Text == ":")
                    args.Add(GetStringReference(name.Text), value.Text);
                else
                    bindingArgs.Add(GetStringReference(name.Text), RuntimeVariableName.Parse(value.Text));

                var separatorOrBlockEnd = this.reader.Read();
                Ensure(separatorOrBlockEnd, "Expected , or )", TokenType.ArgumentSeparator, TokenType.EndActionArgumentList);
                // The ) is pushed back so the next loop pass reads it as the end marker and
                // breaks.
                if (separatorOrBlockEnd.Type == TokenType.EndActionArgumentList)
                    this.reader.Unread(separatorOrBlockEnd);
            }

            return new ActionStatement(
                qName,
                args,
                source != null ? new[] { source } : null,
                bindingArgs
            );
        }
        /// <summary>
        /// Parses call with a template name, optionally namespace-qualified, then either ; or an
        /// argument list. It mirrors the argument handling of ProcessAction but uses the
        /// call-template delimiters and keeps names as read, without interning.
        /// </summary>
        private CallTemplateStatement ProcessCall()
        {
            QualifiedName qName;
            var templateOrNamespace = this.reader.Read();
            if (templateOrNamespace?.Type == TokenType.Namespace)
            {
                Ensure(reader.Read(), "Expected ::", TokenType.ScopeResolutionOperator);
                var templateName = this.reader.Read();
                Ensure(templateName, "Expected template name.", TokenType.TemplateName);
                qName = new QualifiedName(templateName.Text, templateOrNamespace.Text);
            }
            else
            {
                Ensure(templateOrNamespace, "Expected template name.", TokenType.TemplateName);
                qName = new QualifiedName(templateOrNamespace.Text);
            }


            var beginArgToken = this.reader.Read();
            Ensure(beginArgToken, "Expected ( or ;", TokenType.BeginCallTemplateArgumentList, TokenType.StatementSeparator);

            // A bare call with no arguments; the ; is returned for ProcessBlock.
            if (beginArgToken.Type == TokenType.StatementSeparator)
            {
                this.reader.Unread(beginArgToken);
                return new CallTemplateStatement(qName);
            }

            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var bindingArgs = new Dictionary<string, RuntimeVariableName>(StringComparer.OrdinalIgnoreCase);

            while (true)
            {
                var templateArgName = this.reader.Read();
                Ensure(templateArgName, "Expected argument name.", TokenType.ArgumentName, TokenType.EndCallTemplateArgumentList);

                if (templateArgName.Type == TokenType.EndCallTemplateArgumentList)
                    break;

                var sep = this.reader.Read();
                Ensure(sep, "Expected : or =>", TokenType.ArgumentNameSeparator);

                var value = this.reader.Read();
                Ensure(value, "Expected argument value.", TokenType.String);

                if (sep.Text == ":" ? args.ContainsKey(templateArgName.Text) : bindingArgs.ContainsKey(templateArgName.Text))
                    throw new ScriptProcessorException("Argument " + templateArgName.Text + " is given more than once.", templateArgName);
                if (sep.Text == ":")
                    args.Add(templateArgName.Text, value.Text);
                else
                    bindingArgs.Add(templateArgName.Text, RuntimeVariableName.Parse(value.Text));

                var separatorOrBlockEnd = this.reader.Read();
                Ensure(separatorOrBlockEnd, "Expected , or )", TokenType.ArgumentSeparator, TokenType.EndCallTemplateArgumentList);
                // As in ProcessAction, the closing delimiter is pushed back so the loop ends on
                // the next pass.
                if (separatorOrBlockEnd.Type == TokenType.EndCallTemplateArgumentList)
                    this.reader.Unread(separatorOrBlockEnd);
            }

            return new CallTemplateStatement(
                qName, 
                args, 
                bindingArgs
            );
        }
        /// <summary>
        /// The opening brace was consumed by ProcessStatementOrMethod, so the block is parsed
        /// directly and wrapped as a statement.
        /// </summary>
        private AnonymousBlockStatement ProcessAnonymousBlock()
        {
            var block = this.ProcessBlock();
            return new AnonymousBlockStatement(block);
        }
        /// <summary>
        /// Parses set, a name string, =, and a value string.
        /// </summary>
        private AssignVariableStatement ProcessAssignVariable()
        {
            var name = this.reader.Read();
            Ensure(name, "Expected variable name.", TokenType.String);

            Ensure(this.reader.Read(), "Expected =", TokenType.VariableValueSeparator);

            var value = this.reader.Read();
            Ensure(value, "Expected variable value.", TokenType.String);

            try
            {
                return new AssignVariableStatement(
                    name.Text,
                    value.Text
                );
            }
            catch (FormatException ex)
            {
                // A FormatException raised while building the statement becomes a parse error at
                // the variable name's line, which aborts the parse.
                throw new ScriptProcessorException(ex.Message, name);
            }
        }
        /// <summary>
        /// A global may be declared with or without an initial value.
        /// </summary>
        private DeclareGlobalStatement ProcessDeclareGlobalVariable()
        {
            var name = this.reader.Read();
            Ensure(name, "Expected variable name.", TokenType.String);

            var separatorOrDelimiter = this.reader.Read();
            Ensure(separatorOrDelimiter, "Expected = or ;", TokenType.VariableValueSeparator, TokenType.StatementSeparator);

            if (separatorOrDelimiter.Type == TokenType.VariableValueSeparator)
            {
                var value = this.reader.Read();
                Ensure(value, "Expected variable value.", TokenType.String);

                try
                {
                    return new DeclareGlobalStatement(name.Text, value.Text);
                }
                catch (FormatException ex)
                {
                    throw new ScriptProcessorException(ex.Message, name);
                }
            }
            else
            {
                // Without a value, the ; is returned so ProcessBlock ends the statement.
                this.reader.Unread(separatorOrDelimiter);
                return new DeclareGlobalStatement(name.Text);
            }
        }
        /// <summary>
        /// The token before in decides the result: a variable name gives an iteration bound to that
        /// variable, and a string gives an iteration over a context of that type.
        /// </summary>
        private Statement ProcessIterationBlock()
        {
            var varOrContext = this.reader.Read();
            Ensure(varOrContext, "Expected variable name or context type.", TokenType.VariableName, TokenType.String);

            var inWord = this.reader.Read();
            if (inWord == null || inWord.Type != TokenType.Keyword || inWord.Text != "in")
                throw new ScriptProcessorException("Expected \"in\".", inWord);

            var expression = this.reader.Read();
            Ensure(expression, "Expected iteration expression.", TokenType.String, TokenType.VariableName);

            Ensure(this.reader.Read(), "Expected {", TokenType.BeginBlock);

            var block = this.ProcessBlock();

            if (varOrContext.Type == TokenType.VariableName)
            {
                return new IterationBlockStatement(varOrContext.Text, expression.Text, block);
            }
            else
            {
                return new ContextIterationStatement(varOrContext.Text, GetStringReference(expression.Text), block);
            }
        }
        /// <summary>
        /// Parses for, a context type string, a value string, and a braced body that runs with that
        /// context set.
        /// </summary>
        private SetContextStatement ProcessSetContextBlock()
        {
            var contextType = this.reader.Read();
            Ensure(contextType, "Expected context type.", TokenType.String);

            var contextValue = this.reader.Read();
            Ensure(contextValue, "Expected context value.", TokenType.String);

            Ensure(this.reader.Read(), "Expected {", TokenType.BeginBlock);

            var block = this.ProcessBlock();

            // string.IsInterned returns the shared instance when one exists; otherwise the text is
            // used as read.
            return new SetContextStatement(string.IsInterned(contextType.Text) ?? contextType.Text, contextValue.Text, block);
        }
        /// <summary>
        /// Parses with, followed by a comma-separated list of directives, each a flag optionally
        /// followed by = and a value, then a braced body. Errors in the list are logged rather than
        /// thrown, so the body is still parsed.
        /// </summary>
        private ExecutionDirectiveStatement ProcessExecutionDirectiveBlock()
        {
            var token = this.reader.Read();
            Ensure(token, "Expected execution directive flag.", TokenType.String);

            // Maps each directive name, ignoring case, to its value token; a flag with no value
            // maps to null.
            var flagsAndValues = new Dictionary<string, Token>(StringComparer.OrdinalIgnoreCase);
            Token currentDirective = null;
            // State for the directive being read: its name token, whether = was seen, and its
            // value token. For example, retry = 3 sets the three in turn, and the following comma
            // stores retry with 3 and resets them.
            bool currentValueExpected = false;
            Token currentValue = null;

            do
            {
                if (token.Type == TokenType.String)
                {
                    // A string is a directive name when none is pending, a value right after =,
                    // and an error otherwise, as with two strings in a row.
                    if (currentDirective == null)
                        currentDirective = token;
                    else if (currentValueExpected && currentValue == null)
                        currentValue = token;
                    else
                        this.LogError("Expected execution directive flag.", token);
                }
                else if (token.Type == TokenType.WithKeyValueSeparator)
                {
                    if (currentDirective != null && currentValue == null && !currentValueExpected)
                        currentValueExpected = true;
                    else
                        this.LogError("Unexpected character: =", token);
                }
                else if (token.Type == TokenType.WithItemSeparator)
                {
                    if (currentDirective != null)
                    {
                        // A repeated directive is reported, and the first value is kept.
                        if (!flagsAndValues.ContainsKey(currentDirective.Text))
                            flagsAndValues.Add(currentDirective.Text, currentValue);
                        else
                            this.LogError("Execution directive \"" + currentDirective.Text + "\" was already specified.", currentDirective);
                    }
                    else
                    {
                        this.LogError("Unexpected character: ,", token);
                    }

                    currentDirective = null;
                    currentValueExpected = false;
                    currentValue = null;
                }
                else
                {
                    throw new InvalidOperationException();
                }

                // The loop stops at the first token that is not a string, = or comma, and that
                // token must then be the opening brace checked below.
                token = reader.Read();
            } while (token != null && (token.Type == TokenType.String || token.Type == TokenType.WithKeyValueSeparator || token.Type == TokenType.WithItemSeparator));

            // The last directive has no trailing comma, so it is stored here.
            if (currentDirective != null)
            {
                if (!flagsAndValues.ContainsKey(currentDirective.Text))
                    flagsAndValues.Add(currentDirective.Text, currentValue);
                else
                    this.LogError("Execution directive \"" + currentDirective.Text + "\" was already specified.", currentDirective);
            }

            var exeDir = new ExecutionDirective();

            // retry needs a whole number. A missing or unparsable value is reported and leaves
            // RetryCount at 0, and a negative value is reported but still assigned.
            if (flagsAndValues.TryGetValue("retry", out var retryToken))
            {
                int retryCount = 0;
                if (int.TryParse(retryToken?.Text, out retryCount))
                {
                    if (retryCount < 0)
                        this.LogError("Retry count cannot be negative.", retryToken);
                }
                else
                {
                    this.LogError("Invalid retry count.", retryToken);
                }

                exeDir.RetryCount = retryCount;
            }
            // Known directives are removed so that only the others remain for Flags below.
            flagsAndValues.Remove("retry");

            // async may carry a value, which becomes AsyncToken; with no value, only Asynchronous
            // is set.
            if (flagsAndValues.TryGetValue("async", out var asyncToken))
            {
                exeDir.Asynchronous = true;
                if (!string.IsNullOrEmpty(asyncToken?.Text))
                {
                    exeDir.AsyncToken = asyncToken.Text;
                }
            }
            flagsAndValues.Remove("async");

            if (flagsAndValues.TryGetValue("lock", out var lockToken))
            {
                exeDir.Exclusive = true;
                // A bare lock gets an empty ExclusiveToken.
                exeDir.ExclusiveToken = lockToken?.Text ?? "";
            }
            flagsAndValues.Remove("lock");

            // timeout is in whole seconds, so timeout = 30 gives 30 seconds. A negative, missing
            // or unparsable value is reported and leaves Timeout null.
            if (flagsAndValues.TryGetValue("timeout", out var timeoutToken))
            {
                TimeSpan? timeout = null;

                if (int.TryParse(timeoutToken?.Text, out var seconds))
                {
                    if (seconds < 0)
                        this.LogError("Timeout cannot be negative.", timeoutToken);
                    else
                        timeout = TimeSpan.FromSeconds(seconds);
                }
                else
                {
                    this.LogError("Invalid timeout.", timeoutToken);
                }

                exeDir.Timeout = timeout;
            }
            flagsAndValues.Remove("timeout");

            // Every remaining directive becomes a flag. A value containing $, @ or % is logged as
            // an error, but the flag is still kept.
            foreach (var kvp in flagsAndValues)
            {
                if (kvp.Value?.Text.IndexOfAny(new[] { '$', '@', '%' }) >= 0)
                {
                    this.LogError(kvp.Key + " does not support variable expansion. Variables are only supported for the \"async\" and \"lock\" values.", kvp.Value);
                }
            }
            // Flag names keep the case-insensitive lookup and use interned instances where
            // available; values are the token text, or null for a bare flag.
            exeDir.Flags = flagsAndValues.ToDictionary(i => string.IsInterned(i.Key) ?? i.Key, i => i.Value?.Text, StringComparer.OrdinalIgnoreCase);

            // token now holds the first token after the directive list.
            Ensure(token, "Expected {", TokenType.BeginBlock);

            var block = this.ProcessBlock();

            return new ExecutionDirectiveStatement(block, exeDir);
        }
        /// <summary>
        /// Parses try, a braced block, catch, and another braced block.
        /// </summary>
        private TryStatement ProcessTryCatchBlock()
        {
            var token = this.reader.Read();

            Ensure(token, "Expected {", TokenType.BeginBlock);

            var tryBlock = this.ProcessBlock();

            token = this.reader.Read();

            // Without catch, the error is logged, the token goes back to the reader and null is
            // returned. The try block already parsed is dropped, and parsing resumes at that
            // token.
            if (token == null || token.Type != TokenType.Keyword || !string.Equals(token.Text, "catch", StringComparison.OrdinalIgnoreCase))
            {
                this.LogError("Expected \"catch\" keyword.", token);
                if (token != null)
                    this.reader.Unread(token);
                return null;
            }
            token = this.reader.Read();

            Ensure(token, "Expected {", TokenType.BeginBlock);

            var catchBlock = this.ProcessBlock();

            return new TryStatement(tryBlock, catchBlock);
        }
        private PredicateStatement ProcessPredicate()
        {
            // PredicateProcessor consumes the condition tokens and leaves the reader at the
            // opening brace.
            var tag = PredicateProcessor.ReadPredicate(this.reader);

            // move past the BeginBlock token
            Ensure(reader.Read(), "Expected {", TokenType.BeginBlock);

            var trueBlock = this.ProcessBlock();

            ScopedStatementBlock falseBlock = null;

            // Any token other than else is pushed back, because it belongs to the next statement.
            var elseToken = this.reader.Read();
            if (elseToken != null)
            {
                if (elseToken.Type == TokenType.Keyword && string.Equals("else", elseToken.Text, StringComparison.OrdinalIgnoreCase))
                {
                    var branchToken = this.reader.Read();
                    if (branchToken == null)
                        throw new ScriptProcessorException("Unexpected end of file.", elseToken);

                    if (branchToken.Type == TokenType.BeginBlock)
                    {
                        falseBlock = this.ProcessBlock();
                    }
                    else if (branchToken.Type == TokenType.Keyword && string.Equals(branchToken.Text, "if", StringComparison.OrdinalIgnoreCase))
                    {
                        // else if recurses, and the nested predicate becomes the only statement of
                        // the false block. For example, if A {..} else if B {..} else {..} gives
                        // Predicate(A, first, [Predicate(B, second, third)]).
                        var nextPredicate = this.ProcessPredicate();
                        falseBlock = new ScopedStatementBlock(new Statement[] { nextPredicate });
                    }
                    else
                    {
                        throw new ScriptProcessorException("Expected { or if after else.", elseToken);
                    }
                }
                else
                {
                    this.reader.Unread(elseToken);
                }
            }

            return new PredicateStatement(tag, trueBlock, falseBlock);
        }
        private AwaitStatement ProcessAwait()
        {
            // The operand is optional: a string token is taken, and anything else is returned to
            // the reader, so the statement gets null.
            var next = this.reader.Read();
            if (next != null && next.Type != TokenType.String)
            {
                reader.Unread(next);
                next = null;
            }

            return new AwaitStatement(next?.Text);
        }
        private ThrowStatement ProcessThrow()
        {
            // Uses the same optional string operand as ProcessAwait.
            var next = this.reader.Read();
            if (next != null && next.Type != TokenType.String)
            {
                reader.Unread(next);
                next = null;
            }

            return new ThrowStatement(next?.Text);
        }

        /// <summary>
        /// Throws when the token is null, at end of input, or is not one of the allowed types, and
        /// the exception ends the whole parse.
        /// </summary>
        private static void Ensure(Token token, string message, params TokenType[] types)
        {
            if (token == null || !types.Contains(token.Type))
                throw new ScriptProcessorException(message, token);
        }

        private void LogWarning(string message, Token token = null)
        {
            Log(ScriptErrorLevel.Warning, message, token);
        }
        private void LogError(string message, Token token = null)
        {
            Log(ScriptErrorLevel.Error, message, token);
        }
        private void Log(ScriptErrorLevel level, string message, Token token)
        {
            // With no token, the entry has no line number.
            this.errors.Add(new ScriptErrorInfo(level, message, token?.LineNumber));
        }

        private void Reader_TokenError(object sender, ScriptErrorEventArgs e)
        {
            this.errors.Add(e.Error);
        }

        private static string ExtractDescription(IList<Token> comments)
        {
            if (comments.Count == 0)
                return null;

            StringBuilder sb = new StringBuilder();
            foreach (var comment in comments)
            {
                var text = comment.Text;
                if (text.StartsWith("#"))
                    text = text.Substring(1);
                else if (text.StartsWith("/*") || text.StartsWith("//"))
                    text = text.Substring(2);

                sb.AppendLine(text.Trim());
            }
            // The last AppendLine adds a trailing newline, and cutting its length off the end
            // removes it. Empty lists return null earlier, so the builder always holds at least
            // one newline here.
            return sb.ToString(0, sb.Length - Environment.NewLine.Length);
        }
        /// <summary>
        /// string.IsInterned returns the intern pool's instance when one exists and null otherwise,
        /// so this returns either the shared copy or the original string.
        /// </summary>
        private static string GetStringReference(string s) => string.IsInterned(s) ?? s;
    }
}
