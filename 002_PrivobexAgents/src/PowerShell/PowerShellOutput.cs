/*
 * Copies a pipeline's output objects and error records into new lists when it is built, so
 * clearing the source streams later leaves them intact. It can then raise those errors as
 * exceptions when asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Privobex.Agents.PowerShell
{
    internal sealed class PowerShellOutput
    {
        public PowerShellOutput(IEnumerable<PSObject> output, PSDataStreams streams)
        {
            this.Output = output.ToList();
            this.Error = streams.Error.ToList();
        }

        public IList<PSObject> Output { get; }
        public IList<ErrorRecord> Error { get; }

        /// <summary>
        /// One error is thrown unwrapped, several are wrapped in one AggregateException in stream
        /// order, and none throws nothing.
        /// </summary>
        public void ThrowIfAnyErrors()
        {
            if (this.Error.Count == 1)
            {
                throw GetException(this.Error[0]);
            }
            else if (this.Error.Count > 1)
            {
                throw new AggregateException(this.Error.Select(GetException));
            }
        }

        /// <summary>
        /// A record with no underlying exception falls back to a plain Exception that carries the
        /// record's text.
        /// </summary>
        private static Exception GetException(ErrorRecord error)
        {
            if (error.Exception != null)
                return error.Exception;
            else
                return new Exception(error.ToString());
        }
    }
}
