/*
 * Sends and receives framed, AES-encrypted messages over a MessengerChannel using a shared 32-byte
 * key. Each outgoing frame holds a 4-byte ciphertext length, then a fresh random 16-byte IV in
 * plain form, then the encrypted Guid followed by the payload. ReadIncomingMessagesAsync reads and
 * decrypts frames in a loop and raises DataReceived for each one. Any error or end of stream ends
 * the loop and raises Disconnected. Both events are raised from separately started tasks, so
 * handlers may run concurrently and out of order.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.IO;

namespace Privobex.ServiceMessaging
{
    public sealed class MessengerClient : IDisposable
    {
        private readonly MessengerChannel channel;
        private readonly byte[] key;
        private readonly RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
        private bool disposed;

        public MessengerClient(MessengerChannel channel, byte[] key)
        {
            this.channel = channel;
            this.key = key;
        }

        public event EventHandler<DataReceivedEventArgs>? DataReceived;
        public event EventHandler? Disconnected;

        public Task SendMessageAsync(Guid id, byte[] data, CancellationToken cancellationToken)
        {
            return this.SendMessageAsync(new RawMessage(id, data), cancellationToken);
        }
        public async Task ReadIncomingMessagesAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The loop ends only through an exception. A closed channel, cancellation, a bad
                // length or a decryption failure all land in the catch below.
                while (true)
                {
                    var message = await this.ReceiveMessageAsync(cancellationToken).ConfigureAwait(false);
                    this.OnDataReceived(new DataReceivedEventArgs(message.Id, message.Data));
                }
            }
            catch
            {
                this.OnDisconnected();
            }
        }

        private Task SendMessageAsync(RawMessage message, CancellationToken cancellationToken)
        {
            var bytes = EncryptWithLengthPrefix(message);
            return this.channel.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
        }
        private async Task<RawMessage> ReceiveMessageAsync(CancellationToken cancellationToken)
        {
            var encryptedDataLength = BitConverter.ToInt32(await ReadDataAsync(4).ConfigureAwait(false), 0);
            // The announced length covers only the ciphertext. A zero, negative or
            // non-block-multiple value is rejected before any IV or payload is read.
            if (encryptedDataLength <= 0 || encryptedDataLength % 16 != 0)
                throw new InvalidDataException("Invalid message length.");

            var iv = await ReadDataAsync(16).ConfigureAwait(false);
            var encryptedData = await ReadDataAsync(encryptedDataLength).ConfigureAwait(false);
            return this.Decrypt(iv, encryptedData);

            async Task<byte[]> ReadDataAsync(int length)
            {
                if (length == 0)
                    return new byte[0];

                // grow the buffer as data actually arrives instead of trusting the announced length up front
                var buffer = new byte[Math.Min(length, 81920)];
                var bytesRead = 0;
                while (bytesRead < length)
                {
                    // Example: a 200,000-byte length starts with 81,920 bytes, grows to 163,840
                    // when the buffer is full, then to 200,000, capped by Math.Min. The long cast
                    // keeps the doubling from overflowing.
                    if (bytesRead == buffer.Length)
                        Array.Resize(ref buffer, (int)Math.Min(length, (long)buffer.Length * 2));

                    var read = await this.channel.ReadAsync(buffer, bytesRead, buffer.Length - bytesRead, cancellationToken).ConfigureAwait(false);
                    // Zero bytes means the peer closed the stream. It surfaces as
                    // TaskCanceledException, which the read loop turns into a Disconnected event.
                    if (read == 0)
                        throw new TaskCanceledException();

                    bytesRead += read;
                }
                return buffer;
            }
        }

        private byte[] EncryptWithLengthPrefix(RawMessage message)
        {
            using (var tempStream = new MemoryStream())
            {
                using (var tempWriter = new BinaryWriter(tempStream, Encoding.UTF8, true))
                {
                    // Frame example: a 10-byte payload gives 26 plaintext bytes, which AES's
                    // default PKCS7 padding turns into 32 ciphertext bytes. The stream then ends
                    // at 52 bytes, and the prefix becomes 52 - 16 - 4 = 32.
                    tempWriter.Write(0); // placeholder for data length
                    // Flushing before the IV is written directly to the stream keeps the length
                    // prefix ahead of the IV.
                    tempWriter.Flush();
                    using (var aes = this.GetAesProvider(this.GenerateIV()))
                    {
                        // unencrypted IV
                        tempStream.Write(aes.IV, 0, aes.IV.Length);

                        using (var encryptor = aes.CreateEncryptor())
                        using (var cs = new CryptoStream(new UndisposableStream(tempStream), encryptor, CryptoStreamMode.Write))
                        {
                            cs.Write(message.Id.ToByteArray(), 0, 16);
                            cs.Write(message.Data, 0, message.Data.Length);
                        }
                    }

                    // length of IV (16) and length int (4) must both be subtracted
                    tempStream.Position = 0;
                    tempWriter.Write((int)tempStream.Length - 16 - 4);
                }

                return tempStream.ToArray();
            }
        }
        private RawMessage Decrypt(byte[] iv, byte[] encryptedData)
        {
            using (var outputStream = new MemoryStream())
            {
                using (var aes = this.GetAesProvider(iv))
                using (var decryptor = aes.CreateDecryptor())
                using (var cs = new CryptoStream(new MemoryStream(encryptedData, false), decryptor, CryptoStreamMode.Read))
                {
                    cs.CopyTo(outputStream);
                }

                var bytes = outputStream.ToArray();
                // The first 16 plaintext bytes are the message Guid and the rest is the payload,
                // in the same order EncryptWithLengthPrefix writes them. A plaintext shorter than
                // 16 bytes makes BlockCopy throw.
                var id = new byte[16];
                Buffer.BlockCopy(bytes, 0, id, 0, 16);
                var data = new byte[bytes.Length - 16];
                Buffer.BlockCopy(bytes, 16, data, 0, data.Length);
                return new RawMessage(new Guid(id), data);
            }
        }

        private Aes GetAesProvider(byte[] iv)
        {
            Aes aes;
            try
            {
                aes = new AesManaged();
            }
            catch
            {
                // older installations of .NET seem to lack AES implementation
                aes = new AesCryptoServiceProvider();
            }

            // The key array must be exactly 32 bytes to match KeySize 256. EncryptionKey
            // guarantees that length for keys built through it.
            aes.KeySize = 256;
            aes.Key = this.key;
            aes.IV = iv;
            return aes;
        }
        private byte[] GenerateIV()
        {
            var iv = new byte[16];
            this.random.GetBytes(iv);
            return iv;
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls harmless.
            if (!disposed)
            {
                this.channel?.Dispose();
                this.random.Dispose();
                this.disposed = true;
            }
        }

        private void OnDataReceived(DataReceivedEventArgs e)
        {
            _ = Task.Factory.StartNew(() => this.DataReceived?.Invoke(this, e));
        }
        private void OnDisconnected()
        {
            _ = Task.Factory.StartNew(() => this.Disconnected?.Invoke(this, EventArgs.Empty));
        }

        private sealed class RawMessage
        {
            public RawMessage(Guid id, byte[] data)
            {
                this.Id = id;
                this.Data = data;
            }

            public Guid Id { get; }
            public byte[] Data { get; }
        }
    }
}
