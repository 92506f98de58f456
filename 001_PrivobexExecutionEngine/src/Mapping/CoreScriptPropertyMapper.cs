/*
 * Maps a script action's arguments onto an operation object through reflection, then copies the
 * object's output properties back into script variables. SetPropertiesAsync takes one of two
 * paths. If the target acts as an ICustomArgumentMapper, it receives the evaluated arguments as
 * they are. Otherwise the target is unwrapped from a template container if it is one, its
 * DefaultProperty is set from the first positional argument, string DefaultValue attributes are
 * applied, and then named arguments are matched to properties by script alias. CoerceValue
 * converts each value to the property type, and ReadOutputs converts output properties into the
 * variable's runtime type. Subclasses supply the container interface, the aliases and the output
 * and expansion rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Collections;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine.Mapping
{
    public abstract class CoreScriptPropertyMapper
    {
        /// <summary>
        /// An open generic interface definition; a target that implements a closed form of it is
        /// treated as a container, and that form's single type argument becomes the type whose
        /// properties are mapped.
        /// </summary>
        protected abstract Type TemplateContainerType { get; }

        /// <summary>
        /// Receives the extracted template type, not the container's type, yet the returned
        /// property is read from and written to the container object.
        /// </summary>
        protected abstract PropertyInfo GetTemplateContainerTemplateProperty(Type templateType);

        /// <summary>
        /// Each alias becomes a lookup key, so a property with no aliases can never be set or read
        /// by name.
        /// </summary>
        protected abstract IEnumerable<string> GetScriptAliases(PropertyInfo property);
        /// <summary>
        /// Output properties are left out of argument mapping, and they are the only properties
        /// that ReadOutputs copies back.
        /// </summary>
        protected abstract bool IsOutputProperty(PropertyInfo property);
        /// <summary>
        /// When false, SetPropertyValueAsync takes the raw argument text as the value instead of
        /// evaluating it.
        /// </summary>
        protected abstract bool ShouldExpandVariables(PropertyInfo property);

        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use SetPropertiesAsync instead. This is just a wrapper that waits on SetPropertiesAsync.", true)]
        public void SetProperties(object target, ActionStatement action, IVariableEvaluationContext variableContext, OperationInputState hash)
        {
            // Blocks the caller until the async version finishes; the attribute's error flag turns
            // any compiled call into an error.
            this.SetPropertiesAsync(target, action, variableContext, hash).GetAwaiter().GetResult();
        }

        public async Task SetPropertiesAsync(object target, ActionStatement action, IVariableEvaluationContext variableContext, OperationInputState hash)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            // handle ICustomArgumentMapper implementations
            if (this.GetCustomArgumentMapper(target) is ICustomArgumentMapper customMapper)
            {
                // Only the first positional argument is used, and any further ones are ignored.
                if (action.PositionalArguments.Count > 0)
                {
                    // cannot lazily evaluate here since a specific property needs to be set
                    var value = await ProcessedString.Parse(action.PositionalArguments[0]).EvaluateValueAsync(variableContext).ConfigureAwait(false);
                    customMapper.DefaultArgument = value;
                    hash?.AddPositional(value);
                }

                // Keys ignore case, so a name repeated in another case keeps the last value; the
                // hash also keeps only the last value, because AddProperty overwrites.
                var named = new Dictionary<string, RuntimeValue>(StringComparer.OrdinalIgnoreCase);
                foreach (var arg in action.Arguments)
                {
                    // cannot lazily evaluate here since a specific property needs to be set
                    var value = await ProcessedString.Parse(arg.Value).EvaluateValueAsync(variableContext).ConfigureAwait(false);
                    hash?.AddProperty(arg.Key, value);
                    named[arg.Key] = value;
                }

                customMapper.NamedArguments = named;
                // Each declared out argument starts as an empty string; ReadOutputs later copies
                // back whatever values the mapper leaves under these keys.
                customMapper.OutArguments = action.OutArguments.Keys.ToDictionary(k => k, v => new RuntimeValue(string.Empty), StringComparer.OrdinalIgnoreCase);
                // Returning here skips container unwrapping, defaults and reflection-based mapping
                // entirely.
                return;
            }

            // must unwrap type while reading arguments, unlike above, since custom mapper gives direct control
            // of the target object
            var targetType = target.GetType();
            // Null when the target implements no closed form of TemplateContainerType.
            var concreteType = this.ExtractTemplateContainerType(targetType);
            if (concreteType != null)
            {
                targetType = concreteType;
                var templateProp = this.GetTemplateContainerTemplateProperty(concreteType);
                var concreteInstance = templateProp.GetValue(target);
                if (concreteInstance == null)
                {
                    // Creates the template type with its parameterless constructor and stores it
                    // in the container, so later calls reuse the same instance.
                    concreteInstance = Activator.CreateInstance(targetType);
                    templateProp.SetValue(target, concreteInstance);
                }

                target = concreteInstance;
            }

            // If the type has no DefaultPropertyAttribute, or the attribute names no property, the
            // positional argument is dropped and is not hashed.
            if (action.PositionalArguments.Count > 0)
            {
                var defaultProperty = targetType.GetCustomAttribute<DefaultPropertyAttribute>();
                if (defaultProperty != null)
                {
                    var prop = targetType.GetProperty(defaultProperty.Name);
                    if (prop != null)
                    {
                        // cannot lazily evaluate here since a specific property needs to be set
                        var value = await this.SetPropertyValueAsync(target, variableContext, action.PositionalArguments[0], prop).ConfigureAwait(false);
                        hash?.AddPositional(value);
                    }
                }
            }

            // Built once from the resolved template type and shared by the defaults step and the
            // named-argument step.
            var targetProperties = this.GetTargetProperties(targetType);

            // Defaults are applied before named arguments, so an explicit argument overwrites its
            // default; defaults are never added to the hash.
            var defaults = GetPropertiesWithDefaults(targetProperties);
            foreach (var propertyDefault in defaults)
            {
                await this.SetPropertyValueAsync(target, variableContext, propertyDefault.Item2, propertyDefault.Item1).ConfigureAwait(false);
            }

            foreach (var arg in action.Arguments)
            {
                // The lookup uses OtterScriptSymbolComparer, and names that match no property are
                // ignored without error.
                targetProperties.TryGetValue(arg.Key, out var property);
                if (property != null)
                {
                    // cannot lazily evaluate here since a specific property needs to be set
                    var value = await this.SetPropertyValueAsync(target, variableContext, arg.Value, property).ConfigureAwait(false);
                    hash?.AddProperty(arg.Key, value);
                }
            }
        }

        /// <summary>
        /// Writes each requested output into its script variable; keys that match nothing are
        /// skipped without error.
        /// </summary>
        public void ReadOutputs(object target, IEnumerable<KeyValuePair<string, RuntimeVariableName>> variables, IExecuterContext executerContext)
        {
            if (this.GetCustomArgumentMapper(target) is ICustomArgumentMapper customMapper)
            {
                foreach (var output in variables)
                {
                    // Only variables whose key is still present in OutArguments are set, and any
                    // others keep their current value.
                    if (customMapper.OutArguments.TryGetValue(output.Key, out var value))
                        executerContext.SetVariableValue(output.Value, value);
                }
            }
            else
            {
                // Walks the type and then its base types collecting public instance properties;
                // each alias of an output property maps to the first property found, so the most
                // derived type wins on an alias clash.
                var outputProperties = GetBaseTypes(target.GetType()).SelectMany(t => t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty), (t, p) => new { t, p })
                .SelectMany(a => this.GetScriptAliases(a.p), (b, a) => new { typeAndProperty = b, alias = a }).Where(a => this.IsOutputProperty(a.typeAndProperty.p))
                .Select(a => new { alias = a.alias, p = a.typeAndProperty.p }).GroupBy(a => a.alias, a => a.p, OtterScriptSymbolComparer.Instance)
                .ToDictionary(g => g.Key, g => g.First(), OtterScriptSymbolComparer.Instance);

                foreach (var output in variables)
                {
                    outputProperties.TryGetValue(output.Key, out var prop);
                    if (prop != null)
                    {
                        // Converts to the kind the variable declares (scalar, vector or map), not
                        // by the property's own shape.
                        var value = GetVariableValue(prop.GetValue(target), prop.PropertyType, output.Value.Type);
                        executerContext.SetVariableValue(output.Value, value);
                    }
                }
            }
        }

        [Obsolete("Use SetNamedPropertiesAsync instead. This is just a wrapper that waits on SetNamedPropertiesAsync.", true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SetNamedProperties(object target, IEnumerable<KeyValuePair<string, RuntimeValue>> arguments)
        {
        }

        /// <summary>
        /// Defaults are still parsed and evaluated against variableContext, but the supplied
        /// arguments are already runtime values, so they are only coerced and never parsed.
        /// </summary>
        public async Task SetNamedPropertiesAsync(object target, IEnumerable<KeyValuePair<string, RuntimeValue>> arguments, IVariableEvaluationContext variableContext)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            if (arguments == null)
                throw new ArgumentNullException(nameof(arguments));

            var targetProperties = this.GetTargetProperties(target.GetType());
            var defaults = GetPropertiesWithDefaults(targetProperties);
            foreach (var propertyDefault in defaults)
            {
                await this.SetPropertyValueAsync(target, variableContext, propertyDefault.Item2, propertyDefault.Item1).ConfigureAwait(false);
            }

            foreach (var argument in arguments)
            {
                targetProperties.TryGetValue(argument.Key, out var property);
                if (property != null)
                {
                    var value = this.CoerceValue(argument.Value, property);
                    property.SetValue(target, value);
                }
            }
        }

        public Task SetNamedPropertiesAsync(object target, IEnumerable<KeyValuePair<string, RuntimeValue>> arguments)
        {
            // Passes no evaluation context on to the three-argument overload.
            return this.SetNamedPropertiesAsync(target, arguments, null);
        }

        public object CoerceValue(RuntimeValue value, PropertyInfo property)
        {
            return this.CoerceValue(value, property, null);
        }

        /// <summary>
        /// An explicit type overrides the property type so that collection elements can be coerced
        /// recursively; the property itself is still used for error messages.
        /// </summary>
        public object CoerceValue(RuntimeValue value, PropertyInfo property, Type type)
        {
            type ??= property.PropertyType;

            // get underlying types for nullables or leave if not nullable
            var finalType = Nullable.GetUnderlyingType(type) ?? type;

            // Checked before the enumerable test; the map is returned through AsDictionary without
            // converting its key or value types.
            if (IsDictionaryType(finalType))
            {
                if (value.ValueType != RuntimeValueType.Map)
                    throw new ValueCoercionException("Invalid value for property " + property.Name + "; expected map.");
                return value.AsDictionary();
            }

            // Only a property typed exactly IEnumerable<T> takes this path; arrays and List<T> go
            // on to scalar coercion.
            var enumerableType = GetEnumerableType(finalType);
            if (enumerableType != null)
            {
                var list = value.AsEnumerable();
                // When AsEnumerable yields null, the single value is wrapped in a one-element
                // array, e.g. a scalar "a" for IEnumerable<string> gives string[] { "a" }.
                if (list == null)
                {
                    var array = Array.CreateInstance(enumerableType, 1);
                    array.SetValue(this.CoerceValue(value, property, enumerableType), 0);
                    return array;
                }
                else
                {
                    // Each element is coerced recursively to the element type, and the resulting
                    // List<T> can be assigned to the IEnumerable<T> property.
                    var items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(enumerableType));
                    foreach (var item in list)
                    {
                        var result = this.CoerceValue(item, property, enumerableType);
                        items.Add(result);
                    }

                    return items;
                }
            }

            try
            {
                return CoerceScalarValue(value, finalType, property);
            }
            catch (Exception ex) when (!(ex is ValueCoercionException))
            {
                throw new ValueCoercionException(value, finalType, property.Name);
            }
        }

        /// <summary>
        /// Recognizes only IEnumerable&lt;T&gt; itself, not types that implement it, and returns T
        /// or null.
        /// </summary>
        public static Type GetEnumerableType(Type type)
        {
            if (!type.IsGenericType)
                return null;

            if (type.GetGenericTypeDefinition() != typeof(IEnumerable<>))
                return null;

            return type.GenericTypeArguments[0];
        }

        public static bool IsDictionaryType(Type type)
        {
            return IsDictionaryType(type, out _, out _);
        }
        /// <summary>
        /// Only the IDictionary&lt;,&gt; and IReadOnlyDictionary&lt;,&gt; interface types match; a
        /// concrete Dictionary&lt;,&gt; returns false.
        /// </summary>
        public static bool IsDictionaryType(Type type, out Type keyType, out Type valueType)
        {
            keyType = null;
            valueType = null;

            if (!type.IsGenericType)
                return false;

            var genericTypeOfType = type.GetGenericTypeDefinition();
            if (genericTypeOfType == typeof(IReadOnlyDictionary<,>) || genericTypeOfType == typeof(IDictionary<,>))
            {
                var arguments = type.GetGenericArguments();
                keyType = arguments[0];
                valueType = arguments[1];
                return true;
            }

            return false;
        }

        protected virtual ICustomArgumentMapper GetCustomArgumentMapper(object instance)
        {
            return instance as ICustomArgumentMapper;
        }

        protected virtual object CoerceScalarValue(RuntimeValue value, Type type, PropertyInfo property)
        {
            if (type == typeof(string))
            {
                var str = value.AsString();
                if (str == null)
                    throw new ValueCoercionException(value, type, property.Name);

                return str;
            }
            else if (type == typeof(bool))
            {
                // A null result means the value could not be read as a boolean.
                var b = value.AsBoolean();
                if (b == null)
                    throw new ValueCoercionException(value, type, property.Name);

                return b;
            }
            else if (type == typeof(SecureString))
            {
                var plain = value.AsString();
                if (plain == null)
                    throw new ValueCoercionException(value, type, property.Name);

                // The plain text is copied one character at a time and the result is then sealed
                // read-only.
                var secure = new SecureString();
                foreach (var ch in plain)
                    secure.AppendChar(ch);

                secure.MakeReadOnly();
                return secure;
            }
            else if (type.IsEnum)
            {
                // A flags enum accepts a vector of member names that are parsed one by one and
                // combined with bitwise OR; dynamic is needed because Enum.Parse returns boxed
                // values.
                if (type.IsDefined(typeof(FlagsAttribute)) && value.ValueType == RuntimeValueType.Vector)
                {
                    var items = new List<object>();
                    foreach (var item in value.AsEnumerable())
                        items.Add(Enum.Parse(type, item.AsString()));

                    if (items.Count > 0)
                    {
                        dynamic result = items[0];
                        foreach (dynamic item in items.Skip(1))
                            result |= item;

                        return result;
                    }
                    else
                    {
                        // An empty vector returns the integer zero.
                        return 0;
                    }
                }

                // Enum.Parse accepts member names, numeric strings and, for flags, comma-separated
                // names, and it is case-sensitive.
                return Enum.Parse(type, value.AsString());
            }
            else if (type == typeof(RuntimeValue))
            {
                return value;
            }
            else
            {
                // Fallback for IConvertible types using the current culture, e.g. "42" for an int
                // property gives 42.
                return Convert.ChangeType(value.AsString(), type);
            }
        }

        /// <summary>
        /// Yields the type itself and then each base type, up to and including object.
        /// </summary>
        private static IEnumerable<Type> GetBaseTypes(Type type)
        {
            var currentType = type;
            while (currentType != null)
            {
                yield return currentType;
                currentType = currentType.BaseType;
            }
        }
        /// <summary>
        /// Only implemented interfaces are checked, and if several match, the first one found is
        /// used.
        /// </summary>
        private Type ExtractTemplateContainerType(Type type)
        {
            return type.GetInterfaces().Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == this.TemplateContainerType).Select(t => t.GetGenericArguments()[0]).FirstOrDefault();
        }

        private static RuntimeValue GetVariableValue(object data, Type type, RuntimeValueType variableType)
        {
            // A RuntimeValue property is returned as it is, whatever kind the variable declares.
            if (type == typeof(RuntimeValue))
                return (RuntimeValue)data; // passing RuntimeValue bypasses all logic

            var enumerableType = GetEnumerableType(type);

            switch (variableType)
            {
                case RuntimeValueType.Scalar:
                    if (enumerableType != null)
                    {
                        return (RuntimeValue)((data as IEnumerable).Cast<object>().DefaultIfEmpty(string.Empty).First()?.ToString() ?? string.Empty);
                    }

                    // A null property value becomes an empty string.
                    return (RuntimeValue)(data?.ToString() ?? string.Empty);
                case RuntimeValueType.Vector:
                    if (enumerableType != null)
                    {
                        return new RuntimeValue(
                            ((System.Collections.IEnumerable)data).Cast<object>()
                            .Select(o => GetVariableValue(o, enumerableType, RuntimeValueType.Scalar)) // this is now a nested RuntimeValue
                        );
                    }

                    // A non-enumerable property read into a vector becomes a one-element list,
                    // e.g. 5 gives ["5"].
                    return new RuntimeValue(new[] { new RuntimeValue(data?.ToString() ?? string.Empty) });

                case RuntimeValueType.Map:
                    if (data is IDictionary<string, RuntimeValue> d)
                    {
                        return new RuntimeValue(d);
                    }
                    else if (data is IReadOnlyDictionary<string, RuntimeValue> ro)
                    {
                        // A read-only dictionary is copied into a new Dictionary, because
                        // RuntimeValue is built from IDictionary here.
                        return new RuntimeValue((IDictionary<string, RuntimeValue>)ro.ToDictionary(v => v.Key, v => v.Value));
                    }
                    else
                    {
                        // Any other property type cannot become a map, and the action fails.
                        throw new ExecutionFailureException("Cannot convert from " + type.FullName + " to map. Only IReadOnlyDictionary<string, RuntimeValue> and IDictionary<string, RuntimeValue> are supported types.");
                    }
            }

            // Reached only when the variable type is not scalar, vector or map.
            throw new ArgumentException("Unexpected value type: " + variableType);
        }
        /// <summary>
        /// Returns the uncoerced RuntimeValue, so callers hash the script-level value and not the
        /// converted object.
        /// </summary>
        private async ValueTask<RuntimeValue> SetPropertyValueAsync(object target, IVariableEvaluationContext variableContext, string propertyValue, PropertyInfo property)
        {
            RuntimeValue value;
            if (!this.ShouldExpandVariables(property))
            {
                // The text is used literally, so any variable references in it stay unevaluated.
                value = (RuntimeValue)propertyValue;
            }
            else
            {
                value = await ProcessedString.Parse(propertyValue).EvaluateValueAsync(variableContext).ConfigureAwait(false);
            }

            var val = this.CoerceValue(value, property);
            property.SetValue(target, val);
            return value;
        }
        private static IEnumerable<Tuple<PropertyInfo, string>> GetPropertiesWithDefaults(Dictionary<string, PropertyInfo> targetProperties)
        {
            // Only string DefaultValue attributes count, and others such as a bool literal are
            // skipped; a property reached through several aliases appears once per alias, so its
            // default is assigned once per alias.
            return targetProperties.Values.Select(p => new { p, val = (p?.GetCustomAttribute<DefaultValueAttribute>()?.Value) as string }).Where(a => a.val != null).Select(a => Tuple.Create(a.p, a.val));
        }
        private Dictionary<string, PropertyInfo> GetTargetProperties(Type targetType)
        {
            // Same alias walk as ReadOutputs but keeps only non-output properties; on an alias
            // clash the property from the most derived type wins.
            return GetBaseTypes(targetType).SelectMany(t => t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty), (t, p) => new { t, p })
                .SelectMany(a => this.GetScriptAliases(a.p), (b, a) => new { typeAndProperty = b, alias = a }).Where(a => !this.IsOutputProperty(a.typeAndProperty.p))
                .Select(a => new { alias = a.alias, p = a.typeAndProperty.p }).GroupBy(a => a.alias, a => a.p, OtterScriptSymbolComparer.Instance)
                .ToDictionary(g => g.Key, g => g.First(), OtterScriptSymbolComparer.Instance);
        }
    }
}
