/*
 * Reference-counts the consumers of a named scope, so the scope begins when the first consumer
 * arrives and ends when the last one leaves. The counts chain up through the parent, so a parent
 * stays open while any child is open. Subclasses supply the real logging and begin/end behavior
 * through the virtual methods, which do nothing here.
 */
using System;
using System.Threading;

namespace Privobex.ExecutionEngine.Executer
{
    /// <summary>
    /// Represents a scope for message output and execution state.
    /// </summary>
    public class ActiveNamedScope
    {
        /// <summary>
        /// Number of current consumers. It is changed only through Interlocked, so concurrent add
        /// and release calls keep an exact count.
        /// </summary>
        private int refCount;

        /// <summary>
        /// Initializes a new instance of the ActiveNamedScope type.
        /// </summary>
        /// <param name="current">Identifer for the scope.</param>
        /// <param name="parent">Parent log scope (or null if this scope represents the root scope).</param>
        public ActiveNamedScope(ScopeIdentifier current, ActiveNamedScope parent)
        {
            this.Current = current ?? throw new ArgumentNullException(nameof(current));
            this.Parent = parent;
        }

        /// <summary>
        /// Gets the identifier for the scope.
        /// </summary>
        public ScopeIdentifier Current { get; }
        /// <summary>
        /// Gets the parent log scope.
        /// </summary>
        public ActiveNamedScope Parent { get; }

        /// <summary>
        /// Logs a message at the specified level.
        /// </summary>
        /// <param name="level">Log level.</param>
        /// <param name="message">Message.</param>
        public virtual void Log(LogLevel level, string message) { }
        /// <summary>
        /// Indicates that a new scope should be started.
        /// </summary>
        public virtual void BeginScope() { }
        /// <summary>
        /// Indicates that a scope should be torn down.
        /// </summary>
        public virtual void EndScope() { }
        /// <summary>
        /// Adds a consumer to the scope, triggering a <see cref="BeginScope"/> if this is the first consumer.
        /// </summary>
        public void AddReference()
        {
            // Only the 0-to-1 transition acts. The parent is referenced first, so it has begun
            // before this scope begins.
            if (Interlocked.Increment(ref this.refCount) == 1)
            {
                this.Parent?.AddReference();
                this.BeginScope();
            }
        }
        /// <summary>
        /// Removes a consumer from the scope, triggering an <see cref="EndScope"/> if the last consumer is removed.
        /// </summary>
        /// <returns>True if the last consumer was removed; otherwise false.</returns>
        public bool Release()
        {
            if (Interlocked.Decrement(ref this.refCount) == 0)
            {
                try
                {
                    // EndScope runs before the parent is released, so children end before their
                    // parents. The finally releases the parent even if EndScope throws.
                    this.EndScope();
                }
                finally
                {
                    try
                    {
                        // Exceptions from releasing the parent are discarded, so if EndScope
                        // threw, that is the exception that propagates.
                        this.Parent?.Release();
                    }
                    catch
                    {
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
