// Stand-in for the real back end: the per-stock monitor tools (api/market/monitor-tools/…) read by
// LiquidityWatcherForm and DigitalStockAnalysisForm, and the digital analyst's quote (api/digital/quote),
// computed from the stock's dbo.DailyPrice row (the session, dated go1m_1), the collector's observations
// of it in dbo.LiquidityWatcherSample, and its closed candles in dbo.DailyPrice_History.
using static MarketServer.Routes.MarketRoutes;

namespace MarketServer.Routes;

internal static class MonitorRoutes
{
    public static void Map(WebApplication app)
    {
        // ID, NAME of the stock's latest DailyPrice row; no row for an unknown symbol
        app.MapGet("/api/market/monitor-tools/quote", async (string? symbol) =>
        {
            var t = new TableAnswer().Column("ID", "String").Column("NAME", "String");
            var rows = await ObservationsAsync(symbol);
            if (rows.Count > 0) t.Row(rows[^1].Id, rows[^1].Name);
            return t.ToResult();
        });

        // the closed candles up to today, the last 320 sessions, oldest first
        app.MapGet("/api/market/monitor-tools/smart-history", async (string? symbol) =>
        {
            var t = new TableAnswer().Column("History_date", "DateTime").Column("OPEN_Price", "Decimal").Column("HIGH", "Decimal")
                .Column("LOW", "Decimal").Column("LAST", "Decimal").Column("VOLUME", "Int64");
            foreach (var b in (await CandlesAsync(symbol)).Where(b => b.Date.Date <= DateTime.Today).TakeLast(320))
                t.Row(b.Date, b.Open, b.High, b.Low, b.Close, b.Volume);
            return t.ToResult();
        });

        // ServerNow = the server clock in Riyadh time; SessionDate = the day of the stock's latest DailyPrice row (today when it has none)
        app.MapGet("/api/market/monitor-tools/watcher-context", async (string? symbol) =>
        {
            var rows = await ObservationsAsync(symbol);
            var now = DateTime.UtcNow.AddHours(3);
            var t = new TableAnswer().Column("ServerNow", "DateTime").Column("SessionDate", "DateTime");
            t.Row(now, rows.Count > 0 ? rows[^1].Bar.Date.Date : now.Date);
            return t.ToResult();
        });

        // one reading per stored observation of the session, in time order
        app.MapGet("/api/market/monitor-tools/watcher-samples", async (string? symbol, DateTime session) =>
        {
            var t = new TableAnswer().Column("SampleId", "Int64").Column("ObservedAt", "DateTime").Column("Daily", "Decimal")
                .Column("Price", "Decimal").Column("Weekly", "Decimal").Column("Monthly", "Decimal").Column("Advice", "String")
                .Column("Whale", "String").Column("Macd", "String").Column("Stochastic", "String");
            var prior = (await CandlesAsync(symbol)).Where(b => b.Date.Date < session.Date).ToList();
            var samples = await Db.QueryAsync("SELECT SampleId, ObservedAt, OPEN_Price, HIGH, LOW, LAST, VOLUME FROM dbo.LiquidityWatcherSample WHERE ID = @id AND LAST IS NOT NULL", ("@id", (symbol ?? "").Trim()));
            foreach (var o in samples.Select(r => (Id: Db.Long(r["SampleId"])!.Value, Bar: ToBar(r, "ObservedAt"))).Where(o => o.Bar.Date.Date == session.Date).OrderBy(o => o.Bar.Date).ThenBy(o => o.Id))
            {
                var bars = prior.Append(o.Bar).ToList();
                var closes = bars.Select(b => b.Close).ToList();
                var last5 = prior.TakeLast(5).ToList();
                decimal? rsi = Rsi(closes, 14);
                var (macd, signal) = Macd(closes);
                decimal daily = Flow(o.Bar);
                decimal? avgValue22 = prior.Count > 0 ? prior.TakeLast(22).Average(b => b.Close * b.Volume) : null;
                // Advice: the market table's rule: above the 5-session high with RSI < 70 → شراء فوري; below the 5-session low or RSI > 70 → بيع; RSI < 30 → شراء; else انتظار
                string advice = last5.Count > 0 && o.Bar.Close > last5.Max(b => b.High) && (rsi is null || rsi < 70) ? "شراء فوري"
                    : (last5.Count > 0 && o.Bar.Close < last5.Min(b => b.Low)) || rsi > 70 ? "بيع" : rsi < 30 ? "شراء" : "انتظار";
                // Whale: traded value so far above twice the 22-session average → شراء/بيع by the sign of the daily flow
                string whale = avgValue22 is null ? "بيانات غير كافية" : o.Bar.Close * o.Bar.Volume > 2 * avgValue22 ? (daily >= 0 ? "شراء" : "بيع") : "لا يوجد";
                // Macd: MACD(12,26) and its signal(9) of the closes, with its direction
                string? macdText = macd is null ? null : macd.Value.ToString("0.####") + " | " + (macd > signal ? "صاعد" : "هابط");
                // Stochastic: %K(14) of the last close in the 14-session range, %D = mean of the last 3 %K
                string? stochastic = StochasticText(bars);
                t.Row(o.Id, o.Bar.Date, Math.Round(daily, 2), o.Bar.Close,
                    Math.Round(bars.TakeLast(5).Sum(Flow), 2), Math.Round(bars.TakeLast(22).Sum(Flow), 2),   // Weekly/Monthly = money flow over the last 5/22 sessions
                    advice, whale, macdText, stochastic);
            }
            return t.ToResult();
        });

        // the closed candles, oldest first, by position: date, open, high, low, close
        app.MapGet("/api/market/monitor-tools/watcher-candles", async (string? symbol) =>
        {
            var t = CandleTable();
            foreach (var b in (await CandlesAsync(symbol)).TakeLast(250)) t.Row(b.Date, b.Open, b.High, b.Low, b.Close);
            return t.ToResult();
        });

        // the session candle of the latest DailyPrice row, same layout
        app.MapGet("/api/market/monitor-tools/watcher-live", async (string? symbol) =>
        {
            var t = CandleTable();
            var rows = await ObservationsAsync(symbol);
            if (rows.Count > 0) { var b = rows[^1].Bar; t.Row(b.Date.Date, b.Open, b.High, b.Low, b.Close); }
            return t.ToResult();
        });

        // the latest DailyPrice row with levels from the closed sessions before it
        app.MapGet("/api/digital/quote", async (string? symbol) =>
        {
            var t = new TableAnswer().Column("ID", "String").Column("NAME", "String").Column("LAST", "Decimal").Column("OPEN_Price", "Decimal")
                .Column("HIGH", "Decimal").Column("LOW", "Decimal").Column("VOLUME", "Int64").Column("go1m_1", "DateTime")
                .Column("artkaz_yster", "Decimal").Column("mg1yster", "Decimal").Column("mg2yster", "Decimal").Column("mg3yster", "Decimal")
                .Column("dam1_yster", "Decimal").Column("dam2_yster", "Decimal").Column("dam3_yster", "Decimal")
                .Column("s10daysma_1", "Decimal").Column("Strong", "Decimal").Column("First_resistance", "Decimal");
            for (int d = 0; d <= 300; d += 15) t.Column("U" + d, "Decimal");
            var rows = await ObservationsAsync(symbol);
            if (rows.Count == 0) return t.ToResult();
            var o = rows[^1];
            var prior = (await CandlesAsync(symbol)).Where(b => b.Date.Date < o.Bar.Date.Date).ToList();
            var bars = prior.Append(o.Bar).ToList();
            var p = prior.Count > 0 ? prior[^1] : null;
            // classic floor pivots of the previous session: P = (H+L+C)/3, R1 = 2P−L, R2 = P+(H−L), R3 = H+2(P−L), S1 = 2P−H, S2 = P−(H−L), S3 = L−2(H−P)
            decimal? pivot = p is null ? null : Math.Round((p.High + p.Low + p.Close) / 3m, 4);
            decimal? range = p is null ? null : p.High - p.Low;
            var window = bars.TakeLast(10).ToList();
            decimal hh = window.Max(b => b.High), ll = window.Min(b => b.Low);
            decimal? williams = bars.Count < 10 ? null : hh == ll ? -50 : Math.Round((hh - o.Bar.Close) / (hh - ll) * -100, 2);   // s10daysma_1 = Williams %R over 10 sessions
            decimal? strong = bars.Count < 11 ? null : Math.Round(Enumerable.Range(bars.Count - 10, 10).Count(i => bars[i].Close > bars[i - 1].Close) / 10m, 2); // Strong = share of the last 10 sessions closing higher
            var row = new List<object?> { o.Id, o.Name, o.Bar.Close, o.Bar.Open, o.Bar.High, o.Bar.Low, o.Bar.Volume, o.Bar.Date,
                pivot, 2 * pivot - p?.Low, pivot + range, p is null ? null : p.High + 2 * (pivot - p.Low),
                p is null ? null : p.Low - 2 * (p.High - pivot), pivot - range, 2 * pivot - p?.High,
                williams, strong, prior.Count > 0 ? prior.TakeLast(5).Max(b => b.High) : null };              // First_resistance = highest HIGH of the 5 previous sessions
            // U0…U300: Gann square-of-nine levels from the previous close, (√close + angle/180)²
            for (int d = 0; d <= 300; d += 15)
                row.Add(p is null ? null : Math.Round((decimal)Math.Pow(Math.Sqrt((double)p.Close) + d / 180.0, 2), 4));
            t.Row(row.ToArray());
            return t.ToResult();
        });
    }

