/*
 * Implements the agent's file operations against the local file system, mostly by passing each
 * call to the FileEx, DirectoryEx and PathEx helpers. Each async method runs its synchronous
 * counterpart on the calling thread and returns either Task.FromResult or a shared completed task,
 * so failures are thrown from the call itself rather than stored in a task. Zip creation walks the
 * source tree recursively and names each entry by its path relative to the source root. Methods
 * taking a POSIX mode go to LinuxFileOperations, and subclasses only supply the base working
 * directory.
 */
namespace Privobex.Agents;

using System.IO.Compression;
using System.Threading.Tasks;
using Privobex.IO;

/// <summary>
/// Defines core operations for accessing files and directories uses local file system.
/// </summary>
[Serializable]
[Undisclosed]
public abstract class LocalFileOperationsExecuter : ILinuxFileOperationsExecuter
{
    /// <summary>
    /// Each subclass decides which directory counts as the base, and GetBaseWorkingDirectoryAsync
    /// just wraps this value.
    /// </summary>
    public abstract string GetBaseWorkingDirectory();

    protected LocalFileOperationsExecuter() { }

    public char DirectorySeparator => Path.DirectorySeparatorChar;
    public string NewLine => Environment.NewLine;

    /// <summary>
    /// Every wrapper below that has no result returns this, since its work is already finished by
    /// the time it returns.
    /// </summary>
    protected static Task CompletedTask => PrivobexLib.CompletedTask;

    public string CombinePath(string path1, string path2) => PathEx.Combine(path1, path2);

    public void CopyFile(string sourcePath, string targetPath, bool overwrite)
    {
        FileEx.Copy(sourcePath, targetPath, overwrite);
    }

    public SlimDirectoryInfo GetDirectoryInfo(string path) => DirectoryEx.GetInfo(path);

    public IList<SlimFileSystemInfo> GetFileSystemInfos(string path, MaskingContext mask) => DirectoryEx.GetFileSystemInfos(path, mask);

    public SlimFileInfo GetFileInfo(string path) => FileEx.GetInfo(path);

    public void CreateDirectory(string path)
    {
        DirectoryEx.Create(path);
    }
    /// <summary>
    /// Deletes in array order. If one deletion throws, the remaining names are not attempted and
    /// earlier deletions stay done, and a null array throws from the foreach.
    /// </summary>
    public void DeleteFiles(string[] fileNames)
    {
        foreach (var fileName in fileNames)
            FileEx.Delete(fileName);
    }
    public void ClearDirectory(string path)
    {
        DirectoryEx.Clear(path);
    }
    /// <summary>
    /// Same order and failure behaviour as DeleteFiles, applied to directories.
    /// </summary>
    public void DeleteDirectories(string[] directoryNames)
    {
        foreach (var directoryName in directoryNames)
            DirectoryEx.Delete(directoryName);
    }
    /// <summary>
    /// Copies sourceFileNames[i] to destFileNames[i], with each name relative to its directory, so
    /// the arrays are paired by index and files can be renamed on the way.
    /// </summary>
    public static void FileCopyBatch(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory)
    {
        if (string.IsNullOrEmpty(sourceDirName))
            throw new ArgumentNullException(nameof(sourceDirName));
        if (sourceFileNames == null)
            throw new ArgumentNullException(nameof(sourceFileNames));
        if (string.IsNullOrEmpty(destDirName))
            throw new ArgumentNullException(nameof(destDirName));
        if (destFileNames == null)
            throw new ArgumentNullException(nameof(destFileNames));
        // All arguments are checked before anything is created or copied, so a rejected call
        // leaves the file system untouched.
        if (sourceFileNames.Length != destFileNames.Length)
            throw new ArgumentException("Source and destination file name arrays must be the same length.");

        // The destination root is created even when both arrays are empty.
        if (createDirectory)
            DirectoryEx.Create(destDirName);

        for (var i = 0; i < sourceFileNames.Length; i++)
        {
            var sourceFileName = PathEx.Combine(sourceDirName, sourceFileNames[i]);
            var destFileName = PathEx.Combine(destDirName, destFileNames[i]);

            // Only when overwriting, a read-only target has just that attribute removed, keeping
            // its others, so the attribute does not block the overwriting copy. Without overwrite
            // the target is left as it is.
            if (FileEx.Exists(destFileName) && overwrite)
            {
                var existingFile = FileEx.GetInfo(destFileName);
                if ((existingFile.Attributes & FileAttributes.ReadOnly) != 0)
                    FileEx.SetAttributes(destFileName, existingFile.Attributes & ~FileAttributes.ReadOnly);
            }

            // Destination names may contain subfolders. For example, destDirName "/out" with name
            // "sub/a.txt" needs "/out/sub", which creating the root above does not make.
            if (createDirectory)
            {
                var dirName = PathEx.GetDirectoryName(destFileName);
                if (!string.IsNullOrEmpty(dirName))
                    DirectoryEx.Create(dirName);
            }

            // A failure here stops the batch, and files already copied remain.
            FileEx.Copy(sourceFileName, destFileName, overwrite);
        }
    }

