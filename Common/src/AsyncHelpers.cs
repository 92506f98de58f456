using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Privobex
{
    /// <summary>
    /// A value made once, either synchronously through Value or asynchronously through
    /// GetValueAsync, whichever comes first.
    /// </summary>
    public sealed class LazyAsync<T>
    {
        private readonly object sync = new object();
        private readonly Func<T> getValue;
        private readonly Func<Task<T>> getValueAsync;
        private Task<T>? task;

        public LazyAsync(Func<T> getValue, Func<Task<T>> getValueAsync)
        {
            this.getValue = getValue ?? throw new ArgumentNullException(nameof(getValue));
            this.getValueAsync = getValueAsync ?? throw new ArgumentNullException(nameof(getValueAsync));
        }

        public T Value
        {
            get
            {
                lock (this.sync)
                    this.task ??= Task.FromResult(this.getValue());
                return this.task.GetAwaiter().GetResult();
            }
        }
        public Task<T> GetValueAsync()
        {
            lock (this.sync)
                return this.task ??= this.getValueAsync();
        }
    }

    /// <summary>
    /// A regular expression built on first use.
    /// </summary>
    public sealed class LazyRegex
    {
        private readonly Lazy<Regex> regex;

        public LazyRegex(string pattern, RegexOptions options) => this.regex = new Lazy<Regex>(() => new Regex(pattern, options));

        public Match Match(string input) => this.regex.Value.Match(input);
    }

    public static class SlimProcess
    {
        /// <summary>
        /// Runs a program without a window, waits for it and returns its exit code.
        /// </summary>
        public static async Task<int> RunAsync(string fileName, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true })
                ?? throw new InvalidOperationException("Could not start " + fileName);
            await process.WaitForExitAsync().ConfigureAwait(false);
            return process.ExitCode;
        }
        public static Task DelayUntilExitAsync(this Process process) => process.WaitForExitAsync();
    }
}
