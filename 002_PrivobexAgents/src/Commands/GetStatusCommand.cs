/*
 * Reports what is deployed under the entry assembly's folder: loadable assemblies at its top
 * level, every file below it with size and write time, the files in the extensions folder, and a
 * content digest over the file list. The response is written as counted sections in a fixed order.
 * DeserializeResponse accepts a response that stops before the file section or the digest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.Commands
{
    [AgentCommand(AgentCommandCode.GetStatus)]
    internal sealed class GetStatusCommand : AgentCommand<HostedAgentStatus>
    {
        public override Task<HostedAgentStatus> GetResponseAsync()
        {
            var assemblies = new List<AssemblyName>();
            var files = new List<HostedAgentFile>();
            string rootPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            foreach (var fullName in Directory.EnumerateFiles(rootPath, "*", SearchOption.AllDirectories))
            {
                // Relative names use '/' as the separator, so a name without '/' sits directly in
                // the root; "lib/x.dll" is listed as a file but never probed as an assembly.
                if (GetRelativeName(fullName).IndexOf('/') < 0)
                {
                    var name = TryGetAssemblyName(fullName);
                    if (name != null)
                        assemblies.Add(name);
                }

                var fileInfo = new FileInfo(fullName);
                files.Add(new HostedAgentFile(GetRelativeName(fullName), fileInfo.Length, fileInfo.LastWriteTimeUtc));
            }

            // Ordinal sorting makes the list independent of file-system enumeration order, and
            // this sorted list is what ComputeDigest receives.
            files.Sort((f1, f2) => string.CompareOrdinal(f1.Name, f2.Name));

            string GetRelativeName(string fullName)
            {
                // Strips the root prefix and any surrounding slashes, then turns backslashes into
                // '/'; root "C:\agent" with "C:\agent\lib\a.dll" gives "lib/a.dll".
                return fullName.Substring(rootPath.Length, fullName.Length - rootPath.Length).Trim(new[] { '/', '\\' }).Replace('\\', '/');
            }

            var extensions = new List<AgentExtensionInfo>();
            string path = HostedAgentProcess.ExtensionsPath;
            // With no extensions path the extension list stays empty; otherwise only that folder's
            // top level is listed.
            if (!string.IsNullOrWhiteSpace(path))
            {
                foreach (var fullName in Directory.EnumerateFiles(path))
                {
                    var fileInfo = new FileInfo(fullName);
                    extensions.Add(new AgentExtensionInfo(Path.GetFileName(fullName), fileInfo.Length, File.GetLastWriteTimeUtc(fullName)));
                }
            }


            return Task.FromResult(new HostedAgentStatus(assemblies, extensions, files, ComputeDigest(rootPath, files)));
        }

        protected override void Serialize(Stream stream) { }
        protected override void Deserialize(Stream stream) { }
        public override void SerializeResponse(Stream stream, HostedAgentStatus result)
        {
            using var writer = new BinaryWriter(stream, PrivobexLib.UTF8Encoding, true);
            // Layout: assembly count and names, then extension count with name, size and ticks,
            // then file count with name, size and UTC ticks, then the digest string.
            writer.Write(result.Assemblies.Count);
            foreach (var name in result.Assemblies)
            {
                writer.Write(name.ToString());
            }

            writer.Write(result.Extensions.Count);
            foreach (var ext in result.Extensions)
            {
                writer.Write(ext.Name);
                writer.Write(ext.Size);
                writer.Write(ext.ModifiedTime.Ticks);
            }

            // A null Files skips the whole file section, count included, but the digest string is
            // still written.
            if (result.Files != null)
            {
                writer.Write(result.Files.Count);
                foreach (var file in result.Files)
                {
                    writer.Write(file.Name);
                    writer.Write(file.Size);
                    writer.Write(file.Time.UtcTicks);
                }
            }

            writer.Write(result.ContentDigest ?? string.Empty);
        }
        public override HostedAgentStatus DeserializeResponse(Stream stream)
        {
            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
            var count = reader.ReadInt32();
            var names = new AssemblyName[count];
            for (int i = 0; i < count; i++)
            {
                names[i] = new AssemblyName(reader.ReadString());
            }

            count = reader.ReadInt32();
            var extensions = new AgentExtensionInfo[count];
            for (int i = 0; i < count; i++)
            {
                var name = reader.ReadString();
                var size = reader.ReadInt64();
                // Ticks are restored with Utc kind; the sender's values come from
                // GetLastWriteTimeUtc.
                var time = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                extensions[i] = new AgentExtensionInfo(name, size, time);
            }
            // A stream that ends after the extensions yields a status without files or digest.
            try
            {
                count = reader.ReadInt32();
            }
            catch
            {
                return new HostedAgentStatus(Array.AsReadOnly(names), extensions);
            }
            var hostFiles = new HostedAgentFile[count];
            for (int i = 0; i < count; i++)
            {
                var name = reader.ReadString();
                var size = reader.ReadInt64();
                // A zero offset matches the UtcTicks written by the sender.
                var time = new DateTimeOffset(reader.ReadInt64(), TimeSpan.Zero);
                hostFiles[i] = new HostedAgentFile(name, size, time);
            }

            string contentDigest;
            try
            {
                contentDigest = reader.ReadString();
            }
            catch
            {
                contentDigest = null;
            }

            return new HostedAgentStatus(Array.AsReadOnly(names), extensions, Array.AsReadOnly(hostFiles), contentDigest);
        }

        private static AssemblyName TryGetAssemblyName(string fileName)
        {
            // Only .dll files, in any letter case, are probed. A file that fails to load as an
            // assembly is skipped rather than failing the whole status.
            if (!fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                return null;

            try
            {
                return AssemblyName.GetAssemblyName(fileName);
            }
            catch
            {
                return null;
            }
        }
        private static string ComputeDigest(string rootPath, IEnumerable<HostedAgentFile> files)
        {
            // Each file is opened from rootPath plus its relative name, with any backslash
            // converted to the platform separator.
            return AgentUpdatePackage.ComputeDigest(files, f => f.Name, f => File.OpenRead(Path.Combine(rootPath, f.Name.Replace('\\', Path.DirectorySeparatorChar))));
        }
    }
}
