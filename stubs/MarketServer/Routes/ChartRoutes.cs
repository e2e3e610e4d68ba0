// Stand-in for the real back end: the chart candles (api/chart/…) and the SMART VWAP scanners
// (api/scanners/smart-vwap/live, api/scanners/structure-vwap), computed from dbo.DailyPrice and dbo.DailyPrice_History.
using static MarketServer.Routes.MarketRoutes;

namespace MarketServer.Routes;

internal static class ChartRoutes
{
    public static void Map(WebApplication app)
    {
        // one stock's closed daily candles, then today's live candle when it is newer than the last closed session
        app.MapGet("/api/chart/history", async (string symbol) =>
        {
            var history = await ReadHistoryAsync();
            var bars = history.TryGetValue(symbol.Trim(), out var h) ? h.ToList() : new List<Bar>();
            var live = (await ReadLiveAsync()).FirstOrDefault(l => l.Id == symbol.Trim());
            if (live != null && (bars.Count == 0 || live.Bar.Date.Date > bars[^1].Date.Date)) bars.Add(live.Bar with { Date = live.Bar.Date.Date });
            var t = Candles(new TableAnswer());
            foreach (var b in bars) t.Row(b.Date, b.Open, b.High, b.Low, b.Close, b.Volume);
            return t.ToResult();
        });

        // every stock's closed daily candles (NAME from its live row)
        app.MapGet("/api/chart/swing-history", async () =>
        {
            var names = (await ReadLiveAsync()).ToDictionary(l => l.Id, l => l.Name);
            var t = Candles(new TableAnswer().Column("ID", "String").Column("NAME", "String"));
            foreach (var (id, bars) in (await ReadHistoryAsync()).OrderBy(h => h.Key, StringComparer.Ordinal))
                foreach (var b in bars) t.Row(id, names.GetValueOrDefault(id, ""), b.Date, b.Open, b.High, b.Low, b.Close, b.Volume);
            return t.ToResult();
        });

        // the latest live row of every stock, as today's candle
        app.MapGet("/api/chart/swing-live", async () =>
        {
            var t = Candles(new TableAnswer().Column("ID", "String").Column("NAME", "String"));
            foreach (var l in await ReadLiveAsync()) t.Row(l.Id, l.Name, l.Bar.Date, l.Bar.Open, l.Bar.High, l.Bar.Low, l.Bar.Close, l.Bar.Volume);
            return t.ToResult();
        });

        // as swing-live, plus expert = today's signed money flow ((C−L)−(H−C))/(H−L) × volume × typical price
        app.MapGet("/api/scanners/smart-vwap/live", async () =>
        {
            var t = Candles(new TableAnswer().Column("ID", "String").Column("NAME", "String")).Column("expert", "Decimal");
            foreach (var l in await ReadLiveAsync())
            {
                var b = l.Bar;
                decimal flow = b.High == b.Low ? 0 : ((b.Close - b.Low) - (b.High - b.Close)) / (b.High - b.Low) * b.Volume * ((b.High + b.Low + b.Close) / 3m);
                t.Row(l.Id, l.Name, b.Date, b.Open, b.High, b.Low, b.Close, b.Volume, Math.Round(flow, 2));
            }
            return t.ToResult();
        });

        app.MapGet("/api/chart/swing-intraday", async () => (await Intraday(15)).ToResult());
        app.MapGet("/api/chart/msb-intraday-5m", async () => (await Intraday(5)).ToResult());
        app.MapGet("/api/scanners/structure-vwap", async (string? mode, int? pivot, int? away, int? minStrength, DateTime? manualDate, string? symbol) =>
            (await StructureVwap(mode ?? "Swing", Math.Max(1, pivot ?? 55), Math.Max(1, away ?? 5), minStrength ?? 0, manualDate, symbol?.Trim())).ToResult());
    }

