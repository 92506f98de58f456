/*
 * Contract for invoking a reflected method on an instance with arguments, returning the result
 * asynchronously.
 */
using System.Reflection;
using System.Threading.Tasks;

namespace Privobex.Agents
{
#pragma warning disable 1591

    public interface IRemoteMethodExecuter
    {
        Task<object> InvokeMethodAsync(MethodBase method, object instance, object[] parameters);
    }
}
