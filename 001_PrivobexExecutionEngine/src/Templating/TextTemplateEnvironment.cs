/*
 * What a text template runs against: its variables, an optional lookup for global variables and
 * functions, the external context, and where its log messages go.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Templating
{
    /// <summary>
    /// Local Variables take precedence over GetGlobalVariable, and all delegate properties may be
    /// left null, in which case lookups and calls through the context report nothing found.
    /// </summary>
    public sealed class TextTemplateEnvironment
    {
        public IDictionary<RuntimeVariableName, RuntimeValue> Variables { get; } = new Dictionary<RuntimeVariableName, RuntimeValue>();
        public Func<RuntimeVariableName, IList<RuntimeValue>, RuntimeValue?> EvaluateFunction { get; set; }
        public Func<RuntimeVariableName, IRuntimeVariable> GetGlobalVariable { get; set; }
        public Action<LogLevel, string> Log { get; set; }
        public object ExternalContext { get; set; }

        /// <summary>
        /// Each call wraps this environment rather than copying it, so later changes to Variables
        /// or to the delegates are seen by contexts already handed out.
        /// </summary>
        internal IVariableEvaluationContext GetVariableContext() => new VariableContext(this);

        private sealed class VariableContext : IVariableEvaluationContext
        {
            private readonly TextTemplateEnvironment environment;
            public VariableContext(TextTemplateEnvironment environment) => this.environment = environment;

            public RuntimeValue? TryGetVariableValue(RuntimeVariableName variableName)
            {
                // A name present in Variables hides any global of the same name; otherwise the
                // result is null when GetGlobalVariable is unset or returns null.
                if (this.environment.Variables.TryGetValue(variableName, out var value))
                    return value;
                return this.environment.GetGlobalVariable?.Invoke(variableName)?.GetValue();
            }
            /// <summary>
            /// Null when EvaluateFunction is unset, which callers read as an unknown function.
            /// </summary>
            public RuntimeValue? TryEvaluateFunction(RuntimeVariableName functionName, IList<RuntimeValue> arguments) => this.environment.EvaluateFunction?.Invoke(functionName, arguments);
            /// <summary>
            /// The function delegate is synchronous, so the async form just wraps its result in a
            /// completed task.
            /// </summary>
            public Task<RuntimeValue?> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IList<RuntimeValue> arguments) => Task.FromResult(this.TryEvaluateFunction(functionName, arguments));
        }
    }
}
