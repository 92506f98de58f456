/*
 * Models an if statement with a required true branch and an optional else branch, each copied and
 * parented to this statement. Writing emits "if", the predicate's own text and the true block,
 * then a separate "else" block when one exists. Traversal and scope enumeration report the true
 * branch first, and the else branch only when it exists.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Conditionally executes a body of statements.
    /// </summary>
    public sealed class PredicateStatement : Statement
    {
        public PredicateStatement(Predicate predicate, ScopedStatementBlock trueStatements, ScopedStatementBlock falseStatements)
        {
            // The else branch is the only optional part; FalseStatements stays null when none is
            // given.
            if (predicate == null)
                throw new ArgumentNullException(nameof(predicate));
            if (trueStatements == null)
                throw new ArgumentNullException(nameof(trueStatements));

            this.Predicate = predicate;
            this.TrueStatements = trueStatements.Copy();
            this.TrueStatements.Parent = this;

            if (falseStatements != null)
            {
                this.FalseStatements = falseStatements.Copy();
                this.FalseStatements.Parent = this;
            }
        }
        public PredicateStatement(Predicate predicate, ScopedStatementBlock trueStatements)
            : this(predicate, trueStatements, null)
        {
        }

        public Predicate Predicate { get; }
        public ScopedStatementBlock TrueStatements { get; }
        public ScopedStatementBlock FalseStatements { get; }

        /// <summary>
        /// Both branches end in a closing brace, so no separator is needed.
        /// </summary>
        internal override bool RequiresStatementSeparator => false;

        protected override void WriteInternal(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            writer.BeginStatement();
            writer.Write("if ");
            // The predicate writes its own text directly after the keyword.
            this.Predicate.Write(writer);
            writer.EnterBlock();
            this.TrueStatements.Write(writer);
            writer.ExitBlock();

            if (FalseStatements != null)
            {
                // The else part starts as its own statement after the true block closes.
                writer.BeginStatement();
                writer.Write("else");
                writer.EnterBlock();
                this.FalseStatements.Write(writer);
                writer.ExitBlock();
            }
        }
        internal override System.Threading.Tasks.Task ExecuteAsync(Executer.ExecuterThread executer)
        {
            return executer.ExecuteAsync(this);
        }

        internal override IEnumerable<ScriptTraversalContext> EnumerateChildContexts(ScriptTraversalContext parent)
        {
            // Both branch contexts share this statement's parent context. In
            // ScopedStatementBlock.Traverse the stack visits the else branch before the true
            // branch, because the else branch is pushed last.
            yield return new ScriptTraversalContext(this.TrueStatements, parent);
            if (FalseStatements != null)
                yield return new ScriptTraversalContext(this.FalseStatements, parent);
        }
        internal override IEnumerable<ScopedStatementBlock> EnumerateChildScopes()
        {
            yield return this.TrueStatements;
            if (FalseStatements != null)
                yield return this.FalseStatements;
        }
    }
}
