using System.Windows;

namespace TordeLin.Pages
{
    /// <summary>
    /// Shows an error message with a heading.
    /// </summary>
    public partial class ViewErrorDialog : Window
    {
        public ViewErrorDialog()
        {
            this.InitializeComponent();
        }

        public string Heading { get; set; }
        public string ErrorMessage { get; set; }
    }
}
