/*
 * Carries an action's outcome back to the executer as a status plus an optional dictionary of
 * named string results. Every constructor funnels into the two-argument one, so a status-only
 * result has a null dictionary and a dictionary-only result reports Normal status.
 */
using System.Collections.Generic;

namespace Privobex.ExecutionEngine.Executer
{
    /// <summary>
    /// Represents the result of an action execution.
    /// </summary>
    public sealed class ActionExecutionResult
    {
        /// <summary>
        /// Initializes a new instance of the ActionExecutionResult type.
        /// </summary>
        /// <param name="targetStatus">Execution status of the target.</param>
        /// <param name="returnValues">Dictionary of return values.</param>
        public ActionExecutionResult(ExecutionStatus targetStatus, IDictionary<string, string> returnValues)
        {
            this.TargetStatus = targetStatus;
            // The dictionary is stored by reference, so later changes the caller makes to it show
            // through ReturnValues.
            this.ReturnValues = returnValues;
        }
        /// <summary>
        /// Initializes a new instance of the ActionExecutionResult type.
        /// </summary>
        /// <param name="targetStatus">Execution status of the target.</param>
        public ActionExecutionResult(ExecutionStatus targetStatus) : this(targetStatus, null) { }
        /// <summary>
        /// Initializes a new instance of the ActionExecutionResult type for a successful action completion (akin to a successful void return).
        /// </summary>
        /// <param name="returnValues">Dictionary of return values.</param>
        public ActionExecutionResult(IDictionary<string, string> returnValues) : this(ExecutionStatus.Normal, returnValues) { }
        /// <summary>
        /// Allows implict conversion from <see cref="ExecutionStatus"/> to <see cref="ActionExecutionResult"/>.
        /// </summary>
        /// <param name="status">Execution status.</param>
        public static implicit operator ActionExecutionResult(ExecutionStatus status)
        {
            // Lets an action return a bare status where a result is expected; the resulting
            // ReturnValues is null.
            return new ActionExecutionResult(status);
        }

        /// <summary>
        /// Gets the execution status of the target.
        /// </summary>
        public ExecutionStatus TargetStatus { get; }
        /// <summary>
        /// Gets a reference to a dictionary of return values, if any.
        /// </summary>
        public IDictionary<string, string> ReturnValues { get; }
    }
}
