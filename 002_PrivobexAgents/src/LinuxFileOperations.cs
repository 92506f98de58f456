/*
 * Applies POSIX permission modes through Mono.Unix when creating directories, opening files and
 * changing permissions. The int mode is cast straight to the Mono enums, so rwxr-xr-x (octal 755)
 * is passed as 493.
 */
namespace Privobex.Agents;

using Mono.Unix;
using Mono.Unix.Native;

internal static class LinuxFileOperations
{
    public static void CreateDirectory(string path, int posixFileMode)
    {
        var dir = new UnixDirectoryInfo(path);
        // An existing directory keeps its current mode and is not changed to posixFileMode.
        if (!dir.Exists)
            dir.Create((FilePermissions)posixFileMode);
    }

    public static Stream OpenFile(string path, FileMode fileMode, FileAccess fileAccess, int posixFileMode)
    {
        var file = new UnixFileInfo(path);
        return file.Open(fileMode, fileAccess, (FilePermissions)posixFileMode);
    }

    public static void SetFileMode(string path, int posixFileMode)
    {
        var file = new UnixFileInfo(path);
        file.FileAccessPermissions = (FileAccessPermissions)posixFileMode;
    }
}
