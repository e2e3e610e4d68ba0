/*
 * Scans the market for up to five buy candidates. LoadStocksAsync reads today's snapshot and the
 * price history from two API tables and joins them by stock ID into private Stock objects, each
 * carrying its daily bars and flags. ScanAsync runs Analyze on each stock, which computes
 * indicators from the bars, sums them into trend, money-flow, entry and setup scores, counts
 * agreeing checks and derives an entry zone, stop and two targets. ScanAsync then drops candidates
 * below a mode-dependent confidence floor and ranks the rest.
 */
using System.Data;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms;

public sealed class SmartTradingAdvisorEngine
{
    public async Task<List<AdvisorCandidate>> ScanAsync(AdvisorTradingMode mode, CancellationToken token)
    {
        var stocks = await LoadStocksAsync(token).ConfigureAwait(false);
        var output = new List<AdvisorCandidate>();

        foreach (var stock in stocks)
        {
            // Cancellation is checked once per stock, so a long scan stops between analyses rather
            // than inside one.
            token.ThrowIfCancellationRequested();
            var candidate = Analyze(stock, mode);
            if (candidate != null) output.Add(candidate);
        }

        // ConfirmedBuy needs 70, any other mode 68; ties on confidence fall back to the count of
        // confirming checks, then to risk/reward.
        var minimum = mode == AdvisorTradingMode.ConfirmedBuy ? 70 : 68;
        return output
            .Where(x => x.Confidence >= minimum && x.RiskReward >= 1.5)
            .OrderByDescending(x => x.Confidence)
            .ThenByDescending(x => x.ConfirmingEngines)
            .ThenByDescending(x => x.RiskReward)
            .Take(5)
            .ToList();
    }

