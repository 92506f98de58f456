/*
 * Turns script text into tokens on demand, keeping a stack of tokenizer states that starts at
 * Block. Each read first returns pushed-back tokens, then drains the tokens of the last rule
 * match, and only then runs the rule list for the current state, applying that match's pop and
 * push. On the way it raises TokenError for errors carried by tokens, collects leading 'AH'
 * comments as header comments and remembers the latest run of block-level comments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    public sealed class TokenReader : IDisposable
    {
        /// <summary>
        /// Matches text that starts, after optional whitespace, with '##', optional whitespace and
        /// 'AH:'.
        /// </summary>
        internal static readonly Regex AHCommentRegex = new Regex(@"^\s*##\s*AH:", RegexOptions.ExplicitCapture | RegexOptions.Compiled);
        /// <summary>
        /// Built once on first use and shared by every reader.
        /// </summary>
        private static readonly Lazy<SortedList<TokenizerState, TokenEvaluationRule[]>> rulesLookup = new Lazy<SortedList<TokenizerState, TokenEvaluationRule[]>>(() => TokenizerRules.BuildRules());

        private TextReader textReader;
        private RewindableReader reader;
        private IEnumerator<Token> currentTokenReader;
        private Stack<TokenizerState> stateStack = new Stack<TokenizerState>();
        /// <summary>
        /// Pushed-back tokens come out last-in first-out, before any new text is read.
        /// </summary>
        private Stack<Token> unread = new Stack<Token>();
        private List<Token> lastComments = new List<Token>();
        private List<Token> headerComments = new List<Token>();
        /// <summary>
        /// True until the first token that is not a header comment.
        /// </summary>
        private bool inHeader = true;
        private bool lastTokenWasComment;

        public TokenReader(TextReader textReader)
        {
            if (textReader == null)
                throw new ArgumentNullException(nameof(textReader));

            this.textReader = textReader;
            this.reader = new RewindableReader(textReader);
            this.stateStack.Push(TokenizerState.Block);
            this.SkipComments = true;
        }
        /// <summary>
        /// Null text is read as empty, so the first Read returns null.
        /// </summary>
        public TokenReader(string text)
            : this(new StringReader(text ?? string.Empty))
        {
        }

        internal event EventHandler<ScriptErrorEventArgs> TokenError;

        public bool SkipComments { get; set; }
        public IList<Token> PreviousComments => this.lastComments;
        public IList<Token> HeaderComments => this.headerComments;

        public Token Read() => Read(false);
        /// <summary>
        /// With SkipComments set, comment tokens are dropped here but have already gone through the
        /// comment bookkeeping in ReadNextInternal. errorIfEnd turns end of input into
        /// InvalidOperationException instead of null.
        /// </summary>
        public Token Read(bool errorIfEnd)
        {
            Token token = ReadNextInternal();
            while (token != null && this.SkipComments && token.Type == TokenType.Comment)
                token = ReadNextInternal();
            if ((token == null) && errorIfEnd)
                throw new InvalidOperationException("End of file reached.");
            return token;
        }
        public void Unread(Token token) => this.unread.Push(token);

        public void ClearComments() => this.lastComments.Clear();

        public void Dispose()
        {
            this.textReader.Dispose();
            this.currentTokenReader?.Dispose();
        }

        private Token ReadNextInternal()
        {
            if (this.unread.Count > 0)
                return this.unread.Pop();

            while (true)
            {
                if (this.currentTokenReader != null && this.currentTokenReader.MoveNext())
                {
                    var token = this.currentTokenReader.Current;

                    // Each error on a rule-produced token is raised once through TokenError;
                    // ReadUnknownToken's token is returned directly, so its error stays only on
                    // the token.
                    if (token != null && token.Errors.Count > 0)
                    {
                        foreach (var err in token.Errors)
                            this.OnTokenError(new ScriptErrorEventArgs(err));
                    }

                    // The bookkeeping only applies in Block state. Example: AH comments A and B,
                    // then a plain comment C, then a name gives header comments A and B and
                    // PreviousComments C; the next comment run after the name replaces C.
                    if (token != null && token.Type == TokenType.Comment && this.stateStack.Peek() == TokenizerState.Block)
                    {
                        if (!this.lastTokenWasComment)
                            this.lastComments.Clear();

                        if (this.inHeader)
                        {
                            if (AHCommentRegex.IsMatch(token.Text))
                                this.headerComments.Add(token);
                            else
                                this.inHeader = false;
                        }

                        if (!this.inHeader)
                        {
                            this.lastComments.Add(token);
                            this.lastTokenWasComment = true;
                        }
                        else
                        {
                            this.lastTokenWasComment = false;
                        }
                    }
                    else
                    {
                        this.lastTokenWasComment = false;
                        this.inHeader = false;
                    }

                    return this.currentTokenReader.Current;
                }

                if (this.currentTokenReader != null)
                {
                    this.currentTokenReader.Dispose();
                    this.currentTokenReader = null;
                }

                var state = this.stateStack.Peek();

                var rules = rulesLookup.Value[state];

                TokenResultSet tokens = null;

                // Whitespace is skipped before the end check, so trailing whitespace ends the
                // stream with null.
                this.reader.SkipWhiteSpace();
                if (this.reader.EndOfStream)
                    return null;

                foreach (var rule in rules)
                {
                    tokens = rule.EvaluateRule(this.reader);

                    if (tokens != null)
                        break;
                }

                // When no rule matches, one unknown token is read so that reading still moves
                // forward.
                if (tokens == null)
                    return this.ReadUnknownToken();

                // Pop happens before push, so a result with both replaces the top state.
                if (tokens.ExitState)
                    this.stateStack.Pop();
                if (tokens.TargetState != null)
                    this.stateStack.Push(tokens.TargetState.Value);

                this.currentTokenReader = tokens.Tokens.GetEnumerator();
            }
        }
        /// <summary>
        /// Reads a run of letters, digits, '_' and '-' and pushes back the character that stopped
        /// it. If the run is empty, that single character becomes the token. Example: '#abc' yields
        /// '#', while 'abc#' yields 'abc'.
        /// </summary>
        private Token ReadUnknownToken()
        {
            var text = new StringBuilder();
            var c = this.reader.Read();
            int lineNumber = this.reader.LineNumber;
            while ((c >= 0) && (Char.IsLetterOrDigit((char)c) || (c == '_') || (c == '-')))
            {
                text.Append((char)c);
                c = this.reader.Read();
            }

            if (c >= 0)
            {
                if (text.Length > 0)
                {
                    this.reader.Unread((char)c);
                }
                else
                {
                    text.Append((char)c);
                }
            }

            var token = new Token(text.ToString(), TokenType.Unknown, lineNumber);
            token.AddError(new ScriptErrorInfo(ScriptErrorLevel.Error, "Unexpected symbol: " + token.Text, lineNumber));
            return token;
        }
        private void OnTokenError(ScriptErrorEventArgs e)
        {
            this.TokenError?.Invoke(this, e);
        }
    }
}
