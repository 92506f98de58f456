/*
 * Sets up process-wide state before the first window opens. Startup enables TLS 1.1 and 1.2 and
 * applies the configured proxy. A named mutex then allows only one running instance. Finally, an
 * optional configured culture is applied to threads and to WPF element language. Version is
 * derived from the installed DesktopHub package in the package registry, and falls back to the
 * assembly version when that lookup fails or finds nothing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using TordeLin.Configuration;
using Privobex.UPack;
using Privobex.UPack.Packaging;

namespace TordeLin
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Both factories run the same registry lookup; the synchronous one blocks on the async
        /// method so that Version can be read from non-async code.
        /// </summary>
        private static readonly LazyAsync<UniversalPackageVersion> hubVersion = new LazyAsync<UniversalPackageVersion>(() => GetInstalledVersionAsync().GetAwaiter().GetResult(), GetInstalledVersionAsync);
        /// <summary>
        /// Held in a static field so the mutex object stays referenced while the process runs.
        /// </summary>
        private static Mutex singleInstanceMutex;

        public static UniversalPackageVersion Version => hubVersion.Value;

        protected override void OnStartup(StartupEventArgs e)
        {
            // OR-ing adds TLS 1.1 and 1.2 to whatever protocols are already enabled, without
            // removing any.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            try
            {
                TordeLinConfig.Instance.Proxy.Apply();
            }
            catch
            {
                // A bad proxy setting does not stop startup; the user is told and the app
                // continues.
                MessageBox.Show("Error applying proxy configuration. A proxy setting may be invalid.", "TordeLin", MessageBoxButton.OK);
            }

            bool isNewInstance = false;
            // The mutex is requested as initially owned. isNewInstance is false when another
            // process already created a mutex with this name, so a second launch shuts down before
            // base.OnStartup runs.
            singleInstanceMutex = new Mutex(true, "PrivobexDesktopHub", out isNewInstance);
            if (!isNewInstance)
            {
                this.Shutdown();
                return;
            }

            // A null Culture means the system culture is kept and nothing below runs.
            var culture = TordeLinConfig.Instance.Culture != null ? CultureInfo.GetCultureInfo(TordeLinConfig.Instance.Culture) : null;
            if (culture != null)
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
                CultureInfo.DefaultThreadCurrentCulture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = culture;
                // WPF elements default to an en-US language regardless of thread culture, so this
                // override is needed for XAML formatting and bindings to use the chosen culture.
                System.Windows.FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(System.Windows.FrameworkElement),
                    new System.Windows.FrameworkPropertyMetadata(
                        System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
            }

            base.OnStartup(e);
        }

        private static async Task<UniversalPackageVersion> GetInstalledVersionAsync()
        {
            try
            {
                using (var registry = PackageRegistry.GetRegistry(false))
                {
                    // The registry is locked only around reading the installed package list.
                    await registry.LockAsync().ConfigureAwait(false);
                    var installedPackages = await registry.GetInstalledPackagesAsync().ConfigureAwait(false);
                    var hubPackage = installedPackages.FirstOrDefault(p => string.Equals(p.Group, "PrivobexReleases", StringComparison.OrdinalIgnoreCase) && string.Equals(p.Name, "DesktopHub", StringComparison.OrdinalIgnoreCase));
                    await registry.UnlockAsync().ConfigureAwait(false);

                    // A missing package or blank version falls through to the assembly-version
                    // fallback.
                    if (!string.IsNullOrWhiteSpace(hubPackage?.Version))
                        return UniversalPackageVersion.Parse(hubPackage.Version);
                }
            }
            catch { }

            return UniversalPackageVersion.Parse(typeof(App).Assembly.GetName().Version.ToString(3));
        }
    }
}
