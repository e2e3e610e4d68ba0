/*
 * Finds 20-session low rebounds in one daily candle array and measures what follows. Scan walks
 * the candles once and keeps at most one open Signal, which Advance moves through its stages bar
 * by bar. MeasureEvidence, CalculateStochastic, Track and WatchNearTarget are separate passes over
 * the same array. Track and WatchNearTarget take a Signal from Scan, and WatchNearTarget also
 * takes the %K and %D arrays from CalculateStochastic. Every index held in Signal, Movement and
 * ExitWatch is a position in that candle array.
 */
namespace MarketExplorerWinForms;

/// <summary>
/// ارتداد قاع 20 جلسة: شمعة تكسر أدنى قاع للجلسات العشرين السابقة، ثم إغلاق فوق قمة تلك الشمعة (سعر العبور)
/// خلال مهلة التأكيد، وهدف ثابت = العبور + مدى شمعة القاع.
/// </summary>
static class Rebound20Scanner
{
    /// <summary>
    /// Number of sessions before a candidate bar whose lowest low it must break. The same window
    /// gives the volume average in MeasureEvidence.
    /// </summary>
    const int Lookback = 20;
    /// <summary>
    /// Number of sessions after the low bar that Advance allows for a confirming close above that
    /// bar's high.
    /// </summary>
    const int ConfirmWindow = 10;
    const decimal SupportVolume = 1.5m;
    /// <summary>
    /// Fraction of the distance from the crossing price to the target that a bar's high must reach
    /// in WatchNearTarget.
    /// </summary>
    const decimal NearTarget = 0.7m;
    /// <summary>
    /// Giveback fraction at or above which Track reports a retreat.
    /// </summary>
    const decimal RetreatShare = 0.5m;

    internal sealed record Candle(DateTime Date, decimal Open, decimal High, decimal Low, decimal Close, decimal? Volume);

    internal enum Stage { NearLow, Confirmed, Reached, Breakout, Failed, Expired }

    internal sealed class Signal
    {
        public int LowIndex { get; init; }
        public int? ConfirmationIndex { get; internal set; }
        public int? OutcomeIndex { get; internal set; }
        public Stage State { get; internal set; }
        public decimal Target { get; init; }
        /// <summary>أدنى قاع للجلسات العشرين قبل شمعة القاع (المستوى الذي كسرته).</summary>
        public decimal ReferenceLow { get; init; }
    }

    internal sealed record Evidence(bool Supported, decimal? RelativeVolume, decimal? Rsi, decimal? MacdHistogram);

    internal sealed record Movement(decimal Peak, int PeakIndex, bool Retreating, decimal Giveback);

    internal sealed record ExitWatch(int Index, int? PriceBreakIndex);

    /// <summary>الإشارات بترتيب ظهورها؛ قاع جديد قبل التأكيد يلغي الإشارة المعلقة ويحل محلها.</summary>
    internal static IEnumerable<Signal> Scan(Candle[] candles)
    {
        var signals = new List<Signal>();
        Signal? open = null;
        for (int i = 0; i < candles.Length; i++)
        {
            // A pending NearLow signal undercut by bar i is not advanced. Bar i then falls through
            // to the low test below, which replaces that signal. Any other open signal is
            // advanced. A signal that reaches a final stage is dropped, so the same bar can start
            // a new one.
            if (open != null && !(open.State == Stage.NearLow && candles[i].Low < candles[open.LowIndex].Low))
            {
                Advance(candles, open, i);
                if (open.State is not (Stage.NearLow or Stage.Confirmed))
                    open = null;
            }
            // While a signal is Confirmed, no new low is looked for. The first Lookback bars have
            // no full window behind them.
            if (i < Lookback || (open != null && open.State == Stage.Confirmed))
                continue;
            // This is the lowest low of the 20 bars before i; bar i itself is not included.
            decimal referenceLow = candles.Skip(i - Lookback).Take(Lookback).Min(c => c.Low);
            if (candles[i].Low >= referenceLow)
                continue;
            if (open != null)
                signals.Remove(open);
            Candle low = candles[i];
            // The target is the high plus the low candle's range. For example, high 10 and low 9
            // give a target of 11.
            open = new Signal { LowIndex = i, State = Stage.NearLow, ReferenceLow = referenceLow, Target = low.High + (low.High - low.Low) };
            signals.Add(open);
        }
        return signals;
    }

