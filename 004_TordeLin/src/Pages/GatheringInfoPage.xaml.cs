/*
 * Refreshes system state when the page initializes, then moves on to the install configuration
 * page.
 */
using System.Windows;
using TordeLin.Data;

namespace TordeLin.Pages
{
    /// <summary>
    /// Interaction logic for GatheringInfoPage.xaml
    /// </summary>
    public partial class GatheringInfoPage
    {
        public GatheringInfoPage()
        {
            this.InitializeComponent();
        }

        protected override async void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            await SystemState.Instance.RefreshAsync(true);
            MainWindow.SetPage(new ConfigureInstallPage());
        }
    }
}
