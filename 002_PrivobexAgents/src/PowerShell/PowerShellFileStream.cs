/*
 * Implements Stream by running small PowerShell scripts against a variable $s that the session
 * must already hold. Reads, writes, seeks and length queries are round trips into that session.
 * Each remote operation clears the pipeline's commands, adds one script and invokes it, and Invoke
 * and InvokeAsync return the first output object or null. Byte data travels as Base64 text in both
 * directions. Disposing the stream disposes $s and then the session.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.IO;

namespace Privobex.Agents.PowerShell
{
    /// <summary>
    /// Represents a file that accepts I/O operations via piping PowerShell commands.
    /// </summary>
    internal sealed class PowerShellFileStream : Stream
    {
        /// <summary>
        /// Owned by this stream and disposed along with it.
        /// </summary>
        private AgentPowerShellSession session;
        private FileAccess fileAccess;
        private bool disposed;

        public PowerShellFileStream(AgentPowerShellSession session, FileAccess fileAccess)
        {
            this.session = session;
            this.fileAccess = fileAccess;
        }

        /// <summary>
        /// CanRead and CanWrite come from the access flags given to the constructor, while CanSeek
        /// is always true.
        /// </summary>
        public override bool CanRead => (this.fileAccess & FileAccess.Read) != 0;
        public override bool CanWrite => (this.fileAccess & FileAccess.Write) != 0;
        public override bool CanSeek => true;

        /// <summary>
        /// The first output is unboxed straight to long, so a script with no output throws
        /// NullReferenceException here.
        /// </summary>
        public override long Length => (long)this.Invoke("$s.Length");
        public override long Position
        {
            get => (long)this.Invoke("$s.Position");
            set => this.Invoke("$s.Position = " + value);
        }

        public override void Flush()
        {
            this.Invoke("$s.Flush()");
        }
        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            return this.InvokeAsync("$s.Flush()");
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            // The SeekOrigin name is inserted as a PowerShell enum literal. For example, Seek(10,
            // SeekOrigin.End) runs $s.Seek(10, [System.IO.SeekOrigin]::End).
            return (long)this.Invoke($"$s.Seek({offset}, [System.IO.SeekOrigin]::{origin})");
        }
        public override void SetLength(long value)
        {
            this.Invoke($"$s.SetLength({value})");
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // PreRead validates the arguments and queues the script, and PostRead decodes the
            // result. A zero count returns 0 without any remote call.
            if (!this.PreRead(buffer, offset, count))
                return 0;

            var results = this.session.PowerShell.InvokeInternalSync();
            return PostRead(buffer, offset, count, results);
        }
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (!this.PreRead(buffer, offset, count))
                return 0;

            var results = await this.session.PowerShell.InvokeInternalAsync().ConfigureAwait(false);
            return PostRead(buffer, offset, count, results);
        }

        public override int ReadByte()
        {
            return (int)this.Invoke("$s.ReadByte()");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset");
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (offset + count > buffer.Length)
                throw new ArgumentException();
            // A zero-length write skips the round trip entirely.
            if (count == 0)
                return;

            // Clearing first keeps commands from an earlier operation from running again.
            this.session.PowerShell.Commands.Clear();

            var base64 = Convert.ToBase64String(buffer, offset, count);
            // The bytes are embedded as a Base64 literal, so the script text grows by about four
            // thirds of count.
            this.session.PowerShell.AddScript($"$s.Write([System.Convert]::FromBase64String('{base64}'), 0, {count})");
            this.session.PowerShell.InvokeInternalSync().ThrowIfAnyErrors();
        }
        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset");
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (offset + count > buffer.Length)
                throw new ArgumentException();
            if (count == 0)
                return;

            this.session.PowerShell.Commands.Clear();

            var base64 = Convert.ToBase64String(buffer, offset, count);
            this.session.PowerShell.AddScript($"$s.Write([System.Convert]::FromBase64String('{base64}'), 0, {count})");
            (await this.session.PowerShell.InvokeInternalAsync().ConfigureAwait(false)).ThrowIfAnyErrors();
        }

        public override void WriteByte(byte value)
        {
            this.Invoke($"$s.WriteByte({value})");
        }

        /// <summary>
        /// The finally disposes the session even if disposing $s fails. The disposed flag keeps a
        /// second Dispose from running the script again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    try
                    {
                        this.Invoke("$s.Dispose()");
                    }
                    finally
                    {
                        this.session.Dispose();
                    }
                }

                this.disposed = true;
            }

            base.Dispose(disposing);
        }

        private bool PreRead(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset");
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (offset + count > buffer.Length)
                throw new ArgumentException();
            if (count == 0)
                return false;

            // The script emits two objects: the count returned by $s.Read, then all of $b as
            // Base64, including bytes past that count that were never filled.
            string scriptInput = $"$b = [System.Array]::CreateInstance([System.Byte], {count})\r\n$s.Read($b, 0, $b.Length)\r\n[System.Convert]::ToBase64String($b)";

            this.session.PowerShell.Commands.Clear();
            this.session.PowerShell.AddScript(scriptInput);
            return true;
        }
        private static int PostRead(byte[] buffer, int offset, int count, PowerShellOutput results)
        {
            results.ThrowIfAnyErrors();

            // Exactly two outputs are expected, matching the script built in PreRead.
            if (results.Output.Count != 2)
                throw new InvalidOperationException("Incorrect number of outputs received.");

            var bytesRead = (int)results.Output[0].BaseObject;
            var base64 = (string)results.Output[1].BaseObject;

            var decoded = Convert.FromBase64String(base64);
            // Only bytesRead bytes are copied. With count 4096 and 10 bytes available, decoded
            // holds 4096 bytes, but only the first 10 land in buffer at offset, and 10 is
            // returned.
            Buffer.BlockCopy(decoded, 0, buffer, offset, bytesRead);

            return bytesRead;
        }
        private object Invoke(string script)
        {
            this.session.PowerShell.Commands.Clear();
            this.session.PowerShell.AddScript(script);

            var result = this.session.PowerShell.InvokeInternalSync();
            result.ThrowIfAnyErrors();

            // A script that writes no output yields null here.
            return result.Output.FirstOrDefault()?.BaseObject;
        }
        private async Task<object> InvokeAsync(string script)
        {
            this.session.PowerShell.Commands.Clear();
            this.session.PowerShell.AddScript(script);

            var result = await this.session.PowerShell.InvokeInternalAsync().ConfigureAwait(false);
            result.ThrowIfAnyErrors();

            return result.Output.FirstOrDefault()?.BaseObject;
        }
    }
}
