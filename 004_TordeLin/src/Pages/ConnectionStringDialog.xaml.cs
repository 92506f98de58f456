/*
 * Dialog for entering a SQL Server connection string. Picking a local instance fills in a
 * Windows-authentication string, which the user may still edit.
 */
using System;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;

namespace TordeLin.Pages
{
    public partial class ConnectionStringDialog : Window
    {
        public ConnectionStringDialog()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Reads the text box directly, so manual edits are what the caller receives.
        /// </summary>
        public string ConnectionString
        {
            get { return this.txtConnectionString.Text; }
            set { this.txtConnectionString.Text = value; }
        }

        private void cbInstance_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var instance = (string)this.cbInstance.SelectedValue;
            if (!string.IsNullOrEmpty(instance))
            {
                // The default instance MSSQLSERVER maps to plain localhost; a named one such as
                // SQLEXPRESS gives "Data Source=localhost\SQLEXPRESS;Integrated Security=True".
                var builder = new SqlConnectionStringBuilder { DataSource = string.Equals(instance, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? @"localhost" : @"localhost\" + instance, IntegratedSecurity = true };
                this.txtConnectionString.Text = builder.ToString();
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // The caller checks for DialogResult true before using ConnectionString.
            this.DialogResult = true;
            this.Close();
        }
    }
}
