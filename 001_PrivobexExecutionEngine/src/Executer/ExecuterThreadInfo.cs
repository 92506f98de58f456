/*
 * What the supervisor keeps about the threads of one run: the thread itself, its parent and its
 * async token, the task that runs it, the identifiers that name a thread and a log scope, the
 * status snapshot that GetDetailedStatus builds, and the named locks that exclusive blocks take.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Executer
{
    internal sealed class ExecuterThreadInfo
    {
        public ExecuterThreadInfo(ExecuterThread executer, ExecuterThreadInfo parent, string id)
        {
            this.Executer = executer;
            this.Parent = parent;
            this.Id = id;
        }

        public ExecuterThread Executer { get; }
        public ExecuterThreadInfo Parent { get; }
        public string Id { get; }
        public Task<ExecutionStatus> Task { get; private set; }
        /// <summary>
        /// Set once an await statement has waited for this thread, so the wait at the end of a
        /// run does not fold its result in a second time.
        /// </summary>
        public bool Awaited { get; set; }

        public void Start() => this.Task = System.Threading.Tasks.Task.Run(this.Executer.ExecuteAsync);
    }

    public sealed class ExecuterThreadIdentifier
    {
        internal ExecuterThreadIdentifier(ExecuterThread executer) => this.Executer = executer;

        public ExecuterThread Executer { get; }
        public override bool Equals(object obj) => obj is ExecuterThreadIdentifier other && ReferenceEquals(other.Executer, this.Executer);
        public override int GetHashCode() => this.Executer.GetHashCode();
    }

    /// <summary>
    /// Names a log scope: the root scope of a thread, or a described block pushed under a parent
    /// scope. Each push gives a new scope.
    /// </summary>
    public sealed class ScopeIdentifier
    {
        public ScopeIdentifier(ExecuterThreadIdentifier thread)
        {
            this.Thread = thread;
        }
        private ScopeIdentifier(ScopeIdentifier parent, string localName, ExecuterThreadIdentifier thread)
        {
            this.Parent = parent;
            this.LocalName = localName;
            this.Thread = thread;
        }

        public ScopeIdentifier Parent { get; }
        public string LocalName { get; }
        public ExecuterThreadIdentifier Thread { get; }

        public ScopeIdentifier Push(string localName, ExecuterThreadIdentifier thread) => new ScopeIdentifier(this, localName, thread);
        public override string ToString() => this.Parent == null ? string.Empty : this.Parent.Parent == null ? this.LocalName : this.Parent + "." + this.LocalName;
    }

    public sealed class ExecuterThreadStatus
    {
        public ExecuterThreadStatus(string title, Statement currentStatement, StatementProgress progress, int? percentComplete, IReadOnlyList<ExecuterThreadStatus> childThreads)
        {
            this.Title = title;
            this.CurrentStatement = currentStatement;
            this.Progress = progress;
            this.PercentComplete = percentComplete;
            this.ChildThreads = childThreads;
        }

        public string Title { get; }
        public Statement CurrentStatement { get; }
        public StatementProgress Progress { get; }
        public int? PercentComplete { get; }
        public IReadOnlyList<ExecuterThreadStatus> ChildThreads { get; }
    }

    /// <summary>
    /// Named exclusive locks, compared ignoring case. A faulted lock is freed, and every later
    /// attempt to take it fails.
    /// </summary>
    internal sealed class ExecutionLockManager
    {
        private readonly Dictionary<string, SemaphoreSlim> locks = new Dictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> faulted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public async Task AcquireLockAsync(string lockName, CancellationToken cancellationToken)
        {
            SemaphoreSlim semaphore;
            lock (this.locks)
            {
                if (!this.locks.TryGetValue(lockName, out semaphore))
                    this.locks.Add(lockName, semaphore = new SemaphoreSlim(1, 1));
            }

            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            lock (this.locks)
            {
                if (this.faulted.Contains(lockName))
                {
                    semaphore.Release();
                    throw new ExecutionFailureException($"Lock \"{lockName}\" was faulted by another thread.");
                }
            }
        }
        public void ReleaseLock(string lockName)
        {
            lock (this.locks)
            {
                if (this.locks.TryGetValue(lockName, out var semaphore) && semaphore.CurrentCount == 0)
                    semaphore.Release();
            }
        }
        public void FaultLock(string lockName)
        {
            lock (this.locks)
                this.faulted.Add(lockName);
            this.ReleaseLock(lockName);
        }
    }
}
