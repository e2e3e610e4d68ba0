// Stand-in for the real back end: the pre-move scanner (api/scanners/premove/…), the filter reader
// (api/market/filter-tools/…), Al-Modareb (api/monitors/modareb/…) and the candle-control results
// (api/candle-control/results), computed from dbo.DailyPrice (the session's live row) and dbo.DailyPrice_History.
using static MarketServer.Routes.MarketRoutes;

namespace MarketServer.Routes;

internal static class ScannerToolsRoutes
{
    public static void Map(WebApplication app)
    {
        // every closed candle of every stock, oldest first
        app.MapGet("/api/scanners/premove/history", async () =>
        {
            var t = new TableAnswer().Column("ID", "String").Column("DT", "DateTime").Column("Open", "Decimal").Column("High", "Decimal")
                .Column("Low", "Decimal").Column("Close", "Decimal").Column("Volume", "Int64");
            foreach (var (id, bars) in (await ReadHistoryAsync()).OrderBy(h => h.Key, StringComparer.Ordinal))
                foreach (var b in bars) t.Row(id, b.Date, b.Open, b.High, b.Low, b.Close, b.Volume);
            return t.ToResult();
        });

        // the session's live row per stock: LivePrice = LAST, LiveHigh/LiveLow = HIGH/LOW, LiveVolume = VOLUME, ReadAt = its go1m_1 stamp
        app.MapGet("/api/scanners/premove/live", async () =>
        {
            var t = new TableAnswer().Column("ID", "String").Column("NAME", "String").Column("LivePrice", "Decimal").Column("LiveHigh", "Decimal")
                .Column("LiveLow", "Decimal").Column("LiveVolume", "Int64").Column("ReadAt", "DateTime");
            foreach (var l in await ReadLiveAsync()) t.Row(l.Id, l.Name, l.Bar.Close, l.Bar.High, l.Bar.Low, l.Bar.Volume, l.Bar.Date);
            return t.ToResult();
        });

        // one row per stock whose ID or NAME holds the keyword: "مطابق"/"غير مطابق" per filter, each rule stated beside it
        app.MapGet("/api/market/filter-tools/filter-reader", async (string? keyword) =>
        {
            var t = new TableAnswer().Column("الرقم", "String").Column("اسم الشركة", "String").Column("سعر الإغلاق", "Decimal");
            foreach (var name in FilterNames) t.Column(name, "String");
            foreach (var s in await StocksAsync())
            {
                if (!string.IsNullOrWhiteSpace(keyword) && !s.Id.Contains(keyword.Trim()) && !s.Name.Contains(keyword.Trim())) continue;
                var a = s.Today; var last5 = s.Prior.TakeLast(5).ToList(); var last22 = s.Prior.TakeLast(22).ToList();
                var closes = s.Bars.Select(b => b.Close).ToList();
                decimal? rsi = Rsi(closes, 14); var (macd, signal) = Macd(closes);
                decimal? sma20 = closes.Count >= 20 ? closes.TakeLast(20).Average() : null;
                decimal daily = Flow(a);
                bool[] checks =
                {
                    last5.Count > 0 && a.Close > last5.Max(b => b.High) && (rsi is null || rsi < 70),                    // شراء فوري: the market table's advice rule
                    last22.Count > 0 && a.Close * a.Volume > 2 * last22.Average(b => b.Close * b.Volume) && daily > 0,    // دخول هامور: traded value over twice the 22-session mean, buying flow
                    daily > 0,                                                                                            // سيولة يومية: today's money flow
                    s.Bars.TakeLast(5).Sum(Flow) > 0,                                                                     // سيولة أسبوعية: flow over 5 sessions
                    s.Bars.TakeLast(22).Sum(Flow) > 0,                                                                    // سيولة شهرية: flow over 22 sessions
                    last5.Count > 0 && a.Volume > 1.5m * (decimal)last5.Average(b => b.Volume) && a.Close > a.Open,       // دخول سيولة مضاربية: volume over 1.5× the 5-session mean on a rising candle
                    last22.Count > 0 && a.Close > last22.Max(b => b.High),                                                // اختراق جديد: close over the 22-session high
                    macd is not null && macd > signal,                                                                    // مؤشر دخول: MACD over its signal
                    last22.Count > 0 && a.Low <= last22.Min(b => b.Low) * 1.03m && daily > 0,                              // قاع مع سيولة: within 3% of the 22-session low with buying flow
                    rsi is >= 50 and < 70,                                                                                // زخم إيجابي: RSI(14) in 50–70
                    sma20 is not null && a.Close > sma20,                                                                 // فوق متوسط 20: close over SMA20
                    s.Prior.Count > 0 && a.Close > s.Prior[^1].Close,                                                     // إغلاق أعلى: close over the previous close
                };
                t.Row(new object?[] { s.Id, s.Name, a.Close }.Concat(checks.Select(c => (object?)(c ? "مطابق" : "غير مطابق"))).ToArray());
            }
            return t.ToResult();
        });

        // one stock's closed candles, then the session's live candle when it is newer
        app.MapGet("/api/market/filter-tools/chart-history", async (string symbol) =>
        {
            var t = new TableAnswer().Column("Date", "DateTime").Column("Open", "Decimal").Column("High", "Decimal")
                .Column("Low", "Decimal").Column("Close", "Decimal").Column("Volume", "Int64");
            var s = (await StocksAsync(includeLive: true)).FirstOrDefault(x => x.Id == symbol.Trim());
            foreach (var b in s?.Bars ?? new List<Bar>()) t.Row(b.Date, b.Open, b.High, b.Low, b.Close, b.Volume);
            return t.ToResult();
        });

        // the session's live rows; Advice = the market table's rule (over the 5-session high with RSI < 70 → شراء فوري, under the 5-session low or RSI > 70 → بيع, RSI < 30 → شراء, else انتظار)
        app.MapGet("/api/monitors/modareb/current", async () =>
        {
            var t = new TableAnswer().Column("ID", "String").Column("NAME", "String").Column("LAST", "Decimal").Column("OPEN_Price", "Decimal")
                .Column("HIGH", "Decimal").Column("LOW", "Decimal").Column("VOLUME", "Int64").Column("Advice", "String").Column("go1m_1", "DateTime");
            foreach (var s in await StocksAsync())
            {
                var a = s.Today; var last5 = s.Prior.TakeLast(5).ToList(); decimal? rsi = Rsi(s.Bars.Select(b => b.Close).ToList(), 14);
                string advice = last5.Count > 0 && a.Close > last5.Max(b => b.High) && (rsi is null || rsi < 70) ? "شراء فوري"
                    : (last5.Count > 0 && a.Close < last5.Min(b => b.Low)) || rsi > 70 ? "بيع" : rsi < 30 ? "شراء" : "انتظار";
                t.Row(s.Id, s.Name, a.Close, a.Open, a.High, a.Low, a.Volume, advice, a.Date);
            }
            return t.ToResult();
        });

        // every closed candle of every stock
        app.MapGet("/api/monitors/modareb/history", async () =>
        {
            var t = new TableAnswer().Column("ID", "String").Column("History_date", "DateTime").Column("OPEN_Price", "Decimal").Column("HIGH", "Decimal")
                .Column("LOW", "Decimal").Column("LAST", "Decimal").Column("VOLUME", "Int64");
            foreach (var (id, bars) in await ReadHistoryAsync())
                foreach (var b in bars) t.Row(id, b.Date, b.Open, b.High, b.Low, b.Close, b.Volume);
            return t.ToResult();
        });

        // candle control per stock (the rule of CandleControlForm.Evaluate) over its closed candles, plus the session's candle unless includeLive=false;
        // EntryPrice = the broken bearish high, StopPrice = the last bullish low, Target n = entry + n × risk;
        // PlanState: close ≤ stop → ضرب الوقف, close ≥ Target1 → بلغ الهدف 1, else نشطة
        app.MapGet("/api/candle-control/results", async (bool? includeLive) =>
        {
            var t = new TableAnswer().Column("Symbol", "String").Column("Name", "String").Column("Close", "Decimal").Column("Signal", "Int32")
                .Column("Direction", "Int32").Column("SignalText", "String").Column("LastSignalDate", "DateTime").Column("Age", "Int32")
                .Column("EntryPrice", "Decimal").Column("StopPrice", "Decimal").Column("Target1", "Decimal").Column("Target2", "Decimal")
                .Column("Target3", "Decimal").Column("PlanState", "String");
            foreach (var s in await StocksAsync(includeLive ?? true))
            {
                if (s.Bars.Count < 3) continue;
                var c = Control(s.Bars);
                decimal close = s.Bars[^1].Close;
                decimal? entry = c.Direction == 1 ? c.Broken : null, stop = entry > c.BullLow ? c.BullLow : null;
                decimal? risk = entry - stop;
                string? plan = stop is null ? null : close <= stop ? "ضرب الوقف" : close >= entry + risk ? "بلغ الهدف 1" : "نشطة";
                t.Row(s.Id, s.Name, close, c.Age == 0 ? c.Direction : 0, c.Direction, c.Text, c.Date, c.Age,
                    entry, stop, entry + risk, entry + 2 * risk, entry + 3 * risk, plan);
            }
            return t.ToResult();
        });
    }

