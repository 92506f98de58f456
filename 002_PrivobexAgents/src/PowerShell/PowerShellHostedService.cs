/*
 * Runs remote method calls and remote jobs through a hosted PowerShell session created by the
 * client. Each call serializes its payload and passes it, along with the client's temp path and
 * timeout, to a fixed script. It then awaits the pipeline, marks the session as hosted, and
 * decodes a Base64 string from the first output into the result. Job execution also turns warning
 * records prefixed J: into data notifications, and it stops the pipeline when the token is
 * canceled.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privobex.IO;

namespace Privobex.Agents.PowerShell
{
    internal sealed class PowerShellHostedService : IRemoteMethodExecuter, IRemoteJobExecuter
    {
        private readonly PowerShellAgentClient client;

        public PowerShellHostedService(PowerShellAgentClient client)
        {
            this.client = client;
        }

        public async Task<object> InvokeMethodAsync(MethodBase method, object instance, object[] parameters)
        {
            if (method == null)
                throw new ArgumentNullException(nameof(method));

            using (var session = this.client.CreateHostedSession())
            {
                byte[] serializedCall;
                using (var ms = new SlimMemoryStream())
                {
                    // The DeflateStream is disposed before ms.ToArray so its final block is
                    // flushed. leaveOpen keeps ms usable after that disposal.
                    using (var deflate = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
                    {
                        RemoteMethodSerializer.Serialize(method, instance, parameters, deflate);
                    }
                    serializedCall = ms.ToArray();
                }

                System.Management.Automation.PowerShell ps = session.PowerShell;
                ps.AddScript(Scripts.InvokeMethod);
                ps.AddParameter("rootPath", this.client.TempPath);
                ps.AddParameter("serializedCall", serializedCall);
                ps.AddParameter("timeoutTimeSpan", this.client.Timeout.ToString());

                var results = await ps.InvokeInternalAsync().ConfigureAwait(false);

                // Reached only when the invocation returned without throwing.
                session.IsHosted = true;

                // The response bytes are plain serialized data and are not Deflate-compressed like
                // the call.
                serializedCall = Convert.FromBase64String((string)results.Output[0].BaseObject);
                using (var ms = new MemoryStream(serializedCall, writable: false))
                {
                    return RemoteMethodSerializer.DeserializeResponse(ms);
                }
            }
        }
        public async Task<object> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));

            using (var session = this.client.CreateHostedSession())
            {
                var ps = session.PowerShell;
                ps.AddScript(Scripts.ExecuteJob);
                ps.AddParameter("rootPath", this.client.TempPath);
                var type = job.GetType();
                // Sends the full type name and the assembly's simple name, for example
                // MyJobs.CopyJob,MyJobs, with no version or key.
                ps.AddParameter("jobType", $"{type.FullName},{type.Assembly.GetName().Name}");
                using (var ms = new MemoryStream())
                {
                    job.Serialize(ms);
                    ps.AddParameter("serializedJob", ms.ToArray());
                }
                ps.AddParameter("timeoutTimeSpan", this.client.Timeout.ToString());
                // A warning of the form J:<Base64> carries job data: the two-character prefix is
                // dropped, and the rest is decoded and handed to the job. Other warnings are
                // ignored.
                ps.Streams.Warning.DataAdded += (s, e) =>
                {
                    var data = ps.Streams.Warning[e.Index].Message;
                    if (data != null && data.StartsWith("J:"))
                    {
                        using (var ms = new MemoryStream(Convert.FromBase64String(data.Substring(2)), writable: false))
                        {
                            job.NotifyDataReceived(ms);
                        }
                    }
                };

                try
                {
                    PSDataCollection<PSObject> results;
                    // Canceling the token stops the job's pipeline.
                    using (cancellationToken.Register(() => ps.BeginStop(null, null)))
                        results = await Task.Factory.FromAsync(ps.BeginInvoke(), ps.EndInvoke).ConfigureAwait(false);

                    session.IsHosted = true;

                    // A first output that is missing or not a string gives a null result rather
                    // than an error.
                    var result = results.FirstOrDefault()?.BaseObject as string;
                    if (result == null)
                        return null;

                    using (var ms = new MemoryStream(Convert.FromBase64String(result), writable: false))
                    {
                        return job.DeserializeResponse(ms);
                    }
                }
                catch (TargetInvocationException ex)
                {
                    // Rethrows the inner exception so callers see the original error instead of
                    // the reflection wrapper.
                    throw ex.InnerException;
                }
            }
        }
    }
}
