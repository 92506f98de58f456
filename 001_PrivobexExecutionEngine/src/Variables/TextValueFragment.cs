/*
 * The parsed form of script text. A TextValueFragment is one part of it: literal text, a variable,
 * a function call, an array or map, an index or map key, or a compound of several scalar parts.
 * Fragments evaluate against an IVariableEvaluationContext and write themselves back as script
 * text: WriteOuter for top-level text and WriteInner inside lists and argument lists.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Variables
{
    public abstract class TextValueFragment
    {
        internal TextValueFragment() { }

        internal abstract ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context);
        internal abstract void WriteOuter(TextWriter writer);
        internal virtual void WriteInner(TextWriter writer) => this.WriteOuter(writer);
    }

    /// <summary>
    /// A fragment whose value type is known when the text is parsed.
    /// </summary>
    public interface IEvaluatedValue
    {
        RuntimeValueType Type { get; }
    }

    /// <summary>
    /// A fragment that names a member of a list or map, so it can be assigned to.
    /// </summary>
    public interface IMemberAssignableValue
    {
        Task AssignMemberAsync(RuntimeValue value, IVariableEvaluationContext context);
    }

    public sealed class VariableTextValue : TextValueFragment, IEvaluatedValue
    {
        public VariableTextValue(RuntimeVariableName variableName)
        {
            this.VariableName = variableName ?? throw new ArgumentNullException(nameof(variableName));
        }

        public RuntimeVariableName VariableName { get; }
        RuntimeValueType IEvaluatedValue.Type => this.VariableName.Type;

        public override string ToString() => this.VariableName.ToString();
        internal override ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
        {
            var value = context.TryGetVariableValue(this.VariableName);
            if (value == null)
                throw new VariableEvaluationException($"Could not resolve variable {this.VariableName}.");

            return new ValueTask<RuntimeValue>(value.Value);
        }
        internal override void WriteOuter(TextWriter writer) => this.Write(writer, false);
        /// <summary>
        /// Writes $name, or ${name} when delimited is true so that following text is not read as
        /// part of the name.
        /// </summary>
        internal void Write(TextWriter writer, bool delimited)
        {
            if (delimited)
                writer.Write(this.VariableName.Sigil + "{" + this.VariableName.Name + "}");
            else
                writer.Write(this.VariableName.ToString());
        }
    }

    public sealed class VariableEvaluationException : Exception
    {
        public VariableEvaluationException(string message) : base(message) { }
    }
}
