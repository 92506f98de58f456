using System.Windows;
using TordeLin.Data;

namespace TordeLin.Pages
{
    /// <summary>
    /// Edits a copy of a product's shared configuration; OK is accepted only when it is valid.
    /// </summary>
    public partial class SharedConfigEditorDialog : Window
    {
        public static readonly DependencyProperty ConfigFileProperty = DependencyProperty.Register(nameof(ConfigFile), typeof(SharedConfigFileViewModel), typeof(SharedConfigEditorDialog));

        public SharedConfigEditorDialog()
        {
            this.InitializeComponent();
        }

        public SharedConfigFileViewModel ConfigFile
        {
            get { return (SharedConfigFileViewModel)this.GetValue(ConfigFileProperty); }
            set { this.SetValue(ConfigFileProperty, value); }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(this.ConfigFile?.Error))
                this.DialogResult = true;
        }
    }
}
