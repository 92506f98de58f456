/*
 * Serves PowerShell script text embedded as manifest resources in this assembly, one property per
 * script. Each text is kept in a shared concurrent cache, so repeated reads don't reopen the
 * resource.
 */
using System.Collections.Concurrent;
using System.IO;
using Privobex.Agents.PowerShell;

namespace Privobex.Agents.PowerShell
{
    internal static class Scripts
    {
        public static string CreateZip => GetScript();
        public static string ExecuteJob => GetScript();
        public static string ExecuteProcess => GetScript();
        public static string ExtractZip => GetScript();
        public static string FileCopyBatch => GetScript();
        public static string InvokeMethod => GetScript();
        public static string ClearDirectory => GetScript();
        public static string GetFileSystemInfos => GetScript();
        public static string CopyFile => GetScript();
        public static string DeleteItems => GetScript();
        private static readonly ConcurrentDictionary<string, string> scripts = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// CallerMemberName fills in the calling property's name. For example, reading CopyFile
        /// loads "Privobex.Agents.PowerShell.Scripts.CopyFile.ps1", so a new property works only if
        /// its name matches an embedded resource.
        /// </summary>
        private static string GetScript([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // If two threads ask for the same script at first access, the loader may run twice,
            // but only one text is stored and returned.
            return scripts.GetOrAdd(name, n =>
            {
                // The resource is looked up in the assembly that holds
                // PowerShellFileOperationsExecuter and decoded with PrivobexLib's UTF8Encoding.
                using (var stream = typeof(PowerShellFileOperationsExecuter).Assembly.GetManifestResourceStream($"Privobex.Agents.PowerShell.Scripts.{n}.ps1"))
                using (var reader = new StreamReader(stream, Privobex.PrivobexLib.UTF8Encoding))
                    return reader.ReadToEnd();
            });
        }
    }
}
