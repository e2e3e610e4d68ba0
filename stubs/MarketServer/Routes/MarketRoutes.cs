// Stand-in for the real back end: the market table of the main window and the daily history
// (api.market-data.example/api/market/…), computed from dbo.DailyPrice and dbo.DailyPrice_History.
namespace MarketServer.Routes;

internal static class MarketRoutes
{
    internal sealed record Bar(DateTime Date, decimal Open, decimal High, decimal Low, decimal Close, long Volume);
    internal sealed record Live(string Id, string Name, Bar Bar, long? Trades);

    /// <summary>Sessions of history served per stock by api/market/history.</summary>
    const int HistorySessions = 300;

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/market/watch", async () => Watch(await ReadLiveAsync(), await ReadHistoryAsync()).ToResult());

        app.MapGet("/api/market/history", async () =>
        {
            var history = await ReadHistoryAsync();
            var live = await ReadLiveAsync();
            // session: the latest stored session, live row or closed candle
            var dates = history.Values.SelectMany(b => b).Select(b => b.Date.Date)
                .Concat(live.Select(l => l.Bar.Date.Date)).ToList();
            var table = new TableAnswer()
                .Column("ID", "String").Column("رمز التحليل", "String").Column("History_date", "DateTime")
                .Column("OPEN_Price", "Decimal").Column("HIGH", "Decimal").Column("LOW", "Decimal")
                .Column("LAST", "Decimal").Column("VOLUME", "Int64");
            foreach (var (id, bars) in history.OrderBy(h => h.Key, StringComparer.Ordinal))
                foreach (var b in bars.TakeLast(HistorySessions))
                    table.Row(id, id, b.Date, b.Open, b.High, b.Low, b.Close, b.Volume);
            return Results.Json(new { session = dates.Count > 0 ? dates.Max() : DateTime.Today, table = table.ToJson() });
        });
    }

    /// <summary>The latest dbo.DailyPrice row per ID that has a last price.</summary>
    internal static async Task<List<Live>> ReadLiveAsync()
    {
        var rows = await Db.QueryAsync("SELECT ID, NAME, OPEN_Price, HIGH, LOW, LAST, VOLUME, TRADES, go1m_1 FROM dbo.DailyPrice WHERE LAST IS NOT NULL");
        return rows.Select(r =>
            {
                decimal last = Db.Dec(r["LAST"])!.Value;
                var bar = new Bar(Db.Date(r["go1m_1"])!.Value, Db.Dec(r["OPEN_Price"]) ?? last, Db.Dec(r["HIGH"]) ?? last,
                    Db.Dec(r["LOW"]) ?? last, last, Db.Long(r["VOLUME"]) ?? 0);
                return new Live(Convert.ToString(r["ID"])!.Trim(), Convert.ToString(r["NAME"]) ?? "", bar, Db.Long(r["TRADES"]));
            })
            .GroupBy(l => l.Id).Select(g => g.OrderBy(l => l.Bar.Date).Last())
            .OrderBy(l => l.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>Closed daily candles per ID, oldest first.</summary>
    internal static async Task<Dictionary<string, List<Bar>>> ReadHistoryAsync()
    {
        var rows = await Db.QueryAsync("SELECT ID, History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME FROM dbo.DailyPrice_History WHERE LAST IS NOT NULL");
        return rows.Select(r =>
            {
                decimal last = Db.Dec(r["LAST"])!.Value;
                return (Id: Convert.ToString(r["ID"])!.Trim(), Bar: new Bar(Db.Date(r["History_date"])!.Value, Db.Dec(r["OPEN_Price"]) ?? last,
                    Db.Dec(r["HIGH"]) ?? last, Db.Dec(r["LOW"]) ?? last, last, Db.Long(r["VOLUME"]) ?? 0));
            })
            .GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.Select(x => x.Bar).OrderBy(b => b.Date).ToList());
    }

    internal static TableAnswer Watch(List<Live> live, Dictionary<string, List<Bar>> history)
    {
        var t = new TableAnswer()
            .Column("📌 الرمز", "String").Column("الاسم", "String").Column("الإغلاق", "Decimal")
            .Column("التغير", "Decimal").Column("التغير%", "Decimal").Column("النصيحة", "String")
            .Column("حالة السهم", "String").Column("سعر الدخول", "Decimal").Column("سعر الخروج", "Decimal")
            .Column("الهامور", "String").Column("الافتتاح", "Decimal").Column("الاعلى", "Decimal")
            .Column("أدنى", "Decimal").Column("الأدنى", "Decimal").Column("ايقاف الخسارة", "Decimal")
            .Column("الأعلى السنوي", "Decimal").Column("مخطط السيولة%", "Decimal").Column("سيولة يومية", "Decimal")
            .Column("سيولة أسبوعية", "Decimal").Column("سيولة شهرية", "Decimal").Column("RSI", "Decimal")
            .Column("Williams %R", "Decimal").Column("تحليل وليامز", "String").Column("MACD", "String")
            .Column("الاتجاه", "String").Column("الاختراق", "String").Column("مقاومة قوية", "Decimal")
            .Column("مقاومة فيبو", "String").Column("هدف الاختراق", "String").Column("عدد ايام الدخول", "String")
            .Column("VWAP", "Decimal").Column("VOLUME", "Int64").Column("حجم التحليل", "Int64")
            .Column("عدد الصفقات", "Int64").Column("هدف 5%", "Decimal").Column("هدف 7%", "Decimal")
            .Column("رمز التحليل", "String").Column("go1m_1", "DateTime");

        foreach (var stock in live)
        {
            var today = stock.Bar;
            // prior: closed sessions before the live row's day; bars: prior + today's live candle
            var prior = history.TryGetValue(stock.Id, out var h) ? h.Where(b => b.Date.Date < today.Date.Date).ToList() : new List<Bar>();
            var bars = prior.Append(today).ToList();
            var closes = bars.Select(b => b.Close).ToList();
            decimal last = today.Close;

            decimal? prevClose = prior.Count > 0 ? prior[^1].Close : null;
            decimal? change = last - prevClose;                                              // التغير = LAST − previous close
            decimal? changePct = prevClose > 0 ? Math.Round(change!.Value / prevClose.Value * 100, 2) : null; // التغير% = التغير / previous close × 100
            var last5 = prior.TakeLast(5).ToList();
            var last22 = prior.TakeLast(22).ToList();
            decimal? high5 = last5.Count > 0 ? last5.Max(b => b.High) : null;               // highest HIGH of the 5 prior sessions
            decimal? low5 = last5.Count > 0 ? last5.Min(b => b.Low) : null;                 // lowest LOW of the 5 prior sessions
            decimal? high22 = last22.Count > 0 ? last22.Max(b => b.High) : null;            // مقاومة قوية = highest HIGH of the 22 prior sessions
            decimal? low22 = last22.Count > 0 ? last22.Min(b => b.Low) : null;
            decimal? fib = high22 is null ? null : Math.Round(low22!.Value + 0.618m * (high22.Value - low22.Value), 4); // 61.8% of the 22-session range
            decimal? rsi = Rsi(closes, 14);                                                  // RSI(14), Wilder smoothing of the closes
            decimal? williams = WilliamsR(bars, 14);                                         // Williams %R(14) = (HH14 − LAST)/(HH14 − LL14) × −100
            var (macd, signal) = Macd(closes);                                               // MACD = EMA12 − EMA26 of the closes, signal EMA9
            decimal? sma20 = closes.Count >= 20 ? closes.TakeLast(20).Average() : null;
            decimal dailyFlow = Flow(today);                                                 // سيولة يومية = signed money flow of today's candle
            decimal weeklyFlow = bars.TakeLast(5).Sum(Flow);                                 // سيولة أسبوعية = money flow summed over the last 5 sessions
            decimal monthlyFlow = bars.TakeLast(22).Sum(Flow);                               // سيولة شهرية = money flow summed over the last 22 sessions
            decimal typical = (today.High + today.Low + today.Close) / 3m;
            decimal? flowPct = today.Volume > 0 && typical > 0 ? Math.Round(100 * dailyFlow / (today.Volume * typical), 2) : null; // today's flow as % of today's traded value
            long volume5 = bars.TakeLast(5).Sum(b => b.Volume);
            decimal? vwap = volume5 > 0 ? Math.Round(bars.TakeLast(5).Sum(b => (b.High + b.Low + b.Close) / 3m * b.Volume) / volume5, 4) : null; // VWAP of the last 5 sessions
            decimal? avgVolume5 = last5.Count > 0 ? (decimal)last5.Average(b => b.Volume) : null;
            decimal? avgValue22 = last22.Count > 0 ? last22.Average(b => b.Close * b.Volume) : null;
            int upDays = 0;                                                                  // sessions in a row closing above the session before
            for (int i = closes.Count - 1; i > 0 && closes[i] > closes[i - 1]; i--) upDays++;

            // النصيحة: above the 5-session high with RSI < 70 → شراء فوري; below the 5-session low or RSI > 70 → بيع; RSI < 30 → شراء; else انتظار
            string advice = high5 is not null && last > high5 && (rsi is null || rsi < 70) ? "شراء فوري"
                : (low5 is not null && last < low5) || rsi > 70 ? "بيع"
                : rsi < 30 ? "شراء" : "انتظار";
            // حالة السهم: volume above the 5-session average and LAST ≥ OPEN → تجميع لحظي; above average and LAST < OPEN → تصريف; else هادئ
            string state = avgVolume5 is null ? "بيانات غير كافية"
                : today.Volume > avgVolume5 ? (last >= today.Open ? "تجميع لحظي" : "تصريف") : "هادئ";
            // الهامور: today's traded value (LAST×VOLUME) above twice its 22-session average → شراء/بيع by the sign of today's flow
            string whale = avgValue22 is null ? "بيانات غير كافية"
                : last * today.Volume > 2 * avgValue22 ? (dailyFlow >= 0 ? "شراء" : "بيع") : "لا يوجد";
            // تحليل وليامز: %R < −80 تشبع بيعي, > −20 تشبع شرائي, else عادي
            string williamsText = williams is null ? "بيانات غير كافية" : williams < -80 ? "تشبع بيعي" : williams > -20 ? "تشبع شرائي" : "عادي";
            // MACD: MACD above signal and above 0 → إشارة قوية; above signal → إيجابي; else سلبي
            string? macdText = macd is null ? null : macd > signal && macd > 0 ? "إشارة قوية" : macd > signal ? "إيجابي" : "سلبي";
            // الاتجاه: LAST above SMA20 with MACD ≥ signal → متوقع الصعود; below SMA20 with MACD ≤ signal → متوقع الهبوط; else جانبي
            string trend = sma20 is null ? "بيانات غير كافية"
                : last > sma20 && (macd is null || macd >= signal) ? "متوقع الصعود"
                : last < sma20 && (macd is null || macd <= signal) ? "متوقع الهبوط" : "جانبي";
            // الاختراق: LAST above the 22-session high
            string breakout = high22 is null ? "بيانات غير كافية" : last > high22 ? "تم اختراق المقاومة القوية" : "تحت المقاومة القوية";
            // مقاومة فيبو: LAST above the 61.8% level → تم الاختراق, else the level
            string fibText = fib is null ? "بيانات غير كافية" : last > fib ? "تم الاختراق" : fib.Value.ToString("0.00");
            // هدف الاختراق: the 22-session high; تحقق الهدف once LAST reaches it
            string targetText = high22 is null ? "بيانات غير كافية" : last >= high22 ? "تحقق الهدف" : high22.Value.ToString("0.00");
            // عدد ايام الدخول: rising sessions in a row
            string entryDays = upDays >= 3 ? "دخول ثلاث ايام" : upDays == 2 ? "دخول يومين" : upDays == 1 ? "دخول يوم" : "لا دخول";

            t.Row(stock.Id, stock.Name, last,
                change, changePct, advice,
                state, high5, high5 is null ? null : Math.Round(high5.Value * 1.05m, 4),   // سعر الدخول = 5-session high; سعر الخروج = it × 1.05
                whale, today.Open, today.High,
                today.Low, today.Low, low5,                                                 // ايقاف الخسارة = 5-session low
                bars.TakeLast(250).Max(b => b.High), flowPct, Math.Round(dailyFlow, 2),    // الأعلى السنوي = highest HIGH of the last 250 sessions
                Math.Round(weeklyFlow, 2), Math.Round(monthlyFlow, 2), rsi,
                williams, williamsText, macdText,
                trend, breakout, high22,
                fibText, targetText, entryDays,
                vwap, today.Volume, today.Volume,                                           // VOLUME, حجم التحليل = today's VOLUME
                stock.Trades, Math.Round(last * 1.05m, 4), Math.Round(last * 1.07m, 4),   // عدد الصفقات = TRADES; هدف 5%/7% = LAST × 1.05/1.07
                stock.Id, today.Date);
        }
        return t;
    }

    /// <summary>Signed money flow of a candle: close location ((C−L)−(H−C))/(H−L) × VOLUME × typical price.</summary>
    internal static decimal Flow(Bar b) => b.High == b.Low ? 0 : ((b.Close - b.Low) - (b.High - b.Close)) / (b.High - b.Low) * b.Volume * ((b.High + b.Low + b.Close) / 3m);

    internal static decimal? Rsi(List<decimal> closes, int n)
    {
        if (closes.Count <= n) return null;
        decimal gain = 0, loss = 0;
        for (int i = 1; i <= n; i++) { var d = closes[i] - closes[i - 1]; gain += Math.Max(0, d); loss += Math.Max(0, -d); }
        gain /= n; loss /= n;
        for (int i = n + 1; i < closes.Count; i++)
        {
            var d = closes[i] - closes[i - 1];
            gain = (gain * (n - 1) + Math.Max(0, d)) / n; loss = (loss * (n - 1) + Math.Max(0, -d)) / n;
        }
        return Math.Round(loss == 0 ? (gain == 0 ? 50 : 100) : 100 - 100 / (1 + gain / loss), 2);
    }

    static decimal? WilliamsR(List<Bar> bars, int n)
    {
        if (bars.Count < n) return null;
        var window = bars.TakeLast(n).ToList();
        decimal hh = window.Max(b => b.High), ll = window.Min(b => b.Low);
        return hh == ll ? -50 : Math.Round((hh - bars[^1].Close) / (hh - ll) * -100, 2);
    }

    internal static (decimal? Macd, decimal? Signal) Macd(List<decimal> closes)
    {
        if (closes.Count < 26) return (null, null);
        var e12 = Ema(closes, 12); var e26 = Ema(closes, 26);
        var macd = Enumerable.Range(25, closes.Count - 25).Select(i => e12[i] - e26[i]).ToList();
        return (Math.Round(macd[^1], 4), Math.Round(Ema(macd, 9)[^1], 4));
    }

    /// <summary>Exponential moving average, seeded with the first value.</summary>
    static List<decimal> Ema(List<decimal> values, int n)
    {
        decimal k = 2m / (n + 1);
        var result = new List<decimal>(values.Count) { values[0] };
        for (int i = 1; i < values.Count; i++) result.Add(values[i] * k + result[i - 1] * (1 - k));
        return result;
    }
}
