using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine.Executer
{
    /// <summary>
    /// One instance is stepped by a single ExecuteAsync loop; the volatile fields are the ones
    /// GetDetailedStatus reads, and a parent thread calls that method on its children.
    /// </summary>
    public sealed class ExecuterThread
    {
        /// <summary>
        /// The top of the stack is the innermost block; enumerating a Stack yields frames from top
        /// to bottom, which every innermost-first lookup in this class relies on (variables,
        /// templates, external context, error targets).
        /// </summary>
        private readonly Stack<ExecuterStackFrame> callStack = new Stack<ExecuterStackFrame>();
        /// <summary>
        /// Created by the public constructor and passed by reference to every child thread, so
        /// Cancel on any thread in the tree cancels all of them.
        /// </summary>
        private readonly CancellationTokenSource globalCancellationTokenSource;
        /// <summary>
        /// Exclusive lock tokens this thread holds, compared case-insensitively; PopAsync removes a
        /// token when its frame ends, and whatever is still listed when ExecuteAsync finishes is
        /// released or faulted there.
        /// </summary>
        private readonly HashSet<string> acquiredLockTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Volatile because GetDetailedStatus can read it while the thread is stepping, including
        /// when a parent builds its status tree from its children.
        /// </summary>
        private volatile Statement currentStatement;
        private readonly ScopedStatementBlock rootBlock;
        private ActiveNamedScope currentScope;
        /// <summary>
        /// Set while the thread waits on a lock or on awaited children, or by a host action through
        /// SetReportProgressDelegate; disposing any ExecuterContext of this thread clears it again.
        /// </summary>
        private volatile Func<StatementProgress> currentProgressReporter;
        /// <summary>
        /// Set just after a synchronous exclusive directive pushes its frame, or from the root
        /// frame of a child thread; ExecuteNextAsync checks it before the next statement, and
        /// EnterExclusiveLockAsync clears it after one acquisition attempt.
        /// </summary>
        private string enterLockToken; // used to store a token to exclusively enter during this execution
        /// <summary>
        /// Only the child constructor assigns it; top-level threads report a null title.
        /// </summary>
        private readonly string threadTitle;
        /// <summary>
        /// Templates visible from the parent thread's frames at the moment a child was created;
        /// null on top-level threads, which ResolveMethodAsync checks for.
        /// </summary>
        private readonly Dictionary<string, NamedTemplate> externalTemplates;
        /// <summary>
        /// Builds a top-level thread with its own supervisor, its own cancellation source, and a
        /// root log scope placed under parentLogScope.
        /// </summary>
        public ExecuterThread(AnonymousBlockStatement root, IExecutionHostEnvironment globalContext, ActiveNamedScope parentLogScope)
        {
            if (root == null)
                throw new ArgumentNullException(nameof(root));
            this.rootBlock = root.Body;

            this.HostEnvironment = globalContext ?? throw new ArgumentNullException(nameof(globalContext));
            this.Supervisor = new ExecuterSupervisor(this);
            this.RootLogScope = this.currentScope = this.Supervisor.GetOrCreateActiveLogScope(new ScopeIdentifier(this.ExecuterThreadIdentifier), parentLogScope);

            var rootContext = new ExecuterStackFrame(root.Body);
            // With one frame on the stack and alwaysEvaluate false, this push skips the host
            // notification, external context and description steps, none of which then create an
            // ExecuterContext; that matters because the cancellation source the context reads is
            // assigned only on the next line.
            this.PushAsync(rootContext).GetAwaiter().GetResult();

            this.globalCancellationTokenSource = new CancellationTokenSource();
        }
        /// <summary>
        /// Top-level thread whose root log scope has no parent scope.
        /// </summary>
        public ExecuterThread(AnonymousBlockStatement root, IExecutionHostEnvironment globalContext)
            : this(root, globalContext, null)
        {
        }
        /// <summary>
        /// Builds a child thread for an asynchronous execution directive; root is the directive's
        /// frame, which may carry an exclusive token and a timeout source.
        /// </summary>
        private ExecuterThread(ExecuterThread parent, ExecuterStackFrame root)
        {
            if (parent == null)
                throw new ArgumentNullException(nameof(parent));
            if (root == null)
                throw new ArgumentNullException(nameof(root));
            this.rootBlock = root.Block;

            this.HostEnvironment = parent.HostEnvironment;
            // The child takes the lock on its own first step in ExecuteNextAsync; the parent does
            // not take it on the child's behalf.
            this.enterLockToken = root.ExclusiveToken;
            this.Supervisor = parent.Supervisor;
            // The child logs under the scope the parent is in at this moment, at the same position
            // in the scope tree.
            this.RootLogScope = this.currentScope = this.Supervisor.GetOrCreateActiveLogScope(parent.currentScope.Current, parent.currentScope.Parent);
            this.globalCancellationTokenSource = parent.globalCancellationTokenSource;

            // capture outer variables and create them in the new context;
            // explicitly done this way (rather than iterate from parent
            // stack frame outside in) to avoid exception caused when
            // variable already exists
            foreach (var v in parent.callStack.SelectMany(f => f.EnumerateVariables()).GroupBy(v => v.Name, (a, v) => v.First()))
                root.CreateVariable(new ExecutionOnlyRuntimeVariable(v.Name, v.Value));

            // Templates are copied innermost frame first, so where two frames define the same name
            // the innermost definition wins; frames the parent pushes afterwards are not seen by
            // the child.
            this.externalTemplates = new Dictionary<string, NamedTemplate>(StringComparer.OrdinalIgnoreCase);
            foreach (var frame in parent.callStack)
            {
                foreach (var template in frame.Block.Templates.Values)
                {
                    if (!this.externalTemplates.ContainsKey(template.Name))
                        this.externalTemplates.Add(template.Name, template);
                }
            }

            // alwaysEvaluate forces the enter notification, external context and description
            // handling even though this is the only frame, unlike the root of a top-level thread.
            this.PushAsync(root, true).GetAwaiter().GetResult();

            // The title is the nearest non-empty local scope name found walking up from the
            // child's current scope, stopping before the parent's root scope; if the directive
            // pushed a described scope, its name is used, otherwise an ancestor's, or none.
            for (var scope = this.currentScope; scope != null && scope != parent.RootLogScope; scope = scope.Parent)
            {
                if (!string.IsNullOrEmpty(scope.Current.LocalName))
                {
                    this.threadTitle = scope.Current.LocalName;
                    break;
                }
            }
        }

        /// <summary>
        /// Compared by order: a status at or above Fault stops ExecuteNextAsync.
        /// </summary>
        public ExecutionStatus CurrentStatus { get; private set; }
        public bool VerboseLogging { get; set; }
        /// <summary>
        /// Creates a new identifier value on every access, wrapping this instance.
        /// </summary>
        public ExecuterThreadIdentifier ExecuterThreadIdentifier => new ExecuterThreadIdentifier(this);
        public ActiveNamedScope RootLogScope { get; }
        internal ExecuterSupervisor Supervisor { get; }
        internal IExecutionHostEnvironment HostEnvironment { get; }
        /// <summary>
        /// Blocking wrapper over ExecuteAsync that rethrows the inner exception of the
        /// AggregateException raised by Result.
        /// </summary>
        public ExecutionStatus Execute()
        {
            try
            {
                return this.ExecuteAsync().Result;
            }
            catch (AggregateException ex)
            {
                throw ex.InnerException;
            }
        }
        /// <summary>
        /// Main loop: before each step it checks every frame's timeout and the global cancellation,
        /// steps until ExecuteNextAsync returns false, then waits for children nobody awaited.
        /// </summary>
        public async Task<ExecutionStatus> ExecuteAsync()
        {
            try
            {
                // continue executing statements while there are frames to process
                do
                {
                    // cascade cancelation
                    foreach (var frame in this.callStack)
                    {
                        // Timeout sources start counting when the directive creates its frame, so
                        // an expired timeout anywhere on the stack stops the whole thread here,
                        // before the next step.
                        frame.TimeoutCancelTokenSource?.Token.ThrowIfCancellationRequested();
                    }

                    this.globalCancellationTokenSource.Token.ThrowIfCancellationRequested();
                }
                while (await this.ExecuteNextAsync().ConfigureAwait(false));

                // if any threads have not been waited-on, do a non-cancelable wait-all before ending
                if (this.Supervisor.GetAwaitableThreads(this, null).Count > 0)
                    await this.ExecuteAsync(new AwaitStatement(null)).ConfigureAwait(false);

                // Cleared so GetDetailedStatus reports no current statement and no percentage once
                // the run has ended without cancellation.
                this.currentStatement = null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation raised by the checks in the loop lands here; inside statement
                // execution, ExecuteNextAsync converts cancellation into ExecutionFailureException
                // first.
                this.LogError("Execution was canceled.");
                this.CurrentStatus = ExecutionStatus.Fault;
            }
            catch (ExecutionFailureException ex)
            {
                // A child that nobody awaited failed in the wait at the end; with no handler left,
                // this ends as HandleErrorAsync ends an unhandled failure.
                this.CurrentStatus = ex.FailFast || this.Supervisor.IsRootExecuter(this) ? ExecutionStatus.Fault : ExecutionStatus.Error;
            }
            finally
            {
                // Tokens still listed belong to frames that never went through PopAsync, as after
                // cancellation or when HandleErrorAsync clears the stack; tokens starting with "!"
                // are released, all others are faulted through the supervisor.
                foreach (var token in this.acquiredLockTokens)
                {
                    try
                    {
                        if (token.StartsWith("!"))
                            this.Supervisor.ReleaseLock(token);
                        else
                            this.Supervisor.FaultLock(token);
                    }
                    catch
                    {
                        // nothing can be done (logging threads will be dead)
                    }
                }
            }

            return this.CurrentStatus;
        }
        /// <summary>
        /// Performs one step and returns whether the loop should continue: take a pending lock, run
        /// the next statement of the innermost frame, move a loop to its next value, or pop a
        /// finished frame.
        /// </summary>
        private async Task<bool> ExecuteNextAsync()
        {
            // A Fault status or an empty stack ends the run; HandleErrorAsync empties the stack
            // when no handler exists.
            if (this.CurrentStatus >= ExecutionStatus.Fault || this.callStack.Count == 0)
                return false;

            // The lock is taken as a step of its own, after the directive's frame is on the stack
            // and before the first statement of its body runs.
            if (this.enterLockToken != null)
                return await this.EnterExclusiveLockAsync().ConfigureAwait(false);

            var frame = this.callStack.Peek();
            var statement = frame.NextStatement();
            if (statement != null)
            {
                try
                {
                    try
                    {
                        await statement.ExecuteAsync(this).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Any exception from a statement becomes an ExecutionFailureException
                        // whose FailFast flag is the value LogUnhandledException returns, so the
                        // catch pair below decides between handling and faulting.
                        throw new ExecutionFailureException(this.LogUnhandledException(ex));
                    }
                }
                catch (ExecutionFailureException ex) when (!ex.FailFast)
                {
                    // Failures that are not fail-fast go to HandleErrorAsync, whose result decides
                    // whether stepping continues.
                    return await this.HandleErrorAsync().ConfigureAwait(false);
                }
                catch (ExecutionFailureException)
                {
                    // Fail-fast failures skip every try and retry and end the thread as Fault.
                    this.CurrentStatus = ExecutionStatus.Fault;
                    return false;
                }

                // Returns true even if the statement pushed nothing; the next step reads the
                // following statement.
                return true;
            }

            // The frame's statements are used up, so a loop frame advances its enumerator before
            // anything is popped. For foreach x over 1, 2, 3, the first value is set in
            // ExecuteAsync(IterationBlockStatement); this block then sets x to 2 and resets the
            // block, later sets it to 3, and when MoveNext returns false the frame falls through
            // to the pop.
            if (frame.Iterator != null)
            {
                try
                {
                    try
                    {
                        if (this.VerboseLogging)
                            this.LogDebug("Attempting call to MoveNext on block iterator");

                        while (frame.Iterator.MoveNext())
                        {
                            if (this.VerboseLogging)
                                this.LogDebug("MoveNext returned true; iteration value is " + frame.Iterator.Current);

                            if (frame.Block.Parent is IterationBlockStatement iterationStatement)
                            {
                                // The loop variable was created in this frame before it was
                                // pushed, so the lookup finds it here.
                                var variable = frame.TryGetVariable(iterationStatement.IterationVariableName);
                                if (this.VerboseLogging)
                                    this.LogDebug($"Setting {variable.Name} = {frame.Iterator.Current}");

                                variable.SetValue(frame.Iterator.Current);
                            }
                            else if (frame.Block.Parent is ContextIterationStatement contextIterationStatement)
                            {
                                if (this.VerboseLogging)
                                    this.LogDebug($"Setting {contextIterationStatement.ContextType} = {frame.Iterator.Current}");

                                object externalContext;
                                // The context names this loop statement, so host calls see it as
                                // CurrentStatement rather than whatever statement ran last.
                                using (var context = new ExecuterContext(this, contextIterationStatement))
                                {
                                    context.CancellationToken.ThrowIfCancellationRequested();
                                    externalContext = await this.HostEnvironment.GetExternalContextAsync(contextIterationStatement.ContextType, frame.Iterator.Current.AsString(), context).ConfigureAwait(false);
                                }

                                if (externalContext == SkipToken)
                                {
                                    if (this.VerboseLogging)
                                        this.LogDebug("Skip token received; skipping context block.");

                                    // A skipped value moves on to the next one without running the
                                    // body; if every remaining value is skipped, the loop ends and
                                    // the frame is popped.
                                    continue;
                                }

                                frame.ExternalContext = externalContext;
                            }
                            else
                            {
                                // An iterator on a frame whose block belongs to neither loop kind
                                // is reported like any other failure through the catch below.
                                throw new InvalidOperationException();
                            }

                            // Restarts the block's statements for the new value; returning true
                            // makes the next step run the first statement again.
                            frame.Reset();
                            return true;
                        }

                        if (this.VerboseLogging)
                            this.LogDebug("MoveNext returned false; iteration complete");
                    }
                    catch (Exception ex)
                    {
                        throw new ExecutionFailureException(this.LogUnhandledException(ex));
                    }
                }
                catch (ExecutionFailureException ex) when (!ex.FailFast)
                {
                    return await this.HandleErrorAsync().ConfigureAwait(false);
                }
                catch (ExecutionFailureException)
                {
                    this.CurrentStatus = ExecutionStatus.Fault;
                    return false;
                }
            }

            (await this.PopAsync().ConfigureAwait(false)).Dispose();
            // The caller of PopAsync disposes the frame; the loop goes on while frames remain.
            return this.callStack.Count > 0;
        }
        /// <summary>
        /// Cancels the source shared by the whole thread tree; the effect shows at the next
        /// cancellation check or in host calls watching an ExecuterContext token.
        /// </summary>
        public void Cancel()
        {
            this.globalCancellationTokenSource.Cancel();
        }
        /// <summary>
        /// Builds a snapshot for monitoring: the current statement, the result of any progress
        /// delegate, a rough percentage and the status of each child thread, collected recursively.
        /// </summary>
        public ExecuterThreadStatus GetDetailedStatus()
        {
            // Both volatile fields are read once into locals so the values used below stay
            // consistent while the thread keeps running.
            var status = this.currentStatement;
            var func = this.currentProgressReporter;

            var progressPercentage = -1;
            var currentStatementIndex = 0;
            // The percentage is the position of the current statement among the statements
            // enumerated from the root block. With ten statements and the current one at index 3,
            // the result is 30; when the current statement is null or not in that enumeration,
            // percentComplete stays null.
            foreach (var s in this.rootBlock.EnumerateStatements())
            {
                if (progressPercentage < 0 && s == status)
                    progressPercentage = currentStatementIndex;

                currentStatementIndex++;
            }

            int? percentComplete = null;
            if (progressPercentage >= 0 && currentStatementIndex > 0)
                percentComplete = (int)((double)progressPercentage / currentStatementIndex * 100);

            // Recurses into child threads, each producing its own tree.
            var childExecuters = this.Supervisor.GetChildThreads(this).Select(t => t.Executer.GetDetailedStatus());
            // The delegate is invoked on the calling thread; with no reporter, the default
            // StatementProgress is used.
            return new ExecuterThreadStatus(this.threadTitle, status, func?.Invoke() ?? default, percentComplete, childExecuters.ToList());
        }

        /// <summary>
        /// Anonymous blocks just push their body; variables created inside go away with the frame
        /// when it pops, apart from those PopAsync copies back through AssignToVariable.
        /// </summary>
        internal Task ExecuteAsync(AnonymousBlockStatement anonymousBlockStatement)
        {
            if (this.VerboseLogging)
                this.LogDebug("Entering block statement");

            return this.PushAsync(new ExecuterStackFrame(anonymousBlockStatement.Body)).AsTask();
        }
        /// <summary>
        /// Calls a template: resolves it, binds the arguments, then pushes the body frame on top of
        /// the caller's frames, so lookups from the body still reach the caller's variables after
        /// its own parameters.
        /// </summary>
        internal async Task ExecuteAsync(CallTemplateStatement callMethodStatement)
        {
            if (this.VerboseLogging)
            {
                var args = string.Join(", ", callMethodStatement.Arguments.Select(a => a.Key + ": " + a.Value));
                this.LogDebug($"Executing method call statement: call {callMethodStatement.QualifiedTemplateName}({args})");
            }

            NamedTemplate method;
            using (var context = new ExecuterContext(this))
            {
                // An unresolved template is a fail-fast failure that no try can catch.
                method = await this.ResolveMethodAsync(callMethodStatement.QualifiedTemplateName, context).ConfigureAwait(false);
                if (method == null)
                {
                    this.LogError("Unable to resolve method: " + callMethodStatement.QualifiedTemplateName);
                    throw new ExecutionFailureException(true);
                }
            }

            var methodArgs = new Dictionary<RuntimeVariableName, RuntimeValue>();
            var outArgs = new Dictionary<RuntimeVariableName, RuntimeVariableName>();
            // Each non-out argument is evaluated in the caller's scope before the body frame
            // exists; a missing argument with no default is fail-fast.
            foreach (var item in method.Parameters.Values)
            {
                if (!item.IsOut)
                {
                    string argumentExpression;
                    if (!callMethodStatement.Arguments.TryGetValue(item.Name.Name, out argumentExpression))
                    {
                        if (item.DefaultValue != null)
                        {
                            // The default is an expression, evaluated in the caller's scope just
                            // like a supplied argument.
                            argumentExpression = item.DefaultValue;
                        }
                        else
                        {
                            this.LogError("Missing required argument " + item.Name.Name + " for template " + method.Name + ".");
                            throw new ExecutionFailureException(true);
                        }
                    }
                    var value = await this.EvaluateExpressionAsync(argumentExpression).ConfigureAwait(false);
                    methodArgs.Add(item.Name, value);
                }
                else
                {
                    // Out parameters the caller leaves unmapped are skipped and get no variable in
                    // the body frame.
                    RuntimeVariableName variable;
                    if (callMethodStatement.OutArguments.TryGetValue(item.Name.Name, out variable))
                        outArgs.Add(item.Name, variable);
                }
            }

            // Each out parameter is created from the caller's target variable name instead of a
            // value; when the body frame pops, PopAsync writes every variable carrying an
            // AssignToVariable back to the caller, creating it in the caller's frame if it is not
            // found.
            var methodContext = new ExecuterStackFrame(method.Body);
            foreach (var item in methodArgs)
                methodContext.CreateVariable(new ExecutionOnlyRuntimeVariable(item.Key, item.Value));
            foreach (var item in outArgs)
                methodContext.CreateVariable(new ExecutionOnlyRuntimeVariable(item.Key, item.Value));

            await this.PushAsync(methodContext).ConfigureAwait(false);
        }
        /// <summary>
        /// A throw is an ordinary failure: a surrounding try, or an execution directive with
        /// retries left, can still handle it, and the message, if any, travels on the exception.
        /// </summary>
        internal Task ExecuteAsync(ThrowStatement throwStatement)
        {
            if (this.VerboseLogging)
                this.LogDebug("Executing throw statement");

            if (!string.IsNullOrEmpty(throwStatement.ErrorMessage))
                throw new ExecutionFailureException(throwStatement.ErrorMessage);
            else
                throw new ExecutionFailureException();
        }
        /// <summary>
        /// Forces Normal even over an earlier Warning or Error, so those earlier states stop
        /// counting toward the result.
        /// </summary>
        internal Task ExecuteAsync(NormalStatement warnStatement)
        {
            if (this.VerboseLogging)
                this.LogDebug("Executing force normal statement");

            this.CurrentStatus = ExecutionStatus.Normal;
            return Tasks.Complete;
        }
        internal Task ExecuteAsync(WarnStatement warnStatement)
        {
            if (this.VerboseLogging)
                this.LogDebug("Executing warn statement");

            // Warning only raises the status, except that Force sets Warning even over Error.
            if (this.CurrentStatus < ExecutionStatus.Warning || warnStatement.Force)
                this.CurrentStatus = ExecutionStatus.Warning;

            return Tasks.Complete;
        }
        internal Task ExecuteAsync(ErrorStatement errorStatement)
        {
            if (this.VerboseLogging)
                this.LogDebug("Executing error statement");

            // Records an error without throwing, so execution carries on with the next statement.
            if (this.CurrentStatus < ExecutionStatus.Error)
                this.CurrentStatus = ExecutionStatus.Error;

            return Tasks.Complete;
        }
        internal Task ExecuteAsync(FailStatement failStatement)
        {
            if (this.VerboseLogging)
                this.LogDebug("Executing fail statement");

            // Fail-fast: no try or retry can catch it, and the thread ends as Fault.
            throw new ExecutionFailureException(true);
        }
        /// <summary>
        /// Runs a with-block: evaluates its lock and async tokens, builds a frame with the current
        /// external context and an optional timeout, then either pushes the frame here or hands it
        /// to a new child thread.
        /// </summary>
        internal async Task ExecuteAsync(ExecutionDirectiveStatement executionDirectiveStatement)
        {
            // Only exclusive directives become the current statement, so status reports show them
            // while the lock is pending.
            if (executionDirectiveStatement.Exclusive)
                this.currentStatement = executionDirectiveStatement;

            if (this.VerboseLogging)
                this.LogDebug("Entering with statement");

            string exclusiveToken = null;
            string asyncToken = null;

            using (var context = new ExecuterContext(this))
            {
                // Both tokens are optional: blank text gives null, and any result that is not text
                // raises a failure.
                async ValueTask<string> evaluateAsync(string key, string value)
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        var evaluated = await this.EvaluateExpressionAsync(value, context).ConfigureAwait(false);
                        if (evaluated.ValueType != RuntimeValueType.Scalar)
                            throw new ExecutionFailureException($"Invalid value for \"{key}\" in execution directive statement; expected a text value but received \"{evaluated}\".");

                        return evaluated.AsString();
                    }

                    return null;
                }

                exclusiveToken = await evaluateAsync("ExclusiveToken", executionDirectiveStatement.ExclusiveToken).ConfigureAwait(false);
                asyncToken = await evaluateAsync("AsyncToken", executionDirectiveStatement.AsyncToken).ConfigureAwait(false);
            }

            // A child thread starts with only this frame on its stack, so the external context
            // must travel on the frame itself.
            var frame = new ExecuterStackFrame(executionDirectiveStatement.Body)
            {
                ExternalContext = this.GetCurrentExternalContext(),
                ExclusiveToken = exclusiveToken
            };

            // The timeout runs from frame creation, so it counts any wait for the lock as well as
            // the body.
            if (executionDirectiveStatement.Timeout != null)
                frame.TimeoutCancelTokenSource = new CancellationTokenSource(executionDirectiveStatement.Timeout.Value);

            if (executionDirectiveStatement.Asynchronous)
            {
                // The child copies variables and templates now; asyncToken goes to the supervisor,
                // and await statements pass their own token to GetAwaitableThreads to choose which
                // children to wait for.
                var newExecuter = new ExecuterThread(this, frame);
                this.Supervisor.StartThread(this, newExecuter, asyncToken);
            }
            else
            {
                await this.PushAsync(frame).ConfigureAwait(false);
                // Set after the push so the next step, not this one, acquires the lock; a null
                // token leaves stepping unchanged.
                this.enterLockToken = frame.ExclusiveToken;
            }
        }
        /// <summary>
        /// Pushes the body; HandleErrorAsync recognises this frame as a target because its block is
        /// the try statement's Body.
        /// </summary>
        internal Task ExecuteAsync(TryStatement tryStatement)
        {
            if (this.VerboseLogging)
                this.LogDebug("Entering try statement");

            return this.PushAsync(new ExecuterStackFrame(tryStatement.Body)).AsTask();
        }
        /// <summary>
        /// Logs the evaluated text and raises the status to Error or Warning to match the level,
        /// never lowering it.
        /// </summary>
        internal async Task ExecuteAsync(LogStatement logStatement)
        {
            this.currentStatement = logStatement;
            if (this.VerboseLogging)
                this.LogDebug($"Executing log statement (Level: {logStatement.Level}, Text: {logStatement.Text})");

            using (var context = new ExecuterContext(this))
            {
                var value = await this.EvaluateExpressionAsync(logStatement.Text, context).ConfigureAwait(false);
                if (this.VerboseLogging)
                    this.LogDebug($"Variable value expression {logStatement.Text} evaluated to {value}");

                // A value with no text form, such as a list, is logged as the literal "(list)".
                this.Log(logStatement.Level, value.AsString() ?? "(list)");
                if (logStatement.Level == LogLevel.Error && this.CurrentStatus < ExecutionStatus.Error)
                {
                    if (this.VerboseLogging)
                        this.LogDebug("Setting execution status to error.");
                    this.CurrentStatus = ExecutionStatus.Error;
                }
                else if (logStatement.Level == LogLevel.Warning && this.CurrentStatus < ExecutionStatus.Warning)
                {
                    if (this.VerboseLogging)
                        this.LogDebug("Setting execution status to warning.");
                    this.CurrentStatus = ExecutionStatus.Warning;
                }
            }
        }
        /// <summary>
        /// Runs a host action under a context whose token links the global cancellation and every
        /// enclosing timeout; a null result counts as Normal, and the returned status goes through
        /// HandleReturnedExecutionStatus.
        /// </summary>
        internal async Task ExecuteAsync(ActionStatement actionStatement)
        {
            this.currentStatement = actionStatement;
            if (this.VerboseLogging)
            {
                var args = string.Join(", ", actionStatement.Arguments.Select(a => a.Key + ": " + a.Value));
                var posArgs = string.Join(", ", actionStatement.PositionalArguments);
                if (!string.IsNullOrEmpty(posArgs))
                    posArgs = " \"" + posArgs + "\"";

                this.LogDebug($"Executing action statement: {actionStatement.ActionName}{posArgs}({args})");
            }

            ActionExecutionResult result;
            using (var executerContext = new ExecuterContext(this))
            {
                // Checking before the call stops a timed-out or cancelled block from starting a
                // new action.
                executerContext.CancellationToken.ThrowIfCancellationRequested();

                result = await this.HostEnvironment.ExecuteActionAsync(actionStatement, executerContext).ConfigureAwait(false);
            }
            var resultStatus = result?.TargetStatus ?? ExecutionStatus.Normal;
            if (this.VerboseLogging)
                this.LogDebug("Action statement result: " + resultStatus);

            this.HandleReturnedExecutionStatus(resultStatus);
        }
        /// <summary>
        /// Evaluates the source once and, if it yields at least one item, pushes the body frame
        /// with the enumerator; an empty source pushes nothing, so the body never runs.
        /// </summary>
        internal async Task ExecuteAsync(IterationBlockStatement iterationBlockStatement)
        {
            this.currentStatement = iterationBlockStatement;
            if (this.VerboseLogging)
                this.LogDebug($"Executing iteration statement: foreach {iterationBlockStatement.IterationVariableName} in {iterationBlockStatement.Source}");

            var itemsValue = await this.EvaluateExpressionAsync(iterationBlockStatement.Source).ConfigureAwait(false);
            var items = itemsValue.AsEnumerable();
            if (items == null)
            {
                var message = $"Iteration expression {iterationBlockStatement.Source} evaulated to {itemsValue}; expected enumerable.";
                LogError(message);
                // Thrown as InvalidOperationException, which ExecuteNextAsync turns into a failure
                // that is not fail-fast, so a try can handle it.
                throw new InvalidOperationException(message);
            }

            var enumerator = items.GetEnumerator();
            if (enumerator.MoveNext())
            {
                if (this.VerboseLogging)
                    this.LogDebug($"Setting initial value of iteration variable: {iterationBlockStatement.IterationVariableName} = {enumerator.Current}");

                // The frame holds the enumerator from here on; ExecuteNextAsync advances it each
                // time the body finishes.
                var frame = new ExecuterStackFrame(iterationBlockStatement.Body, enumerator);
                // The variable is created before the push, so a description that PushAsync
                // evaluates can already refer to it.
                frame.CreateVariable(new ExecutionOnlyRuntimeVariable(iterationBlockStatement.IterationVariableName, enumerator.Current));
                await this.PushAsync(frame).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Pushes the true or false block; with a false predicate and no else block nothing is
        /// pushed and the step just ends.
        /// </summary>
        internal async Task ExecuteAsync(PredicateStatement predicateStatement)
        {
            this.currentStatement = predicateStatement;
            var predicate = predicateStatement.Predicate;

            if (this.VerboseLogging)
                this.LogDebug($"Executing predicate statement: if({predicate})");

            if (await predicate.EvaluateAsync(this).ConfigureAwait(false))
            {
                if (this.VerboseLogging)
                    this.LogDebug("Predicate evaluated to true; entering true statement block.");

                await this.PushAsync(new ExecuterStackFrame(predicateStatement.TrueStatements)).ConfigureAwait(false);
            }
            else if (predicateStatement.FalseStatements != null)
            {
                if (this.VerboseLogging)
                    this.LogDebug("Predicate evaluated to false and else block is present; entering false statement block.");

                await this.PushAsync(new ExecuterStackFrame(predicateStatement.FalseStatements)).ConfigureAwait(false);
            }
            else if (this.VerboseLogging)
            {
                this.LogDebug("Predicate evaluated to false and no else block is present.");
            }
        }
        /// <summary>
        /// Assigns to a plain variable or, when the target parses to something else, to a member
        /// through the host's evaluation context.
        /// </summary>
        internal async Task ExecuteAsync(AssignVariableStatement assignVariableStatement)
        {
            this.currentStatement = assignVariableStatement;
            if (this.VerboseLogging)
                this.LogDebug("Executing assign variable statement: set " + assignVariableStatement.TargetExpression + " = " + assignVariableStatement.VariableValue);

            var value = await this.EvaluateExpressionAsync(assignVariableStatement.VariableValue).ConfigureAwait(false);

            if (this.VerboseLogging)
                this.LogDebug($"Variable value expression {assignVariableStatement.VariableValue} evaluated to {value}");

            var targetExpression = ProcessedString.Parse(assignVariableStatement.TargetExpression);

            // Only a bare variable reference yields a name here; any other target is assigned as a
            // member.
            var variableName = (targetExpression.Value as VariableTextValue)?.VariableName;
            if (variableName != null)
            {
                // Searches frames innermost first, then supervisor globals, then host globals; the
                // first settable match is updated wherever it lives.
                var existingVariable = await this.ResolveVariable(variableName).ConfigureAwait(false);
                if (existingVariable is ISettableRuntimeVariable settableExistingVariable)
                {
                    if (this.VerboseLogging)
                        this.LogDebug($"Variable {variableName} resolved to existing variable {existingVariable}; setting value...");

                    settableExistingVariable.SetValue(value);
                }
                else
                {
                    if (this.VerboseLogging)
                        this.LogDebug($"Creating new variable {variableName} in the current scope...");

                    // When nothing was found, or the match is not settable, a new variable is
                    // created in the innermost frame, shadowing any unsettable match.
                    this.InitializeVariable(variableName, value);
                }
            }
            else
            {
                using (var executerContext = new ExecuterContext(this))
                {   
                    await targetExpression.AssignMemberAsync(value, this.HostEnvironment.GetVariableEvaluationContext(executerContext)).ConfigureAwait(false);
                }
            }
        }
        /// <summary>
        /// Declares a global through the supervisor, visible to every thread that shares it; with
        /// no value expression, the default for the declared type is used.
        /// </summary>
        internal async Task ExecuteAsync(DeclareGlobalStatement declareGlobalStatement)
        {
            this.currentStatement = declareGlobalStatement;
            if (this.VerboseLogging)
                this.LogDebug($"Executing declare global variable statement: global {declareGlobalStatement.VariableName} = {declareGlobalStatement.VariableValue}");

            RuntimeValue value;
            if (!string.IsNullOrEmpty(declareGlobalStatement.VariableValue))
            {
                value = await this.EvaluateExpressionAsync(declareGlobalStatement.VariableValue).ConfigureAwait(false);
                if (this.VerboseLogging)
                    this.LogDebug($"Variable value expression {declareGlobalStatement.VariableValue} evaluated to {value}");
            }
            else
            {
                value = RuntimeValue.Default(declareGlobalStatement.VariableName.Type);
            }

            if (this.VerboseLogging)
                this.LogDebug($"Creating global variable {declareGlobalStatement.VariableName}...");

            this.Supervisor.DeclareGlobalVariable(declareGlobalStatement.VariableName, value);
        }
        /// <summary>
        /// Evaluates the context value, asks the host for the matching external context and runs
        /// the body under it; a SkipToken answer skips the body entirely.
        /// </summary>
        internal async Task ExecuteAsync(SetContextStatement setContextStatement)
        {
            this.currentStatement = setContextStatement;
            if (this.VerboseLogging)
                this.LogDebug("Executing set context statement: for " + setContextStatement.ContextType + " " + setContextStatement.ContextValue);

            using (var context = new ExecuterContext(this))
            {
                var evaluatedValue = await this.EvaluateExpressionAsync(setContextStatement.ContextValue, context).ConfigureAwait(false);
                if (this.VerboseLogging)
                    this.LogDebug($"Variable value expression {setContextStatement.ContextValue} evaluated to {evaluatedValue}");

                var externalContext = await this.HostEnvironment.GetExternalContextAsync(setContextStatement.ContextType, evaluatedValue.AsString(), context).ConfigureAwait(false);
                if (externalContext != SkipToken)
                {
                    // The frame is flagged with ReleaseExternalContext when the host context
                    // implements IDisposableContext.
                    var frame = new ExecuterStackFrame(setContextStatement.Body)
                    {
                        ExternalContext = externalContext,
                        ReleaseExternalContext = externalContext is IDisposableContext
                    };
                    await this.PushAsync(frame).ConfigureAwait(false);
                }
                else if (this.VerboseLogging)
                {
                    this.LogDebug("Skip token received; skipping context block.");
                }
            }
        }
        /// <summary>
        /// Waits for child threads matching the token and folds their results into this thread's
        /// status once all have finished.
        /// </summary>
        internal async Task ExecuteAsync(AwaitStatement awaitStatement)
        {
            this.currentStatement = awaitStatement;
            if (this.VerboseLogging)
                this.LogDebug("Entering await statement");

            // With a null token, as ExecuteAsync uses at the end of a run, the supervisor decides
            // which children count; an empty result returns at once.
            var awaitableThreads = this.Supervisor.GetAwaitableThreads(this, awaitStatement.Token);
            if (awaitableThreads.Count == 0)
            {
                if (this.VerboseLogging)
                    this.LogDebug("Nothing is awaitable.");

                return;
            }

            var tasks = awaitableThreads.Select(t => t.Task).ToList();
            awaitableThreads.ForEach(t => t.Awaited = true);
            try
            {
                this.currentProgressReporter = () => new StatementProgress(null, null, true);
                bool? failFast = null;
                // Children are awaited in completion order, and every one is awaited even after a
                // failure. A Warning result raises the status; an Error result throws inside the
                // inner try and is recorded as a failure that is not fail-fast.
                while (tasks.Count > 0)
                {
                    var completedThread = await Task.WhenAny(tasks).ConfigureAwait(false);
                    tasks.Remove(completedThread);

                    // pass back thrown exceptions as returned results
                    try
                    {
                        var result = await completedThread.ConfigureAwait(false);
                        this.HandleReturnedExecutionStatus(result);
                    }
                    catch (ExecutionFailureException ex)
                    {
                        // failFast becomes true if any failure was fail-fast. With one child
                        // ending in Error and another failing fast, the throw below is fail-fast.
                        failFast = (failFast ?? false) || ex.FailFast;
                    }
                }

                // The throw is caught just below and turned into an Error or Fault status, which
                // HandleReturnedExecutionStatus throws again out of this method.
                if (failFast.HasValue)
                    throw new ExecutionFailureException(failFast.Value);
            }
            catch (ExecutionFailureException ex)
            {
                if (this.VerboseLogging)
                    this.LogDebug("An awaited task has failed: " + ex.Message);

                // Error resurfaces as a failure HandleErrorAsync can handle, Fault as a fail-fast
                // one that ends the thread.
                this.HandleReturnedExecutionStatus(ex.FailFast ? ExecutionStatus.Fault : ExecutionStatus.Error);
            }
            finally
            {
                // simply resetting to prevent the need of a lock as the only time it's not null is within
                // this method, and it won't thread swap as it's awaiting
                this.currentProgressReporter = null;
            }
        }
        /// <summary>
        /// Walks the source until the host returns a real context for an item, then pushes the body
        /// frame holding the enumerator; items answered with SkipToken are passed over, and if all
        /// are, nothing is pushed.
        /// </summary>
        internal async Task ExecuteAsync(ContextIterationStatement contextIterationStatement)
        {
            this.currentStatement = contextIterationStatement;
            if (this.VerboseLogging)
                this.LogDebug("Executing context iteration statement: foreach " + contextIterationStatement.ContextType + " in " + contextIterationStatement.Source);

            // The context names this statement explicitly, so host calls see it as
            // CurrentStatement.
            using (var context = new ExecuterContext(this))
            {
                context.CancellationToken.ThrowIfCancellationRequested();

                var itemsValue = await this.EvaluateExpressionAsync(contextIterationStatement.Source, context).ConfigureAwait(false);
                var items = itemsValue.AsEnumerable();
                if (items == null)
                {
                    var message = $"Iteration expression {contextIterationStatement.Source} evaulated to {itemsValue}; expected enumerable.";
                    LogError(message);
                    throw new InvalidOperationException(message);
                }

                var enumerator = items.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    if (this.VerboseLogging)
                        this.LogDebug($"Setting initial context: {contextIterationStatement.ContextType} = {enumerator.Current}");

                    var frame = new ExecuterStackFrame(contextIterationStatement.Body, enumerator)
                    {
                        ContextIterationType = contextIterationStatement.ContextType
                    };

                    context.CancellationToken.ThrowIfCancellationRequested();

                    var externalContext = await this.HostEnvironment.GetExternalContextAsync(contextIterationStatement.ContextType, enumerator.Current.AsString(), context).ConfigureAwait(false);
                    if (externalContext != SkipToken)
                    {
                        frame.ExternalContext = externalContext;
                        frame.ReleaseExternalContext = externalContext is IDisposableContext;
                        await this.PushAsync(frame).ConfigureAwait(false);
                        // Returns after the first accepted item; ExecuteNextAsync handles the
                        // remaining items through the frame's enumerator.
                        return;
                    }
                    else if (this.VerboseLogging)
                    {
                        this.LogDebug("Skip token received; skipping context block.");
                    }
                }
            }
        }
        /// <summary>
        /// Both sides are evaluated under one context, left then right, and compared with
        /// RuntimeValue.Equals.
        /// </summary>
        internal async ValueTask<bool> EvaluateAsync(EqualityPredicate equalityPredicate)
        {
            using (var context = new ExecuterContext(this))
            {
                var value1 = await this.EvaluateExpressionAsync(equalityPredicate.Value1, context).ConfigureAwait(false);
                var value2 = await this.EvaluateExpressionAsync(equalityPredicate.Value2, context).ConfigureAwait(false);
                return RuntimeValue.Equals(value1, value2);
            }
        }
        internal async ValueTask<bool> EvaluateAsync(InequalityPredicate inequalityPredicate)
        {
            using (var context = new ExecuterContext(this))
            {
                var value1 = await this.EvaluateExpressionAsync(inequalityPredicate.Value1, context).ConfigureAwait(false);
                var value2 = await this.EvaluateExpressionAsync(inequalityPredicate.Value2, context).ConfigureAwait(false);
                return !RuntimeValue.Equals(value1, value2);
            }
        }
        /// <summary>
        /// The condition relies on RuntimeValue's own conversion for use in an if.
        /// </summary>
        internal async ValueTask<bool> EvaluateAsync(TruePredicate truePredicate)
        {
            var value = await this.EvaluateExpressionAsync(truePredicate.Value).ConfigureAwait(false);
            if (value)
                return true;

            return false;
        }
        /// <summary>
        /// The innermost frame with a context wins; with none on the stack, the host's default
        /// applies.
        /// </summary>
        private object GetCurrentExternalContext()
        {
            foreach (var frame in this.callStack)
            {
                if (frame.ExternalContext != null)
                    return frame.ExternalContext;
            }

            return this.HostEnvironment.DefaultExternalContext;
        }
        /// <summary>
        /// New variables always go into the innermost frame, so they vanish when that block ends.
        /// </summary>
        private void InitializeVariable(RuntimeVariableName name, RuntimeValue value)
        {
            this.callStack.Peek().CreateVariable(new ExecutionOnlyRuntimeVariable(name, value));
        }
        /// <summary>
        /// Unqualified names are looked up in the frames innermost first, then in templates copied
        /// from the parent thread, then through the host; when a host exists, its answer, even
        /// null, ends the search. Qualified names go only to a host that supports namespaces.
        /// </summary>
        private async Task<NamedTemplate> ResolveMethodAsync(QualifiedName name, IExecuterContext context)
        {
            if (string.IsNullOrEmpty(name.Namespace))
            {
                foreach (var frame in this.callStack)
                {
                    if (frame.Block.Templates.TryGetValue(name.Name, out var resolvedTemplate))
                        return resolvedTemplate;
                }

                if (this.externalTemplates != null && this.externalTemplates.TryGetValue(name.Name, out var resolvedExternal))
                    return resolvedExternal;

                if (this.HostEnvironment != null)
                    return await this.HostEnvironment.TryGetGlobalTemplateAsync(name.Name, context).ConfigureAwait(false);
            }

            if (this.HostEnvironment is IHasNamespacedTemplates namespaced)
            {
                return await namespaced.TryGetGlobalTemplateAsync(name, context).ConfigureAwait(false);
            }

            return null;
        }
        /// <summary>
        /// Lookup order is frames innermost first, then supervisor globals, then host globals; a
        /// given context is reused, otherwise a temporary one is created and disposed.
        /// </summary>
        private async Task<IRuntimeVariable> ResolveVariable(RuntimeVariableName name, IExecuterContext context = null)
        {
            foreach (var frame in this.callStack)
            {
                var variable = frame.TryGetVariable(name);
                if (variable != null)
                    return variable;
            }

            var global = this.Supervisor.TryGetGlobalVariable(name);
            if (global != null)
                return global;

            if (this.HostEnvironment == null)
                return null;

            if (context == null)
            {
                using (var executerContext = new ExecuterContext(this))
                {
                    return await this.HostEnvironment.TryGetGlobalVariableAsync(name, executerContext).ConfigureAwait(false);
                }
            }

            return await this.HostEnvironment.TryGetGlobalVariableAsync(name, context).ConfigureAwait(false);
        }
        /// <summary>
        /// Waits for the pending exclusive token under a cancellable context while showing
        /// indeterminate progress; the token is cleared afterwards whatever happens, so each
        /// directive makes one attempt.
        /// </summary>
        private async Task<bool> EnterExclusiveLockAsync()
        {
            try
            {
                try
                {
                    // Taking the same token twice in one thread is a fail-fast failure; a token
                    // stays held until the frame carrying it pops.
                    if (this.acquiredLockTokens.Contains(this.enterLockToken))
                        throw new ExecutionFailureException(true, "Lock \"" + this.enterLockToken + "\" is already taken by the current thread.");

                    using (var context = new ExecuterContext(this))
                    {
                        try
                        {
                            this.currentProgressReporter = () => new StatementProgress(null, null, true);
                            // The wait honours the global cancellation and every timeout on the
                            // stack; a timeout comes back as a failure that is not fail-fast,
                            // which a retry or a try can handle.
                            await this.Supervisor.AcquireLockAsync(this.enterLockToken, context.CancellationToken).ConfigureAwait(false);

                            this.acquiredLockTokens.Add(this.enterLockToken);
                        }
                        finally
                        {
                            this.currentProgressReporter = null;
                        }

                        // Returning true lets the next step run the body's first statement.
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    throw new ExecutionFailureException(this.LogUnhandledException(ex));
                }
                finally
                {
                    this.enterLockToken = null;
                }
            }
            catch (ExecutionFailureException ex) when (!ex.FailFast)
            {
                return await this.HandleErrorAsync().ConfigureAwait(false);
            }
            catch (ExecutionFailureException)
            {
                this.CurrentStatus = ExecutionStatus.Fault;
                return false;
            }
        }
        /// <summary>
        /// Finds the innermost frame that can absorb the failure: an execution directive frame with
        /// retries left, or a try statement's body frame. Directive frames that have used up their
        /// retries are passed over.
        /// </summary>
        private async Task<bool> HandleErrorAsync()
        {
            ExecuterStackFrame targetFrame = null;
            foreach (var frame in this.callStack)
            {
                if (frame.Block.Parent is ExecutionDirectiveStatement directive)
                {
                    if (frame.RetryAttempt < directive.RetryCount)
                    {
                        targetFrame = frame;
                        break;
                    }
                    else
                    {
                        continue;
                    }
                }
                else if (frame.Block.Parent is TryStatement tryStatement && tryStatement.Body == frame.Block)
                {
                    // Comparing with Body means a frame running any other block of the try
                    // statement, such as its handler, does not catch again, and the search moves
                    // further out.
                    targetFrame = frame;
                    break;
                }
            }

            if (targetFrame == null)
            {
                // Unhandled: the root executer faults and a child ends as Error. Frames are
                // disposed without PopAsync, so no exit notifications or copy-back happen, and
                // held locks are left to the finally in ExecuteAsync.
                this.CurrentStatus = this.Supervisor.IsRootExecuter(this) ? ExecutionStatus.Fault : ExecutionStatus.Error;
                foreach (var frame in this.callStack)
                    frame.Dispose();
                this.callStack.Clear();
                return false;
            }

            // Popping one frame at a time runs ExitBlock, releases locks and copies back variables
            // for each inner frame.
            while (this.callStack.Peek() != targetFrame)
                (await this.PopAsync().ConfigureAwait(false)).Dispose();

            // RetryCount 2 allows two retries: the attempt count goes from 0 to 1, then from 1 to
            // 2, and a third failure finds 2 not below 2 and looks further out.
            if (targetFrame.Block.Parent is ExecutionDirectiveStatement directiveStatement && targetFrame.RetryAttempt < directiveStatement.RetryCount)
            {
                targetFrame.RetryAttempt++;
                targetFrame.Reset();
                // A retry whose lock was not taken waits for it again before the body runs.
                if (targetFrame.ExclusiveToken != null && !this.acquiredLockTokens.Contains(targetFrame.ExclusiveToken))
                    this.enterLockToken = targetFrame.ExclusiveToken;
            }
            else
            {
                // The try body frame is replaced by a frame for its ErrorHandler, which then runs
                // at the same depth.
                var tryBlock = (TryStatement)targetFrame.Block.Parent;
                (await this.PopAsync().ConfigureAwait(false)).Dispose();

                await this.PushAsync(new ExecuterStackFrame(tryBlock.ErrorHandler)).ConfigureAwait(false);
            }

            return true;
        }
        /// <summary>
        /// Maps a status returned by an action or a child onto this thread: Warning raises the
        /// status, Normal does nothing, Error throws a catchable failure and Fault throws a
        /// fail-fast one.
        /// </summary>
        private void HandleReturnedExecutionStatus(ExecutionStatus result)
        {
            switch (result)
            {
                case ExecutionStatus.Warning:
                    if (this.CurrentStatus < ExecutionStatus.Warning)
                    {
                        if (this.VerboseLogging)
                            this.LogDebug($"Changing current execution status from {this.CurrentStatus} to {ExecutionStatus.Warning}.");
                        this.CurrentStatus = ExecutionStatus.Warning;
                    }
                    else if (this.VerboseLogging)
                    {
                        this.LogDebug($"Execution status is already {this.CurrentStatus}; will not change.");
                    }
                    break;

                case ExecutionStatus.Error:
                    if (this.VerboseLogging)
                        this.LogDebug("Raising action failure...");
                    throw new ExecutionFailureException();

                case ExecutionStatus.Fault:
                    // destroy the thread; the supervisor will throw an exception and handle it automatically
                    throw new ExecutionFailureException(true);

                case ExecutionStatus.Normal:
                    break;

                default:
                    var message = "ExecuteActionAsync method returned an invalid ExecutionStatus value.";
                    this.LogError(message);
                    throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// A unique sentinel compared by reference; a host returns it from GetExternalContextAsync
        /// to skip a context block.
        /// </summary>
        public static object SkipToken { get; } = new object();
        private void LogDebug(string message) => this.Log(LogLevel.Debug, message);
        private void LogInformation(string message) => this.Log(LogLevel.Information, message);
        private void LogWarning(string message) => this.Log(LogLevel.Warning, message);
        private void LogError(string message) => this.Log(LogLevel.Error, message);
        /// <summary>
        /// With no current scope the message is dropped.
        /// </summary>
        private void Log(LogLevel level, string message) => this.currentScope?.Log(level, message);
        /// <summary>
        /// Pushes a frame and, unless it is the lone root of a top-level thread, notifies the host,
        /// applies any block-specific external context and opens a log scope for a described block.
        /// </summary>
        private async ValueTask PushAsync(ExecuterStackFrame frame, bool alwaysEvaluate = false)
        {
            // Pushed first so the description expression below and the host's context lookup see
            // the new frame and its variables.
            this.callStack.Push(frame);
            if (alwaysEvaluate || this.callStack.Count > 1)
            {
                (this.HostEnvironment as IEnterExitBlockNotify)?.EnterBlock(frame.Block);
                if (this.HostEnvironment is IExtendedContextSetter contextSetter)
                {
                    using (var context = new ExecuterContext(this))
                    {
                        // A null answer keeps whatever context the frame was built with.
                        var externalContext = await contextSetter.GetExternalContextAsync(frame.Block, context).ConfigureAwait(false);
                        if (externalContext != null)
                            frame.ExternalContext = externalContext;
                        if (externalContext is IDisposableContext)
                            frame.ReleaseExternalContext = true;
                    }
                }

                if (frame.HasDescription)
                {
                    var localName = frame.GetScopeName();
                    if (frame.Block.EvaluateStatementDescriptions)
                    {
                        // When the block asks for it, the description is evaluated as an
                        // expression; a result with no text keeps the raw description.
                        var localNameValue = await this.EvaluateExpressionAsync(localName).ConfigureAwait(false);
                        localName = localNameValue.AsString() ?? localName;
                    }
                    // The new scope is a child of the current one and stays current until the
                    // matching PopAsync.
                    var id = this.currentScope.Current.Push(localName, this.ExecuterThreadIdentifier);
                    this.currentScope = this.Supervisor.GetOrCreateActiveLogScope(id, this.currentScope);
                }
            }
        }
        /// <summary>
        /// Pops the innermost frame, releases its lock, copies back variables marked with
        /// AssignToVariable and closes its log scope; the caller disposes the returned frame.
        /// </summary>
        private async ValueTask<ExecuterStackFrame> PopAsync()
        {
            var frame = this.callStack.Pop();
            (this.HostEnvironment as IEnterExitBlockNotify)?.ExitBlock(frame.Block);

            // Only a lock this thread took is released; a wait that failed took nothing.
            if (frame.ExclusiveToken != null && this.acquiredLockTokens.Remove(frame.ExclusiveToken))
                this.Supervisor.ReleaseLock(frame.ExclusiveToken);

            if (this.callStack.Count > 0)
            {
                // propagate assigned outer variables to calling frame
                var parentFrame = this.callStack.Peek();
                foreach (var variable in frame.EnumerateVariables())
                {
                    if (variable.AssignToVariable != null)
                    {
                        // The frame is already off the stack, so the target is resolved among
                        // outer frames and globals. A match that is not an
                        // ExecutionOnlyRuntimeVariable is not updated; a new variable is created
                        // in the parent frame instead.
                        var existing = await this.ResolveVariable(variable.AssignToVariable).ConfigureAwait(false) as ExecutionOnlyRuntimeVariable;
                        if (existing == null)
                            parentFrame.CreateVariable(new ExecutionOnlyRuntimeVariable(variable.AssignToVariable, variable.Value));
                        else
                            existing.SetValue(variable.Value);
                    }
                }
            }

            // Mirrors PushAsync: a described frame closes the scope it opened, and popping the
            // last frame closes whatever scope is current.
            if (this.callStack.Count == 0 || frame.HasDescription)
            {
                this.Supervisor.ReleaseActiveLogScope(this.currentScope);
                this.currentScope = this.currentScope.Parent;
            }

            return frame;
        }
        /// <summary>
        /// Logs a failure and returns whether it must be treated as fail-fast.
        /// </summary>
        private bool LogUnhandledException(Exception exception)
        {
            if (exception is OperationCanceledException)
            {
                LogError("Operation canceled or timeout expired.");
                // A timeout is not fail-fast and can be retried or caught; only a global Cancel
                // makes it fail-fast.
                return this.globalCancellationTokenSource.IsCancellationRequested;
            }

            if (exception is AggregateException aggEx)
            {
                foreach (var ex in aggEx.InnerExceptions)
                    this.LogUnhandledException(ex);

                // Inner exceptions are logged one by one, but the result is never fail-fast,
                // whatever they were.
                return false;
            }
            if (exception is System.Reflection.TargetInvocationException targetInvokeEx)
            {
                this.LogUnhandledException(targetInvokeEx.InnerException);
                return false;
            }

            // Fail-fast and logging follow the exception's own flags.
            if (exception is ExecutionFailureException failureEx)
            {
                if (failureEx.LogMessage)
                    LogError(failureEx.Message);

                return failureEx.FailFast;
            }

            // Any other exception is logged in full and handled as an ordinary, catchable failure.
            this.LogError("Unhandled exception: " + exception.ToString());
            return false;
        }

        /// <summary>
        /// The three overloads narrow step by step: this one creates and disposes a context, the
        /// next asks the host for an evaluation context, and the last parses and evaluates.
        /// </summary>
        private async ValueTask<RuntimeValue> EvaluateExpressionAsync(string expression)
        {
            using (var executerContext = new ExecuterContext(this))
            {
                return await this.EvaluateExpressionAsync(expression, executerContext).ConfigureAwait(false);
            }
        }
        private ValueTask<RuntimeValue> EvaluateExpressionAsync(string expression, IExecuterContext executerContext)
        {
            return this.EvaluateExpressionAsync(expression, this.HostEnvironment.GetVariableEvaluationContext(executerContext));
        }
        private ValueTask<RuntimeValue> EvaluateExpressionAsync(string expression, IVariableEvaluationContext variableContext)
        {
            ProcessedString value;
            try
            {
                // A syntax error in an expression is fail-fast.
                value = ProcessedString.Parse(expression);
            }
            catch (FormatException ex)
            {
                throw new ExecutionFailureException(true, "Invalid expression \"" + expression + "\": " + ex.Message);
            }

            return value.EvaluateValueAsync(variableContext);
        }
        /// <summary>
        /// Context handed to host calls: it reads live thread state, and its cancellation token
        /// links the global source with the timeout sources on the stack at construction.
        /// </summary>
        private sealed class ExecuterContext : IExecuterContext, IDisposable
        {
            private readonly ExecuterThread executer;
            private readonly Lazy<CancellationTokenSource> combinedSource;
            private readonly Statement currentStatement;
            /// <summary>
            /// A given statement overrides the thread's current statement for host calls made under
            /// this context.
            /// </summary>
            public ExecuterContext(ExecuterThread executer, Statement currentStatement = null)
            {
                this.executer = executer;
                this.currentStatement = currentStatement;

                // WaitHandle will only GC if Dispose() is called explicitly
                var linkedTokens = this.executer.callStack.Where(f => f.TimeoutCancelTokenSource != null)
                    .Select(f => f.TimeoutCancelTokenSource.Token).ToList();

                if (linkedTokens != null)
                {
                    linkedTokens.Add(this.executer.globalCancellationTokenSource.Token);
                    CancellationToken[] arr = linkedTokens.ToArray();
                    // Creation is lazy, so a linked source and the registrations it holds exist
                    // only if something asks for the token.
                    this.combinedSource = new Lazy<CancellationTokenSource>(() => CancellationTokenSource.CreateLinkedTokenSource(arr));
                }
            }

            public object ExternalContext => this.executer.GetCurrentExternalContext();
            /// <summary>
            /// Frames pushed after construction do not add their timeouts to this token.
            /// </summary>
            public CancellationToken CancellationToken => this.combinedSource?.Value.Token ?? this.executer.globalCancellationTokenSource.Token;
            public ExecutionStatus ExecutionStatus => this.executer.CurrentStatus;
            public ActiveNamedScope LogScope => this.executer.currentScope;
            /// <summary>
            /// True when any frame on the stack runs a block whose parent is a try statement.
            /// </summary>
            public bool HasErrorHandler
            {
                get
                {
                    foreach (var frame in this.executer.callStack)
                    {
                        if (frame.Block.Parent is TryStatement)
                            return true;
                    }

                    return false;
                }
            }
            public Statement CurrentStatement => this.currentStatement ?? this.executer.currentStatement;
            /// <summary>
            /// Blocking wrappers over the async versions.
            /// </summary>
            public RuntimeValue? GetVariableValue(RuntimeVariableName variableName)
            {
                return this.GetVariableValueAsync(variableName).GetAwaiter().GetResult();
            }
            public async Task<RuntimeValue?> GetVariableValueAsync(RuntimeVariableName variableName)
            {
                var variable = await this.executer.ResolveVariable(variableName, this).ConfigureAwait(false);
                return variable?.GetValue();
            }
            public void SetVariableValue(RuntimeVariableName variableName, RuntimeValue variableValue)
            {
                this.SetVariableValueAsync(variableName, variableValue).GetAwaiter().GetResult();
            }
            /// <summary>
            /// An existing ExecutionOnlyRuntimeVariable found on the stack or among globals is
            /// updated; anything else, or nothing, leads to a new variable in the innermost frame.
            /// </summary>
            public async Task SetVariableValueAsync(RuntimeVariableName variableName, RuntimeValue variableValue)
            {
                var existingVariable = await this.executer.ResolveVariable(variableName, this).ConfigureAwait(false) as ExecutionOnlyRuntimeVariable;
                if (existingVariable != null)
                    existingVariable.SetValue(variableValue);
                else
                    this.executer.InitializeVariable(variableName, variableValue);
            }

            public IEnumerable<ScopedStatementBlock> GetContainingScopes() => this.executer.callStack.Select(f => f.Block);
            
            /// <summary>
            /// Each name appears once, taken from the innermost frame that has it, so inner
            /// variables shadow outer ones.
            /// </summary>
            public IEnumerable<IRuntimeVariable> GetExecutionVariables()
            {
                return executer.callStack.SelectMany(f => f.EnumerateVariables(), (f, v) => new { f, v }).GroupBy(a => a.v.Name, a => a.v).Select(vars => vars.First());
            }
            /// <summary>
            /// The delegate is read by GetDetailedStatus and cleared when any ExecuterContext of
            /// this thread is disposed.
            /// </summary>
            public void SetReportProgressDelegate(Func<StatementProgress> getProgress)
            {
                this.executer.currentProgressReporter = getProgress;
            }

            /// <summary>
            /// Disposes the linked source only if it was created; clearing the progress delegate
            /// here ends a reporter set during an action together with that action's context.
            /// </summary>
            public void Dispose()
            {
                if (this.combinedSource != null && this.combinedSource.IsValueCreated)
                    this.combinedSource.Value.Dispose();

                this.executer.currentProgressReporter = null;
            }
        }
    }
}
