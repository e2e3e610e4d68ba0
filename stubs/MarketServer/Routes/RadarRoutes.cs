// Stand-in for the real back end: the explorer radar, the rebound radar (with its stored targets),
// the triple rebound monitor and the rebound strategy (api/radars/…, api/monitors/triple/…,
// api/rebound-strategy/bars), computed from dbo.DailyPrice and dbo.DailyPrice_History.
using static MarketServer.Routes.MarketRoutes;

namespace MarketServer.Routes;

internal static class RadarRoutes
{
    const int HistorySessions = 300;

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/radars/explorer/current", async () => Current(await ReadLiveAsync(), await ReadHistoryAsync()).ToResult());
        app.MapGet("/api/radars/explorer/history", async () => History(await ReadHistoryAsync(), null).ToResult());
        app.MapGet("/api/monitors/triple/current", async () => Current(await ReadLiveAsync(), await ReadHistoryAsync()).ToResult());
        app.MapGet("/api/monitors/triple/history", async () => History(await ReadHistoryAsync(), null).ToResult());
        app.MapGet("/api/radars/rebound/market", async () => Current(await ReadLiveAsync(), await ReadHistoryAsync()).ToResult());
        app.MapGet("/api/radars/rebound/current", async (string symbol) =>
            Current((await ReadLiveAsync()).Where(l => l.Id == symbol.Trim()).ToList(), await ReadHistoryAsync()).ToResult());
        app.MapGet("/api/radars/rebound/history", async (string symbol) => History(await ReadHistoryAsync(), symbol.Trim()).ToResult());

        // by position: symbol, LatestAt, Latest, BaselineAt, Baseline, Price.
        // Latest = today's daily money flow of the live row at its time (go1m_1); Baseline = the daily flow of the
        // stock's latest intraday observation (dbo.LiquidityWatcherSample) of the same session before it, null when none.
        app.MapGet("/api/monitors/triple/flow", async () =>
        {
            var t = new TableAnswer().Column("ID", "String").Column("LatestAt", "DateTime").Column("Latest", "Decimal")
                .Column("BaselineAt", "DateTime").Column("Baseline", "Decimal").Column("Price", "Decimal");
            var samples = await Db.QueryAsync("SELECT ID, ObservedAt, OPEN_Price, HIGH, LOW, LAST, VOLUME FROM dbo.LiquidityWatcherSample WHERE LAST IS NOT NULL");
            foreach (var l in await ReadLiveAsync())
            {
                var baseline = samples.Where(s => Convert.ToString(s["ID"])!.Trim() == l.Id)
                    .Select(s => new Bar(Db.Date(s["ObservedAt"])!.Value, Db.Dec(s["OPEN_Price"]) ?? 0, Db.Dec(s["HIGH"]) ?? 0, Db.Dec(s["LOW"]) ?? 0, Db.Dec(s["LAST"])!.Value, Db.Long(s["VOLUME"]) ?? 0))
                    .Where(b => b.Date.Date == l.Bar.Date.Date && b.Date < l.Bar.Date).OrderBy(b => b.Date).LastOrDefault();
                t.Row(l.Id, l.Bar.Date, Math.Round(Flow(l.Bar), 2), baseline?.Date, baseline is null ? null : Math.Round(Flow(baseline), 2), l.Bar.Close);
            }
            return t.ToResult();
        });

        // by position: CompanyId, name, date, open, high, low, close, volume: each stock's closed candles up to asOf,
        // then its live row when it is of the asOf day (CompanyId = the numeric ID; name = NAME of the live row).
        app.MapGet("/api/rebound-strategy/bars", async (DateTime asOf) =>
        {
            var t = new TableAnswer().Column("CompanyId", "Int32").Column("NAME", "String").Column("Date", "DateTime").Column("Open", "Decimal")
                .Column("High", "Decimal").Column("Low", "Decimal").Column("Close", "Decimal").Column("Volume", "Int64");
            var history = await ReadHistoryAsync();
            foreach (var l in await ReadLiveAsync())
            {
                if (!int.TryParse(l.Id, out int id)) continue;
                var bars = Bars(l, history).Where(b => b.Date.Date <= asOf.Date).TakeLast(HistorySessions);
                foreach (var b in bars) t.Row(id, l.Name, b.Date.Date, b.Open, b.High, b.Low, b.Close, b.Volume);
            }
            return t.ToResult();
        });

