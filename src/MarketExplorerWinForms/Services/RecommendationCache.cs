/*
 * Keeps one price per stock and type per day in a SQL table, and returns the newest stored price.
 * Each call opens its own connection. Write failures are shown to the user, while read failures
 * come back as null.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Windows.Forms;

public static class RecommendationCache
{
    public static void StorePrice(string type, string stockName, double price)
    {

        try
        {
            using var conn = MarketExplorer.Database.GetConnection();
            conn.Open();
            // A row is inserted only if none exists for this stock and type on today's server
            // date. For example, storing 10.5 in the morning and 11 later that day keeps 10.5.
            string query = @"
                IF NOT EXISTS (
                    SELECT 1 FROM RecommendationCache 
                    WHERE StockName = @StockName AND Type = @Type AND CAST(CreatedAt AS DATE) = CAST(GETDATE() AS DATE)
                )
                BEGIN
                    INSERT INTO RecommendationCache (Type, StockName, Price, CreatedAt)
                    VALUES (@Type, @StockName, @Price, GETDATE())
                END";
            using var cmd = new SqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@Type", type);
            cmd.Parameters.AddWithValue("@StockName", stockName);
            cmd.Parameters.AddWithValue("@Price", price);

            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // The error is shown and then swallowed, so callers cannot tell whether the save
            // happened.
            MessageBox.Show("❌ خطأ أثناء حفظ التوصية في قاعدة البيانات: " + ex.Message);
        }
    }


    public static double? GetStoredPrice(string type, string stockName)
    {
        try
        {
            using var conn = MarketExplorer.Database.GetConnection();
            conn.Open();
            // Takes the latest row whatever its date, so an earlier day's price is returned when
            // today has none.
            string query = @"
                SELECT TOP 1 Price
                FROM RecommendationCache
                WHERE StockName = @StockName AND Type = @Type
                ORDER BY CreatedAt DESC";
            using var cmd = new SqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@Type", type);
            cmd.Parameters.AddWithValue("@StockName", stockName);

            object result = cmd.ExecuteScalar();
            return result != null ? Convert.ToDouble(result) : null;
        }
        catch
        {
            return null;
        }
    }
}
