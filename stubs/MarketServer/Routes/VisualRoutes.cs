// Stand-in for the real back end: one stock's quote, the market's session and the stock's daily candles
// (api.market-data.example/api/visual/…), read from dbo.DailyPrice and dbo.DailyPrice_History.
// Readers: GannPriceTimeForm (quote with Advice; history read by position with GetDecimal, so all five
// price/volume columns are typed Decimal) and the smart analysers.
namespace MarketServer.Routes;

internal static class VisualRoutes
{
    public static void Map(WebApplication app)
    {
        // The stock's latest dbo.DailyPrice row. Advice: LAST above the highest HIGH of the 5 closed sessions
        // before its day → شراء فوري; below their lowest LOW → بيع; else انتظار (بيانات غير كافية without them).
        app.MapGet("/api/visual/quote", async (string symbol) =>
        {
            var rows = await Db.QueryAsync("SELECT TOP 1 ID, NAME, OPEN_Price, HIGH, LOW, LAST, VOLUME, CHG, TRADES, go1m_1 FROM dbo.DailyPrice WHERE ID = @id AND LAST IS NOT NULL ORDER BY go1m_1 DESC", ("@id", symbol.Trim()));
            var t = new TableAnswer().Column("ID", "String").Column("NAME", "String").Column("OPEN_Price", "Decimal").Column("HIGH", "Decimal")
                .Column("LOW", "Decimal").Column("LAST", "Decimal").Column("VOLUME", "Int64").Column("CHG", "Decimal").Column("TRADES", "Int32")
                .Column("go1m_1", "DateTime").Column("Advice", "String");
            var bars = await GannRoutes.HistoryAsync(symbol);
            foreach (var r in rows)
            {
                decimal last = Db.Dec(r["LAST"])!.Value;
                var prior = bars.Where(b => b.Date.Date < Db.Date(r["go1m_1"])!.Value.Date).TakeLast(5).ToList();
                string advice = prior.Count == 0 ? "بيانات غير كافية" : last > prior.Max(b => b.High) ? "شراء فوري" : last < prior.Min(b => b.Low) ? "بيع" : "انتظار";
                t.Row(Convert.ToString(r["ID"])!.Trim(), r["NAME"], Db.Dec(r["OPEN_Price"]), Db.Dec(r["HIGH"]), Db.Dec(r["LOW"]), last,
                    Db.Long(r["VOLUME"]), Db.Dec(r["CHG"]), r["TRADES"] is null ? null : Convert.ToInt32(r["TRADES"]), Db.Date(r["go1m_1"]), advice);
            }
            return t.ToResult();
        });

        // SessionDate: the market's current session = the latest go1m_1 day over all dbo.DailyPrice rows.
        app.MapGet("/api/visual/session", async (string? symbol) =>
        {
            var rows = await Db.QueryAsync("SELECT MAX(go1m_1) AS Latest FROM dbo.DailyPrice");
            var t = new TableAnswer().Column("SessionDate", "DateTime");
            if (Db.Date(rows[0]["Latest"]) is DateTime latest) t.Row(latest.Date);
            return t.ToResult();
        });

        // The stock's closed daily candles, oldest first, by position: date, open, high, low, close, volume.
        app.MapGet("/api/visual/history", async (string symbol) =>
        {
            var t = new TableAnswer().Column("History_date", "DateTime").Column("OPEN_Price", "Decimal").Column("HIGH", "Decimal")
                .Column("LOW", "Decimal").Column("LAST", "Decimal").Column("VOLUME", "Decimal");
            foreach (var b in await GannRoutes.HistoryAsync(symbol))
                t.Row(b.Date, b.Open, b.High, b.Low, b.Close, (decimal)b.Volume);
            return t.ToResult();
        });
    }
}
