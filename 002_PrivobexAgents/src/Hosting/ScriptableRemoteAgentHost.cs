/*
 * Installs agent binaries and extensions on a remote machine and starts the hosted agent process
 * there, through a file-operations abstraction and a remote process executer.
 * EnsureAgentBinariesAsync copies the agent package into a bin folder named by the digest under
 * the temp path. It marks the copy complete with an empty .valid file, uploads new or changed
 * .upack extensions and touches .lastUsed. GetHostProcessAsync keeps the current process until it
 * has an exit code, and otherwise starts a new one through ConnectAsync. ConnectAsync refuses to
 * start until .valid exists, so the binaries must be ensured first. After Dispose both public
 * methods throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.IO;

namespace Privobex.Agents.Hosting;

public sealed class ScriptableRemoteAgentHost : IDisposable
{
    private readonly IFileOperationsExecuter fileOps;
    private readonly IRemoteProcessExecuter remoteProcessExecuter;
    private readonly string? agentFileName;
    /// <summary>
    /// Names the bin subfolder, so each distinct digest gets its own copy of the binaries.
    /// </summary>
    private readonly string? agentDigest;
    private readonly string? agentTempPath;
    /// <summary>
    /// The current process. It is replaced once it has exited and cleared on Dispose.
    /// </summary>
    private RemoteHostedAgentProcess? hostProcess;
    private bool disposed;

    public ScriptableRemoteAgentHost(
        string? agentTempPath,
        string? agentFileName,
        string? agentDigest,
        IFileOperationsExecuter fileOps,
        IRemoteProcessExecuter remoteProcessExecuter
    )
    {
        this.fileOps = fileOps ?? throw new ArgumentNullException(nameof(fileOps));
        this.remoteProcessExecuter = remoteProcessExecuter ?? throw new ArgumentNullException(nameof(remoteProcessExecuter));
        this.agentTempPath = agentTempPath;
        this.agentFileName = agentFileName;
        this.agentDigest = agentDigest;
    }

    public async Task<RemoteHostedAgentProcess> GetHostProcessAsync()
    {
        if (this.disposed)
            throw new ObjectDisposedException(nameof(ScriptableRemoteAgentHost));

        // True when there is no process yet, Process is null or an exit code is set; only then is
        // a new process started.
        if (this.hostProcess?.Process?.ExitCode.HasValue ?? true)
        {
            // The exited process is disposed before its replacement is created.
            this.hostProcess?.Dispose();
            this.hostProcess = await this.ConnectAsync().ConfigureAwait(false);
        }

        return this.hostProcess;
    }

    public async Task EnsureAgentBinariesAsync(Func<AgentUpdatePackage> getPackage, IEnumerable<AgentExtensionInfo> extensions, Func<string, Stream> openExtension)
    {
        if (this.disposed)
            throw new ObjectDisposedException(nameof(ScriptableRemoteAgentHost));
        if (getPackage == null)
            throw new ArgumentNullException(nameof(getPackage));
        if (extensions == null)
            throw new ArgumentNullException(nameof(extensions));
        if (openExtension == null)
            throw new ArgumentNullException(nameof(openExtension));

        var tempPath = this.agentTempPath;
        // An empty or relative temp path throws before any remote I/O.
        if (string.IsNullOrEmpty(tempPath) || !PathEx.IsPathRooted(tempPath))
            throw new InvalidOperationException("Agent temp path is not configured.");

        // For example, temp path /tmp/x and digest abc give /tmp/x/HostedAgent/bin/abc.
        var agentBinPath = FileOperationsExecuter.CombinePath(this.fileOps, tempPath, "HostedAgent", "bin", this.agentDigest);
        var validFilePath = this.fileOps.CombinePath(agentBinPath, ".valid");

        // .valid is written only after every file is copied, so an interrupted copy is redone in
        // full, with FileMode.Create overwriting earlier files.
        if (!await this.fileOps.FileExistsAsync(validFilePath).ConfigureAwait(false))
        {
            // Seeded with the bin folder, so each directory is created at most once during a copy.
            var createdDirs = new HashSet<string> { agentBinPath };
            await this.fileOps.CreateDirectoryAsync(agentBinPath).ConfigureAwait(false);

            using (var package = getPackage())
            {
                foreach (var file in package!.Files)
                {
                    // Entry names may include subfolders, so the directory of each canonical path
                    // is created before its file is written.
                    var fullName = FileOperationsExecuter.CanonicalizePath(this.fileOps, this.fileOps.CombinePath(agentBinPath, file.Name));
                    var dirName = PathEx.GetDirectoryName(fullName)!;
                    if (createdDirs.Add(dirName))
                    {
                        await this.fileOps.CreateDirectoryAsync(dirName).ConfigureAwait(false);
                    }

                    using (var remoteStream = await this.fileOps.OpenFileAsync(fullName, FileMode.Create, FileAccess.Write).ConfigureAwait(false))
                    using (var srcStream = file.OpenRead())
                    {
                        await srcStream.CopyToAsync(remoteStream).ConfigureAwait(false);
                    }
                }

                await FileOperationsExecuter.WriteFileBytesAsync(this.fileOps, validFilePath, PrivobexLib.EmptyArray<byte>()).ConfigureAwait(false);
            }
        }

        var agentExtensionsPath = FileOperationsExecuter.CombinePath(this.fileOps, tempPath, "HostedAgent", "extensions");
        await this.fileOps.CreateDirectoryAsync(agentExtensionsPath).ConfigureAwait(false);

        // Only *.upack files are listed, and each is described by its name without extension, its
        // size and its last write time.
        var remoteExtensions = (await this.fileOps.GetFileSystemInfosAsync(agentExtensionsPath, new MaskingContext(new[] { "*.upack" }, Enumerable.Empty<string>())))
            .OfType<SlimFileInfo>()
            .Select(f => new AgentExtensionInfo(Path.GetFileNameWithoutExtension(f.Name), f.Size, f.LastWriteTimeUtc));
        
        // Local and remote extensions are matched by Name.
        var extensionsDiff = AH.ComputeDiffs(extensions, remoteExtensions, e => e.Name);

        // Extensions found only locally, plus those ComputeDiffs reports as modified, are
        // uploaded; remote-only files are not deleted.
        foreach (var extension in extensionsDiff.SourceOnly.Concat(extensionsDiff.Modified.Select(e => e.Original)))
        {
            var fullName = this.fileOps.CombinePath(agentExtensionsPath, extension.Name + ".upack");
            using (var srcStream = openExtension(extension.Name))
            using (var remoteStream = await this.fileOps.OpenFileAsync(fullName, FileMode.Create, FileAccess.Write).ConfigureAwait(false))
            {
                await srcStream.CopyToAsync(remoteStream).ConfigureAwait(false);
            }

            // The upload is stamped with the extension's ModifiedTime, so a later listing reports
            // that time instead of the upload time.
            await this.fileOps.SetLastWriteTimeAsync(fullName, extension.ModifiedTime).ConfigureAwait(false);
        }

        // .lastUsed is rewritten on every call, even when nothing was copied.
        var lastUsedFilePath = this.fileOps.CombinePath(agentBinPath, ".lastUsed");
        await FileOperationsExecuter.WriteFileBytesAsync(this.fileOps, lastUsedFilePath, PrivobexLib.EmptyArray<byte>()).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (!this.disposed)
        {
            this.hostProcess?.Dispose();
            this.hostProcess = null;
            this.disposed = true;
        }
    }

    private async Task<RemoteHostedAgentProcess> ConnectAsync()
    {
        var tempPath = this.agentTempPath;
        if (string.IsNullOrEmpty(tempPath) || !PathEx.IsPathRooted(tempPath))
            throw new InvalidOperationException("Agent temp path is not configured.");

        var agentBinPath = FileOperationsExecuter.CombinePath(this.fileOps, tempPath, "HostedAgent", "bin", this.agentDigest);
        var agentExePath = this.fileOps.CombinePath(agentBinPath, this.agentFileName);

        // A missing .valid means EnsureAgentBinariesAsync has not completed for this digest.
        if (!await this.fileOps.FileExistsAsync(this.fileOps.CombinePath(agentBinPath, ".valid")).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Agent update is required.");
        }

        var args = new List<string>();
        // Without a backslash separator, the agent runs under dotnet with the dll; the last four
        // characters are replaced, so agent.exe becomes agent.dll.
        if(this.fileOps.DirectorySeparator != '\\')
            args.Add(agentExePath[..^4] + ".dll");

        // The base working directory is used as both the --tempPath argument and the working
        // directory, and it is created before the process starts.
        var hostedTempPath = await this.fileOps.GetBaseWorkingDirectoryAsync().ConfigureAwait(false);

        args.Add("--messenger=CONSOLE");
        args.Add("--extensionsPath=" + FileOperationsExecuter.CombinePath(this.fileOps, tempPath, "HostedAgent", "extensions"));
        args.Add("--tempPath=" + hostedTempPath);

        await this.fileOps.CreateDirectoryAsync(hostedTempPath).ConfigureAwait(false);
        var startInfo = new RemoteProcessStartInfo
        {
            FileName = this.fileOps.DirectorySeparator == '\\' ? agentExePath : "dotnet",
            Arguments = string.Join(" ", args.Select(a => "\"" + a + "\"")),
            WorkingDirectory = hostedTempPath,
            RedirectStandardInput = true
        };

        var process = this.remoteProcessExecuter.CreateProcess(startInfo);
        
        // The process is started before it is wrapped, so the returned object always refers to a
        // started process.
        process.Start();

        return new RemoteHostedAgentProcess(process);
    }
}
