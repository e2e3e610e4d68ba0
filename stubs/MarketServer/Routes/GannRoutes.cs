// Stand-in for the real back end: the Gann suite's data (api.market-data.example/api/gann/…):
// the stock list, one stock's session prices, the market's recent closes for the angle scans,
// and the reversal analyser's candles and scan, read from dbo.DailyPrice and dbo.DailyPrice_History.
using System.Globalization;

namespace MarketServer.Routes;

internal static class GannRoutes
{
    /// <summary>Calendar days of sessions that api/gann/scan returns up to its date (the caller says "ضمن 120 يومًا").</summary>
    const int ScanDays = 120;

    public static void Map(WebApplication app)
    {
        // Every stock that has a live row or a closed candle; NAME from its live row, else its ID.
        app.MapGet("/api/gann/symbols", async () =>
        {
            var names = await NamesAsync();
            var ids = (await Db.QueryAsync("SELECT DISTINCT ID FROM dbo.DailyPrice_History")).Select(r => Convert.ToString(r["ID"])!.Trim())
                .Concat(names.Keys).Distinct().OrderBy(id => id, StringComparer.Ordinal);
            var t = new TableAnswer().Column("ID", "String").Column("NAME", "String");
            foreach (var id in ids) t.Row(id, names.GetValueOrDefault(id, id));
            return t.ToResult();
        });

        // The stock's session of the given day: its closed candle (PriceSource أرشيف), else its live row of that day
        // (لحظي); PriorClose/PriorDate = the last closed candle before that day.
        app.MapGet("/api/gann/session", async (string symbol, string date) =>
        {
            var day = DateTime.Parse(date, CultureInfo.InvariantCulture).Date;
            var bars = await HistoryAsync(symbol);
            var names = await NamesAsync();
            var sessions = bars.Where(b => b.Date.Date == day).Select(b => (Bar: b, Source: "أرشيف")).ToList();
            if (sessions.Count == 0)
                sessions = (await MarketRoutes.ReadLiveAsync()).Where(l => l.Id == symbol.Trim() && l.Bar.Date.Date == day).Select(l => (l.Bar, Source: "لحظي")).ToList();
            var prior = bars.LastOrDefault(b => b.Date.Date < day);
            var t = new TableAnswer().Column("SessionDate", "DateTime").Column("NAME", "String").Column("PriceSource", "String")
                .Column("OPEN_Price", "Decimal").Column("HIGH", "Decimal").Column("LOW", "Decimal").Column("LAST", "Decimal")
                .Column("PriorClose", "Decimal").Column("PriorDate", "DateTime");
            foreach (var (bar, source) in sessions)
                t.Row(bar.Date.Date, names.GetValueOrDefault(symbol.Trim(), symbol.Trim()), source, bar.Open, bar.High, bar.Low, bar.Close, prior?.Close, prior?.Date.Date);
            return t.ToResult();
        });

        // Every stock's closed candles of the 120 days up to the date; with includeLive, also each live row of a day
        // up to the date that has no closed candle yet (IsLive true).
        app.MapGet("/api/gann/scan", async (string date, bool? includeLive) =>
        {
            var day = DateTime.Parse(date, CultureInfo.InvariantCulture).Date;
            var names = await NamesAsync();
            var history = await MarketRoutes.ReadHistoryAsync();
            var t = new TableAnswer().Column("ID", "String").Column("NAME", "String").Column("SessionDate", "DateTime")
                .Column("LAST", "Decimal").Column("HIGH", "Decimal").Column("IsLive", "Boolean");
            foreach (var (id, bars) in history.OrderBy(h => h.Key, StringComparer.Ordinal))
                foreach (var b in bars.Where(b => b.Date.Date <= day && b.Date.Date > day.AddDays(-ScanDays)))
                    t.Row(id, names.GetValueOrDefault(id, id), b.Date.Date, b.Close, b.High, false);
            if (includeLive == true)
                foreach (var live in await MarketRoutes.ReadLiveAsync())
                    if (live.Bar.Date.Date <= day && live.Bar.Date.Date > day.AddDays(-ScanDays)
                        && !(history.TryGetValue(live.Id, out var bars) && bars.Any(b => b.Date.Date == live.Bar.Date.Date)))
                        t.Row(live.Id, live.Name, live.Bar.Date.Date, live.Bar.Close, live.Bar.High, true);
            return t.ToResult();
        });

        // The stock's closed daily candles, oldest first.
        app.MapGet("/api/gann/reversal/history", async (string symbol) =>
        {
            var t = new TableAnswer().Column("Date", "DateTime").Column("Open", "Decimal").Column("High", "Decimal")
                .Column("Low", "Decimal").Column("Close", "Decimal").Column("Volume", "Int64");
            foreach (var b in await HistoryAsync(symbol)) t.Row(b.Date.Date, b.Open, b.High, b.Low, b.Close, b.Volume);
            return t.ToResult();
        });

        // The stock's live row (latest dbo.DailyPrice row; go1m_1 = its time).
        app.MapGet("/api/gann/reversal/current", async (string symbol) =>
        {
            var t = new TableAnswer().Column("NAME", "String").Column("go1m_1", "DateTime").Column("OPEN_Price", "Decimal")
                .Column("HIGH", "Decimal").Column("LOW", "Decimal").Column("LAST", "Decimal").Column("VOLUME", "Int64");
            foreach (var l in (await MarketRoutes.ReadLiveAsync()).Where(l => l.Id == symbol.Trim()))
                t.Row(l.Name, l.Bar.Date, l.Bar.Open, l.Bar.High, l.Bar.Low, l.Bar.Close, l.Bar.Volume);
            return t.ToResult();
        });

        // Every stock's live row: today's LAST, HIGH, LOW, VOLUME; CHG = % change of LAST from the last closed
        // candle before today (null without one).
        app.MapGet("/api/gann/reversal/scan", async () =>
        {
            var history = await MarketRoutes.ReadHistoryAsync();
            var t = new TableAnswer().Column("LAST", "Decimal").Column("HIGH", "Decimal").Column("LOW", "Decimal").Column("CHG", "Decimal")
                .Column("ID", "String").Column("NAME", "String").Column("VOLUME", "Int64");
            foreach (var l in await MarketRoutes.ReadLiveAsync())
            {
                var prior = history.TryGetValue(l.Id, out var bars) ? bars.LastOrDefault(b => b.Date.Date < l.Bar.Date.Date) : null;
                decimal? chg = prior is { Close: > 0 } ? Math.Round((l.Bar.Close / prior.Close - 1) * 100, 2) : null;
                t.Row(l.Bar.Close, l.Bar.High, l.Bar.Low, chg, l.Id, l.Name, l.Bar.Volume);
            }
            return t.ToResult();
        });
    }

    /// <summary>NAME of each stock's live row.</summary>
    static async Task<Dictionary<string, string>> NamesAsync() =>
        (await MarketRoutes.ReadLiveAsync()).ToDictionary(l => l.Id, l => l.Name);

    /// <summary>One stock's closed daily candles, oldest first.</summary>
    internal static async Task<List<MarketRoutes.Bar>> HistoryAsync(string symbol) =>
        (await MarketRoutes.ReadHistoryAsync()).GetValueOrDefault(symbol.Trim()) ?? new List<MarketRoutes.Bar>();
}
