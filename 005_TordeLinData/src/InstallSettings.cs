/*
 * Holds the choices for one install in a single shared instance, checks them for data binding, and
 * tests a database connection before the install. While InstallSqlExpress is true (the default),
 * ConnectionString returns a fixed local instance string and ignores the stored value.
 * InstallToSqlInstance, SanitizedConnectionString and the parse check all follow whichever string
 * that getter returns. Setters go through SetValue or SetValueWithDependents so bound views hear
 * about the property and its dependents. Choosing a new ProductToInstall always rewrites
 * TargetDirectory, so a directory entered before that choice is overwritten.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TordeLin.Data
{
    public sealed class InstallSettings : ViewModel, IDataErrorInfo
    {
        private string connectionString;
        private string databaseName;
        private string targetDirectory;
        private bool useIIS;
        private bool ceipEnabled;
        private InstallableProduct productToInstall;
        private InstalledProduct productToUpgrade;
        /// <summary>
        /// Defaults to true, so a fresh instance reports the fixed local connection string until
        /// the user chooses an existing server.
        /// </summary>
        private bool installSqlExpress = true;

        /// <summary>
        /// Needs at least one letter, digit or underscore and nothing else; e.g. "My_Db1" passes,
        /// while "my-db" and an empty name fail.
        /// </summary>
        private static readonly Regex SqlConformingNameRegex = new Regex(@"^[a-zA-Z0-9_]+$", RegexOptions.Compiled);

        /// <summary>
        /// Private, so the static Instance is the only instance.
        /// </summary>
        private InstallSettings()
        {
        }

        /// <summary>
        /// Only ConnectionString and DatabaseName are checked; every other column gets an empty
        /// string. A null DatabaseName is tested as empty and so reports invalid characters.
        /// </summary>
        string IDataErrorInfo.this[string columnName] {
            get
            {
                switch (columnName)
                {
                    case nameof(this.ConnectionString): return this.ConnectionStringErrorMessage();
                    case nameof(this.DatabaseName):
                        if (!SqlConformingNameRegex.IsMatch(this.DatabaseName ?? string.Empty))
                            return "Invalid characters in database name.";
                        break;
                }

                return string.Empty;
            }
        }
        public static InstallSettings Instance { get; } = new InstallSettings();
        public string ConnectionString
        {
            // While InstallSqlExpress is true, a typed value is kept in the field but not
            // returned; setting it back to false exposes that value again.
            get => this.installSqlExpress  ? @"Data Source=localhost\Privobex; Integrated Security=True;" : this.connectionString;
            // Also notifies InstallToSqlInstance, because that value is parsed from this string.
            set => this.SetValueWithDependents(ref this.connectionString, value, nameof(this.InstallToSqlInstance), nameof(ConnectionString));
        }
        public string SanitizedConnectionString
        {
            get
            {
                try
                {
                    // Any parse failure falls to the catch and yields "<ERROR>", so the binding
                    // never sees an exception.
                    var builder = new SqlConnectionStringBuilder(this.ConnectionString);
                    // Only a non-empty password is masked; without one the original text is
                    // returned, not the builder's normalized form.
                    if (!string.IsNullOrEmpty(builder.Password))
                    {
                        builder.Password = "<redacted>";
                        return builder.ToString();
                    }
                    else
                    {
                        return this.ConnectionString;
                    }
                }
                catch
                {
                    return "<ERROR>";
                }
            }
        }
        public string DatabaseName
        {
            get => this.databaseName;
            set => this.SetValue(ref this.databaseName, value);
        }
        public bool UseIIS
        {
            get => this.useIIS;
            set => this.SetValue(ref this.useIIS, value);
        }
        public bool InstallSqlExpress
        {
            get => this.installSqlExpress;
            // Notifies ConnectionString and InstallToSqlInstance too, because the getter switches
            // between the fixed string and the stored one.
            set => this.SetValueWithDependents(ref this.installSqlExpress, value, nameof(this.InstallToSqlInstance), nameof(this.DoNotInstallSqlExpress), nameof(this.InstallSqlExpress), nameof(this.ConnectionString));
        }
        public bool CeipEnabled
        {
            get => this.ceipEnabled;
            set => this.SetValue(ref this.ceipEnabled, value);
        }
        public InstallableProduct ProductToInstall
        {
            get => this.productToInstall;
            set
            {
                // Read before the change, so the check below can tell whether DatabaseName still
                // holds the previous product's name.
                var oldName = this.ProductToInstall?.Name;
                if (this.SetValue(ref this.productToInstall, value))
                {
                    var newDefaultDatabaseName = value?.Product?.ToString();
                    // DatabaseName is replaced only while it equals the old product's Name. With
                    // no product yet, both are null, so the first choice fills it in; a different
                    // name typed by the user is kept.
                    if (oldName == this.DatabaseName)
                        this.DatabaseName = newDefaultDatabaseName ?? string.Empty;
                    // TargetDirectory is reset on every change: to Program Files joined with the
                    // product's text, or to empty when there is none.
                    if (!string.IsNullOrEmpty(newDefaultDatabaseName))
                    {
                        this.TargetDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), newDefaultDatabaseName);
                    }
                    else
                    {
                        this.TargetDirectory = string.Empty;
                    }
                }
            }
        }
        public InstalledProduct ProductToUpgrade
        {
            get => this.productToUpgrade;
            set => this.SetValue(ref this.productToUpgrade, value);
        }
        /// <summary>
        /// An upgrade target takes precedence over a product for a new install.
        /// </summary>
        public InstallableProduct ProductToUpgradeOrInstall => this.ProductToUpgrade ?? this.ProductToInstall;
        public string InstallToSqlInstance
        {
            get 
            {
                // Returns the Data Source part, e.g. the local instance from the fixed string;
                // null when the string does not parse.
                try
                {
                    var conn = new SqlConnectionStringBuilder(ConnectionString);
                    return conn.DataSource;
                }
                catch
                {
                    return null;
                }
            }
        }
        public bool DoNotInstallSqlExpress => !this.InstallSqlExpress;
        public string TargetDirectory
        {
            get => this.targetDirectory;
            set => this.SetValue(ref this.targetDirectory, value);
        }
        private string ConnectionStringNoPooling
        {
            get
            {
                // Pooling is off, so disposing the test connection closes it instead of returning
                // it to the pool.
                return new SqlConnectionStringBuilder(this.ConnectionString) { Pooling = false }.ToString();
            }
        }
        string IDataErrorInfo.Error => string.Empty;

        /// <summary>
        /// Returns an empty string when the checks pass and a message otherwise; with
        /// InstallSqlExpress on, nothing is checked. Only the open is guarded, so exceptions from
        /// the later queries reach the caller.
        /// </summary>
        public async Task<string> ValidateDatabaseConnectionAsync()
        {
            if (InstallSqlExpress) return string.Empty;
            using (var conn = new SqlConnection(this.ConnectionStringNoPooling))
            {
                try
                {
                    await conn.OpenAsync();
                }
                catch (Exception ex)
                {
                    return "Could not connect to database: " + ex.Message;
                }
                // Reuses the already open connection and passes the database name as a parameter
                // rather than in the SQL text.
                async System.Threading.Tasks.Task<object> queryScalarAsync(string query, string databaseNameParameter = null)
                {
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        if (databaseNameParameter != null)
                            cmd.Parameters.AddWithValue("@databaseName", databaseNameParameter);
                        return await cmd.ExecuteScalarAsync();
                    }
                }

                // DB_ID yields NULL for a missing database, which arrives as DBNull; in that case
                // the login must hold the dbcreator server role instead.
                if (Convert.IsDBNull(await queryScalarAsync("SELECT DB_ID(@databaseName)", this.DatabaseName ?? string.Empty)))
                {
                    // The cast turns false and any non-bit result alike into a failure, so only a
                    // definite true passes.
                    if (await queryScalarAsync("SELECT CAST(IS_SRVROLEMEMBER('dbcreator') AS BIT)") as bool? != true)
                        return $"Database {this.DatabaseName} does not exist and the current user does not have the privileges required to create it.";
                }
                else
                {
                    // Ownership is checked in the target database, not the connection's default one.
                    await conn.ChangeDatabaseAsync(this.DatabaseName);
                    // Same rule as above: anything but a definite true for db_owner in the target
                    // database fails.
                    if (await queryScalarAsync("SELECT CAST(IS_MEMBER('db_owner') AS BIT)") as bool? != true)
                        return "Installation requires dbo privileges.";
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// The builder is created only for its parse check, and its value is unused; the exception
        /// text becomes the message.
        /// </summary>
        private string ConnectionStringErrorMessage()
        {
            try
            {
                var sb = new SqlConnectionStringBuilder(this.ConnectionString);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return string.Empty;
        }
    }
}
