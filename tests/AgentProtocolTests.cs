/*
 * Tests the agent client's push connection against a TCP listener on a free loopback port. The
 * peers are the in-process AgentStandIn, both unencrypted and with an AES key, and hand-written
 * sockets that send a bad reply or drop the connection. A remote job is also run that posts data,
 * takes submitted data and is canceled. Each instance starts its own listener in the constructor;
 * Dispose cancels the listen loops through the shared token and then stops the listener. Waits on
 * the jobs' TaskCompletionSources are bounded to ten seconds, so a lost message fails the test
 * instead of hanging it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Agents.Commands;
using Privobex.Agents.Connections;
using Privobex.ServiceMessaging;
using Xunit;

namespace Privobex.Tests
{
    public sealed class AgentProtocolTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port; Port reads the chosen one after
        /// Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        public AgentProtocolTests() => this.listener.Start();
        private int Port => ((IPEndPoint)this.listener.LocalEndpoint).Port;

        public void Dispose()
        {
            this.stop.Cancel();
            this.listener.Stop();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task RunsCommandsOnTheAgentStandIn(bool aes)
        {
            // Both the AgentStandIn and the client endpoint get the same generated key when aes is
            // true, and no key otherwise.
            var key = aes ? EncryptionKey.Generate().Data : null;
            // The listen task is not awaited; it runs until Dispose cancels the stop token.
            _ = new AgentStandIn.AgentStandIn(key, "/agent/temp").ListenAsync(this.listener, this.stop.Token);

            var client = new PrivobexAgentClientBase(new AgentEndpoint("localhost", this.Port, key), AgentType.Otter, "test");
            // The cast exposes the handshake results. The AgentStandIn is expected to report
            // protocol 2000 and server version 50.0.0.0.
            using var connection = (ServerConnection)await new PushConnectionFactory().OpenConnectionAsync(client, false, "user", null);
            Assert.Equal(2000, connection.ProtocolVersion);
            Assert.Equal(new Version(50, 0, 0, 0), connection.ServerVersion);

            Assert.Equal("/agent/temp", await connection.ExecuteCommandAsync(new GetTempPathCommand(), AgentType.Otter));
            var status = await connection.ExecuteCommandAsync(new GetStatusCommand(), AgentType.Otter);
            Assert.NotEmpty(status.Files);
            // The test expects a status with files and a 64-character content digest.
            Assert.Equal(64, status.ContentDigest.Length);
            var environment = await connection.ExecuteCommandAsync(new GetAgentEnvironmentInfoCommand(), AgentType.Otter);
            Assert.Equal("/agent/temp", environment.TempPath);

            // The id is new, so no file was ever opened under it. The agent's failure is expected
            // to surface on the client as InvalidOperationException.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => connection.ExecuteCommandAsync(new FileSetLengthCommand { FileId = Guid.NewGuid(), Length = 1 }, AgentType.Otter, default));
            Assert.Contains("is not open", ex.Message);
        }

        [Fact]
        public async Task RefusedHandshakeAndDroppedConnectionFail()
        {
            var client = new PrivobexAgentClientBase(new AgentEndpoint("localhost", this.Port), AgentType.Otter);
            // Accepts the client and sends one byte that is not a valid handshake reply, then
            // closes the socket. The client must then report ConnectionLost.
            var refusing = Task.Run(async () => { using var c = await this.listener.AcceptTcpClientAsync(); c.GetStream().WriteByte(9); });
            var refused = await Assert.ThrowsAsync<AgentConnectionException>(() => new PushConnectionFactory().OpenConnectionAsync(client, false, null, null));
            Assert.Equal(AgentConnectionError.ConnectionLost, refused.Error);
            // Awaiting the accept task makes an exception from it fail the test.
            await refusing;

            // answers the handshake as a protocol 1000 agent, then drops the connection on the first request
            var dropping = Task.Run(async () =>
            {
                using var c = await this.listener.AcceptTcpClientAsync();
                var s = c.GetStream();
                // Takes the client's 24-byte handshake without checking it.
                await s.ReadExactlyAsync(new byte[24]);
                s.WriteByte((byte)AgentEncryptionMode.Raw);
                // Five 4-byte integers, written in the machine's byte order by BitConverter. The
                // first is read back as the session id 7.
                foreach (var value in new[] { 7, 42, 0, 0, 0 })
                    await s.WriteAsync(BitConverter.GetBytes(value));
                // Reads the first 4 bytes of the first request. Leaving the block then closes the
                // socket, which is the drop the client must report as ConnectionDropped.
                await s.ReadExactlyAsync(new byte[4]);
            });
            using var connection = (ServerConnection)await new PushConnectionFactory().OpenConnectionAsync(client, false, null, null);
            Assert.Equal(7, connection.SessionId);
            var dropped = await Assert.ThrowsAsync<AgentConnectionException>(() => connection.ExecuteCommandAsync(new GetTempPathCommand(), AgentType.Otter));
            Assert.Equal(AgentConnectionError.ConnectionDropped, dropped.Error);
            Assert.False(connection.IsConnected);
            await dropping;
        }

        [Fact]
        public async Task RunningJobPostsDataTakesSubmittedDataAndIsCanceledOnTheAgent()
        {
            // No key, so the AgentStandIn and the client talk without encryption.
            _ = new AgentStandIn.AgentStandIn(null, "/agent/temp").ListenAsync(this.listener, this.stop.Token);
            var client = new PrivobexAgentClientBase(new AgentEndpoint("localhost", this.Port), AgentType.Otter);
            using var connection = (ServerConnection)await new PushConnectionFactory().OpenConnectionAsync(client, false, null, null);

            var job = new PostingJob();
            var start = new JobStartCommand { Job = job };
            using var cancel = new CancellationTokenSource();
            // Not awaited: the job keeps running while the test exchanges data with it.
            var running = connection.ExecuteCommandAsync(start, AgentType.Otter, cancel.Token);
            // Received completes once the test's own job instance has been notified of all three
            // posts, in the order 0, 1, 2.
            await job.Received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(new[] { 0, 1, 2 }, job.Items);

            // The submitted bytes are expected to reach SubmitDataAsync on the job that runs on
            // the agent.
            await connection.SubmitJobDataAsync(start, AgentType.Otter, new byte[] { 42 });
            Assert.Equal(new byte[] { 42 }, await PostingJob.Submitted.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            // Canceling the client token must end the request with OperationCanceledException. It
            // must also cancel the token that the agent-side ExecuteAsync received, which sets
            // CanceledOnAgent.
            cancel.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
            Assert.True(await PostingJob.CanceledOnAgent.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            // a job canceled on the agent itself cancels the request instead of faulting it
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => connection.ExecuteCommandAsync(new JobStartCommand { Job = new CancelingJob() }, AgentType.Otter, default));
        }

        public sealed class CancelingJob : RemoteJob
        {
            /// <summary>
            /// Throws at call time instead of returning a faulted task.
            /// </summary>
            public override Task<object> ExecuteAsync(CancellationToken cancellationToken) => throw new OperationCanceledException();
            public override void Serialize(Stream stream) { }
            public override void Deserialize(Stream stream) { }
            public override void SerializeResponse(Stream stream, object result) { }
            public override object DeserializeResponse(Stream stream) => null;
        }

        public sealed class PostingJob : RemoteJob
        {
            /// <summary>
            /// These two are static because the calls they record happen on the job object that
            /// runs ExecuteAsync, which the test never holds. Items and Received are read from the
            /// test's own instance.
            /// </summary>
            public static readonly TaskCompletionSource<byte[]> Submitted = new();
            public static readonly TaskCompletionSource<bool> CanceledOnAgent = new();
            public System.Collections.Generic.List<int> Items { get; } = new();
            public TaskCompletionSource Received { get; } = new();

            public override async Task<object> ExecuteAsync(CancellationToken cancellationToken)
            {
                // Three one-byte posts. NotifyDataReceived reads each back with ReadByte, so Items
                // holds the ints 0, 1 and 2.
                for (byte i = 0; i < 3; i++)
                    this.PostData(new[] { i });
                // Task.Delay with Timeout.Infinite ends only through cancellation. The
                // registration signals the test just before that cancellation throws.
                using (cancellationToken.Register(() => CanceledOnAgent.TrySetResult(true)))
                    await Task.Delay(Timeout.Infinite, cancellationToken);
                return null;
            }
            public override Task SubmitDataAsync(byte[] data)
            {
                Submitted.TrySetResult(data);
                return Task.CompletedTask;
            }
            public override void NotifyDataReceived(Stream stream)
            {
                // The lock keeps the Add and the count check together if notifications overlap, so
                // Received is set exactly when the third item arrives.
                lock (this.Items)
                {
                    this.Items.Add(stream.ReadByte());
                    if (this.Items.Count == 3)
                        this.Received.TrySetResult();
                }
            }
            /// <summary>
            /// The jobs carry no fields and return null, so serialization writes and reads nothing.
            /// </summary>
            public override void Serialize(Stream stream) { }
            public override void Deserialize(Stream stream) { }
            public override void SerializeResponse(Stream stream, object result) { }
            public override object DeserializeResponse(Stream stream) => null;
        }
    }
}
