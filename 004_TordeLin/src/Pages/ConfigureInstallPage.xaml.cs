/*
 * Collects install choices into the shared InstallSettings.Instance, which later pages read. The
 * database connection is validated before moving to InstallingPage.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TordeLin.Data;
using TordeLin.Properties;

namespace TordeLin.Pages
{
    public partial class ConfigureInstallPage : UserControl
    {
        public ConfigureInstallPage()
        {
            this.InitializeComponent();
        }

        private void ConfigureConnectionString_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ConnectionStringDialog { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() == true)
            {
                InstallSettings.Instance.ConnectionString = dialog.ConnectionString;
                // A user-supplied connection string means no SQL Express install.
                InstallSettings.Instance.InstallSqlExpress = false;
            }
        }

        private void IWS_Checked(object sender, RoutedEventArgs e)
        {
            InstallSettings.Instance.UseIIS = false;
        }

        private void IIS_Checked(object sender, RoutedEventArgs e)
        {
            // Without IIS, the user is offered to enable it. Declining reverts the choice to
            // chkIWS and returns before UseIIS is set.
            if (!SystemState.Instance.HasIIS)
            {
                var dialog = new EnableIISDialog { Owner = Application.Current.MainWindow };
                if (dialog.ShowDialog() != true)
                {
                    this.chkIWS.IsChecked = true;
                    return;
                }
            }

            InstallSettings.Instance.UseIIS = true;
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            // Inputs are locked and the validation panel shown while the async check runs.
            this.mainGrid.IsEnabled = false;
            this.validationPanel.Visibility = Visibility.Visible;
            string invalidInfo;
            try
            {
                // Returns text describing the problem, or an empty or blank value when valid. An
                // exception is turned into such text, with its details appended.
                invalidInfo = await InstallSettings.Instance.ValidateDatabaseConnectionAsync();
            }
            catch (Exception ex)
            {
                invalidInfo = Properties.Resources.ErrorValidatingConfiguration + ex;
            }

            // On failure the UI is restored so the user can correct the settings and retry.
            if (!string.IsNullOrWhiteSpace(invalidInfo))
            {
                this.validationPanel.Visibility = Visibility.Collapsed;
                this.mainGrid.IsEnabled = true;
                MessageBox.Show(invalidInfo, Properties.Resources.Error);
                return;
            }

            MainWindow.SetPage(new InstallingPage());
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.SetPage(new MainPage());
        }
    }
}
