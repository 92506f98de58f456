/*
 * Edits the package source and display language, saves the configuration, then triggers a refresh
 * of installed apps.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TordeLin.Configuration;
using TordeLin.Data;

namespace TordeLin
{
    /// <summary>
    /// Interaction logic for HubConfigDialog.xaml
    /// </summary>
    public partial class HubConfigDialog : Window
    {
        public HubConfigDialog()
        {
            this.InitializeComponent();
            this.txtFeed.Text = TordeLinConfig.Instance.PackageSource;
            this.ddlLanguage.ItemsSource = HubCultureInfo.All;
            // Preselects the configured culture; a null Culture or one not in the list falls back
            // to the first entry.
            this.ddlLanguage.SelectedItem = HubCultureInfo.All.FirstOrDefault(c => c.Name == TordeLinConfig.Instance.Culture) ?? HubCultureInfo.All[0];
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var config = TordeLinConfig.Instance;
            config.PackageSource = this.txtFeed.Text.Trim();

            var newCulture = ((HubCultureInfo)this.ddlLanguage.SelectedItem).Name;
            // Picking the OS's installed UI culture stores null, so App.OnStartup leaves the
            // culture alone on the next launch.
            if (
                CultureInfo.InstalledUICulture.Name.Equals(newCulture, StringComparison.OrdinalIgnoreCase)
            )
            {
                config.Culture = null; // default to system culture
            }
            else
            {
                config.Culture = newCulture;
            }

            config.Save();

            // RefreshAsync is not awaited, so the dialog closes at once. The saved culture only
            // takes effect at the next startup, since App applies it only in OnStartup.
            InstalledApps.Instance.RefreshAsync(App.Version); // there may be new app versions available
            this.Close();
        }
    }
}
