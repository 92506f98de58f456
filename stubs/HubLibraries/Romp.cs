/*
 * STAND-IN for the maker's deployment engine (Privobex.Romp), which no registry serves. It hands a
 * package's install script to the script engine (Compiler and ExecuterThread) with the given
 * variables, and keeps each run (its data and its log) in the folder that the ROMP_DATA setting
 * names, by default the user's local application data under TordeLin/executions, so that
 * WriteExecutionLog can write it later. The real engine's operations are not rebuilt: the
 * script's statements run, and an action is reported as not available.
 */
using System.Text.Json;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.Romp
{
    public sealed class RompExecutionData
    {
        public int ExecutionId { get; set; }
        public DateTimeOffset StartDate { get; set; }
        /// <summary>
        /// S (success), W (warning) or E (error).
        /// </summary>
        public string StatusCode { get; set; }
        public string Product { get; set; }
        public string Action { get; set; }
    }

    public sealed class RompExecutionResult
    {
        public RompExecutionResult(int? executionId, ExecutionStatus status, Exception exception)
        {
            this.ExecutionId = executionId;
            this.Status = status;
            this.Exception = exception;
        }

        public int? ExecutionId { get; }
        public ExecutionStatus Status { get; }
        public Exception Exception { get; }
        public bool Succeeded => this.Exception == null && this.Status <= ExecutionStatus.Warning;
    }

    public static class RompDeploymentEngine
    {
        private static readonly object idLock = new();

        private static string DataPath => Environment.GetEnvironmentVariable("ROMP_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TordeLin", "executions");

        /// <summary>
        /// Compiles and runs the script; compile errors and failures are in the log, and an
        /// exception from the engine itself is returned on the result.
        /// </summary>
        public static async Task<RompExecutionResult> ExecuteAsync(string product, string action, string script, IReadOnlyDictionary<string, string> variables)
        {
            int id;
            lock (idLock)
            {
                Directory.CreateDirectory(DataPath);
                id = Directory.GetFiles(DataPath, "*.json").Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
                File.WriteAllText(Path.Combine(DataPath, id + ".json"), "{}");
            }

            var data = new RompExecutionData { ExecutionId = id, StartDate = DateTimeOffset.Now, Product = product, Action = action, StatusCode = "E" };
            var log = new List<string>();
            var status = ExecutionStatus.Error;
            Exception exception = null;
            try
            {
                var output = Compiler.CompileText(script);
                foreach (var error in output.Errors)
                    log.Add((error.Level == ScriptErrorLevel.Error ? "ERROR" : "WARN") + ": " + error);

                if (output.Script != null)
                {
                    var host = new Host(log, variables);
                    status = await new ExecuterThread(new AnonymousBlockStatement(output.Script), host).ExecuteAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                log.Add("ERROR: " + ex.Message);
            }

            data.StatusCode = exception != null || status > ExecutionStatus.Warning ? "E" : status == ExecutionStatus.Warning ? "W" : "S";
            File.WriteAllLines(Path.Combine(DataPath, id + ".log"), log);
            File.WriteAllText(Path.Combine(DataPath, id + ".json"), JsonSerializer.Serialize(data));
            return new RompExecutionResult(id, status, exception);
        }

        public static void WriteExecutionLog(int executionId, TextWriter writer)
        {
            var path = Path.Combine(DataPath, executionId + ".log");
            if (!File.Exists(path))
                throw new ArgumentException($"Execution {executionId} was not found.");

            foreach (var line in File.ReadLines(path))
                writer.WriteLine(line);
        }

        private sealed class Host : IExecutionHostEnvironment, IVariableEvaluationContext
        {
            private readonly List<string> log;
            private readonly IReadOnlyDictionary<string, string> variables;
            private IExecuterContext current;

            public Host(List<string> log, IReadOnlyDictionary<string, string> variables)
            {
                this.log = log;
                this.variables = variables ?? new Dictionary<string, string>();
            }

            public object DefaultExternalContext => null;
            public ActiveNamedScope CreateLogScope(ScopeIdentifier current, ActiveNamedScope parent) => new LogScope(current, parent, this.log);
            public Task<ActionExecutionResult> ExecuteActionAsync(ActionStatement actionStatement, IExecuterContext context)
            {
                context.LogScope?.Log(LogLevel.Error, $"The operation {actionStatement.ActionName} is not available in this deployment engine.");
                return Task.FromResult<ActionExecutionResult>(ExecutionStatus.Error);
            }
            public Task<object> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext) => Task.FromResult<object>(contextValue);
            public IVariableEvaluationContext GetVariableEvaluationContext(IExecuterContext context)
            {
                this.current = context;
                return this;
            }
            public Task<NamedTemplate> TryGetGlobalTemplateAsync(string templateName, IExecuterContext context) => Task.FromResult<NamedTemplate>(null);
            public Task<IRuntimeVariable> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context)
            {
                if (variableName.Type == RuntimeValueType.Scalar && this.variables.TryGetValue(variableName.Name, out var value))
                    return Task.FromResult<IRuntimeVariable>(new ExecutionOnlyRuntimeVariable(variableName, value));
                return Task.FromResult<IRuntimeVariable>(null);
            }
            public RuntimeValue? TryGetVariableValue(RuntimeVariableName variableName) => this.current.GetVariableValue(variableName);
            public RuntimeValue? TryEvaluateFunction(RuntimeVariableName functionName, IList<RuntimeValue> arguments) => null;
            public Task<RuntimeValue?> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IList<RuntimeValue> arguments) => Task.FromResult<RuntimeValue?>(null);
        }

        private sealed class LogScope : ActiveNamedScope
        {
            private readonly List<string> log;
            public LogScope(ScopeIdentifier current, ActiveNamedScope parent, List<string> log) : base(current, parent) => this.log = log;
            public override void Log(LogLevel level, string message)
            {
                if (level == LogLevel.Debug)
                    return;
                lock (this.log)
                    this.log.Add((level == LogLevel.Information ? "INFO" : level == LogLevel.Warning ? "WARN" : "ERROR") + ": " + message);
            }
        }
    }
}
