/*
 * Copies the bootstrapper and its dependency DLLs into a fresh temp folder, starts it from there,
 * and shuts the app down. The bootstrapper then runs without using the app folder's files.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.IO;

namespace TordeLin
{
    internal static class SelfUpdater
    {
        private static readonly string[] FilesToCopy = new[] {
            "TordeLinBootstrapper.exe",
            "TordeLinBootstrapper.exe.config",
            "TordeLinCore.dll",
            "PrivobexLib.dll",
            "Privobex.UPack.dll",
            "System.ValueTuple.dll",
            "Newtonsoft.Json.dll",
            "WindowsShortcutFactory.dll"
        };
        public static void RunBootstrapper()
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "TordeLinBootstrapper");
            try
            {
                // Clears any copy left by a previous run. A missing folder is ignored, but other
                // failures propagate.
                Directory.Delete(tempDir, recursive: true);
            }
            catch (DirectoryNotFoundException)
            {
            }

            Directory.CreateDirectory(tempDir);

            var currentDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in FilesToCopy)
            {
                // File.Copy does not overwrite, which works here only because the folder was just
                // recreated empty; a missing source file throws.
                File.Copy(Path.Combine(currentDir, file), Path.Combine(tempDir, file));
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(tempDir, "TordeLinBootstrapper.exe"),
                WorkingDirectory = tempDir,
                UseShellExecute = true
            });

            // Shutdown follows the launch so the running app releases its own folder.
            Application.Current.Shutdown();
        }
    }
}
