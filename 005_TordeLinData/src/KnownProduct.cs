/*
 * Provides a fixed list of three known products, each with a short code, two Windows service
 * names, a description and a default port, plus a case-insensitive lookup by name.
 */
using System;
using System.Collections.Generic;
using TordeLin.Properties;

namespace TordeLin.Data
{
    public sealed class KnownProduct
    {
        private readonly string registryKey;

        private KnownProduct(string name, string code, string serviceName, string webServerServiceName, string description, int defaultPort, string registryKey = null)
        {
            this.Name = name;
            this.Code = code;
            this.ServiceName = serviceName;
            this.WebServerServiceName = webServerServiceName;
            this.Description = description;
            this.DefaultPort = defaultPort;
            this.registryKey = registryKey;
        }

        /// <summary>
        /// Built once when the type initializes and wrapped read-only, so callers cannot change the
        /// list.
        /// </summary>
        public static IReadOnlyCollection<KnownProduct> AllProducts { get; } = GetAllProducts();
        public string Name { get; }
        public string Code { get; }
        public string ServiceName { get; }
        public string WebServerServiceName { get; }
        /// <summary>
        /// Falls back to Name; only the OT entry sets its own key.
        /// </summary>
        public string RegistryKeyName => this.registryKey ?? this.Name;
        public string Description { get; }
        public int DefaultPort { get; }
        public override string ToString() => this.Name;
        /// <summary>
        /// Compares Name while ignoring case, so a lowercased name still matches; null or unknown
        /// text gives false.
        /// </summary>
        public static bool IsKnownProduct(string name)
        {
            foreach (var product in KnownProduct.AllProducts)
            {
                if (product.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
        private static IReadOnlyCollection<KnownProduct> GetAllProducts()
        {
            return Array.AsReadOnly(new[]
            {
                new KnownProduct("BuildMaster", "BM", "INEDOBMSVC", "INEDOBMWEBSRV", Resources.BuildMasterDescription, 8622),
                new KnownProduct("ProGet", "PG", "INEDOPROGETSVC", "INEDOPROGETWEBSVC", Resources.ProGetDescription, 8624),
                new KnownProduct("Otter", "OT", "INEDOOTTERSVC", "INEDOOTTERWEBSVC", Resources.OtterDescription, 8626, "PrivobexOtter"),
            });
        }
    }
}
