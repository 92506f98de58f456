/*
 * Accepts TCP connections for the messenger. ListenAsync resolves the host and listens on the
 * first address it gets. It wraps each accepted client as a messenger channel and hands it to the
 * base class through ClientConnected. Dispose stops the listener, which ends the accept loop with
 * an exception.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Privobex.ServiceMessaging
{
    public sealed class TcpMessengerListener : MessengerListener
    {
        private TcpListener? listener;

        public TcpMessengerListener(string host, int port, Func<EncryptionKey> getKey) : base(getKey)
        {
            this.Host = host;
            this.Port = port;
        }

        public string Host { get; }
        public int Port { get; }

        public override async Task ListenAsync()
        {
            var addresses = await Dns.GetHostAddressesAsync(this.Host).ConfigureAwait(false);
            this.listener = new TcpListener(addresses[0], this.Port);
            this.listener.Start();

            // The loop has no exit of its own; it ends only when accepting throws.
            while (true)
            {
                var tcpClient = await this.listener.AcceptTcpClientAsync().ConfigureAwait(false);
                this.ClientConnected(MessengerChannel.CreateTcp(tcpClient));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.listener?.Stop();

            base.Dispose(disposing);
        }
    }
}
