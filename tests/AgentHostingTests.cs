/*
 * Checks that a scriptable remote agent host installs agent files and an extension under a root
 * folder only once, and starts the hosted agent only once. The test builds a two-file update
 * package and computes its digest, then calls EnsureAgentBinariesAsync twice; on the second call
 * the package factory throws. It then inspects the bin folder named by the digest, the .valid
 * marker, the extension file's timestamp, and the single process start recorded by a fake process
 * executer.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Agents.Hosting;
using Xunit;

namespace Privobex.Tests
{
    public sealed class AgentHostingTests : IDisposable
    {
        private readonly string root = Directory.CreateTempSubdirectory("hosting").FullName;

        public void Dispose() => Directory.Delete(this.root, true);

        [Fact]
        public async Task CopiesAgentFilesAndStartsTheHostedAgent()
        {
            // Each factory opens a fresh stream, so the digest and the later copy can each read
            // the content. The name sub/lib.dll is expected to become a sub folder of bin, as
            // checked below.
            var files = new[] { new AgentUpdateFile("Agent.exe", () => new MemoryStream(new byte[] { 1 })), new AgentUpdateFile("sub/lib.dll", () => new MemoryStream(new byte[] { 2, 3 })) };
            // The digest covers names and content. It is also the name of the bin folder checked
            // below.
            var digest = AgentUpdatePackage.ComputeDigest(files, f => f.Name, f => f.OpenRead());
            var processes = new Processes();
            // The working directory is root/work, apart from the HostedAgent folder the host is
            // expected to fill under root.
            using var host = new ScriptableRemoteAgentHost(this.root, "Agent.exe", digest, new Ops(this.root), processes);

            // A fixed UTC time lets the extension file's last write time be compared exactly.
            var time = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var opened = 0;
            // Counts how often the extension is opened. Across both calls the test expects one
            // open, so the second call must treat the same extension name and timestamp as already
            // installed.
            Stream OpenExtension(string name) { opened++; return new MemoryStream(new byte[] { 9 }); }
            await host.EnsureAgentBinariesAsync(() => new AgentUpdatePackage(files), new[] { new AgentExtensionInfo("Ext", 1, time) }, OpenExtension);
            // This factory throws, so the test passes only if the second call does not fail on it,
            // given that the digest's files are already installed.
            await host.EnsureAgentBinariesAsync(() => throw new InvalidOperationException("already installed"), new[] { new AgentExtensionInfo("Ext", 1, time) }, OpenExtension);

            var bin = Path.Combine(this.root, "HostedAgent", "bin", digest);
            Assert.Equal(new byte[] { 2, 3 }, File.ReadAllBytes(Path.Combine(bin, "sub", "lib.dll")));
            Assert.True(File.Exists(Path.Combine(bin, ".valid")));
            Assert.Equal(1, opened);
            Assert.Equal(time, File.GetLastWriteTimeUtc(Path.Combine(this.root, "HostedAgent", "extensions", "Ext.upack")));

            // A second request must return the same process object, and only one start may be
            // recorded.
            var process = await host.GetHostProcessAsync();
            Assert.Same(process, await host.GetHostProcessAsync());
            var start = Assert.Single(processes.Started);
            // The host was given Agent.exe, yet the start is expected to run dotnet with
            // Agent.dll. The quoted fragment checks that the quoted dll path comes directly before
            // the --messenger=CONSOLE argument.
            Assert.Equal("dotnet", start.FileName);
            Assert.Contains("Agent.dll\" \"--messenger=CONSOLE\"", start.Arguments);
        }

        private sealed class Ops : LocalFileOperationsExecuter
        {
            private readonly string root;
            public Ops(string root) => this.root = root;
            public override string GetBaseWorkingDirectory() => Path.Combine(this.root, "work");
        }
        /// <summary>
        /// Records every start request and hands back a Running object instead of starting
        /// anything.
        /// </summary>
        private sealed class Processes : IRemoteProcessExecuter
        {
            public System.Collections.Generic.List<RemoteProcessStartInfo> Started { get; } = new();
            public Task<string> GetEnvironmentVariableValueAsync(string name) => Task.FromResult<string>(null);
            public IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo)
            {
                this.Started.Add(startInfo);
                return new Running();
            }
        }
        /// <summary>
        /// A process that appears to be running: ExitCode is always null, waits return at once, and
        /// event handlers are dropped.
        /// </summary>
        private sealed class Running : IRemoteProcess
        {
            public event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived { add { } remove { } }
            public event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived { add { } remove { } }
            public event EventHandler Exited { add { } remove { } }
            public int? ExitCode => null;
            public void Start() { }
            public void Terminate() { }
            public void Wait(CancellationToken cancellationToken) { }
            public Task WaitAsync(CancellationToken cancellationToken) => Task.CompletedTask;
            public void Dispose() { }
        }
    }
}
