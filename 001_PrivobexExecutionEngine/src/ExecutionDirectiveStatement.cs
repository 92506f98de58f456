/*
 * Holds the settings of a "with" block (retry count, async with an optional token, lock with an
 * optional token, timeout, and free-form flags) and defines the statement that applies them to a
 * body. ExecutionDirective is a mutable holder whose setters check ranges and tie each token to
 * its on/off switch. The statement's main constructor reads those values once into read-only
 * properties and copies the body. Writing emits "with" and each enabled setting in a fixed order,
 * comma-separated, then the braced body.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Mutable settings object read once by the ExecutionDirectiveStatement constructor; later
    /// changes to its scalar settings do not affect a statement already built.
    /// </summary>
    public sealed class ExecutionDirective
    {
        /// <summary>
        /// Flag names compare without regard to case by default; the setter replaces the
        /// dictionary, and its comparer with it.
        /// </summary>
        public IDictionary<string, string> Flags { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private int retryCount;
        private string asyncToken;
        private string exclusiveToken;
        private TimeSpan? timeout;

        public int RetryCount
        {
            get
            {
                return this.retryCount;
            }
            set
            {
                // Negative retry counts throw; zero means no retry and is left out of the written
                // script.
                if (value < 0)
                    throw new ArgumentOutOfRangeException();

                this.retryCount = value;
            }
        }
        public bool Asynchronous { get; set; }
        public string AsyncToken
        {
            get
            {
                // While Asynchronous is false the token reads as null even if one was stored, so
                // turning Asynchronous off hides the token without erasing it.
                if (!this.Asynchronous)
                    return null;

                return this.asyncToken;
            }
            set
            {
                this.asyncToken = value;
                // A non-empty token switches Asynchronous on, but setting null or empty leaves
                // Asynchronous as it was.
                if (!string.IsNullOrEmpty(value))
                    this.Asynchronous = true;
            }
        }
        public TimeSpan? Timeout
        {
            get
            {
                return this.timeout;
            }
            set
            {
                // Null means no timeout; zero is allowed and negative values throw.
                if (value.HasValue && value.Value < TimeSpan.Zero)
                    throw new ArgumentOutOfRangeException();

                this.timeout = value;
            }
        }
        public bool Exclusive { get; set; }
        public string ExclusiveToken
        {
            get
            {
                // Null means locking is off. When Exclusive is on with no stored token the result
                // is an empty string, which the statement writes as a bare lock.
                if (!this.Exclusive)
                    return null;

                return this.exclusiveToken ?? string.Empty;
            }
            set
            {
                this.exclusiveToken = value;
                // Any non-null value, including an empty string, turns locking on, and null turns
                // it off.
                this.Exclusive = value != null;
            }
        }
    }

    /// <summary>
    /// Defines customized execution behavior for enclosed statements.
    /// </summary>
    public sealed class ExecutionDirectiveStatement : Statement
    {
        public ExecutionDirectiveStatement(ScopedStatementBlock body, ExecutionDirective config)
        {
            if (body == null)
                throw new ArgumentNullException(nameof(body));
            // A null config gives the defaults: no retry, not async, no lock, no timeout and no
            // flags.
            if (config == null)
            {
                config = new ExecutionDirective();
            }

            this.Body = body.Copy();
            this.Body.Parent = this;

            // Values come through the config's getters, so AsyncToken and ExclusiveToken arrive
            // already filtered by their switches.
            this.RetryCount = config.RetryCount;
            this.Asynchronous = config.Asynchronous;
            this.AsyncToken = config.AsyncToken;
            this.Timeout = config.Timeout;
            this.Exclusive = config.Exclusive;
            this.ExclusiveToken = config.ExclusiveToken;
            this.Flags = new Privobex.ExecutionEngine.Collections.ReadOnlyDictionary<string, string>(config.Flags);
        }

        /// <summary>
        /// The legacy constructors check these rules inline. They leave Exclusive false and
        /// ExclusiveToken null, so statements built this way never write a lock setting.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use the ExecutionDirectiveStatement(ScopedStatementBlock, ExecutionDirective) constructor instead.")]
        public ExecutionDirectiveStatement(ScopedStatementBlock body, int retryCount, bool isAsync, string asyncToken, TimeSpan? timeout, IDictionary<string, string> flags)
        {
            if (body == null)
                throw new ArgumentNullException(nameof(body));
            // An async token without async throws here, where the config type would instead hide
            // the token.
            if (!isAsync && asyncToken != null)
                throw new ArgumentException("Cannot set AsyncToken value if IsAsync is false.");
            if (retryCount < 0)
                throw new ArgumentOutOfRangeException(nameof(retryCount));

            this.Body = body.Copy();
            this.Body.Parent = this;

            this.RetryCount = retryCount;
            this.Asynchronous = isAsync;
            this.AsyncToken = asyncToken;
            this.Timeout = timeout;
            this.Flags = new Privobex.ExecutionEngine.Collections.ReadOnlyDictionary<string, string>(flags ?? new Dictionary<string, string>());
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use the ExecutionDirectiveStatement(ScopedStatementBlock, ExecutionDirective) constructor instead.")]
        public ExecutionDirectiveStatement(ScopedStatementBlock body, int retryCount, string asyncToken)
            : this(body, retryCount, true, asyncToken, null, null)
        {
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use the ExecutionDirectiveStatement(ScopedStatementBlock, ExecutionDirective) constructor instead.")]
        public ExecutionDirectiveStatement(ScopedStatementBlock body, int retryCount)
            : this(body, retryCount, false, null, null, null)
        {
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use the ExecutionDirectiveStatement(ScopedStatementBlock, ExecutionDirective) constructor instead.")]
        public ExecutionDirectiveStatement(ScopedStatementBlock body, bool isAsync)
            : this(body, 0, isAsync, null, null, null)
        {
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use the ExecutionDirectiveStatement(ScopedStatementBlock, ExecutionDirective) constructor instead.")]
        public ExecutionDirectiveStatement(ScopedStatementBlock body, string asyncToken)
            : this(body, 0, true, asyncToken, null, null)
        {
        }

        /// <summary>
        /// Gets the number of times to retry the inner statements if an error occurs.
        /// </summary>
        public int RetryCount { get; }
        /// <summary>
        /// Gets a value indicating whether the inner statements can be executed asynchronously.
        /// </summary>
        public bool Asynchronous { get; }
        /// <summary>
        /// Gets an identifier given to the inner statements that can be awaited by other statements.
        /// </summary>
        public string AsyncToken { get; }
        /// <summary>
        /// Gets the time to wait for the operation to complete before failing.
        /// </summary>
        public TimeSpan? Timeout { get; }
        /// <summary>
        /// Gets an identifier given to the inner statements that prevents other statements with the same token from being executed at the same time.
        /// </summary>
        public string ExclusiveToken { get; }
        /// <summary>
        /// Gets a value indicating whether exclusive locking is enabled
        /// </summary>
        public bool Exclusive { get; }
        /// <summary>
        /// Gets a dictionary of statement flags.
        /// </summary>
        public Privobex.ExecutionEngine.Collections.ReadOnlyDictionary<string, string> Flags { get; }
        /// <summary>
        /// Gets the inner statements of the execution directive block.
        /// </summary>
        public ScopedStatementBlock Body { get; }

        /// <summary>
        /// The output ends with the body's closing brace, so no separator is needed.
        /// </summary>
        internal override bool RequiresStatementSeparator => false;

        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            writer.BeginStatement();
            writer.Write("with ");
            // isFirst turns true once any setting has been written, and from then on it means a
            // comma is needed before the next one.
            bool isFirst = false;
            // Settings appear in a fixed order: retry, async, lock, timeout, then flags. For
            // example, RetryCount 2 with token-less async and a 30-second timeout writes "with
            // retry = 2, async, timeout = 30".
            if (this.RetryCount > 0)
            {
                writer.Write("retry = " + this.RetryCount.ToString());
                isFirst = true;
            }
            if (this.Asynchronous)
            {
                if (isFirst)
                    writer.Write(", ");

                writer.Write("async");
                if (!string.IsNullOrWhiteSpace(this.AsyncToken))
                    writer.Write(" = " + this.AsyncToken);

                isFirst = true;
            }
            // The test is against null rather than Exclusive, since the getter gives null when
            // locking is off and an empty string for a lock without a token.
            if (this.ExclusiveToken != null)
            {
                if (isFirst)
                    writer.Write(", ");

                writer.Write("lock");
                if (!string.IsNullOrWhiteSpace(this.ExclusiveToken))
                    writer.Write(" = " + this.ExclusiveToken);

                isFirst = true;
            }
            if (this.Timeout != null)
            {
                if (isFirst)
                    writer.Write(", ");

                // The timeout is written in seconds from TotalSeconds, so a TimeSpan of 90 seconds
                // writes timeout = 90; a fraction always takes a dot, whatever the culture.
                writer.Write("timeout = " + this.Timeout.Value.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
                isFirst = true;
            }
            if (this.Flags.Count > 0)
            {
                foreach (var item in this.Flags)
                {
                    // Flags follow the same comma rule. A flag with a null value is written as its
                    // name alone, and any other flag as name = value.
                    if (isFirst)
                        writer.Write(", ");
                    else
                        isFirst = true;

                    writer.Write(item.Key);
                    if (item.Value != null)
                    {
                        writer.Write(" = ");
                        writer.Write(item.Value);
                    }
                }
            }
            // With no settings at all the output is "with " followed directly by the block.
            writer.EnterBlock();
            this.Body.Write(writer);
            writer.ExitBlock();
        }
        internal override System.Threading.Tasks.Task ExecuteAsync(Executer.ExecuterThread executer)
        {
            return executer.ExecuteAsync(this);
        }

        internal override System.Collections.Generic.IEnumerable<ScriptTraversalContext> EnumerateChildContexts(ScriptTraversalContext parent)
        {
            yield return new ScriptTraversalContext(this.Body, parent);
        }
        internal override System.Collections.Generic.IEnumerable<ScopedStatementBlock> EnumerateChildScopes()
        {
            return new[] { this.Body };
        }
    }
}
