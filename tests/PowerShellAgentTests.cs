/*
 * Tests the PowerShell agent on a local runspace rooted in a per-test temp directory, and the job
 * wrapper that encodes job output as base64. The file test runs one sequence over a single
 * connection: create a directory, write a file, copy it under a new name, list with a mask, read
 * it back, delete, then probe the deleted paths. It ends by running a shell process and checking
 * its exit code and output. xUnit makes a new instance for each test, so each test gets its own
 * directory, which Dispose removes recursively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Agents.PowerShell;
using Privobex.Agents.PowerShell.Hosting;
using Privobex.IO;
using Xunit;

namespace Privobex.Tests
{
    public sealed class PowerShellAgentTests : IDisposable
    {
        private readonly string root = Directory.CreateTempSubdirectory("psagent").FullName;

        public void Dispose() => Directory.Delete(this.root, true);

        [Fact]
        public async Task RunsFileOperationsAndProcessesOnALocalRunspace()
        {
            // A local connection needs no remote host. The file operations below go through the
            // agent rather than through System.IO.
            using var client = await PowerShellAgentClient.ConnectAsync(PowerShellConnectionInfo.CreateLocal(this.root, TimeSpan.FromMinutes(1)));
            var ops = client.GetFileOps();
            var dir = Path.Combine(this.root, "a");
            await ops.CreateDirectoryAsync(dir);
            using (var stream = await ops.OpenFileAsync(Path.Combine(dir, "f.txt"), FileMode.Create, FileAccess.Write))
                await stream.WriteAsync(new byte[] { 1, 2, 3 });
            // The source and target name lists are parallel, so f.txt lands in b as g.txt.
            await ops.FileCopyBatchAsync(dir, new[] { "f.txt" }, Path.Combine(this.root, "b"), new[] { "g.txt" }, false, true);

            var listed = await ops.GetFileSystemInfosAsync(this.root, new MaskingContext(new[] { "**/*.txt" }, Array.Empty<string>()));
            Assert.Equal(new[] { "f.txt", "g.txt" }, listed.OfType<SlimFileInfo>().Select(f => f.Name).OrderBy(n => n));
            Assert.All(listed.OfType<SlimFileInfo>(), f => Assert.Equal(3, f.Size));
            using (var stream = await ops.OpenFileAsync(Path.Combine(this.root, "b", "g.txt"), FileMode.Open, FileAccess.Read))
            {
                // Skips the first byte, so the second read shows the copy kept the content in
                // order.
                stream.ReadByte();
                Assert.Equal(2, stream.ReadByte());
            }

            await ops.DeleteDirectoriesAsync(new[] { dir });
            Assert.False(await ops.DirectoryExistsAsync(dir));
            // A missing file gives null from GetFileInfoAsync, while copying it throws.
            Assert.Null(await ops.GetFileInfoAsync(Path.Combine(dir, "f.txt")));
            await Assert.ThrowsAnyAsync<Exception>(() => ops.CopyFileAsync(Path.Combine(dir, "f.txt"), Path.Combine(this.root, "c.txt"), false));

            var lines = new List<string>();
            // The process runs through the same client, cast to the process executer. sh prints
            // one line and exits with 3, and both the exit code and the captured stdout are
            // checked after WaitAsync.
            var process = ((IRemoteProcessExecuter)client).CreateProcess(new RemoteProcessStartInfo { FileName = "sh", Arguments = "-c \"echo hello; exit 3\"" });
            process.OutputDataReceived += (s, e) => lines.Add(e.Data);
            process.Start();
            await process.WaitAsync(CancellationToken.None);
            Assert.Equal(3, process.ExitCode);
            Assert.Equal(new[] { "hello" }, lines);
        }

        [Fact]
        public void HostedJobDataIsBase64()
        {
            var data = new List<byte[]>();
            // The wrapper raises DataAvailable with each posted chunk as a base64 string. The job
            // used here is expected to post three one-byte chunks: 0, 1 and 2.
            using var wrapper = new PowerShellJobWrapper(new AgentProtocolTests.PostingJob());
            wrapper.DataAvailable += (s, e) => { lock (data) data.Add(Convert.FromBase64String(e.Data)); };
            wrapper.Start();
            // Events arrive on another thread, so the list is locked both when written and when
            // read. SpinUntil gives up after ten seconds, and the assertion then shows whatever
            // arrived.
            SpinWait.SpinUntil(() => { lock (data) return data.Count == 3; }, TimeSpan.FromSeconds(10));
            Assert.Equal(new byte[] { 0, 1, 2 }, data.Select(d => Assert.Single(d)));
        }
    }
}
