/*
 * Provides a byte stream between messenger endpoints over either a TCP connection or a named pipe.
 * Static factories either wrap an already connected TcpClient or PipeStream, or open a client
 * connection with about a one-second limit and return null when that fails. The nested channel
 * types pass reads and writes straight to the underlying stream and release that stream when the
 * channel is disposed.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using System.IO.Pipes;

namespace Privobex.ServiceMessaging
{
    public abstract class MessengerChannel : IDisposable
    {
        protected MessengerChannel()
        {
        }

        public static MessengerChannel CreateTcp(TcpClient tcpClient)
        {
            return new TcpChannel(tcpClient);
        }
        public static MessengerChannel CreatePipe(PipeStream pipeStream)
        {
            return new PipeChannel(pipeStream);
        }
        public static async Task<MessengerChannel?> ConnectTcpAsync(string host, int port)
        {
            var tcpClient = new TcpClient();

            // Connection errors are logged and swallowed, so this task completes normally and
            // never faults the WhenAny below.
            async Task connectAsync()
            {
                try
                {
                    await tcpClient.ConnectAsync(host, port).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Log(MessageLevel.Debug, "Messenger connect failure: " + ex.Message, "Service Messenger", null, ex);
                }
            }

            var task = connectAsync();
            // The connect attempt races a one-second delay. Whichever finishes first ends the
            // wait, and the attempt itself is not cancelled.
            await Task.WhenAny(
                task,
                Task.Delay(TimeSpan.FromSeconds(1))
            ).ConfigureAwait(false);

            // Success is judged only by Connected after the wait. A connect still pending at one
            // second therefore leads to Close and a null result.
            if (tcpClient.Connected)
            {
                return new TcpChannel(tcpClient);
            }
            else
            {
                try
                {
                    tcpClient.Close();
                }
                catch
                {
                    // ignored - expected if not connected
                }
                return null;
            }
        }
        public static Task<MessengerChannel?> ConnectPipeAsync(string pipeName)
        {
            // Connect blocks the calling thread for up to 1000 ms. The result is wrapped in an
            // already completed task, so the awaitable signature adds no asynchrony here.
            static MessengerChannel? connect(string pipeName)
            {
                try
                {
                    var pipeStream = new NamedPipeClientStream(
                        serverName: ".",
                        pipeName: pipeName,
                        direction: PipeDirection.InOut,
                        options: PipeOptions.Asynchronous
                    );

                    pipeStream.Connect(1000);
                    return new PipeChannel(pipeStream);
                }
                catch (Exception ex)
                {
                    // A timeout or any other failure is logged at Debug level and returned as null
                    // instead of being thrown.
                    Logger.Log(MessageLevel.Debug, "Messenger connect failure: " + ex.Message, "Service Messenger", null, ex);
                    return null;
                }
            }

            return Task.FromResult(connect(pipeName));
        }
        public abstract Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken);
        public abstract Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken);
        public abstract bool Connected { get; }
        /// <summary>
        /// The base implementation has nothing to release. The nested channels override it to
        /// dispose their stream and then call back here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        private sealed class PipeChannel : MessengerChannel
        {
            private readonly PipeStream? pipeStream;

            public PipeChannel(PipeStream stream)
            {
                this.pipeStream = stream;
            }

            public override bool Connected => this.pipeStream?.IsConnected ?? false;

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                // The null-forgiving operator relies on the constructor storing the stream it was
                // given.
                return this.pipeStream!.ReadAsync(buffer, offset, count, cancellationToken);
            }
            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                return this.pipeStream!.WriteAsync(buffer, offset, count, cancellationToken);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    this.pipeStream?.Dispose();
                }

                base.Dispose(disposing);
            }
        }
        private sealed class TcpChannel : MessengerChannel
        {
            private readonly TcpClient? tcpClient;
            private readonly NetworkStream? networkStream;

            public TcpChannel(TcpClient tcpClient)
            {
                this.tcpClient = tcpClient;
                // The NetworkStream is fetched once here, so the client must already be connected
                // when the channel is created. GetStream throws otherwise.
                this.networkStream = tcpClient.GetStream();
            }

            public override bool Connected => this.tcpClient?.Connected ?? false;

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                return this.networkStream!.ReadAsync(buffer, offset, count, cancellationToken);
            }
            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                return this.networkStream!.WriteAsync(buffer, offset, count, cancellationToken);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // The stream is disposed before the client is closed. Both are released only
                    // when disposing is true.
                    this.networkStream?.Dispose();
                    this.tcpClient?.Close();
                }

                base.Dispose(disposing);
            }
        }
    }
}
