/*
 * STAND-IN for the maker's Windows service helper (Privobex.WindowsServices), which no registry
 * serves. On Windows it reads the service's account from the registry; elsewhere there are no
 * Windows services and GetService returns null.
 */
namespace Privobex.WindowsServices
{
    public sealed class WindowsService : IDisposable
    {
        private WindowsService(string userAccountName) => this.UserAccountName = userAccountName;

        public string UserAccountName { get; }

        public static WindowsService GetService(string name)
        {
            if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(name))
                return null;

            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
            return key == null ? null : new WindowsService(key.GetValue("ObjectName") as string);
        }

        public void Dispose() { }
    }
}
