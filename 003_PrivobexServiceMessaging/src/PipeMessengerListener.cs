/*
 * Accepts named-pipe connections one at a time in an endless loop, allowing up to 10 server
 * instances of the pipe name at once.
 */
using System;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace Privobex.ServiceMessaging
{
    public sealed class PipeMessengerListener : MessengerListener
    {
        public PipeMessengerListener(string pipeName, Func<EncryptionKey> getKey) : base(getKey)
        {
            this.PipeName = pipeName;
        }

        public string PipeName { get; }

        public override async Task ListenAsync()
        {
            while (true)
            {
                var pipeStream = new NamedPipeServerStream(
                    pipeName: this.PipeName,
                    direction: PipeDirection.InOut,
                    maxNumberOfServerInstances: 10,
                    transmissionMode: PipeTransmissionMode.Byte,
                    options: PipeOptions.Asynchronous
                );

                await Task.Factory.FromAsync(pipeStream.BeginWaitForConnection, pipeStream.EndWaitForConnection, null).ConfigureAwait(false);

                // Once a client connects, its stream is handed off as a channel and a fresh server
                // instance is created for the next connection. The loop ends only if waiting or
                // creating an instance throws.
                var channel = MessengerChannel.CreatePipe(pipeStream);

                this.ClientConnected(channel);

                pipeStream = null;
            }
        }
    }
}