    static TableAnswer Candles(TableAnswer t) => t.Column("Date", "DateTime").Column("Open", "Decimal").Column("High", "Decimal")
        .Column("Low", "Decimal").Column("Close", "Decimal").Column("Volume", "Int64");

    /// <summary>
    /// Intraday candles from the collector's observations of the session (dbo.LiquidityWatcherSample, one row per reading,
    /// time ObservedAt; NAME from the stock's live row): per stock and bucket, Open = first LAST, High/Low = extremes of LAST,
    /// Close = last LAST, Volume = growth of the day's cumulative VOLUME over the bucket.
    /// </summary>
    static async Task<TableAnswer> Intraday(int minutes)
    {
        var rows = await Db.QueryAsync("SELECT s.ID, p.NAME, s.LAST, s.VOLUME, s.ObservedAt AS go1m_1 FROM dbo.LiquidityWatcherSample s LEFT JOIN dbo.DailyPrice p ON p.ID = s.ID WHERE s.LAST IS NOT NULL ORDER BY s.ID, s.ObservedAt, s.SampleId");
        var t = new TableAnswer().Column("Symbol", "String").Column("NAME", "String").Column("CandleStart", "DateTime").Column("Open", "Decimal")
            .Column("High", "Decimal").Column("Low", "Decimal").Column("Close", "Decimal").Column("Volume", "Int64");
        foreach (var stock in rows.GroupBy(r => Convert.ToString(r["ID"])!.Trim()).OrderBy(g => g.Key, StringComparer.Ordinal))
            foreach (var day in stock.GroupBy(r => Db.Date(r["go1m_1"])!.Value.Date))
            {
                long before = 0;
                foreach (var bucket in day.GroupBy(r => { var at = Db.Date(r["go1m_1"])!.Value; return at.Date.AddMinutes((int)(at.TimeOfDay.TotalMinutes / minutes) * minutes); }))
                {
                    var prices = bucket.Select(r => Db.Dec(r["LAST"])!.Value).ToList();
                    long cumulative = bucket.Max(r => Db.Long(r["VOLUME"]) ?? 0);
                    t.Row(stock.Key, Convert.ToString(bucket.Last()["NAME"]) ?? "", bucket.Key, prices[0], prices.Max(), prices.Min(), prices[^1], Math.Max(0, cumulative - before));
                    before = Math.Max(before, cumulative);
                }
            }
        return t;
    }

    sealed record Wave(int Anchor, bool Up);

