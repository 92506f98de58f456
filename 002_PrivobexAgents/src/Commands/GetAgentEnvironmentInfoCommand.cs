/*
 * Asks the agent for its environment. The request carries no payload, and the response is the temp
 * path, a one-byte platform code and an operating-system string. Deserialization falls back to
 * defaults when a response ends early.
 */
using System.IO;
using System.Threading.Tasks;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.Commands
{
    [AgentCommand(AgentCommandCode.GetAgentEnvironmentInfo)]
    internal sealed class GetAgentEnvironmentInfoCommand : AgentCommand<AgentEnvironmentInfo>
    {
        public override Task<AgentEnvironmentInfo> GetResponseAsync() => AgentEnvironmentInfo.GetCurrentAsync(HostedAgentProcess.TempPath);

        public override void SerializeResponse(Stream stream, AgentEnvironmentInfo result)
        {
            using var writer = new BinaryWriter(stream, PrivobexLib.UTF8Encoding, true);
            writer.Write(result?.TempPath ?? string.Empty);
            // A null result serializes as an empty path, Windows and "Windows".
            writer.Write((byte)(result?.Platform ?? PrivobexAgentPlatform.Windows));
            writer.Write(result?.OperatingSystem ?? "Windows");
        }
        public override AgentEnvironmentInfo DeserializeResponse(Stream stream)
        {
            using var reader = new BinaryReader(stream, PrivobexLib.UTF8Encoding, true);
            var tempPath = reader.ReadString();

            PrivobexAgentPlatform platform;
            
            // If the response ends after the temp path, ReadByte throws and the platform defaults
            // to Windows.
            try
            {
                platform = (PrivobexAgentPlatform)reader.ReadByte();
            }
            catch
            {
                platform = PrivobexAgentPlatform.Windows;
            }

            string os;
            try
            {
                os = reader.ReadString();
            }
            catch
            {
                // When the OS string is missing, the platform's enum name is used instead; for
                // example, Windows gives "Windows".
                os = platform.ToString();
            }

            return new AgentEnvironmentInfo(tempPath, platform, os);
        }

        protected override void Serialize(Stream stream) { }
        protected override void Deserialize(Stream stream) { }
    }
}
