using System;
using System.IO;
using System.IO.Compression;
using System.Windows;
using TordeLin.Data;

namespace TordeLin.Pages
{
    /// <summary>
    /// Puts the error report, with the user's comment, in the hub's outbox of error reports
    /// (error-reports in the user's local application data under TordeLin). Sending the outbox to
    /// the maker's support service is not part of this program.
    /// </summary>
    public partial class SubmitErrorReportDialog : Window
    {
        private readonly ErrorReport errorReport;

        public SubmitErrorReportDialog(ErrorReport errorReport)
        {
            this.errorReport = errorReport ?? throw new ArgumentNullException(nameof(errorReport));
            this.InitializeComponent();
        }

        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            var outbox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TordeLin", "error-reports");
            Directory.CreateDirectory(outbox);
            var path = Path.Combine(outbox, "report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
            using (var output = File.Create(path))
            {
                this.errorReport.WriteToZip(output);
                using (var zip = new ZipArchive(output, ZipArchiveMode.Update))
                using (var writer = new StreamWriter(zip.CreateEntry("comment.txt").Open()))
                    writer.Write(this.txtComment.Text);
            }

            MessageBox.Show("The report was saved to " + path, Properties.Resources.TordeLin);
            this.DialogResult = true;
        }
    }
}