    private static AdvisorCandidate? Analyze(Stock s, AdvisorTradingMode mode)
    {
        // History rows arrive in whatever order the API returns them and today's bar is added
        // first, so bars are sorted by date before any index-based indicator runs.
        var bars = s.Bars.OrderBy(x => x.Date).ToArray();
        // Fewer than 55 bars yields no candidate, which leaves room for the 50-period EMA and the
        // 21-bar lookbacks below.
        if (bars.Length < 55) return null;

        var n = bars.Length;
        var close = bars[n - 1].Close;
        var closes = bars.Select(x => x.Close).ToArray();
        var ema9 = Ema(closes, 9)[n - 1];
        var ema20 = Ema(closes, 20)[n - 1];
        var ema21 = Ema(closes, 21)[n - 1];
        var ema50 = Ema(closes, 50)[n - 1];
        var atr = Atr(bars, 14);
        if (close <= 0 || atr <= 0) return null;

        // Skip(n - 21).Take(20) covers the 20 bars before the latest one, so today's volume is
        // compared with a baseline that excludes it; vol 1.8 means 80% above average.
        var avgVol = bars.Skip(Math.Max(0, n - 21)).Take(20).Average(x => x.Volume);
        var vol = avgVol > 0 ? bars[n - 1].Volume / avgVol : 0;
        var cmf = Cmf(bars, 20);
        var obvRising = IsObvRising(bars, 6);
        var vwap = Vwap(bars, 20);
        var recentAtr = Atr(bars, 5);
        // A ratio below 1 means the last 5 bars moved less than the last 14, e.g. ATR5 0.4 over
        // ATR14 0.5 gives 0.8, which just earns the contraction points.
        var volatilityContraction = atr > 0 ? recentAtr / atr : 1;
        var highest20 = bars.Skip(n - 21).Take(20).Max(x => x.High);
        // Percent distance of the close from the prior 20-bar high, excluding today; a close of
        // 10.2 against a high of 10 gives 2, a breakout inside the 0.10 to 2.5 band.
        var breakoutGap = highest20 > 0 ? (close - highest20) / highest20 * 100 : -99;
        // Where the close sits in the day's range, 0 at the low and 100 at the high; a zero-range
        // bar counts as 50.
        var closeLocation = bars[n - 1].High > bars[n - 1].Low ? (close - bars[n - 1].Low) / (bars[n - 1].High - bars[n - 1].Low) * 100 : 50;
        var rsi = Rsi(closes, 14);
        var macdHist = MacdHistogram(closes);

        int trendScore = 0, moneyScore = 0, entryScore = 0;
        var good = new List<string>();
        var bad = new List<string>();
        int confirming = 0;

        if (vol >= 1.5) { moneyScore += 7; good.Add("سيولة نسبية قوية"); }
        else if (vol >= 1.0) moneyScore += 4;
        if (cmf > 0.10) { moneyScore += 6; good.Add("تدفق نقدي موجب"); }
        if (obvRising) { moneyScore += 5; good.Add("OBV صاعد"); }
        if (close >= vwap) moneyScore += 4;
        if (volatilityContraction <= 0.80) { moneyScore += 3; good.Add("ضغط سعري قبل الحركة"); }
        // Money flow counts as one confirming check once it reaches 15 of its possible 25 points.
        if (moneyScore >= 15) confirming++;

        if (close > ema20 && ema20 > ema50) { trendScore += 12; good.Add("اتجاه صاعد فوق المتوسطات"); }
        else if (close > ema20) trendScore += 7;
        if (ema9 > ema21) trendScore += 5;
        if (macdHist > 0) trendScore += 4;
        if (rsi >= 50 && rsi <= 68) trendScore += 4;
        else if (rsi >= 75) bad.Add("تشبع شرائي");
        if (breakoutGap >= 0.10 && breakoutGap <= 2.5) { entryScore += 12; good.Add("اختراق سعري مؤكد"); }
        else if (breakoutGap >= -0.5) { entryScore += 8; good.Add("قريب من الاختراق"); }
        if (closeLocation >= 80) { entryScore += 6; good.Add("إغلاق قرب أعلى الجلسة"); }
        else if (closeLocation >= 60) entryScore += 3;
        if (vol >= 1.5) entryScore += 4;
        // Adds points only on the bar where the close crosses above EMA50: above it now, at or
        // below the prior bar's EMA50.
        if (close > ema50 && closes[n - 2] <= Ema(closes, 50)[n - 2]) entryScore += 3;
        if (trendScore >= 15 && entryScore >= 14) confirming++;

        int excelScore = 0;
        // Sums the flags that came precomputed in today's row, independent of the bar-based
        // indicators; 6 or more counts as another confirming check.
        if (s.Advice.IndexOf("شراء فوري", StringComparison.OrdinalIgnoreCase) >= 0) excelScore += 3;
        if (s.WhaleEntry) excelScore += 3;
        if (s.Expert > 0) excelScore++;
        if (s.WeeklyLiquidity > 0) excelScore += 2;
        if (s.MonthlyLiquidity > 0) excelScore += 2;
        if (s.SpecLiquidity > 0) excelScore += 2;
        if (s.EntryIndicator) excelScore += 2;
        if (s.BottomLiquidity) excelScore += 2;
        if (s.HighBreakout) excelScore += 1;
        if (excelScore >= 6) { confirming++; good.Add("اتفاق عدة فلاتر داخل مستكشف"); }

        bool fastBuy = s.Advice.IndexOf("شراء فوري", StringComparison.OrdinalIgnoreCase) >= 0;
        bool aboveMa50 = close > ema50;
        if (fastBuy && aboveMa50) { confirming++; good.Add("شراء فوري مع ثبات فوق MA50"); }

        // ConfirmedBuy enters at the higher of the close and the prior 20-bar high, other modes at
        // the higher of the close and EMA20, and the zone and stop widths also depend on the mode.
        double entry = mode == AdvisorTradingMode.ConfirmedBuy ? Math.Max(close, highest20) : Math.Max(close, ema20);
        double entryLow = entry - atr * (mode == AdvisorTradingMode.ConfirmedBuy ? .1 : .2);
        double entryHigh = entry + atr * (mode == AdvisorTradingMode.ConfirmedBuy ? .12 : .25);
        // Example in ConfirmedBuy: close 10, high20 10.2, ATR 0.5 gives entry 10.2, zone 10.15 to
        // 10.26, and stop min(EMA20, 9.775); with EMA20 at 9.9 the stop is 9.775 and risk is
        // 0.425.
        double stop = Math.Min(ema20, entryLow - atr * (mode == AdvisorTradingMode.ConfirmedBuy ? .75 : 1.15));
        if (stop >= entryLow) stop = entryLow - atr;
        var risk = entry - stop;
        if (risk <= 0) return null;
        var target1 = entry + risk * 1.5;
        var target2 = entry + risk * 2.2;
        // Because target2 is always entry plus 2.2 risks, this ratio works out to 2.2 before
        // rounding whenever risk is positive.
        var rr = (target2 - entry) / risk;

        int setupScore = 25;
        var riskPct = risk / entry * 100;
        // Risk as a share of entry: 0.425 on 10.2 is about 4.2%, which costs 5 setup points.
        if (riskPct > 4.5) { setupScore -= 10; bad.Add("وقف الخسارة بعيد"); }
        else if (riskPct > 3) setupScore -= 5;
        if (breakoutGap > 4) { setupScore -= 10; bad.Add("السعر ممتد؛ لا تطارد السهم"); }
        if (vol < .8) { setupScore -= 5; bad.Add("السيولة دون المتوسط"); }

        // Each of the three indicator scores is capped at 25, and setup adds up to 25, so the base
        // stays within 0 to 100 before the bonus of 3 for three confirming checks or 6 for four or
        // more.
        var confidence = Math.Min(25, trendScore) + Math.Min(25, moneyScore) + Math.Min(25, entryScore) + Math.Max(0, setupScore);
        var confirmBonus = confirming >= 4 ? 6 : confirming == 3 ? 3 : 0;
        confidence = Math.Max(0, Math.Min(100, confidence + confirmBonus));
        if (mode == AdvisorTradingMode.ConfirmedBuy && !fastBuy) confidence -= 7;
        var rating = confidence >= 85 ? "فرصة ممتازة" : confidence >= 75 ? "فرصة قوية" : confidence >= 65 ? "فرصة مشروطة" : "مراقبة";

        return new AdvisorCandidate
        {
            StockId = s.Id,
            Name = s.Name,
            Mode = mode,
            CurrentPrice = close,
            EntryLow = Math.Round(entryLow,2),
            EntryHigh = Math.Round(entryHigh,2),
            StopLoss = Math.Round(stop,2),
            Target1 = Math.Round(target1,2),
            Target2 = Math.Round(target2,2),
            RiskReward = Math.Round(rr,2),
            Confidence = confidence,
            ConfirmingEngines = confirming,
            Rating = rating,
            Reason = string.Join(" + ", good.Distinct().Take(5)),
            Warning = bad.Count == 0 ? "لا يوجد" : string.Join(" - ", bad.Distinct().Take(3)),
            Advice = BuildAdvice(close, entryLow, entryHigh, confidence, bad),
            SignalDate = DateTime.Now
        };
    }

