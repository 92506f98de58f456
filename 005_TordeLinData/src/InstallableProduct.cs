/*
 * Models a product as a choice on the install screens. InstallableProduct pairs a catalogue
 * product with its feed versions, newest first, and a selected version that raises change
 * notifications. WrappedVersion formats a version for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.UPack;

namespace TordeLin.Data
{
    /// <summary>
    /// A catalogue product with the versions the feed offers and the one chosen to install.
    /// </summary>
    public class InstallableProduct : ViewModel
    {
        private UniversalPackageVersion versionToInstall;

        public InstallableProduct(KnownProduct product, UniversalPackageVersion versionToInstall, IEnumerable<UniversalPackageVersion> allVersions)
        {
            this.Product = product ?? throw new ArgumentNullException(nameof(product));
            this.versionToInstall = versionToInstall;
            // A null list is taken as no versions, and the descending sort puts the newest version
            // at index 0.
            this.AllVersions = (allVersions ?? Enumerable.Empty<UniversalPackageVersion>()).OrderByDescending(v => v).ToList();
        }

        public KnownProduct Product { get; }
        public string Name => this.Product.Name;
        public string ServiceName => this.Product.ServiceName;
        public string WebServerServiceName => this.Product.WebServerServiceName;
        public IReadOnlyList<UniversalPackageVersion> AllVersions { get; }
        public UniversalPackageVersion VersionToInstall
        {
            get => this.versionToInstall;
            set => this.SetValue(ref this.versionToInstall, value);
        }

        public override string ToString() => this.Name;
    }

    /// <summary>
    /// A version as the tiles show it.
    /// </summary>
    public sealed class WrappedVersion
    {
        private WrappedVersion(UniversalPackageVersion version) => this.Version = version;

        public UniversalPackageVersion Version { get; }

        /// <summary>
        /// A null version converts to null rather than to a wrapper around null.
        /// </summary>
        public static explicit operator WrappedVersion(UniversalPackageVersion version) => version == null ? null : new WrappedVersion(version);
        /// <summary>
        /// Release versions show as Major.Minor.Patch only, such as 3.2.1; a prerelease such as
        /// 3.2.1-rc1 uses the version's own ToString, so its label shows.
        /// </summary>
        public override string ToString() => this.Version.Prerelease == null ? $"{this.Version.Major}.{this.Version.Minor}.{this.Version.Patch}" : this.Version.ToString();
    }
}
