using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.IO;

namespace Privobex
{
    /// <summary>
    /// Shared constants of the libraries.
    /// </summary>
    public static class PrivobexLib
    {
        public static Task CompletedTask => Task.CompletedTask;
        public static Task<object?> NullTask { get; } = Task.FromResult<object?>(null);
        /// <summary>
        /// UTF-8 without a byte order mark.
        /// </summary>
        public static Encoding UTF8Encoding { get; } = new UTF8Encoding(false);
        public static T[] EmptyArray<T>() => Array.Empty<T>();
    }

    /// <summary>
    /// Marks a type whose members are not shown to script authors.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class UndisclosedAttribute : Attribute
    {
    }

    public static partial class AH
    {
        /// <summary>
        /// Extracts a zip file into targetPath; an existing file is replaced only when options
        /// allow it, and only entries that match the mask (all, when null) are extracted.
        /// </summary>
        public static void ExtractZip(string sourceFileName, string targetPath, FileCreationOptions options, MaskingContext? mask)
        {
            using var zip = ZipFile.OpenRead(sourceFileName);
            DirectoryEx.Create(targetPath);
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetPath)) + Path.DirectorySeparatorChar;
            foreach (var entry in zip.Entries)
            {
                if (mask != null && !mask.IsMatch(entry.FullName.TrimEnd('/')))
                    continue;

                var fullName = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!fullName.StartsWith(root, StringComparison.Ordinal))
                    throw new IOException("Zip entry is outside the target directory: " + entry.FullName);

                if (entry.FullName.EndsWith("/"))
                {
                    DirectoryEx.Create(fullName);
                    continue;
                }

                DirectoryEx.Create(Path.GetDirectoryName(fullName)!);
                if (File.Exists(fullName))
                {
                    if ((options & FileCreationOptions.Overwrite) == 0)
                        throw new IOException("File already exists: " + fullName);
                    if ((options & FileCreationOptions.OverwriteReadOnly) != 0)
                        File.SetAttributes(fullName, File.GetAttributes(fullName) & ~FileAttributes.ReadOnly);
                }

                entry.ExtractToFile(fullName, true);
            }
        }
    }
}

namespace Privobex.IO
{
    [Flags]
    public enum FileCreationOptions
    {
        None = 0,
        Overwrite = 1,
        /// <summary>
        /// With Overwrite, replaces read-only files too.
        /// </summary>
        OverwriteReadOnly = 2
    }

    /// <summary>
    /// A snapshot of a file or directory.
    /// </summary>
    [Serializable]
    public abstract class SlimFileSystemInfo
    {
        protected SlimFileSystemInfo(string fullName, DateTime lastWriteTimeUtc, FileAttributes attributes)
        {
            this.FullName = fullName ?? throw new ArgumentNullException(nameof(fullName));
            this.LastWriteTimeUtc = lastWriteTimeUtc;
            this.Attributes = attributes;
        }

        public string FullName { get; }
        /// <summary>
        /// The last part of the path, after either separator.
        /// </summary>
        public string Name => this.FullName.TrimEnd('/', '\\').Split('/', '\\').Last();
        public DateTime LastWriteTimeUtc { get; }
        public FileAttributes Attributes { get; }
        public override string ToString() => this.FullName;
    }

    [Serializable]
    public sealed class SlimFileInfo : SlimFileSystemInfo
    {
        public SlimFileInfo(string fullName, DateTime lastWriteTimeUtc, long size, FileAttributes attributes)
            : base(fullName, lastWriteTimeUtc, attributes)
        {
            this.Size = size;
        }

        public long Size { get; }
    }

    [Serializable]
    public sealed class SlimDirectoryInfo : SlimFileSystemInfo
    {
        public SlimDirectoryInfo(string fullName, DateTime lastWriteTimeUtc, FileAttributes attributes)
            : base(fullName, lastWriteTimeUtc, attributes)
        {
        }
    }

    /// <summary>
    /// Include and exclude masks for paths relative to a root: * matches within one path part, ?
    /// one character and ** any number of parts; case is ignored. A mask with a path separator or
    /// ** reaches below the root, so listing recurses.
    /// </summary>
    [Serializable]
    public sealed class MaskingContext
    {
        private readonly Regex[] includes;
        private readonly Regex[] excludes;

        public MaskingContext(IEnumerable<string> includes, IEnumerable<string> excludes)
        {
            var includeMasks = includes?.ToArray() ?? Array.Empty<string>();
            if (includeMasks.Length == 0)
                includeMasks = new[] { "*" };

            this.includes = includeMasks.Select(ToRegex).ToArray();
            this.excludes = (excludes ?? Enumerable.Empty<string>()).Select(ToRegex).ToArray();
            this.Recurse = includeMasks.Any(m => m.Contains("**") || m.Contains('/') || m.Contains('\\'));
        }

        /// <summary>
        /// Everything directly in the root.
        /// </summary>
        public static MaskingContext Default { get; } = new MaskingContext(new[] { "*" }, Array.Empty<string>());

        public bool Recurse { get; }

        public bool IsMatch(string relativePath)
        {
            var path = relativePath.Replace('\\', '/').TrimStart('/');
            return this.includes.Any(r => r.IsMatch(path)) && !this.excludes.Any(r => r.IsMatch(path));
        }

