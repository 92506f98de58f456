/*
 * Describes a product already installed on the machine: its installed version, location and the
 * settings read back from that installation. The constructor passes the highest non-prerelease
 * version to the base as the default to install. Given a path, it then calls
 * ScrapeFromInstallation, which reads the shared config file or else the installation's
 * appSettings, queries the database for server version, base URL and legacy data, and looks up the
 * service account. Any failure there is stored as text in ScrapeError instead of thrown. A
 * PropertyChanged handler re-raises four computed upgrade flags whenever VersionToInstall or
 * HasLegacyFeatures changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Xml.Linq;
using Privobex.Configuration;
using Privobex.UPack;
using TordeLin.Properties;

namespace TordeLin.Data
{
    public sealed class InstalledProduct : InstallableProduct
    {
        private string connectionString;
        private string databaseName;
        private string serviceUserName;
        private string targetPath;
        private SharedConfigFileViewModel configFile;
        private bool useIntegratedWebServer;
        private string reservationUrls;
        private string baseUrl;
        private string scrapeError;
        private bool incompatibleSqlServer;
        private bool hasLegacyFeatures;

        public InstalledProduct(KnownProduct product, UniversalPackageVersion installedVersion, IEnumerable<UniversalPackageVersion> allVersions, string targetPath, bool legacyInstaller = false)
            : base(product, GetDefaultVersionToInstall(allVersions), allVersions)
        {
            this.InstalledVersion = installedVersion;
            this.LegacyInstaller = legacyInstaller;

            // With a null or empty path nothing is scraped, so ConfigFile, ConnectionString and
            // the other scraped values stay unset.
            if (!string.IsNullOrEmpty(targetPath))
            {
                this.targetPath = targetPath;
                this.ScrapeFromInstallation(targetPath);
            }

            // Subscribed after scraping, so property changes raised inside ScrapeFromInstallation
            // do not reach the handler.
            this.PropertyChanged += this.InstalledProduct_PropertyChanged;
        }

        public string ConnectionString
        {
            get => this.connectionString;
            set => this.SetValue(ref this.connectionString, value);
        }
        public string DatabaseName
        {
            get => this.databaseName;
            set => this.SetValue(ref this.databaseName, value);
        }
        public string ServiceUserName
        {
            get => this.serviceUserName;
            set => this.SetValue(ref this.serviceUserName, value);
        }
        public string TargetPath
        {
            get =>this.targetPath;
            set=>this.SetValue(ref this.targetPath, value);
        }
        public bool UseIntegratedWebServer
        {
            get => this.useIntegratedWebServer;
            set => this.SetValue(ref this.useIntegratedWebServer, value);
        }
        public string ReservationUrls
        {
            get => this.reservationUrls;
            set => this.SetValue(ref this.reservationUrls, value);
        }
        public string ScrapeError
        {
            get => this.scrapeError;
            // Also notifies HasScrapeError and NoScrapeError, which are computed from this value.
            set => this.SetValueWithDependents(ref this.scrapeError, value, nameof(this.HasScrapeError), nameof(this.NoScrapeError), nameof(this.ScrapeError));
        }
        public bool HasScrapeError => !string.IsNullOrEmpty(this.ScrapeError);
        public bool NoScrapeError => !this.HasScrapeError;
        /// <summary>
        /// Queried afresh on every get; see GetServiceStatus for the fallback text.
        /// </summary>
        public string ServiceStatus => GetServiceStatus(this.ServiceName);
        public string WebServerServiceStatus => GetServiceStatus(this.WebServerServiceName);
        public IEnumerable<UniversalPackageVersion> InstallableVersions
        {
            get
            {
                // The floor defaults to the installed major.minor with patch 0. Candidates are
                // compared on major and minor only, so installed 6.1.5 offers 6.1.2 and 6.2.0 but
                // not 6.0.9.
                var minVersion = new UniversalPackageVersion(this.InstalledVersion.Major, this.InstalledVersion.Minor, 0);

                // The product is picked by Code. The two PG branches cannot both apply, since
                // 6.0.x and 22.0.x do not overlap.
                if (this.Product.Code == "PG" && this.InstalledVersion >= new UniversalPackageVersion(6, 0, 0) && this.InstalledVersion < new UniversalPackageVersion(6, 1, 0))
                {
                    // allows people to rollback to 5.3.* from the 6.0.* beta during transition
                    minVersion = new UniversalPackageVersion(5, 3, 0);
                }
                if (this.Product.Code == "PG" && is22(this.InstalledVersion))
                {
                    // allows people to rollback to 6.* from the 22.*
                    minVersion = new UniversalPackageVersion(6, 0, 0);
                }
                else if (this.Product.Code == "OT" && is22(this.InstalledVersion))
                {
                    // allows people to rollback to 3.* from the 22.*
                    minVersion = new UniversalPackageVersion(3, 0, 0);
                }
                else if (this.Product.Code == "BM" && is22(this.InstalledVersion))
                {
                    // allows people to rollback to 7.* from the 22.*
                    minVersion = new UniversalPackageVersion(7, 0, 0);
                }

                // The installed version is always left out, so a list holding only that version
                // gives an empty result.
                return this.AllVersions.Where(v => v != this.InstalledVersion && new UniversalPackageVersion(v.Major, v.Minor, 0) >= minVersion);

                // True only for 22.0.* versions: anything at or above 22.1.0 is rejected first,
                // then major 22 and minor 0 are required. E.g. an installed OT 22.0.3 lowers the
                // floor to 3.0.0.
                bool is22(UniversalPackageVersion v)
                {
                    if (v >= new UniversalPackageVersion(22, 1, 0)) return false; // not a 22.*
                    return v.Major == 22 && v.Minor == 0;
                }
            }
        }
        public bool UpgradeAvailable
        {
            get
            {
                // A null version list means no upgrade; otherwise any strictly higher version
                // counts, prerelease or not.
                var versions = this.AllVersions;
                if (versions == null)
                    return false;

                return versions.Any(v => v > this.InstalledVersion);
            }
        }
        /// <summary>
        /// Shows the downgrade text whenever no strictly higher version exists.
        /// </summary>
        public string UpgradeButtonText => this.UpgradeAvailable ? Resources.Upgrade : Resources.Downgrade;
        public UniversalPackageVersion InstalledVersion { get; }
        public WrappedVersion InstalledVersionDisplay => (WrappedVersion)this.InstalledVersion;
        public bool LegacyInstaller { get; }
        /// <summary>
        /// Uninstall and repair are both withheld for installations made by the legacy installer.
        /// </summary>
        public bool CanUninstall => !this.LegacyInstaller;

        public bool CanRepair => !LegacyInstaller;

        public SharedConfigFileViewModel ConfigFile
        {
            get => this.configFile;
            set => this.SetValue(ref this.configFile, value);
        }
        public string BaseUrl
        {
            get => this.baseUrl;
            set => this.SetValue(ref this.baseUrl, value);
        }
        public bool IncompatibleSqlServer
        {
            get => this.incompatibleSqlServer;
            set => this.SetValue(ref this.incompatibleSqlServer, value);
        }
        public bool HasLegacyFeatures
        {
            get => this.hasLegacyFeatures;
            set => this.SetValue(ref this.hasLegacyFeatures, value);
        }
        /// <summary>
        /// Fills the scraped properties in order. The first exception stops the rest and its full
        /// text goes to ScrapeError, while properties set before it keep their values.
        /// </summary>
        public void ScrapeFromInstallation(string targetPath)
        {
            try
            {
                // The local functions below capture this variable and read it when called, so they
                // only work after it is assigned further down.
                string dbConnectionString = null;
                // Opens a separate non-pooled connection for each key and returns that
                // Configuration row's Value_Text, or null when no row matches.
                string readDbConfigValue(string key)
                {
                    var newConn = new SqlConnectionStringBuilder(dbConnectionString)
                    {
                        Pooling = false
                    };
                    using (var conn = new SqlConnection(newConn.ToString()))
                    {
                        conn.Open();
                        using (var cmd = new SqlCommand("SELECT [Value_Text] FROM [Configuration] WHERE [Key_Name] = @keyName", conn))
                        {
                            cmd.Parameters.AddWithValue("@keyName", key);
                            return cmd.ExecuteScalar()?.ToString();
                        }
                    }
                }
                // True only when a NuGetPackages table exists and has at least one row; a missing
                // table and an empty one both give False. The inner query runs through
                // sp_executesql only when OBJECT_ID finds the table, and the doubled quotes escape
                // literals inside that N'' text.
                bool readLegacyNuGetPackagesExists()
                {
                    var newConn = new SqlConnectionStringBuilder(dbConnectionString)
                    {
                        Pooling = false
                    };
                    using (var conn = new SqlConnection(newConn.ToString()))
                    {
                        conn.Open();

                        var query =
                            @"IF OBJECT_ID('NuGetPackages') IS NOT NULL EXEC sp_executesql N'
SELECT CASE WHEN EXISTS(SELECT * FROM [NuGetPackages]) THEN ''True'' ELSE ''False'' END
' ELSE SELECT 'False'";

                        using (var cmd = new SqlCommand(query, conn))
                        {
                            return bool.Parse(cmd.ExecuteScalar().ToString());
                        }
                    }
                }

                // The shared file sits under the common application data folder, one file per
                // product Name.
                var sharedConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "SharedConfig", this.Name + ".config");
                SqlConnectionStringBuilder sb;
                if (File.Exists(sharedConfigPath))
                {
                    var file = PrivobexProductConfigurationFile.Load(sharedConfigPath);
                    // When Load returns null, the connection string becomes empty, and the Open
                    // call further down then fails into ScrapeError.
                    if (file != null)
                        dbConnectionString = file.ConnectionString;
                    else
                        dbConnectionString = string.Empty;
                    this.ConfigFile = new SharedConfigFileViewModel(this, file);
                    this.UseIntegratedWebServer = file?.WebServerEnabled ?? false;
                }
                else
                {
                    // Without a shared file, settings come from the installation folder's config
                    // files, and service settings override web ones.
                    var appSettings = this.GetAppSettings(targetPath);
                    appSettings.TryGetValue("Persistence.EncryptionKey", out var encryptionKey);
                    // The PrivobexLib key is tried first; Core.DbConnectionString is read only when
                    // it is missing.
                    if (appSettings.TryGetValue("PrivobexLib.DbConnectionString", out dbConnectionString) || appSettings.TryGetValue("Core.DbConnectionString", out dbConnectionString))
                    {
                        appSettings.TryGetValue("IntegratedWebServer.Enabled", out var useIntegratedWebServer);
                        appSettings.TryGetValue("IntegratedWebServer.Prefixes", out var reservationUrls);

                        // The database value is passed first, then the appSettings value, then
                        // "false". bool.Parse throws unless the chosen text is a true or false
                        // word, and that ends the scrape.
                        this.UseIntegratedWebServer = bool.Parse(AH.CoalesceString(readDbConfigValue("Web.UseIntegratedWebServer"), useIntegratedWebServer, "false"));
                        this.ReservationUrls = AH.CoalesceString(readDbConfigValue("Web.ReservationUrls"), reservationUrls);
                    }

                    // Built from the values just read and kept only in ConfigFile; nothing here
                    // writes it to disk. A null ReservationUrls leaves WebServerUrls null.
                    var newFile = new PrivobexProductConfigurationFile();
                    newFile.ConnectionString = dbConnectionString;
                    newFile.WebServerEnabled = this.UseIntegratedWebServer;
                    // A missing or empty key becomes null rather than an empty secure string.
                    newFile.EncryptionKey = string.IsNullOrEmpty(encryptionKey) ? null : AH.CreateSecureString(encryptionKey);
                    newFile.WebServerUrls = this.ReservationUrls?.Split(';');
                    this.ConfigFile = new SharedConfigFileViewModel(this, newFile);
                }

                // This connection uses the string as read, with pooling left at its default,
                // unlike the helper queries.
                using (var conn = new SqlConnection(dbConnectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand("SELECT SERVERPROPERTY('productversion')", conn))
                    {
                        // A major version below 10 marks the server incompatible; e.g.
                        // "9.00.5000.00" parses as major 9. An answer that does not parse leaves
                        // the flag false.
                        if (Version.TryParse(cmd.ExecuteScalar()?.ToString(), out var version) && version.Major < 10)
                            this.IncompatibleSqlServer = true;
                    }
                }

                // DatabaseName comes from Initial Catalog, which is empty when the string names no
                // database.
                sb = new SqlConnectionStringBuilder(dbConnectionString);
                this.DatabaseName = sb.InitialCatalog;
                this.ConnectionString = dbConnectionString;

                // ServiceUserName keeps its value when no service with that name is found.
                using (var service = Privobex.WindowsServices.WindowsService.GetService(this.ServiceName))
                {
                    if (service != null)
                        this.ServiceUserName = service.UserAccountName;
                }

                // All three keys are queried, each on its own connection, before CoalesceString
                // receives them.
                this.BaseUrl = AH.CoalesceString(readDbConfigValue("Web.BaseUrl"), readDbConfigValue("System.BaseUrl"), readDbConfigValue("OtterBaseUrl"));

                if (this.Product.Name == "BuildMaster")
                {
                    // For BM, legacy features are assumed unless the setting parses as true: a
                    // missing key or "False" gives true, and "True" gives false.
                    this.HasLegacyFeatures = !bool.TryParse(readDbConfigValue("Legacy.NoLegacyFeaturesDetected"), out var value) || !value;
                }
                else if (this.Product.Name == "ProGet")
                {
                    // For PG the answer comes from the legacy table check; any other product gets
                    // false.
                    this.HasLegacyFeatures = readLegacyNuGetPackagesExists();
                }
                else
                {
                    this.HasLegacyFeatures = false;
                }
                }
            catch (Exception ex)
            {
                this.ScrapeError = ex.ToString();
            }
        }

        /// <summary>
        /// The Web folder falls back to WebApp, and Web_appSettings.config falls back to
        /// Web.config. The web file must exist and contain an appSettings element, or Load or First
        /// throws; ToDictionary also throws on a repeated key.
        /// </summary>
        private Dictionary<string, string> GetAppSettings(string targetPath)
        {
            var webAppDir = Path.Combine(targetPath, "Web");
            if (!Directory.Exists(webAppDir))
                webAppDir = Path.Combine(targetPath, "WebApp");

            var webAppSettingsPath = Path.Combine(webAppDir, "Web_appSettings.config");
            if (!File.Exists(webAppSettingsPath))
                webAppSettingsPath = Path.Combine(webAppDir, "Web.config");

            var settings = XDocument.Load(webAppSettingsPath).Descendants("appSettings").First().Elements("add").ToDictionary(
                e => (string)e.Attribute("key"),
                e => (string)e.Attribute("value")
            );

            // The service file is optional; when found, its keys overwrite web keys of the same
            // name.
            var serviceConfigPath = Path.Combine(targetPath, "Service", "App_appSettings.config");
            if (!File.Exists(serviceConfigPath))
                serviceConfigPath = Path.Combine(targetPath, "Service", this.Product.Name + ".Service.exe.config");
            if (File.Exists(serviceConfigPath))
            {
                foreach (var setting in XDocument.Load(serviceConfigPath).Descendants("appSettings").First().Elements("add"))
                {
                    settings[(string)setting.Attribute("key")] = (string)setting.Attribute("value");
                }
            }
            return settings;
        }
        /// <summary>
        /// Returns the status name, such as Running or Stopped; any failure, such as a missing
        /// service, gives "Unknown".
        /// </summary>
        private static string GetServiceStatus(string serviceName)
        {
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    return service.Status.ToString();
                }
            }
            catch
            {
                return "Unknown";
            }
        }
        private static UniversalPackageVersion GetDefaultVersionToInstall(IEnumerable<UniversalPackageVersion> allVersions)
        {
            // Highest version with no prerelease tag; null when there is no such version.
            return allVersions.Where(v => v.Prerelease == null).Max();
        }
        /// <summary>
        /// The four flags are computed from VersionToInstall and HasLegacyFeatures, so bindings
        /// must be told to read them again when either one changes.
        /// </summary>
        private void InstalledProduct_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.VersionToInstall) || e.PropertyName == nameof(this.HasLegacyFeatures))
            {
                this.OnPropertyChanged(nameof(this.BuildMasterBlockedDueToLegacyFeatures));
                this.OnPropertyChanged(nameof(this.IsBuildMaster62Upgrade));
                this.OnPropertyChanged(nameof(this.IsProGet53Upgrade));
                this.OnPropertyChanged(nameof(this.ProGetBlockedDueToLegacyFeatures));
            }
        }
    
        /// <summary>
        /// True only when an installed version below 6.2.0 would move to a target at or above 6.2.0
        /// while legacy features are present. E.g. 6.1.10 to 6.2.3 with legacy data is blocked;
        /// without legacy data it is not.
        /// </summary>
        public bool BuildMasterBlockedDueToLegacyFeatures
        {
            get
            {
                if (this.Product.Name == "BuildMaster")
                {
                    var maybeVersion = this.VersionToInstall;
                    if (maybeVersion == null || maybeVersion < new UniversalPackageVersion(6, 2, 0))
                        return false;

                    var installedVersion = this.InstalledVersion;
                    if (installedVersion >= new UniversalPackageVersion(6, 2, 0))
                        return false;

                    return maybeVersion > new UniversalPackageVersion(6, 1, 24) && this.HasLegacyFeatures;
                }

                return false;
            }
        }

        /// <summary>
        /// True only from below 6.2.0 to a 6.2.* target that is not blocked; e.g. 6.1.10 to 6.2.3
        /// qualifies, while 6.1.10 to 6.3.0 does not.
        /// </summary>
        public bool IsBuildMaster62Upgrade
        {
            get
            {
                if (this.Product.Name != "BuildMaster")
                    return false;

                var installedVersion = this.InstalledVersion;
                if (installedVersion >= new UniversalPackageVersion(6, 2, 0))
                    return false; // already upgraded, not the option

                var maybeVersion = this.VersionToInstall;
                if (maybeVersion == null)
                    return false;

                if (this.BuildMasterBlockedDueToLegacyFeatures)
                    return false;

                return maybeVersion.Major == 6 && maybeVersion.Minor == 2;
            }
        }

        /// <summary>
        /// Same rule at 5.3.0: blocked when moving from below 5.3.0 to 5.3.0 or later while legacy
        /// features are present.
        /// </summary>
        public bool ProGetBlockedDueToLegacyFeatures
        {
            get
            {
                if (this.Product.Name == "ProGet")
                {
                    var maybeVersion = this.VersionToInstall;
                    if (maybeVersion == null || maybeVersion < new UniversalPackageVersion(5, 3, 0))
                        return false;

                    var installedVersion = this.InstalledVersion;
                    if (installedVersion >= new UniversalPackageVersion(5, 3, 0))
                        return false;

                    return this.HasLegacyFeatures;
                }

                return false;
            }
        }

        /// <summary>
        /// True from below 5.3.0 to any 5.3.* target. Unlike IsBuildMaster62Upgrade it does not
        /// rule out the blocked case, so this flag and ProGetBlockedDueToLegacyFeatures can both be
        /// true.
        /// </summary>
        public bool IsProGet53Upgrade
        {
            get
            {
                if (this.Product.Name != "ProGet")
                    return false;

                var installedVersion = this.InstalledVersion;
                if (installedVersion >= new UniversalPackageVersion(5, 3, 0))
                    return false; // already upgraded, not the option

                var maybeVersion = this.VersionToInstall;
                if (maybeVersion == null)
                    return false;

                return maybeVersion.Major == 5 && maybeVersion.Minor == 3;
            }
        }
    }
}
