/*
 * Handles the product list page. Each button handler reads the product from the clicked element's
 * DataContext, stores it in the shared InstallSettings and moves to the matching page. On
 * initialization it refreshes the installed apps. Once per process, and only when nothing is
 * installed, it uses a --product= command-line argument to go straight to installing that product.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using TordeLin.Data;
using TordeLin.Pages.Offline;
using TordeLin.Properties;

namespace TordeLin.Pages
{
    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage
    {
        /// <summary>
        /// Captures everything after "--product=", ignoring case. For example, "--product=Foo"
        /// yields "Foo". An empty value does not match because of ".+".
        /// </summary>
        private static readonly Regex ProductArgRegex = new Regex(@"^--product=(?<1>.+)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);
        /// <summary>
        /// Static, so it keeps its value when the page is created again. It is set only when a
        /// matching product is found, so later visits to this page do not repeat the shortcut.
        /// </summary>
        private static bool processedArgs;

        public MainPage()
        {
            InitializeComponent();
        }

        protected override async void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            await InstalledApps.Instance.RefreshAsync(App.Version);

            if (!processedArgs && !InstalledApps.Instance.AnyInstalled)
            {
                // Skip(1) drops the executable path. The first matching argument wins, and the
                // result is null when none match.
                var productName = (
                    from a in Environment.GetCommandLineArgs().Skip(1).Select(a => new { Value = a, Match = MainPage.ProductArgRegex.Match(a) })
                    where a.Match.Success
                    select a.Match.Groups[1].Value
                ).FirstOrDefault();

                // If no available product has this name, processedArgs stays false and the check
                // runs again the next time the page initializes.
                var product = InstalledApps.Instance.Available.FirstOrDefault(p => string.Equals(p.Name, productName, StringComparison.OrdinalIgnoreCase));
                if (product != null)
                {
                    processedArgs = true;

                    InstallSettings.Instance.ProductToInstall = product;
                    MainWindow.SetPage(new GatheringInfoPage());
                }
            }
        }

        private void InstallProduct_Click(object sender, RoutedEventArgs e)
        {
            var button = (FrameworkElement)e.Source;
            var product = (InstallableProduct)button.DataContext;

            // Install sets ProductToInstall, while repair and upgrade set ProductToUpgrade, for
            // the next page to read.
            InstallSettings.Instance.ProductToInstall = product;

            MainWindow.SetPage(new GatheringInfoPage());
        }

        private void RepairProduct_Click(object sender, RoutedEventArgs e)
        {
            var button = (FrameworkElement)e.Source;
            var product = (InstalledProduct)button.DataContext;

            // A repair installs the installed version again, the way an upgrade installs.
            product.VersionToInstall = product.InstalledVersion;
            InstallSettings.Instance.ProductToUpgrade = product;
            MainWindow.SetPage(new UpgradingPage());
        }

        private void UninstallProduct_Click(object sender, RoutedEventArgs e)
        {
            var button = (FrameworkElement)e.Source;
            var product = (InstallableProduct)button.DataContext;

            // The uninstall page opens only on Yes. No or closing the box leaves this page as it
            // is.
            if (MessageBox.Show(string.Format(Properties.Resources.UninstallAreYouSure, product.Name), Properties.Resources.Uninstall, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                MainWindow.SetPage(new UninstallingPage(product));
            }
        }

        private void LaunchProduct_Click(object sender, RoutedEventArgs e)
        {
            var button = (FrameworkElement)e.Source;
            var product = (InstalledProduct)button.DataContext;

            var url = AH.CoalesceString(product.BaseUrl, "http://localhost:" + product.Product.DefaultPort.ToString());
            // UseShellExecute lets the OS open the URL with its default handler instead of
            // treating it as an executable path.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }

        private async void UpgradeProduct_Click(object sender, RoutedEventArgs e)
        {
            var button = (FrameworkElement)e.Source;
            var product = (InstalledProduct)button.DataContext;

            InstallSettings.Instance.ProductToUpgrade = product;

            // The system state refresh is awaited before the upgrade configuration page is
            // created.
            await SystemState.Instance.RefreshAsync(false);
            MainWindow.SetPage(new ConfigureUpgradePage());
        }

        private void UpdateHub_Click(object sender, RoutedEventArgs e)
        {
            SelfUpdater.RunBootstrapper();
        }

        private void ViewError_Click(object sender, RoutedEventArgs e)
        {
            var button = (FrameworkElement)e.Source;
            var product = (InstalledProduct)button.DataContext;
            // Builds a product and version header above the scraped error text shown in the
            // dialog.
            var error = new StringBuilder();
            error.AppendLine("Product: " + product.Name);
            error.AppendLine("Version: " + product.InstalledVersion + "");
            error.AppendLine();
            error.AppendLine(product.ScrapeError);

            var dialog = new ViewErrorDialog
            {
                Owner = Application.Current.MainWindow,
                Heading = "There was an error attempting to gather settings from the current installation of " + product.Name + ":",
                ErrorMessage = error.ToString()
            };

            dialog.ShowDialog();
        }

        private void CreateOfflineInstaller_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.SetPage(new ConfigureOfflineInstallerPage());
        }
    }
}
