/*
 * Turns script text into a validated statement tree. Every Compile overload funnels into the
 * TextReader version. That version tokenizes through TokenReader, builds the script with
 * TokenProcessor, and then runs Validate over it. Validation walks every scope and every statement
 * in it. For each statement it yields the statement's own errors first, then the errors reported
 * by the global and per-call handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine.Parser.Tokenizer;

#nullable disable

namespace Privobex.ExecutionEngine.Parser
{
    public static class Compiler
    {
        /// <summary>
        /// This event is static and shared by all callers. Its handlers run for every statement of
        /// every validation unless skipGlobalValidation is set.
        /// </summary>
        public static event EventHandler<ValidateStatementEventArgs> GlobalValidateStatement;
        public static ScriptProcessorOutput Compile(TextReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            var tokenReader = new TokenReader(reader);
            var results = TokenProcessor.ProcessDocument(tokenReader);

            if (results.Script != null)
            {
                // ToList forces the lazy iterator, so all errors are known before deciding whether
                // to keep the script.
                var validationErrors = Validate(results.Script).ToList();
                return new ScriptProcessorOutput(
                    validationErrors.All(e => e.Level != ScriptErrorLevel.Error) ? results.Script : null,
                    results.Errors.Concat(validationErrors),
                    results.AdditionalHeaders
                );
            }
            else
            {
                // With no script there is nothing to validate, so the processing output is
                // returned as is.
                return results;
            }
        }
        public static ScriptProcessorOutput Compile(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            return Compile(new StreamReader(stream));
        }
        public static ScriptProcessorOutput Compile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException(nameof(fileName));

            // The file is closed once compilation finishes.
            using (var file = File.OpenText(fileName))
                return Compile(file);
        }
        public static ScriptProcessorOutput CompileText(string script)
        {
            // A null script compiles as empty text.
            using (var reader = new StringReader(script ?? string.Empty))
                return Compile(reader);
        }
        public static IEnumerable<ScriptErrorInfo> Validate(ScopedStatementBlock script) => Validate(script, null);
        public static IEnumerable<ScriptErrorInfo> Validate(ScopedStatementBlock script, EventHandler<ValidateStatementEventArgs> validateStatement) => Validate(script, validateStatement, false);
        /// <summary>
        /// This method is an iterator, so the null check and all validation run only when the
        /// result is enumerated.
        /// </summary>
        public static IEnumerable<ScriptErrorInfo> Validate(ScopedStatementBlock script, EventHandler<ValidateStatementEventArgs> validateStatement, bool skipGlobalValidation)
        {
            if (script == null)
                throw new ArgumentNullException(nameof(script));

            // Delegate.Combine ignores a null operand. The handler is therefore null only when
            // neither the global event (or it is skipped) nor validateStatement supplies one.
            var handler = (EventHandler<ValidateStatementEventArgs>)Delegate.Combine(skipGlobalValidation ? null : GlobalValidateStatement, validateStatement);

            foreach (var context in script.Traverse())
            {
                for (int i = 0; i < context.Scope.Statements.Count; i++)
                {
                    var statement = context.Scope.Statements[i];

                    foreach (var error in statement.ValidateInternal(context))
                        yield return error;

                    if (handler != null)
                    {
                        // Handlers receive the scope context and the statement's index rather than
                        // the statement itself. They report problems by filling Errors; a null
                        // Errors means no findings.
                        var args = new ValidateStatementEventArgs(context, i);
                        handler(null, args);
                        if (args.Errors != null)
                        {
                            foreach (var error in args.Errors)
                                yield return error;
                        }
                    }
                }
            }
        }
    }
}