    public void MoveDirectory(string sourceDirName, string destDirName)
    {
        DirectoryEx.Move(sourceDirName, destDirName);
    }

    public void MoveFile(string sourceFileName, string targetFileName, bool overwrite)
    {
        FileEx.Move(sourceFileName, targetFileName, overwrite);
    }

    public bool FileExists(string path)
    {
        return FileEx.Exists(path);
    }

    public bool DirectoryExists(string path)
    {
        return DirectoryEx.Exists(path);
    }

    /// <summary>
    /// Other handles may read the file while this stream is open but may not write it. The caller
    /// owns the returned stream and must dispose it.
    /// </summary>
    public Stream OpenFile(string fileName, FileMode mode, FileAccess access)
    {
        return FileEx.Open(fileName, mode, access, FileShare.Read);
    }

    public void SetAttributes(string path, FileAttributes fileAttributes)
    {
        FileEx.SetAttributes(path, fileAttributes);
    }

    public FileAttributes GetAttributes(string path)
    {
        return FileEx.GetAttributes(path);
    }

    public void SetLastWriteTime(string path, DateTime lastModified)
    {
        FileEx.SetLastWriteTime(path, lastModified);
    }
    public static void ExtractZipFile(string sourceFileName, string targetPath, FileCreationOptions options)
    {
        AH.ExtractZip(sourceFileName, targetPath, options, null);
    }
    /// <summary>
    /// Archives files by their path relative to sourcePath, gives empty subdirectories their own
    /// entries, and replaces any existing targetFileName.
    /// </summary>
    public static void CreateZipFile(string sourcePath, string targetFileName)
    {
        if (string.IsNullOrEmpty(sourcePath))
            throw new ArgumentNullException(nameof(sourcePath));
        if (string.IsNullOrEmpty(targetFileName))
            throw new ArgumentNullException(nameof(targetFileName));

        // rootLength includes the separator after the root, so "/data/src" (9 chars) gives 10 and
        // "/data/src/a.txt" becomes entry "a.txt". A trailing separator is already counted, and
        // listed full names must begin with sourcePath exactly as given.
        var rootLength = sourcePath.Length;
        if (!sourcePath.EndsWith("/") && !sourcePath.EndsWith("\\"))
            rootLength++;

        // The archive is disposed before the file stream, so it can write the zip's central
        // directory while the stream is still open.
        using (var fileStream = FileEx.Open(targetFileName, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var zip = new ZipArchive(fileStream, ZipArchiveMode.Create))
            AddDirectory(sourcePath, zip, rootLength);
    }

    /// <summary>
    /// Adds every file below fullPath in listing order and recurses into a subdirectory when it is
    /// reached, so each subtree is written before the siblings that follow it.
    /// </summary>
    private static void AddDirectory(string fullPath, ZipArchive zip, int rootLength)
    {
        var fileInfos = new Queue<SlimFileSystemInfo>(DirectoryEx.GetFileSystemInfos(fullPath, MaskingContext.Default));
        if (fileInfos.Count == 0)
        {
            // The root itself gets no entry because its length never exceeds rootLength, so an
            // empty source yields an archive with no entries.
            if (fullPath.Length > rootLength)
            {
                // The trailing slash marks the entry as a directory, which keeps empty folders in
                // the archive, and backslashes become the zip separator '/'.
                var relativePath = fullPath.Substring(rootLength).Replace('\\', '/') + "/";
                zip.CreateEntry(relativePath);
            }
            return;
        }

        while (fileInfos.Count > 0)
        {
            var info = fileInfos.Dequeue();
            if (info is SlimFileInfo file)
            {
                // Sharing Read and Delete lets other processes read or delete the file while it is
                // archived, but not write to it.
                using (var fileStream = FileEx.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    var relativePath = file.FullName.Substring(rootLength).Replace('\\', '/');
                    var entry = zip.CreateEntry(relativePath);
                    // The entry keeps the source file's modification time, read as UTC.
                    entry.LastWriteTime = new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero);
                    using (var entryStream = entry.Open())
                        fileStream.CopyTo(entryStream);
                }
            }
            else
            {
                AddDirectory(info.FullName, zip, rootLength);
            }
        }
    }