    /// <summary>
    /// Anchored daily VWAP per stock. The anchor is the latest confirmed pivot (Swing: `pivot` sessions each side;
    /// Structure break: the pivot whose level a later close broke; Fast: the extreme of the last 30 sessions; Manual:
    /// the first session from manualDate). The wave rises from a low and falls from a high. After `away` sessions in a
    /// row outside the VWAP ± 1 deviation band, a session touching VWAP and closing back on the wave's side is a confirmed
    /// retest: a signal (buy in a rising wave, sell in a falling one) at its close, stop 1.5 × ATR13, targets 1R/2R/3R.
    /// Strength = share of the last 20 sessions closing on the wave's side × 100. With symbol: one row per session.
    /// </summary>
    static async Task<TableAnswer> StructureVwap(string mode, int pivot, int away, int minStrength, DateTime? manualDate, string? symbol)
    {
        var history = await ReadHistoryAsync();
        var live = (await ReadLiveAsync()).ToDictionary(l => l.Id);
        var t = new TableAnswer().Column("Symbol", "String").Column("Name", "String").Column("Date", "DateTime").Column("Open", "Double").Column("High", "Double")
            .Column("Low", "Double").Column("Close", "Double").Column("VWAP", "Double").Column("Upper", "Double").Column("Lower", "Double").Column("DistancePct", "Double")
            .Column("AnchorDate", "DateTime").Column("Trend", "String").Column("State", "String").Column("Event", "String").Column("Strength", "Double")
            .Column("Signal", "String").Column("SignalDate", "DateTime").Column("TradeState", "String").Column("Active", "Boolean").Column("Entry", "Double").Column("Stop", "Double")
            .Column("TP1", "Double").Column("TP2", "Double").Column("TP3", "Double").Column("TP1Hit", "Boolean").Column("TP2Hit", "Boolean").Column("TP3Hit", "Boolean");
        foreach (var id in history.Keys.Union(live.Keys).Where(k => k != "9999" && (symbol == null || k == symbol)).OrderBy(k => k, StringComparer.Ordinal))
        {
            var bars = history.GetValueOrDefault(id, new List<Bar>()).ToList();
            if (live.TryGetValue(id, out var l) && (bars.Count == 0 || l.Bar.Date.Date > bars[^1].Date.Date)) bars.Add(l.Bar with { Date = l.Bar.Date.Date });
            if (bars.Count < 2) continue;
            string name = live.TryGetValue(id, out var ln) ? ln.Name : "";
            var wave = FindWave(bars, mode, pivot, manualDate);
            if (wave == null) continue;
            int n = bars.Count;
            double[] vwap = new double[n], upper = new double[n], lower = new double[n], atr = new double[n];
            double pv = 0, v = 0, pv2 = 0;
            for (int i = 0; i < n; i++)
            {
                var b = bars[i]; double tr = (double)(b.High - b.Low);
                if (i > 0) tr = Math.Max(tr, Math.Max(Math.Abs((double)(b.High - bars[i - 1].Close)), Math.Abs((double)(b.Low - bars[i - 1].Close))));
                atr[i] = i == 0 ? tr : i < 13 ? (atr[i - 1] * i + tr) / (i + 1) : (atr[i - 1] * 12 + tr) / 13;
                vwap[i] = upper[i] = lower[i] = double.NaN;
                if (i < wave.Anchor) continue;
                double typical = (double)(b.High + b.Low + b.Close) / 3; pv += typical * b.Volume; pv2 += typical * typical * b.Volume; v += b.Volume;
                if (v <= 0) continue;
                vwap[i] = pv / v; double dev = Math.Sqrt(Math.Max(0, pv2 / v - vwap[i] * vwap[i])); upper[i] = vwap[i] + dev; lower[i] = vwap[i] - dev;
            }
            int side = wave.Up ? 1 : -1, outside = 0, signalAt = -1; double entry = double.NaN, stop = double.NaN; var events = new string[n];
            for (int i = wave.Anchor + 1; i < n; i++)
            {
                var b = bars[i]; double c = (double)b.Close;
                if (double.IsNaN(vwap[i])) continue;
                bool touched = wave.Up ? (double)b.Low <= vwap[i] : (double)b.High >= vwap[i];
                if (outside >= away && touched && side * (c - vwap[i]) > 0)
                {
                    events[i] = "إعادة اختبار مؤكدة"; signalAt = i; entry = c; stop = c - side * 1.5 * atr[i]; outside = 0;
                }
                else outside = side * (c - (wave.Up ? upper[i] : lower[i])) > 0 ? outside + 1 : 0;
            }
            var recent = bars.Skip(Math.Max(wave.Anchor, n - 20)).Select((b, k) => (b, i: Math.Max(wave.Anchor, n - 20) + k)).ToList();
            double strength = recent.Count == 0 ? 0 : Math.Round(100.0 * recent.Count(x => side * ((double)x.b.Close - vwap[x.i]) > 0) / recent.Count);
            double risk = Math.Abs(entry - stop);
            double[] tp = signalAt < 0 ? new[] { double.NaN, double.NaN, double.NaN } : new[] { entry + side * risk, entry + 2 * side * risk, entry + 3 * side * risk };
            var after = signalAt < 0 ? new List<Bar>() : bars.Skip(signalAt + 1).ToList();
            bool[] hit = tp.Select(x => after.Any(b => wave.Up ? (double)b.High >= x : (double)b.Low <= x)).ToArray();
            bool stopped = signalAt >= 0 && after.Any(b => wave.Up ? (double)b.Low <= stop : (double)b.High >= stop);
            bool signalOk = signalAt >= 0 && strength >= minStrength;
            string tradeState = !signalOk ? "لا توجد صفقة" : hit[2] ? "حققت الهدف 3" : stopped ? "ضرب الوقف" : hit[0] ? "نشطة بعد الهدف " + (hit[1] ? "2" : "1") : "نشطة";
            bool active = signalOk && !hit[2] && !stopped;
            string trend = wave.Up ? "صاعد" : "هابط", signalText = signalOk ? (wave.Up ? "شراء" : "بيع") : "";
            string state = signalOk ? "إعادة اختبار مؤكدة" : wave.Up ? "موجة صاعدة" : "موجة هابطة";
            object? N(double x) => double.IsNaN(x) ? null : Math.Round(x, 4);
            object?[] Tail(int i) => new object?[] { N(vwap[i]), N(upper[i]), N(lower[i]), double.IsNaN(vwap[i]) ? null : Math.Round(((double)bars[i].Close / vwap[i] - 1) * 100, 4),
                bars[wave.Anchor].Date, trend, state, events[i] ?? (i == wave.Anchor ? "بداية الموجة" : ""), strength, signalText, signalOk ? bars[signalAt].Date : null, tradeState, active,
                signalOk ? N(entry) : null, signalOk ? N(stop) : null, signalOk ? N(tp[0]) : null, signalOk ? N(tp[1]) : null, signalOk ? N(tp[2]) : null, signalOk && hit[0], signalOk && hit[1], signalOk && hit[2] };
            var rowsOut = symbol == null ? new[] { n - 1 } : Enumerable.Range(0, n).ToArray();
            foreach (int i in rowsOut)
                t.Row(new object?[] { id, name, bars[i].Date, (double)bars[i].Open, (double)bars[i].High, (double)bars[i].Low, (double)bars[i].Close }.Concat(Tail(i)).ToArray());
        }
        return t;
    }

