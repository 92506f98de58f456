/*
 * Extends file operations with variants that take a POSIX permission mode: opening files, creating
 * directories and changing a path's mode.
 */
using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents
{
#pragma warning disable 1591

    public interface ILinuxFileOperationsExecuter : IFileOperationsExecuter
    {
        Task<Stream> OpenFileAsync(string path, FileMode fileMode, FileAccess fileAccess, int posixFileMode);
        Task CreateDirectoryAsync(string path, int posixFileMode);
        Task SetFileModeAsync(string path, int posixFileMode);
    }
}
