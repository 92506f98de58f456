/*
 * Answers agent command 9 with the host's temp path as a length-prefixed UTF-8 string; the request
 * itself carries no payload.
 */
using System.IO;
using System.Threading.Tasks;
using Privobex.Agents.Hosting;

#nullable enable

namespace Privobex.Agents.Commands
{
    [AgentCommand(9)]
    internal sealed class GetTempPathCommand : AgentCommand<string>
    {
        public override Task<string> GetResponseAsync() => Task.FromResult(HostedAgentProcess.TempPath);
        /// <summary>
        /// A null result is written as an empty string, so the reading side gets an empty string
        /// rather than null.
        /// </summary>
        public override void SerializeResponse(Stream stream, string? result) => new BinaryWriter(stream, PrivobexLib.UTF8Encoding).Write(result ?? string.Empty);
        public override string DeserializeResponse(Stream stream) => new BinaryReader(stream, PrivobexLib.UTF8Encoding).ReadString();
        protected override void Serialize(Stream stream) { }
        protected override void Deserialize(Stream stream) { }
    }
}
