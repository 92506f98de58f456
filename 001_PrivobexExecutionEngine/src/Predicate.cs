/*
 * The condition of an if statement. A bare value is a TruePredicate, true when the value reads as
 * true; a == b and a != b compare two values; !, && and || combine conditions. The executer thread
 * evaluates the value predicates.
 */
using System;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Base of all conditions; the internal constructor keeps subclasses inside this assembly. Each
    /// subclass both evaluates and writes itself.
    /// </summary>
    public abstract class Predicate
    {
        internal Predicate() { }

        /// <summary>
        /// Value predicates pass themselves to the executer thread, which chooses the overload for
        /// their type; the combinators await their operands here instead.
        /// </summary>
        internal abstract ValueTask<bool> EvaluateAsync(ExecuterThread executer);
        internal abstract void Write(ScriptWriter writer);
        /// <summary>
        /// Writes one operand through WriteLiteral, passing the characters that the operators and
        /// grouping written in this file use, plus '{'.
        /// </summary>
        internal static void WriteValue(ScriptWriter writer, string value) => writer.WriteLiteral(value, '&', '|', '=', '!', ')', '{', '(');
    }

    public sealed class TruePredicate : Predicate
    {
        /// <summary>
        /// A null value becomes empty, so Value and ToString never return null.
        /// </summary>
        public TruePredicate(string value) => this.Value = value ?? string.Empty;
        public string Value { get; }
        internal override ValueTask<bool> EvaluateAsync(ExecuterThread executer) => executer.EvaluateAsync(this);
        internal override void Write(ScriptWriter writer) => WriteValue(writer, this.Value);
        public override string ToString() => this.Value;
    }

    /// <summary>
    /// Compares two values written on either side of an operator.
    /// </summary>
    public abstract class ComparisonPredicate : Predicate
    {
        /// <summary>
        /// private protected lets only derived classes in this assembly call it; both operands turn
        /// null into empty.
        /// </summary>
        private protected ComparisonPredicate(string value1, string value2)
        {
            this.Value1 = value1 ?? string.Empty;
            this.Value2 = value2 ?? string.Empty;
        }
        public string Value1 { get; }
        public string Value2 { get; }
        private protected abstract string Operator { get; }
        internal override void Write(ScriptWriter writer)
        {
            WriteValue(writer, this.Value1);
            // The operator is padded by one space on each side: through ToString,
            // EqualityPredicate("$a", "b") prints as $a == b.
            writer.Write(" " + this.Operator + " ");
            WriteValue(writer, this.Value2);
        }
        public override string ToString() => this.Value1 + " " + this.Operator + " " + this.Value2;
    }

    public sealed class EqualityPredicate : ComparisonPredicate
    {
        public EqualityPredicate(string value1, string value2) : base(value1, value2) { }
        private protected override string Operator => "==";
        internal override ValueTask<bool> EvaluateAsync(ExecuterThread executer) => executer.EvaluateAsync(this);
    }

    public sealed class InequalityPredicate : ComparisonPredicate
    {
        public InequalityPredicate(string value1, string value2) : base(value1, value2) { }
        private protected override string Operator => "!=";
        internal override ValueTask<bool> EvaluateAsync(ExecuterThread executer) => executer.EvaluateAsync(this);
    }

    public sealed class NotPredicate : Predicate
    {
        public NotPredicate(Predicate operand) => this.Operand = operand ?? throw new ArgumentNullException(nameof(operand));
        public Predicate Operand { get; }
        /// <summary>
        /// Awaits the operand fully, then negates it; the operand is always evaluated.
        /// </summary>
        internal override async ValueTask<bool> EvaluateAsync(ExecuterThread executer) => !await this.Operand.EvaluateAsync(executer).ConfigureAwait(false);
        internal override void Write(ScriptWriter writer)
        {
            // The operand is always wrapped in !( ), so a compound operand keeps its grouping:
            // Not(And(a, b)) prints as !((a && b)).
            writer.Write("!(");
            this.Operand.Write(writer);
            writer.Write(')');
        }
        public override string ToString() => "!(" + this.Operand + ")";
    }

    public sealed class AndPredicate : Predicate
    {
        public AndPredicate(Predicate left, Predicate right)
        {
            this.Left = left ?? throw new ArgumentNullException(nameof(left));
            this.Right = right ?? throw new ArgumentNullException(nameof(right));
        }
        public Predicate Left { get; }
        public Predicate Right { get; }
        /// <summary>
        /// Short-circuits: the right operand is awaited only when the left is true, so otherwise
        /// its evaluation and any work the executer does for it are skipped.
        /// </summary>
        internal override async ValueTask<bool> EvaluateAsync(ExecuterThread executer) => await this.Left.EvaluateAsync(executer).ConfigureAwait(false) && await this.Right.EvaluateAsync(executer).ConfigureAwait(false);
        internal override void Write(ScriptWriter writer)
        {
            // Every And and Or is wrapped in parentheses, so the written text shows the tree's
            // grouping whatever the operator precedence: And(Or(a, b), c) prints as ((a || b) &&
            // c).
            writer.Write('(');
            this.Left.Write(writer);
            writer.Write(" && ");
            this.Right.Write(writer);
            writer.Write(')');
        }
        public override string ToString() => "(" + this.Left + " && " + this.Right + ")";
    }

    public sealed class OrPredicate : Predicate
    {
        public OrPredicate(Predicate left, Predicate right)
        {
            this.Left = left ?? throw new ArgumentNullException(nameof(left));
            this.Right = right ?? throw new ArgumentNullException(nameof(right));
        }
        public Predicate Left { get; }
        public Predicate Right { get; }
        /// <summary>
        /// Short-circuits the other way: the right operand is awaited only when the left is false.
        /// </summary>
        internal override async ValueTask<bool> EvaluateAsync(ExecuterThread executer) => await this.Left.EvaluateAsync(executer).ConfigureAwait(false) || await this.Right.EvaluateAsync(executer).ConfigureAwait(false);
        internal override void Write(ScriptWriter writer)
        {
            writer.Write('(');
            this.Left.Write(writer);
            writer.Write(" || ");
            this.Right.Write(writer);
            writer.Write(')');
        }
        public override string ToString() => "(" + this.Left + " || " + this.Right + ")";
    }
}
