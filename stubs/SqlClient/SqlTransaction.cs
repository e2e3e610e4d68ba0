// Stand-in for Microsoft.Data.SqlClient.SqlTransaction, over a SQLite transaction.
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlTransaction : DbTransaction, System.IAsyncDisposable
    {
        readonly SqlConnection _connection;
        internal SqliteTransaction Inner { get; }
        bool _done;

        internal SqlTransaction(SqlConnection connection, SqliteTransaction inner) { _connection = connection; Inner = inner; }

        public new SqlConnection? Connection => _done ? null : _connection;
        protected override DbConnection? DbConnection => Connection;
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        public override void Commit() { Inner.Commit(); End(); }
        public override void Rollback() { Inner.Rollback(); End(); }
        /// <summary>
        /// A cancelled token is ignored here and the commit runs synchronously, whereas
        /// DbTransaction's default CommitAsync returns a cancelled task when the token is already
        /// cancelled.
        /// </summary>
        public Task CommitAsync(CancellationToken cancellationToken = default) { Commit(); return Task.CompletedTask; }
        public Task RollbackAsync(CancellationToken cancellationToken = default) { Rollback(); return Task.CompletedTask; }

        void End()
        {
            _done = true;
            if (_connection.CurrentTransaction == this) _connection.CurrentTransaction = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose(); // rolls back when neither committed nor rolled back
                End();
            }
            base.Dispose(disposing);
        }

        public ValueTask DisposeAsync() { Dispose(); return default; }
    }
}
