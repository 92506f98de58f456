/*
 * Runs serialized method calls and jobs through a HostingEnvironment object, which derives from
 * MarshalByRefObject and so can sit in a separate AppDomain behind a proxy. InvokeMethod checks
 * that innerEnvironment is set. InvokeMethod and CreateJob both refresh lastUsed under syncLock
 * and pass the raw bytes to the inner object, and the static InvokeMethod Base64-encodes the inner
 * result. Uninitialize clears the shared state and unloads the stored domain.
 * CheckForOrphanedProcessAsync ends the process once lastUsed has gone stale for longer than the
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;
using Privobex.Extensibility;
using Privobex.IO;

namespace Privobex.Agents.PowerShell.Hosting
{
    /// <summary>
    /// Represents a managed hosting environment that the Otter or BuildMaster primary agent can invoke PowerShell on.
    /// </summary>
    public static class PowerShellAgentEnvironment
    {
        /// <summary>
        /// Idle period after which the watchdog ends the process. It defaults to 30 minutes and is
        /// read under syncLock together with lastUsed.
        /// </summary>
        private static TimeSpan timeout = new TimeSpan(0, 30, 0);
        /// <summary>
        /// Time of the latest InvokeMethod or CreateJob call. It is written and read under
        /// syncLock, so the watchdog sees a consistent value.
        /// </summary>
        private static DateTimeOffset lastUsed = DateTimeOffset.Now;
        /// <summary>
        /// Guards lastUsed, timeout and the reset done in Uninitialize.
        /// </summary>
        private static readonly object syncLock = new object();
        private static AppDomain domain;
        /// <summary>
        /// Object that does the actual work. While it is null, InvokeMethod throws
        /// InvalidOperationException.
        /// </summary>
        private static HostingEnvironment innerEnvironment;

        /// <summary>
        /// Gets the agent temp path used by the process.
        /// </summary>
        public static string RootTempPath { get; private set; }

        /// <summary>
        /// Initializes the environment.
        /// </summary>
        /// <param name="rootTempPath">The agent temp path.</param>
        public static void Initialize(string rootTempPath)
        {
            Initialize(rootTempPath, null);
        }
        /// <summary>
        /// Initializes the environment.
        /// </summary>
        /// <param name="rootTempPath">The agent temp path.</param>
        /// <param name="timeoutTimeSpan">The timeout after which the process will be terminated if the environment is not used.</param>
        public static void Initialize(string rootTempPath, string timeoutTimeSpan)
        {
            throw new PlatformNotSupportedException();
        }

        /// <summary>
        /// Invokes the method in the hosted environment.
        /// </summary>
        /// <param name="serializedCall">The serialized method.</param>
        /// <returns>Serialized result.</returns>
        public static string InvokeMethod(byte[] serializedCall)
        {
            if (serializedCall == null)
                throw new ArgumentNullException(nameof(serializedCall));
            // This check comes before the lastUsed update, so a call made before setup does not
            // move the idle clock.
            if (PowerShellAgentEnvironment.innerEnvironment == null)
                throw new InvalidOperationException("Agent execution environment has not been initialized.");

            // Each call counts as activity and pushes back the point at which
            // CheckForOrphanedProcessAsync gives up.
            lock (syncLock)
                PowerShellAgentEnvironment.lastUsed = DateTimeOffset.Now;

            return Convert.ToBase64String(PowerShellAgentEnvironment.innerEnvironment.InvokeMethod(serializedCall));
        }

        /// <summary>
        /// Creates a job from its serialized data.
        /// </summary>
        /// <param name="jobType">The <see cref="Type.AssemblyQualifiedName"/> of the job.</param>
        /// <param name="serializedJob">The serialized job.</param>
        /// <returns>Job wrapper.</returns>
        public static PowerShellJobWrapperWrapper CreateJob(string jobType, byte[] serializedJob)
        {
            if (string.IsNullOrEmpty(jobType))
                throw new ArgumentNullException(nameof(jobType));
            if (serializedJob == null)
                throw new ArgumentNullException(nameof(serializedJob));

            lock (syncLock)
                PowerShellAgentEnvironment.lastUsed = DateTimeOffset.Now;

            // The job wrapper is wrapped once more, so the caller receives another
            // MarshalByRefObject that forwards DataAvailable events.
            return new PowerShellJobWrapperWrapper(PowerShellAgentEnvironment.innerEnvironment.CreateJob(jobType, serializedJob));
        }

        public static void Uninitialize()
        {
            // Runs under syncLock so the teardown does not interleave with the lastUsed updates.
            lock (syncLock)
            {
                PowerShellAgentEnvironment.RootTempPath = null;
                // After this, InvokeMethod throws InvalidOperationException until innerEnvironment
                // is set again.
                PowerShellAgentEnvironment.innerEnvironment = null;
                if (PowerShellAgentEnvironment.domain != null)
                    AppDomain.Unload(PowerShellAgentEnvironment.domain);
            }
        }

        /// <summary>
        /// The loop sleeps one timeout, then compares the last use with the current time. With a
        /// 30-minute timeout and the last use 5 minutes in, the first wake at 30 sees 25 minutes
        /// elapsed and sleeps again. The wake at 60 sees 55 minutes, which is over 30, so the loop
        /// exits.
        /// </summary>
        private static async Task CheckForOrphanedProcessAsync()
        {
            DateTimeOffset time;
            TimeSpan timeoutPeriod;
            do
            {
                // Because the loop sleeps a whole period, an idle environment is detected between
                // one and two periods after its last use.
                await Task.Delay(timeout).ConfigureAwait(false);

                lock (syncLock)
                {
                    time = lastUsed;
                    timeoutPeriod = timeout;
                }
            } while (DateTimeOffset.Now - time <= timeoutPeriod);

            // FailFast ends the process at once and does not run finally blocks.
            Environment.FailFast($"PowerShell agent hosting environment forcibly unloaded after {timeoutPeriod}.");
        }

        private sealed class HostingEnvironment : MarshalByRefObject
        {
            public string RootTempPath { get; private set; }

            /// <summary>
            /// For a root R, this gives R\Agent\Extensions, and ExtensionsTempPath gives
            /// R\Agent\ExtensionsTemp.
            /// </summary>
            public string ExtensionsPath => Path.Combine(this.RootTempPath, "Agent", "Extensions");
            public string ExtensionsTempPath => Path.Combine(this.RootTempPath, "Agent", "ExtensionsTemp");

            /// <summary>
            /// Sets RootTempPath, which the path properties and the assembly resolver depend on.
            /// Returns one entry per extension that failed to load, or an empty array when all of
            /// them loaded.
            /// </summary>
            public ExtensionLoadError[] Initialize(string rootTempPath)
            {
                this.RootTempPath = rootTempPath;
                // Registered before any reflection below, so references to the listed core
                // assemblies can be found under Agent\bin.
                AppDomain.CurrentDomain.AssemblyResolve += this.CurrentDomain_AssemblyResolve;

                // With throwOnError false, a missing type comes back as null. That lets the second
                // name be tried and the explicit error below be raised.
                var extensionManager = Type.GetType("Privobex.Otter.ExtensionsManager,OtterCoreEx", throwOnError: false)
                    ?? Type.GetType("Privobex.BuildMaster.Extensibility.ExtensionsManager,BuildMaster", throwOnError: false);
                if (extensionManager == null)
                    throw new InvalidOperationException("Could not resolve extension manager type.");

                // The extension manager is driven by reflection in a fixed order: set both
                // folders, block until initialization finishes, then read the extension list.
                extensionManager
                    .GetMethod("SetEnvironmentConfiguration", new[] { typeof(string), typeof(string) })
                    .Invoke(null, new object[] { this.ExtensionsPath, this.ExtensionsTempPath });
                extensionManager
                    .GetMethod("WaitForInitialization")
                    .Invoke(null, null);
                var results = (IEnumerable<PrivobexExtension>)extensionManager
                   .GetMethod("GetExtensions")
                   .Invoke(null, null);

                var failedToLoadExtensions = new List<ExtensionLoadError>();
                foreach (var extension in results)
                {
                    // The error text is the load exception messages joined one per line, or a
                    // generic message when there are none.
                    if (!extension.LoadResult.Loaded)
                    {
                        var error = "Unable to load extension.";
                        if ((extension.LoadResult.LoadExceptions?.Length ?? 0) > 0)
                            error = string.Join(Environment.NewLine, extension.LoadResult.LoadExceptions.Select(e => e.Message));
                        failedToLoadExtensions.Add(new ExtensionLoadError(extension.LoadResult.AssemblyPath, error));
                    }
                }

                return failedToLoadExtensions.ToArray();
            }
            public byte[] InvokeMethod(byte[] serializedCall)
            {
                if (serializedCall == null)
                    throw new ArgumentNullException(nameof(serializedCall));

                RemoteMethodSerializer.DeserializedMethod call;

                // The call arrives Deflate-compressed, the form InvokeMethodAsync writes, while
                // the response below is written uncompressed.
                using (var ms = new MemoryStream(serializedCall, writable: false))
                using (var deflate = new DeflateStream(ms, CompressionMode.Decompress))
                {
                    call = RemoteMethodSerializer.Deserialize(deflate);
                }

                try
                { 
                    var result = call.Method.Invoke(call.TargetObject, call.Arguments);

                    using (var ms = new SlimMemoryStream())
                    {
                        RemoteMethodSerializer.SerializeResponse(ms, result);
                        return ms.ToArray();
                    }
                }
                catch (TargetInvocationException ex)
                {
                    // Surfaces the exception thrown by the invoked method instead of the
                    // reflection wrapper. Other exceptions pass through unchanged.
                    throw ex.InnerException;
                }
            }
            public PowerShellJobWrapper CreateJob(string jobType, byte[] serializedJob)
            {
                if (string.IsNullOrEmpty(jobType))
                    throw new ArgumentNullException(nameof(jobType));
                if (serializedJob == null)
                    throw new ArgumentNullException(nameof(serializedJob));

                // An unknown type name throws because throwOnError is true. The cast fails unless
                // the type derives from RemoteJob.
                var job = (RemoteJob)Activator.CreateInstance(Type.GetType(jobType, true));
                using (var ms = new MemoryStream(serializedJob, writable: false))
                {
                    job.Deserialize(ms);
                }

                return new PowerShellJobWrapper(job);
            }

            private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
            {
                // A full display name with version and culture reduces to its simple name. For the
                // five names listed below, that name loads R\Agent\bin\<name>.dll.
                var assemblyName = new AssemblyName(args.Name).Name;
                switch (assemblyName)
                {
                    case "PrivobexLib":
                    case "Privobex.Agents.Client":
                    case "Privobex.Agents":
                    case "Privobex.ExecutionEngine":
                    case "Privobex.SDK":
                        return Assembly.LoadFile(Path.Combine(this.RootTempPath, "Agent", "bin", assemblyName + ".dll"));
                    default:
                        // Returning null leaves any other assembly to the runtime's normal
                        // resolution.
                        return null;
                }
            }
        }

        /// <summary>
        /// Serializable, so load errors are copied by value when they cross the domain boundary.
        /// </summary>
        [Serializable]
        private sealed class ExtensionLoadError
        {
            public ExtensionLoadError(string assemblyName, string errorText)
            {
                this.AssemblyName = assemblyName;
                this.ErrorText = errorText;
            }

            public string AssemblyName { get; }
            public string ErrorText { get; }
        }
    }
}
