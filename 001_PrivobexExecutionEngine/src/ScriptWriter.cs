/*
 * Writes a statement tree back as script text. Statements start on their own line at the current
 * indentation, end with a semicolon, and blocks are braces on their own lines indented by four
 * spaces. Literal values are written bare when the tokenizer reads them back unchanged, and are
 * otherwise quoted with " or ', or bounded by a >word> sentinel.
 */
using System;
using System.IO;
using System.Linq;

namespace Privobex.ExecutionEngine
{
    public sealed class ScriptWriter
    {
        private readonly TextWriter writer;
        private int depth;
        private bool atLineStart = true;
        // true at the start of the text and of a block, where no separating blank line is needed
        private bool atBlockStart = true;
        private bool lastLineBlank;

        public ScriptWriter(TextWriter writer)
        {
            this.writer = writer ?? throw new ArgumentNullException(nameof(writer));
        }

        public void Write(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            this.Indent();
            this.writer.Write(text);
        }
        public void Write(char c) => this.Write(c.ToString());
        public void BeginStatement()
        {
            this.NewLine();
            this.Indent();
        }
        public void EndStatement()
        {
            this.writer.Write(';');
            this.NewLine();
        }
        public void EnterBlock()
        {
            this.NewLine();
            this.Write("{");
            this.NewLine();
            this.depth++;
            this.atBlockStart = true;
        }
        public void ExitBlock()
        {
            this.NewLine();
            this.depth--;
            this.Write("}");
            this.NewLine();
        }
        public void EnsureBlankLine()
        {
            this.NewLine();
            if (!this.atBlockStart && !this.lastLineBlank)
            {
                this.writer.WriteLine();
                this.lastLineBlank = true;
            }
        }
        public void WriteComment(string comment)
        {
            foreach (var line in comment.Replace("\r", string.Empty).Split('\n'))
            {
                this.BeginStatement();
                this.Write("# " + line);
                this.NewLine();
            }
        }
        /// <summary>
        /// Writes a value that the tokenizer reads up to one of the terminators.
        /// </summary>
        public void WriteLiteral(string value, params char[] terminators)
        {
            value ??= string.Empty;
            bool bare = value.Length > 0
                && value.Trim() == value
                && value.IndexOfAny(terminators) < 0
                && value.IndexOfAny(new[] { '\n', '#' }) < 0
                && !value.StartsWith("/*") && !value.StartsWith("//")
                && "'\">".IndexOf(value[0]) < 0;

            if (bare)
                this.Write(value);
            else if (!value.Contains('\n') && !value.Contains('"'))
                this.Write("\"" + value + "\"");
            else if (!value.Contains('\n') && !value.Contains('\''))
                this.Write("'" + value + "'");
            else
            {
                var sentinel = ">>";
                for (int i = 0; value.Contains(sentinel); i++)
                    sentinel = ">" + i + ">";
                this.Write(sentinel + value + sentinel);
            }
        }
        public void WriteAssignment(string target, string value)
        {
            this.Write(target);
            this.Write(" = ");
            this.WriteLiteral(value, ';');
        }
        public void EnterCallList() => this.Write("(");
        public void ExitCallList() => this.Write(")");
        public void WriteCallArgument(string name, string value)
        {
            this.Write(name + ": ");
            this.WriteLiteral(value, ',', ')');
        }
        public void WriteOutArgument(string name, string variable) => this.Write(name + " => " + variable);

        private void Indent()
        {
            if (this.atLineStart)
            {
                this.writer.Write(new string(' ', this.depth * 4));
                this.atLineStart = false;
                this.atBlockStart = false;
                this.lastLineBlank = false;
            }
        }
        private void NewLine()
        {
            if (!this.atLineStart)
            {
                this.writer.WriteLine();
                this.atLineStart = true;
            }
        }
    }

    /// <summary>
    /// One scope met while walking a script, with the context that contains it.
    /// </summary>
    public sealed class ScriptTraversalContext
    {
        public ScriptTraversalContext(ScopedStatementBlock scope, ScriptTraversalContext parentContext)
        {
            this.Scope = scope ?? throw new ArgumentNullException(nameof(scope));
            this.ParentContext = parentContext;
        }
        public ScriptTraversalContext(NamedTemplate template, ScriptTraversalContext parentContext)
            : this(template?.Body, parentContext)
        {
            this.Template = template;
        }

        public ScopedStatementBlock Scope { get; }
        public ScriptTraversalContext ParentContext { get; }
        /// <summary>
        /// The template whose body this scope is, if any.
        /// </summary>
        public NamedTemplate Template { get; }
    }
}
