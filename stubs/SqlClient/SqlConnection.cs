// Stand-in for Microsoft.Data.SqlClient.SqlConnection: opens the SQLite file named by "Data Source"
// (WAL journal, 5 s busy timeout, foreign keys off) and registers the T-SQL functions on it.
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnection : DbConnection, ICloneable, IAsyncDisposable
    {
        static SqlConnection() { SQLitePCL.Batteries_V2.Init(); }

        string _connectionString = "";
        internal SqliteConnection? Inner { get; private set; }
        internal SqlTransaction? CurrentTransaction { get; set; }

        public SqlConnection() { }
        public SqlConnection(string? connectionString) { _connectionString = connectionString ?? ""; }

#pragma warning disable CS8765
        public override string ConnectionString { get => _connectionString; set => _connectionString = value ?? ""; }
#pragma warning restore CS8765
        public override string Database => Builder.InitialCatalog is { Length: > 0 } c ? c : "main";
        public override string DataSource => Builder.DataSource;
        /// <summary>
        /// This gives "SQLite " and the SQLite version, even while closed, unlike SqlClient, which
        /// throws on a closed connection and reports the SQL Server version.
        /// </summary>
        public override string ServerVersion => "SQLite " + (Inner?.ServerVersion ?? "");
        public override ConnectionState State => Inner?.State == ConnectionState.Open ? ConnectionState.Open : ConnectionState.Closed;
        public override int ConnectionTimeout => Builder.ConnectTimeout;
        SqlConnectionStringBuilder Builder => new SqlConnectionStringBuilder(_connectionString);

        /// <summary>
        /// This does nothing here, unlike SqlClient, which switches the open connection to the
        /// named database.
        /// </summary>
        public override void ChangeDatabase(string databaseName) { }

        public override void Open()
        {
            if (Inner != null) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            string path = Builder.DataSource;
            if (string.IsNullOrWhiteSpace(path)) throw new SqlException("The connection string has no Data Source (the SQLite database file).", 53, null);
            var inner = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
                DefaultTimeout = 30
            }.ToString());
            try
            {
                inner.Open();
                using (var cmd = inner.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA busy_timeout = 5000; PRAGMA journal_mode = WAL; PRAGMA foreign_keys = OFF;";
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SqliteException e)
            {
                inner.Dispose();
                throw SqlException.From(e, null);
            }
            SqlFunctions.Register(inner);
            Inner = inner;
        }

        public override void Close()
        {
            CurrentTransaction = null;
            Inner?.Dispose();
            Inner = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        public ValueTask DisposeAsync() { Dispose(); return default; }

        public new SqlTransaction BeginTransaction() => BeginTransaction(IsolationLevel.Unspecified);
        public new SqlTransaction BeginTransaction(IsolationLevel iso) => (SqlTransaction)BeginDbTransaction(iso);
        public Task<SqlTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default) => Task.FromResult(BeginTransaction());

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (Inner == null) throw new InvalidOperationException("BeginTransaction requires an open and available Connection.");
            if (CurrentTransaction != null) throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            // Unspecified and ReadUncommitted both become Serializable here, whereas SqlClient
            // keeps ReadUncommitted as asked.
            var level = isolationLevel == IsolationLevel.ReadUncommitted || isolationLevel == IsolationLevel.Unspecified
                ? IsolationLevel.Serializable : isolationLevel;
            try { CurrentTransaction = new SqlTransaction(this, Inner.BeginTransaction(level)); }
            catch (SqliteException e) { throw SqlException.From(e, null); }
            return CurrentTransaction;
        }

        public new SqlCommand CreateCommand() => new SqlCommand(null, this);
        protected override DbCommand CreateDbCommand() => CreateCommand();
        public object Clone() => new SqlConnection(_connectionString);
    }
}
