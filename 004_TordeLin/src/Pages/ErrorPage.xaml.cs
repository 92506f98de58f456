/*
 * Shows the log of a failed install and lets the user save or submit the report. The constructor
 * that takes an ErrorReport fills the log viewer once from the report's result. It writes the
 * execution log when there is an execution id, then any exception text. The same report is later
 * passed to the save and submit handlers, so it must be set before either button is used.
 */
using System;
using System.IO;
using System.Windows;
using TordeLin.Data;
using TordeLin.Properties;
using Privobex.Romp;
using Microsoft.Win32;

namespace TordeLin.Pages
{
    /// <summary>
    /// Interaction logic for ErrorPage.xaml
    /// </summary>
    public partial class ErrorPage
    {
        private readonly ErrorReport errorReport;

        public ErrorPage()
        {
            this.InitializeComponent();
        }

        public ErrorPage(ErrorReport errorReport) : this()
        {
            this.errorReport = errorReport;

            using (var writer = new StringWriter())
            {
                // An execution id and an exception can both be present, and then the exception
                // follows the log. "Unknown error." is written only when neither is present.
                if (errorReport.RompResult.ExecutionId != null)
                {
                    RompDeploymentEngine.WriteExecutionLog(errorReport.RompResult.ExecutionId.Value, writer);
                }
                else if (errorReport.RompResult.Exception == null)
                {
                    writer.WriteLine("Unknown error.");
                }

                if (errorReport.RompResult.Exception != null)
                {
                    writer.WriteLine("Unhandled exception: " + errorReport.RompResult.Exception.ToString());
                }

                this.logViewer.LogText = writer.ToString();
            }
        }

        private void SaveLog_Click(object sender, RoutedEventArgs e)
        {
            var save = new SaveFileDialog
            {
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                AddExtension = true,
                DefaultExt = ".zip",
                OverwritePrompt = true,
                Filter = "Zip files (*.zip)|*.zip|All files (*.*)|*.*",
            };

            if (save.ShowDialog() == true)
            {
                // File.Create overwrites an existing file. The dialog has already asked the user
                // to confirm that.
                using (var output = File.Create(save.FileName))
                {
                    this.errorReport.WriteToZip(output);
                }
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.SetPage(new MainPage());
        }

        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SubmitErrorReportDialog(this.errorReport)
            {
                Owner = Application.Current.MainWindow
            };

            dialog.ShowDialog();
        }
    }
}
