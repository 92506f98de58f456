/*
 * Wraps a send delegate so that only one message is passed to it at a time, with a one-slot
 * semaphore ordering the callers. PostMessageAsync returns the send task to the caller.
 * PostMessage starts the send and discards any failure. Each payload stream is disposed after its
 * send attempt, whether or not the send succeeds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents
{
    internal sealed class OutgoingMessageQueue : IDisposable
    {
        private readonly Func<OutgoingMessage, Task> sendMessageAsync;
        /// <summary>
        /// A one-slot SemaphoreSlim is used because the exclusion must be held across awaits, which
        /// a lock statement cannot do.
        /// </summary>
        private SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private volatile bool disposed;

        public OutgoingMessageQueue(Func<OutgoingMessage, Task> sendMessageAsync)
        {
            this.sendMessageAsync = sendMessageAsync ?? throw new ArgumentNullException(nameof(sendMessageAsync));
        }

        public bool IsEmpty => true;

        public Task PostMessageAsync(OutgoingMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));
            if (this.disposed)
                throw new ObjectDisposedException(nameof(OutgoingMessageQueue));

            return this.SendMessageAsync(message);
        }
        public async void PostMessage(OutgoingMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));
            if (this.disposed)
                throw new ObjectDisposedException(nameof(OutgoingMessageQueue));

            // Exceptions from the send are discarded here, so callers of PostMessage never see
            // them.
            try
            {
                await this.SendMessageAsync(message).ConfigureAwait(false);
            }
            catch
            {
            }
        }
        public void Flush()
        {
        }
        public void Dispose()
        {
            if (!this.disposed)
            {
                // The field is volatile, so setting it before releasing the semaphore lets later
                // Post calls on other threads see the disposal.
                this.disposed = true;
                this.sendLock.Dispose();
            }
        }

        private async Task SendMessageAsync(OutgoingMessage message)
        {
            await this.sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await this.sendMessageAsync(message).ConfigureAwait(false);
            }
            finally
            {
                // Released before the payload is disposed so the next sender is not held up by
                // cleanup; the payload is disposed even if the queue was disposed during the send.
                try
                {
                    this.sendLock.Release();
                }
                finally
                {
                    message.MessageData?.Dispose();
                }
            }
        }
    }
}
