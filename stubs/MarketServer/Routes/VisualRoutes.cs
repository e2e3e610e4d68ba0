// Stand-in for the real back end: the per-stock quote, session and daily candles of the smart
// analysers and the stock guide (api.market-data.example/api/visual/…), and the stock list of the
// rebound radars (api/radars/rebound/stocks), read from dbo.DailyPrice and dbo.DailyPrice_History.
namespace MarketServer.Routes;

internal static class VisualRoutes
{
    public static void Map(WebApplication app)
    {
        // The stock's latest dbo.DailyPrice row (its live quote; go1m_1 = time of the row). Advice (GannPriceTimeForm):
        // LAST above the highest HIGH of the 5 closed sessions before its day → شراء فوري; below their lowest LOW → بيع; else انتظار.
        app.MapGet("/api/visual/quote", async (string symbol) =>
        {
            var rows = await Db.QueryAsync("SELECT TOP 1 ID, NAME, OPEN_Price, HIGH, LOW, LAST, VOLUME, CHG, TRADES, go1m_1 FROM dbo.DailyPrice WHERE ID = @id ORDER BY go1m_1 DESC", ("@id", symbol.Trim()));
            var t = new TableAnswer().Column("ID", "String").Column("NAME", "String").Column("OPEN_Price", "Decimal").Column("HIGH", "Decimal")
                .Column("LOW", "Decimal").Column("LAST", "Decimal").Column("VOLUME", "Int64").Column("CHG", "Decimal").Column("TRADES", "Int32").Column("go1m_1", "DateTime").Column("Advice", "String");
            var bars = await GannRoutes.HistoryAsync(symbol);
            foreach (var r in rows)
            {
                var prior = bars.Where(b => b.Date.Date < Db.Date(r["go1m_1"])!.Value.Date).TakeLast(5).ToList();
                string? advice = Db.Dec(r["LAST"]) is not decimal last || prior.Count == 0 ? null
                    : last > prior.Max(b => b.High) ? "شراء فوري" : last < prior.Min(b => b.Low) ? "بيع" : "انتظار";
                t.Row(Convert.ToString(r["ID"])!.Trim(), r["NAME"], Db.Dec(r["OPEN_Price"]), Db.Dec(r["HIGH"]), Db.Dec(r["LOW"]), Db.Dec(r["LAST"]),
                    Db.Long(r["VOLUME"]), Db.Dec(r["CHG"]), r["TRADES"] is null ? null : Convert.ToInt32(r["TRADES"]), Db.Date(r["go1m_1"]), advice);
            }
            return t.ToResult();
        });

        // SessionDate: the market's current session = the latest day of the live rows (go1m_1) and the collector's observations
        // (ObservedAt) that falls on a trading day, Sunday–Thursday (a quote of an earlier day is a stale quote, not today's candle).
        app.MapGet("/api/visual/session", async (string? symbol) =>
        {
            var rows = await Db.QueryAsync("SELECT CAST(go1m_1 AS DATE) AS go1m_1 FROM dbo.DailyPrice UNION SELECT CAST(ObservedAt AS DATE) FROM dbo.LiquidityWatcherSample");
            var t = new TableAnswer().Column("SessionDate", "DateTime");
            var days = rows.Select(r => Db.Date(r["go1m_1"])).OfType<DateTime>().Where(d => d.DayOfWeek is not (DayOfWeek.Friday or DayOfWeek.Saturday)).ToList();
            if (days.Count > 0) t.Row(days.Max().Date);
            return t.ToResult();
        });

        // The stock's closed daily candles, oldest first; callers read by position: date, open, high, low, close, volume
        // (VOLUME typed Decimal: GannPriceTimeForm reads every column after the date with GetDecimal).
        app.MapGet("/api/visual/history", async (string symbol) =>
        {
            var t = new TableAnswer().Column("History_date", "DateTime").Column("OPEN_Price", "Decimal").Column("HIGH", "Decimal")
                .Column("LOW", "Decimal").Column("LAST", "Decimal").Column("VOLUME", "Decimal");
            foreach (var r in await Db.QueryAsync("SELECT History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME FROM dbo.DailyPrice_History WHERE ID = @id ORDER BY History_date", ("@id", symbol.Trim())))
                t.Row(Db.Date(r["History_date"]), Db.Dec(r["OPEN_Price"]), Db.Dec(r["HIGH"]), Db.Dec(r["LOW"]), Db.Dec(r["LAST"]), Db.Dec(r["VOLUME"]));
            return t.ToResult();
        });

        // Every stock of the live table with its name and last price (latest dbo.DailyPrice row per ID).
        app.MapGet("/api/radars/rebound/stocks", async () =>
        {
            var t = new TableAnswer().Column("ID", "String").Column("NAME", "String").Column("LAST", "Decimal");
            foreach (var s in await MarketRoutes.ReadLiveAsync())
                t.Row(s.Id, s.Name, s.Bar.Close);
            return t.ToResult();
        });
    }
}
