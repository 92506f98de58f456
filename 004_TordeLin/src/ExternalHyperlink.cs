/*
 * Hyperlink that hands its NavigateUri to the Windows shell instead of navigating inside WPF.
 */
using System.Diagnostics;
using System.Windows.Documents;

namespace TordeLin
{
    public sealed class ExternalHyperlink : Hyperlink
    {
        public ExternalHyperlink()
        {
        }

        protected override void OnClick()
        {
            Process.Start(new ProcessStartInfo { FileName = this.NavigateUri.ToString(), UseShellExecute = true });
        }
    }
}
