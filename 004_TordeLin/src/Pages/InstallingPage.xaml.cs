/*
 * Runs the install sequence while this page is shown: SQL Express if requested, then the chosen
 * product, then back to the main page. OnInitialized stops the window from closing for the whole
 * run and allows it again in the finally block, whatever path is taken. Status holds whichever
 * install operation is running, so the page can bind to its progress, and it is cleared at the
 * end. A SQL failure returns to configuration with a message box. A product failure opens the
 * error page with the install result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using TordeLin.Data;
using TordeLin.Installer;
using TordeLin.Properties;

namespace TordeLin.Pages
{
    /// <summary>
    /// Interaction logic for InstallingPage.xaml
    /// </summary>
    public partial class InstallingPage
    {
        /// <summary>
        /// Registered with no default metadata, so it is null until an installer is assigned.
        /// </summary>
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register("Status", typeof(InstallOperation), typeof(InstallingPage));

        public InstallingPage()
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

            try
            {
                MainWindow.CanClose = false;

                // SQL Express is installed only when requested and no server named "Privobex"
                // already exists (case-insensitive).
                if (InstallSettings.Instance.InstallSqlExpress && !SystemState.Instance.SqlServers.Contains("Privobex", StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var installer = new SqlInstaller();
                        this.Status = installer;

                        await installer.InstallSqlExpressAsync();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("SQL Express could not be installed automatically: " + ex.Message, Properties.Resources.TordeLin, MessageBoxButton.OK, MessageBoxImage.Error);
                        MainWindow.SetPage(new ConfigureInstallPage());

                        return;
                    }
                }

                // A one-element array, so the loop installs just the selected product. Each
                // installer is disposed before the next page is set.
                var products = new[] { InstallSettings.Instance.ProductToInstall };

                foreach (var product in products)
                {
                    using (var installer = new ProductInstaller(product))
                    {
                        this.Status = installer;

                        var result = await installer.InstallAsync();
                        if (result.Succeeded == false)
                        {
                            MainWindow.SetPage(new ErrorPage(new ErrorReport(result)));
                            return;
                        }
                    }
                }

                // Marks the installed-app list as loading before the main page is shown.
                InstalledApps.Instance.Loading = true;
                MainWindow.SetPage(new MainPage());
            }
            finally
            {
                // Runs on every exit path, including the early returns after a failure, so closing
                // is not left disabled.
                this.Status = null;
                MainWindow.CanClose = true;
            }
        }

        /// <summary>
        /// Downloads the SQL Express setup into a new temp folder and runs it silently, reporting
        /// progress through the inherited InstallOperation members.
        /// </summary>
        private sealed class SqlInstaller : InstallOperation
        {
            public async Task InstallSqlExpressAsync()
            {
                // A GUID in "N" format gives a unique folder name of 32 hex digits, so runs cannot
                // collide and the whole folder can be deleted afterwards.
                var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

                try
                {
                    Directory.CreateDirectory(tempPath);

                    // For example, a 64-bit system reporting version 10.0 gets 2016, while any
                    // 32-bit system gets 2014.
                    var sqlVersion = Environment.Is64BitOperatingSystem && Environment.OSVersion.Version >= new Version(6, 2) ? "2016" : "2014";
                    var exeName = Environment.Is64BitOperatingSystem ? "SQLEXPR_x64_ENU.exe" : "SQLEXPR32_x86_ENU.exe";
                    var exePath = Path.Combine(tempPath, exeName);

                    this.CurrentOperation = string.Format(Properties.Resources.DownloadingSqlExpress, sqlVersion);
                    var request = WebRequest.CreateHttp("https://s3.amazonaws.com/cdn.privobex.com/downloads/sql/" + sqlVersion + "/" + exeName);
                    // Turned off so the response is streamed to disk as it arrives instead of
                    // being held in memory.
                    request.AllowReadStreamBuffering = false;
                    using (var response = await request.GetResponseAsync())
                    using (var responseStream = response.GetResponseStream())
                    using (var tempStream = new FileStream(exePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    {
                        await this.DownloadWithProgressAsync(responseStream, tempStream, response.ContentLength);
                    }

                    this.CurrentOperation = string.Format(Properties.Resources.InstallingSqlExpress, sqlVersion);
                    this.IndeterminateProgress = false;
                    // The setup runs quietly, so progress comes from StartFakeProgress over a
                    // ten-minute span.
                    this.StartFakeProgress(TimeSpan.FromMinutes(10));

                    var installStartInfo = new ProcessStartInfo(exePath, "/QS /ACTION=install /IACCEPTSQLSERVERLICENSETERMS /INSTANCENAME=Privobex /ADDCURRENTUSERASSQLADMIN /Features=SQLEngine");
                    installStartInfo.UseShellExecute = false;
                    installStartInfo.WorkingDirectory = Path.GetTempPath();
                    using (var process = Process.Start(installStartInfo))
                    {
                        await process.DelayUntilExitAsync();
                        // Only a negative exit code raises. Zero and positive codes count as
                        // success.
                        if (process.ExitCode < 0)
                        {
                            throw new InvalidOperationException($"SQL Express installer returned exit code {process.ExitCode}.");
                        }
                    }
                }
                finally
                {
                    try
                    {
                        // Removes the downloaded setup even when the download or install failed.
                        // Delete errors are swallowed, so an exception thrown here cannot replace
                        // the one already propagating.
                        Directory.Delete(tempPath, true);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
