namespace Privobex.ExecutionEngine
{
    public enum ScriptErrorLevel
    {
        Warning,
        Error
    }

    /// <summary>
    /// An error or warning found in script text, with the line it was found on.
    /// </summary>
    public sealed class ScriptErrorInfo
    {
        public ScriptErrorInfo(ScriptErrorLevel level, string message, int? lineNumber)
        {
            this.Level = level;
            this.Message = message;
            this.LineNumber = lineNumber;
        }

        public ScriptErrorLevel Level { get; }
        public string Message { get; }
        public int? LineNumber { get; }

        public override string ToString() => this.LineNumber != null ? $"Line {this.LineNumber}: {this.Message}" : this.Message;
    }
}
