/*
 * Runs a compiled text template and returns the text it produces. ExecuteAsync wraps the script in
 * an anonymous block and hands it to an ExecuterThread, with this object as its host. The engine
 * then calls back into the IExecutionHostEnvironment members for actions, variables, logging and
 * templates. Each Append-Template action evaluates its first positional argument and appends the
 * result to a shared StringBuilder. ExecuteAsync returns that text once the run ends at Warning or
 * better. Variable lookups check the running executer's variables before the environment's.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Variables;

#nullable disable

namespace Privobex.ExecutionEngine.Templating
{
    public sealed class TextTemplateExecuter : IExecutionHostEnvironment
    {
        private readonly TextTemplateEnvironment environment;
        private readonly ScopedStatementBlock script;
        /// <summary>
        /// Collects text across all Append-Template actions. It is never cleared, so calling
        /// ExecuteAsync twice on one instance returns the output of both runs.
        /// </summary>
        private StringBuilder output = new StringBuilder();

        public TextTemplateExecuter(TextTemplateEnvironment environment, ScopedStatementBlock script)
        {
            this.environment = environment;
            this.script = script;
        }

        object IExecutionHostEnvironment.DefaultExternalContext => this.environment.ExternalContext;

        public async Task<string> ExecuteAsync()
        {
            var executer = new ExecuterThread(new AnonymousBlockStatement(this.script), this);
            var result = await executer.ExecuteAsync().ConfigureAwait(false);
            // Only statuses that order above Warning count as failure, so a run with warnings
            // still returns the collected output.
            if (result > ExecutionStatus.Warning)
                throw new ExecutionFailureException("Error evaluating template.");

            return this.output.ToString();
        }

        ActiveNamedScope IExecutionHostEnvironment.CreateLogScope(ScopeIdentifier current, ActiveNamedScope parent)
        {
            return new TemplateLogScope(current, parent, this.environment);
        }
        async Task<ActionExecutionResult> IExecutionHostEnvironment.ExecuteActionAsync(ActionStatement actionStatement, IExecuterContext context)
        {
            // Append-Template is the only action accepted; any other action stops template
            // evaluation with an exception.
            if (actionStatement.ActionName.FullName != "Append-Template")
                throw new ExecutionFailureException(true, "Statement not supported in template evaluation.");

            // A missing first argument is treated as an empty string. The argument is evaluated
            // against a TemplateVariableContext, so the running executer's variables take
            // precedence over the environment's.
            var value = await ProcessedString.Parse(actionStatement.PositionalArguments.FirstOrDefault() ?? string.Empty)
                .EvaluateValueAsync(new TemplateVariableContext(this.environment.GetVariableContext(), context))
                .ConfigureAwait(false);

            // A null string result appends nothing.
            this.output.Append(value.AsString() ?? string.Empty);
            return ExecutionStatus.Normal;
        }

        Task<object> IExecutionHostEnvironment.GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext)
        {
            // Templates cannot look up external contexts; every such request throws.
            throw new NotSupportedException();
        }

        IVariableEvaluationContext IExecutionHostEnvironment.GetVariableEvaluationContext(IExecuterContext context)
        {
            return new TemplateVariableContext(this.environment.GetVariableContext(), context);
        }

        Task<NamedTemplate> IExecutionHostEnvironment.TryGetGlobalTemplateAsync(string templateName, IExecuterContext context)
        {
            // Templates have no global named templates, so this lookup always reports none.
            return Task.FromResult<NamedTemplate>(null);
        }

        Task<IRuntimeVariable> IExecutionHostEnvironment.TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context)
        {
            // Global variables come from the environment's optional delegate; when it is unset,
            // the lookup yields null.
            return Task.FromResult(this.environment.GetGlobalVariable?.Invoke(variableName));
        }

        private sealed class TemplateLogScope : ActiveNamedScope
        {
            private readonly TextTemplateEnvironment env;

            public TemplateLogScope(ScopeIdentifier current, ActiveNamedScope parent, TextTemplateEnvironment env)
                : base(current, parent)
            {
                this.env = env;
            }
            /// <summary>
            /// Forwards log entries to the environment's Log delegate and drops them when no
            /// delegate is set.
            /// </summary>
            public override void Log(LogLevel level, string message)
            {
                env.Log?.Invoke(level, message);
            }
        }

        /// <summary>
        /// Layers the executer's current variables over the environment's evaluation context, which
        /// may be null.
        /// </summary>
        private sealed class TemplateVariableContext : IVariableEvaluationContext
        {
            private readonly IVariableEvaluationContext wrapped;
            private readonly IExecuterContext exec;
            public TemplateVariableContext(IVariableEvaluationContext wrapped, IExecuterContext exec)
            {
                this.wrapped = wrapped;
                this.exec = exec;
            }
            public RuntimeValue? TryEvaluateFunction(RuntimeVariableName functionName, System.Collections.Generic.IList<RuntimeValue> arguments)
            {
                // Blocks on the async version, because function evaluation is entirely delegated
                // to the wrapped context.
                return this.TryEvaluateFunctionAsync(functionName, arguments).GetAwaiter().GetResult();
            }
            public Task<RuntimeValue?> TryEvaluateFunctionAsync(RuntimeVariableName functionName, System.Collections.Generic.IList<RuntimeValue> arguments)
            {
                // With no wrapped context, every function is reported as not found by returning
                // null.
                return this.wrapped?.TryEvaluateFunctionAsync(functionName, arguments) ?? Task.FromResult<RuntimeValue?>(null);
            }
            public RuntimeValue? TryGetVariableValue(RuntimeVariableName variableName)
            {
                // The wrapped context is asked only when the executer returns null, so executer
                // variables shadow wrapped ones with the same name.
                return this.exec.GetVariableValue(variableName) ?? this.wrapped?.TryGetVariableValue(variableName);
            }
        }
    }
}
