using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.IO;

namespace Privobex.Agents
{
    /// <summary>
    /// File and directory operations on a machine, this one or a remote one, with that machine's
    /// path separator.
    /// </summary>
    public interface IFileOperationsExecuter
    {
        char DirectorySeparator { get; }
        string NewLine { get; }
        string CombinePath(string path1, string path2);
        Task<string> GetBaseWorkingDirectoryAsync();
        Task<SlimDirectoryInfo> GetDirectoryInfoAsync(string path);
        Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask);
        Task<SlimFileInfo> GetFileInfoAsync(string path);
        Task<bool> FileExistsAsync(string path);
        Task<bool> DirectoryExistsAsync(string path);
        Task CreateDirectoryAsync(string path);
        Task DeleteFilesAsync(string[] fileNames);
        Task ClearDirectoryAsync(string path);
        Task DeleteDirectoriesAsync(string[] directoryNames);
        Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess);
        Task SetAttributesAsync(string path, FileAttributes fileAttributes);
        Task SetLastWriteTimeAsync(string path, DateTime lastModified);
        Task<FileAttributes> GetAttributesAsync(string path);
        Task FileCopyBatchAsync(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory);
        Task MoveDirectoryAsync(string sourceDirName, string destDirName);
        Task MoveFileAsync(string sourceFileName, string targetFileName, bool overwrite);
        Task CreateZipFileAsync(string sourcePath, string targetFileName);
        Task ExtractZipFileAsync(string sourceFileName, string targetPath, FileCreationOptions options);
        Task CopyFileAsync(string sourcePath, string targetPath, bool overwrite);
    }

    /// <summary>
    /// Helpers over any IFileOperationsExecuter.
    /// </summary>
    public static class FileOperationsExecuter
    {
        public static string CombinePath(IFileOperationsExecuter fileOps, params string[] paths) => paths.Aggregate((a, b) => fileOps.CombinePath(a, b));
        /// <summary>
        /// Uses the executer's separator throughout and resolves . and .. parts.
        /// </summary>
        public static string CanonicalizePath(IFileOperationsExecuter fileOps, string path)
        {
            var separator = fileOps.DirectorySeparator;
            var parts = new List<string>();
            foreach (var part in path.Split('/', '\\'))
            {
                if (part == "." || (part.Length == 0 && parts.Count > 0))
                    continue;
                if (part == ".." && parts.Count > 1)
                    parts.RemoveAt(parts.Count - 1);
                else
                    parts.Add(part);
            }

            var result = string.Join(separator.ToString(), parts);
            return result.Length == 0 ? separator.ToString() : result;
        }
        public static async Task WriteFileBytesAsync(IFileOperationsExecuter fileOps, string path, byte[] contents)
        {
            using (var stream = await fileOps.OpenFileAsync(path, FileMode.Create, FileAccess.Write).ConfigureAwait(false))
                await stream.WriteAsync(contents, 0, contents.Length).ConfigureAwait(false);
        }
    }
}
