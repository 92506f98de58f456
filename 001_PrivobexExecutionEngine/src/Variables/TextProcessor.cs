/*
 * Reads script text into TextValueFragments. Text is literal except for these forms: a backtick
 * escapes the next character (`n, `r, `t and `b give control characters); $name, ${any name},
 * @name and %name are variables; $name(a, b) calls a function; $( expression ) evaluates its
 * contents; @(a, b) is an array and %(key: value, ...) a map; a list or map value takes [index]
 * and a map takes .key. @ and % start a construct only at the start of a fragment. Reading stops
 * before any of the given delimiters, which stay in the reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Collections;
using Privobex.ExecutionEngine.Parser;

namespace Privobex.ExecutionEngine.Variables
{
    internal sealed class TextProcessor
    {
        private readonly RewindableReader reader;
        private readonly bool topLevel;
        private readonly char[] delimiters;
        /// <summary>
        /// Gets every character taken through Read plus the text of nested item processors, less
        /// any character given back by Unread; Peek never adds to it.
        /// </summary>
        private readonly StringBuilder original = new StringBuilder();
        /// <summary>
        /// Set once a delimiter or the end of input is reached; after that ReadNext only returns
        /// null.
        /// </summary>
        private bool done;

        /// <param name="topLevel">False for an item of a list or argument list, where a leading quote starts quoted text.</param>
        public TextProcessor(RewindableReader reader, bool topLevel, params char[] delimiters)
        {
            this.reader = reader ?? throw new ArgumentNullException(nameof(reader));
            this.topLevel = topLevel;
            this.delimiters = delimiters ?? new char[0];
        }

        /// <summary>
        /// The text consumed so far, as it was written.
        /// </summary>
        public string GetOriginalString() => this.original.ToString();

        /// <summary>
        /// Returns one fragment per call and null when finished: either a run of literal text or
        /// one construct with its postfixes. For "a$b" the first call stops before $ and returns
        /// literal "a", the second returns $b, the third null.
        /// </summary>
        public TextValueFragment ReadNext()
        {
            if (this.done)
                return null;

            var literal = new StringBuilder();
            // A quote counts only as the very first character this processor reads; text after the
            // closing quote is read by later calls as plain literal, so 'x' y gives quoted "x"
            // then " y".
            if (!this.topLevel && this.original.Length == 0 && (this.Peek() == '\'' || this.Peek() == '"'))
                return this.ReadQuoted();

            while (true)
            {
                int c = this.Peek();
                // The delimiter is only peeked, so it stays in the reader for the caller's Expect.
                if (c < 0 || this.delimiters.Contains((char)c))
                {
                    this.done = true;
                    break;
                }

                if (c == '`')
                {
                    this.Read();
                    // The escaped character is taken even when it is a delimiter or sigil, so `,
                    // inside a list and `$ give a plain comma and dollar sign.
                    int e = this.Read();
                    if (e < 0)
                        throw new FormatException("Unterminated escape sequence.");
                    literal.Append(e == 'n' ? '\n' : e == 'r' ? '\r' : e == 't' ? '\t' : e == 'b' ? '\b' : (char)e);
                    continue;
                }

                // Because literal is empty at the start of each call, @ or % right after a
                // construct starts a new one: in "$x@y" @y is a variable, while in "a@y" it is
                // text.
                if (c == '$' || (literal.Length == 0 && (c == '@' || c == '%')))
                {
                    // Return the pending literal first; the sigil is still unread and is handled
                    // by the next call.
                    if (literal.Length > 0)
                        break;

                    var fragment = this.TryReadConstruct();
                    // On null the sigil has been put back, and the line below reads it again as
                    // literal text.
                    if (fragment != null)
                        return fragment;
                }

                literal.Append((char)this.Read());
            }

            return literal.Length > 0 ? new LiteralTextValue(literal.ToString()) : null;
        }

        private TextValueFragment TryReadConstruct()
        {
            var sigil = (char)this.Read();
            var type = RuntimeVariableName.GetType(sigil).Value;
            int next = this.Peek();
            TextValueFragment fragment;

            if (next == '(')
            {
                this.Read();
                if (type == RuntimeValueType.Vector)
                    return this.ReadPostfix(new ArrayTextValue(this.ReadList()));
                if (type == RuntimeValueType.Map)
                    return this.ReadPostfix(new MapTextValue(this.ReadMap()));

                // $( ... ) contents are read as a single item, so quoting and trailing-space
                // trimming apply as in a list.
                var expression = this.ReadItem(')');
                this.Expect(')');
                fragment = new EvaluatedTextValue(expression);
            }
            else if (next == '{')
            {
                this.Read();
                var name = new StringBuilder();
                int c;
                // The braced name is taken verbatim up to the first }, with no escapes, so spaces
                // and other characters are kept.
                while ((c = this.Read()) != '}')
                {
                    if (c < 0)
                        throw new FormatException("Expected }.");
                    name.Append((char)c);
                }

                fragment = new VariableTextValue(new RuntimeVariableName(name.ToString(), type));
            }
            else if (next >= 0 && RuntimeVariableName.IsLegalBasicVariableCharacter((char)next))
            {
                var name = new StringBuilder();
                while (this.Peek() >= 0 && RuntimeVariableName.IsLegalBasicVariableCharacter((char)this.Peek()))
                    name.Append((char)this.Read());

                var variableName = new RuntimeVariableName(name.ToString(), type);
                // A call needs ( directly after the name; "$f (x)" is the variable $f followed by
                // text.
                if (this.Peek() == '(')
                {
                    this.Read();
                    fragment = new FunctionTextValue(variableName, this.ReadList());
                }
                else
                {
                    fragment = new VariableTextValue(variableName);
                }
            }
            else
            {
                // not a construct: the sigil is plain text
                this.Unread(sigil);
                return null;
            }

            return this.ReadPostfix(fragment);
        }
        /// <summary>
        /// Loops so postfixes chain, as in %m.a[0]. A fragment without IEvaluatedValue has a null
        /// Type, which allows [ but not .; a fragment whose Type is Scalar leaves both as text.
        /// </summary>
        private TextValueFragment ReadPostfix(TextValueFragment fragment)
        {
            while (true)
            {
                var type = (fragment as IEvaluatedValue)?.Type;
                if (this.Peek() == '[' && type != RuntimeValueType.Scalar)
                {
                    this.Read();
                    var index = this.ReadItem(']');
                    this.Expect(']');
                    fragment = new IndexedTextValue(fragment, index);
                }
                else if (this.Peek() == '.' && type == RuntimeValueType.Map)
                {
                    this.Read();
                    var key = new StringBuilder();
                    while (this.Peek() >= 0 && RuntimeVariableName.IsLegalBasicVariableCharacter((char)this.Peek()))
                        key.Append((char)this.Read());

                    // A dot with no name character after it is given back as text, so a
                    // sentence-ending period after %m is kept.
                    if (key.Length == 0)
                    {
                        this.Unread('.');
                        return fragment;
                    }

                    fragment = new MapKeyTextValue(fragment, key.ToString());
                }
                else
                {
                    return fragment;
                }
            }
        }
        /// <summary>
        /// Called after ( has been consumed and consumes the closing ). "()" gives no items, while
        /// "(a,)" gives a last item of LiteralTextValue.Empty.
        /// </summary>
        private List<TextValueFragment> ReadList()
        {
            var items = new List<TextValueFragment>();
            this.SkipSpaces();
            if (this.Peek() == ')')
            {
                this.Read();
                return items;
            }

            while (true)
            {
                items.Add(this.ReadItem(',', ')'));
                if (this.Expect(',', ')') == ')')
                    return items;
            }
        }
        private Dictionary<string, TextValueFragment> ReadMap()
        {
            // Keys are trimmed and compared case-insensitively, so a repeated key such as A and a
            // keeps only the later value.
            var items = new Dictionary<string, TextValueFragment>(StringComparer.OrdinalIgnoreCase);
            while (true)
            {
                this.SkipSpaces();
                if (this.Peek() == ')')
                {
                    this.Read();
                    return items;
                }

                var key = new StringBuilder();
                int c;
                // The key is read raw up to the colon, without escapes or quotes; reaching ) or
                // the end first is an error.
                while ((c = this.Read()) != ':')
                {
                    if (c < 0 || c == ')')
                        throw new FormatException("Expected : after map key.");
                    key.Append((char)c);
                }

                items[key.ToString().Trim()] = this.ReadItem(',', ')');
                // After a comma the loop skips spaces and accepts ), so a trailing comma is
                // allowed.
                if (this.Expect(',', ')') == ')')
                    return items;
            }
        }
        private TextValueFragment ReadItem(params char[] stops)
        {
            this.SkipSpaces();
            // The nested processor shares the reader and stops at the stop characters, leaving
            // them for this processor's Expect.
            var processor = new TextProcessor(this.reader, false, stops);
            var parts = new List<TextValueFragment>();
            try
            {
                TextValueFragment part;
                while ((part = processor.ReadNext()) != null)
                    parts.Add(part);
            }
            finally
            {
                // Done in finally so the consumed text is kept even when the item throws.
                this.original.Append(processor.GetOriginalString());
            }

            // Only an unquoted last literal is trimmed: "a , b" gives "a", a quoted ' a ' keeps
            // its spaces, and a literal that is all spaces is dropped, so "$x ," becomes just $x.
            if (parts.Count > 0 && parts[^1] is LiteralTextValue last && !last.Quoted)
            {
                var trimmed = last.Text.TrimEnd(' ', '\t');
                parts[^1] = new LiteralTextValue(trimmed);
                if (trimmed.Length == 0)
                    parts.RemoveAt(parts.Count - 1);
            }

            return Combine(parts);
        }
        /// <summary>
        /// Reads to the next identical quote with no escapes inside; the other kind of quote is
        /// ordinary text.
        /// </summary>
        private TextValueFragment ReadQuoted()
        {
            var quote = this.Read();
            var text = new StringBuilder();
            int c;
            while ((c = this.Read()) != quote)
            {
                if (c < 0)
                    throw new FormatException("Unterminated string.");
                text.Append((char)c);
            }

            return new LiteralTextValue(text.ToString(), true);
        }
        /// <summary>
        /// One part is returned as is, keeping its own type, so a lone %m item stays a map instead
        /// of a compound.
        /// </summary>
        internal static TextValueFragment Combine(IList<TextValueFragment> parts)
        {
            if (parts.Count == 0)
                return LiteralTextValue.Empty;
            if (parts.Count == 1)
                return parts[0];

            try
            {
                return new CompoundTextValue(parts);
            }
            catch (ArgumentException ex)
            {
                // Turned into FormatException so parse callers catch a single exception type.
                throw new FormatException(ex.Message);
            }
        }

        private char Expect(params char[] expected)
        {
            int c = this.Read();
            if (c < 0 || !expected.Contains((char)c))
                throw new FormatException("Expected " + string.Join(" or ", expected) + ".");
            return (char)c;
        }
        private void SkipSpaces()
        {
            while (this.Peek() == ' ' || this.Peek() == '\t')
                this.Read();
        }
        private int Peek()
        {
            // Peek is a read followed by an unread, so it leaves original unchanged.
            int c = this.reader.Read();
            if (c >= 0)
                this.reader.Unread((char)c);
            return c;
        }
        private int Read()
        {
            int c = this.reader.Read();
            if (c >= 0)
                this.original.Append((char)c);
            return c;
        }
        private void Unread(char c)
        {
            this.reader.Unread(c);
            // Only called right after reading the same character, so dropping the last recorded
            // character keeps original in step with the reader.
            this.original.Length--;
        }
    }

    /// <summary>
    /// Script text parsed into fragments; Value is the single fragment, or the compound of all of
    /// them.
    /// </summary>
    public sealed class ProcessedString
    {
        private ProcessedString(List<TextValueFragment> values)
        {
            // Values keeps each fragment separately, while Value is their combination as one
            // fragment.
            this.Values = values.ToReadOnlyArray();
            this.Value = TextProcessor.Combine(values);
        }

        public ReadOnlyArray<TextValueFragment> Values { get; }
        public TextValueFragment Value { get; }

        /// <exception cref="FormatException">The text is not a valid expression.</exception>
        public static ProcessedString Parse(string text)
        {
            // Top level with no delimiters, so the whole text is read and a leading quote is plain
            // text; null or empty text leaves Values empty and Value equal to
            // LiteralTextValue.Empty.
            var processor = new TextProcessor(new RewindableReader(new StringReader(text ?? string.Empty)), true);
            var values = new List<TextValueFragment>();
            TextValueFragment value;
            while ((value = processor.ReadNext()) != null)
                values.Add(value);

            return new ProcessedString(values);
        }

        public ValueTask<RuntimeValue> EvaluateValueAsync(IVariableEvaluationContext context) => this.Value.EvaluateAsync(context);
        public Task AssignMemberAsync(RuntimeValue value, IVariableEvaluationContext context)
        {
            // Assignment works only when the combined fragment implements IMemberAssignableValue;
            // a plain variable or literal throws.
            if (this.Value is IMemberAssignableValue assignable)
                return assignable.AssignMemberAsync(value, context);

            throw new InvalidOperationException($"{this} cannot be assigned to.");
        }
        public override string ToString()
        {
            var writer = new StringWriter();
            this.Value.WriteOuter(writer);
            return writer.ToString();
        }
    }
}