        // The rebound radar's first targets per method (Keltner, VWAP, Fibonacci), stored in dbo.ReboundRadarTarget.
        // A method confirms a rebound today when today's low touches its support (within the tolerance below) and the
        // candle closes up (LAST > OPEN) at or above the support: Keltner = EMA20 (+0.2 ATR20); VWAP = VWAP anchored at
        // the lowest low of the last 60 sessions (+1.2%); Fibonacci = the 38.2/50/61.8% retracements of the last 90
        // sessions' swing (+1.2%). A confirmation is stored (entry = LAST, target = entry × 1.025, high at confirmation
        // = HIGH) unless the method's latest stored target is still open; achieved = a HIGH since its session that
        // reaches the target and passes the high at confirmation.
        app.MapPost("/api/radars/rebound/targets", async (TargetRequest request) =>
        {
            string symbol = (request.Symbol ?? "").Trim();
            var live = (await ReadLiveAsync()).FirstOrDefault(l => l.Id == symbol);
            var bars = live is null ? (await ReadHistoryAsync()).GetValueOrDefault(symbol) ?? new List<Bar>() : Bars(live, await ReadHistoryAsync());
            var methods = new[] { "KELTNER", "VWAP", "FIB" };
            var confirmed = Confirmations(bars);
            var targets = new object?[3];
            for (int m = 0; m < 3; m++)
            {
                var stored = await LatestTarget(symbol, methods[m]);
                bool open = stored is not null && !Achieved(stored.Value, bars);
                if (confirmed[m] && live is not null && !open && (stored is null || stored.Value.Session < live.Bar.Date.Date))
                {
                    await Db.ExecuteAsync("INSERT INTO dbo.ReboundRadarTarget (Symbol, Method, SessionDate, EntryPrice, TargetPrice, HighAtConfirmation) VALUES (@s, @m, @d, @e, @p, @h)",
                        ("@s", symbol), ("@m", methods[m]), ("@d", live.Bar.Date.Date), ("@e", live.Bar.Close), ("@p", Math.Round(live.Bar.Close * 1.025m, 4)), ("@h", live.Bar.High));
                    stored = await LatestTarget(symbol, methods[m]);
                }
                targets[m] = stored is null ? null : new
                {
                    session = stored.Value.Session, entry = stored.Value.Entry, price = stored.Value.Price,
                    highAtConfirmation = stored.Value.High, achieved = Achieved(stored.Value, bars),
                };
            }
            return Results.Json(new { targets });
        });
    }

    internal sealed record TargetRequest(string? Symbol);

    static async Task<(DateTime Session, decimal Entry, decimal Price, decimal High)?> LatestTarget(string symbol, string method)
    {
        var rows = await Db.QueryAsync("SELECT TOP 1 SessionDate, EntryPrice, TargetPrice, HighAtConfirmation FROM dbo.ReboundRadarTarget WHERE Symbol = @s AND Method = @m ORDER BY SessionDate DESC, TargetId DESC", ("@s", symbol), ("@m", method));
        if (rows.Count == 0) return null;
        var r = rows[0];
        return (Db.Date(r["SessionDate"])!.Value.Date, Db.Dec(r["EntryPrice"])!.Value, Db.Dec(r["TargetPrice"])!.Value, Db.Dec(r["HighAtConfirmation"])!.Value);
    }

    static bool Achieved((DateTime Session, decimal Entry, decimal Price, decimal High) t, List<Bar> bars) =>
        bars.Where(b => b.Date.Date >= t.Session).Any(b => b.High >= t.Price && b.High > t.High);

    /// <summary>Keltner, VWAP and Fibonacci rebound confirmations of the last candle (rules above the targets route).</summary>
    static bool[] Confirmations(List<Bar> bars)
    {
        var result = new bool[3];
        if (bars.Count < 40) return result;
        var b = bars[^1];
        bool Touch(decimal level, decimal tolerance) => level > 0 && b.Low <= level + tolerance && b.Close >= level && b.Close > b.Open;
        decimal ema = bars[0].Close, k = 2m / 21m;
        foreach (var x in bars.Skip(1)) ema = x.Close * k + ema * (1 - k);
        decimal atr = Enumerable.Range(bars.Count - 20, 20)
            .Average(i => Math.Max(bars[i].High - bars[i].Low, Math.Max(Math.Abs(bars[i].High - bars[i - 1].Close), Math.Abs(bars[i].Low - bars[i - 1].Close))));
        result[0] = Touch(ema, 0.2m * atr);
        int anchor = Enumerable.Range(Math.Max(0, bars.Count - 60), Math.Min(60, bars.Count)).OrderBy(i => bars[i].Low).First();
        long volume = bars.Skip(anchor).Sum(x => x.Volume);
        if (anchor < bars.Count - 1 && volume > 0)
        {
            decimal vwap = bars.Skip(anchor).Sum(x => (x.High + x.Low + x.Close) / 3m * x.Volume) / volume;
            result[1] = Touch(vwap, vwap * 0.012m);
        }
        var window = bars.Skip(Math.Max(0, bars.Count - 91)).Take(Math.Min(90, bars.Count - 1)).ToList();
        int high = window.FindIndex(x => x.High == window.Max(y => y.High));
        if (high > 0)
        {
            decimal top = window[high].High, bottom = window.Take(high).Min(x => x.Low);
            result[2] = top > bottom && new[] { 0.382m, 0.5m, 0.618m }.Any(f => Touch(top - (top - bottom) * f, (top - (top - bottom) * f) * 0.012m));
        }
        return result;
    }

    /// <summary>A stock's closed candles before its live row's day, then the live row.</summary>
    static List<Bar> Bars(Live live, Dictionary<string, List<Bar>> history) =>
        (history.GetValueOrDefault(live.Id) ?? new List<Bar>()).Where(b => b.Date.Date < live.Bar.Date.Date).Append(live.Bar).ToList();

    static TableAnswer History(Dictionary<string, List<Bar>> history, string? symbol)
    {
        var t = new TableAnswer().Column("ID", "String").Column("History_date", "DateTime").Column("OPEN_Price", "Decimal").Column("HIGH", "Decimal")
            .Column("LOW", "Decimal").Column("LAST", "Decimal").Column("VOLUME", "Int64");
        foreach (var (id, bars) in history.Where(h => symbol is null || h.Key == symbol).OrderBy(h => h.Key, StringComparer.Ordinal))
            foreach (var b in bars.TakeLast(HistorySessions))
                t.Row(id, b.Date, b.Open, b.High, b.Low, b.Close, b.Volume);
        return t;
    }

    /// <summary>The live row of each stock with its liquidity and signal columns.</summary>
    static TableAnswer Current(List<Live> live, Dictionary<string, List<Bar>> history)
    {
        var t = new TableAnswer().Column("ID", "String").Column("NAME", "String").Column("go1m_1", "DateTime")
            .Column("OPEN_Price", "Decimal").Column("HIGH", "Decimal").Column("LOW", "Decimal").Column("LAST", "Decimal").Column("VOLUME", "Int64")
            .Column("expert", "Decimal").Column("trgg2", "Decimal").Column("zon4yster", "Decimal")
            .Column("Advice", "String").Column("zon6yster", "String").Column("trand2", "String").Column("TUESDAY4", "String");
        foreach (var l in live)
        {
            var bars = Bars(l, history);
            var prior = bars.Take(bars.Count - 1).ToList();
            var closes = bars.Select(b => b.Close).ToList();
            decimal last = l.Bar.Close;
            decimal? rsi = Rsi(closes, 14);
            var (macd, signal) = Macd(closes);
            var last5 = prior.TakeLast(5).ToList();
            // Advice: the market table's rule: above the 5-session high with RSI < 70 → شراء فوري; below the 5-session low or RSI > 70 → بيع; RSI < 30 → شراء; else انتظار
            string advice = last5.Count > 0 && last > last5.Max(b => b.High) && (rsi is null || rsi < 70) ? "شراء فوري"
                : (last5.Count > 0 && last < last5.Min(b => b.Low)) || rsi > 70 ? "بيع" : rsi < 30 ? "شراء" : "انتظار";
            // zon6yster: MACD(12,26) above its signal(9) and above 0 → إشارة قوية; above the signal → إيجابي; else سلبي
            string? macdText = macd is null ? null : macd > signal && macd > 0 ? "إشارة قوية" : macd > signal ? "إيجابي" : "سلبي";
            // trand2: LAST above the mean close of the last 20 sessions → شراء, else بيع
            string? trend = closes.Count < 20 ? null : last > closes.TakeLast(20).Average() ? "شراء" : "بيع";
            // TUESDAY4: RSI(14) under 40 with LAST above the previous close (buying from a low) → شراء, else انتظار
            string? bottom = rsi is null || prior.Count == 0 ? null : rsi < 40 && last > prior[^1].Close ? "شراء" : "انتظار";
            t.Row(l.Id, l.Name, l.Bar.Date, l.Bar.Open, l.Bar.High, l.Bar.Low, last, l.Bar.Volume,
                Math.Round(Flow(l.Bar), 2), Math.Round(bars.TakeLast(5).Sum(Flow), 2), Math.Round(bars.TakeLast(22).Sum(Flow), 2), // expert/trgg2/zon4yster = money flow of today / the last 5 / the last 22 sessions
                advice, macdText, trend, bottom);
        }
        return t;
    }
}
