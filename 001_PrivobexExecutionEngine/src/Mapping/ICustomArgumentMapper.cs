using System.Collections.Generic;

namespace Privobex.ExecutionEngine.Mapping
{
    /// <summary>
    /// An action target that takes its evaluated arguments as they are instead of through its
    /// properties; the values it leaves in OutArguments are copied to the bound variables.
    /// </summary>
    public interface ICustomArgumentMapper
    {
        RuntimeValue? DefaultArgument { get; set; }
        IReadOnlyDictionary<string, RuntimeValue> NamedArguments { get; set; }
        IDictionary<string, RuntimeValue> OutArguments { get; set; }
    }
}

namespace Privobex.ExecutionEngine.Mapping
{
    /// <summary>
    /// Compares script symbols such as argument names and property aliases, ignoring case.
    /// </summary>
    internal static class OtterScriptSymbolComparer
    {
        public static System.StringComparer Instance => System.StringComparer.OrdinalIgnoreCase;
    }
}
