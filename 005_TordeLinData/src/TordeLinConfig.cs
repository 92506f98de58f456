using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace TordeLin.Configuration
{
    /// <summary>
    /// The hub's settings, kept as JSON in the file that the TORDELIN_CONFIG setting names, by
    /// default config.json in the user's application data under TordeLin.
    /// </summary>
    public sealed class TordeLinConfig
    {
        private static readonly Lazy<TordeLinConfig> instance = new(() => Load(DefaultPath));
        private string path;

        public static TordeLinConfig Instance => instance.Value;
        private static string DefaultPath => Environment.GetEnvironmentVariable("TORDELIN_CONFIG")
            ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TordeLin", "config.json");

        /// <summary>
        /// A culture name such as "de-DE"; null for the system's culture.
        /// </summary>
        public string Culture { get; set; }
        /// <summary>
        /// The package feed: a local folder of .upack files.
        /// </summary>
        public string PackageSource { get; set; }
        public ProxyConfig Proxy { get; set; } = new ProxyConfig();

        public static TordeLinConfig Load(string path)
        {
            var config = File.Exists(path) ? JsonSerializer.Deserialize<TordeLinConfig>(File.ReadAllText(path)) ?? new TordeLinConfig() : new TordeLinConfig();
            config.path = path;
            config.Proxy ??= new ProxyConfig();
            return config;
        }
        public void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.path));
            File.WriteAllText(this.path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public sealed class ProxyConfig
    {
        /// <summary>
        /// A proxy URL such as http://proxy:8080; empty for the system's proxy.
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Routes the hub's web requests through the proxy; throws UriFormatException on a bad
        /// address.
        /// </summary>
        public void Apply()
        {
            if (string.IsNullOrWhiteSpace(this.Address))
                return;

            var proxy = new WebProxy(new Uri(this.Address, UriKind.Absolute));
            HttpClient.DefaultProxy = proxy;
#pragma warning disable SYSLIB0014
            WebRequest.DefaultWebProxy = proxy;
#pragma warning restore SYSLIB0014
        }
    }

    /// <summary>
    /// A language the hub offers in its settings.
    /// </summary>
    public sealed class HubCultureInfo
    {
        private HubCultureInfo(CultureInfo culture)
        {
            this.Name = culture.Name;
            this.DisplayName = culture.NativeName;
        }

        public string Name { get; }
        public string DisplayName { get; }

        /// <summary>
        /// The system's language and English, which the hub's strings are written in.
        /// </summary>
        public static IReadOnlyList<HubCultureInfo> All { get; } = new[] { CultureInfo.InstalledUICulture, CultureInfo.GetCultureInfo("en-US") }
            .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Select(g => new HubCultureInfo(g.First())).ToList();

        public override string ToString() => this.DisplayName;
    }
}
