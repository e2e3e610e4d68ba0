/*
 * Turns daily OHLCV candles, plus an optional live candle, into one Result of indicator values and
 * price levels. Calculate filters and de-duplicates the history and may append the live candle as
 * the newest bar. It then computes the indicators from that series in one pass. Last, it gathers
 * pivot and Fibonacci prices into a sorted level list from which support, trigger, targets, stop
 * and risk/reward are picked. The helpers hold no state; only the passed live candle is changed.
 */
namespace MarketExplorerWinForms;

public static class MarketHistoricalAnalysisEngine
{
    public sealed class Candle
    {
        public DateTime Date;
        public decimal Open, High, Low, Close, Volume;
        public bool IsLive;
    }

    public sealed class Result
    {
        public List<Candle> Candles = new();
        public decimal? Ema20, Ema50, Ema200, Rsi14, Macd, MacdSignal;
        public decimal? StochK, StochD, WilliamsR, Obv, VwapProxy, DailyFlow, WeeklyFlow, MonthlyFlow, FlowPercent;
        public decimal? ParabolicSar, SuperTrend, Atr10, Support, Trigger, Target1, Target2, Stop, RiskReward, PreviousClose;
        public bool? SuperTrendBullish;
        public decimal?[] Pivots = new decimal?[7];
        public decimal?[] Fibonacci = new decimal?[11], FibonacciDaily = new decimal?[11], FibonacciWeekly = new decimal?[11], FibonacciMonthly = new decimal?[11];
        public string DailyRange = "", WeeklyRange = "", MonthlyRange = "", Notes = "";
        public bool LiveIncluded;
        public int InvalidSkipped;
        public DateTime? LastHistoricalDate;
    }

    /// <summary>
    /// Rejects non-positive prices, negative volume, and bars whose high/low do not bracket both
    /// open and close.
    /// </summary>
    static bool Valid(Candle c) => c.Open > 0 && c.High > 0 && c.Low > 0 && c.Close > 0 && c.Volume >= 0 && c.High >= c.Low && c.High >= Math.Max(c.Open, c.Close) && c.Low <= Math.Min(c.Open, c.Close);

    /// <summary>
    /// Seeds with the simple average of the first period values, then applies k = 2/(period+1) to
    /// each later value; for period 20, k = 2/21 ≈ 0.095. Returns null when there are fewer values
    /// than period.
    /// </summary>
    static decimal? Ema(IReadOnlyList<decimal> values, int period)
    {
        if (values.Count < period) return null;
        var ema = values.Take(period).Average();
        var k = 2m / (period + 1m);
        for (int i = period; i < values.Count; i++) ema = (values[i] - ema) * k + ema;
        return ema;
    }

    /// <summary>
    /// Same method as Ema but keeps each step, aligned to the input: entries before index period-1
    /// stay null, so period 12 gives its first value at index 11.
    /// </summary>
    static List<decimal?> EmaSeries(IReadOnlyList<decimal> values, int period)
    {
        var output = Enumerable.Repeat((decimal?)null, values.Count).ToList();
        if (values.Count < period) return output;
        var ema = values.Take(period).Average();
        output[period - 1] = ema;
        var k = 2m / (period + 1m);
        for (int i = period; i < values.Count; i++) { ema = (values[i] - ema) * k + ema; output[i] = ema; }
        return output;
    }

    /// <summary>
    /// Close-location value times volume times typical price. For H=10, L=8, C=9.5 the location is
    /// (1.5-0.5)/2 = 0.5, so the flow is half of volume×typical. A zero-range bar yields 0 instead
    /// of dividing by zero.
    /// </summary>
    static decimal MoneyFlow(Candle c) => c.High == c.Low ? 0 : (((c.Close - c.Low) - (c.High - c.Close)) / (c.High - c.Low)) * c.Volume * ((c.High + c.Low + c.Close) / 3m);

