/*
 * Holds what is needed to open runspaces for one host: a WSMan connection description, a temporary
 * path on the target and a timeout. The Create overloads funnel into the Uri overload, filling in
 * a 30-minute timeout and no credentials when those are omitted; CreateLocal leaves the WSMan part
 * null, which makes CreateRunspace open a runspace on this machine.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;

namespace Privobex.Agents.PowerShell
{
    public sealed class PowerShellConnectionInfo
    {
        private PowerShellConnectionInfo(WSManConnectionInfo wsman, string tempPath, TimeSpan timeout)
        {
            this.WSManConnectionInfo = wsman;
            this.TempPath = tempPath;
            this.Timeout = timeout;
        }

        public string EndpointUrl => this.WSManConnectionInfo.ConnectionUri.ToString();
        internal WSManConnectionInfo WSManConnectionInfo { get; }
        internal string TempPath { get; }
        internal TimeSpan Timeout { get; }

        public static PowerShellConnectionInfo Create(string hostName, string tempPath) => Create(hostName, null, null, tempPath);
        /// <summary>
        /// new TimeSpan(0, 30, 0) is 30 minutes, the same default the Uri overloads use.
        /// </summary>
        public static PowerShellConnectionInfo Create(string hostName, string userName, SecureString password, string tempPath) => Create(hostName, userName, password, tempPath, new TimeSpan(0, 30, 0));
        public static PowerShellConnectionInfo Create(string hostName, string userName, SecureString password, string tempPath, TimeSpan timeout)
        {
            if (string.IsNullOrEmpty(hostName))
                throw new ArgumentNullException(nameof(hostName));

            // A null or empty host name throws; otherwise the name is placed in an HTTP URI on
            // port 5985 with the /wsman path.
            return Create(new Uri("http://" + hostName + ":5985/wsman"), userName, password, tempPath, timeout);
        }

        /// <summary>
        /// A runspace on this machine instead of a WSMan endpoint, for running the same code paths
        /// without a remote host (it needs the PowerShell SDK at run time).
        /// </summary>
        internal static PowerShellConnectionInfo CreateLocal(string tempPath, TimeSpan timeout) => new PowerShellConnectionInfo(null, tempPath, timeout);
        /// <summary>
        /// With a WSMan description the runspace targets that endpoint; with null it is a local
        /// runspace.
        /// </summary>
        internal Runspace CreateRunspace() => this.WSManConnectionInfo == null ? RunspaceFactory.CreateRunspace() : RunspaceFactory.CreateRunspace(this.WSManConnectionInfo);

        public static PowerShellConnectionInfo Create(Uri uri, string tempPath) => Create(uri, null, null, tempPath);
        public static PowerShellConnectionInfo Create(Uri uri, string tempPath, TimeSpan timeout) => Create(uri, null, null, tempPath, timeout);
        public static PowerShellConnectionInfo Create(Uri uri, string userName, SecureString password, string tempPath) => Create(uri, userName, password, tempPath, new TimeSpan(0, 30, 0));
        public static PowerShellConnectionInfo Create(Uri uri, string userName, SecureString password, string tempPath, TimeSpan timeout)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            // The shell URI names the default PowerShell session configuration. With no user name
            // the credential is PSCredential.Empty and any password passed is ignored.
            return new PowerShellConnectionInfo(
                new WSManConnectionInfo(
                    uri,
                    "http://schemas.microsoft.com/powershell/Microsoft.PowerShell",
                    string.IsNullOrEmpty(userName) ? PSCredential.Empty : new PSCredential(userName, password)
                ),
                tempPath,
                timeout
            );
        }
    }
}
