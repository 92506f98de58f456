/*
 * Runs PowerShell commands and scripts against one remote or local host through a runspace pool,
 * and copies agent files to it. Connect opens the first runspace and builds the pool; each command
 * call borrows a basic session, invokes, checks for errors and disposes the session to return its
 * runspace. File and remote-service helpers are built on this client, and CheckAndUpdateAgent uses
 * the file operations to mirror local assemblies and extensions into folders under TempPath.
 * Disposing the client disposes the pool and its idle runspaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;
using Privobex.IO;

#nullable disable

namespace Privobex.Agents.PowerShell
{
    public sealed class PowerShellAgentClient : IDisposable, IRemoteProcessExecuter
    {
        private readonly AgentRunspacePool pool;

        private PowerShellAgentClient(AgentRunspacePool pool, string tempPath, TimeSpan timeout)
        {
            this.pool = pool;
            this.TempPath = tempPath;
            this.Timeout = timeout;
        }

        public string TempPath { get; }
        public TimeSpan Timeout { get; }

        public IFileOperationsExecuter GetFileOps() => new PowerShellFileOperationsExecuter(this);
        public IRemoteMethodExecuter GetRemoteService() => new PowerShellHostedService(this);

        public static PowerShellAgentClient Connect(PowerShellConnectionInfo connectionInfo)
        {
            if (connectionInfo == null)
                throw new ArgumentNullException(nameof(connectionInfo));

            // The first runspace is opened here so that a bad host name or credential fails in
            // Connect; if Open throws, the runspace is disposed and the original exception
            // rethrown.
            var runspace = connectionInfo.CreateRunspace();
            try
            {
                runspace.Open();
            }
            catch
            {
                try { runspace?.Dispose(); } catch { }
                throw;
            }

            return new PowerShellAgentClient(new AgentRunspacePool(runspace, connectionInfo), connectionInfo.TempPath, connectionInfo.Timeout);
        }
        /// <summary>
        /// Connect runs synchronously on the calling thread, so its errors are thrown from this
        /// call itself rather than through the returned task.
        /// </summary>
        public static Task<PowerShellAgentClient> ConnectAsync(PowerShellConnectionInfo connectionInfo) => Task.FromResult(Connect(connectionInfo));
        public async Task CheckAndUpdateAgent(IEnumerable<string> assemblyFileNames, IEnumerable<string> extensionFileNames)
        {
            var fileOps = this.GetFileOps();

            // Assemblies go to Agent/bin and extensions to Agent/Extensions under TempPath, each
            // folder created before it is listed.
            var targetRootPath = fileOps.CombinePath(this.TempPath, "Agent");
            var targetAssemblyPath = fileOps.CombinePath(targetRootPath, "bin");
            await fileOps.CreateDirectoryAsync(targetAssemblyPath).ConfigureAwait(false);

            var localAssemblies = assemblyFileNames.Select(FileEx.GetInfo).ToList();
            // Only files are compared; OfType drops directory entries from the listing.
            var remoteAssemblies = (await fileOps.GetFileSystemInfosAsync(targetAssemblyPath, MaskingContext.Default).ConfigureAwait(false)).OfType<SlimFileInfo>();

            await SyncFilesAsync(fileOps, targetAssemblyPath, localAssemblies, remoteAssemblies).ConfigureAwait(false);

            var targetExtensionPath = fileOps.CombinePath(targetRootPath, "Extensions");
            await fileOps.CreateDirectoryAsync(targetExtensionPath).ConfigureAwait(false);

            var localExtensions = extensionFileNames.Select(FileEx.GetInfo).ToList();
            var remoteExtensions = (await fileOps.GetFileSystemInfosAsync(targetExtensionPath, MaskingContext.Default).ConfigureAwait(false)).OfType<SlimFileInfo>();

            await SyncFilesAsync(fileOps, targetExtensionPath, localExtensions, remoteExtensions).ConfigureAwait(false);
        }

        /// <summary>
        /// Clones local files to match the target directory.
        /// </summary>
        private static async Task SyncFilesAsync(IFileOperationsExecuter fileOps, string targetPath, List<SlimFileInfo> localFiles, IEnumerable<SlimFileInfo> remoteFiles)
        {
            var diffs = FileDiffs.GetDiffs(localFiles, remoteFiles.OfType<SlimFileInfo>());

            // Remote files with no local file of the same name are deleted first, addressed by
            // their remote full path.
            if (diffs.Deleted.Length > 0)
            {
                await fileOps.DeleteFilesAsync(diffs.Deleted.Select(f => f.FullName).ToArray()).ConfigureAwait(false);
            }

            foreach (var localFile in diffs.Modified)
            {
                // Each changed or missing file is written under its own name in targetPath, and
                // FileMode.Create replaces any existing copy.
                var targetFileName = fileOps.CombinePath(targetPath, localFile.Name);

                using (var input = FileEx.Open(localFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.SequentialScan | FileOptions.Asynchronous))
                using (var output = await fileOps.OpenFileAsync(targetFileName, FileMode.Create, FileAccess.Write).ConfigureAwait(false))
                {
                    await input.CopyToAsync(output).ConfigureAwait(false);
                }

                // The remote timestamp is set to the local one so the next GetDiffs sees equal
                // size and time and skips the file; without it every run would copy the file
                // again.
                await fileOps.SetLastWriteTimeAsync(targetFileName, localFile.LastWriteTimeUtc).ConfigureAwait(false);
            }
        }

        internal async Task<IList<PSObject>> ExecuteCmdLetAsync(string cmdLet, params KeyValuePair<string, object>[] args)
        {
            // Disposing the session after the await returns its runspace to the pool, also when an
            // exception leaves the block.
            using (var session = this.CreateBasicSession())
            {
                var ps = session.PowerShell;
                ps.AddCommand(cmdLet);
                // Each pair becomes a named parameter on the command, in array order.
                foreach (var arg in args)
                    ps.AddParameter(arg.Key, arg.Value);
                var output = await ps.InvokeInternalAsync().ConfigureAwait(false);

                output.ThrowIfAnyErrors();
                return output.Output;
            }
        }
        internal async Task<IList<PSObject>> ExecuteScriptAsync(string script, params KeyValuePair<string, object>[] args)
        {
            using (var session = this.CreateBasicSession())
            {
                var ps = session.PowerShell;
                // The script's param block receives the named parameters, as
                // GetEnvironmentVariableValueAsync does with $name.
                ps.AddScript(script);
                foreach (var arg in args)
                    ps.AddParameter(arg.Key, arg.Value);
                var output = await ps.InvokeInternalAsync().ConfigureAwait(false);

                output.ThrowIfAnyErrors();
                return output.Output;
            }
        }

        internal AgentPowerShellSession CreateBasicSession()
        {
            return this.pool.OpenBasicSession();
        }
        internal AgentPowerShellSession CreateHostedSession()
        {
            return this.pool.OpenHostedSession();
        }

        public void Dispose()
        {
            this.pool.Dispose();
        }
        async Task<string> IRemoteProcessExecuter.GetEnvironmentVariableValueAsync(string name)
        {
            // An empty name is rejected with the same exception as null.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            // Returns the first output object's base value as a string; no output, or a value that
            // is not a string, gives null.
            return (await this.ExecuteScriptAsync("param($name) [Environment]::GetEnvironmentVariable($name)", new KeyValuePair<string, object>("name", name)).ConfigureAwait(false)).FirstOrDefault()?.BaseObject as string;
        }
        IRemoteProcess IRemoteProcessExecuter.CreateProcess(RemoteProcessStartInfo startInfo)
        {
            if (startInfo == null)
                throw new ArgumentNullException(nameof(startInfo));

            return new PowerShellRemoteProcess(this, startInfo);
        }

        private sealed class FileDiffs
        {
            public SlimFileInfo[] Modified { get; private set; }
            public SlimFileInfo[] Deleted { get; private set; }
            /// <summary>
            /// Files are matched by Name only, with the default case-sensitive key comparison, and
            /// duplicate names in either list make ToDictionary throw. Example: local a.dll (10
            /// bytes, T1) and b.dll against remote a.dll (10 bytes, T1) and c.dll gives Modified =
            /// b.dll and Deleted = c.dll.
            /// </summary>
            public static FileDiffs GetDiffs(IEnumerable<SlimFileInfo> source, IEnumerable<SlimFileInfo> target)
            {
                var sourceFiles = source.ToDictionary(f => f.Name);
                var targetFiles = target.ToDictionary(f => f.Name);

                var modified = new List<SlimFileInfo>();
                var deleted = new List<SlimFileInfo>();

                foreach (var kvp in targetFiles)
                {
                    if (!sourceFiles.ContainsKey(kvp.Key))
                        deleted.Add(kvp.Value);
                }

                foreach (var sourceFile in sourceFiles)
                {
                    var targetFile = targetFiles.GetValueOrDefault(sourceFile.Key);

                    // A source file counts as modified when the target lacks it or its size or UTC
                    // write time differs; contents are not compared.
                    if (targetFile == null
                        || sourceFile.Value.Size != targetFile.Size
                        || sourceFile.Value.LastWriteTimeUtc != targetFile.LastWriteTimeUtc
                    )
                    {
                        modified.Add(sourceFile.Value);
                    }
                }

                return new FileDiffs
                {
                    Modified = modified.ToArray(),
                    Deleted = deleted.ToArray(),
                };
            }
        }
    }
}
