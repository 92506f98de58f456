/*
 * Result holder whose internal constructor enumerates both input sequences once, so later reads
 * never re-enumerate what the caller passed in.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine.Collections;

namespace Privobex.ExecutionEngine.Parser.Processor;

public sealed class ScriptProcessorOutput
{
    internal ScriptProcessorOutput(ScopedStatementBlock script, IEnumerable<ScriptErrorInfo> errors, IEnumerable<string> additionalHeaders)
    {
        this.Script = script;
        // OrderBy is a stable sort, so errors on the same line keep the order they were reported
        // in.
        this.Errors = errors.OrderBy(e => e.LineNumber).ToReadOnlyArray();
        this.AdditionalHeaders = additionalHeaders.ToReadOnlyArray();
    }

    public ScopedStatementBlock Script { get; }
    public ReadOnlyArray<ScriptErrorInfo> Errors { get; }
    public ReadOnlyArray<string> AdditionalHeaders { get; }
}
