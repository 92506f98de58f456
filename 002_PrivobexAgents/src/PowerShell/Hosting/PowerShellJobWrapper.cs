/*
 * Runs a RemoteJob on the thread pool and exposes its progress as events and polled properties.
 * The constructor routes the job's PostData callback to DataAvailable, and Start launches
 * execution followed by serialization of the response. HasCompleted stays false and Result stays
 * null until Start has run and that task has finished.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents.PowerShell.Hosting
{
    /// <summary>
    /// Represents a PowerShell job executing in an external AppDomain.
    /// </summary>
    public sealed class PowerShellJobWrapper : MarshalByRefObject, IDisposable
    {
        private readonly RemoteJob job;
        private Task<byte[]> jobTask;

        public PowerShellJobWrapper(RemoteJob job)
        {
            this.job = job;
            job.PostData = this.OnDataAvailable;
        }

        public event EventHandler<JobDataEventArgs> DataAvailable;

        public bool HasCompleted => this.jobTask?.IsCompleted ?? false;
        /// <summary>
        /// Reading Result after a failed run rethrows the failure from Task.Result as an
        /// AggregateException.
        /// </summary>
        public string Result => !this.HasCompleted ? null : Convert.ToBase64String(this.jobTask.Result);

        public void Start()
        {
            this.jobTask = Task.Run(this.ExecuteJobAsync);
        }

        public void Dispose()
        {
            this.job?.Dispose();
        }

        private void OnDataAvailable(byte[] data)
        {
            this.DataAvailable?.Invoke(this, new JobDataEventArgs(data));
        }

        private async Task<byte[]> ExecuteJobAsync()
        {
            var result = await this.job.ExecuteAsync(default).ConfigureAwait(false);
            using (var ms = new MemoryStream())
            {
                this.job.SerializeResponse(ms, result);
                return ms.ToArray();
            }
        }
    }
}
