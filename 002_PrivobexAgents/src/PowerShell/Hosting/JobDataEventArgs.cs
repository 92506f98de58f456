using System;

namespace Privobex.Agents.PowerShell.Hosting
{
    /// <summary>
    /// Information about a job data event.
    /// </summary>
    [Serializable]
    public sealed class JobDataEventArgs : EventArgs
    {
        private readonly byte[] data;

        internal JobDataEventArgs(byte[] data)
        {
            this.data = data;
        }

        /// <summary>
        /// Gets the data as a base-64 encoded string.
        /// </summary>
        public string Data => Convert.ToBase64String(this.data);
    }
}
