// Stand-in for Microsoft.Data.SqlClient.SqlCommand: runs T-SQL text or a stored procedure through the
// translation to SQLite (TSqlBatch) and hands back rows affected, a scalar or a reader over the result sets.
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlCommand : DbCommand, ICloneable, IAsyncDisposable
    {
        string _text = "";

        public SqlCommand() { }
        public SqlCommand(string? cmdText) { _text = cmdText ?? ""; }
        public SqlCommand(string? cmdText, SqlConnection? connection) : this(cmdText) { Connection = connection; }
        public SqlCommand(string? cmdText, SqlConnection? connection, SqlTransaction? transaction) : this(cmdText, connection) { Transaction = transaction; }

#pragma warning disable CS8765
        public override string CommandText { get => _text; set => _text = value ?? ""; }
#pragma warning restore CS8765
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public new SqlConnection? Connection { get; set; }
        protected override DbConnection? DbConnection { get => Connection; set => Connection = (SqlConnection?)value; }
        public new SqlParameterCollection Parameters { get; } = new SqlParameterCollection();
        protected override DbParameterCollection DbParameterCollection => Parameters;
        public new SqlTransaction? Transaction { get; set; }
        protected override DbTransaction? DbTransaction { get => Transaction; set => Transaction = (SqlTransaction?)value; }

        /// <summary>
        /// Cancel does nothing in this stub, unlike SqlClient, which asks the server to stop the
        /// running command, and Prepare does nothing either.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        public new SqlParameter CreateParameter() => new SqlParameter();
        protected override DbParameter CreateDbParameter() => CreateParameter();
        public object Clone()
        {
            var c = new SqlCommand(_text, Connection, Transaction) { CommandType = CommandType, CommandTimeout = CommandTimeout };
            foreach (SqlParameter p in Parameters)
                c.Parameters.Add(new SqlParameter { ParameterName = p.ParameterName, Value = p.Value, Direction = p.Direction, Size = p.Size, Precision = p.Precision, Scale = p.Scale });
            return c;
        }

        TSqlBatch Run()
        {
            // Every execute method gets this same message naming ExecuteReader, and so does a null
            // Connection, whereas SqlClient names the calling method and reports a missing
            // Connection separately. The command's Transaction is not checked here, where
            // SqlClient throws when it does not match the connection's pending transaction.
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("ExecuteReader requires an open and available Connection. The connection's current state is closed.");
            var batch = new TSqlBatch(Connection, CommandTimeout);
            if (CommandType == CommandType.StoredProcedure) batch.RunProcedure(ProcedureName(_text), Parameters);
            else batch.RunText(_text, Parameters);
            return batch;
        }

        // [db].dbo.Name -> Name
        static string ProcedureName(string text)
        {
            var tokens = TSqlTokens.Read(text);
            return tokens.Count == 0 ? text : tokens[tokens.Count - 1].Bare;
        }

        public override int ExecuteNonQuery() => Run().RecordsAffected;

        public override object? ExecuteScalar()
        {
            var batch = Run();
            foreach (var rs in batch.Results)
                return rs.Rows.Count > 0 && rs.Names.Length > 0 ? rs.Rows[0][0] : null;
            return null;
        }

        public new SqlDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);
        public new SqlDataReader ExecuteReader(CommandBehavior behavior)
        {
            var batch = Run();
            var reader = new SqlDataReader(batch.Results, batch.RecordsAffected);
            if ((behavior & CommandBehavior.CloseConnection) != 0) reader.Closed += () => Connection?.Close();
            return reader;
        }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);

        public new Task<SqlDataReader> ExecuteReaderAsync() => ExecuteReaderAsync(CommandBehavior.Default, CancellationToken.None);
        public new Task<SqlDataReader> ExecuteReaderAsync(CancellationToken cancellationToken) => ExecuteReaderAsync(CommandBehavior.Default, cancellationToken);
        public new Task<SqlDataReader> ExecuteReaderAsync(CommandBehavior behavior) => ExecuteReaderAsync(behavior, CancellationToken.None);
        public new Task<SqlDataReader> ExecuteReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        {
            // The command runs synchronously, and the token is checked only before it starts,
            // unlike SqlClient, which executes asynchronously.
            if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<SqlDataReader>(cancellationToken);
            try { return Task.FromResult(ExecuteReader(behavior)); }
            catch (Exception e) { return Task.FromException<SqlDataReader>(e); }
        }
        protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
            => await ExecuteReaderAsync(behavior, cancellationToken).ConfigureAwait(false);

        public ValueTask DisposeAsync() { Dispose(); return default; }
    }
}
