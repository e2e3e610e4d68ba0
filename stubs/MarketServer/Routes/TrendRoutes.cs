// Stand-in for the real back end: the smart-opportunity scanner's stock list and candles (api/fibo/…) and the bullish
// candle scanner's bars (api/bullish-patterns/bars), computed from dbo.DailyPrice and dbo.DailyPrice_History.
using static MarketServer.Routes.MarketRoutes;

namespace MarketServer.Routes;

internal static class TrendRoutes
{
    public static void Map(WebApplication app)
    {
        // every stock with a live row: its symbol, name and last price
        app.MapGet("/api/fibo/stocks", async () =>
        {
            var t = new TableAnswer().Column("الرمز", "String").Column("الاسم", "String").Column("الإغلاق", "Decimal");
            foreach (var l in (await ReadLiveAsync()).OrderBy(l => l.Name, StringComparer.Ordinal)) t.Row(l.Id, l.Name, l.Bar.Close);
            return t.ToResult();
        });

        // per stock, its last `take` closed daily candles from the archive (the scanner adds no live candle of today)
        app.MapGet("/api/fibo/history", async (int? take) =>
        {
            var t = new TableAnswer().Column("Symbol", "String").Column("DT", "DateTime").Column("Open", "Decimal").Column("High", "Decimal")
                .Column("Low", "Decimal").Column("Close", "Decimal").Column("Volume", "Int64");
            foreach (var (id, bars) in (await ReadHistoryAsync()).OrderBy(h => h.Key, StringComparer.Ordinal))
                foreach (var b in bars.TakeLast(Math.Max(1, take ?? 320))) t.Row(id, b.Date, b.Open, b.High, b.Low, b.Close, b.Volume);
            return t.ToResult();
        });

        // per stock, its last `lookback` closed sessions from the archive, read by position:
        // symbol, name (from the live row, null without one), date, open, high, low, close, volume
        app.MapGet("/api/bullish-patterns/bars", async (int? lookback) =>
        {
            var names = (await ReadLiveAsync()).ToDictionary(l => l.Id, l => l.Name);
            var t = new TableAnswer().Column("Symbol", "String").Column("Name", "String").Column("Date", "DateTime").Column("Open", "Double")
                .Column("High", "Double").Column("Low", "Double").Column("Close", "Double").Column("Volume", "Double");
            foreach (var (id, bars) in (await ReadHistoryAsync()).OrderBy(h => h.Key, StringComparer.Ordinal))
                foreach (var b in bars.TakeLast(Math.Max(1, lookback ?? 90)))
                    t.Row(id, names.GetValueOrDefault(id), b.Date, (double)b.Open, (double)b.High, (double)b.Low, (double)b.Close, (double)b.Volume);
            return t.ToResult();
        });
    }
}