    static void Advance(Candle[] candles, Signal signal, int i)
    {
        Candle low = candles[signal.LowIndex], bar = candles[i];
        if (signal.State == Stage.NearLow)
        {
            // After confirming, control falls through to the target and failure checks, so one bar
            // can both confirm and settle the signal.
            if (bar.Close > low.High)
            {
                signal.State = Stage.Confirmed;
                signal.ConfirmationIndex = i;
            }
            else if (i - signal.LowIndex >= ConfirmWindow)
            {
                // For example, with LowIndex 30, bars 31 to 40 can confirm. If bar 40 does not
                // close above the low candle's high, it expires the signal.
                signal.State = Stage.Expired;
                signal.OutcomeIndex = i;
                return;
            }
            else
                return;
        }
        // The target test runs before the failure test. A bar whose high touches the target counts
        // as Breakout only if it also closes at or above the target; otherwise it is Reached. If
        // neither test fires, the signal stays Confirmed.
        if (bar.High >= signal.Target)
        {
            signal.State = bar.Close >= signal.Target ? Stage.Breakout : Stage.Reached;
            signal.OutcomeIndex = i;
        }
        else if (bar.Close < low.Low)
        {
            signal.State = Stage.Failed;
            signal.OutcomeIndex = i;
        }
    }

    /// <summary>أدلة كل شمعة: الحجم النسبي لمتوسط 20 جلسة قبلها، RSI14، فرق MACD(12,26,9)؛ مدعومة = حجم ≥ 1.5× وفرق MACD موجب.</summary>
    internal static Evidence[] MeasureEvidence(Candle[] candles)
    {
        // MACD is EMA12 minus EMA26, and its signal line is EMA9 of that series. All three EMAs
        // start from their first value (see Ema).
        var closes = candles.Select(c => c.Close).ToArray();
        var ema12 = Ema(closes, 12);
        var ema26 = Ema(closes, 26);
        var macd = closes.Select((_, i) => ema12[i] - ema26[i]).ToArray();
        var signal = Ema(macd, 9);
        var rsi = Rsi(closes, 14);
        var result = new Evidence[candles.Length];
        for (int i = 0; i < candles.Length; i++)
        {
            decimal? relative = null;
            // Relative volume needs a volume on bar i and on each of the 20 bars before it;
            // otherwise it stays null.
            if (i >= Lookback && candles[i].Volume.HasValue && candles.Skip(i - Lookback).Take(Lookback).All(c => c.Volume.HasValue))
            {
                decimal average = candles.Skip(i - Lookback).Take(Lookback).Average(c => c.Volume!.Value);
                // A zero average leaves the ratio null instead of dividing.
                if (average > 0)
                    relative = Math.Round(candles[i].Volume!.Value / average, 2);
            }
            // Bars before index 33 get a null histogram.
            decimal? histogram = i >= 33 ? Math.Round(macd[i] - signal[i], 4) : null;
            // A comparison with null is false, so a missing ratio or histogram makes Supported
            // false. For example, volume 300,000 against a 200,000 average gives 1.5, which counts
            // as support when the histogram is above zero.
            result[i] = new Evidence(relative >= SupportVolume && histogram > 0, relative, rsi[i], histogram);
        }
        return result;
    }

    /// <summary>Stochastic بطيء (14,3,3): %K = متوسط 3 لـ 100×(الإغلاق − أدنى 14)/(أعلى 14 − أدنى 14)، %D = متوسط 3 لـ %K.</summary>
    internal static (double?[] K, double?[] D) CalculateStochastic(Candle[] candles)
    {
        int n = candles.Length;
        var raw = new double?[n];
        var k = new double?[n];
        var d = new double?[n];
        // Raw %K starts at index 13, where a full 14-bar window exists. A window with no range
        // gives 50.
        for (int i = 13; i < n; i++)
        {
            decimal high = candles.Skip(i - 13).Take(14).Max(c => c.High), low = candles.Skip(i - 13).Take(14).Min(c => c.Low);
            raw[i] = high == low ? 50d : (double)((candles[i].Close - low) / (high - low) * 100m);
        }
        // %K starts at 15 because it averages raw values i, i−1 and i−2, all from 13 on. %D starts
        // at 17 for the same reason. Entries before those indexes stay null.
        for (int i = 15; i < n; i++)
            k[i] = (raw[i] + raw[i - 1] + raw[i - 2]) / 3d;
        for (int i = 17; i < n; i++)
            d[i] = (k[i] + k[i - 1] + k[i - 2]) / 3d;
        return (k, d);
    }

