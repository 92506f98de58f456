/*
 * Abstract connection base that owns a non-null stream and disposes it once. It raises
 * Disconnected with a graceful flag for subclasses and supplies an AES instance.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Privobex.Agents
{
    internal abstract class AgentConnection : IDisposable
    {
        internal static readonly Guid ProtocolGuid = new Guid("6CEBD24E-4AF7-4A13-B9AF-81D3DFC644BE");
        internal static readonly int ProtocolVersion = AgentProtocolVersions.Agent1;
        private bool disposed;

        protected AgentConnection(Stream stream)
        {
            this.Stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public event EventHandler<AgentDisconnectedEventArgs> Disconnected;

        public bool IsConnected { get; protected set; }
        public Stream Stream { get; protected set; }

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops, and Dispose(false) leaves the stream
            // alone.
            if (disposing && !this.disposed)
            {
                this.Stream.Dispose();
                this.disposed = true;
            }
        }

        protected virtual void OnDisconnected(bool graceful)
        {
            // The null-conditional call skips raising the event when nothing has subscribed.
            this.Disconnected?.Invoke(this, new AgentDisconnectedEventArgs(graceful));
        }

        /// <summary>
        /// If constructing AesManaged throws, an AesCryptoServiceProvider is returned instead. The
        /// caller owns the returned instance.
        /// </summary>
        protected static Aes GetAesProvider()
        {
            try
            {
                return new AesManaged();
            }
            catch
            {
                return new AesCryptoServiceProvider();
            }
        }
    }
}
