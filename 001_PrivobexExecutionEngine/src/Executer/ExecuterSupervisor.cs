/*
 * Tracks every thread of one run as a tree rooted at the executer given to the constructor, and
 * holds what those threads share: active log scopes, global variables and named locks. Threads are
 * registered and started through StartThread under a lock on the thread list; other threads later
 * look up their direct children to await or inspect. Log scopes are reference-counted and leave
 * the table when their last consumer releases them. Lock names starting with "!" go to a static
 * manager shared by all supervisors in the process; other names are local to this run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Executer
{
    /// <summary>
    /// Supervises a group of related executing threads.
    /// </summary>
    internal sealed class ExecuterSupervisor
    {
        private static readonly ExecutionLockManager globalExecutionLocks = new ExecutionLockManager();
        private readonly ExecuterThread rootExecuter;
        /// <summary>
        /// Thread registry. After construction, every read and write holds a lock on this list.
        /// </summary>
        private readonly List<ExecuterThreadInfo> threads = new List<ExecuterThreadInfo>();
        private readonly ConcurrentDictionary<ScopeIdentifier, ActiveNamedScope> activeScopes = new ConcurrentDictionary<ScopeIdentifier, ActiveNamedScope>();
        private readonly ConcurrentDictionary<RuntimeVariableName, ExecutionOnlyRuntimeVariable> globalVariables = new ConcurrentDictionary<RuntimeVariableName, ExecutionOnlyRuntimeVariable>();
        private readonly ExecutionLockManager executionLocks = new ExecutionLockManager();

        public ExecuterSupervisor(ExecuterThread rootExecuter)
        {
            this.rootExecuter = rootExecuter;
            // The root is registered with no parent and no id, so it is not returned as the child
            // of any registered thread.
            this.threads.Add(new ExecuterThreadInfo(rootExecuter, null, null));
        }

        public bool IsRootExecuter(ExecuterThread thread) => (ReferenceEquals(this.rootExecuter, thread));

        public ExecuterThreadInfo StartThread(ExecuterThread parent, ExecuterThread child, string id)
        {
            if (parent == null)
                throw new ArgumentNullException(nameof(parent));
            if (child == null)
                throw new ArgumentNullException(nameof(child));
            if (ReferenceEquals(parent, child))
                throw new ArgumentException();

            lock (this.threads)
            {
                // A child may be registered only once, and its parent must already be registered.
                // The checks, the add and the start all happen inside the lock, so other lookups
                // under that lock see the child only after it has been added and started.
                if (this.FindThread(child) != null)
                    throw new ArgumentException();

                var parentInfo = this.FindThread(parent);
                if (parentInfo == null)
                    throw new ArgumentException();

                var childInfo = new ExecuterThreadInfo(child, parentInfo, id);
                this.threads.Add(childInfo);
                childInfo.Start();
                return childInfo;
            }
        }
        public List<ExecuterThreadInfo> GetAwaitableThreads(ExecuterThread awaiter, string id = null)
        {
            if (awaiter == null)
                throw new ArgumentNullException(nameof(awaiter));

            lock (this.threads)
            {
                var awaiterInfo = this.FindThread(awaiter);
                if (awaiterInfo == null)
                    throw new ArgumentException();

                var awaitable = new List<ExecuterThreadInfo>();

                foreach (var thread in this.threads)
                {
                    // Only direct children of the awaiter that no await statement has taken yet
                    // count. A null id matches all of them;
                    // otherwise ids compare case-insensitively, so "Worker" matches "worker".
                    if (ReferenceEquals(thread.Parent, awaiterInfo) && !thread.Awaited)
                    {
                        if (id == null || string.Equals(id, thread.Id, StringComparison.OrdinalIgnoreCase))
                            awaitable.Add(thread);
                    }
                }

                return awaitable;
            }
        }
        public IEnumerable<ExecuterThreadInfo> GetChildThreads(ExecuterThread thread)
        {
            lock (this.threads)
                return this.threads.Where(t => ReferenceEquals(t.Parent?.Executer, thread)).ToList();
        }

        public ActiveNamedScope GetOrCreateActiveLogScope(ScopeIdentifier scope, ActiveNamedScope parent)
        {
            // The scope is created through the root executer's host environment the first time its
            // identifier is seen. Every call, whether the scope is new or existing, adds one
            // reference that ReleaseActiveLogScope must balance. Both run under a lock on the
            // table, so a scope that a release has just ended is never handed out.
            lock (this.activeScopes)
            {
                var result = this.activeScopes.GetOrAdd(scope, s => this.rootExecuter.HostEnvironment.CreateLogScope(s, parent));
                result.AddReference();
                return result;
            }
        }
        public void ReleaseActiveLogScope(ActiveNamedScope scope)
        {
            // The entry is removed only when this release ended the scope, so a later request for
            // the same identifier creates a fresh scope.
            lock (this.activeScopes)
            {
                if (scope.Release())
                    this.activeScopes.TryRemove(scope.Current, out _);
            }
        }

        public Task AcquireLockAsync(string lockName, CancellationToken cancellationToken)
        {
            if (lockName == null)
                throw new ArgumentNullException(nameof(lockName));

            // For example, "!deploy" comes from the shared static manager and "deploy" from this
            // run's manager, so they are separate locks. ReleaseLock and FaultLock route names the
            // same way.
            if (lockName.StartsWith("!"))
                return globalExecutionLocks.AcquireLockAsync(lockName, cancellationToken);
            else
                return this.executionLocks.AcquireLockAsync(lockName, cancellationToken);
        }
        public void ReleaseLock(string lockName)
        {
            if (lockName == null)
                throw new ArgumentNullException(nameof(lockName));

            if (lockName.StartsWith("!"))
                globalExecutionLocks.ReleaseLock(lockName);
            else
                this.executionLocks.ReleaseLock(lockName);
        }
        public void FaultLock(string lockName)
        {
            if (lockName == null)
                throw new ArgumentNullException(nameof(lockName));

            if (lockName.StartsWith("!"))
                globalExecutionLocks.FaultLock(lockName);
            else
                this.executionLocks.FaultLock(lockName);
        }

        public ExecutionOnlyRuntimeVariable TryGetGlobalVariable(RuntimeVariableName variableName)
        {
            if (variableName == null)
                throw new ArgumentNullException(nameof(variableName));

            if (this.globalVariables.TryGetValue(variableName, out var variable))
                return variable;

            return null;
        }
        public void DeclareGlobalVariable(RuntimeVariableName variableName, RuntimeValue initialValue)
        {
            if (variableName == null)
                throw new ArgumentNullException(nameof(variableName));

            var variable = new ExecutionOnlyRuntimeVariable(variableName, initialValue);
            // TryAdd makes declaration first-wins: a second declaration of the same name throws
            // and keeps the original variable and value.
            if (!this.globalVariables.TryAdd(variableName, variable))
                throw new ExecutionFailureException($"Global variable {variableName} has already been declared.");
        }

        private ExecuterThreadInfo FindThread(ExecuterThread executer)
        {
            // Linear search by reference; callers hold the lock on the thread list.
            foreach (var thread in this.threads)
            {
                if (ReferenceEquals(thread.Executer, executer))
                    return thread;
            }

            return null;
        }
    }
}
