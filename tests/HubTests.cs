/*
 * Exercises the installer hub against temporary directories: version ordering, validation of
 * install settings and shared configuration, upgrade rules for installed products, saving and
 * loading the hub config, and installing, failing, repairing and uninstalling packages from a
 * local feed. The static constructor points the hub config, package registry and execution store
 * at one temp directory, which every test in the class then shares. The feed tests build packages
 * on the fly as zip files that hold one install script. They point the hub's package source at
 * that feed and call RefreshAsync again after each install or uninstall before reading the
 * Installed and Available lists.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Romp;
using Privobex.UPack;
using TordeLin.Configuration;
using TordeLin.Data;
using TordeLin.Installer;
using Xunit;

namespace Privobex.Tests
{
    public sealed class HubTests
    {
        /// <summary>
        /// Static, so it is created once and shared by every test in the class.
        /// </summary>
        private static readonly string Root = Directory.CreateTempSubdirectory("hub").FullName;

        /// <summary>
        /// A static constructor runs before any test in this class reaches a member of the class,
        /// so the variables are set before the tests touch the hub types.
        /// </summary>
        static HubTests()
        {
            // the hub's settings, package registry and execution store all live under Root
            Environment.SetEnvironmentVariable("TORDELIN_CONFIG", Path.Combine(Root, "config.json"));
            Environment.SetEnvironmentVariable("UPACK_REGISTRY", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("ROMP_DATA", Path.Combine(Root, "executions"));
        }

        /// <summary>
        /// Shorthand parser. A string without three numeric parts, such as 6.2 below, throws
        /// FormatException.
        /// </summary>
        private static UniversalPackageVersion V(string s) => UniversalPackageVersion.Parse(s);

        [Fact]
        public void VersionsOrderAsTheHubCompares()
        {
            Assert.True(V("7.0.0") > V("6.2.0"));
            // A prerelease tag sorts below the release it belongs to.
            Assert.True(V("6.2.0-rc.2") < V("6.2.0"));
            // Numeric prerelease identifiers compare as numbers, so rc.2 is below rc.10, although
            // plain string order would put rc.10 first.
            Assert.True(V("6.2.0-rc.2") < V("6.2.0-rc.10"));
            // Build metadata after the plus sign is ignored for equality.
            Assert.True(V("6.2.0+build") == V("6.2.0"));
            // Max picks 6.2.1: 6.2.0-beta sorts below 6.2.0, and both sort below 6.2.1.
            Assert.Equal(V("6.2.1"), new[] { V("6.2.0"), V("6.2.1"), V("6.2.0-beta") }.Max());
            Assert.Throws<FormatException>(() => V("6.2"));
        }

        [Fact]
        public void InstallSettingsAndSharedConfigAreValidated()
        {
            // A shared singleton, so the values set here stay in place for the feed tests, which
            // later set TargetDirectory on the same instance.
            var settings = InstallSettings.Instance;
            // Validation is read through IDataErrorInfo. The indexer returns the error text for
            // the named property, and an empty string when that property is valid.
            var errors = (IDataErrorInfo)settings;
            // The flag is turned off first so the connection string set next is kept as entered.
            // Turning it back on below replaces the string with a generated local one.
            settings.InstallSqlExpress = false;
            // An unrecognized key makes the connection string invalid, while a string of known
            // keys gives no error.
            settings.ConnectionString = "Data Source=db; Nonsense Key=1";
            Assert.NotEmpty(errors[nameof(settings.ConnectionString)]);
            settings.ConnectionString = "Data Source=db; Integrated Security=True";
            Assert.Empty(errors[nameof(settings.ConnectionString)]);
            // A null name is reported as invalid characters. A name of letters, digits and an
            // underscore passes.
            settings.DatabaseName = null;
            Assert.Equal("Invalid characters in database name.", errors[nameof(settings.DatabaseName)]);
            settings.DatabaseName = "Build_Db1";
            Assert.Empty(errors[nameof(settings.DatabaseName)]);

            var changed = new System.Collections.Generic.List<string>();
            // Records PropertyChanged so the test can show that turning the flag back on also
            // raises a change for ConnectionString, which it rewrites to a local instance.
            settings.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            settings.InstallSqlExpress = true;
            Assert.Contains(nameof(settings.ConnectionString), changed);
            Assert.Contains(@"localhost\Privobex", settings.ConnectionString);

            // Constructed with null and given three bad values at once: an empty connection
            // string, a three-character key, and a URL list whose second entry is not http. Each
            // property reports its own error.
            var config = new SharedConfigFileViewModel(null) { ConnectionString = "", EncryptionKey = "xyz", WebServerUrls = "http://host:8624/;ftp://x" };
            var configErrors = (IDataErrorInfo)config;
            Assert.NotEmpty(configErrors[nameof(config.ConnectionString)]);
            Assert.NotEmpty(configErrors[nameof(config.EncryptionKey)]);
            Assert.NotEmpty(configErrors[nameof(config.WebServerUrls)]);
            config.ConnectionString = "Data Source=db";
            // The URL list is still invalid at this point, so the non-empty combined Error does
            // not single out the key. Error becomes empty only once the key is 32 uppercase hex
            // characters and every URL uses http or https.
            config.EncryptionKey = new string('a', 31) + "g";
            Assert.NotEmpty(config.Error);
            config.EncryptionKey = new string('A', 32);
            config.WebServerUrls = "http://host:8624/;https://other:443";
            Assert.Empty(config.Error);
        }

        [Fact]
        public void InstalledProductUpgradeRules()
        {
            // Products are found by their two-letter code in the fixed catalog. Single throws if a
            // code is missing or appears twice.
            var bm = KnownProduct.AllProducts.Single(p => p.Code == "BM");
            var pg = KnownProduct.AllProducts.Single(p => p.Code == "PG");
            // Installed at 6.1.5 with four feed versions. The default target skips the 7.1.0-beta
            // prerelease and takes 7.0.0, the highest release, so an upgrade is offered.
            var product = new InstalledProduct(bm, V("6.1.5"), new[] { V("6.1.5"), V("6.2.1"), V("7.0.0"), V("7.1.0-beta") }, null);
            Assert.Equal(V("7.0.0"), product.VersionToInstall);
            Assert.True(product.UpgradeAvailable);
            Assert.Equal("Upgrade", product.UpgradeButtonText);

            // With legacy features, the BM product is blocked from 7.0.0 and is still blocked
            // after the target drops to 6.2.1. Only once the flag is cleared does 6.2.1 count as
            // the 6.2 upgrade step.
            product.HasLegacyFeatures = true;
            Assert.True(product.BuildMasterBlockedDueToLegacyFeatures);
            product.VersionToInstall = V("6.2.1");
            Assert.True(product.BuildMasterBlockedDueToLegacyFeatures);
            product.HasLegacyFeatures = false;
            Assert.True(product.IsBuildMaster62Upgrade);

            // Installed at the newest feed version: no upgrade is offered, the button reads
            // Downgrade, no versions are listed as installable, and legacy features do not block
            // it. The next assertion shows that the same flag does block a move from 5.2.0 to
            // 6.0.0.
            var newer = new InstalledProduct(pg, V("7.0.0"), new[] { V("5.3.0"), V("7.0.0") }, null) { HasLegacyFeatures = true };
            Assert.False(newer.UpgradeAvailable);
            Assert.Equal("Downgrade", newer.UpgradeButtonText);
            Assert.False(newer.ProGetBlockedDueToLegacyFeatures);
            Assert.Empty(newer.InstallableVersions);
            Assert.True(new InstalledProduct(pg, V("5.2.0"), new[] { V("6.0.0") }, null) { HasLegacyFeatures = true }.ProGetBlockedDueToLegacyFeatures);

            // When the only candidate is a prerelease, no version is chosen and VersionToInstall
            // is null.
            var none = new InstalledProduct(pg, V("5.2.0"), new[] { V("5.3.0-rc") }, null);
            Assert.Null(none.VersionToInstall);
        }

        [Fact]
        public void ConfigIsSavedAndLoaded()
        {
            // A different path from the one the environment variable names, so the first load
            // finds no saved values and Culture is null.
            var path = Path.Combine(Root, "other", "config.json");
            var config = TordeLinConfig.Load(path);
            Assert.Null(config.Culture);
            config.Culture = "de-DE";
            config.PackageSource = "/feed";
            // The proxy address is nested in the config and is saved along with it.
            config.Proxy.Address = "http://proxy:8080";
            config.Save();

            var loaded = TordeLinConfig.Load(path);
            Assert.Equal("de-DE", loaded.Culture);
            Assert.Equal("/feed", loaded.PackageSource);
            // Apply accepts a well-formed proxy URI. An unparseable address is accepted on
            // assignment and only throws UriFormatException when applied.
            loaded.Proxy.Apply();
            loaded.Proxy.Address = "not a url";
            Assert.Throws<UriFormatException>(() => loaded.Proxy.Apply());
        }

        [Fact]
        public async Task InstallsFromTheLocalFeedAndReportsFailures()
        {
            // The feed holds two packages, named as name-version.upack, plus one file that is not
            // a package.
            var feed = Path.Combine(Root, "feed");
            Directory.CreateDirectory(feed);
            // This script expands $TargetDirectory and a locally set variable, so its log covers
            // both kinds of variable. The second package calls an operation that does not exist,
            // which forces a failed install.
            WritePackage(Path.Combine(feed, "ProGet-6.0.1.upack"), "Log-Information Installing to $TargetDirectory;\nset $x = done;\nLog-Information $x;");
            WritePackage(Path.Combine(feed, "Otter-3.0.0.upack"), "Log-Information starting;\nEnsure-Thing (Name: x);");
            // The feed scan must skip this text file; only the two packages show up as available.
            File.WriteAllText(Path.Combine(feed, "readme.txt"), "not a package");
            // A shared singleton setting; the upgrade test points the same setting at its own
            // feed.
            TordeLinConfig.Instance.PackageSource = feed;

            await InstalledApps.Instance.RefreshAsync(V("1.0.0"));
            Assert.False(InstalledApps.Instance.AnyInstalled);
            Assert.Equal(new[] { "ProGet", "Otter" }, InstalledApps.Instance.Available.Select(p => p.Name));

            // This is the value $TargetDirectory expands to in the script, as the log assertion
            // below checks.
            InstallSettings.Instance.TargetDirectory = Path.Combine(Root, "target");
            // One installer per install, disposed afterwards. First() is the package listed first
            // as available.
            using (var installer = new ProductInstaller(InstalledApps.Instance.Available.First()))
            {
                var result = await installer.InstallAsync();
                Assert.True(result.Succeeded);
                var log = new StringWriter();
                // ExecutionId is nullable and is set for this run. The log read back from the
                // execution store prefixes each line with its level, such as INFO:.
                RompDeploymentEngine.WriteExecutionLog(result.ExecutionId.Value, log);
                Assert.Contains("INFO: Installing to " + Path.Combine(Root, "target"), log.ToString());
                Assert.Contains("INFO: done", log.ToString());
            }

            // After the refresh, the installed package leaves Available, so First() in the next
            // block yields the package whose script fails.
            await InstalledApps.Instance.RefreshAsync(V("1.0.0"));
            var installed = Assert.Single(InstalledApps.Instance.Installed);
            Assert.Equal(V("6.0.1"), installed.InstalledVersion);
            Assert.Equal("Otter", Assert.Single(InstalledApps.Instance.Available).Name);
            // CopyPackage returns the path of the copied file for a version that is in the feed,
            // and throws FileNotFoundException for one that is not.
            Assert.True(File.Exists(OfflineInstaller.CopyPackage("ProGet", V("6.0.1"), Path.Combine(Root, "offline"))));
            Assert.Throws<FileNotFoundException>(() => OfflineInstaller.CopyPackage("ProGet", V("9.0.0"), Path.Combine(Root, "offline")));

            using (var installer = new ProductInstaller(InstalledApps.Instance.Available.First()))
            {
                var result = await installer.InstallAsync();
                Assert.False(result.Succeeded);
                var zip = new MemoryStream();
                // The error report is written as a zip whose execution.log entry holds the lines
                // logged before the failing operation plus the ERROR line for it.
                new ErrorReport(result).WriteToZip(zip);
                // Reopened over a fresh copy of the bytes, so reading starts at position zero
                // instead of where writing stopped.
                using var archive = new ZipArchive(new MemoryStream(zip.ToArray()));
                var log = new StreamReader(archive.GetEntry("execution.log").Open()).ReadToEnd();
                Assert.Contains("INFO: starting", log);
                Assert.Contains("ERROR: The operation Ensure-Thing is not available", log);
            }

            // Uninstalls the product captured after the earlier refresh; the final refresh
            // confirms nothing is left installed.
            Assert.True((await new ProductUninstaller(installed).UninstallAsync()).Succeeded);
            await InstalledApps.Instance.RefreshAsync(V("1.0.0"));
            Assert.False(InstalledApps.Instance.AnyInstalled);
        }

        [Fact]
        public async Task UpgradeSavesTheEditedSharedConfigAndRepairKeepsTheVersion()
        {
            // A separate feed with two versions of one product, so the test can install 7.0.0 and
            // then upgrade to 7.0.1.
            var feed = Path.Combine(Root, "upgrade-feed");
            Directory.CreateDirectory(feed);
            WritePackage(Path.Combine(feed, "BuildMaster-7.0.0.upack"), "Log-Information installed;");
            WritePackage(Path.Combine(feed, "BuildMaster-7.0.1.upack"), "Log-Information upgraded;");
            TordeLinConfig.Instance.PackageSource = feed;
            // The shared config sits under the machine-wide application data folder, outside Root.
            // It is written up front and deleted in finally.
            var sharedConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "SharedConfig", "BuildMaster.config");
            // The short connect timeout limits how long any connection attempt made during install
            // can take.
            new Privobex.Configuration.PrivobexProductConfigurationFile { ConnectionString = "Data Source=localhost,1;Connect Timeout=1" }.Save(sharedConfig);
            try
            {
                await InstalledApps.Instance.RefreshAsync(V("1.0.0"));
                var available = Assert.Single(InstalledApps.Instance.Available);
                // Pins the older version; by the default rule the highest release would be picked.
                available.VersionToInstall = V("7.0.0");
                InstallSettings.Instance.TargetDirectory = Path.Combine(Root, "bm");
                using (var installer = new ProductInstaller(available))
                    Assert.True((await installer.InstallAsync()).Succeeded);

                await InstalledApps.Instance.RefreshAsync(V("1.0.0"));
                var installed = Assert.Single(InstalledApps.Instance.Installed);
                // Edits made to the installed product's ConfigFile before the upgrade must be
                // saved to the shared file by the installer, as the reload below checks. The two
                // URLs, given as one semicolon-separated string, come back as a list.
                installed.ConfigFile.ConnectionString = "Data Source=localhost,1;Initial Catalog=BuildMaster;Connect Timeout=1";
                installed.ConfigFile.WebServerUrls = "http://*:8622/;http://*:8623/";
                installed.VersionToInstall = V("7.0.1");
                using (var installer = new ProductInstaller(installed))
                    Assert.True((await installer.InstallAsync()).Succeeded);
                var saved = Privobex.Configuration.PrivobexProductConfigurationFile.Load(sharedConfig);
                Assert.Equal("Data Source=localhost,1;Initial Catalog=BuildMaster;Connect Timeout=1", saved.ConnectionString);
                Assert.Equal(new[] { "http://*:8622/", "http://*:8623/" }, saved.WebServerUrls);

                // a repair installs the installed version again
                await InstalledApps.Instance.RefreshAsync(V("1.0.0"));
                // After the refresh, the edited connection string is read back from the shared
                // file.
                installed = Assert.Single(InstalledApps.Instance.Installed);
                Assert.Equal("Data Source=localhost,1;Initial Catalog=BuildMaster;Connect Timeout=1", installed.ConfigFile.ConnectionString);
                // The install succeeds, and after a refresh the reported version is still 7.0.1.
                installed.VersionToInstall = installed.InstalledVersion;
                using (var installer = new ProductInstaller(installed))
                    Assert.True((await installer.InstallAsync()).Succeeded);
                await InstalledApps.Instance.RefreshAsync(V("1.0.0"));
                Assert.Equal(V("7.0.1"), Assert.Single(InstalledApps.Instance.Installed).InstalledVersion);
                Assert.True((await new ProductUninstaller(installed).UninstallAsync()).Succeeded);
            }
            finally
            {
                // Runs even when an assertion fails, because this file lies outside the temp
                // directory.
                File.Delete(sharedConfig);
            }
        }

        /// <summary>
        /// Builds a minimal package: a zip with one entry, install.script, that holds the given
        /// text. The writer is declared after the archive, so it is disposed first and flushes the
        /// entry before the archive is finished.
        /// </summary>
        private static void WritePackage(string path, string script)
        {
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using var writer = new StreamWriter(zip.CreateEntry("install.script").Open());
            writer.Write(script);
        }
    }
}
