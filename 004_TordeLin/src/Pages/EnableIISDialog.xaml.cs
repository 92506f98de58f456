/*
 * Offers to enable IIS by running DISM, and blocks closing while it runs.
 */
using System.Windows;
using TordeLin.Configuration;
using TordeLin.Data;
using System.IO;
using System;

namespace TordeLin.Pages
{
    public partial class EnableIISDialog : Window
    {
        /// <summary>
        /// Set only after DISM finishes, so the dialog's own close is allowed while user close
        /// attempts during the run are cancelled.
        /// </summary>
        private bool forceClose;

        /// <summary>
        /// Exposed so XAML can bind to IsEnabling and IsNotEnabling.
        /// </summary>
        public Model State { get; } = new Model();

        public EnableIISDialog()
        {
            this.InitializeComponent();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (this.State.IsEnabling && !this.forceClose)
            {
                e.Cancel = true;
            }

            base.OnClosing(e);
        }

        private async void EnableIIS_Click(object sender, RoutedEventArgs e)
        {
            State.IsEnabling = true;
            // Enables the web server, its management tools and ASP.NET 4.5, with /All adding their
            // parent features.
            await SlimProcess.RunAsync(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "dism.exe"), "/Online /Enable-Feature /FeatureName:IIS-WebServer /FeatureName:IIS-WebServerManagementTools /FeatureName:IIS-ASPNET45 /All");

            this.forceClose = true;
            this.DialogResult = true;
            this.Close();
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        public sealed class Model : ViewModel
        {
            private bool isEnabling;
            public bool IsEnabling
            {
                get { return this.isEnabling; }
                // Passes IsNotEnabling's name along with IsEnabling's, since IsNotEnabling is
                // derived and has no setter of its own.
                set { this.SetValueWithDependents(ref this.isEnabling, value, nameof(this.IsNotEnabling), nameof(this.IsEnabling)); }
            }
            public bool IsNotEnabling => !this.IsEnabling;
        }
    }
}
