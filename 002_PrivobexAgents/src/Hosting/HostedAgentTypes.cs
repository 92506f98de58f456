/*
 * What the hosted agent reports and what is installed for it: its files, extensions, status,
 * environment, update package and the process that runs it.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Privobex.Agents
{
    public enum PrivobexAgentPlatform : byte
    {
        Windows,
        Linux,
        MacOS
    }

    public sealed class AgentEnvironmentInfo
    {
        public AgentEnvironmentInfo(string tempPath, PrivobexAgentPlatform platform, string operatingSystem)
        {
            this.TempPath = tempPath;
            this.Platform = platform;
            this.OperatingSystem = operatingSystem;
        }

        public string TempPath { get; }
        public PrivobexAgentPlatform Platform { get; }
        public string OperatingSystem { get; }

        /// <summary>
        /// Describes this machine, with the given temp path.
        /// </summary>
        public static Task<AgentEnvironmentInfo> GetCurrentAsync(string tempPath)
        {
            var platform = System.OperatingSystem.IsWindows() ? PrivobexAgentPlatform.Windows
                : System.OperatingSystem.IsMacOS() ? PrivobexAgentPlatform.MacOS
                : PrivobexAgentPlatform.Linux;
            return Task.FromResult(new AgentEnvironmentInfo(tempPath, platform, RuntimeInformation.OSDescription));
        }
    }

    public sealed record AgentExtensionInfo(string Name, long Size, DateTime ModifiedTime);

    public sealed record HostedAgentFile(string Name, long Size, DateTimeOffset Time);

    public sealed class HostedAgentStatus
    {
        public HostedAgentStatus(IReadOnlyList<AssemblyName> assemblies, IReadOnlyList<AgentExtensionInfo> extensions)
            : this(assemblies, extensions, null, null)
        {
        }
        public HostedAgentStatus(IReadOnlyList<AssemblyName> assemblies, IReadOnlyList<AgentExtensionInfo> extensions, IReadOnlyList<HostedAgentFile> files, string contentDigest)
        {
            this.Assemblies = assemblies ?? Array.Empty<AssemblyName>();
            this.Extensions = extensions ?? Array.Empty<AgentExtensionInfo>();
            this.Files = files;
            this.ContentDigest = contentDigest;
        }

        public IReadOnlyList<AssemblyName> Assemblies { get; }
        public IReadOnlyList<AgentExtensionInfo> Extensions { get; }
        /// <summary>
        /// Null when the agent is too old to report its files.
        /// </summary>
        public IReadOnlyList<HostedAgentFile> Files { get; }
        public string ContentDigest { get; }
    }

    /// <summary>
    /// The files of an agent version, to be copied to a host.
    /// </summary>
    public sealed class AgentUpdatePackage : IDisposable
    {
        private readonly IDisposable owner;

        public AgentUpdatePackage(IEnumerable<AgentUpdateFile> files, IDisposable owner = null)
        {
            this.Files = files.ToList();
            this.owner = owner;
        }

        public IReadOnlyList<AgentUpdateFile> Files { get; }

        /// <summary>
        /// A SHA-256 hex digest over the names (ordinal order, / separators) and contents of the
        /// files, so equal file sets give equal digests wherever they are.
        /// </summary>
        public static string ComputeDigest<T>(IEnumerable<T> files, Func<T, string> getName, Func<T, Stream> openRead)
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (var file in files.OrderBy(f => getName(f).Replace('\\', '/'), StringComparer.Ordinal))
            {
                sha.AppendData(PrivobexLib.UTF8Encoding.GetBytes(getName(file).Replace('\\', '/') + "\0"));
                using var stream = openRead(file);
                var buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    sha.AppendData(buffer, 0, read);
            }

            return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        }

        public void Dispose() => this.owner?.Dispose();
    }

    public sealed class AgentUpdateFile
    {
        private readonly Func<Stream> openRead;

        public AgentUpdateFile(string name, Func<Stream> openRead)
        {
            this.Name = name;
            this.openRead = openRead;
        }

        public string Name { get; }
        public Stream OpenRead() => this.openRead();
    }

    public sealed class RemoteHostedAgentProcess : IDisposable
    {
        public RemoteHostedAgentProcess(IRemoteProcess process) => this.Process = process ?? throw new ArgumentNullException(nameof(process));

        public IRemoteProcess Process { get; }

        public void Dispose() => this.Process.Dispose();
    }

    public sealed class RemoteProcessStartInfo
    {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public bool RedirectStandardInput { get; set; }
    }

    public sealed class ProcessDataReceivedEventArgs : EventArgs
    {
        public ProcessDataReceivedEventArgs(string data) => this.Data = data;
        public string Data { get; }
    }

    public interface IRemoteProcess : IDisposable
    {
        event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;
        event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;
        event EventHandler Exited;

        /// <summary>
        /// Null while the process runs.
        /// </summary>
        int? ExitCode { get; }
        void Start();
        void Terminate();
        void Wait(CancellationToken cancellationToken);
        Task WaitAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Files that a client opened on the agent, by id.
    /// </summary>
    internal static class RemoteFileHost
    {
        private static readonly ConcurrentDictionary<Guid, Stream> files = new();

        public static Task CloseFile(Guid fileId)
        {
            if (files.TryRemove(fileId, out var stream))
                stream.Dispose();
            return Task.CompletedTask;
        }
        public static void SetFileLength(Guid fileId, long length)
        {
            if (!files.TryGetValue(fileId, out var stream))
                throw new ArgumentException($"File {fileId} is not open.");
            stream.SetLength(length);
        }
    }
}

namespace Privobex.Agents.Hosting
{
    /// <summary>
    /// The settings of the hosted agent process, from its --tempPath and --extensionsPath
    /// arguments.
    /// </summary>
    internal static class HostedAgentProcess
    {
        public static string TempPath { get; set; }
        public static string ExtensionsPath { get; set; }
    }
}
