/*
 * Runs a SQL text against the database named by the MarketDB connection string and returns every
 * result row in a new DataTable.
 */
using System.Configuration;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace MarketExplorerWinForms.Helpers
{
    public static class SqlHelper
    {
        public static async Task<DataTable> ExecuteQueryAsync(string sql)
        {
            string connectionString = ConfigurationManager.ConnectionStrings["MarketDB"].ConnectionString;
            using var connection = new SqlConnection(connectionString);
            using var command = new SqlCommand(sql, connection);

            var table = new DataTable();
            await connection.OpenAsync();

            using var reader = await command.ExecuteReaderAsync();
            // Load reads the reader fully before the using declarations dispose it and the
            // connection at method exit.
            table.Load(reader);

            return table;
        }
    }
}
