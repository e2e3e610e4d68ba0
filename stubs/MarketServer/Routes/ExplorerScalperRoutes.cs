// Stand-in for the real back end: the explorer + scalping snapshot (api/explorer-scalper/snapshot) and one stock's closed
// daily candles for the early-launch chart (api/explorer-scalper/early-history), from dbo.DailyPrice and dbo.DailyPrice_History.
using static MarketServer.Routes.MarketRoutes;

namespace MarketServer.Routes;

internal static class ExplorerScalperRoutes
{
    static readonly string[] ResultColumns = { "📌 الرمز", "الاسم", "الإغلاق", "التغير%", "حالة السهم", "سعر الدخول", "سعر الخروج", "ايقاف الخسارة", "هدف 5%", "هدف 7%", "سيولة يومية" };

    public static void Map(WebApplication app)
    {
        // all = the market watch rows whose symbol or name holds the keyword; results = those of them the watch advises «شراء فوري»
        // (LAST above the 5-session high with RSI < 70), with their entry, exit, stop and 5%/7% targets.
        app.MapGet("/api/explorer-scalper/snapshot", async (string? keyword) =>
        {
            var watch = Watch(await ReadLiveAsync(), await ReadHistoryAsync());
            string key = (keyword ?? "").Trim();
            var all = new TableAnswer();
            foreach (var c in watch.columns) all.Column(c.Name, c.Type);
            foreach (var r in watch.rows.Where(r => key == "" || Convert.ToString(r[0])!.Contains(key) || Convert.ToString(r[1])!.Contains(key, StringComparison.OrdinalIgnoreCase)))
                all.Row(r);
            int advice = watch.columns.FindIndex(c => c.Name == "النصيحة");
            var picks = ResultColumns.Select(n => watch.columns.FindIndex(c => c.Name == n)).ToArray();
            var results = new TableAnswer();
            foreach (var i in picks) results.Column(watch.columns[i].Name, watch.columns[i].Type);
            foreach (var r in all.rows.Where(r => Equals(r[advice], "شراء فوري")))
                results.Row(picks.Select(i => r[i]).ToArray());
            return Results.Json(new { all = all.ToJson(), results = results.ToJson() });
        });

        // one stock's closed daily candles, oldest first, in the history table's own column names
        app.MapGet("/api/explorer-scalper/early-history", async (string symbol) =>
        {
            var t = new TableAnswer().Column("History_date", "DateTime").Column("OPEN_Price", "Decimal").Column("HIGH", "Decimal")
                .Column("LOW", "Decimal").Column("LAST", "Decimal").Column("VOLUME", "Int64");
            foreach (var b in (await ReadHistoryAsync()).GetValueOrDefault(symbol.Trim(), new List<Bar>()))
                t.Row(b.Date, b.Open, b.High, b.Low, b.Close, b.Volume);
            return t.ToResult();
        });
    }
}
