/*
 * Shows a shared config file and opens an editing dialog on a new view model built from it. The
 * bound ConfigFile changes only when the dialog is accepted.
 */
using System.Windows;
using TordeLin.Data;

namespace TordeLin.Pages
{
    /// <summary>
    /// Interaction logic for SharedConfigEditor.xaml
    /// </summary>
    public partial class SharedConfigEditor
    {
        
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(SharedConfigEditor));
        public static readonly DependencyProperty ConfigFileProperty = DependencyProperty.Register(nameof(ConfigFile), typeof(SharedConfigFileViewModel), typeof(SharedConfigEditor));

        public SharedConfigEditor()
        {
            InitializeComponent();
        }


        public bool IsReadOnly
        {
            get { return (bool)this.GetValue(IsReadOnlyProperty); }
            set { this.SetValue(IsReadOnlyProperty, value); }
        }
        public SharedConfigFileViewModel ConfigFile
        {
            get { return (SharedConfigFileViewModel)this.GetValue(ConfigFileProperty); }
            set { this.SetValue(ConfigFileProperty, value); }
        }

        private void ChangeSettings_Button(object sender, RoutedEventArgs e)
        {
            var dialog = new SharedConfigEditorDialog
            {
                Owner = Application.Current.MainWindow,
                ConfigFile = new SharedConfigFileViewModel(this.ConfigFile)
            };

            // ShowDialog returns null or false when the dialog is cancelled. Only true copies the
            // edits back.
            if(dialog.ShowDialog() ?? false)
            {
                // With no bound ConfigFile, the dialog result is dropped.
                if(this.ConfigFile != null)
                {
                    // Copies the four edited settings one by one into the existing object, so the
                    // instance bound to ConfigFile stays the same.
                    this.ConfigFile.ConnectionString = dialog.ConfigFile.ConnectionString;
                    this.ConfigFile.EncryptionKey = dialog.ConfigFile.EncryptionKey;
                    this.ConfigFile.WebServerEnabled = dialog.ConfigFile.WebServerEnabled;
                    this.ConfigFile.WebServerUrls = dialog.ConfigFile.WebServerUrls;
                }
            }
        }
    }
}
