/*
 * The name of a script variable or function together with its kind, read from its sigil: $ for a
 * scalar, @ for a vector and % for a map. Names compare ignoring case, and the same name with two
 * sigils names two different variables.
 */
using System;
using System.Linq;

namespace Privobex.ExecutionEngine
{
    public sealed class RuntimeVariableName : IEquatable<RuntimeVariableName>
    {
        public RuntimeVariableName(string name, RuntimeValueType type)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            this.Name = name;
            this.Type = type;
        }

        public string Name { get; }
        public RuntimeValueType Type { get; }

        /// <summary>
        /// Parses $name, @name, %name or the braced form ${any name}.
        /// </summary>
        public static RuntimeVariableName Parse(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 2)
                throw new FormatException($"Invalid variable name: {text}");

            var type = GetType(text[0]) ?? throw new FormatException($"Invalid variable name: {text}");
            var name = text.Substring(1);
            if (name.StartsWith("{") && name.EndsWith("}"))
                name = name.Substring(1, name.Length - 2);
            else if (!name.All(IsLegalBasicVariableCharacter))
                throw new FormatException($"Invalid variable name: {text}");

            if (name.Length == 0)
                throw new FormatException($"Invalid variable name: {text}");

            return new RuntimeVariableName(name, type);
        }
        public static bool IsLegalBasicVariableCharacter(char c) => char.IsLetterOrDigit(c) || c == '_';
        internal static RuntimeValueType? GetType(char sigil)
        {
            switch (sigil)
            {
                case '$': return RuntimeValueType.Scalar;
                case '@': return RuntimeValueType.Vector;
                case '%': return RuntimeValueType.Map;
                default: return null;
            }
        }
        internal char Sigil => this.Type == RuntimeValueType.Vector ? '@' : this.Type == RuntimeValueType.Map ? '%' : '$';

        public bool Equals(RuntimeVariableName other) => other != null && this.Type == other.Type && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as RuntimeVariableName);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name) ^ (int)this.Type;
        public override string ToString() => this.Name.All(IsLegalBasicVariableCharacter) ? this.Sigil + this.Name : this.Sigil + "{" + this.Name + "}";
    }

    public interface IRuntimeVariable
    {
        RuntimeVariableName Name { get; }
        RuntimeValue GetValue();
    }

    public interface ISettableRuntimeVariable : IRuntimeVariable
    {
        void SetValue(RuntimeValue value);
    }

    /// <summary>
    /// A variable that lives only while a script runs: in a stack frame, or as a global of the
    /// run. One created from another variable's name is an out argument, whose value PopAsync
    /// copies back to that variable.
    /// </summary>
    public sealed class ExecutionOnlyRuntimeVariable : ISettableRuntimeVariable
    {
        public ExecutionOnlyRuntimeVariable(RuntimeVariableName name, RuntimeValue value)
        {
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            this.Value = value;
        }
        public ExecutionOnlyRuntimeVariable(RuntimeVariableName name, RuntimeVariableName assignToVariable)
            : this(name, RuntimeValue.Default(name.Type))
        {
            this.AssignToVariable = assignToVariable;
        }

        public RuntimeVariableName Name { get; }
        public RuntimeValue Value { get; private set; }
        public RuntimeVariableName AssignToVariable { get; }

        public RuntimeValue GetValue() => this.Value;
        public void SetValue(RuntimeValue value) => this.Value = value;
        public override string ToString() => this.Name + " = " + this.Value;
    }

    /// <summary>
    /// An external context that must be released when the block that set it ends.
    /// </summary>
    public interface IDisposableContext
    {
        void Release();
    }
}