    internal sealed record Observation(string Id, string Name, Bar Bar);

    static TableAnswer CandleTable() => new TableAnswer().Column("Date", "DateTime").Column("Open", "Decimal").Column("High", "Decimal")
        .Column("Low", "Decimal").Column("Close", "Decimal");

    /// <summary>The stock's DailyPrice rows with a last price, oldest first.</summary>
    static async Task<List<Observation>> ObservationsAsync(string? symbol)
    {
        var rows = await Db.QueryAsync("SELECT ID, NAME, OPEN_Price, HIGH, LOW, LAST, VOLUME, go1m_1 FROM dbo.DailyPrice WHERE ID = @id AND LAST IS NOT NULL", ("@id", (symbol ?? "").Trim()));
        return rows.Select(r => new Observation(Convert.ToString(r["ID"])!.Trim(), Convert.ToString(r["NAME"]) ?? "", ToBar(r, "go1m_1"))).OrderBy(o => o.Bar.Date).ToList();
    }

    /// <summary>The stock's closed daily candles, oldest first.</summary>
    static async Task<List<Bar>> CandlesAsync(string? symbol)
    {
        var rows = await Db.QueryAsync("SELECT History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME FROM dbo.DailyPrice_History WHERE ID = @id AND LAST IS NOT NULL", ("@id", (symbol ?? "").Trim()));
        return rows.Select(r => ToBar(r, "History_date")).OrderBy(b => b.Date).ToList();
    }

    /// <summary>A price row as a candle; a missing open/high/low stands at the last price.</summary>
    static Bar ToBar(Dictionary<string, object?> r, string dateColumn)
    {
        decimal last = Db.Dec(r["LAST"])!.Value;
        return new Bar(Db.Date(r[dateColumn])!.Value, Db.Dec(r["OPEN_Price"]) ?? last, Db.Dec(r["HIGH"]) ?? last, Db.Dec(r["LOW"]) ?? last, last, Db.Long(r["VOLUME"]) ?? 0);
    }

    static string? StochasticText(List<Bar> bars)
    {
        if (bars.Count < 16) return null;
        var k = Enumerable.Range(bars.Count - 3, 3).Select(end =>
        {
            var w = bars.Skip(end - 13).Take(14).ToList();
            decimal hh = w.Max(b => b.High), ll = w.Min(b => b.Low);
            return hh == ll ? 50m : (bars[end].Close - ll) / (hh - ll) * 100;
        }).ToList();
        return "K " + k[^1].ToString("0.0") + " / D " + k.Average().ToString("0.0");
    }
}
