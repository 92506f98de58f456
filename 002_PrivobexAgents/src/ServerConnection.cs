/*
 * Client side of a length-prefixed message channel to an agent server. SendHandshakeAsync must run
 * first: it sends the protocol header, reads the encryption mode the server picks, sets up SSL or
 * AES if asked, reads the session ID or protocol version and the server version, then picks the
 * message formatter and wraps the stream in a DualBufferedStream. Only after that is IsConnected
 * set, and SendMessageAsync and ReadMessageAsync exchange frames of a 4-byte length followed by
 * formatter output. After Dispose every call throws ObjectDisposedException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;

namespace Privobex.Agents
{
    [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "ProtocolReader and ProtocolWriter dispose streams, and all streams are this.Stream or these yet again, so it's OK.")]
    internal sealed partial class ServerConnection : AgentConnection
    {
        private bool disposed;
        /// <summary>
        /// This standard formatter is replaced during the handshake once the protocol version and
        /// encryption mode are known.
        /// </summary>
        private MessageFormatter messageFormatter = new MessageFormatter.StandardMessageFormatter();

        public ServerConnection(Stream stream)
            : base(stream)
        {
        }

        public int SessionId { get; private set; }
        public int ProtocolVersion { get; private set; }
        public Version ServerVersion { get; private set; }

        internal async Task SendHandshakeAsync(AgentEndpoint endpoint)
        {
            if (this.disposed)
                throw new ObjectDisposedException(nameof(ServerConnection));

            // The header is the 16 GUID bytes, the Agent1 version and the value 2000; it is sent
            // with Length because GetBuffer can return more bytes than were written.
            var headerBytes = new MemoryStream();
            var writer = new BinaryWriter(headerBytes);
            writer.Write(ProtocolGuid.ToByteArray());
            // send our own "protocol" version
            writer.Write(AgentProtocolVersions.Agent1);
            // and an unused number for backwards compatibility
            writer.Write(2000);

            try
            {
                var initialIV = new byte[16];

                // The handshake steps that take cts.Token share one 30-second limit; the
                // cancellation is turned into a TimeoutException below.
                using (var cts = new System.Threading.CancellationTokenSource(30000))
                {
                    await this.Stream.WriteAsync(headerBytes.GetBuffer(), 0, (int)headerBytes.Length, cts.Token).ConfigureAwait(false);
                    await this.Stream.FlushAsync(cts.Token).ConfigureAwait(false);

                    // The server answers with a single byte choosing Raw, Ssl or Aes; any other
                    // value ends the handshake with an error.
                    var mode = (AgentEncryptionMode)this.Stream.ReadByte();
                    if (mode == AgentEncryptionMode.Ssl)
                    {
                        // The SSL stream is authenticated against the endpoint host name and then
                        // replaces this.Stream, so all later handshake bytes pass through it.
                        var ssl = new SslStream(this.Stream, false);
                        try
                        {
                            await ssl.AuthenticateAsClientAsync(endpoint.HostName).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            throw new AgentConnectionException(AgentConnectionError.CryptographyError, ex.Message, ex);
                        }

                        this.Stream = ssl;
                    }
                    else if (mode == AgentEncryptionMode.Aes)
                    {
                        bool hasEncryptionSecret = (endpoint.EncryptionKey != null);
                        if (!hasEncryptionSecret)
                            throw new AgentConnectionException(AgentConnectionError.AuthorizationError, "The server requires an encryption key, but a key has not been configured.");

                        // In Aes mode a 16-byte IV follows the mode byte; it is kept for the
                        // formatter built once the protocol version is known.
                        if (await this.Stream.ReadBlockAsync(initialIV, 0, 16).ConfigureAwait(false) != 16)
                            throw new AgentConnectionException(AgentConnectionError.ConnectionLost);

                        this.messageFormatter = new MessageFormatter.AesMessageFormatter(endpoint.EncryptionKey, initialIV);
                    }
                    else if (mode != AgentEncryptionMode.Raw)
                    {
                        throw new AgentConnectionException(AgentConnectionError.ConnectionLost, "The server requires an encryption mode that is not supported by this client.");
                    }

                    var intBytes = new byte[4];
                    if (await this.Stream.ReadBlockAsync(intBytes, 0, intBytes.Length, cts.Token).ConfigureAwait(false) != intBytes.Length)
                        throw new AgentConnectionException(AgentConnectionError.ConnectionLost);

                    // What these four bytes mean depends on the server version read next, so they
                    // are held until then.
                    var sessionIdOrProtocolVersion = BitConverter.ToInt32(intBytes, 0);

                    var versionBytes = new byte[16];
                    if (await this.Stream.ReadBlockAsync(versionBytes, 0, versionBytes.Length, cts.Token).ConfigureAwait(false) != versionBytes.Length)
                        throw new AgentConnectionException(AgentConnectionError.ConnectionLost);

                    // The version arrives as four 32-bit integers, major, minor, build and
                    // revision, decoded by BitConverter in machine byte order.
                    this.ServerVersion = new Version(
                        BitConverter.ToInt32(versionBytes, 0),
                        BitConverter.ToInt32(versionBytes, 4),
                        BitConverter.ToInt32(versionBytes, 8),
                        BitConverter.ToInt32(versionBytes, 12)
                    );

                    if (this.ServerVersion < new Version(43, 0, 0, 0))
                    {
                        // custom protocol, sessionId
                        this.SessionId = sessionIdOrProtocolVersion;
                        this.ProtocolVersion = AgentProtocolVersions.Agent1;
                    }
                    else
                    {
                        this.ProtocolVersion = sessionIdOrProtocolVersion;
                    }

                    // The formatter is chosen only now because it depends on ProtocolVersion; the
                    // AES one reuses the endpoint key and the IV read above.
                    if (mode == AgentEncryptionMode.Aes)
                    {
                        this.messageFormatter = MessageFormatter.CreateAes(this.ProtocolVersion, endpoint.EncryptionKey, initialIV);
                    }
                    else
                    {
                        this.messageFormatter = MessageFormatter.CreateStandard(this.ProtocolVersion);
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                throw new TimeoutException("Connection timeout trying to complete handshake.", ex);
            }

            // The buffering wrapper goes on top of SSL when used, and only after the handshake, so
            // handshake bytes are read unbuffered.
            this.Stream = new DualBufferedStream(this.Stream);

            // Set last so the send and read methods refuse to run before the handshake has
            // finished.
            this.IsConnected = true;
        }

        internal async Task SendMessageAsync(AgentType agentType, int messageTypeCode, Stream messageData)
        {
            if (messageData == null)
                throw new ArgumentNullException(nameof(messageData));

            if (this.disposed)
                throw new ObjectDisposedException(nameof(ServerConnection));

            if (!this.IsConnected)
                throw new InvalidOperationException("The channel is not connected.");

            // A frame is the formatted length as 4 bytes in machine byte order, then the formatted
            // bytes; the flush pushes it through the buffered stream.
            using (var bytes = this.messageFormatter.GetOutgoingMessageStream(agentType, messageTypeCode, messageData))
            {
                await this.Stream.WriteAsync(BitConverter.GetBytes((int)bytes.Length), 0, 4).ConfigureAwait(false);
                await bytes.CopyToAsync(this.Stream).ConfigureAwait(false);
                await this.Stream.FlushAsync().ConfigureAwait(false);
            }
        }
        internal async Task<AgentMessage> ReadMessageAsync()
        {
            if (this.disposed)
                throw new ObjectDisposedException(nameof(ServerConnection));

            if (!this.IsConnected)
                throw new Exception("The channel is not connected.");

            var headerBytes = new byte[4];
            int length;
            try
            {
                // A count of 0 means the peer closed the stream cleanly, while 1 to 3 means it
                // closed mid-header. A disposed stream returns null instead of throwing.
                length = await this.Stream.ReadBlockTimeoutAsync(headerBytes, 0, 4).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex)
            {
                throw new TimeoutException("Connection timed out while receiving message header.", ex);
            }
            catch (ObjectDisposedException)
            {
                return null;
            }

            if (length == 0)
            {
                this.OnDisconnected(graceful: true);
                return null;
            }
            else if (length != headerBytes.Length)
            {
                throw new AgentConnectionException(AgentConnectionError.UnexpectedEndOfStream);
            }

            var messageLength = BitConverter.ToInt32(headerBytes, 0);
            // A negative length is rejected; zero is allowed and yields an empty body because the
            // loop below does not run.
            if (messageLength < 0)
                throw new AgentConnectionException(AgentConnectionError.ConnectionLost, "Received an invalid message length.");

            try
            {
                // read the body in chunks so that memory grows only with the data actually received
                var messageBuffer = new MemoryStream();
                // The chunk holds at most 81920 bytes; for example a 200000-byte body is read as
                // 81920, 81920 and 36160.
                var chunk = new byte[Math.Min(messageLength, 81920)];
                int remaining = messageLength;
                while (remaining > 0)
                {
                    int count = Math.Min(remaining, chunk.Length);
                    if ((length = await this.Stream.ReadBlockTimeoutAsync(chunk, 0, count).ConfigureAwait(false)) != count)
                        throw new AgentConnectionException(AgentConnectionError.UnexpectedEndOfStream);

                    messageBuffer.Write(chunk, 0, length);
                    remaining -= length;
                }

                // The buffer is wrapped without copying, limited to the bytes written and
                // read-only.
                var agentMessage = this.messageFormatter.GetIncomingMessage(new MemoryStream(messageBuffer.GetBuffer(), 0, (int)messageBuffer.Length, false));
                // For Agent1 the agent type is put back as the first data byte, so callers read
                // one layout: a 10-byte body becomes 11 bytes starting with the type byte.
                if (this.ProtocolVersion == AgentProtocolVersions.Agent1)
                {
                    var msgData = new MemoryStream((int)agentMessage.MessageData.Length + 1);
                    msgData.WriteByte((byte)agentMessage.AgentType);
                    agentMessage.MessageData.CopyTo(msgData);
                    msgData.Position = 0;

                    agentMessage = new AgentMessage(
                        agentMessage.MessageTypeCode,
                        msgData
                    );
                }

                return agentMessage;
            }
            catch (OperationCanceledException ex)
            {
                throw new TimeoutException("Connection timed out while receiving message body.", ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Set before base disposal so calls made from now on throw ObjectDisposedException.
            this.disposed = true;
            base.Dispose(disposing);
        }
    }
}
