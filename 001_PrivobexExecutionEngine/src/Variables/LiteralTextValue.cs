/*
 * Represents fixed text that evaluates to itself. It has two writers. WriteOuter escapes only what
 * matters in top-level text, while WriteInner, used inside arrays, maps, function arguments and $(
 * ... ), also escapes separators, closing parentheses and control characters. Escaping adds a
 * backtick prefix, and a leading character that could start another construct is escaped as well.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Variables
{
    /// <summary>
    /// Represents a literal value in text that is not subject to evaluation.
    /// </summary>
    public sealed class LiteralTextValue : TextValueFragment
    {
        /// <summary>
        /// A shared empty literal; Text and Quoted are read-only, so one instance can be reused.
        /// </summary>
        internal static readonly LiteralTextValue Empty = new LiteralTextValue(string.Empty);

        /// <summary>
        /// Initializes a new instance of the <see cref="LiteralTextValue"/> class.
        /// </summary>
        /// <param name="text">The text value.</param>
        public LiteralTextValue(string text) 
            : this(text, false)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="LiteralTextValue"/> class.
        /// </summary>
        /// <param name="text">The text value.</param>
        /// <param name="quoted">A value indicating whether the text is quoted.</param>
        public LiteralTextValue(string text, bool quoted)
        {
            // Null text is stored as empty, so Text is never null and evaluation yields an empty
            // string rather than null.
            this.Text = text ?? string.Empty;
            this.Quoted = quoted;
        }

        /// <summary>
        /// Gets the text value.
        /// </summary>
        public string Text { get; }
        /// <summary>
        /// Gets a value indicating whether the text is quoted.
        /// </summary>
        public bool Quoted { get; }

        /// <summary>
        /// Returns a string representation of this object.
        /// </summary>
        /// <returns>String representation.</returns>
        public override string ToString() => this.Text;
        internal override ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context) => new ValueTask<RuntimeValue>(this.Text);
        internal override void WriteOuter(TextWriter writer)
        {
            // Backtick and dollar get a backtick prefix, so a$b is written a`$b and a`b is written
            // a``b.
            var escapedText = Regex.Replace(this.Text, @"[$`]", m => '`' + m.Value);

            // Empty text writes nothing. A leading @ or % would read like the start of an array or
            // map, which are written as @( and %(, so @x is written `@x.
            if (escapedText.Length > 0)
            {
                // prefix first character with an escape if it would otherwise be a variable identifier or quote literal
                if (escapedText[0] == '@' || escapedText[0] == '%')
                    writer.Write('`');

                writer.Write(escapedText);
            }
        }
        internal override void WriteInner(TextWriter writer)
        {
            // Inside lists, argument lists and $( ... ) a comma would split the item and a closing
            // parenthesis would end it, so both are escaped along with $ and backtick. CR, LF,
            // backspace and tab become `r, `n, `b and `t. For example a,b) is written a`,b`), and
            // a line break becomes `n.
            var escapedText = Regex.Replace(this.Text, @"[\r\n\b\t$)`,]", m =>
            {
                switch (m.Value[0])
                {
                    case '\r': return @"`r";
                    case '\n': return @"`n";
                    case '\b': return "`b";
                    case '\t': return @"`t";
                    default: return '`' + m.Value;
                }
            });

            // Here a leading single or double quote is escaped too, in addition to @ and %.
            if (escapedText.Length > 0)
            {
                // prefix first character with an escape if it would otherwise be a variable identifier or quote literal
                if (escapedText[0] == '@' || escapedText[0] == '%' || escapedText[0] == '\'' || escapedText[0] == '"')
                    writer.Write('`');

                writer.Write(escapedText);
            }
        }
    }
}