    public static Result Calculate(IEnumerable<Candle> history, Candle? live)
    {
        var r = new Result();
        // Friday and Saturday bars and zero-volume bars are dropped before validation, so
        // InvalidSkipped counts only bars that survive this filter.
        var all = history.Where(c => c != null && c.Volume > 0 && c.Date.DayOfWeek is not DayOfWeek.Friday and not DayOfWeek.Saturday).OrderBy(c => c.Date).ToList();
        r.InvalidSkipped = all.Count(c => !Valid(c));
        // OrderBy is stable, so among bars sharing a calendar date the one kept is the latest
        // after sorting.
        var clean = all.Where(Valid).GroupBy(c => c.Date.Date).Select(g => g.Last()).OrderBy(c => c.Date).ToList();
        r.LastHistoricalDate = clean.Count > 0 ? clean[^1].Date.Date : null;
        r.PreviousClose = clean.Count > 0 ? clean[^1].Close : null;
        var candidate = new List<Candle>(clean);
        // The live bar is used only if it passes the same checks as history and is not older than
        // the last historical day.
        if (live != null && Valid(live) && live.Volume > 0 && live.Date.DayOfWeek is not DayOfWeek.Friday and not DayOfWeek.Saturday && (!r.LastHistoricalDate.HasValue || live.Date.Date >= r.LastHistoricalDate.Value))
        {
            // A historical bar for the live day is replaced, and PreviousClose moves to the bar
            // before the live one.
            candidate.RemoveAll(c => c.Date.Date == live.Date.Date);
            r.PreviousClose = candidate.Count > 0 ? candidate[^1].Close : null;
            live.IsLive = true; candidate.Add(live); r.LiveIncluded = true;
        }
        r.Candles = candidate;
        if (candidate.Count == 0) return r;
        var closes = candidate.Select(c => c.Close).ToList();
        r.Ema20 = Ema(closes, 20); r.Ema50 = Ema(closes, 50); r.Ema200 = Ema(closes, 200);
        // Needs 15 closes to get 14 deltas. Seeds with the plain 14-delta averages, then applies
        // Wilder smoothing (13/14 old, 1/14 new). With gain 1 and loss 0.5, RS=2 and RSI =
        // 100-100/3 ≈ 66.67; no movement at all gives 50.
        if (candidate.Count >= 15)
        {
            var deltas = closes.Skip(1).Select((v, i) => v - closes[i]).ToList();
            var gain = deltas.Take(14).Sum(v => Math.Max(0, v)) / 14; var loss = deltas.Take(14).Sum(v => Math.Max(0, -v)) / 14;
            for (int i = 14; i < deltas.Count; i++) { gain = (gain * 13 + Math.Max(0, deltas[i])) / 14; loss = (loss * 13 + Math.Max(0, -deltas[i])) / 14; }
            r.Rsi14 = loss == 0 ? (gain == 0 ? 50 : 100) : 100 - 100 / (1 + gain / loss);
        }
        // EMA26 first exists at index 25, so MACD needs 26 closes and its 9-period signal needs
        // 34; otherwise Ema returns null.
        var e12 = EmaSeries(closes, 12); var e26 = EmaSeries(closes, 26); var macd = new List<decimal>();
        for (int i = 0; i < closes.Count; i++) if (e12[i].HasValue && e26[i].HasValue) macd.Add(e12[i]!.Value - e26[i]!.Value);
        if (macd.Count > 0) r.Macd = macd[^1]; r.MacdSignal = Ema(macd, 9);
        // Raw %K is taken for every 14-bar window. StochK averages the last three raw values, and
        // StochD averages the last three of the 3-bar averages.
        if (candidate.Count >= 14)
        {
            var raw = new List<decimal>();
            for (int i = 13; i < candidate.Count; i++) { var w = candidate.Skip(i - 13).Take(14).ToList(); var hi = w.Max(c => c.High); var lo = w.Min(c => c.Low); raw.Add(hi == lo ? 50 : 100 * (candidate[i].Close - lo) / (hi - lo)); }
            if (raw.Count >= 3) r.StochK = raw.TakeLast(3).Average();
            if (raw.Count >= 5) { var d = new List<decimal>(); for (int i = 2; i < raw.Count; i++) d.Add(raw.Skip(i - 2).Take(3).Average()); if (d.Count >= 3) r.StochD = d.TakeLast(3).Average(); }
            // Williams %R runs from -100 (close at the 14-bar low) to 0 (close at the high); a
            // flat window leaves it null.
            var w14 = candidate.TakeLast(14).ToList(); var max = w14.Max(c => c.High); var min = w14.Min(c => c.Low); if (max != min) r.WilliamsR = -100 * (max - candidate[^1].Close) / (max - min);
        }
        // Adds volume on up closes and subtracts it on down closes; unchanged closes add nothing.
        if (candidate.Count >= 2) { decimal obv = 0; for (int i = 1; i < candidate.Count; i++) obv += candidate[i].Close > candidate[i - 1].Close ? candidate[i].Volume : (candidate[i].Close < candidate[i - 1].Close ? -candidate[i].Volume : 0); r.Obv = obv; }
        if (candidate.Count >= 5)
        {
            // Parabolic SAR: the starting direction comes from the first two closes. The
            // acceleration factor starts at 0.02, rises by 0.02 on each new extreme up to 0.2, and
            // resets on reversal, when SAR jumps to the old extreme point.
            bool longPos = candidate[1].Close >= candidate[0].Close;
            decimal sar = longPos ? Math.Min(candidate[0].Low, candidate[1].Low) : Math.Max(candidate[0].High, candidate[1].High);
            decimal ep = longPos ? Math.Max(candidate[0].High, candidate[1].High) : Math.Min(candidate[0].Low, candidate[1].Low);
            decimal af = 0.02m;
            for (int i = 2; i < candidate.Count; i++)
            {
                var next = sar + af * (ep - sar);
                // The next SAR may not move past the prior two lows (long) or highs (short); a bar
                // crossing it flips the side.
                if (longPos) { next = Math.Min(next, Math.Min(candidate[i - 1].Low, candidate[i - 2].Low)); if (candidate[i].Low < next) { longPos = false; sar = ep; ep = candidate[i].Low; af = 0.02m; } else { sar = next; if (candidate[i].High > ep) { ep = candidate[i].High; af = Math.Min(0.2m, af + 0.02m); } } }
                else { next = Math.Max(next, Math.Max(candidate[i - 1].High, candidate[i - 2].High)); if (candidate[i].High > next) { longPos = true; sar = ep; ep = candidate[i].High; af = 0.02m; } else { sar = next; if (candidate[i].Low < ep) { ep = candidate[i].Low; af = Math.Min(0.2m, af + 0.02m); } } }
            }
            r.ParabolicSar = sar;
        }
        if (candidate.Count >= 15)
        {
            var tr = new List<decimal>();
            // True range is the largest of high-low and the gaps from the previous close; the
            // first bar uses high-low only.
            for (int i = 0; i < candidate.Count; i++) { var c = candidate[i]; var v = c.High - c.Low; if (i > 0) { v = Math.Max(v, Math.Abs(c.High - candidate[i - 1].Close)); v = Math.Max(v, Math.Abs(c.Low - candidate[i - 1].Close)); } tr.Add(v); }
            decimal atr = tr.Take(10).Average(); decimal upper = 0, lower = 0; bool bull = true;
            for (int i = 9; i < candidate.Count; i++)
            {
                // ATR10 is seeded from the first ten true ranges and then Wilder-smoothed. The
                // bands are hl2 ± 3×ATR; with hl2=100 and ATR=2 they are 106 and 94. The upper
                // band only moves down and the lower only up, unless the previous close broke
                // through.
                if (i > 9) atr = (atr * 9 + tr[i]) / 10; var c = candidate[i]; var hl2 = (c.High + c.Low) / 2; var bu = hl2 + 3 * atr; var bl = hl2 - 3 * atr;
                if (i == 9) { upper = bu; lower = bl; bull = c.Close >= hl2; }
                else { var prev = candidate[i - 1].Close; upper = bu < upper || prev > upper ? bu : upper; lower = bl > lower || prev < lower ? bl : lower; if (bull && c.Close < lower) bull = false; else if (!bull && c.Close > upper) bull = true; }
            }
            // SuperTrend reports the lower band while bullish and the upper band while bearish.
            r.Atr10 = atr; r.SuperTrendBullish = bull; r.SuperTrend = bull ? lower : upper;
        }
        var last = candidate[^1];
        var v20total = candidate.Sum(c => c.Volume);
        // Volume-weighted typical price over every bar in the series, not a fixed window.
        if (v20total > 0) r.VwapProxy = candidate.Sum(c => ((c.High + c.Low + c.Close) / 3m) * c.Volume) / v20total;
        r.DailyFlow = MoneyFlow(last);
        r.WeeklyFlow = candidate.TakeLast(7).Sum(MoneyFlow);
        r.MonthlyFlow = candidate.Where(c => c.Date.Year == last.Date.Year && c.Date.Month == last.Date.Month).Sum(MoneyFlow);
        var denom = last.Volume * (last.High + last.Low + last.Close) / 3m;
        // DailyFlow divided by the same volume×typical product reduces to 100×close-location, from
        // -100 to 100.
        r.FlowPercent = denom > 0 ? 100 * r.DailyFlow.Value / denom : null;

        // Pivots use the last completed session, which is the bar before the live one when live is
        // included.
        var ph = r.LiveIncluded ? (candidate.Count > 1 ? candidate[^2] : null) : (clean.Count > 0 ? clean[^1] : null);
        if (ph != null)
        {
            var p = (ph.High + ph.Low + ph.Close) / 3m; var span = ph.High - ph.Low;
            // Classic floor pivots, indices 0..6 = S3,S2,S1,P,R1,R2,R3. For H=110, L=90, C=100:
            // 70, 80, 90, 100, 110, 120, 130.
            r.Pivots[3] = p; r.Pivots[2] = 2 * p - ph.High; r.Pivots[1] = p - span; r.Pivots[0] = ph.Low - 2 * (ph.High - p);
            r.Pivots[4] = 2 * p - ph.Low; r.Pivots[5] = p + span; r.Pivots[6] = ph.High + 2 * (p - ph.Low);
        }
        
        decimal[] ratios = { 0, 0.146m, 0.236m, 0.382m, 0.500m, 0.618m, 0.764m, 0.786m, 0.886m, 1.000m, 1.272m };
        
        // Calculate Fibonacci for last completed month
        DateTime monthStart = new DateTime(last.Date.Date.Year, last.Date.Date.Month, 1);
        // Uses historical bars only, grouped by month, and takes the latest month that starts
        // before the newest bar's month.
        var lastCompletedMonth = clean.Where(c => c.Date.Date < monthStart)
                                      .GroupBy(c => new DateTime(c.Date.Year, c.Date.Month, 1))
                                      .OrderBy(g => g.Key)
                                      .LastOrDefault();
        
        if (lastCompletedMonth != null)
        {
            var monthLow = lastCompletedMonth.Min(c => c.Low);
            var monthHigh = lastCompletedMonth.Max(c => c.High);
            if (monthHigh > monthLow)
            {
                // With month low 100 and high 200, ratio 0.382 gives 138.2. A flat month leaves
                // the levels null but still sets the range label.
                for (int i = 0; i < ratios.Length; i++)
                    r.FibonacciMonthly[i] = monthLow + (monthHigh - monthLow) * ratios[i];
            }
            r.MonthlyRange = lastCompletedMonth.Key.ToString("yyyy-MM") + " | ثابت";
        }
        else
        {
            r.MonthlyRange = "لا تتوفر بيانات فترة مكتملة";
        }
        
        // Combined values (calculated at the end)
        System.Array.Copy(r.FibonacciMonthly, r.Fibonacci, ratios.Length);
        
        // Only non-null positive prices are kept, de-duplicated and sorted ascending.
        var levels = r.Pivots.Concat(r.FibonacciDaily).Concat(r.FibonacciWeekly).Concat(r.FibonacciMonthly)
            .Where(v => v.HasValue && v.Value > 0).Select(v => v!.Value).Distinct().OrderBy(v => v).ToList();
        // The trigger must be at least 0.3% above the close; for close 100 that is the first level
        // ≥ 100.3.
        var minTrigger = last.Close * 1.003m;
        r.Support = levels.Where(v => v < last.Close).Select(v => (decimal?)v).LastOrDefault();
        var trigger = levels.Where(v => v >= minTrigger).Select(v => (decimal?)v).FirstOrDefault();
        r.Trigger = trigger;
        // Each target is the first level at least 1% above the previous step.
        r.Target1 = r.Trigger.HasValue ? levels.Where(v => v >= r.Trigger.Value * 1.010m).Select(v => (decimal?)v).FirstOrDefault() : null;
        r.Target2 = r.Target1.HasValue ? levels.Where(v => v >= r.Target1.Value * 1.010m).Select(v => (decimal?)v).FirstOrDefault() : null;
        r.Stop = r.Support;
        // Reward over risk; trigger 101, stop 98 and target 107 give 6/3 = 2.
        if (r.Trigger.HasValue && r.Stop.HasValue && r.Target1.HasValue && r.Trigger.Value > r.Stop.Value) r.RiskReward = (r.Target1.Value - r.Trigger.Value) / (r.Trigger.Value - r.Stop.Value);
        r.Notes = "السيولة تقديرية من OHLCV وليست صافي صفقات فعليًا؛ الفيبوناتشي من أعلى وأدنى آخر شهر مكتمل متاح، دون بيانات الشهر الجاري؛ المحاور من آخر جلسة مكتملة. مستويات الفرز ليست توصية تداول.";
        return r;
    }
}
