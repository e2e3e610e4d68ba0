// Stand-in for Microsoft.Data.SqlClient.SqlConnectionStringBuilder: the keys the program reads and sets.
// "Data Source" is the path of the SQLite file; the SQL-Server-only keys are kept but mean nothing here.
using System.Data.Common;

namespace Microsoft.Data.SqlClient
{
    /// <summary>
    /// Any key is accepted, as in DbConnectionStringBuilder, unlike SqlClient's builder, which
    /// throws ArgumentException for an unknown keyword.
    /// </summary>
    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder() { }
        public SqlConnectionStringBuilder(string? connectionString) { ConnectionString = connectionString ?? ""; }

        public string DataSource
        {
            get => Get("Data Source") ?? Get("Server") ?? Get("DataSource") ?? Get("Address") ?? "";
            set { Remove("Server"); Remove("DataSource"); Remove("Address"); this["Data Source"] = value; }
        }

        public string InitialCatalog
        {
            get => Get("Initial Catalog") ?? Get("Database") ?? "";
            set { Remove("Database"); this["Initial Catalog"] = value; }
        }

        public int ConnectTimeout
        {
            get => int.TryParse(Get("Connect Timeout") ?? Get("Connection Timeout") ?? Get("Timeout"), out var s) ? s : 15;
            set { Remove("Connection Timeout"); Remove("Timeout"); this["Connect Timeout"] = value; }
        }

        public string UserID { get => Get("User ID") ?? ""; set => this["User ID"] = value; }
        public string Password { get => Get("Password") ?? ""; set => this["Password"] = value; }
        public bool IntegratedSecurity
        {
            get => (Get("Integrated Security") ?? "").ToLowerInvariant() is "true" or "sspi" or "yes";
            set => this["Integrated Security"] = value;
        }
        public bool TrustServerCertificate
        {
            get => (Get("TrustServerCertificate") ?? "").ToLowerInvariant() is "true" or "yes";
            set => this["TrustServerCertificate"] = value;
        }

        string? Get(string key) => TryGetValue(key, out var v) && v != null ? v.ToString() : null;
    }
}
