/*
 * Runs an external process through a PowerShell script in a basic session and reports on it like a
 * local process. Start queues the script with the file name, arguments and working directory, then
 * runs it on the thread pool. Warning records carry the process's output and error lines. The
 * pipeline's output collection is read as the process id (first item) and the exit code (last
 * item). Exited fires when the pipeline finishes, and Terminate stops the process by that id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.PowerShell
{
    internal sealed class PowerShellRemoteProcess : IRemoteProcess
    {
        private PowerShellAgentClient client;
        private RemoteProcessStartInfo startInfo;
        private AgentPowerShellSession session;
        private Task task;

        /// <summary>
        /// The pipeline fills this collection while it runs, so Id and ExitCode can be read before
        /// the script ends.
        /// </summary>
        private PSDataCollection<PSObject> output = new PSDataCollection<PSObject>();

        public PowerShellRemoteProcess(PowerShellAgentClient client, RemoteProcessStartInfo startInfo)
        {
            this.client = client;
            this.startInfo = startInfo;
        }

        public event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;
        public event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;
        public event EventHandler Exited;

        /// <summary>
        /// With output [1234, 0], Id is 1234 and ExitCode is 0. While only the id has arrived,
        /// ExitCode stays null.
        /// </summary>
        public int? ExitCode => this.output.Count <= 1 ? null : this.output.Last().BaseObject as int?;
        private int? Id => this.output.FirstOrDefault()?.BaseObject as int?;

        public void Dispose()
        {
            this.session?.Dispose();
        }
        public void Start()
        {
            this.session = this.client.CreateBasicSession();
            this.session.PowerShell.AddScript(Scripts.ExecuteProcess);
            this.session.PowerShell.AddParameter("fileName", this.startInfo.FileName);
            this.session.PowerShell.AddParameter("arguments", this.startInfo.Arguments ?? string.Empty);
            this.session.PowerShell.AddParameter("workingDirectory", AH.CoalesceString(this.startInfo.WorkingDirectory, this.client.TempPath));
            this.session.PowerShell.Streams.Warning.DataAdded += this.Warning_DataAdded;
            this.task = Task.Run(this.ExecuteProcessAsync);
        }
        public void Terminate()
        {
            // Does nothing until the script has emitted the id. The Stop-Process call blocks until
            // it completes.
            var id = this.Id;
            if (id != null)
                this.client.ExecuteCmdLetAsync("Stop-Process", new KeyValuePair<string, object>("Id", id)).GetAwaiter().GetResult();
        }
        public void Wait(CancellationToken cancellationToken)
        {
            // Start must have run first, because the task is created there.
            this.task.GetAwaiter().GetResult();
        }
        public Task WaitAsync(CancellationToken cancellationToken)
        {
            return this.task;
        }

        private async Task ExecuteProcessAsync()
        {
            // If the invocation throws, the await rethrows, the task faults, and Exited is not
            // raised.
            await Task.Factory.FromAsync(this.session.PowerShell.BeginInvoke<PSObject, PSObject>(null, this.output), this.session.PowerShell.EndInvoke).ConfigureAwait(false);
            this.OnExited(EventArgs.Empty);
        }

        private void OnOutputDataReceived(ProcessDataReceivedEventArgs e)
        {
            this.OutputDataReceived?.Invoke(this, e);
        }
        private void OnErrorDataReceived(ProcessDataReceivedEventArgs e)
        {
            this.ErrorDataReceived?.Invoke(this, e);
        }
        private void OnExited(EventArgs e)
        {
            this.Exited?.Invoke(this, e);
        }

        private void Warning_DataAdded(object sender, DataAddedEventArgs e)
        {
            var data = ((PSDataCollection<WarningRecord>)sender)[e.Index];
            if (data.Message != null)
            {
                // The prefix picks the event and is stripped from the text. A message starting
                // with neither O: nor E: is dropped.
                if (data.Message.StartsWith("O:"))
                {
                    this.OnOutputDataReceived(new ProcessDataReceivedEventArgs(data.Message.Substring(2)));
                }
                else if (data.Message.StartsWith("E:"))
                {
                    this.OnErrorDataReceived(new ProcessDataReceivedEventArgs(data.Message.Substring(2)));
                }
            }
        }
    }
}
