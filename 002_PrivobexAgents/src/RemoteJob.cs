/*
 * Remote jobs and method calls: what runs on the agent side and how a call and its result travel.
 */
using System.Reflection;

namespace Privobex.Agents
{
    /// <summary>
    /// Work that runs on the agent. It is written with Serialize on the client, read with
    /// Deserialize on the agent, run there with ExecuteAsync, and its result travels back through
    /// SerializeResponse and DeserializeResponse. While it runs it can post data to the client,
    /// which arrives through NotifyDataReceived.
    /// </summary>
    public abstract class RemoteJob : IDisposable
    {
        public Action<byte[]> PostData { get; set; }

        public abstract Task<object> ExecuteAsync(CancellationToken cancellationToken);
        public virtual Task SubmitDataAsync(byte[] data) => throw new NotSupportedException();
        public abstract void Serialize(Stream stream);
        public abstract void Deserialize(Stream stream);
        public abstract void SerializeResponse(Stream stream, object result);
        public abstract object DeserializeResponse(Stream stream);
        /// <summary>
        /// On the client, receives data that the job posted on the agent.
        /// </summary>
        public virtual void NotifyDataReceived(Stream stream) { }
        public virtual void Dispose() { }
    }

    /// <summary>
    /// Writes a method call (its declaring type, name and parameter types, the target and the
    /// arguments) and its result. Values may be null, strings, primitives, byte arrays, Guids,
    /// DateTimes and arrays of these.
    /// </summary>
    internal static class RemoteMethodSerializer
    {
        public sealed class DeserializedMethod
        {
            public MethodBase Method { get; init; }
            public object TargetObject { get; init; }
            public object[] Arguments { get; init; }
        }

        public static void Serialize(MethodBase method, object target, object[] arguments, Stream stream)
        {
            using var writer = new BinaryWriter(stream, PrivobexLib.UTF8Encoding, true);
            writer.Write(method.DeclaringType.AssemblyQualifiedName);
            writer.Write(method.Name);
            var parameters = method.GetParameters();
            writer.Write(parameters.Length);
            foreach (var p in parameters)
                writer.Write(p.ParameterType.AssemblyQualifiedName);
            WriteValue(writer, target);
            arguments ??= Array.Empty<object>();
            writer.Write(arguments.Length);
            foreach (var a in arguments)
                WriteValue(writer, a);
        }
        public static DeserializedMethod Deserialize(Stream stream)
        {
            using var reader = new BinaryReader(stream, PrivobexLib.UTF8Encoding, true);
            var type = Type.GetType(reader.ReadString(), true);
            var name = reader.ReadString();
            var parameterTypes = new Type[reader.ReadInt32()];
            for (int i = 0; i < parameterTypes.Length; i++)
                parameterTypes[i] = Type.GetType(reader.ReadString(), true);

            var method = (MethodBase)type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, parameterTypes, null)
                ?? throw new MissingMethodException(type.FullName, name);
            var target = ReadValue(reader);
            var arguments = new object[reader.ReadInt32()];
            for (int i = 0; i < arguments.Length; i++)
                arguments[i] = ReadValue(reader);

            return new DeserializedMethod { Method = method, TargetObject = target, Arguments = arguments };
        }
        public static void SerializeResponse(Stream stream, object response)
        {
            using var writer = new BinaryWriter(stream, PrivobexLib.UTF8Encoding, true);
            WriteValue(writer, response);
        }
        public static object DeserializeResponse(Stream stream)
        {
            using var reader = new BinaryReader(stream, PrivobexLib.UTF8Encoding, true);
            return ReadValue(reader);
        }

        private static void WriteValue(BinaryWriter writer, object value)
        {
            switch (value)
            {
                case null: writer.Write((byte)0); break;
                case string s: writer.Write((byte)1); writer.Write(s); break;
                case bool b: writer.Write((byte)2); writer.Write(b); break;
                case int i: writer.Write((byte)3); writer.Write(i); break;
                case long l: writer.Write((byte)4); writer.Write(l); break;
                case double d: writer.Write((byte)5); writer.Write(d); break;
                case byte[] bytes: writer.Write((byte)6); writer.Write(bytes.Length); writer.Write(bytes); break;
                case Guid g: writer.Write((byte)7); writer.Write(g.ToByteArray()); break;
                case DateTime t: writer.Write((byte)8); writer.Write(t.ToBinary()); break;
                case Array array:
                    writer.Write((byte)9);
                    writer.Write(array.GetType().GetElementType().AssemblyQualifiedName);
                    writer.Write(array.Length);
                    foreach (var item in array)
                        WriteValue(writer, item);
                    break;
                default: throw new NotSupportedException($"Values of type {value.GetType()} cannot be sent to an agent.");
            }
        }
        private static object ReadValue(BinaryReader reader)
        {
            switch (reader.ReadByte())
            {
                case 0: return null;
                case 1: return reader.ReadString();
                case 2: return reader.ReadBoolean();
                case 3: return reader.ReadInt32();
                case 4: return reader.ReadInt64();
                case 5: return reader.ReadDouble();
                case 6: return reader.ReadBytes(reader.ReadInt32());
                case 7: return new Guid(reader.ReadBytes(16));
                case 8: return DateTime.FromBinary(reader.ReadInt64());
                case 9:
                    var array = Array.CreateInstance(Type.GetType(reader.ReadString(), true), reader.ReadInt32());
                    for (int i = 0; i < array.Length; i++)
                        array.SetValue(ReadValue(reader), i);
                    return array;
                default: throw new InvalidDataException("Unknown value type in a remote call.");
            }
        }
    }
}

namespace Privobex.Extensibility
{
    internal static class PrivobexExtensionsManager
    {
        /// <summary>
        /// Finds a type by its assembly-qualified name, or by its full name in any loaded
        /// assembly (where extensions are loaded).
        /// </summary>
        public static Type GetPossiblyExtensibleType(string typeName)
        {
            var type = Type.GetType(typeName, false);
            if (type != null)
                return type;

            var fullName = typeName.Split(',')[0].Trim();
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName, false)).FirstOrDefault(t => t != null)
                ?? throw new TypeLoadException("Type not found: " + typeName);
        }
    }
}

namespace Privobex.Extensibility
{
    /// <summary>
    /// An extension as the products' extension manager reports it.
    /// </summary>
    internal sealed class PrivobexExtension
    {
        public PrivobexExtension(ExtensionLoadResult loadResult) => this.LoadResult = loadResult;
        public ExtensionLoadResult LoadResult { get; }

        public sealed record ExtensionLoadResult(bool Loaded, Exception[] LoadExceptions, string AssemblyPath);
    }
}

namespace Privobex.Serialization
{
    internal static class SlimBinaryFormatter
    {
        /// <summary>
        /// Writes a non-negative length in 7-bit groups, low group first.
        /// </summary>
        public static void WriteLength(Stream stream, int length)
        {
            var value = (uint)length;
            while (value >= 0x80)
            {
                stream.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            stream.WriteByte((byte)value);
        }
    }
}

namespace Privobex.IO
{
    /// <summary>
    /// A growable in-memory stream.
    /// </summary>
    internal sealed class SlimMemoryStream : MemoryStream
    {
    }
}
