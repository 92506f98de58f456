/*
 * Wraps a PowerShell instance bound to a runspace borrowed from AgentRunspacePool and hands that
 * runspace back when disposed. IsHosted picks where it goes: true returns it to the hosted queue
 * and false to the basic one, so the pool sets it to match the queue the runspace was taken from.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Privobex.Agents.PowerShell
{
    internal sealed class AgentPowerShellSession : IDisposable
    {
        private System.Management.Automation.PowerShell powerShell;
        private AgentRunspacePool pool;
        private bool disposed;

        internal AgentPowerShellSession(System.Management.Automation.PowerShell powerShell, AgentRunspacePool pool)
        {
            this.powerShell = powerShell;
            this.pool = pool;
        }

        public bool IsHosted { get; set; }
        public System.Management.Automation.PowerShell PowerShell => this.powerShell;

        public void Dispose()
        {
            if (!this.disposed)
            {
                if (this.IsHosted)
                    this.pool.ReleaseHostedRunspace(this.powerShell.Runspace);
                else
                    this.pool.ReleaseBasicRunspace(this.powerShell.Runspace);

                // The runspace was handed to this instance, so disposing it leaves the runspace open.
                this.powerShell.Dispose();
                // Set only after the release succeeds; if the pool is already disposed the release
                // throws and this flag stays false.
                this.disposed = true;
            }
        }
    }
}