    /// <summary>
    /// These wrappers run the synchronous method before building the task, so an exception is
    /// thrown by the call instead of faulting the returned task.
    /// </summary>
    public Task<SlimDirectoryInfo> GetDirectoryInfoAsync(string path) => Task.FromResult(this.GetDirectoryInfo(path));
    public Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask) => Task.FromResult(this.GetFileSystemInfos(path, mask));
    public Task<SlimFileInfo> GetFileInfoAsync(string path) => Task.FromResult(this.GetFileInfo(path));
    public Task<bool> FileExistsAsync(string path) => Task.FromResult(this.FileExists(path));
    public Task<bool> DirectoryExistsAsync(string path) => Task.FromResult(this.DirectoryExists(path));

    public Task CreateDirectoryAsync(string path)
    {
        this.CreateDirectory(path);
        return CompletedTask;
    }

    public Task DeleteFilesAsync(string[] fileNames)
    {
        this.DeleteFiles(fileNames);
        return CompletedTask;
    }

    public Task ClearDirectoryAsync(string path)
    {
        this.ClearDirectory(path);
        return CompletedTask;
    }

    public Task DeleteDirectoriesAsync(string[] directoryNames)
    {
        this.DeleteDirectories(directoryNames);
        return CompletedTask;
    }

    /// <summary>
    /// The returned stream is already open, and as with OpenFile the caller must dispose it.
    /// </summary>
    public Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess) => Task.FromResult(this.OpenFile(path, fileMode, fileAccess));

    public Task SetAttributesAsync(string path, FileAttributes fileAttributes)
    {
        this.SetAttributes(path, fileAttributes);
        return CompletedTask;
    }

    public Task SetLastWriteTimeAsync(string path, DateTime lastModified)
    {
        this.SetLastWriteTime(path, lastModified);
        return CompletedTask;
    }

    public Task<FileAttributes> GetAttributesAsync(string path) => Task.FromResult(this.GetAttributes(path));

    public Task FileCopyBatchAsync(string sourceDirName, string[] sourceFileNames, string destDirName, string[] destFileNames, bool overwrite, bool createDirectory)
    {
        LocalFileOperationsExecuter.FileCopyBatch(sourceDirName, sourceFileNames, destDirName, destFileNames, overwrite, createDirectory);
        return CompletedTask;
    }
    public Task MoveDirectoryAsync(string sourceDirName, string destDirName)
    {
        this.MoveDirectory(sourceDirName, destDirName);
        return CompletedTask;
    }
    public Task MoveFileAsync(string sourceFileName, string targetFileName, bool overwrite)
    {
        MoveFile(sourceFileName, targetFileName, overwrite);
        return CompletedTask;
    }

    public Task<string> GetBaseWorkingDirectoryAsync() => Task.FromResult(this.GetBaseWorkingDirectory());

    public Task CreateZipFileAsync(string sourcePath, string targetFileName)
    {
        LocalFileOperationsExecuter.CreateZipFile(sourcePath, targetFileName);
        return CompletedTask;
    }
    public Task ExtractZipFileAsync(string sourceFileName, string targetPath, FileCreationOptions options)
    {
        LocalFileOperationsExecuter.ExtractZipFile(sourceFileName, targetPath, options);
        return CompletedTask;
    }

    public Task CopyFileAsync(string sourcePath, string targetPath, bool overwrite)
    {
        this.CopyFile(sourcePath, targetPath, overwrite);
        return CompletedTask;
    }

    // POSIX modes, through LinuxFileOperations; on Windows these throw PlatformNotSupportedException.
    public Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess, int posixFileMode) => Task.FromResult(LinuxFileOperations.OpenFile(path, fileMode, fileAccess, posixFileMode));
    /// <summary>
    /// The mode is applied only when the directory is created here, and an existing directory keeps
    /// its permissions.
    /// </summary>
    public Task CreateDirectoryAsync(string path, int posixFileMode)
    {
        LinuxFileOperations.CreateDirectory(path, posixFileMode);
        return CompletedTask;
    }
    /// <summary>
    /// Changes the permissions of an existing path in place.
    /// </summary>
    public Task SetFileModeAsync(string path, int posixFileMode)
    {
        LinuxFileOperations.SetFileMode(path, posixFileMode);
        return CompletedTask;
    }
}
