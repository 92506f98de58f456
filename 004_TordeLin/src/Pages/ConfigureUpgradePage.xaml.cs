/*
 * Checks the product chosen in InstallSettings.Instance before switching to UpgradingPage. Each
 * blocking check shows an error and stops, in this order: incompatible SQL Server, BuildMaster
 * legacy features, then ProGet quirks-mode feeds. After those, a move from a stable version to a
 * prerelease needs explicit consent.
 */
using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;
using TordeLin.Properties;

namespace TordeLin.Pages
{
    public partial class ConfigureUpgradePage : UserControl
    {
        public ConfigureUpgradePage()
        {
            this.InitializeComponent();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.SetPage(new MainPage());
        }

        private void Upgrade_Click(object sender, RoutedEventArgs e)
        {
            if (InstallSettings.Instance.ProductToUpgrade.IncompatibleSqlServer)
            {
                // ProductToUpgrade is cast to InstallableProduct for its Name and
                // VersionToInstall.
                MessageBox.Show(Application.Current.MainWindow, string.Format(Properties.Resources.IncompatibleSqlServerMessage, ((InstallableProduct)InstallSettings.Instance.ProductToUpgrade).Name), Properties.Resources.IncompatibleSqlServerTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (InstallSettings.Instance.ProductToUpgrade.BuildMasterBlockedDueToLegacyFeatures)
            {
                MessageBox.Show(Application.Current.MainWindow, "You cannot upgrade directly to this version of BuildMaster unless you are not using any legacy features. Go to Admin > Legacy Feature Dashboard in your instance of BuildMaster to run the Legacy Feature Detector again.", "Upgrade Blocked", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (InstallSettings.Instance.ProductToUpgrade.ProGetBlockedDueToLegacyFeatures)
            {
                MessageBox.Show(Application.Current.MainWindow, "You cannot upgrade directly to this version of ProGet unless you are not using any quirks-mode NuGet feeds.", "Upgrade Blocked", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // check whether prerelease versions are going to be selected, and notify user if necessary
            if (InstallSettings.Instance.ProductToUpgrade.InstalledVersion.Prerelease == null && ((InstallableProduct)InstallSettings.Instance.ProductToUpgrade).VersionToInstall.Prerelease != null)
            {
                // Example: installed 6.0.1 with no prerelease tag and target 6.1.0-rc.1 triggers
                // this prompt. No is the default button, and anything but Yes cancels the upgrade.
                if (MessageBox.Show(Application.Current.MainWindow, string.Format(Properties.Resources.PrereleaseVersionSelectedMessage, ((InstallableProduct)InstallSettings.Instance.ProductToUpgrade).VersionToInstall), Properties.Resources.PrereleaseVersionSelectedTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
            }
            MainWindow.SetPage(new UpgradingPage());
        }

        private void ConfigureConnectionString_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ConnectionStringDialog { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() == true)
            {
                // Unlike the install page, this does not touch InstallSqlExpress, since an upgrade
                // uses an existing database.
                InstallSettings.Instance.ConnectionString = dialog.ConnectionString;
            }
        }
    }
}
