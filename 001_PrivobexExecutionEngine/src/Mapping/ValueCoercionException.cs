/*
 * Defines the error raised when a runtime value cannot be converted to a requested type. It
 * derives from the engine's execution failure exception and passes the fail-fast flag, message and
 * serialization data straight to that base.
 */
using System;
using System.Runtime.Serialization;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine.Mapping
{
    /// <summary>
    /// Indicates a failure to coerce a runtime value to a specific type.
    /// </summary>
    [Serializable]
    public class ValueCoercionException : ExecutionFailureException
    {
        public ValueCoercionException() { }
        public ValueCoercionException(bool failFast) : base(failFast) { }
        public ValueCoercionException(string message) : base(message) { }
        public ValueCoercionException(bool failFast, string message) : base(failFast, message) { }
        public ValueCoercionException(RuntimeValue value, Type targetType) : base($"Cannot convert value \"{value}\" to {targetType.Name} type.") { }
        /// <summary>
        /// Example: property "Port" holding a value that prints as abc, with target int, gives:
        /// Cannot convert property "Port" value "abc" to Int32 type.
        /// </summary>
        public ValueCoercionException(RuntimeValue value, Type targetType, string propertyName) : base($"Cannot convert property \"{propertyName}\" value \"{ value}\" to {targetType.Name} type.") { }
        protected ValueCoercionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
