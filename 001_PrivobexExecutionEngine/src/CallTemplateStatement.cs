/*
 * Describes a call to a template identified by a qualified name. Input arguments map names to
 * value expressions, and output arguments map names to variables that receive results. Missing
 * argument dictionaries become empty ones, exposed through the engine's read-only dictionary type.
 * Writing produces "call" and the full name, followed by a list of inputs and then outputs, or by
 * "()" when both are empty. Execution is passed to the executor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Executes a named template.
    /// </summary>
    public sealed class CallTemplateStatement : Statement
    {
        public CallTemplateStatement(QualifiedName qualifiedTemplateName, IDictionary<string, string> arguments, IDictionary<string, RuntimeVariableName> outArguments)
        {
            if (qualifiedTemplateName == null)
                throw new ArgumentNullException(nameof(qualifiedTemplateName));

            this.QualifiedTemplateName = qualifiedTemplateName;
            // A null dictionary is replaced by an empty one, so Arguments and OutArguments are
            // never null and the write path can test Count directly.
            this.Arguments = new Privobex.ExecutionEngine.Collections.ReadOnlyDictionary<string, string>(arguments ?? new Dictionary<string, string>());
            this.OutArguments = new Privobex.ExecutionEngine.Collections.ReadOnlyDictionary<string, Privobex.ExecutionEngine.RuntimeVariableName>(outArguments ?? new Dictionary<string, RuntimeVariableName>());
        }
        public CallTemplateStatement(QualifiedName qualifiedTemplateName, IDictionary<string, string> arguments)
            : this(qualifiedTemplateName, arguments, null)
        {
        }
        public CallTemplateStatement(QualifiedName qualifiedTemplateName)
            : this(qualifiedTemplateName, null, null)
        {
        }
        /// <summary>
        /// Obsolete with the error flag set, so any code that calls these string overloads fails to
        /// compile; they parse the name with QualifiedName.Parse.
        /// </summary>
        [Obsolete("Use QualifiedName constructor", true)]
        public CallTemplateStatement(string templateName, IDictionary<string, string> arguments, IDictionary<string, RuntimeVariableName> outArguments)
            : this(QualifiedName.Parse(templateName), arguments, outArguments)
        {
        }
        [Obsolete("Use QualifiedName constructor", true)]
        public CallTemplateStatement(string templateName, IDictionary<string, string> arguments)
            : this(templateName, arguments, null)
        {
        }
        [Obsolete("Use QualifiedName constructor", true)]
        public CallTemplateStatement(string templateName)
            : this(templateName, null, null)
        {
        }

        /// <summary>
        /// Using this property is also a compile error; it returns the full name of
        /// QualifiedTemplateName.
        /// </summary>
        [Obsolete("Use QualifiedTemplateName", true)]
        public string TemplateName => QualifiedTemplateName.FullName;
        public QualifiedName QualifiedTemplateName { get; }
        public Privobex.ExecutionEngine.Collections.ReadOnlyDictionary<string, string> Arguments { get; }
        public Privobex.ExecutionEngine.Collections.ReadOnlyDictionary<string, Privobex.ExecutionEngine.RuntimeVariableName> OutArguments { get; }

        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            writer.BeginStatement();
            writer.Write("call ");
            writer.Write(this.QualifiedTemplateName.FullName);

            if (this.Arguments.Count > 0 || this.OutArguments.Count > 0)
            {
                // isFirst suppresses the comma only before the very first item across both loops,
                // so inputs and outputs form one comma-separated list.
                bool isFirst = true;

                writer.EnterCallList();

                foreach (var arg in this.Arguments)
                {
                    if (!isFirst)
                        writer.Write(',');
                    else
                        isFirst = false;

                    writer.WriteCallArgument(arg.Key, arg.Value);
                }

                // Outputs always follow all inputs: two inputs and one output give input, comma,
                // input, comma, output.
                foreach (var arg in this.OutArguments)
                {
                    if (!isFirst)
                        writer.Write(',');
                    else
                        isFirst = false;

                    // The receiving variable is written in its string form.
                    writer.WriteOutArgument(arg.Key, arg.Value.ToString());
                }

                writer.ExitCallList();
            }
            else
            {
                // With no arguments of either kind the call still gets empty parentheses.
                writer.Write("()");
            }

            writer.EndStatement();
        }
        internal override System.Threading.Tasks.Task ExecuteAsync(Executer.ExecuterThread executer)
        {
            return executer.ExecuteAsync(this);
        }
    }
}
