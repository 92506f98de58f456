/*
 * Holds a token's text, type and line number together with any errors found while reading it.
 * Errors start empty, and AddError appends by building a new read-only array, so the list only
 * grows.
 */
using System;
using System.Linq;
using Privobex.ExecutionEngine.Collections;

namespace Privobex.ExecutionEngine.Parser.Tokenizer
{
    public sealed class Token
    {
        public Token(string text, TokenType type, int lineNumber)
        {
            this.Text = text;
            this.Type = type;
            this.LineNumber = lineNumber;
            this.Errors = ReadOnlyArray<ScriptErrorInfo>.Empty;
        }

        public string Text { get; }
        public TokenType Type { get; }
        public int LineNumber { get; }
        public ReadOnlyArray<ScriptErrorInfo> Errors { get; private set; }

        /// <summary>
        /// Accepts letters, digits, '-', '_', '/' and '\'.
        /// </summary>
        public static bool IsValidTokenCharacter(char c) => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '/' || c == '\\';

        public override string ToString() => this.Text;
        internal void AddError(ScriptErrorInfo error) => this.Errors = this.Errors.Concat(new[] { error }).ToReadOnlyArray();
    }
}
