/*
 * Loads dbo.DailyPriceIndicators into a DataTable under the column names the radar form binds to;
 * TRY_CAST turns close and Williams %R values that cannot convert into NULL instead of failing the
 * query.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace MarketExplorerWinForms
{
public static class WilliamsRadarDataLoader
{
    public static DataTable LoadFromDatabase(string whereClause = null, int? top = null)
{
    using var con = MarketExplorer.Database.GetConnection();
    // top = 50 yields "TOP (50) "; null adds nothing, so every row is returned.
    string topClause = top.HasValue ? $"TOP ({top.Value}) " : string.Empty;
    var sql = $@"
SELECT {topClause}
    ID AS [Symbol],
    NAME AS [Name],
    TRY_CAST(LAST AS float) AS [Close],
    TRY_CAST(s10daysma_1 AS float) AS [Williams %R],
    Advice AS [النصيحة],
    Arrow_case AS [حالة السهم],
    CHG AS [التغير]
FROM dbo.DailyPriceIndicators
";

    if (!string.IsNullOrWhiteSpace(whereClause))
        sql += " " + whereClause;

    var dt = new DataTable();
    con.Open();

    using var cmd = new SqlCommand(sql, con);
    cmd.CommandTimeout = 120;
    using var r = cmd.ExecuteReader();
    dt.Load(r);
    return dt;
}

}
}
