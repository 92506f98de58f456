/*
 * STAND-IN for the maker's package library (Privobex.UPack), which no registry serves: package
 * versions, and the registry of installed packages read from a local JSON file.
 */
using System.Text.Json;

namespace Privobex.UPack
{
    /// <summary>
    /// A semantic version: Major.Minor.Patch, an optional -prerelease part (null for a stable
    /// version) and optional +build metadata, which does not count when comparing.
    /// </summary>
    public sealed class UniversalPackageVersion : IComparable<UniversalPackageVersion>, IComparable, IEquatable<UniversalPackageVersion>
    {
        public UniversalPackageVersion(int major, int minor, int patch, string prerelease = null, string build = null)
        {
            this.Major = major;
            this.Minor = minor;
            this.Patch = patch;
            this.Prerelease = string.IsNullOrEmpty(prerelease) ? null : prerelease;
            this.Build = string.IsNullOrEmpty(build) ? null : build;
        }

        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }
        public string Prerelease { get; }
        public string Build { get; }

        public static UniversalPackageVersion Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                throw new ArgumentNullException(nameof(s));

            var rest = s.Trim();
            string build = null, prerelease = null;
            var plus = rest.IndexOf('+');
            if (plus >= 0)
            {
                build = rest[(plus + 1)..];
                rest = rest[..plus];
            }
            var dash = rest.IndexOf('-');
            if (dash >= 0)
            {
                prerelease = rest[(dash + 1)..];
                rest = rest[..dash];
            }

            var parts = rest.Split('.');
            if (parts.Length != 3 || !parts.All(p => int.TryParse(p, out var n) && n >= 0))
                throw new FormatException($"Invalid package version: {s}");

            return new UniversalPackageVersion(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), prerelease, build);
        }

        public int CompareTo(UniversalPackageVersion other)
        {
            if (other is null)
                return 1;

            int c = this.Major.CompareTo(other.Major);
            if (c == 0) c = this.Minor.CompareTo(other.Minor);
            if (c == 0) c = this.Patch.CompareTo(other.Patch);
            if (c != 0)
                return c;

            // a stable version ranks above any prerelease of the same number
            if (this.Prerelease == null || other.Prerelease == null)
                return (this.Prerelease == null ? 1 : 0) - (other.Prerelease == null ? 1 : 0);

            var a = this.Prerelease.Split('.');
            var b = other.Prerelease.Split('.');
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                bool aNum = int.TryParse(a[i], out var an), bNum = int.TryParse(b[i], out var bn);
                c = aNum && bNum ? an.CompareTo(bn) : aNum ? -1 : bNum ? 1 : string.CompareOrdinal(a[i], b[i]);
                if (c != 0)
                    return c;
            }

            return a.Length.CompareTo(b.Length);
        }
        int IComparable.CompareTo(object obj) => this.CompareTo(obj as UniversalPackageVersion);
        public bool Equals(UniversalPackageVersion other) => this.CompareTo(other) == 0;
        public override bool Equals(object obj) => this.Equals(obj as UniversalPackageVersion);
        public override int GetHashCode() => HashCode.Combine(this.Major, this.Minor, this.Patch, this.Prerelease);
        public override string ToString() => $"{this.Major}.{this.Minor}.{this.Patch}" + (this.Prerelease != null ? "-" + this.Prerelease : "") + (this.Build != null ? "+" + this.Build : "");

        public static bool operator ==(UniversalPackageVersion a, UniversalPackageVersion b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(UniversalPackageVersion a, UniversalPackageVersion b) => !(a == b);
        public static bool operator <(UniversalPackageVersion a, UniversalPackageVersion b) => Compare(a, b) < 0;
        public static bool operator >(UniversalPackageVersion a, UniversalPackageVersion b) => Compare(a, b) > 0;
        public static bool operator <=(UniversalPackageVersion a, UniversalPackageVersion b) => Compare(a, b) <= 0;
        public static bool operator >=(UniversalPackageVersion a, UniversalPackageVersion b) => Compare(a, b) >= 0;
        private static int Compare(UniversalPackageVersion a, UniversalPackageVersion b) => a is null ? (b is null ? 0 : -1) : a.CompareTo(b);
    }
}

namespace Privobex.UPack.Packaging
{
    public sealed class RegisteredPackage
    {
        public string Group { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string InstallPath { get; set; }
    }

    /// <summary>
    /// The installed packages of this machine (or user), kept in installedPackages.json in the
    /// folder that the UPACK_REGISTRY setting names, by default the machine's or the user's
    /// application data under upack.
    /// </summary>
    public sealed class PackageRegistry : IDisposable
    {
        private readonly string path;
        private FileStream lockFile;

        private PackageRegistry(string path) => this.path = path;

        public static PackageRegistry GetRegistry(bool openUserRegistry)
        {
            var root = Environment.GetEnvironmentVariable("UPACK_REGISTRY")
                ?? Path.Combine(Environment.GetFolderPath(openUserRegistry ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.CommonApplicationData), "upack");
            return new PackageRegistry(root);
        }

        public async Task LockAsync()
        {
            Directory.CreateDirectory(this.path);
            for (int i = 0; ; i++)
            {
                try
                {
                    this.lockFile = new FileStream(Path.Combine(this.path, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return;
                }
                catch (IOException) when (i < 100)
                {
                    await Task.Delay(100).ConfigureAwait(false);
                }
            }
        }
        public Task UnlockAsync()
        {
            this.lockFile?.Dispose();
            this.lockFile = null;
            return Task.CompletedTask;
        }
        public async Task<IReadOnlyList<RegisteredPackage>> GetInstalledPackagesAsync()
        {
            var file = Path.Combine(this.path, "installedPackages.json");
            if (!File.Exists(file))
                return Array.Empty<RegisteredPackage>();

            using var stream = File.OpenRead(file);
            return await JsonSerializer.DeserializeAsync<List<RegisteredPackage>>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }).ConfigureAwait(false)
                ?? new List<RegisteredPackage>();
        }

        /// <summary>
        /// Records an installed package, replacing an earlier entry with the same group and name;
        /// call it while the registry is locked.
        /// </summary>
        public async Task RegisterPackageAsync(RegisteredPackage package)
        {
            var packages = (await this.GetInstalledPackagesAsync().ConfigureAwait(false))
                .Where(p => !string.Equals(p.Group, package.Group, StringComparison.OrdinalIgnoreCase) || !string.Equals(p.Name, package.Name, StringComparison.OrdinalIgnoreCase))
                .Append(package).ToList();
            await File.WriteAllTextAsync(Path.Combine(this.path, "installedPackages.json"), JsonSerializer.Serialize(packages)).ConfigureAwait(false);
        }

        public async Task UnregisterPackageAsync(string group, string name)
        {
            var packages = (await this.GetInstalledPackagesAsync().ConfigureAwait(false))
                .Where(p => !string.Equals(p.Group, group, StringComparison.OrdinalIgnoreCase) || !string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            await File.WriteAllTextAsync(Path.Combine(this.path, "installedPackages.json"), JsonSerializer.Serialize(packages)).ConfigureAwait(false);
        }

        public void Dispose() => this.UnlockAsync();
    }
}
