/*
 * Holds an editable copy of a product's shared configuration file for data binding and validates
 * it. One constructor reads a configuration file, unprotecting the encryption key and joining the
 * URL list with ';'. ToConfigFile reverses this, protecting the key again and splitting the URLs.
 * Error gathers every validation message, while the indexer returns the message for a single
 * property.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.Configuration;
using Privobex.UPack;
using TordeLin.Properties;

namespace TordeLin.Data
{
    public sealed class SharedConfigFileViewModel : ViewModel, IDataErrorInfo
    {
        private static readonly Regex UrlRegex = new Regex(
            "^https?://[^:/]+:[0-9]+/?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant
        );
        private string connectionString;
        private string encryptionKey;
        private bool webServerEnabled;
        private string webServerUrls;

        /// <summary>
        /// A null source gives null strings, no product and a disabled web server.
        /// </summary>
        public SharedConfigFileViewModel(SharedConfigFileViewModel other)
        {
            this.Product = other?.Product;
            this.connectionString = other?.ConnectionString;
            this.encryptionKey = other?.EncryptionKey;
            this.webServerEnabled = other?.WebServerEnabled ?? false;
            this.webServerUrls = other?.WebServerUrls;
        }
        public SharedConfigFileViewModel(InstalledProduct product, PrivobexProductConfigurationFile file)
        {
            this.Product = product;
            this.connectionString = file?.ConnectionString;
            this.encryptionKey = AH.Unprotect(file?.EncryptionKey);
            this.webServerEnabled = file?.WebServerEnabled ?? false;
            // A file without URLs gives an empty string rather than null.
            this.webServerUrls = string.Join(";", file?.WebServerUrls ?? new string[0]);
        }

        public InstalledProduct Product { get; }
        public string ConnectionString
        {
            get => this.connectionString;
            set => this.SetValue(ref this.connectionString, value);
        }
        public string EncryptionKey
        {
            get => this.encryptionKey;
            set => this.SetValue(ref this.encryptionKey, value);
        }
        public bool WebServerEnabled
        {
            get => this.webServerEnabled;
            set => this.SetValue(ref this.webServerEnabled, value);
        }
        public string WebServerUrls
        {
            get => this.webServerUrls;
            set => this.SetValue(ref this.webServerUrls, value);
        }
        /// <summary>
        /// Joins the non-empty messages with newlines; the result is empty when all three checks
        /// pass.
        /// </summary>
        public string Error => string.Join(System.Environment.NewLine,
            new[]
            {
                this.ValidateConnectionString(),
                this.ValidateEncryptionKey(),
                this.ValidateWebServerUrls()
            }
            .Where(s => !string.IsNullOrEmpty(s))
        );
        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case nameof(this.ConnectionString): return ValidateConnectionString();
                    case nameof(this.EncryptionKey): return ValidateEncryptionKey();
                    case nameof(this.WebServerUrls): return ValidateWebServerUrls();
                    default: return string.Empty;
                }
            }
        }

        public PrivobexProductConfigurationFile ToConfigFile()
        {
            var value = new PrivobexProductConfigurationFile();
            value.ConnectionString = this.ConnectionString;
            value.EncryptionKey = AH.CreateSecureString(this.EncryptionKey);
            value.WebServerEnabled = this.WebServerEnabled;
            // RemoveEmptyEntries drops the blank in e.g. "a;;b", and null URLs stay null.
            value.WebServerUrls = this.WebServerUrls?.Split(';', StringSplitOptions.RemoveEmptyEntries);
            return value;
        }

        private string ValidateConnectionString()
        {
            var newValue = this.ConnectionString;
            // Whitespace-only text counts as missing; otherwise the builder's parse error text is
            // appended to the resource message.
            if (string.IsNullOrWhiteSpace(newValue))
                return Resources.ErrorConnectionStringRequired;

            try
            {
                new SqlConnectionStringBuilder(newValue);
            }
            catch (Exception ex)
            {
                return Resources.ErrorInvalidConnectionString + ex.Message;
            }

            return string.Empty;
        }
        private string ValidateEncryptionKey()
        {
            // An empty key is allowed; any other key must be exactly 32 characters that
            // HexString.Parse accepts.
            var newValue = this.EncryptionKey;
            if (string.IsNullOrEmpty(newValue))
                return string.Empty;

            if (newValue.Length != 32)
                return Resources.ErrorInvalidEncryptionKey;

            try
            {
                HexString.Parse(newValue);
            }
            catch
            {
                return Resources.ErrorInvalidEncryptionKey;
            }

            return string.Empty;
        }
        private string ValidateWebServerUrls()
        {
            var newValue = this.WebServerUrls;
            if (string.IsNullOrWhiteSpace(newValue))
                return string.Empty;

            // Splits without dropping empty parts, so a trailing ';' leaves an empty segment that
            // fails the pattern.
            foreach (var url in newValue.Split(';'))
            {
                if (!UrlRegex.IsMatch(url))
                    return Resources.ErrorInvalidWebServerUrls;
            }

            return string.Empty;
        }
    }
}
