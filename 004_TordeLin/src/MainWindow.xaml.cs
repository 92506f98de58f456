/*
 * Hosts a single content area whose page is swapped through the static SetPage, so pages can
 * navigate without a window reference. mainFrame is assigned in OnInitialized, so SetPage needs
 * the window initialized first. The static CanClose flag lets any page block closing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TordeLin.Data;

namespace TordeLin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private static ContentControl mainFrame;

        public static bool CanClose { get; set; } = true;

        public MainWindow()
        {
            InitializeComponent();
        }

        public static void SetPage(object page)
        {
            // The outgoing page's bindings are cleared so it stops reacting to shared data once
            // replaced.
            if (mainFrame.Content is FrameworkElement oldPage)
                System.Windows.Data.BindingOperations.ClearAllBindings(oldPage);

            if (page is FrameworkElement element)
            {
                // Every page except MainPage gets a 50/20/50/0 margin.
                if (!(page is Pages.MainPage))
                    element.Margin = new Thickness(50, 20, 50, 0);
            }

            mainFrame.Content = page;
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            mainFrame = this.frame;
            this.frame.Content = new Pages.MainPage();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is cancelled whenever CanClose is false.
            e.Cancel = !MainWindow.CanClose;
            base.OnClosing(e);
        }

        private void Config_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new HubConfigDialog { Owner = this };
            dialog.ShowDialog();
        }
    }
}
