/*
 * Starts a RemoteJob on the agent. The job's type name is written ahead of the job's own
 * serialized state and is used to recreate the job by reflection on the receiving side. The job
 * then runs with a token that Cancel triggers. Data exchange and response encoding are delegated
 * to the job.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Hosting;
using Privobex.Extensibility;

namespace Privobex.Agents.Commands
{
    [AgentCommand(AgentCommandCode.JobStart)]
    internal sealed class JobStartCommand : AgentCommand<object>
    {
        private readonly CancellationTokenSource tokenSource = new CancellationTokenSource();

        public override Task<object> GetResponseAsync()
        {
            // PostData is copied onto the job only here, just before it runs.
            this.Job.PostData = this.PostData;
            return this.Job.ExecuteAsync(this.tokenSource.Token);
        }
        public override void Cancel() => this.tokenSource.Cancel();

        public override Task SubmitDataAsync(byte[] data) => this.Job.SubmitDataAsync(data);
        public override void ProcessData(Stream stream) => this.Job.NotifyDataReceived(stream);

        protected override void Serialize(Stream stream)
        {
            var type = this.Job.GetType();
            using var writer = new BinaryWriter(stream, PrivobexLib.UTF8Encoding, true);
            // The name has the form "FullName,AssemblySimpleName" with no version, so the receiver
            // resolves the type by name through PrivobexExtensionsManager.
            writer.Write(type.FullName + "," + type.Assembly.GetName().Name);
            this.Job.Serialize(stream);
        }
        protected override void Deserialize(Stream stream)
        {
            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
            var type = PrivobexExtensionsManager.GetPossiblyExtensibleType(reader.ReadString());
            // The resolved type needs a public parameterless constructor and must derive from
            // RemoteJob, or creation or the cast throws.
            this.Job = (RemoteJob)Activator.CreateInstance(type);
            this.Job.Deserialize(stream);
        }
        public override void SerializeResponse(Stream stream, object result) => this.Job.SerializeResponse(stream, result);
        public override object DeserializeResponse(Stream stream) => this.Job.DeserializeResponse(stream);

        public RemoteJob Job { get; set; }
    }
}
