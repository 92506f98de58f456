/*
 * Runs a local file-operations executer against a fresh temporary folder. The first test writes,
 * copies, lists with masks, zips, extracts, opens and deletes files through one executer and
 * checks each result; the second checks Unix permission modes. TempFileOperations overrides only
 * the base working directory, so every path the tests build lands under the temp folder. xUnit
 * makes a new instance for each test, so each test gets its own folder, and Dispose removes it
 * with all its contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.IO;
using Xunit;

namespace Privobex.Tests
{
    public sealed class AgentFileOperationsTests : IDisposable
    {
        /// <summary>
        /// Directory.CreateTempSubdirectory makes a newly named folder with this prefix on each
        /// call, so tests do not share files.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("fileops").FullName;

        public void Dispose() => Directory.Delete(this.root, true);

        [Fact]
        public async Task WritesListsReadsZipsAndDeletesLocalFiles()
        {
            IFileOperationsExecuter ops = new TempFileOperations(this.root);
            // The listing at the end of the test expects a top-level folder a, so dir is expected
            // to be root/a/b.
            var dir = FileOperationsExecuter.CombinePath(ops, await ops.GetBaseWorkingDirectoryAsync(), "a", "b");
            await ops.CreateDirectoryAsync(dir);
            await FileOperationsExecuter.WriteFileBytesAsync(ops, ops.CombinePath(dir, "one.txt"), new byte[] { 1, 2, 3 });
            // Copies one.txt under a new name into copy/sub; the exclude mask in the next listing
            // must hide that copy.
            await ops.FileCopyBatchAsync(dir, new[] { "one.txt" }, ops.CombinePath(this.root, "copy"), new[] { "sub/two.txt" }, false, true);

            var listed = await ops.GetFileSystemInfosAsync(this.root, new MaskingContext(new[] { "**/*.txt" }, new[] { "copy/**" }));
            var file = Assert.IsType<SlimFileInfo>(Assert.Single(listed));
            Assert.Equal("one.txt", file.Name);
            Assert.Equal(3, file.Size);
            // With the default mask only the direct children of root are expected. They are sorted
            // here because the order of the listing is not asserted.
            Assert.Equal(new[] { "a", "copy" }, (await ops.GetFileSystemInfosAsync(this.root, MaskingContext.Default)).Select(i => i.Name).OrderBy(n => n));

            var zip = ops.CombinePath(this.root, "a.zip");
            await ops.CreateZipFileAsync(ops.CombinePath(this.root, "a"), zip);
            await ops.ExtractZipFileAsync(zip, ops.CombinePath(this.root, "x"), FileCreationOptions.None);
            // With FileCreationOptions.None, extracting again over the files that already exist is
            // expected to fail with IOException.
            await Assert.ThrowsAsync<IOException>(() => ops.ExtractZipFileAsync(zip, ops.CombinePath(this.root, "x"), FileCreationOptions.None));
            // The path x/b/one.txt shows that zip entries are stored relative to the zipped folder
            // a, without a itself. The first byte read back is 1.
            using (var stream = await ops.OpenFileAsync(ops.CombinePath(this.root, "x/b/one.txt"), FileMode.Open, FileAccess.Read))
                Assert.Equal(1, stream.ReadByte());

            // Deleting a must also remove the nested folder b and its file.
            await ops.DeleteDirectoriesAsync(new[] { ops.CombinePath(this.root, "a") });
            Assert.False(await ops.DirectoryExistsAsync(dir));
            // A missing file is expected to raise FileNotFoundException rather than yield a null
            // result.
            await Assert.ThrowsAsync<FileNotFoundException>(() => ops.GetFileInfoAsync(ops.CombinePath(dir, "one.txt")));
        }

        [Fact]
        public async Task LinuxModesApplyWhenCreated()
        {
            // File.GetUnixFileMode is not supported on Windows, so there the test ends at once and
            // passes without checks.
            if (OperatingSystem.IsWindows())
                return;

            ILinuxFileOperationsExecuter ops = new TempFileOperations(this.root);
            var path = Path.Combine(this.root, "secret");
            // Octal 600 is 384: read and write for the owner only. The test expects the mode given
            // at creation to be applied exactly.
            using (await ops.OpenFileAsync(path, FileMode.Create, FileAccess.Write, Convert.ToInt32("600", 8))) { }
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
            // Octal 644 is 420, which adds group read and other read to the owner's bits.
            await ops.SetFileModeAsync(path, Convert.ToInt32("644", 8));
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead, File.GetUnixFileMode(path));
        }

        /// <summary>
        /// Points the executer's base working directory at the test's temp folder. Everything else
        /// is inherited unchanged.
        /// </summary>
        private sealed class TempFileOperations : LocalFileOperationsExecuter
        {
            private readonly string root;
            public TempFileOperations(string root) => this.root = root;
            public override string GetBaseWorkingDirectory() => this.root;
        }
    }
}
