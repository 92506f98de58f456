/*
 * Covers the script engine from reading text to running it: the rewindable reader, compile errors
 * with line numbers, writing a compiled script back to text, and running scripts through
 * ExecuterThread against an in-memory host. TestHost records log lines and actions, and implements
 * the Hold, Held and Release actions with two semaphores so the lock tests can put threads in a
 * fixed order. A Mapper subclass maps action arguments onto plain classes, taking script names
 * from Category attributes. SnapshotContext copies the variables at action time so mapping can be
 * checked after the run has ended.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Mapping;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Templating;
using Privobex.ExecutionEngine.Variables;
using Xunit;

namespace Privobex.Tests
{
    public class ScriptEngineTests
    {
        [Fact]
        public void ReaderDropsCarriageReturnsAndCountsLinesAcrossUnread()
        {
            // The input holds a CRLF and the reader drops the CR, so four characters are a, b, LF,
            // c, and the line count is 2 after crossing the newline. Unreading LF and c moves the
            // count back to 1, and the next read returns the rest of the text.
            var reader = new RewindableReader(new StringReader("ab\r\ncd"));
            Assert.Equal("ab\nc", reader.ReadStringWithExactLength(4));
            Assert.Equal(2, reader.LineNumber);
            reader.Unread("\nc");
            Assert.Equal(1, reader.LineNumber);
            Assert.Equal("\ncd", reader.ReadStringWithMaximumLength(10));
            Assert.True(reader.EndOfStream);
        }

        [Fact]
        public void CompileReportsErrorsWithLineAndYieldsNoScript()
        {
            // The only error is reported on the global line, 3, with the blank line counted. Any
            // error leaves Script null.
            var output = Compiler.CompileText("set $x = 1;\n\nglobal $g = 2;\n");
            Assert.Null(output.Script);
            var error = Assert.Single(output.Errors);
            Assert.Equal(ScriptErrorLevel.Error, error.Level);
            Assert.Equal(3, error.LineNumber);

            output = Compiler.CompileText("set $x = 1;\nif $x == 1\n{\n    Log-Information \"unterminated;\n}\n");
            Assert.Null(output.Script);
            Assert.Contains(output.Errors, e => e.LineNumber == 4);
        }

        [Fact]
        public void WrittenScriptCompilesToTheSameText()
        {
            // Covers templates with defaults and out parameters, named and out call arguments, a
            // quoted action name, a list literal, boolean operators, if/else, directives and a
            // multi-line >> string.
            const string script = "template T<$a, $b = \"x, y\", out $c>\n{\n    set $c = $a$b;\n}\n"
                + "call T(a: 1, c => $r);\nforeach $i in @(1, 2) { Deploy \"a;b\"(To: $i); }\n"
                + "if $r == 1 && !($r != 2) { warn; } else { error; }\nwith async = w, lock = !L { throw >>two\nlines>>; }\nawait w;\n";
            // Writing, compiling the written text and writing again must give identical text. The
            // action name that contains a semicolon stays quoted.
            var first = Write(Compiler.CompileText(script).Script);
            var second = Write(Compiler.CompileText(first).Script);
            Assert.Equal(first, second);
            Assert.Contains("template T<$a, $b = \"x, y\", out $c>", first);
            Assert.Contains("Deploy \"a;b\" (To: $i);", first);

            var culture = CultureInfo.CurrentCulture;
            try
            {
                // Under a culture with a comma as its decimal separator, the timeout must still be
                // written as 1.5.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                var directive = new ExecutionDirectiveStatement(new ScopedStatementBlock(), new ExecutionDirective { Timeout = TimeSpan.FromSeconds(1.5) });
                Assert.Contains("timeout = 1.5", Write(new ScopedStatementBlock(directive)));
            }
            finally
            {
                // Restored in finally because CurrentCulture is thread state that later tests on
                // this thread would otherwise see.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public async Task RunsVariablesLoopsTemplatesTryAndActions()
        {
            // The loop logs item c because index 1 was replaced. The template builds Hi Bob from
            // its default greeting, oops is logged before caught, and the async child's change to
            // $g is seen after await. Log-Warning makes the final status Warning.
            var host = Run(@"
global $g = start;
set @list = @(a, b);
set %map = %(k: v);
set %map.n = 2;
set @list[1] = c;
foreach $item in @list { Log-Information item $item; }
template Hello<$who, out $reply, $greeting = Hi> { set $reply = $greeting $who; }
call Hello(who: Bob, reply => $answer);
if $answer == ""Hi Bob"" && $(%map.n) != 3 { Greet $answer (To: $(%map[k])); } else { fail; }
try { throw oops; } catch { Log-Information caught; }
for server web1 { Log-Information context; }
with async = w { set $g = child; Log-Information in child; }
await w;
Log-Warning done $g;
", out var status);
            Assert.Equal(ExecutionStatus.Warning, status);
            Assert.Equal(new[] { "item a", "item c", "oops", "caught", "context", "in child", "done child" }, host.Logs.Select(l => l.Item2));
            var action = Assert.Single(host.Actions);
            Assert.Equal("Greet", action.ActionName.FullName);
            // The argument is stored unevaluated under its lower-cased name. It is evaluated only
            // in the mapper, against the variables captured when the action ran.
            Assert.Equal("$(%map[k])", action.Arguments["to"]);

            var mapped = new DeployTarget();
            // The positional argument maps to Text, the DefaultProperty, and To resolves through
            // the snapshot to the map entry v.
            await new Mapper().SetPropertiesAsync(mapped, action, host.LastContext, null);
            Assert.Equal("Hi Bob", mapped.Text);
            Assert.Equal("v", mapped.To);
        }

        [Fact]
        public void FailuresEndTheRunAsFaultOrAreRetried()
        {
            // An unresolved variable faults the run at that statement, so the second line never
            // runs and only the error is logged.
            var host = Run("Log-Information $missing;\nLog-Information after;", out var status);
            Assert.Equal(ExecutionStatus.Fault, status);
            Assert.Contains("Could not resolve variable $missing", host.Logs.Single().Item2);

            // $n becomes 0x on the first pass, which throws. retry = 2 allows another attempt, on
            // which $n becomes 0xx and no error is thrown, so the status stays Normal.
            host = Run("set $n = 0;\nwith retry = 2 { set $n = $n`x; if $n != 0xx { throw again; } }\nLog-Information $n;", out status);
            Assert.Equal(ExecutionStatus.Normal, status);
            Assert.Equal("0xx", host.Logs.Last().Item2);

            // Awaiting the failed child passes its fault up, so the line after await never runs.
            Run("with async { fail; }\nawait;\nLog-Information unreachable;", out status);
            Assert.Equal(ExecutionStatus.Fault, status);

            // a child that nobody awaited fails: the run ends as Fault instead of throwing
            Run("with async { throw oops; }\nLog-Information after;", out status);
            Assert.Equal(ExecutionStatus.Fault, status);

            // Canceled before Execute: the thread logs the cancellation message and ends as Fault
            // without running the statement.
            var thread = new ExecuterThread(new AnonymousBlockStatement(Compiler.CompileText("Log-Information x;").Script), host = new TestHost());
            thread.Cancel();
            Assert.Equal(ExecutionStatus.Fault, thread.Execute());
            Assert.Equal("Execution was canceled.", host.Logs.Single().Item2);
        }

        [Fact]
        public void LocksAreReleasedOnlyByTheirHolderAndRetriesTakeThemAgain()
        {
            // the first wait times out; popping its frame must not free the lock the child holds
            var host = Run(@"
with async = a, lock = L { Hold; }
Held;
try { with lock = L, timeout = 1 { Log-Information first; } } catch { Log-Information first timed out; }
try { with lock = L, timeout = 1 { Log-Information second; } } catch { Log-Information second timed out; }
Release;
await a;", out var status);
            // Log lines that begin with Operation are left out, so only the two catch messages are
            // compared.
            Assert.Equal(new[] { "first timed out", "second timed out" }, host.Logs.Select(l => l.Item2).Where(l => !l.StartsWith("Operation")));

            // a faulted lock fails every attempt, so a retry does not run the body without it
            host = Run(@"
try { with async = a, lock = L { throw oops; } await a; } catch { }
try { with lock = L, retry = 1 { Log-Information ran; } } catch { Log-Information not taken; }", out status);
            // ran is absent and not taken is present, so every attempt that retry = 1 allows
            // failed to take L after the child faulted while holding it.
            Assert.DoesNotContain("ran", host.Logs.Select(l => l.Item2));
            Assert.Contains("not taken", host.Logs.Select(l => l.Item2));
        }

        [Fact]
        public void OutOfRangeListIndexIsReportedWithTheEngineMessage()
        {
            // The list has indexes 0 to 2, so 5 is out of range and the run faults with the
            // engine's own message.
            var host = Run("set @l = @(a, b, c);\nLog-Information $(@l[5]);", out var status);
            Assert.Equal(ExecutionStatus.Fault, status);
            Assert.Contains("Index 5 is outside the bounds of the list.", host.Logs.Single().Item2);
        }

        [Fact]
        public async Task TextTemplateAppendsEvaluatedText()
        {
            // @names is placed straight into the environment. Each pass of the loop appends the
            // bracketed value, which gives [a][b].
            var environment = new TextTemplateEnvironment();
            environment.Variables[RuntimeVariableName.Parse("@names")] = new RuntimeValue(new RuntimeValue[] { "a", "b" });
            var script = Compiler.CompileText("foreach $n in @names { Append-Template \"[$n]\"; }").Script;
            Assert.Equal("[a][b]", await new TextTemplateExecuter(environment, script).ExecuteAsync());

            script = Compiler.CompileText("Append-Template $nothing;").Script;
            // An unresolved variable makes ExecuteAsync throw instead of returning a status.
            await Assert.ThrowsAsync<ExecutionFailureException>(() => new TextTemplateExecuter(environment, script).ExecuteAsync());
        }

        [Fact]
        public async Task MapperCoercesValuesAndFeedsCustomMappers()
        {
            // Through the Category aliases, 80 is coerced to int, the list literal to a string
            // sequence and true to bool.
            var action = (ActionStatement)Compiler.CompileText("Deploy (Port: 80, Tags: @(a, b), Flag: true);").Script.Statements[0];
            var target = new DeployTarget();
            await new Mapper().SetPropertiesAsync(target, action, new Context(), null);
            Assert.Equal(80, target.Port);
            Assert.Equal(new[] { "a", "b" }, target.Tags);
            Assert.True(target.Flag);

            // A non-numeric Port throws ValueCoercionException, and the message names the
            // property.
            action = (ActionStatement)Compiler.CompileText("Deploy (Port: abc);").Script.Statements[0];
            var ex = await Assert.ThrowsAsync<ValueCoercionException>(() => new Mapper().SetPropertiesAsync(new DeployTarget(), action, new Context(), null));
            Assert.Contains("Port", ex.Message);

            // A target that implements ICustomArgumentMapper receives the values as given: the
            // positional first as DefaultArgument, named ones under lower-cased keys, and Result
            // => $r as an out argument.
            action = (ActionStatement)Compiler.CompileText("Deploy first (Port: 80, Result => $r);").Script.Statements[0];
            var custom = new CustomTarget();
            await new Mapper().SetPropertiesAsync(custom, action, new Context(), null);
            Assert.Equal("first", custom.DefaultArgument?.AsString());
            Assert.Equal("80", custom.NamedArguments["port"].AsString());
            Assert.True(custom.OutArguments.ContainsKey("result"));

            // an enumerable output read into a scalar variable gives its first element
            var outputs = new SnapshotContext(null);
            // Names is the one property this Mapper treats as an output, and it is read into the
            // scalar $n.
            new Mapper().ReadOutputs(new DeployTarget { Names = new[] { "a", "b" } }, new Dictionary<string, RuntimeVariableName> { ["Names"] = RuntimeVariableName.Parse("$n") }, outputs);
            Assert.Equal("a", outputs.GetVariableValue(RuntimeVariableName.Parse("$n"))?.AsString());

            // @(a, b) differs from @(a) followed by b
            var one = new OperationInputState();
            // Both inputs flatten to the same a, b sequence, so equal hashes would mean the hash
            // ignored how values are grouped into arguments.
            one.AddPositional(new RuntimeValue(new RuntimeValue[] { "a", "b" }));
            var two = new OperationInputState();
            two.AddPositional(new RuntimeValue(new RuntimeValue[] { "a" }));
            two.AddPositional("b");
            Assert.NotEqual(one.ComputeHash(), two.ComputeHash());
        }

        /// <summary>
        /// Renders a block through ScriptWriter into a string so written forms can be compared.
        /// </summary>
        private static string Write(ScopedStatementBlock script)
        {
            var text = new StringWriter();
            script.Write(new ScriptWriter(text));
            return text.ToString();
        }
        /// <summary>
        /// Any compile error fails the test before anything runs. The host is returned so callers
        /// can inspect logs and actions, and status is the thread's final result.
        /// </summary>
        private static TestHost Run(string script, out ExecutionStatus status)
        {
            var output = Compiler.CompileText(script);
            Assert.Empty(output.Errors);
            var host = new TestHost();
            status = new ExecuterThread(new AnonymousBlockStatement(output.Script), host).Execute();
            return host;
        }

        /// <summary>
        /// Mapping target: DefaultProperty names the property that gets the positional argument,
        /// and each Category gives a property's script name.
        /// </summary>
        [DefaultProperty(nameof(Text))]
        private sealed class DeployTarget
        {
            [Category("Text")] public string Text { get; set; }
            [Category("To")] public string To { get; set; }
            [Category("Port")] public int Port { get; set; }
            [Category("Tags")] public IEnumerable<string> Tags { get; set; }
            [Category("Flag")] public bool Flag { get; set; }
            [Category("Names")] public IEnumerable<string> Names { get; set; }
        }
        /// <summary>
        /// The mapper fills these three properties from the action instead of mapping individual
        /// properties.
        /// </summary>
        private sealed class CustomTarget : ICustomArgumentMapper
        {
            public RuntimeValue? DefaultArgument { get; set; }
            public IReadOnlyDictionary<string, RuntimeValue> NamedArguments { get; set; }
            public IDictionary<string, RuntimeValue> OutArguments { get; set; }
        }
        /// <summary>
        /// Placeholder generic type for TemplateContainerType; the Mapper returns no template
        /// property for it.
        /// </summary>
        private interface IContainer<T> { }
        /// <summary>
        /// Minimal concrete mapper: aliases come from Category attributes, only Names counts as an
        /// output, and variables are expanded for every property.
        /// </summary>
        private sealed class Mapper : CoreScriptPropertyMapper
        {
            protected override System.Type TemplateContainerType => typeof(IContainer<>);
            protected override PropertyInfo GetTemplateContainerTemplateProperty(System.Type templateType) => null;
            protected override IEnumerable<string> GetScriptAliases(PropertyInfo property) => property.GetCustomAttributes<CategoryAttribute>().Select(a => a.Category);
            protected override bool IsOutputProperty(PropertyInfo property) => property.Name == nameof(DeployTarget.Names);
            protected override bool ShouldExpandVariables(PropertyInfo property) => true;
        }
        /// <summary>
        /// Looks variables up in an optional executer context and never resolves functions. With no
        /// executer, every lookup returns null.
        /// </summary>
        private sealed class Context : IVariableEvaluationContext
        {
            private readonly IExecuterContext executer;
            public Context(IExecuterContext executer = null) => this.executer = executer;
            public RuntimeValue? TryGetVariableValue(RuntimeVariableName variableName) => this.executer?.GetVariableValue(variableName);
            public RuntimeValue? TryEvaluateFunction(RuntimeVariableName functionName, IList<RuntimeValue> arguments) => null;
            public Task<RuntimeValue?> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IList<RuntimeValue> arguments) => Task.FromResult<RuntimeValue?>(null);
        }
        private sealed class TestHost : IExecutionHostEnvironment
        {
            public List<(LogLevel, string)> Logs { get; } = new List<(LogLevel, string)>();
            public List<ActionStatement> Actions { get; } = new List<ActionStatement>();
            public IVariableEvaluationContext LastContext { get; private set; }
            public object DefaultExternalContext => null;
            public ActiveNamedScope CreateLogScope(ScopeIdentifier current, ActiveNamedScope parent) => new Scope(current, parent, this);
            /// <summary>
            /// Both semaphores start at zero. Hold releases held and then waits on release, Held
            /// waits on held, and Release releases release, so two script threads meet in a fixed
            /// order.
            /// </summary>
            private readonly System.Threading.SemaphoreSlim held = new System.Threading.SemaphoreSlim(0), release = new System.Threading.SemaphoreSlim(0);
            public async Task<ActionExecutionResult> ExecuteActionAsync(ActionStatement actionStatement, IExecuterContext context)
            {
                this.Actions.Add(actionStatement);
                // Captures the variables as they are now, because the live context will have moved
                // on by the time the test maps the action.
                this.LastContext = new Context(new SnapshotContext(context));
                // Hold keeps its thread in the action until Release; Held waits until a Hold has begun
                if (actionStatement.ActionName.FullName == "Hold") { this.held.Release(); await this.release.WaitAsync(); }
                else if (actionStatement.ActionName.FullName == "Held") await this.held.WaitAsync();
                else if (actionStatement.ActionName.FullName == "Release") this.release.Release();
                return ExecutionStatus.Normal;
            }
            /// <summary>
            /// The context value itself serves as the external context object.
            /// </summary>
            public Task<object> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext) => Task.FromResult<object>(contextValue);
            public IVariableEvaluationContext GetVariableEvaluationContext(IExecuterContext context) => new Context(context);
            public Task<NamedTemplate> TryGetGlobalTemplateAsync(string templateName, IExecuterContext context) => Task.FromResult<NamedTemplate>(null);
            public Task<IRuntimeVariable> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context) => Task.FromResult<IRuntimeVariable>(null);

            /// <summary>
            /// Every log scope writes into the host's single list, which is locked because async
            /// children log from other threads.
            /// </summary>
            private sealed class Scope : ActiveNamedScope
            {
                private readonly TestHost host;
                public Scope(ScopeIdentifier current, ActiveNamedScope parent, TestHost host) : base(current, parent) => this.host = host;
                public override void Log(LogLevel level, string message)
                {
                    lock (this.host.Logs)
                        this.host.Logs.Add((level, message));
                }
            }
        }
        /// <summary>
        /// Keeps the variables seen during an action so the mapper can read them after the run.
        /// </summary>
        private sealed class SnapshotContext : IExecuterContext
        {
            private readonly Dictionary<RuntimeVariableName, RuntimeValue> values;
            /// <summary>
            /// A null context gives an empty snapshot. Otherwise each execution variable's value at
            /// this moment is stored under its name.
            /// </summary>
            public SnapshotContext(IExecuterContext context) => this.values = context?.GetExecutionVariables().ToDictionary(v => v.Name, v => v.GetValue()) ?? new Dictionary<RuntimeVariableName, RuntimeValue>();
            public RuntimeValue? GetVariableValue(RuntimeVariableName variableName) => this.values.TryGetValue(variableName, out var v) ? v : null;
            public object ExternalContext => null;
            public System.Threading.CancellationToken CancellationToken => default;
            public ExecutionStatus ExecutionStatus => ExecutionStatus.Normal;
            public ActiveNamedScope LogScope => null;
            public bool HasErrorHandler => false;
            public Statement CurrentStatement => null;
            public Task<RuntimeValue?> GetVariableValueAsync(RuntimeVariableName variableName) => Task.FromResult(this.GetVariableValue(variableName));
            public void SetVariableValue(RuntimeVariableName variableName, RuntimeValue variableValue) => this.values[variableName] = variableValue;
            public Task SetVariableValueAsync(RuntimeVariableName variableName, RuntimeValue variableValue) { this.SetVariableValue(variableName, variableValue); return Task.CompletedTask; }
            public IEnumerable<ScopedStatementBlock> GetContainingScopes() => Enumerable.Empty<ScopedStatementBlock>();
            /// <summary>
            /// Reports no variables, so a snapshot taken of a snapshot is empty.
            /// </summary>
            public IEnumerable<IRuntimeVariable> GetExecutionVariables() => Enumerable.Empty<IRuntimeVariable>();
            public void SetReportProgressDelegate(System.Func<StatementProgress> getProgress) { }
        }
    }
}