    private async Task<List<Stock>> LoadStocksAsync(CancellationToken token)
    {
        using var ds = new DataSet();
        var today = await MarketDataApi.ReadTableAsync("api/advisor/engine-today", token).ConfigureAwait(false);
        today.TableName = "Today";
        ds.Tables.Add(today);
        var history = await MarketDataApi.ReadTableAsync("api/advisor/engine-history", token).ConfigureAwait(false);
        history.TableName = "History";
        ds.Tables.Add(history);

        var map = new Dictionary<int, Stock>();
        // Each today row starts one Stock with a single bar dated today; a repeated ID replaces
        // the earlier Stock in the map.
        foreach (DataRow r in ds.Tables["Today"]!.Rows)
        {
            var id = Convert.ToInt32(r["ID"]);
            var s = new Stock
            {
                Id = id,
                Name = Convert.ToString(r["NAME"]) ?? string.Empty,
                Advice = Convert.ToString(r["Advice"]) ?? string.Empty,
                ArrowCase = Convert.ToString(r["Arrow_case"]) ?? string.Empty,
                Expert = D(r["expert"]),
                WeeklyLiquidity = D(r["trgg2"]),
                MonthlyLiquidity = D(r["zon4yster"]),
                SpecLiquidity = D(r["afdalsham"]),
                WhaleEntry = D(r["WhaleEntry"]) > 0,
                EntryIndicator = D(r["EntryIndicator"]) > 0,
                BottomLiquidity = D(r["BottomLiquidity"]) > 0,
                HighBreakout = D(r["HighBreakout"]) > 0
            };
            map[id] = s;
            s.Bars.Add(new Bar { Date = DateTime.Today, Open = D(r["OPEN_Price"]), High = D(r["HIGH"]), Low = D(r["LOW"]), Close = D(r["LAST"]), Volume = D(r["Volume"]) });
        }

        foreach (DataRow r in ds.Tables["History"]!.Rows)
        {
            var id = Convert.ToInt32(r["ID"]);
            // History for IDs absent from today's table is dropped, and a history row dated today
            // is skipped so the live bar is not duplicated.
            if (!map.TryGetValue(id, out var s)) continue;
            var date = Convert.ToDateTime(r["History_date"]).Date;
            if (date == DateTime.Today.Date) continue;
            s.Bars.Add(new Bar { Date = date, Open = D(r["OPEN_Price"]), High = D(r["HIGH"]), Low = D(r["LOW"]), Close = D(r["LAST"]), Volume = D(r["Volume"]) });
        }
        return map.Values.ToList();
    }

