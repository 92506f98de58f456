/*
 * Sends diagnostic messages, tagged with one of four severity levels, to the .NET trace listeners
 * under a caller-given category.
 */
using System;
using System.Diagnostics;

namespace Privobex.Diagnostics
{
    public enum MessageLevel
    {
        Debug,
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// Writes diagnostic messages to the trace listeners.
    /// </summary>
    public static class Logger
    {
        public static void Log(MessageLevel level, string message, string category, string? details, Exception? exception)
        {
            // A null details adds nothing, since an interpolated null is empty; with details "see
            // log" the text is "[Warning] message" then "see log" on the next line.
            Trace.WriteLine($"[{level}] {message}{(details != null ? Environment.NewLine + details : null)}", category);
        }
    }
}
