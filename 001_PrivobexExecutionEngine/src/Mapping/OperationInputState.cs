/*
 * Collects a operation's evaluated inputs and reduces them to a SHA-1 digest for change detection.
 * Positional values keep the order they were added, while named properties are kept sorted by
 * name, so the same named arguments hash the same in any order. ComputeHash writes every value as
 * a type byte followed by its content, recursing into vectors and maps after their count. Clear empties both
 * collections so the instance can be reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Privobex.ExecutionEngine.Mapping
{
    public sealed class OperationInputState
    {
        private SortedDictionary<string, RuntimeValue> properties = new SortedDictionary<string, RuntimeValue>();
        private List<RuntimeValue> positional = new List<RuntimeValue>();

        public OperationInputState()
        {
        }

        public void AddProperty(string name, RuntimeValue value)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // A name added twice keeps only its latest value.
            this.properties[name] = value;
        }

        public void AddPositional(RuntimeValue value)
        {
            this.positional.Add(value);
        }

        public byte[] ComputeHash()
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen keeps the stream usable after the writer is disposed; disposing the
                // writer flushes it before the stream is rewound.
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
                {
                    foreach (var arg in this.positional)
                    {
                        WriteValue(writer, arg);
                    }

                    WriteDictionary(writer, this.properties);
                }

                // Rewinds so the hasher reads from the first written byte.
                stream.Position = 0;

                using (var hasher = new SHA1Managed())
                {
                    return hasher.ComputeHash(stream);
                }

            }
        }

        public void Clear()
        {
            this.properties.Clear();
            this.positional.Clear();
        }

        private static void WriteValue(BinaryWriter writer, RuntimeValue value)
        {
            // The type byte keeps a scalar and a vector with the same text from serializing
            // identically.
            writer.Write((byte)value.ValueType);

            if (value.ValueType == RuntimeValueType.Scalar)
            {
                // BinaryWriter length-prefixes strings, so "ab" then "c" differs from "a" then
                // "bc".
                writer.Write(value.AsString());
            }
            else if (value.ValueType == RuntimeValueType.Vector)
            {
                // Vectors and maps are prefixed with their count, so @(a, b) differs from @(a)
                // followed by b.
                writer.Write(value.AsList().Count);
                foreach (var arg in value.AsEnumerable())
                {
                    WriteValue(writer, arg);
                }
            }
            else
            {
                // Map entries are re-sorted by key, so the hash does not depend on the map's
                // enumeration order.
                WriteDictionary(writer, new SortedDictionary<string, RuntimeValue>(value.AsDictionary()));
            }
        }
        private static void WriteDictionary(BinaryWriter writer, SortedDictionary<string, RuntimeValue> dictionary)
        {
            writer.Write(dictionary.Count);
            foreach (var arg in dictionary)
            {
                writer.Write(arg.Key);
                WriteValue(writer, arg.Value);
            }
        }
    }
}
