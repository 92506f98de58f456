/*
 * Reads the agent's settings from the application's appSettings, using each property's own name as
 * the key. ScopedConfig does the same with the scope name and a dot as a prefix, for example
 * "Otter.RootPath". Missing or unparsable values fall back to fixed defaults, and the scoped
 * folder paths are built from RootPath when they are not set.
 */
using System;
using System.Configuration;

namespace Privobex.Agents
{
    internal static class AgentConfig
    {
        public static AgentEncryptionMode Encryption
        {
            get
            {
                var str = GetValue();
                if (string.IsNullOrWhiteSpace(str))
                    return AgentEncryptionMode.None;
                // Matching is case-insensitive, and both blank and unrecognised text give None
                // rather than an error.
                return Enum.TryParse<AgentEncryptionMode>(str, true, out var result) ? result : AgentEncryptionMode.None;
            }
        }
        public static byte[] EncryptionKey
        {
            get
            {
                var str = GetValue();
                if (string.IsNullOrWhiteSpace(str))
                    return null;
                // Blank text returns null early, so ParseEncryptionKey only ever receives
                // non-blank input.
                return AgentEndpoint.ParseEncryptionKey(str);
            }
        }
        public static string CertificateName => GetValue();
        /// <summary>
        /// Any value that int.TryParse rejects gives 46336; for example "abc" gives 46336 and
        /// "8080" gives 8080.
        /// </summary>
        public static int Port => int.TryParse(GetValue(), out var result) ? result : 46336;
        public static ScopedConfig Otter { get; } = new ScopedConfig("Otter");
        public static ScopedConfig BuildMaster { get; } = new ScopedConfig("BuildMaster");
        public static ScopedConfig Hedgehog { get; } = new ScopedConfig("Hedgehog");
        public static string LogFile => GetValue();
        public static int MaxConcurrentHandshakes => int.TryParse(GetValue(), out var result) ? result : 100;
        public static int HandshakeTimeout => int.TryParse(GetValue(), out var result) ? result : 30;

        /// <summary>
        /// CallerMemberName fills key with the calling property's name, so Port reads the "Port"
        /// setting and renaming a property changes the key it reads.
        /// </summary>
        private static string GetValue([System.Runtime.CompilerServices.CallerMemberName] string key = null)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }

    internal sealed class ScopedConfig
    {
        private readonly string scope;

        public ScopedConfig(string scope)
        {
            this.scope = scope;
        }

        public string RootPath => this.GetValue();
        /// <summary>
        /// For example, if scope Otter has RootPath "C:\R" and no "Otter.BinariesPath" setting, the
        /// result is Path.Combine("C:\R", "Agents").
        /// </summary>
        public string BinariesPath => this.GetValue() ?? Combine(this.RootPath, "Agents");
        public string ExtensionsPath => this.GetValue() ?? Combine(this.RootPath, "Extensions");
        public string ExtensionsTempPath => this.GetValue() ?? Combine(this.RootPath, "ExtensionsTemp");
        public string TempPath => this.GetValue() ?? Combine(this.RootPath, "Temp");

        private string GetValue([System.Runtime.CompilerServices.CallerMemberName] string key = null)
        {
            return ConfigurationManager.AppSettings[this.scope + "." + key];
        }
        private static string Combine(string path1, string path2)
        {
            // An unset or empty root gives null rather than a relative path.
            return string.IsNullOrEmpty(path1) ? null : System.IO.Path.Combine(path1, path2);
        }
    }
}
