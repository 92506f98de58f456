/*
 * Exposes read-only connection details, including credentials whose password is held as a
 * SecureString.
 */
using System.Security;

namespace Privobex.Agents
{
    internal interface IConnectionContext
    {
        AgentType Product { get; }
        string InstanceId { get; }
        bool Isolated { get; }
        string UserName { get; }
        SecureString Password { get; }
    }
}
