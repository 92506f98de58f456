/*
 * Keeps opened runspaces for one connection in two FIFO queues, basic and hosted, and lends them
 * out as AgentPowerShellSession objects. An open call prefers its own queue, falls back to the
 * other, and only then opens a new runspace from the stored connection info; the session returns
 * the runspace on dispose through the matching release method. One lock guards every queue access
 * and the disposed flag, and after disposal every open or release throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation.Runspaces;

namespace Privobex.Agents.PowerShell
{
    internal sealed class AgentRunspacePool : IDisposable
    {
        private PowerShellConnectionInfo connectionInfo;
        private bool disposed;
        private readonly object syncLock = new object();
        private Queue<Runspace> basicRunspaces = new Queue<Runspace>();
        private Queue<Runspace> hostedRunspaces = new Queue<Runspace>();

        /// <summary>
        /// The runspace already opened by the caller seeds the basic queue, so the first session
        /// needs no new connection.
        /// </summary>
        public AgentRunspacePool(Runspace initialRunspace, PowerShellConnectionInfo connectionInfo)
        {
            this.basicRunspaces.Enqueue(initialRunspace);
            this.connectionInfo = connectionInfo;
        }

        public AgentPowerShellSession OpenBasicSession()
        {
            lock (this.syncLock)
            {
                if (this.disposed)
                    throw new ObjectDisposedException(nameof(AgentRunspacePool));

                var ps = System.Management.Automation.PowerShell.Create();

                // hosted records which queue the runspace came from, not which kind was asked for;
                // a runspace created here is released to the basic queue.
                bool hosted = false;
                if (this.basicRunspaces.Count > 0)
                {
                    ps.Runspace = this.basicRunspaces.Dequeue();
                }
                else if (this.hostedRunspaces.Count > 0)
                {
                    ps.Runspace = this.hostedRunspaces.Dequeue();
                    hosted = true;
                }
                else
                {
                    ps.Runspace = CreateRunspace();
                }

                return new AgentPowerShellSession(ps, this) { IsHosted = hosted };
            }
        }
        public AgentPowerShellSession OpenHostedSession()
        {
            lock (this.syncLock)
            {
                if (this.disposed)
                    throw new ObjectDisposedException(nameof(AgentRunspacePool));

                var ps = System.Management.Automation.PowerShell.Create();

                bool hosted = false;
                // A hosted request served from the basic queue or by a new runspace leaves hosted
                // false, so that runspace goes back to the basic queue.
                if (this.hostedRunspaces.Count > 0)
                {
                    ps.Runspace = this.hostedRunspaces.Dequeue();
                    hosted = true;
                }
                else if (this.basicRunspaces.Count > 0)
                {
                    ps.Runspace = this.basicRunspaces.Dequeue();
                }
                else
                {
                    ps.Runspace = CreateRunspace();
                }

                return new AgentPowerShellSession(ps, this) { IsHosted = hosted };
            }
        }
        public void ReleaseBasicRunspace(Runspace runspace)
        {
            lock (this.syncLock)
            {
                if (this.disposed)
                    throw new ObjectDisposedException(nameof(AgentRunspacePool));

                this.basicRunspaces.Enqueue(runspace);
            }
        }
        public void ReleaseHostedRunspace(Runspace runspace)
        {
            lock (this.syncLock)
            {
                if (this.disposed)
                    throw new ObjectDisposedException(nameof(AgentRunspacePool));

                this.hostedRunspaces.Enqueue(runspace);
            }
        }

        /// <summary>
        /// Opens the runspace before returning it; this runs inside the lock, so other callers wait
        /// while a new connection is made.
        /// </summary>
        private Runspace CreateRunspace()
        {
            var runspace = this.connectionInfo.CreateRunspace();
            runspace.Open();
            return runspace;
        }

        public void Dispose()
        {
            lock (this.syncLock)
            {
                if (!this.disposed)
                {
                    // Only idle runspaces are disposed here; runspaces out on sessions are not,
                    // and their later release throws because disposed is set. Errors from each
                    // Dispose are swallowed so one failure does not stop the rest.
                    foreach (var runspace in this.hostedRunspaces)
                    {
                        try { runspace.Dispose(); } catch { }
                    }
                    foreach (var runspace in this.basicRunspaces)
                    {
                        try { runspace.Dispose(); } catch { }
                    }

                    this.basicRunspaces = null;
                    this.hostedRunspaces = null;
                    this.connectionInfo = null;

                    this.disposed = true;
                }
            }
        }
    }
}
