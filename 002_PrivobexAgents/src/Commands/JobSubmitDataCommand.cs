/*
 * Send-only message that pushes a chunk of data to a running job; executing or deserializing it
 * here throws NotSupportedException.
 */
using System;
using System.IO;
using Privobex.Serialization;

namespace Privobex.Agents.Commands
{
    [AgentCommand(AgentCommandCode.JobSubmitData)]
    internal sealed class JobSubmitDataCommand : AgentCommand
    {
        public override System.Threading.Tasks.Task ExecuteAsync() { throw new NotSupportedException(); }

        protected override void Serialize(Stream stream)
        {
            var jobIdBytes = this.JobId.ToByteArray();
            stream.Write(jobIdBytes, 0, 16);
            // The layout is the 16-byte job id, then a length, then the bytes; a null Data is sent
            // as length 0 with no payload.
            SlimBinaryFormatter.WriteLength(stream, this.Data?.Length ?? 0);
            if(this.Data?.Length > 0)
                stream.Write(this.Data, 0, this.Data.Length);
        }
        protected override void Deserialize(Stream stream) { throw new NotSupportedException(); }

        public Guid JobId { get; set; }
        public byte[] Data { get; set; }
    }
}
