/*
 * Represents dotted access to a map entry, as map.key, and works both for reading and as an
 * assignment target. The key is fixed at construction and limited to characters that
 * IsLegalBasicVariableCharacter accepts, because it is written unescaped after the dot. Reading
 * and assigning both evaluate the map fragment and require a map at run time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Variables
{
    /// <summary>
    /// Represents an element of a map in text.
    /// </summary>
    public sealed class MapKeyTextValue : TextValueFragment, IMemberAssignableValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MapKeyTextValue"/> class.
        /// </summary>
        /// <param name="map">The map being retrieved from.</param>
        /// <param name="key">The key of the value being retrieved.</param>
        public MapKeyTextValue(TextValueFragment map, string key)
        {
            if (map == null)
                throw new ArgumentNullException(nameof(map));
            // Null and empty keys both raise ArgumentNullException; a whitespace or otherwise
            // illegal key raises ArgumentException below.
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException(nameof(key));
            // A fragment that declares its type must declare a map; a fragment without a declared
            // type is checked only at evaluation.
            if (map is IEvaluatedValue v1 && v1.Type != RuntimeValueType.Map)
                throw new ArgumentException("Value must be a map.");
            if (!IsLegalKeyName(key))
                throw new ArgumentException("Invalid key.");

            this.Map = map;
            this.Key = key;
        }

        /// <summary>
        /// Gets the map being retrieved from.
        /// </summary>
        public TextValueFragment Map { get; }
        /// <summary>
        /// Gets the key of the value being retrieved.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Returns a string representation of this object.
        /// </summary>
        /// <returns>String representation.</returns>
        public override string ToString() => this.Map.ToString() + "." + this.Key;
        internal override async ValueTask<RuntimeValue> EvaluateAsync(IVariableEvaluationContext context)
        {
            var value = await this.Map.EvaluateAsync(context).ConfigureAwait(false);
            return this.EvaluateInternal(value);
        }
        internal override void WriteOuter(TextWriter writer)
        {
            this.Map.WriteOuter(writer);
            writer.Write('.');
            writer.Write(this.Key);
        }
        private static bool IsLegalKeyName(string s)
        {
            // Every character must pass IsLegalBasicVariableCharacter, and whitespace-only input
            // is rejected outright. This matters because WriteOuter writes the key raw after the
            // dot.
            if (string.IsNullOrWhiteSpace(s))
                return false;

            foreach (var ch in s)
            {
                if (!RuntimeVariableName.IsLegalBasicVariableCharacter(ch))
                    return false;
            }

            return true;
        }
        private RuntimeValue EvaluateInternal(RuntimeValue value)
        {
            RuntimeValue result;

            // A non-map runtime value and a missing key both raise VariableEvaluationException,
            // and the missing-key message names the key.
            if (value.ValueType == RuntimeValueType.Map)
            {
                var map = value.AsMap();
                try
                {
                    result = map[this.Key];
                }
                catch (KeyNotFoundException)
                {
                    throw new VariableEvaluationException("Key " + this.Key + " not present in the map.");
                }
            }
            else
                throw new VariableEvaluationException("Dot is only valid on map values.");

            return result;
        }

        async Task IMemberAssignableValue.AssignMemberAsync(RuntimeValue value, IVariableEvaluationContext context)
        {
            // Assignment requires a map at run time, as reading does, but it sets the key through
            // the indexer setter, so no missing-key check applies.
            var v = await this.Map.EvaluateAsync(context).ConfigureAwait(false);
            if (v.ValueType == RuntimeValueType.Map)
                v.AsMap()[this.Key] = value;
            else
                throw new VariableEvaluationException("Dot is only valid on map values.");
        }
    }
}
