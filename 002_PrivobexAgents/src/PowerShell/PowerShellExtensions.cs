/*
 * Runs a PowerShell pipeline either blocking or awaited and wraps its results and error records in
 * a PowerShellOutput. It then clears the instance's streams, so the next invocation on the same
 * object doesn't see errors from this run.
 */
using System;
using System.Management.Automation;
using System.Threading.Tasks;

namespace Privobex.Agents.PowerShell
{
    internal static class PowerShellExtensions
    {
        public static PowerShellOutput InvokeInternalSync(this System.Management.Automation.PowerShell ps)
        {
            if (ps == null)
                throw new ArgumentNullException(nameof(ps));

            var results = new PowerShellOutput(ps.Invoke(), ps.Streams);
            ps.Streams.ClearStreams();
            return results;
        }
        public static async Task<PowerShellOutput> InvokeInternalAsync(this System.Management.Automation.PowerShell ps)
        {
            if (ps == null)
                throw new ArgumentNullException(nameof(ps));

            // FromAsync turns the BeginInvoke/EndInvoke pair into an awaitable task, and
            // ConfigureAwait(false) lets the rest run without the captured context.
            var results = new PowerShellOutput(await Task.Factory.FromAsync(ps.BeginInvoke(), ps.EndInvoke).ConfigureAwait(false), ps.Streams);
            ps.Streams.ClearStreams();
            return results;
        }
    }
}
