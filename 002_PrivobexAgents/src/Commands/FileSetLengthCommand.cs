/*
 * Sets a remote file's length: the identifier and new length are written as 16 Guid bytes then an
 * Int64, read back in that order, and applied through RemoteFileHost.
 */
using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents.Commands
{
    [AgentCommand(AgentCommandCode.FileSetLength)]
    internal sealed class FileSetLengthCommand : AgentCommand
    {
        public System.Guid FileId { get; set; }
        public long Length { get; set; }

        public override Task ExecuteAsync()
        {
            RemoteFileHost.SetFileLength(this.FileId, this.Length);
            // SetFileLength has already run by this point, so the shared PrivobexLib.NullTask is
            // returned.
            return PrivobexLib.NullTask;
        }

        protected override void Serialize(Stream stream)
        {
            // Passing true for leaveOpen keeps the caller's stream open after the writer is
            // disposed.
            using var writer = new BinaryWriter(stream, PrivobexLib.UTF8Encoding, true);
            writer.Write(this.FileId.ToByteArray());
            writer.Write(this.Length);
        }
        protected override void Deserialize(Stream stream)
        {
            using var reader = new BinaryReader(stream, PrivobexLib.UTF8Encoding, true);
            this.FileId = new System.Guid(reader.ReadBytes(16));
            this.Length = reader.ReadInt64();
        }
    }
}
