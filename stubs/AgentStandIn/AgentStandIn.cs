/*
 * STAND-IN for the agent program, which is an outside program and not part of this repository.
 * It listens on this machine (host and port from the AGENT_HOST and AGENT_PORT settings, default
 * localhost:46336), answers the handshake that ServerConnection sends (Raw mode, or AES when
 * AGENT_KEY holds a base64 key; protocol 2000), and runs each command message through the
 * library's own command classes (AgentCommand.Create), answering in the same wire format.
 * JobCancel and JobSubmitData, which are send-only, are read as they are written (the job id,
 * then for JobSubmitData the length and the bytes) and handed to the running job of that id.
 * Its temp path comes from AGENT_TEMP (default: the system temp path).
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Privobex;
using Privobex.Agents;
using Privobex.Agents.Hosting;

namespace Privobex.AgentStandIn
{
    public static class Program
    {
        public static async Task Main()
        {
            var host = Environment.GetEnvironmentVariable("AGENT_HOST") ?? "localhost";
            var port = int.Parse(Environment.GetEnvironmentVariable("AGENT_PORT") ?? "46336");
            var key = Environment.GetEnvironmentVariable("AGENT_KEY");
            var listener = new TcpListener((await Dns.GetHostAddressesAsync(host))[0], port);
            listener.Start();
            Console.WriteLine($"Agent stand-in listening on {listener.LocalEndpoint}");
            await new AgentStandIn(string.IsNullOrEmpty(key) ? null : AgentEndpoint.ParseEncryptionKey(key), Environment.GetEnvironmentVariable("AGENT_TEMP") ?? Path.GetTempPath()).ListenAsync(listener, default);
        }
    }

    public sealed class AgentStandIn
    {
        private static readonly Guid ProtocolGuid = new("6CEBD24E-4AF7-4A13-B9AF-81D3DFC644BE");
        private readonly byte[] key;
        private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, AgentCommand> runningCommands = new();

        public AgentStandIn(byte[] key, string tempPath)
        {
            this.key = key;
            HostedAgentProcess.TempPath = tempPath;
        }

        public async Task ListenAsync(TcpListener listener, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(cancellationToken);
                _ = Task.Run(() => this.ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var header = new byte[24];
                if (await stream.ReadBlockAsync(header, 0, 24) != 24 || new Guid(header.AsSpan(0, 16)) != ProtocolGuid)
                    return; // not a client of this protocol: the connection is closed

                MessageFormatter formatter;
                if (this.key != null)
                {
                    var iv = RandomNumberGenerator.GetBytes(16);
                    stream.WriteByte((byte)AgentEncryptionMode.Aes);
                    await stream.WriteAsync(iv);
                    formatter = MessageFormatter.CreateAes(2000, this.key, iv);
                }
                else
                {
                    stream.WriteByte((byte)AgentEncryptionMode.Raw);
                    formatter = MessageFormatter.CreateStandard(2000);
                }

                await stream.WriteAsync(BitConverter.GetBytes(2000));
                foreach (var part in new[] { 50, 0, 0, 0 })
                    await stream.WriteAsync(BitConverter.GetBytes(part));

                var sendLock = new SemaphoreSlim(1, 1);
                async Task SendAsync(byte[] body)
                {
                    using var framed = formatter.GetOutgoingMessageStream(AgentType.Meta, body[0] == 0xff ? 1 : 0, new MemoryStream(body, 1, body.Length - 1));
                    await sendLock.WaitAsync();
                    try
                    {
                        await stream.WriteAsync(BitConverter.GetBytes((int)framed.Length));
                        await framed.CopyToAsync(stream);
                    }
                    finally
                    {
                        sendLock.Release();
                    }
                }

                while (true)
                {
                    var length = new byte[4];
                    if (await stream.ReadBlockAsync(length, 0, 4) != 4)
                        return;
                    var body = new byte[BitConverter.ToInt32(length)];
                    if (await stream.ReadBlockAsync(body, 0, body.Length) != body.Length)
                        return;

                    var message = formatter.GetIncomingMessage(new MemoryStream(body));
                    _ = Task.Run(() => RunCommandAsync(message, SendAsync));
                }
            }
        }

        /// <summary>
        /// Runs one command and sends its response: the request id, then 0 and the serialized
        /// result, or 1 (2 for a cancellation) and the error message. Progress goes out as message type 1.
        /// </summary>
        private async Task RunCommandAsync(AgentMessage message, Func<byte[], Task> sendAsync)
        {
            var id = new byte[16];
            message.MessageData.ReadExactly(id);
            if (message.MessageTypeCode == (int)AgentCommandCode.JobCancel)
            {
                if (this.runningCommands.TryGetValue(new Guid(id), out var running))
                    running.Cancel();
                return;
            }
            if (message.MessageTypeCode == (int)AgentCommandCode.JobSubmitData)
            {
                var data = new byte[new BinaryReader(message.MessageData).Read7BitEncodedInt()];
                message.MessageData.ReadExactly(data);
                if (this.runningCommands.TryGetValue(new Guid(id), out var running))
                    await running.SubmitDataAsync(data);
                return;
            }

            var response = new MemoryStream();
            response.WriteByte(0); // message type 0: response
            response.Write(id);
            try
            {
                var command = AgentCommand.Create(message.MessageTypeCode, message.MessageData);
                this.runningCommands[new Guid(id)] = command;
                command.PostData = data => sendAsync(new byte[] { 0xff }.Concat(id).Concat(data).ToArray()).GetAwaiter().GetResult();
                if (command is IAgentCommandWithResponse withResponse)
                {
                    var result = await withResponse.GetResponseObjectAsync();
                    response.WriteByte(0);
                    withResponse.SerializeResponse(response, result);
                }
                else
                {
                    await command.ExecuteAsync();
                    response.WriteByte(0);
                }
            }
            catch (Exception ex)
            {
                response.SetLength(17);
                response.Position = 17;
                response.WriteByte(ex is OperationCanceledException ? (byte)2 : (byte)1);
                using var writer = new BinaryWriter(response, PrivobexLib.UTF8Encoding, true);
                writer.Write(ex.Message);
            }
            finally
            {
                this.runningCommands.TryRemove(new Guid(id), out _);
            }

            await sendAsync(response.ToArray());
        }
    }
}
