/*
 * The agent command framework. A command is sent as a message whose type code is its
 * AgentCommandAttribute code and whose data is the 16-byte request id followed by the command's
 * own serialization. The agent creates the command from the code (Create), runs it and answers
 * with a response message: the id, a status byte (0 for success, followed by the serialized
 * response; otherwise the error text) — or with progress messages carrying the id and data.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace Privobex.Agents
{
    internal enum AgentCommandCode
    {
        FileClose = 1,
        FileSetLength = 2,
        GetAgentEnvironmentInfo = 3,
        GetStatus = 4,
        InvokeMethod = 5,
        JobCancel = 6,
        JobStart = 7,
        JobSubmitData = 8,
        // 9 is GetTempPath, which names its code as a number
        SetConnectionContext = 10
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class AgentCommandAttribute : Attribute
    {
        public AgentCommandAttribute(AgentCommandCode code) : this((int)code) { }
        public AgentCommandAttribute(int code) => this.Code = code;

        public int Code { get; }
    }

    internal interface IAgentCommandWithResponse
    {
        object DeserializeResponse(Stream stream);
        void SerializeResponse(Stream stream, object response);
        Task<object> GetResponseObjectAsync();
    }

    internal abstract class AgentCommand
    {
        private static readonly Lazy<Dictionary<int, Type>> commandTypes = new(() => typeof(AgentCommand).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && typeof(AgentCommand).IsAssignableFrom(t) && t.GetCustomAttribute<AgentCommandAttribute>() != null)
            .ToDictionary(t => t.GetCustomAttribute<AgentCommandAttribute>().Code));

        public int Code => this.GetType().GetCustomAttribute<AgentCommandAttribute>()?.Code ?? throw new InvalidOperationException(this.GetType().Name + " has no AgentCommand attribute.");
        /// <summary>
        /// On the agent side, sends progress data for this command back to the client.
        /// </summary>
        public Action<byte[]> PostData { get; set; }

        public abstract Task ExecuteAsync();
        public virtual void Cancel() { }
        public virtual Task SubmitDataAsync(byte[] data) => throw new NotSupportedException();
        /// <summary>
        /// On the client side, receives progress data that the agent posted.
        /// </summary>
        public virtual void ProcessData(Stream stream) { }

        protected abstract void Serialize(Stream stream);
        protected abstract void Deserialize(Stream stream);

        internal void WriteTo(Stream stream) => this.Serialize(stream);
        /// <summary>
        /// Creates the command registered for the code and reads it from the stream.
        /// </summary>
        internal static AgentCommand Create(int code, Stream stream)
        {
            if (!commandTypes.Value.TryGetValue(code, out var type))
                throw new NotSupportedException($"Unknown agent command code {code}.");

            var command = (AgentCommand)Activator.CreateInstance(type);
            command.Deserialize(stream);
            return command;
        }
    }

    internal abstract class AgentCommand<TResponse> : AgentCommand, IAgentCommandWithResponse
    {
        public abstract Task<TResponse> GetResponseAsync();
        public abstract void SerializeResponse(Stream stream, TResponse result);
        public abstract TResponse DeserializeResponse(Stream stream);

        public override Task ExecuteAsync() => this.GetResponseAsync();

        object IAgentCommandWithResponse.DeserializeResponse(Stream stream) => this.DeserializeResponse(stream);
        void IAgentCommandWithResponse.SerializeResponse(Stream stream, object response) => this.SerializeResponse(stream, (TResponse)response);
        async Task<object> IAgentCommandWithResponse.GetResponseObjectAsync() => await this.GetResponseAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Tells an agent at protocol 2000 or later which product and user the connection is for.
    /// </summary>
    [AgentCommand(AgentCommandCode.SetConnectionContext)]
    internal sealed class SetConnectionContextCommand : AgentCommand, IConnectionContext
    {
        public AgentType Product { get; set; }
        public string InstanceId { get; set; }
        public bool Isolated { get; set; }
        public string UserName { get; set; }
        public System.Security.SecureString Password { get; set; }

        /// <summary>
        /// Kept by the agent for the connection; this library has no per-connection state to set.
        /// </summary>
        public override Task ExecuteAsync() => Task.CompletedTask;

        protected override void Serialize(Stream stream)
        {
            using var writer = new BinaryWriter(stream, PrivobexLib.UTF8Encoding, true);
            writer.Write((byte)this.Product);
            writer.Write(this.InstanceId ?? string.Empty);
            writer.Write(this.Isolated);
            writer.Write(this.UserName ?? string.Empty);
            writer.Write(this.Password != null ? new System.Net.NetworkCredential(string.Empty, this.Password).Password : string.Empty);
        }
        protected override void Deserialize(Stream stream)
        {
            using var reader = new BinaryReader(stream, PrivobexLib.UTF8Encoding, true);
            this.Product = (AgentType)reader.ReadByte();
            this.InstanceId = AH.NullIf(reader.ReadString(), string.Empty);
            this.Isolated = reader.ReadBoolean();
            this.UserName = AH.NullIf(reader.ReadString(), string.Empty);
            var password = reader.ReadString();
            this.Password = password.Length > 0 ? new System.Net.NetworkCredential(string.Empty, password).SecurePassword : null;
        }
    }
}
