/*
 * Contract for running a RemoteJob under a cancellation token and getting its result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents
{
#pragma warning disable 1591

    public interface IRemoteJobExecuter
    {
        Task<object> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken);
    }
}
