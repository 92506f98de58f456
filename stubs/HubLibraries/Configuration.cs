/*
 * STAND-IN for the maker's shared product configuration file (Privobex.Configuration), which no
 * registry serves. The file is XML:
 *   <PrivobexProductConfiguration>
 *     <ConnectionString>...</ConnectionString>
 *     <EncryptionKey>32 hex digits</EncryptionKey>
 *     <WebServer Enabled="true" Urls="http://*:8624/;..." />
 *   </PrivobexProductConfiguration>
 */
using System.Security;
using System.Xml.Linq;

namespace Privobex.Configuration
{
    public sealed class PrivobexProductConfigurationFile
    {
        public string ConnectionString { get; set; }
        public SecureString EncryptionKey { get; set; }
        public bool WebServerEnabled { get; set; }
        public string[] WebServerUrls { get; set; }

        /// <summary>
        /// Reads the file; null when it is not a product configuration file.
        /// </summary>
        public static PrivobexProductConfigurationFile Load(string path)
        {
            var root = XDocument.Load(path).Root;
            if (root?.Name.LocalName != "PrivobexProductConfiguration")
                return null;

            var webServer = root.Element("WebServer");
            var urls = (string)webServer?.Attribute("Urls");
            return new PrivobexProductConfigurationFile
            {
                ConnectionString = (string)root.Element("ConnectionString"),
                EncryptionKey = AH.CreateSecureString((string)root.Element("EncryptionKey")),
                WebServerEnabled = (bool?)webServer?.Attribute("Enabled") ?? false,
                WebServerUrls = string.IsNullOrEmpty(urls) ? null : urls.Split(';')
            };
        }
        /// <summary>
        /// Writes the file in the form that Load reads.
        /// </summary>
        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new XElement("PrivobexProductConfiguration",
                this.ConnectionString == null ? null : new XElement("ConnectionString", this.ConnectionString),
                this.EncryptionKey == null ? null : new XElement("EncryptionKey", AH.Unprotect(this.EncryptionKey)),
                new XElement("WebServer", new XAttribute("Enabled", this.WebServerEnabled), new XAttribute("Urls", string.Join(";", this.WebServerUrls ?? Array.Empty<string>()))))
                .Save(path);
        }
    }
}
