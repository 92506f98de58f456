/*
 * Holds the statements and named templates of one variable scope. It is the node that links
 * statements into a tree: block statements own copies of blocks and set themselves as Parent.
 * Templates are kept in a dictionary keyed by name, ignoring case. The block writes its templates
 * and then its statements. It walks the tree as traversal contexts for validation, enumerates
 * every nested statement, and pushes the description setting down through child scopes and
 * templates.
 */
using System;
using System.Collections.Generic;
using Privobex.ExecutionEngine.Collections;
using System.Linq;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Represents a collection of statements executed in the same variable scope.
    /// </summary>
    public sealed class ScopedStatementBlock
    {
        private ReadOnlyArray<Statement> statements;
        private ReadOnlyDictionary<string, NamedTemplate> templates;

        public ScopedStatementBlock(params Statement[] statements)
            : this(statements, Enumerable.Empty<NamedTemplate>())
        {
        }
        public ScopedStatementBlock(IEnumerable<Statement> statements)
            : this(statements, Enumerable.Empty<NamedTemplate>())
        {
        }
        public ScopedStatementBlock(IEnumerable<Statement> statements, IEnumerable<NamedTemplate> templates)
        {
            if (statements == null)
                throw new ArgumentNullException(nameof(statements));
            if (templates == null)
                throw new ArgumentNullException(nameof(templates));

            this.statements = statements.ToReadOnlyArray();
            // Template names must be unique ignoring case; ToDictionary throws ArgumentException
            // on duplicates such as Deploy and deploy.
            this.templates = templates.ToDictionary(g => g.Name, StringComparer.OrdinalIgnoreCase).ToReadOnlyDictionary();
        }
        /// <summary>
        /// Used only by Copy, which fills the fields directly.
        /// </summary>
        private ScopedStatementBlock()
        {
        }

        /// <summary>
        /// Gets the statements in the scope.
        /// </summary>
        public ReadOnlyArray<Statement> Statements => this.statements;
        /// <summary>
        /// Gets the templates that belong to the parent scope.
        /// </summary>
        public ReadOnlyDictionary<string, NamedTemplate> Templates => this.templates;
        /// <summary>
        /// Gets the parent statement.
        /// </summary>
        public Statement Parent { get; internal set; }
        /// <summary>
        /// Gets or sets whether statement runtime descriptions should be evaluated.
        /// </summary>
        public bool EvaluateStatementDescriptions { get; set; }
        /// <summary>
        /// Sets whether statement runtime descriptions should be evaluated in this scope and all child scopes.
        /// </summary>
        public void SetEvaluateStatementDescriptionsRecursive(bool value = true)
        {
            // Sets this scope first, then each child scope of each statement, then each template
            // body; deeper levels are reached through the recursive calls.
            this.EvaluateStatementDescriptions = value;
            foreach (var s in this.statements)
            {
                foreach (var childScope in s.EnumerateChildScopes())
                    childScope.SetEvaluateStatementDescriptionsRecursive(value);
            }

            foreach (var t in this.templates)
            {
                t.Value.Body.SetEvaluateStatementDescriptionsRecursive(value);
            }
        }

        public void Write(ScriptWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            // Templates are written first, sorted by name whatever their declaration order, so
            // written scripts place all templates ahead of the statements.
            foreach (var template in this.Templates.Values.OrderBy(m => m.Name))
                template.Write(writer);

            foreach (var s in this.statements)
                s.Write(writer);
        }
        public IEnumerable<ScriptTraversalContext> Traverse()
        {
            // An explicit stack replaces recursion. Each popped context is yielded before its
            // children are pushed, giving a depth-first walk in which siblings come out in
            // reverse, last child first.
            var stack = new Stack<ScriptTraversalContext>();
            stack.Push(new ScriptTraversalContext(this, null));

            while (stack.Count > 0)
            {
                var current = stack.Pop();
                yield return current;

                // Children are the scope's templates followed by each statement's child contexts,
                // all with the current context as parent.
                foreach (var child in current.Scope.EnumerateChildren(current))
                    stack.Push(child);
            }
        }
        public IEnumerable<Statement> EnumerateStatements()
        {
            return EnumerateStatementsInternal(this);
        }

        /// <summary>
        /// The copy shares the same statement array and template dictionary and keeps the
        /// description flag, but starts with a null Parent, so the owner can set Parent without
        /// touching the original.
        /// </summary>
        internal ScopedStatementBlock Copy() => new ScopedStatementBlock { statements = this.statements, templates = this.templates, EvaluateStatementDescriptions = this.EvaluateStatementDescriptions };

        private IEnumerable<ScriptTraversalContext> EnumerateChildren(ScriptTraversalContext context)
        {
            return this.templates.Values.Select(t => new ScriptTraversalContext(t, context)).Concat(this.statements.SelectMany(s => s.EnumerateChildContexts(context)));
        }
        /// <summary>
        /// Works in pre-order and source order: each statement is yielded, then every statement
        /// inside its child scopes, before moving to the next. Template bodies are not entered
        /// here.
        /// </summary>
        private static IEnumerable<Statement> EnumerateStatementsInternal(ScopedStatementBlock scope)
        {
            foreach (var s in scope.Statements)
            {
                yield return s;
                foreach (var childScope in s.EnumerateChildScopes())
                {
                    foreach (var childStatement in EnumerateStatementsInternal(childScope))
                        yield return childStatement;
                }
            }
        }
    }
}