        private static Regex ToRegex(string mask)
        {
            var pattern = new StringBuilder("^");
            var m = mask.Replace('\\', '/');
            for (int i = 0; i < m.Length; i++)
            {
                if (m[i] == '*' && i + 1 < m.Length && m[i + 1] == '*')
                {
                    // **/ matches no part or any number of parts
                    bool slash = i + 2 < m.Length && m[i + 2] == '/';
                    pattern.Append(slash ? "(.*/)?" : ".*");
                    i += slash ? 2 : 1;
                }
                else if (m[i] == '*')
                    pattern.Append("[^/]*");
                else if (m[i] == '?')
                    pattern.Append("[^/]");
                else
                    pattern.Append(Regex.Escape(m[i].ToString()));
            }

            return new Regex(pattern.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }

    public static class PathEx
    {
        public static string Combine(string path1, string path2) => Combine(Path.DirectorySeparatorChar, path1, path2);
        /// <summary>
        /// Joins two parts with exactly one separator; a rooted second part is returned as it is.
        /// </summary>
        public static string Combine(char separator, string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1))
                return path2 ?? string.Empty;
            if (string.IsNullOrEmpty(path2))
                return path1;
            if (IsPathRooted(path2))
                return path2;

            return path1.TrimEnd('/', '\\') + separator + path2.TrimStart('/', '\\');
        }
        public static string? GetDirectoryName(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            var trimmed = path.TrimEnd('/', '\\');
            var index = trimmed.LastIndexOfAny(new[] { '/', '\\' });
            if (index < 0)
                return null;

            return index == 0 || (index == 2 && trimmed[1] == ':') ? trimmed[..(index + 1)] : trimmed[..index];
        }
        /// <summary>
        /// True for /path, \path, \\server paths and drive paths such as C:\, on any system.
        /// </summary>
        public static bool IsPathRooted(string path) => !string.IsNullOrEmpty(path) && (path[0] == '/' || path[0] == '\\' || (path.Length > 1 && path[1] == ':' && char.IsLetter(path[0])));
    }

    public static class FileEx
    {
        public static bool Exists(string path) => File.Exists(path);
        public static SlimFileInfo GetInfo(string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                throw new FileNotFoundException("File not found: " + path, path);

            return new SlimFileInfo(info.FullName, info.LastWriteTimeUtc, info.Length, info.Attributes);
        }
        public static void Copy(string sourceFileName, string destFileName, bool overwrite) => File.Copy(sourceFileName, destFileName, overwrite);
        public static void Move(string sourceFileName, string destFileName, bool overwrite) => File.Move(sourceFileName, destFileName, overwrite);
        /// <summary>
        /// Deletes the file, read-only or not; a missing file is not an error.
        /// </summary>
        public static void Delete(string path)
        {
            if (!File.Exists(path))
                return;

            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            File.Delete(path);
        }
        public static FileAttributes GetAttributes(string path) => File.GetAttributes(path);
        public static void SetAttributes(string path, FileAttributes attributes) => File.SetAttributes(path, attributes);
        public static void SetLastWriteTime(string path, DateTime lastWriteTime) => File.SetLastWriteTimeUtc(path, lastWriteTime.Kind == DateTimeKind.Local ? lastWriteTime.ToUniversalTime() : lastWriteTime);
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share) => new FileStream(path, mode, access, share);
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options) => new FileStream(path, mode, access, share, 4096, options);
    }

    public static class DirectoryEx
    {
        public static bool Exists(string path) => Directory.Exists(path);
        public static void Create(string path) => Directory.CreateDirectory(path);
        public static SlimDirectoryInfo GetInfo(string path)
        {
            var info = new DirectoryInfo(path);
            if (!info.Exists)
                throw new DirectoryNotFoundException("Directory not found: " + path);

            return new SlimDirectoryInfo(info.FullName, info.LastWriteTimeUtc, info.Attributes);
        }
        /// <summary>
        /// Lists what matches the mask below path: only the direct children unless the mask
        /// recurses.
        /// </summary>
        public static IList<SlimFileSystemInfo> GetFileSystemInfos(string path, MaskingContext mask)
        {
            var root = new DirectoryInfo(path);
            var rootLength = root.FullName.TrimEnd(Path.DirectorySeparatorChar).Length + 1;
            var option = mask.Recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var result = new List<SlimFileSystemInfo>();
            foreach (var info in root.EnumerateFileSystemInfos("*", option))
            {
                if (!mask.IsMatch(info.FullName.Substring(rootLength)))
                    continue;

                if (info is FileInfo file)
                    result.Add(new SlimFileInfo(file.FullName, file.LastWriteTimeUtc, file.Length, file.Attributes));
                else
                    result.Add(new SlimDirectoryInfo(info.FullName, info.LastWriteTimeUtc, info.Attributes));
            }

            return result;
        }
        /// <summary>
        /// Deletes everything inside the directory and keeps the directory itself.
        /// </summary>
        public static void Clear(string path)
        {
            if (!Directory.Exists(path))
                return;

            foreach (var file in Directory.EnumerateFiles(path))
                FileEx.Delete(file);
            foreach (var dir in Directory.EnumerateDirectories(path))
                Delete(dir);
        }
        /// <summary>
        /// Deletes the directory and its contents; a missing directory is not an error.
        /// </summary>
        public static void Delete(string path)
        {
            if (!Directory.Exists(path))
                return;

            Clear(path);
            Directory.Delete(path);
        }
        public static void Move(string sourceDirName, string destDirName) => Directory.Move(sourceDirName, destDirName);
    }
}
