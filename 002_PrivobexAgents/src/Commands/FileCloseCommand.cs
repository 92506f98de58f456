/*
 * Carries a 16-byte file identifier and, when executed, asks RemoteFileHost to close that file.
 */
using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents.Commands
{
    [AgentCommand(AgentCommandCode.FileClose)]
    internal sealed class FileCloseCommand : AgentCommand
    {
        public System.Guid FileId { get; set; }

        public override Task ExecuteAsync() => RemoteFileHost.CloseFile(this.FileId);

        /// <summary>
        /// The Guid goes out as its raw 16 bytes with no length prefix, so Deserialize reads
        /// exactly 16.
        /// </summary>
        protected override void Serialize(Stream stream) => stream.Write(this.FileId.ToByteArray(), 0, 16);
        protected override void Deserialize(Stream stream)
        {
            var data = new byte[16];
            stream.Read(data, 0, 16);
            this.FileId = new System.Guid(data);
        }
    }
}
