/*
 * Carries out file-system operations on a target by sending PowerShell cmdlets and named scripts
 * through a PowerShellAgentClient. Each public method checks its arguments, builds named
 * parameters with Arg, runs one cmdlet or script, and unwraps the PSObject results into booleans,
 * attributes or file info objects. Some operations first run a separate existence check and throw
 * if the source is missing. Directory listing decodes a single base64 string of deflate-compressed
 * binary records. Opening a file uses its own PowerShell session, which keeps a remote FileStream
 * in the variable $s for the life of the returned stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;

namespace Privobex.Agents.PowerShell
{
    internal sealed class PowerShellFileOperationsExecuter : IFileOperationsExecuter
    {
        /// <summary>
        /// Every remote call goes through this client, and its TempPath is the root of the base
        /// working directory.
        /// </summary>
        private PowerShellAgentClient agent;
        public PowerShellFileOperationsExecuter(PowerShellAgentClient agent) => this.agent = agent;

        /// <summary>
        /// The separator is fixed to a backslash whatever the local OS is, and CombinePath passes
        /// it to PathEx.Combine.
        /// </summary>
        public char DirectorySeparator => '\\';
        public string NewLine => Environment.NewLine;
        public string CombinePath(string path1, string path2) => IO.PathEx.Combine(DirectorySeparator, path1, path2);
        /// <summary>
        /// This uses the local Path.Combine rather than CombinePath, so the separator placed before
        /// "Temp" is the local process's own.
        /// </summary>
        public Task<string> GetBaseWorkingDirectoryAsync() => Task.FromResult(Path.Combine(this.agent.TempPath, "Temp"));

        public Task CreateDirectoryAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            // With -Force, New-Item does not fail when the directory already exists. The cmdlet's
            // output is discarded.
            return this.agent.ExecuteCmdLetAsync("New-Item", Arg("Path", path), Arg("ItemType", "Directory"), Arg("Force", true));
        }
        public async Task<bool> DirectoryExistsAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            var result = await this.agent.ExecuteCmdLetAsync("Test-Path", Arg("Path", path), Arg("PathType", "Container")).ConfigureAwait(false);
            // Output that is anything other than exactly one boolean is read as false instead of
            // throwing.
            if (result.Count != 1 || !(result[0].BaseObject is bool))
                return false;

            return (bool)result[0].BaseObject;
        }
        public async Task<bool> FileExistsAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            var result = await this.agent.ExecuteCmdLetAsync("Test-Path", Arg("Path", path), Arg("PathType", "Leaf")).ConfigureAwait(false);
            if (result.Count != 1 || !(result[0].BaseObject is bool))
                return false;

            return (bool)result[0].BaseObject;
        }
        public async Task ClearDirectoryAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            await this.agent.ExecuteScriptAsync(Scripts.ClearDirectory, Arg("fullPath", path)).ConfigureAwait(false);
        }
        public async Task CopyFileAsync(string sourcePath, string targetPath, bool overwrite)
        {
            if (string.IsNullOrEmpty(sourcePath))
                throw new ArgumentNullException(nameof(sourcePath));
            if (string.IsNullOrEmpty(targetPath))
                throw new ArgumentNullException(nameof(targetPath));

            // The existence check is a separate round trip made before the copy script runs. A
            // missing source raises a FileNotFoundException with no message.
            if (!await this.FileExistsAsync(sourcePath).ConfigureAwait(false))
                throw new FileNotFoundException();
            await this.agent.ExecuteScriptAsync(Scripts.CopyFile, Arg("srcPath", sourcePath), Arg("destPath", targetPath), Arg("overwrite", overwrite)).ConfigureAwait(false);
        }
        public async Task CreateZipFileAsync(string sourcePath, string targetFileName)
        {
            if (string.IsNullOrEmpty(sourcePath))
                throw new ArgumentNullException(nameof(sourcePath));
            if (string.IsNullOrEmpty(targetFileName))
                throw new ArgumentNullException(nameof(targetFileName));

            await this.agent.ExecuteScriptAsync(Scripts.CreateZip, Arg("sourceDir", sourcePath), Arg("fileName", targetFileName)).ConfigureAwait(false);
        }
        public async Task DeleteDirectoriesAsync(string[] directoryNames)
        {
            if (directoryNames == null)
                throw new ArgumentNullException(nameof(directoryNames));
            // An empty array returns at once, so no script is run.
            if (directoryNames.Length == 0)
                return;

            // Files and directories share the DeleteItems script, and the whole array goes in as
            // one parameter, so a single script run handles every path.
            await this.agent.ExecuteScriptAsync(Scripts.DeleteItems, Arg("paths", directoryNames)).ConfigureAwait(false);
        }
        public async Task DeleteFilesAsync(string[] fileNames)
        {
            if (fileNames == null)
                throw new ArgumentNullException(nameof(fileNames));
            if (fileNames.Length == 0)
                return;

            await this.agent.ExecuteScriptAsync(Scripts.DeleteItems, Arg("paths", fileNames)).ConfigureAwait(false);
        }
        public async Task ExtractZipFileAsync(string sourceFileName, string targetPath, bool overwrite)
        {
            if (string.IsNullOrEmpty(sourceFileName))
                throw new ArgumentNullException(nameof(sourceFileName));
            if (string.IsNullOrEmpty(targetPath))
                throw new ArgumentNullException(nameof(targetPath));

            // This overload always passes overwriteReadOnly as false, so read-only targets are
            // never forced.
            await this.agent.ExecuteScriptAsync(Scripts.ExtractZip, Arg("sourceFileName", sourceFileName), Arg("targetPath", targetPath), Arg("overwrite", overwrite), Arg("overwriteReadOnly", false)).ConfigureAwait(false);
        }
        public async Task ExtractZipFileAsync(string sourceFileName, string targetPath, IO.FileCreationOptions options)
        {
            if (string.IsNullOrEmpty(sourceFileName))
                throw new ArgumentNullException(nameof(sourceFileName));
            if (string.IsNullOrEmpty(targetPath))
                throw new ArgumentNullException(nameof(targetPath));

            // The flags are split into two booleans. For example, Overwrite alone gives overwrite
            // true and overwriteReadOnly false, while Overwrite|OverwriteReadOnly sets both.
            await this.agent.ExecuteScriptAsync(Scripts.ExtractZip, Arg("sourceFileName", sourceFileName), Arg("targetPath", targetPath), Arg("overwrite", (options & IO.FileCreationOptions.Overwrite) != 0), Arg("overwriteReadOnly", (options & IO.FileCreationOptions.OverwriteReadOnly) != 0)).ConfigureAwait(false);
        }
        public async Task FileCopyBatchAsync(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory)
        {
            if (string.IsNullOrEmpty(sourceDirName))
                throw new ArgumentNullException(nameof(sourceDirName));
            if (sourceFileNames == null)
                throw new ArgumentNullException(nameof(sourceFileNames));
            if (string.IsNullOrEmpty(destDirName))
                throw new ArgumentNullException(nameof(destDirName));
            if (destFileNames == null)
                throw new ArgumentNullException(nameof(destFileNames));
            // Source and destination names are paired by index. A length mismatch is rejected
            // before any remote call is made.
            if (sourceFileNames.Length != destFileNames.Length)
                throw new ArgumentException("Source and destination file name arrays must be the same length.");

            await this.agent.ExecuteScriptAsync(Scripts.FileCopyBatch, Arg("sourceDirName", sourceDirName), Arg("sourceFileNames", sourceFileNames), Arg("destDirName", destDirName), Arg("destFileNames", destFileNames), Arg("overwrite", overwrite), Arg("createDirectory", createDirectory)).ConfigureAwait(false);
        }
        public async Task<FileAttributes> GetAttributesAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            // Only the first output object is used, and no output at all is treated as a missing
            // file.
            var result = (await this.agent.ExecuteCmdLetAsync("Get-ItemProperty", Arg("Path", path), Arg("Name", "Attributes")).ConfigureAwait(false)).FirstOrDefault();
            if (result == null)
                throw new FileNotFoundException();
            // The Attributes value is read as text such as "ReadOnly, Archive". It is split on
            // commas, each trimmed name is parsed, and the flags are OR'd into ReadOnly|Archive. A
            // name that is not a FileAttributes member makes Enum.Parse throw.
            return ((string)result.Properties["Attributes"].Value).Split(',').Select(a => (FileAttributes)Enum.Parse(typeof(FileAttributes), a.Trim())).Aggregate((a1, a2) => a1 | a2);
        }
        public async Task<IO.SlimDirectoryInfo> GetDirectoryInfoAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            // Only existence is queried remotely. The returned info carries the current local UTC
            // time and the Directory attribute, not values read from the directory.
            if (!await this.DirectoryExistsAsync(path).ConfigureAwait(false))
                return null;

            return new IO.SlimDirectoryInfo(path, DateTime.UtcNow, FileAttributes.Directory);
        }
        public async Task<IO.SlimFileInfo> GetFileInfoAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            if (!await this.FileExistsAsync(path).ConfigureAwait(false))
                return null;

            // For a file path, Get-ChildItem yields that one file. Any other count returns null,
            // even though the existence check passed.
            var result = await this.agent.ExecuteCmdLetAsync("Get-ChildItem", Arg("Path", path)).ConfigureAwait(false);
            if (result.Count != 1)
                return null;

            // The dynamic binding reads the PSObject's properties at run time. The Attributes text
            // is parsed the same way as in GetAttributesAsync.
            dynamic item = result[0];
            string fullPath = item.FullName;
            long length = item.Length;
            DateTime lastModified = item.LastWriteTimeUtc;
            var attrs = ((string)item.Attributes).Split(',').Select(a => (FileAttributes)Enum.Parse(typeof(FileAttributes), a.Trim())).Aggregate((a1, a2) => a1 | a2);

            return new IO.SlimFileInfo(fullPath, lastModified, length, attrs);
        }
        public async Task<IList<IO.SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, IO.MaskingContext mask)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));
            if (mask == null)
                throw new ArgumentNullException(nameof(mask));

            // The script is expected to emit exactly one string holding the encoded listing, and
            // any other output count is an error.
            var result = await this.agent.ExecuteScriptAsync(Scripts.GetFileSystemInfos, Arg("rootPath", path), Arg("recurse", mask.Recurse)).ConfigureAwait(false);
            if (result.Count != 1)
                throw new InvalidOperationException("Expected 1 output for GetFileSystemInfos.");

            // This is the length of the root prefix to strip from each full path. For example,
            // "C:\data" (7 characters) becomes 8, so "C:\data\a.txt" yields "a.txt". "C:\data\" is
            // already 8 and is left as it is.
            int rootPathMinLength = path.Length;
            if (!path.EndsWith("/") && !path.EndsWith("\\"))
                rootPathMinLength++;

            var list = new List<IO.SlimFileSystemInfo>();
            // Each record is a length-prefixed UTF-8 full path, Int64 UTC ticks, Int32 attribute
            // flags and an Int64 length, read in that order.
            using (var base64Stream = new MemoryStream(Convert.FromBase64String((string)result[0].BaseObject), false))
            using (var deflateStream = new DeflateStream(base64Stream, CompressionMode.Decompress))
            using (var reader = new BinaryReader(deflateStream, PrivobexLib.UTF8Encoding))
            {
                while (true)
                {
                    try
                    {
                        string fullPath = reader.ReadString();
                        // An empty path marks the end of the list. Running out of stream also ends
                        // it, through the catch below.
                        if (string.IsNullOrEmpty(fullPath))
                            break;

                        var lastModified = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                        var attrs = (FileAttributes)reader.ReadInt32();
                        long length = reader.ReadInt64();

                        // Paths no longer than the prefix, such as the root itself, are skipped.
                        // The mask is tested against the path relative to the root, not the full
                        // path.
                        if (fullPath.Length > rootPathMinLength && mask.IsMatch(fullPath.Substring(rootPathMinLength)))
                        {
                            // The Directory flag decides the info type. A directory's length is
                            // read to keep the stream aligned but is then dropped.
                            if ((attrs & FileAttributes.Directory) != 0)
                            {
                                list.Add(new IO.SlimDirectoryInfo(fullPath, lastModified, attrs));
                            }
                            else
                            {
                                list.Add(new IO.SlimFileInfo(fullPath, lastModified, length, attrs));
                            }
                        }
                    }
                    catch (EndOfStreamException)
                    {
                        break;
                    }
                }
            }

            return list;
        }
        public async Task MoveDirectoryAsync(string sourceDirName, string destDirName)
        {
            if (string.IsNullOrEmpty(sourceDirName))
                throw new ArgumentNullException(nameof(sourceDirName));
            if (string.IsNullOrEmpty(destDirName))
                throw new ArgumentNullException(nameof(destDirName));

            if (!await this.DirectoryExistsAsync(sourceDirName).ConfigureAwait(false))
                throw new DirectoryNotFoundException();

            await this.agent.ExecuteCmdLetAsync("Move-Item", Arg("Path", sourceDirName), Arg("Destination", destDirName)).ConfigureAwait(false);
        }
        public async Task MoveFileAsync(string sourceFileName, string targetFileName, bool overwrite)
        {
            if (string.IsNullOrEmpty(sourceFileName))
                throw new ArgumentNullException(nameof(sourceFileName));
            if (string.IsNullOrEmpty(targetFileName))
                throw new ArgumentNullException(nameof(targetFileName));

            if (!await this.FileExistsAsync(sourceFileName).ConfigureAwait(false))
                throw new FileNotFoundException();
            await this.agent.ExecuteCmdLetAsync("Move-Item", Arg("Path", sourceFileName), Arg("Destination", targetFileName), Arg("Force", overwrite)).ConfigureAwait(false);
        }
        public async Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            // A dedicated session is used because the remote FileStream must outlive this call.
            // The session is handed to PowerShellFileStream on success and disposed here only on
            // failure.
            var session = this.agent.CreateBasicSession();

            try
            {
                var posh = session.PowerShell;
                // Single quotes in the path are doubled to escape them inside the PowerShell
                // single-quoted string. The enums format by name, so FileMode.Open and
                // FileAccess.ReadWrite become [System.IO.FileMode]::Open and
                // [System.IO.FileAccess]::ReadWrite.
                posh.AddScript(string.Format("$s = New-Object -TypeName System.IO.FileStream -ArgumentList @('{0}', [System.IO.FileMode]::{1}, [System.IO.FileAccess]::{2})", path.Replace("'", "''"), fileMode, fileAccess));

                var output = new PSDataCollection<PSObject>();
                // FromAsync wraps the BeginInvoke/EndInvoke pair in a Task so that the script run
                // can be awaited.
                await Task.Factory.FromAsync(posh.BeginInvoke<PSObject, PSObject>(null, output), posh.EndInvoke).ConfigureAwait(false);

                // Failures show up on the error stream rather than as exceptions. A single error
                // rethrows its own exception, and several are wrapped in an AggregateException.
                if (posh.Streams.Error.Count == 1)
                    throw posh.Streams.Error[0].Exception;
                else if (posh.Streams.Error.Count > 1)
                    throw new AggregateException(posh.Streams.Error.Select(e => e.Exception));

                // The 65536-byte buffer groups the caller's small reads and writes before they
                // reach the session-backed stream.
                return new BufferedStream(new PowerShellFileStream(session, fileAccess), 65536);
            }
            catch
            {
                session?.Dispose();
                throw;
            }
        }
        public async Task SetAttributesAsync(string path, FileAttributes fileAttributes)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            // Flag names are sent as comma-separated text, so ReadOnly|Hidden is sent as
            // "ReadOnly, Hidden".
            await this.agent.ExecuteCmdLetAsync("Set-ItemProperty", Arg("Path", path), Arg("Name", "Attributes"), Arg("Value", fileAttributes.ToString().Replace('|', ','))).ConfigureAwait(false);
        }
        public async Task SetLastWriteTimeAsync(string path, DateTime lastModified)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));

            // The DateTime is passed as is, and its Kind is not converted here.
            await this.agent.ExecuteCmdLetAsync("Set-ItemProperty", Arg("Path", path), Arg("Name", "LastWriteTimeUtc"), Arg("Value", lastModified)).ConfigureAwait(false);
        }

        /// <summary>
        /// Each pair joins a cmdlet or script parameter name with its value for the agent call.
        /// </summary>
        private static KeyValuePair<string, object> Arg(string key, object value) => new KeyValuePair<string, object>(key, value);
        /// <summary>
        /// Converts a file-system PSObject into directory or file info, depending on the Directory
        /// flag. Length is nullable because directory objects may lack it, and a missing length
        /// becomes 0 for files.
        /// </summary>
        private static IO.SlimFileSystemInfo ConvertFileInfo(PSObject obj)
        {
            dynamic item = obj;
            string fullPath = item.FullName;
            long? length = item.Length;
            DateTime lastModified = item.LastWriteTimeUtc;
            var attrs = ((string)item.Attributes).Split(',').Select(a => (FileAttributes)Enum.Parse(typeof(FileAttributes), a.Trim())).Aggregate((a1, a2) => a1 | a2);

            if ((attrs & FileAttributes.Directory) != 0)
                return new IO.SlimDirectoryInfo(fullPath, lastModified, attrs);
            else
                return new IO.SlimFileInfo(fullPath, lastModified, length ?? 0, attrs);
        }
    }
}