    static Wave? FindWave(List<Bar> bars, string mode, int pivot, DateTime? manualDate)
    {
        int n = bars.Count;
        if (mode == "Manual")
        {
            int at = bars.FindIndex(b => b.Date.Date >= (manualDate ?? bars[0].Date).Date);
            return at < 0 ? null : new Wave(at, bars[^1].Close >= bars[at].Close);
        }
        if (mode == "Fast")
        {
            int from = Math.Max(0, n - 30), low = from, high = from;
            for (int i = from; i < n; i++) { if (bars[i].Low < bars[low].Low) low = i; if (bars[i].High > bars[high].High) high = i; }
            return low > high ? new Wave(low, true) : new Wave(high, false);
        }
        var pivots = new List<(int At, bool Low)>();
        for (int i = pivot; i + pivot < n; i++)
        {
            var window = bars.Skip(i - pivot).Take(2 * pivot + 1).ToList();
            if (bars[i].Low == window.Min(b => b.Low)) pivots.Add((i, true));
            else if (bars[i].High == window.Max(b => b.High)) pivots.Add((i, false));
        }
        if (mode == "Structure break")
        {
            // the latest pivot whose level a later close crossed: a broken high starts a rising wave, a broken low a falling one
            for (int k = pivots.Count - 1; k >= 0; k--)
            {
                var p = pivots[k];
                int broke = bars.FindIndex(p.At + 1, b => p.Low ? b.Close < bars[p.At].Low : b.Close > bars[p.At].High);
                if (broke >= 0) return new Wave(broke, !p.Low);
            }
            return null;
        }
        return pivots.Count == 0 ? null : new Wave(pivots[^1].At, pivots[^1].Low);
    }
}
