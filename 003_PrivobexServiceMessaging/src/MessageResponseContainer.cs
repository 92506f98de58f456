/*
 * Serializable ServiceMessage that holds a response object and an exception, either of which may
 * be null.
 */
using System;

namespace Privobex.ServiceMessaging
{
    [Serializable]
    internal sealed class MessageResponseContainer : ServiceMessage
    {
        public MessageResponseContainer(object? response, Exception? exception)
        {
            this.Response = response;
            this.Exception = exception;
        }

        public object? Response { get; }
        public Exception? Exception { get; }
    }
}
