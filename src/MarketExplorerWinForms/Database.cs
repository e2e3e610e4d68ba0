/*
 * Runs SQL text against the SQL Server database named by the "MarketDB" configuration entry,
 * opening a new connection for every call and disposing it before the call returns. The
 * synchronous and asynchronous helpers follow one pattern: open, build a command with a 30-second
 * timeout, execute, and on any exception raise OnConnectionError with the message and return a
 * sentinel (null for scalars and tables, -1 for row counts) instead of throwing. Callers must
 * check for those sentinels and subscribe to the event to learn why a call failed.
 * ExecuteTransactionAsync differs: it rolls back and rethrows, and it never raises the event.
 */
using System;
using System.Configuration;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace MarketExplorer
{
    public static class Database
    {
        /// <summary>
        /// Raised with the exception text whenever a helper swallows a failure. With no subscriber,
        /// the sentinel return value is the only sign that something went wrong.
        /// </summary>
        public static event Action<string> OnConnectionError;

        /// <summary>
        /// Read from configuration again on every access. A missing entry throws
        /// InvalidOperationException. Inside the helpers' try blocks, that exception is reported
        /// through OnConnectionError like any other failure.
        /// </summary>
        private static string connectionString
        {
            get
            {
                var cs = ConfigurationManager.ConnectionStrings["MarketDB"]?.ConnectionString;
                if (cs == null)
                    throw new InvalidOperationException("إعداد الاتصال MarketDB غير موجود في App.config.");
                return cs;
            }
        }

        public static string ConnectionString => connectionString;

        /// <summary>
        /// Returns a connection that is not yet open. The caller owns it and must open and dispose
        /// it.
        /// </summary>
        public static SqlConnection GetConnection()
        {
            return new SqlConnection(connectionString);
        }

        /// <summary>
        /// Null is ambiguous here: ExecuteScalar also yields null when the query returns no rows,
        /// and DBNull.Value for a SQL NULL, so null alone does not prove a failure.
        /// </summary>
        public static object ExecuteScalar(string query)
        {
            try
            {
                using (var conn = GetConnection())
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        // This limits only command execution. How long opening may take comes from
                        // the connection string's Connect Timeout.
                        cmd.CommandTimeout = 30; // seconds
                        return cmd.ExecuteScalar();
                    }
                }
            }
            catch (Exception ex)
            {
                OnConnectionError?.Invoke(ex.Message);
                return null;
            }
        }

        public static void TestSqlConnection()
        {
            // The builder is created before the try, so a missing or malformed connection string
            // escapes this method as an exception instead of showing the error box.
            var builder = new SqlConnectionStringBuilder(ConnectionString);

            try
            {
                using (var conn = GetConnection())
                {
                    conn.Open();
                    System.Windows.Forms.MessageBox.Show(
                        "✅ الاتصال بقاعدة البيانات ناجح\n" +
                        $"السيرفر: {builder.DataSource}\n" +
                        $"قاعدة البيانات: {conn.Database}",
                        "فحص مستكشف السوق",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // The catch has no open connection to query, so the database name comes from the
                // builder's InitialCatalog rather than conn.Database.
                System.Windows.Forms.MessageBox.Show(
                    "❌ تعذر الاتصال بقاعدة البيانات\n" +
                    $"السيرفر: {builder.DataSource}\n" +
                    $"قاعدة البيانات: {builder.InitialCatalog}\n" +
                    $"مهلة الاتصال: {builder.ConnectTimeout} ثانية\n\n" +
                    $"الخطأ:\n{ex.Message}",
                    "تشخيص اتصال SQL Server",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns null on failure. A query that succeeds but matches nothing returns an empty
        /// table, so the two cases stay distinguishable.
        /// </summary>
        public static DataTable ExecuteQuery(string query)
        {
            try
            {
                using (var conn = GetConnection())
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.CommandTimeout = 30;
                        using (var adapter = new SqlDataAdapter(cmd))
                        {
                            var dt = new DataTable();
                            adapter.Fill(dt);
                            return dt;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnConnectionError?.Invoke(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The -1 failure value collides with SqlCommand's own -1, which it returns for statements
        /// such as SELECT or when SET NOCOUNT ON suppresses counts.
        /// </summary>
        public static int ExecuteNonQuery(string query)
        {
            try
            {
                using (var conn = GetConnection())
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.CommandTimeout = 30;
                        return cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                OnConnectionError?.Invoke(ex.Message);
                return -1;
            }
        }

        // ==================== ASYNC METHODS ====================

        public static async Task<object> ExecuteScalarAsync(string query)
        {
            try
            {
                // Each await using disposes the command, then the connection, when the method
                // exits, which is after the awaited result has been read.
                await using var conn = GetConnection();
                await conn.OpenAsync();
                await using var cmd = new SqlCommand(query, conn);
                cmd.CommandTimeout = 30;
                return await cmd.ExecuteScalarAsync();
            }
            catch (Exception ex)
            {
                OnConnectionError?.Invoke(ex.Message);
                return null;
            }
        }

        public static async Task<DataTable> ExecuteQueryAsync(string query)
        {
            try
            {
                // The connection is disposed in an explicit finally, so it is released
                // asynchronously even when Fill throws. The outer catch then reports the error and
                // returns null.
                var conn = GetConnection();
                try
                {
                    await conn.OpenAsync();
                    using var cmd = new SqlCommand(query, conn);
                    cmd.CommandTimeout = 30;
                    using var adapter = new SqlDataAdapter(cmd);
                    var dt = new DataTable();
                    // SqlDataAdapter.Fill has no async form, so it runs on a thread-pool thread to
                    // keep the calling thread free. The connection stays open because the await
                    // completes before the finally disposes it.
                    await Task.Run(() => adapter.Fill(dt));
                    return dt;
                }
                finally
                {
                    if (conn != null) await conn.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                OnConnectionError?.Invoke(ex.Message);
                return null;
            }
        }

        public static async Task<int> ExecuteNonQueryAsync(string query)
        {
            try
            {
                await using var conn = GetConnection();
                await conn.OpenAsync();
                await using var cmd = new SqlCommand(query, conn);
                cmd.CommandTimeout = 30;
                return await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                OnConnectionError?.Invoke(ex.Message);
                return -1;
            }
        }

        public static async Task<DataTable> ExecuteParameterizedQueryAsync(string query, SqlParameter[] parameters)
        {
            try
            {
                var conn = GetConnection();
                try
                {
                    await conn.OpenAsync();
                    using var cmd = new SqlCommand(query, conn);
                    cmd.CommandTimeout = 30;
                    // There is no null check, unlike the non-query overload. A null array fails
                    // here inside the try, so the caller gets null and an error event.
                    cmd.Parameters.AddRange(parameters);
                    using var adapter = new SqlDataAdapter(cmd);
                    var dt = new DataTable();
                    await Task.Run(() => adapter.Fill(dt));
                    return dt;
                }
                finally
                {
                    if (conn != null) await conn.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                OnConnectionError?.Invoke(ex.Message);
                return null;
            }
        }

        public static async Task<int> ExecuteNonQueryAsync(string query, SqlParameter[] parameters)
        {
            try
            {
                await using var conn = GetConnection();
                await conn.OpenAsync();
                await using var cmd = new SqlCommand(query, conn);
                cmd.CommandTimeout = 30;
                // A null or empty array runs the text as an unparameterized command.
                if (parameters != null && parameters.Length > 0)
                    cmd.Parameters.AddRange(parameters);
                return await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                // Only this helper prefixes the message, so subscribers receive text in a
                // different format from the other helpers.
                OnConnectionError?.Invoke($"❌ خطأ في ExecuteNonQueryAsync: {ex.Message}");
                return -1;
            }
        }

        public static async Task<DataTable> ExecuteQueryAsync(string query, SqlParameter[] parameters)
        {
            try
            {
                // This behaves like ExecuteParameterizedQueryAsync, but it relies on await using
                // rather than an explicit finally to dispose the connection.
                await using var conn = GetConnection();
                await conn.OpenAsync();
                using var cmd = new SqlCommand(query, conn);
                cmd.CommandTimeout = 30;
                cmd.Parameters.AddRange(parameters);
                using var adapter = new SqlDataAdapter(cmd);
                var table = new DataTable();
                await Task.Run(() => adapter.Fill(table));
                return table;
            }
            catch (Exception ex)
            {
                OnConnectionError?.Invoke(ex.Message);
                return null;
            }
        }

        // ==================== Transaction ====================

        public static async Task ExecuteTransactionAsync(Func<SqlConnection, SqlTransaction, Task> transactionAction)
        {
            // Nothing here is turned into a sentinel. Configuration, open and action failures all
            // propagate to the caller. The action must set the supplied transaction on every
            // command it runs, because SqlClient rejects commands on a connection that has a
            // pending local transaction unless the command carries that transaction.
            await using var conn = GetConnection();
            await conn.OpenAsync();
            var transaction = await conn.BeginTransactionAsync();
            try
            {
                // The cast holds because SqlConnection hands out SqlTransaction objects.
                await transactionAction(conn, (SqlTransaction)transaction);
                await transaction.CommitAsync();
            }
            catch
            {
                // A failed action is undone before rethrowing. If RollbackAsync itself throws, its
                // exception replaces the original one.
                await transaction.RollbackAsync();
                throw;
            }
            finally
            {
                // The transaction is disposed here, before the connection, which await using
                // releases when the method scope ends.
                if (transaction != null) await transaction.DisposeAsync();
            }
        }
    }
}
