/*
 * A call to an action that the host runs: a name, optionally in a namespace (ns::Name), an
 * optional positional argument, named arguments (name: value) and out arguments that bind an
 * output of the action to a variable (name => $var). The engine hands the statement to the host's
 * ExecuteActionAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Collections;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// An immutable action call: the constructor copies every input, so later changes to the
    /// caller's collections do not reach the statement, and WriteInternal turns it back into script
    /// text.
    /// </summary>
    public sealed class ActionStatement : Statement
    {
        public ActionStatement(QualifiedName actionName, IDictionary<string, string> arguments, IEnumerable<string> positionalArguments = null, IDictionary<string, RuntimeVariableName> outArguments = null)
        {
            // A missing action name fails at once; every other input may be null and then becomes
            // an empty collection.
            this.ActionName = actionName ?? throw new ArgumentNullException(nameof(actionName));
            // Copies the named arguments into a dictionary that ignores case, so Path and path
            // find the same entry; two keys that differ only in case make the Dictionary
            // constructor throw ArgumentException.
            this.Arguments = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(arguments ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase));
            // Null entries are dropped before the copy, so PositionalArguments[0] is the first
            // non-null value given.
            this.PositionalArguments = (positionalArguments ?? Enumerable.Empty<string>()).Where(a => a != null).ToReadOnlyArray();
            // Out arguments follow the same rule: a case-insensitive copy that throws on keys
            // differing only in case.
            this.OutArguments = new ReadOnlyDictionary<string, RuntimeVariableName>(new Dictionary<string, RuntimeVariableName>(outArguments ?? new Dictionary<string, RuntimeVariableName>(), StringComparer.OrdinalIgnoreCase));
        }

        public QualifiedName ActionName { get; }
        public ReadOnlyDictionary<string, string> Arguments { get; }
        public ReadOnlyArray<string> PositionalArguments { get; }
        public ReadOnlyDictionary<string, RuntimeVariableName> OutArguments { get; }

        /// <summary>
        /// Double dispatch: the executer thread picks its overload from the static type
        /// ActionStatement.
        /// </summary>
        internal override Task ExecuteAsync(ExecuterThread executer) => executer.ExecuteAsync(this);
        protected override void WriteInternal(ScriptWriter writer)
        {
            writer.BeginStatement();
            writer.Write(this.ActionName.FullName);
            // Only the first positional argument is written, after a space, and it is passed to
            // WriteLiteral together with '(', ',' and ';'.
            if (this.PositionalArguments.Count > 0)
            {
                writer.Write(' ');
                writer.WriteLiteral(this.PositionalArguments[0], '(', ',', ';');
            }

            if (this.Arguments.Count > 0 || this.OutArguments.Count > 0)
            {
                // the space keeps a positional $name from reading as a function call
                if (this.PositionalArguments.Count > 0)
                    writer.Write(' ');
                // Named arguments come first, then out arguments, each in its dictionary's
                // enumeration order, all inside one EnterCallList/ExitCallList pair.
                writer.EnterCallList();
                // Shared by both loops, so a separator goes before every item except the first
                // across both lists: one named and one out argument give two items and one comma.
                var isFirst = true;
                foreach (var arg in this.Arguments)
                {
                    if (!isFirst)
                        writer.Write(", ");
                    isFirst = false;
                    writer.WriteCallArgument(arg.Key, arg.Value);
                }
                foreach (var arg in this.OutArguments)
                {
                    if (!isFirst)
                        writer.Write(", ");
                    isFirst = false;
                    // ToString writes the variable with its sigil, and braces it when the name has
                    // characters other than letters, digits and underscore: a scalar named result
                    // gives $result, and one named my var gives ${my var}.
                    writer.WriteOutArgument(arg.Key, arg.Value.ToString());
                }
                writer.ExitCallList();
            }

            writer.EndStatement();
        }
    }

    /// <summary>
    /// A name with an optional namespace, written ns::Name.
    /// </summary>
    public sealed class QualifiedName
    {
        public QualifiedName(string name, string @namespace = null)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            this.Name = name;
            // An empty namespace is stored as null, so FullName gives just the name, with no
            // leading ::.
            this.Namespace = string.IsNullOrEmpty(@namespace) ? null : @namespace;
        }

        public string Name { get; }
        public string Namespace { get; }
        public string FullName => this.Namespace == null ? this.Name : this.Namespace + "::" + this.Name;

        public static QualifiedName Parse(string s)
        {
            if (string.IsNullOrEmpty(s))
                throw new ArgumentNullException(nameof(s));

            // Splits at the first :: using ordinal comparison: a::b::c gives namespace a and name
            // b::c, and ::x gives no namespace and name x. x:: leaves an empty name, which the
            // constructor rejects.
            int index = s.IndexOf("::", StringComparison.Ordinal);
            return index < 0 ? new QualifiedName(s) : new QualifiedName(s.Substring(index + 2), s.Substring(0, index));
        }
        public override string ToString() => this.FullName;
    }

    /// <summary>
    /// A template declared with template Name&lt;$arg, $arg2 = default, out $result&gt; { ... } and
    /// run by call Name(arg: value, result => $var).
    /// </summary>
    public sealed class NamedTemplate
    {
        public NamedTemplate(string name, IEnumerable<TemplateArgumentInfo> parameters, ScopedStatementBlock body)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            this.Name = name;
            // Keyed by each parameter's name, ignoring case; two names that differ only in case
            // make ToDictionary throw ArgumentException. A null parameter list gives an empty set.
            this.Parameters = new ReadOnlyDictionary<string, TemplateArgumentInfo>((parameters ?? Enumerable.Empty<TemplateArgumentInfo>()).ToDictionary(p => p.Name.Name, StringComparer.OrdinalIgnoreCase));
            this.Body = body ?? throw new ArgumentNullException(nameof(body));
        }

        public string Name { get; }
        public ReadOnlyDictionary<string, TemplateArgumentInfo> Parameters { get; }
        public ScopedStatementBlock Body { get; }

        public void Write(ScriptWriter writer)
        {
            writer.EnsureBlankLine();
            writer.BeginStatement();
            writer.Write("template ");
            writer.Write(this.Name);
            if (this.Parameters.Count > 0)
            {
                writer.Write('<');
                var isFirst = true;
                foreach (var p in this.Parameters.Values)
                {
                    if (!isFirst)
                        writer.Write(", ");
                    isFirst = false;
                    // An out parameter is marked before its name, and a default value follows =
                    // and goes through WriteLiteral with ',' and '>'.
                    if (p.IsOut)
                        writer.Write("out ");
                    writer.Write(p.Name.ToString());
                    if (p.DefaultValue != null)
                    {
                        writer.Write(" = ");
                        writer.WriteLiteral(p.DefaultValue, ',', '>');
                    }
                }
                writer.Write('>');
            }
            writer.EnterBlock();
            this.Body.Write(writer);
            writer.ExitBlock();
        }
    }
}
