namespace Privobex.ExecutionEngine
{
    /// <summary>
    /// Provides well-known task instances.
    /// </summary>
    public static class Tasks
    {
        /// <summary>
        /// Gets a complete task.
        /// </summary>
        public static System.Threading.Tasks.Task Complete { get; } = System.Threading.Tasks.Task.FromResult<object>(null);
    }
}
