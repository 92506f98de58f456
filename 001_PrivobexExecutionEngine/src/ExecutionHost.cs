/*
 * The contracts between the engine and the program that runs scripts. The caller hands an
 * IExecutionHostEnvironment to ExecuterThread; the engine calls it for actions, external contexts,
 * global variables and templates, variable evaluation and log scopes, passing an IExecuterContext
 * that reads the running thread. The optional interfaces at the end are checked by type.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Ordered by severity: a status above Warning is a failure, and Fault stops the thread.
    /// </summary>
    public enum ExecutionStatus
    {
        Normal,
        Warning,
        Error,
        Fault
    }

    public enum LogLevel
    {
        Debug,
        Information,
        Warning,
        Error
    }

    public interface IExecutionHostEnvironment
    {
        object DefaultExternalContext { get; }
        ActiveNamedScope CreateLogScope(ScopeIdentifier current, ActiveNamedScope parent);
        Task<ActionExecutionResult> ExecuteActionAsync(ActionStatement actionStatement, IExecuterContext context);
        /// <summary>
        /// Returns the context for a set-context or context-iteration block, or ExecuterThread.SkipToken to skip it.
        /// </summary>
        Task<object> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext);
        IVariableEvaluationContext GetVariableEvaluationContext(IExecuterContext context);
        Task<NamedTemplate> TryGetGlobalTemplateAsync(string templateName, IExecuterContext context);
        Task<IRuntimeVariable> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context);
    }

    public interface IExecuterContext
    {
        object ExternalContext { get; }
        CancellationToken CancellationToken { get; }
        ExecutionStatus ExecutionStatus { get; }
        ActiveNamedScope LogScope { get; }
        bool HasErrorHandler { get; }
        Statement CurrentStatement { get; }
        RuntimeValue? GetVariableValue(RuntimeVariableName variableName);
        Task<RuntimeValue?> GetVariableValueAsync(RuntimeVariableName variableName);
        void SetVariableValue(RuntimeVariableName variableName, RuntimeValue variableValue);
        Task SetVariableValueAsync(RuntimeVariableName variableName, RuntimeValue variableValue);
        IEnumerable<ScopedStatementBlock> GetContainingScopes();
        IEnumerable<IRuntimeVariable> GetExecutionVariables();
        void SetReportProgressDelegate(Func<StatementProgress> getProgress);
    }

    /// <summary>
    /// Resolves variables and functions while an expression is evaluated; a null result means
    /// the name is unknown.
    /// </summary>
    public interface IVariableEvaluationContext
    {
        RuntimeValue? TryGetVariableValue(RuntimeVariableName variableName);
        RuntimeValue? TryEvaluateFunction(RuntimeVariableName functionName, IList<RuntimeValue> arguments);
        Task<RuntimeValue?> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IList<RuntimeValue> arguments);
    }

    public interface IHasNamespacedTemplates
    {
        Task<NamedTemplate> TryGetGlobalTemplateAsync(QualifiedName templateName, IExecuterContext context);
    }

    public interface IEnterExitBlockNotify
    {
        void EnterBlock(ScopedStatementBlock block);
        void ExitBlock(ScopedStatementBlock block);
    }

    public interface IExtendedContextSetter
    {
        Task<object> GetExternalContextAsync(ScopedStatementBlock block, IExecuterContext context);
    }

    /// <summary>
    /// Progress of the running statement as GetDetailedStatus reports it.
    /// </summary>
    public readonly struct StatementProgress
    {
        public StatementProgress(int? percentComplete, string message, bool indeterminate = false)
        {
            this.PercentComplete = percentComplete;
            this.Message = message;
            this.Indeterminate = indeterminate;
        }

        public int? PercentComplete { get; }
        public string Message { get; }
        public bool Indeterminate { get; }
    }

    /// <summary>
    /// A failure of the running script. A fail-fast failure cannot be caught by try or retried; a
    /// message, when given, is logged.
    /// </summary>
    public class ExecutionFailureException : Exception
    {
        public ExecutionFailureException() : this(false, null) { }
        public ExecutionFailureException(bool failFast) : this(failFast, null) { }
        public ExecutionFailureException(string message) : this(false, message) { }
        public ExecutionFailureException(bool failFast, string message)
            : base(message ?? "Execution failed.")
        {
            this.FailFast = failFast;
            this.LogMessage = message != null;
        }

        protected ExecutionFailureException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

        public bool FailFast { get; }
        public bool LogMessage { get; }
    }
}
