/*
 * Keeps the set of connected MessengerClients for a server endpoint and creates one client per
 * accepted channel, using the key current at that moment. Derived listeners accept connections in
 * ListenAsync and pass each channel to ClientConnected. Incoming data from every client is raised
 * again as the listener's DataReceived, and SendMessageAsync sends to all clients.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Diagnostics;

namespace Privobex.ServiceMessaging
{
    public abstract class MessengerListener : IDisposable
    {
        private readonly Func<EncryptionKey> getKey;
        private readonly List<MessengerClient> clients = new List<MessengerClient>();

        protected MessengerListener(Func<EncryptionKey> getKey)
        {
            this.getKey = getKey;
        }

        public event EventHandler<DataReceivedEventArgs>? DataReceived;

        public void Dispose()
        {
            this.Dispose(true);
        }

        public Task SendMessageAsync(Guid id, byte[] data)
        {
            async Task SendMessageToClientAsync(MessengerClient client)
            {
                try
                {
                    await client.SendMessageAsync(id, data, default).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Log(MessageLevel.Error, "Failure sending message: " + ex.Message, "Service Messenger", ex.ToString(), ex);
                    try
                    {
                        client.Dispose();
                    }
                    catch
                    {
                    }

                    lock (this.clients)
                    {
                        this.clients.Remove(client);
                    }
                }
            }

            var tasks = new List<Task>();
            lock (this.clients)
            {
                // Sends start from a snapshot taken under the lock. A client whose send fails is
                // logged, disposed and removed, so one broken connection does not fail the whole
                // broadcast.
                foreach (var client in this.clients.ToArray())
                {
                    tasks.Add(SendMessageToClientAsync(client));
                }
            }

            return Task.WhenAll(tasks);
        }
        public abstract Task ListenAsync();

        protected void ClientConnected(MessengerChannel channel)
        {
            // getKey is called for each new connection, so a changed key applies only to clients
            // that connect afterwards.
            var client = new MessengerClient(channel, this.getKey().Data!);
            lock (this.clients)
            {
                // Handlers are attached and the client is listed before its read loop starts, so
                // no early message or disconnect is missed.
                client.Disconnected += this.Client_Disconnected;
                client.DataReceived += this.Client_DataReceived;
                this.clients.Add(client);
                _ = Task.Run(() => client.ReadIncomingMessagesAsync(default));
            }
        }

        private void Client_DataReceived(object? sender, DataReceivedEventArgs e)
        {
            this.DataReceived?.Invoke(this, e);
        }
        private void Client_Disconnected(object? sender, EventArgs e)
        {
            lock (this.clients)
            {
                // Removing the client on disconnect stops later broadcasts from reaching it. A
                // client already removed after a failed send is simply not found.
                this.clients.Remove((MessengerClient)sender!);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Connected clients and their channels are released with the listener.
            if (disposing)
            {
                lock (this.clients)
                {
                    foreach (var client in this.clients)
                        client.Dispose();
                    this.clients.Clear();
                }
            }
        }
    }
}