    static readonly string[] FilterNames = { "شراء فوري", "دخول هامور", "سيولة يومية", "سيولة أسبوعية", "سيولة شهرية", "دخول سيولة مضاربية",
        "اختراق جديد", "مؤشر دخول", "قاع مع سيولة", "زخم إيجابي", "فوق متوسط 20", "إغلاق أعلى" };

    sealed record Stock(string Id, string Name, List<Bar> Prior, List<Bar> Bars)
    {
        public Bar Today => Bars[^1];
    }

    /// <summary>Stocks with a live row: their closed candles before its day, and those plus the live candle (dated to its day) unless includeLive is false.</summary>
    static async Task<List<Stock>> StocksAsync(bool includeLive = true)
    {
        var history = await ReadHistoryAsync();
        return (await ReadLiveAsync()).Select(l =>
        {
            var prior = history.TryGetValue(l.Id, out var h) ? h.Where(b => b.Date.Date < l.Bar.Date.Date).ToList() : new List<Bar>();
            return new Stock(l.Id, l.Name, prior, includeLive ? prior.Append(l.Bar with { Date = l.Bar.Date.Date }).ToList() : prior);
        }).Where(s => s.Bars.Count > 0).ToList();
    }

    /// <summary>Buyers take control when a close passes the last bearish candle's high; sellers when a close falls under the last bullish candle's low.</summary>
    static (int Direction, int? Age, DateTime? Date, string Text, decimal? Broken, decimal? BullLow) Control(List<Bar> bars)
    {
        int direction = 0, at = -1; decimal? bearHigh = null, bullLow = null, broken = null;
        for (int i = 0; i < bars.Count; i++)
        {
            var b = bars[i];
            if (direction != 1 && bearHigh is not null && b.Close > bearHigh) { direction = 1; broken = bearHigh; at = i; }
            else if (direction != -1 && bullLow is not null && b.Close < bullLow) { direction = -1; broken = null; at = i; }
            if (b.Close < b.Open) bearHigh = b.High; else if (b.Close > b.Open) bullLow = b.Low;
        }
        if (at < 0) return (0, null, null, "لا توجد إشارة", null, bullLow);
        int age = bars.Count - 1 - at;
        string text = (direction == 1 ? "سيطرة المشترين: إغلاق فوق قمة آخر شمعة هابطة" : "سيطرة البائعين: إغلاق تحت قاع آخر شمعة صاعدة") + (age == 0 ? " (جديدة)" : $" منذ {age} جلسة");
        return (direction, age, bars[at].Date.Date, text, broken, bullLow);
    }
}
