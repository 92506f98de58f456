/*
 * Declares a global variable, with an optional initial value expression, and leaves its effect to
 * the executor. Validation accepts it only in the top-level scope, and only when every statement
 * before it in that scope is also a global declaration. Writing emits "global" and the name,
 * adding " = value" only when a value is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Declares a runtime variable ans makes it global to the execution instance.
    /// </summary>
    public sealed class DeclareGlobalStatement : Statement
    {
        public DeclareGlobalStatement(RuntimeVariableName variableName)
            : this(variableName, null)
        {
        }
        public DeclareGlobalStatement(RuntimeVariableName variableName, string variableValue)
        {
            if (variableName == null)
                throw new ArgumentNullException(nameof(variableName));

            this.VariableName = variableName;
            // The value may be null; null and empty both mean no initializer.
            this.VariableValue = variableValue;
        }
        public DeclareGlobalStatement(string variableName)
            : this(variableName, null)
        {
        }
        /// <summary>
        /// The string overloads parse the name with RuntimeVariableName.Parse before delegating.
        /// </summary>
        public DeclareGlobalStatement(string variableName, string variableValue)
            : this(RuntimeVariableName.Parse(variableName), variableValue)
        {
        }

        /// <summary>
        /// Gets a <see cref="RuntimeVariableName"/> representing the name of the global variable.
        /// </summary>
        public RuntimeVariableName VariableName { get; }
        /// <summary>
        /// Gets an expression representing the value of the global variable.
        /// </summary>
        public string VariableValue { get; }

        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            writer.BeginStatement();
            writer.Write("global ");
            writer.Write(this.VariableName.ToString());
            // An empty value is treated like null, so both write the bare declaration with no
            // equals sign.
            if (!string.IsNullOrEmpty(this.VariableValue))
            {
                writer.Write(" = ");
                writer.WriteLiteral(this.VariableValue, ';');
            }
            writer.EndStatement();
        }
        internal override System.Threading.Tasks.Task ExecuteAsync(Executer.ExecuterThread executer)
        {
            return executer.ExecuteAsync(this);
        }

        internal override IEnumerable<ScriptErrorInfo> ValidateInternal(ScriptTraversalContext context)
        {
            // A non-null ParentContext means the statement sits inside a nested scope such as a
            // loop or conditional body. Otherwise the statements before this one, found by
            // reference, must all be declarations. For a scope of global a, set b, global c, the
            // check passes for a but fails for c because set b comes first.
            if (context.ParentContext != null || context.Scope.Statements.TakeWhile(s => !ReferenceEquals(s, this)).Any(s => !(s is DeclareGlobalStatement)))
                return new[] { new ScriptErrorInfo(ScriptErrorLevel.Error, "\"global\" keywords are only valid at the beginning of a script.", this.LineNumber) };

            return Enumerable.Empty<ScriptErrorInfo>();
        }
    }
}
