/*
 * Installs, upgrades and uninstalls products from the package feed folder, and exports packages
 * for offline use. ProductInstaller and ProductUninstaller find a package in ReadFeed's list by
 * name and exact version and run a script from it through RompDeploymentEngine. They then register
 * or unregister the product under PackageGroup while holding the package registry lock, and they
 * return their errors as faulted results instead of throwing. InstallOperation holds the status a
 * page binds to, including simulated progress, and ErrorReport zips a failed result's execution
 * log and exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Romp;
using Privobex.UPack.Packaging;
using TordeLin.Configuration;
using TordeLin.Data;

namespace TordeLin.Installer
{
    /// <summary>
    /// The status of a running install step, as the installing page shows it.
    /// </summary>
    public abstract class InstallOperation : ViewModel
    {
        private string currentOperation;
        private bool indeterminateProgress = true;
        private double progress;
        private CancellationTokenSource fakeProgress;

        public string CurrentOperation
        {
            get => this.currentOperation;
            set => this.SetValue(ref this.currentOperation, value);
        }
        public bool IndeterminateProgress
        {
            get => this.indeterminateProgress;
            set => this.SetValue(ref this.indeterminateProgress, value);
        }
        /// <summary>
        /// Percent done, from 0 to 100.
        /// </summary>
        public double Progress
        {
            get => this.progress;
            set => this.SetValue(ref this.progress, value);
        }

        /// <summary>
        /// Moves the progress towards 100 over the expected duration, slowing down so that it
        /// never reaches it, for a step that reports no progress of its own.
        /// </summary>
        public void StartFakeProgress(TimeSpan expectedDuration)
        {
            this.fakeProgress?.Cancel();
            // Each loop watches the source it was started with. Starting again therefore cancels
            // the old loop, and StopFakeProgress cancels the latest one.
            var cts = this.fakeProgress = new CancellationTokenSource();
            var start = DateTime.UtcNow;
            _ = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    var elapsed = (DateTime.UtcNow - start).TotalSeconds / expectedDuration.TotalSeconds;
                    // Progress follows 100 × (1 − e^(−2t)), with t the elapsed fraction of the
                    // expected duration. At half the duration it is about 63.2 and at the full
                    // duration about 86.5, slowing further after that; it is recomputed every 500
                    // ms.
                    this.Progress = 100 * (1 - Math.Exp(-2 * elapsed));
                    await Task.Delay(500).ConfigureAwait(false);
                }
            });
        }
        /// <summary>
        /// Copies the download and reports its progress; an unknown length leaves the progress
        /// indeterminate.
        /// </summary>
        public async Task DownloadWithProgressAsync(Stream source, Stream target, long length)
        {
            // A length of zero or less marks the progress indeterminate and leaves Progress
            // untouched.
            this.IndeterminateProgress = length <= 0;
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                total += read;
                // Progress is the share copied so far; with a length of 200000, the first
                // 81920-byte read gives 40.96.
                if (length > 0)
                    this.Progress = 100.0 * total / length;
            }
        }
        protected void StopFakeProgress() => this.fakeProgress?.Cancel();
    }

    /// <summary>
    /// Installs a product from the feed: extracts its package, runs the package's install.script
    /// in the deployment engine with the install settings as variables, and registers the
    /// product as installed when that succeeds.
    /// </summary>
    public sealed class ProductInstaller : InstallOperation, IDisposable
    {
        private readonly InstallableProduct product;
        /// <summary>
        /// Each installer extracts into its own folder under the temp directory, named by a new
        /// GUID, and Dispose deletes that folder.
        /// </summary>
        private readonly string workPath = Path.Combine(Path.GetTempPath(), "TordeLin", Guid.NewGuid().ToString("N"));

        public ProductInstaller(InstallableProduct product) => this.product = product ?? throw new ArgumentNullException(nameof(product));

        public async Task<RompExecutionResult> InstallAsync()
        {
            this.CurrentOperation = $"Installing {this.product.Name} {this.product.VersionToInstall}...";
            try
            {
                // A missing match yields the default tuple, whose Path is null, and the next check
                // tests exactly that.
                var package = InstalledApps.ReadFeed(TordeLinConfig.Instance.PackageSource)
                    .FirstOrDefault(p => p.Name.Equals(this.product.Name, StringComparison.OrdinalIgnoreCase) && p.Version == this.product.VersionToInstall);
                if (package.Path == null)
                    throw new FileNotFoundException($"{this.product.Name} {this.product.VersionToInstall} is not in the package feed.");

                ZipFile.ExtractToDirectory(package.Path, this.workPath);
                // The package is a zip archive, and its install.script must sit at the root of it.
                var scriptPath = Path.Combine(this.workPath, "install.script");
                if (!File.Exists(scriptPath))
                    throw new FileNotFoundException("The package has no install.script.", scriptPath);

                // an upgrade keeps the installed product's location and database
                var settings = InstallSettings.Instance;
                // A product that is already an InstalledProduct makes this run an upgrade. Its
                // values win over the settings field by field, and each falls back to the settings
                // when null.
                var installed = this.product as InstalledProduct;
                var targetDirectory = installed?.TargetPath ?? settings.TargetDirectory;
                // Script variables are strings, so the two flags are passed as lowercase true or
                // false.
                var variables = new Dictionary<string, string>
                {
                    ["PackagePath"] = this.workPath,
                    ["TargetDirectory"] = targetDirectory,
                    ["ConnectionString"] = installed?.ConnectionString ?? settings.ConnectionString,
                    ["DatabaseName"] = installed?.DatabaseName ?? settings.DatabaseName,
                    ["UseIIS"] = settings.UseIIS.ToString().ToLowerInvariant(),
                    ["CeipEnabled"] = settings.CeipEnabled.ToString().ToLowerInvariant()
                };

                // the shared configuration, as edited for the upgrade, is written before the script runs
                installed?.ConfigFile?.ToConfigFile().Save(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "SharedConfig", this.product.Name + ".config"));

                // The engine reports no progress here, so the bar is simulated over an expected
                // two minutes and stopped in finally.
                this.StartFakeProgress(TimeSpan.FromMinutes(2));
                var result = await RompDeploymentEngine.ExecuteAsync(this.product.Name, installed != null ? "Upgrade" : "Install", await File.ReadAllTextAsync(scriptPath).ConfigureAwait(false), variables).ConfigureAwait(false);
                // Only a succeeded run is registered, with the installed version and the target
                // directory as its install path, which RefreshAsync then reads back as installed.
                if (result.Succeeded)
                {
                    using var registry = PackageRegistry.GetRegistry(false);
                    await registry.LockAsync().ConfigureAwait(false);
                    await registry.RegisterPackageAsync(new RegisteredPackage { Group = InstalledApps.PackageGroup, Name = this.product.Product.RegistryKeyName, Version = this.product.VersionToInstall.ToString(), InstallPath = targetDirectory }).ConfigureAwait(false);
                    await registry.UnlockAsync().ConfigureAwait(false);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any failure, including a missing package or script, becomes a faulted result
                // with no execution id, so callers read failure from the result instead of
                // catching.
                return new RompExecutionResult(null, Privobex.ExecutionEngine.ExecutionStatus.Fault, ex);
            }
            finally
            {
                this.StopFakeProgress();
            }
        }

        public void Dispose()
        {
            // The temp folder is deleted recursively; an IOException, such as one from a locked
            // file, leaves it in place without failing Dispose.
            this.StopFakeProgress();
            try
            {
                if (Directory.Exists(this.workPath))
                    Directory.Delete(this.workPath, true);
            }
            catch (IOException)
            {
            }
        }
    }
}

namespace TordeLin.Installer
{
    /// <summary>
    /// Uninstalls a product: runs the uninstall.script of its installed version's package, when
    /// the feed has that package and it has the script, then removes the product from the
    /// registry of installed packages.
    /// </summary>
    public sealed class ProductUninstaller : InstallOperation
    {
        private readonly InstallableProduct product;

        public ProductUninstaller(InstallableProduct product) => this.product = product ?? throw new ArgumentNullException(nameof(product));

        public async Task<RompExecutionResult> UninstallAsync()
        {
            this.CurrentOperation = $"Uninstalling {this.product.Name}...";
            // The uninstall script comes from the package of the installed version, not from the
            // newest one.
            var installed = this.product as InstalledProduct;
            // This starting result stands when the feed lacks that package or the package has no
            // uninstall.script, and the registry step then depends on its Succeeded alone.
            var result = new RompExecutionResult(null, Privobex.ExecutionEngine.ExecutionStatus.Normal, null);
            try
            {
                var package = InstalledApps.ReadFeed(TordeLinConfig.Instance.PackageSource)
                    .FirstOrDefault(p => p.Name.Equals(this.product.Name, StringComparison.OrdinalIgnoreCase) && p.Version == installed?.InstalledVersion);
                if (package.Path != null)
                {
                    // The script is read straight from the zip entry, without extracting the
                    // package.
                    using var zip = ZipFile.OpenRead(package.Path);
                    var entry = zip.GetEntry("uninstall.script");
                    if (entry != null)
                    {
                        using var reader = new StreamReader(entry.Open());
                        // Only the location and database values are passed, taken from the
                        // installed product; for other products they are null.
                        var variables = new Dictionary<string, string> { ["TargetDirectory"] = installed?.TargetPath, ["ConnectionString"] = installed?.ConnectionString, ["DatabaseName"] = installed?.DatabaseName };
                        result = await RompDeploymentEngine.ExecuteAsync(this.product.Name, "Uninstall", await reader.ReadToEndAsync().ConfigureAwait(false), variables).ConfigureAwait(false);
                    }
                }

                // A failed script leaves the product registered, so it still shows as installed.
                if (result.Succeeded)
                {
                    using var registry = PackageRegistry.GetRegistry(false);
                    await registry.LockAsync().ConfigureAwait(false);
                    await registry.UnregisterPackageAsync(InstalledApps.PackageGroup, this.product.Product.RegistryKeyName).ConfigureAwait(false);
                    await registry.UnlockAsync().ConfigureAwait(false);
                }

                return result;
            }
            catch (Exception ex)
            {
                // The execution id of a script that already ran is kept, so the error report can
                // still include its log.
                return new RompExecutionResult(result.ExecutionId, Privobex.ExecutionEngine.ExecutionStatus.Fault, ex);
            }
        }
    }

    public static class OfflineInstaller
    {
        /// <summary>
        /// Copies a product's package from the feed into a folder, which an offline machine can
        /// then use as its package source.
        /// </summary>
        public static string CopyPackage(string productName, Privobex.UPack.UniversalPackageVersion version, string targetFolder)
        {
            var package = InstalledApps.ReadFeed(TordeLinConfig.Instance.PackageSource)
                .FirstOrDefault(p => p.Name.Equals(productName, StringComparison.OrdinalIgnoreCase) && p.Version == version);
            // Path is null only when no file matched the product name and the exact version.
            if (package.Path == null)
                throw new FileNotFoundException($"{productName} {version} is not in the package feed.");

            Directory.CreateDirectory(targetFolder);
            // The copy keeps the feed's file name, so the target folder can serve as a feed
            // itself, with ReadFeed parsing the name and version from it. An existing file of that
            // name is overwritten.
            var target = Path.Combine(targetFolder, Path.GetFileName(package.Path));
            File.Copy(package.Path, target, true);
            return target;
        }
    }
}

namespace TordeLin.Data
{
    /// <summary>
    /// What went wrong in an install: the run's log and the exception, saved as a zip file.
    /// </summary>
    public sealed class ErrorReport
    {
        public ErrorReport(RompExecutionResult rompResult) => this.RompResult = rompResult ?? throw new ArgumentNullException(nameof(rompResult));

        public RompExecutionResult RompResult { get; }

        public void WriteToZip(Stream output)
        {
            // leaveOpen is true, so the output stream stays open for the caller after the archive
            // is written.
            using var zip = new ZipArchive(output, ZipArchiveMode.Create, true);
            // Each entry is written only when its part is present, so a result with neither gives
            // an empty archive. The log entry needs an execution id, which the installer's
            // caught-exception result does not have.
            if (this.RompResult.ExecutionId != null)
            {
                using var writer = new StreamWriter(zip.CreateEntry("execution.log").Open());
                RompDeploymentEngine.WriteExecutionLog(this.RompResult.ExecutionId.Value, writer);
            }
            if (this.RompResult.Exception != null)
            {
                using var writer = new StreamWriter(zip.CreateEntry("exception.txt").Open());
                writer.Write(this.RompResult.Exception.ToString());
            }
        }
    }
}
