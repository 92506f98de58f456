/*
 * Empty abstract base marked serializable. MessageResponseContainer derives from it.
 */
using System;

namespace Privobex.ServiceMessaging
{
    [Serializable]
    public abstract class ServiceMessage
    {
        protected ServiceMessage()
        {
        }
    }
}
