/*
 * Upgrades the product named in the install settings as soon as the page is initialized. A
 * ProductInstaller runs the install with its status bound to the page. The next page is the main
 * page on success, or an error page built from the failed result, and closing the window is
 * blocked until the run ends.
 */
using System;
using System.Windows;
using TordeLin.Data;
using TordeLin.Installer;

namespace TordeLin.Pages
{
    /// <summary>
    /// Installs the chosen version over the product being upgraded, then returns to the main
    /// page, or shows the error page on failure.
    /// </summary>
    public partial class UpgradingPage
    {
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(nameof(Status), typeof(InstallOperation), typeof(UpgradingPage));

        public UpgradingPage()
        {
            this.InitializeComponent();
        }

        public InstallOperation Status
        {
            get { return (InstallOperation)this.GetValue(StatusProperty); }
            set { this.SetValue(StatusProperty, value); }
        }

        protected override async void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            MainWindow.CanClose = false;
            try
            {
                // Disposing the installer stops its simulated progress and deletes its temporary
                // extraction folder, after a failure as well as after a success.
                using (var installer = new ProductInstaller(InstallSettings.Instance.ProductToUpgrade))
                {
                    this.Status = installer;
                    var result = await installer.InstallAsync();
                    if (!result.Succeeded)
                    {
                        MainWindow.SetPage(new ErrorPage(new ErrorReport(result)));
                        return;
                    }
                }

                MainWindow.SetPage(new MainPage());
            }
            finally
            {
                this.Status = null;
                MainWindow.CanClose = true;
            }
        }
    }
}
