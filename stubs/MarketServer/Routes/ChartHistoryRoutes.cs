// Stand-in for the real back end: the daily candles the chart windows draw (api.market-data.example/api/chart/history).
namespace MarketServer.Routes;

internal static class ChartHistoryRoutes
{
    public static void Map(WebApplication app)
    {
        // The stock's closed daily candles from dbo.DailyPrice_History, oldest first.
        app.MapGet("/api/chart/history", async (string symbol) =>
        {
            var t = new TableAnswer().Column("Date", "DateTime").Column("Open", "Decimal").Column("High", "Decimal")
                .Column("Low", "Decimal").Column("Close", "Decimal").Column("Volume", "Int64");
            foreach (var r in await Db.QueryAsync("SELECT History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME FROM dbo.DailyPrice_History WHERE ID = @id ORDER BY History_date", ("@id", symbol.Trim())))
                t.Row(Db.Date(r["History_date"]), Db.Dec(r["OPEN_Price"]), Db.Dec(r["HIGH"]), Db.Dec(r["LOW"]), Db.Dec(r["LAST"]), Db.Long(r["VOLUME"]));
            return t.ToResult();
        });
    }
}
