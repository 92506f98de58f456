/*
 * Starts a product uninstall as soon as the page is initialized and binds its status to the page.
 * It then moves on to the main page, or to an error page built from the failed result. The window
 * cannot be closed while the uninstall runs.
 */
using System;
using System.Windows;
using TordeLin.Data;
using TordeLin.Installer;

namespace TordeLin.Pages
{
    /// <summary>
    /// Uninstalls the product, then returns to the main page, or shows the error page on failure.
    /// </summary>
    public partial class UninstallingPage
    {
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(nameof(Status), typeof(InstallOperation), typeof(UninstallingPage));
        private readonly InstallableProduct product;

        public UninstallingPage(InstallableProduct product)
        {
            this.product = product;
            this.InitializeComponent();
        }

        public InstallOperation Status
        {
            get { return (InstallOperation)this.GetValue(StatusProperty); }
            set { this.SetValue(StatusProperty, value); }
        }

        /// <summary>
        /// UninstallAsync reports its failures as a faulted result rather than throwing, so failure
        /// is read from Succeeded here.
        /// </summary>
        protected override async void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            MainWindow.CanClose = false;
            try
            {
                var uninstaller = new ProductUninstaller(this.product);
                this.Status = uninstaller;
                var result = await uninstaller.UninstallAsync();
                MainWindow.SetPage(result.Succeeded ? new MainPage() : new ErrorPage(new ErrorReport(result)));
            }
            finally
            {
                // Clearing Status and allowing the window to close again both run even if
                // switching the page throws.
                this.Status = null;
                MainWindow.CanClose = true;
            }
        }
    }
}