    /// <summary>الحركة بعد الاختراق حتى endIndex: أعلى قمة، وما أُعيد من الصعود فوق العبور؛ تراجع = أعاد النصف أو أكثر بعد القمة.</summary>
    internal static Movement? Track(Candle[] candles, Signal signal, int endIndex)
    {
        if (!signal.ConfirmationIndex.HasValue)
            return null;
        // endIndex must be at or after the confirmation bar and inside the array. With equal
        // highs, the earliest one stays the peak.
        int start = signal.ConfirmationIndex.Value;
        int peakIndex = start;
        for (int i = start; i <= endIndex; i++)
            if (candles[i].High > candles[peakIndex].High)
                peakIndex = i;
        decimal peak = candles[peakIndex].High, crossing = candles[signal.LowIndex].High;
        // For example, crossing 10, peak 12 and a close of 11 at endIndex give a giveback of 0.5.
        // That counts as Retreating only when the peak came before endIndex. A peak not above the
        // crossing gives 0.
        decimal giveback = peak > crossing ? Math.Max(0m, (peak - candles[endIndex].Close) / (peak - crossing)) : 0m;
        return new Movement(peak, peakIndex, peakIndex < endIndex && giveback >= RetreatShare, giveback);
    }

    /// <summary>تنبيه ضعف: أول شمعة بعد الاختراق تبلغ 70% من المسافة إلى الهدف و%K تحت %D؛ يتأكد بإغلاق لاحق تحت قاع شمعة التنبيه.</summary>
    internal static ExitWatch? WatchNearTarget(Candle[] candles, Signal signal, double?[] k, double?[] d)
    {
        if (!signal.ConfirmationIndex.HasValue)
            return null;
        decimal crossing = candles[signal.LowIndex].High;
        // For example, crossing 10 and target 11 give a level of 10.7.
        decimal near = crossing + NearTarget * (signal.Target - crossing);
        // The scan stops at the outcome bar, or at the last candle while the signal is still open.
        int end = signal.OutcomeIndex ?? candles.Length - 1;
        for (int i = signal.ConfirmationIndex.Value; i <= end; i++)
        {
            // A null %K or %D makes the comparison false, so that bar is skipped.
            if (candles[i].High < near || !(k[i] < d[i]))
                continue;
            int? broken = null;
            // The search for a close below the alert bar's low runs to the last candle, past end,
            // and keeps the first such bar.
            for (int j = i + 1; j < candles.Length && broken == null; j++)
                if (candles[j].Close < candles[i].Low)
                    broken = j;
            return new ExitWatch(i, broken);
        }
        return null;
    }

    static decimal[] Ema(decimal[] values, int n)
    {
        // For n = 12 the weight is 2/13, about 0.154.
        decimal a = 2m / (n + 1);
        var result = new decimal[values.Length];
        for (int i = 0; i < values.Length; i++)
            result[i] = i == 0 ? values[0] : values[i] * a + result[i - 1] * (1 - a);
        return result;
    }

    static decimal?[] Rsi(decimal[] closes, int n)
    {
        var result = new decimal?[closes.Length];
        // RSI needs more than n closes; otherwise every entry stays null.
        if (closes.Length <= n)
            return result;
        decimal gain = 0, loss = 0;
        // The first averages are plain means of the first n changes. From index n+1 on, each new
        // change is blended in with weight 1/n.
        for (int i = 1; i <= n; i++)
        {
            gain += Math.Max(0, closes[i] - closes[i - 1]);
            loss += Math.Max(0, closes[i - 1] - closes[i]);
        }
        gain /= n;
        loss /= n;
        for (int i = n; i < closes.Length; i++)
        {
            if (i > n)
            {
                gain = (gain * (n - 1) + Math.Max(0, closes[i] - closes[i - 1])) / n;
                loss = (loss * (n - 1) + Math.Max(0, closes[i - 1] - closes[i])) / n;
            }
            // With no losses, the value is 100 when there were gains and 50 when prices were flat.
            // Values are rounded to one decimal.
            result[i] = Math.Round(loss == 0 ? (gain == 0 ? 50 : 100) : 100 - 100 / (1 + gain / loss), 1);
        }
        return result;
    }
}
