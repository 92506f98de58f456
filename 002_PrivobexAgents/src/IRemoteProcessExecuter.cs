/*
 * Contract for reading an environment variable's value and creating a process from start
 * information.
 */
using System.Threading.Tasks;

namespace Privobex.Agents
{
#pragma warning disable 1591

    public interface IRemoteProcessExecuter
    {
        Task<string> GetEnvironmentVariableValueAsync(string name);
        IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo);
    }
}
