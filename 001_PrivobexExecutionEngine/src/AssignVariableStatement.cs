/*
 * Models a "set" statement that stores a value expression into a variable or into an assignable
 * member. The target is kept as text. One constructor renders a RuntimeVariableName to that text,
 * and the other accepts any text that ProcessedString parses to a variable or member-assignable
 * value. VariableName parses the text again on each access.
 */
using System;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Assigns a value to a runtime variable or variable member.
    /// </summary>
    public sealed class AssignVariableStatement : Statement
    {
        public AssignVariableStatement(RuntimeVariableName variableName, string variableValue)
        {
            if (variableName == null)
                throw new ArgumentNullException(nameof(variableName));

            this.TargetExpression = variableName.ToString();
            // A null value expression becomes an empty string, so VariableValue is never null.
            this.VariableValue = variableValue ?? string.Empty;
        }

        public AssignVariableStatement(string targetExpression, string variableValue)
        {
            // Empty text is rejected with ArgumentNullException, the same as null.
            if (string.IsNullOrEmpty(targetExpression))
                throw new ArgumentNullException(nameof(targetExpression));

            var processed = ProcessedString.Parse(targetExpression);
            // The whole target must parse to a variable reference or to a value that supports
            // member assignment; any other parse result throws ArgumentException.
            if (!(processed.Value is VariableTextValue) && !(processed.Value is IMemberAssignableValue))
                throw new ArgumentException("Invalid assignment target expression.");

            this.TargetExpression = targetExpression;
            this.VariableValue = variableValue ?? string.Empty;
        }

        /// <summary>
        /// Gets the target expression.
        /// </summary>
        public string TargetExpression { get; }
        /// <summary>
        /// Gets the variable name.
        /// This is null if TargetExpression is not simply the variable name.
        /// </summary>
        public RuntimeVariableName VariableName => (ProcessedString.Parse(this.TargetExpression).Value as VariableTextValue)?.VariableName;
        /// <summary>
        /// Gets the value expression.
        /// </summary>
        public string VariableValue { get; }

        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            writer.BeginStatement();
            writer.Write("set ");
            // WriteAssignment receives the target and value as separate parts after the set
            // keyword.
            writer.WriteAssignment(this.TargetExpression, this.VariableValue);
            writer.EndStatement();
        }

        internal override System.Threading.Tasks.Task ExecuteAsync(Executer.ExecuterThread executer)
        {
            return executer.ExecuteAsync(this);
        }
    }
}