    private static string BuildAdvice(double price, double low, double high, int confidence, List<string> warnings)
    {
        // Checks run in order: position against the entry zone comes first, so warnings and
        // confidence only shape the text once the price is inside the zone.
        if (price < low) return "السهم يقترب من منطقة الدخول؛ انتظر التفعيل.";
        if (price > high) return "السعر تجاوز منطقة الدخول؛ لا تطارد السهم وانتظر إعادة الاختبار.";
        if (warnings.Count > 0) return "الفرصة داخل منطقة الدخول، لكن راقب التحذيرات والتزم بالوقف.";
        return confidence >= 85 ? "الفرصة مكتملة الشروط؛ التزم بالدخول والوقف المحددين." : "دخول مشروط بثبات السعر والسيولة داخل المنطقة.";
    }

    /// <summary>
    /// Null, DBNull and text that does not parse as a double all become 0, so missing columns count
    /// as absent rather than failing the row.
    /// </summary>
    private static double D(object? value) => value != null && value != DBNull.Value && double.TryParse(value.ToString(), out var x) ? x : 0;
    /// <summary>
    /// Exponential average seeded with the first value and smoothed by k = 2/(p+1), e.g. 0.2 for p
    /// = 9; returns one value per input.
    /// </summary>
    private static double[] Ema(double[] v, int p)
    {
        var k = 2.0 / (p + 1);
        var e = new double[v.Length];
        if (v.Length == 0) return e;
        e[0] = v[0];
        for (int i = 1; i < v.Length; i++) e[i] = v[i] * k + e[i - 1] * (1 - k);
        return e;
    }
    /// <summary>
    /// Simple mean of the true range over the last p bars; starting at index 1 or later keeps a
    /// previous close available, and a single-bar array returns 0.
    /// </summary>
    private static double Atr(Bar[] b, int p)
    {
        int start = Math.Max(1, b.Length - p);
        double sum = 0; int c = 0;
        for (int i = start; i < b.Length; i++)
        {
            var prev = b[i - 1].Close;
            sum += Math.Max(b[i].High - b[i].Low, Math.Max(Math.Abs(b[i].High - prev), Math.Abs(b[i].Low - prev)));
            c++;
        }
        return c == 0 ? 0 : sum / c;
    }
    private static double Cmf(Bar[] b, int p)
    {
        int start = Math.Max(0, b.Length - p);
        double mf = 0, vol = 0;
        for (int i = start; i < b.Length; i++)
        {
            double range = b[i].High - b[i].Low;
            // Multiplier runs from -1 for a close at the low to +1 for a close at the high,
            // weighting each bar's volume before dividing by total volume.
            double mult = range > 0 ? ((b[i].Close - b[i].Low) - (b[i].High - b[i].Close)) / range : 0;
            mf += mult * b[i].Volume;
            vol += b[i].Volume;
        }
        return vol > 0 ? mf / vol : 0;
    }
    private static double Vwap(Bar[] b, int p)
    {
        int start = Math.Max(0, b.Length - p);
        double pv = 0, vol = 0;
        for (int i = start; i < b.Length; i++)
        {
            // Typical price (high+low+close)/3 weighted by volume over the last p bars; zero
            // volume returns 0.
            double typical = ((b[i].High + b[i].Low + b[i].Close) / 3.0);
            pv += typical * b[i].Volume;
            vol += b[i].Volume;
        }
        return vol > 0 ? pv / vol : 0;
    }
    private static bool IsObvRising(Bar[] b, int lookback)
    {
        double obv = 0;
        double startValue = 0;
        int start = Math.Max(1, b.Length - lookback);

        // OBV accumulates over the whole history, but only its change after bar start matters:
        // with lookback 6 it compares the last 5 steps against the value at that point.
        for (int i = 1; i < b.Length; i++)
        {
            if (b[i].Close > b[i - 1].Close) obv += b[i].Volume;
            else if (b[i].Close < b[i - 1].Close) obv -= b[i].Volume;
            if (i == start) startValue = obv;
        }

        return obv > startValue;
    }
    private static double Rsi(double[] c, int p)
    {
        if (c.Length <= p) return 50;
        double gain = 0, loss = 0;
        for (int i = c.Length - p; i < c.Length; i++)
        {
            var d = c[i] - c[i - 1];
            if (d > 0) gain += d; else loss -= d;
        }
        // Uses plain sums of gains and losses over the last p changes; with no losses it returns
        // 100, and gains 6 against losses 2 give 100 - 100/4 = 75.
        return loss == 0 ? 100 : 100 - (100 / (1 + (gain / p) / (loss / p)));
    }
    private static double MacdHistogram(double[] c)
    {
        // Under 35 closes returns 0, which the trend score treats as no positive MACD.
        if (c.Length < 35) return 0;
        var fast = Ema(c,12); var slow=Ema(c,26);
        var line = fast.Zip(slow, (a,b)=>a-b).ToArray();
        var signal = Ema(line,9);
        // Histogram is the 12/26 EMA difference minus its 9-period EMA at the latest bar.
        return line[^1]-signal[^1];
    }

    private sealed class Bar { public DateTime Date; public double Open, High, Low, Close, Volume; }
    /// <summary>
    /// Bars are filled by LoadStocksAsync in arrival order and sorted only inside Analyze; the
    /// flags and liquidity values come straight from today's row.
    /// </summary>
    private sealed class Stock
    {
        public int Id;
        public double Expert, WeeklyLiquidity, MonthlyLiquidity, SpecLiquidity, Avg1, Upper10, ExpectedDown, U90, U180;
        public bool WhaleEntry, EntryIndicator, BottomLiquidity, HighBreakout;
        public string Name = string.Empty, Advice = string.Empty, ArrowCase = string.Empty;
        public readonly List<Bar> Bars = new();
    }
}
