/*
 * Copies the package of a chosen product and version from the package feed into a folder the user
 * names, so another machine can install from it, and reports the saved path or the error in a
 * message box.
 */
using System;
using System.Windows;
using Privobex.UPack;
using TordeLin.Data;
using TordeLin.Installer;

namespace TordeLin.Pages.Offline
{
    public partial class ConfigureOfflineInstallerPage
    {
        public ConfigureOfflineInstallerPage()
        {
            this.InitializeComponent();
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            // All three inputs must be set, and a blank or whitespace folder counts as missing; in
            // that case nothing is copied.
            if (!(this.ddlProduct.SelectedItem is InstallableProduct product) || !(this.ddlVersion.SelectedItem is UniversalPackageVersion version) || string.IsNullOrWhiteSpace(this.txtFolder.Text))
            {
                MessageBox.Show("Choose a product, a version and a folder.", Properties.Resources.TordeLin);
                return;
            }

            try
            {
                var path = OfflineInstaller.CopyPackage(product.Name, version, this.txtFolder.Text.Trim());
                MessageBox.Show("Package saved to " + path, Properties.Resources.TordeLin);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e) => MainWindow.SetPage(new MainPage());
    }
}
