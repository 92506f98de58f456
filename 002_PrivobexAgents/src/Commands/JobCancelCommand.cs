/*
 * Send-only message carrying a job identifier as 16 raw bytes; executing or deserializing it here
 * throws NotSupportedException.
 */
using System;
using System.IO;

namespace Privobex.Agents.Commands
{
    [AgentCommand(AgentCommandCode.JobCancel)]
    internal sealed class JobCancelCommand : AgentCommand
    {
        public override System.Threading.Tasks.Task ExecuteAsync() { throw new NotSupportedException(); }

        protected override void Serialize(Stream stream)
        {
            // There is no length prefix, so the receiver reads exactly 16 bytes.
            var jobIdBytes = this.JobId.ToByteArray();
            stream.Write(jobIdBytes, 0, 16);
        }
        protected override void Deserialize(Stream stream) { throw new NotSupportedException(); }

        public Guid JobId { get; set; }
    }
}
