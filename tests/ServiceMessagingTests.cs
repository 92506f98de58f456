/*
 * Tests send a message over the pipe and TCP transports with a generated key, and check key
 * parsing and failed connects. Both transport tests use EchoAsync, which makes the listener answer
 * each message, connects with retries and waits for the first reply.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Privobex.ServiceMessaging;
using Xunit;

namespace Privobex.Tests
{
    public class ServiceMessagingTests
    {
        private static async Task<string> EchoAsync(MessengerListener listener, Func<Task<MessengerChannel?>> connect, EncryptionKey key)
        {
            // Each message is answered to its own Id with "re: " prefixed, so "hello" yields "re:
            // hello"; the send task is not awaited.
            listener.DataReceived += (s, e) => _ = listener.SendMessageAsync(e.Id, Encoding.UTF8.GetBytes("re: " + Encoding.UTF8.GetString(e.Data)));
            _ = listener.ListenAsync();

            MessengerChannel? channel = null;
            // The listener starts in the background, so connect may return null at first; this
            // tries up to 50 times, 100 ms apart, before channel! is used.
            for (int i = 0; i < 50 && channel == null; i++)
            {
                channel = await connect();
                if (channel == null)
                    await Task.Delay(100);
            }

            using var client = new MessengerClient(channel!, key.Data!);
            var reply = new TaskCompletionSource<string>();
            // TrySetResult keeps only the first reply and ignores later ones.
            client.DataReceived += (s, e) => reply.TrySetResult(Encoding.UTF8.GetString(e.Data));
            _ = client.ReadIncomingMessagesAsync(default);
            await Task.Delay(200);
            await client.SendMessageAsync(Guid.NewGuid(), Encoding.UTF8.GetBytes("hello"), default);
            // No reply within 10 seconds fails the test with a timeout.
            return await reply.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task PipeClientGetsReplyFromListener()
        {
            var key = EncryptionKey.Generate();
            // A new Guid keeps each run's pipe name unique.
            var pipeName = "privobex-test-" + Guid.NewGuid().ToString("N");
            using var listener = new PipeMessengerListener(pipeName, () => key);
            Assert.Equal("re: hello", await EchoAsync(listener, () => MessengerChannel.ConnectPipeAsync(pipeName), key));
        }

        [Fact]
        public async Task TcpClientGetsReplyFromListener()
        {
            var key = EncryptionKey.Generate();
            int port = FreePort();
            using var listener = new TcpMessengerListener("localhost", port, () => key);
            Assert.Equal("re: hello", await EchoAsync(listener, () => MessengerChannel.ConnectTcpAsync("localhost", port), key));
        }

        [Fact]
        public async Task KeysRoundTripAndBadKeysOrDeadPortsAreRejected()
        {
            var key = EncryptionKey.Generate();
            Assert.Equal(key, EncryptionKey.Parse(key.ToString()));
            // The key is only 16 bytes, which Parse is expected to reject.
            var shortKey = Convert.ToBase64String(new byte[16]);
            Assert.Throws<ArgumentException>(() => EncryptionKey.Parse(shortKey));
            Assert.False(EncryptionKey.TryParse(shortKey, out _));
            // Nothing listens on a port just found free, so the connect should return null rather
            // than throw.
            Assert.Null(await MessengerChannel.ConnectTcpAsync("localhost", FreePort()));
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose an unused port; stopping at once frees it for the
            // test.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
