/*
 * Builds the product lists the hub shows. RefreshAsync reads the package feed folder and the
 * registry of installed packages. It sorts each known product into installed (registered under
 * PackageGroup) or available (unregistered but offered by the feed), then checks the feed for a
 * newer hub. ReadFeed parses packages from file names and is also used by the installers.
 * SystemState separately reads from the Windows registry whether IIS is present and which SQL
 * Server instances exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.UPack;
using Privobex.UPack.Packaging;
using TordeLin.Configuration;

namespace TordeLin.Data
{
    /// <summary>
    /// The products in the package feed and the ones installed on this machine.
    /// </summary>
    public sealed class InstalledApps : ViewModel
    {
        /// <summary>
        /// The package registry group that the hub and its products are installed under.
        /// </summary>
        public const string PackageGroup = "PrivobexReleases";
        private bool loading = true;
        private IReadOnlyList<InstallableProduct> available = Array.Empty<InstallableProduct>();
        private IReadOnlyList<InstalledProduct> installed = Array.Empty<InstalledProduct>();
        private bool hubUpdateAvailable;

        public static InstalledApps Instance { get; } = new InstalledApps();

        public bool Loading
        {
            get => this.loading;
            set => this.SetValue(ref this.loading, value);
        }
        /// <summary>
        /// Products that the feed offers and that are not installed.
        /// </summary>
        public IReadOnlyList<InstallableProduct> Available
        {
            get => this.available;
            private set => this.SetValue(ref this.available, value);
        }
        public IReadOnlyList<InstalledProduct> Installed
        {
            get => this.installed;
            // Setting Installed also notifies AnyInstalled, which is computed from it.
            private set => this.SetValueWithDependents(ref this.installed, value, nameof(this.Installed), nameof(this.AnyInstalled));
        }
        public bool AnyInstalled => this.Installed.Count > 0;
        public bool HubUpdateAvailable
        {
            get => this.hubUpdateAvailable;
            private set => this.SetValue(ref this.hubUpdateAvailable, value);
        }

        public async Task RefreshAsync(UniversalPackageVersion hubVersion)
        {
            // Loading is reset in finally, so a failing feed or registry read still ends the
            // loading state.
            this.Loading = true;
            try
            {
                var feed = await Task.Run(() => ReadFeed(TordeLinConfig.Instance.PackageSource)).ConfigureAwait(false);
                IReadOnlyList<RegisteredPackage> registered;
                using (var registry = PackageRegistry.GetRegistry(false))
                {
                    // The installed list is read while holding the registry lock, the same lock
                    // the installer and uninstaller take when they write to it.
                    await registry.LockAsync().ConfigureAwait(false);
                    registered = await registry.GetInstalledPackagesAsync().ConfigureAwait(false);
                    await registry.UnlockAsync().ConfigureAwait(false);
                }

                var available = new List<InstallableProduct>();
                var installed = new List<InstalledProduct>();
                // Only products in KnownProduct.AllProducts are considered. Feed packages are
                // matched to them by name, ignoring case, and registrations by group and
                // RegistryKeyName.
                foreach (var product in KnownProduct.AllProducts)
                {
                    var versions = feed.Where(p => p.Name.Equals(product.Name, StringComparison.OrdinalIgnoreCase)).Select(p => p.Version).ToList();
                    var registration = registered.FirstOrDefault(p => string.Equals(p.Group, PackageGroup, StringComparison.OrdinalIgnoreCase) && string.Equals(p.Name, product.RegistryKeyName, StringComparison.OrdinalIgnoreCase));
                    // A registered product counts as installed even when the feed has none of its
                    // versions, and an unregistered one is listed only when the feed has a
                    // version. The default pick is the highest release version, or the highest
                    // version when all are prereleases. With 1.0.0, 1.1.0 and 1.2.0-rc1 it is
                    // 1.1.0; with only 2.0.0-beta it is 2.0.0-beta.
                    if (registration != null)
                        installed.Add(await Task.Run(() => new InstalledProduct(product, UniversalPackageVersion.Parse(registration.Version), versions, registration.InstallPath)).ConfigureAwait(false));
                    else if (versions.Count > 0)
                        available.Add(new InstallableProduct(product, versions.Where(v => v.Prerelease == null).DefaultIfEmpty(versions.Max()).Max(), versions));
                }

                this.Available = available;
                this.Installed = installed;
                // A null hub version means no update. Otherwise, any DesktopHub package in the
                // feed newer than it sets the flag.
                this.HubUpdateAvailable = hubVersion != null && feed.Any(p => p.Name.Equals("DesktopHub", StringComparison.OrdinalIgnoreCase) && p.Version > hubVersion);
            }
            finally
            {
                this.Loading = false;
            }
        }

        /// <summary>
        /// The packages in the feed folder, named name-version.upack; no feed gives no packages.
        /// </summary>
        public static IReadOnlyList<(string Name, UniversalPackageVersion Version, string Path)> ReadFeed(string packageSource)
        {
            if (string.IsNullOrWhiteSpace(packageSource) || !Directory.Exists(packageSource))
                return Array.Empty<(string, UniversalPackageVersion, string)>();

            var packages = new List<(string, UniversalPackageVersion, string)>();
            foreach (var file in Directory.EnumerateFiles(packageSource, "*.upack"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // The name ends at the first dash, so the version keeps its own dashes:
                // Reporter-1.0.0-rc1.upack gives Reporter and 1.0.0-rc1. A file is skipped when it
                // has no dash, starts with one, or has text after the dash that is not a version,
                // so Foo-Bar-1.0.0.upack is skipped.
                var dash = name.IndexOf('-');
                if (dash > 0 && TryParse(name[(dash + 1)..], out var version))
                    packages.Add((name[..dash], version, file));
            }

            return packages;
        }

        private static bool TryParse(string s, out UniversalPackageVersion version)
        {
            // Only a FormatException means the text is not a version; any other exception from
            // Parse propagates.
            try
            {
                version = UniversalPackageVersion.Parse(s);
                return true;
            }
            catch (FormatException)
            {
                version = null;
                return false;
            }
        }
    }

    /// <summary>
    /// What this machine offers for an install: IIS and the local SQL Server instances.
    /// </summary>
    public sealed class SystemState : ViewModel
    {
        private bool hasIIS;
        private IReadOnlyList<string> sqlServers = Array.Empty<string>();

        public static SystemState Instance { get; } = new SystemState();

        public bool HasIIS
        {
            get => this.hasIIS;
            private set => this.SetValue(ref this.hasIIS, value);
        }
        /// <summary>
        /// Local instance names such as MSSQLSERVER or SQLEXPRESS.
        /// </summary>
        public IReadOnlyList<string> SqlServers
        {
            get => this.sqlServers;
            private set => this.SetValue(ref this.sqlServers, value);
        }

        /// <summary>
        /// Reads whether IIS is installed and, with refreshSqlServers, the SQL Server instances;
        /// a machine without Windows has neither.
        /// </summary>
        public Task RefreshAsync(bool refreshSqlServers) => Task.Run(() =>
        {
            // Off Windows the properties keep their current values, which start as false and an
            // empty list.
            if (!OperatingSystem.IsWindows())
                return;

            // IIS counts as installed when the InetStp key exists and has a MajorVersion value.
            using (var iis = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
                this.HasIIS = iis?.GetValue("MajorVersion") != null;

            // Without refreshSqlServers, the previous instance list is kept.
            if (refreshSqlServers)
            {
                using var instances = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                // Each value name under the key is one instance name, and a missing key gives an
                // empty list.
                this.SqlServers = instances?.GetValueNames() ?? Array.Empty<string>();
            }
        });
    }
}
