/*
 * Forwards HasCompleted, Result, Start and Dispose to a PowerShellJobWrapper and re-raises its
 * DataAvailable events with this object as the sender.
 */
using System;

namespace Privobex.Agents.PowerShell.Hosting
{
    /// <summary>
    /// Wrapper to return <see cref="PowerShellJobWrapper"/> instances across AppDomain boundaries.
    /// </summary>
    public sealed class PowerShellJobWrapperWrapper : MarshalByRefObject
    {
        private readonly PowerShellJobWrapper wrapper;

        public PowerShellJobWrapperWrapper(PowerShellJobWrapper wrapper)
        {
            this.wrapper = wrapper;
            // Subscribing in the constructor means any data posted after Start reaches this
            // object's subscribers. The handler is never removed.
            this.wrapper.DataAvailable += (s, e) => this.OnDataAvailable(e);
        }

        public event EventHandler<JobDataEventArgs> DataAvailable;

        public bool HasCompleted => this.wrapper.HasCompleted;
        public string Result => this.wrapper.Result;

        public void Start()
        {
            this.wrapper.Start();
        }
        public void Dispose()
        {
            this.wrapper.Dispose();
        }

        private void OnDataAvailable(JobDataEventArgs e)
        {
            this.DataAvailable?.Invoke(this, e);
        }
    }
}
