/*
 * Event arguments for one received message: its Guid identifier and its decrypted payload bytes.
 */
using System;

namespace Privobex.ServiceMessaging
{
    public sealed class DataReceivedEventArgs : EventArgs
    {
        public DataReceivedEventArgs(Guid id, byte[] data)
        {
            this.Id = id;
            this.Data = data;
        }

        public Guid Id { get; }
        public byte[] Data { get; }
    }
}
