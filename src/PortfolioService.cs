/*
 * Loads all of a user's UserPortfolio rows as a DataTable through the shared database helper. The
 * user id goes in as a typed uniqueidentifier parameter rather than being written into the SQL
 * text.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Threading.Tasks;

public class PortfolioService
{
    public static async Task<DataTable> GetUserPortfolioAsync(Guid userId)
    {
        string query = "SELECT * FROM UserPortfolio WHERE UserId = @UserId";
        var parameters = new SqlParameter[]
        {
            new SqlParameter("@UserId", SqlDbType.UniqueIdentifier) { Value = userId }
        };

        return await MarketExplorer.Database.ExecuteQueryAsync(query, parameters);
    }
}
