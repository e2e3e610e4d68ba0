/*
 * Walks the bars once, oldest first. Each bar updates smoothed range and up/down averages, an
 * adaptive trailing band that flips the trend side, and a score for possible entries. At most one
 * trade is open at a time: the open trade is settled against each bar before any new entry is
 * considered. Closed trades feed a running Stats. Bands, final trend, quality and the trade list
 * come back in a Result.
 */
using System.Diagnostics.CodeAnalysis;

namespace MarketExplorerWinForms;

internal static class AdaptiveTrendEngine {
    /// <summary>
    /// Grades 0 to 3 map to letters; -1, given when fewer than 20 scores are stored, falls to the
    /// dash.
    /// </summary>
    internal static string GradeName(int grade) => grade switch { 0 => "A+", 1 => "A", 2 => "B", 3 => "C", _ => "—" };
    internal sealed record Bar(DateTime Start, double Open, double High, double Low, double Close, double? Volume);
    internal sealed record Settings(double Score, double Quality, int Grade, bool Breakeven, bool Reentry, bool DirectStop, double AtrMultiple);
    internal sealed class Trade {
        /// <summary>
        /// Side is +1 or -1. Hits counts targets reached, from 0 to 3. R is the realized R multiple
        /// so far. ExitIndex stays -1 and Exit stays null while the trade is open.
        /// </summary>
        internal int Side, Index, Grade, Hits, ExitIndex = -1; internal double Entry, Stop, Risk, Score, Quality, R; internal bool Reentry, Character; internal string? Exit;
        /// <summary>
        /// Long entry 100 with risk 2 gives Target(2) = 104; a short gives 96.
        /// </summary>
        internal double Target(int n) => Entry + (Side * Risk * n);
    }
    internal sealed class Stats {
        internal int Closed, HitFirst, Flips, CharacterFlips; internal double Total, Peak, Drawdown; internal readonly double[] GradeR = new double[4]; internal readonly int[] GradeCount = new int[4];
        internal void Record(Trade trade) {
            // Peak starts at 0, so early losses also count as drawdown. For R of +1 then -2, Total
            // goes 1 then -1, Peak stays 1 and Drawdown becomes 2.
            Closed++; if (trade.Hits > 0) HitFirst++; Total += trade.R; Peak = Math.Max(Peak, Total); Drawdown = Math.Max(Drawdown, Peak - Total);
            // Ungraded trades (-1) still count in the totals but in no grade bucket.
            if (trade.Grade >= 0) { GradeR[trade.Grade] += trade.R; GradeCount[trade.Grade]++; }
        }
    }
    internal sealed record Result(Bar[] Bars, double[] Bands, int Side, double Quality, Trade? Last, Stats Performance, List<Trade> Trades);
    internal static Result Analyze(Bar[] bars, Settings options, CancellationToken token) {
        var stats = new Stats(); var trades = new List<Trade>(); var distribution = new Queue<double>();
        // prefix holds the running sum of absolute close-to-close changes, so a window's path
        // length is a difference of two entries. moves holds the ATR from bar 13 on, for a 100-bar
        // rolling sum.
        var bands = Enumerable.Repeat(double.NaN, bars.Length).ToArray(); var prefix = new double[bars.Length]; var moves = new double[bars.Length];
        double atr = 0, adxPrefix = 0, up = 0, down = 0, longFactor = 0, shortFactor = 0, support = 0, resistance = 0, supportAnchor = 0, resistanceAnchor = 0, previousLongDistance = 0, previousShortDistance = 0, quality = 0;
        int trend = 1, previousTrend = 0, lastFlip = 0, lastWin = -1, lastLow = -1, lastHigh = -1; bool trapped = false, ready = false;
        Trade? last = null;
        for (var i = 0; i < bars.Length; i++) {
            // On the first bar prev is its own close, so step is 0 and range is just High - Low.
            token.ThrowIfCancellationRequested(); var bar = bars[i]; var prev = i == 0 ? bar.Close : bars[i - 1].Close; var step = bar.Close - prev; var range = Math.Max(bar.High - bar.Low, Math.Max(bar.High - prev, prev - bar.Low));
            // For the first 14 bars the ATR adds range/14, building a simple mean. After that it
            // smooths with period 14. The up and down averages do the same with positive and
            // negative steps.
            prefix[i] = (i == 0 ? 0 : prefix[i - 1]) + Math.Abs(step); atr = i < 14 ? atr + (range / 14) : atr + ((range - atr) / 14); if (i > 0) { var plus = Math.Max(0, step); var minus = Math.Max(0, -step); up = i <= 14 ? up + (plus / 14) : up + ((plus - up) / 14); down = i <= 14 ? down + (minus / 14) : down + ((minus - down) / 14); }
            // adxPrefix is the sum of the last 100 moves, so adxPrefix/100 is the mean ATR over
            // that span.
            moves[i] = i >= 13 ? atr : 0; adxPrefix += moves[i] - (i >= 100 ? moves[i - 100] : 0);
            // The bar three back sets lastLow when its Low is strictly below every other Low in
            // the 7-bar window. It sets lastHigh when its High is strictly above every other High.
            if (i >= 6) { var key = i - 3; var isHigh = true; var isLow = true; for (var j = i - 6; j <= i; j++) if (j != key) { isHigh &= bars[key].Low < bars[j].Low; isLow &= bars[key].High > bars[j].High; } if (isHigh) lastLow = key; if (isLow) lastHigh = key; }
            // Until 20 bars exist and ATR is positive, no band, flip or trade is produced.
            if (i < 20 || atr <= 0) continue;
            var low = i; var high = i; var long10 = 0; var short10 = 0; double highRange = bar.High, lowRange = bar.Low, high10 = double.NegativeInfinity, low10 = double.PositiveInfinity;
            // low and high become the indexes of the lowest and highest close in i-20..i; ties go
            // to the later bar. The 10-bar counts cover the changes ending at bars i-9..i.
            for (var j = i - 20; j < i; j++) { if (bars[j].Close < bars[low].Close || (bars[j].Close == bars[low].Close && j > low)) low = j; if (bars[j].Close > bars[high].Close || (bars[j].Close == bars[high].Close && j > high)) high = j; if (j > i - 20) { highRange = Math.Max(highRange, bars[j].High); lowRange = Math.Min(lowRange, bars[j].Low); } if (j >= i - 10) { high10 = Math.Max(high10, bars[j].High); low10 = Math.Min(low10, bars[j].Low); var change = bars[j + 1].Close - bars[j].Close; if (change > 0) long10++; if (change < 0) short10++; } }
            // efficiency is net move over path length, from 0 to 1: net 5 over a path of 20 gives
            // .25. Before bar 112 ratio is fixed at 1.
            var net = bar.Close - bars[i - 20].Close; var efficiency = Ratio(Math.Abs(net), prefix[i] - prefix[i - 20]); var rangePosition = highRange > lowRange ? (bar.Close - lowRange) / (highRange - lowRange) : .5; var ratio = i < 112 ? 1 : Ratio(atr, adxPrefix / 100);
            // adx rises from 0 at ratio .5 to 1 at ratio 1. It stays 1 up to 1.3, then falls to 0
            // at 2.2.
            var adx = ratio < 1 ? Scale(ratio, .5, 1) : 1 - Scale(ratio, 1.3, 2.2); var tenMove = bar.Close - bars[i - 10].Close; var volumeShare = (tenMove > 0 ? long10 : tenMove < 0 ? short10 : 0) / 10d;
            // The instability weights add up to 1, so instability stays within 0 to 1.
            var instability = .35 * efficiency + .2 * adx + .25 * Math.Abs(rangePosition - .5) * 2 + .2 * volumeShare; var longBase = .25 * rangePosition + .02 * long10; var shortBase = .25 * (1 - rangePosition) + .02 * short10;
            var longQuality = ((net > 0 ? .35 * efficiency : 0) + longBase) / .8; var shortQuality = ((net < 0 ? .35 * efficiency : 0) + shortBase) / .8;
            var longStructure = Ratio(bar.Close - bars[low].Close, prefix[i] - prefix[low]) * Math.Min(1, (i - low) / 5d); var shortStructure = Ratio(bars[high].Close - bar.Close, prefix[i] - prefix[high]) * Math.Min(1, (i - high) / 5d);
            // Instability 0 gives 2.32 for all three bands. Instability 1 gives longBand 1.68,
            // shortBand 1.428 and outerBand 2.016.
            var longBand = 2 * (.6 + .4 * (.6 + .8 * Math.Pow(Math.Clamp(1 - instability, 0, 1), 1.5))); var shortBand = longBand * (1 - .15 * instability); var outerBand = longBand * (1 + .2 * instability);
            // After the first ready bar both factors are averages that give each new bar 15%
            // weight.
            longFactor = ready ? .85 * longFactor + .15 * shortBand : shortBand; shortFactor = ready ? .85 * shortFactor + .15 * outerBand : outerBand;
            // The band on the current trend side uses longFactor and the other side uses
            // shortFactor.
            var longDistance = atr * (trend == 1 ? longFactor : shortFactor); var shortDistance = atr * (trend == -1 ? longFactor : shortFactor); var newSupport = bar.Close - longDistance; var newResistance = bar.Close + shortDistance; var previousSupport = support; var previousResistance = resistance;
            // The anchor is held when the prior close was on the right side of the band and the
            // new candidate would not move it the trader's way.
            var stayedLong = trend == 1 && previousTrend == 1; var stayedShort = trend == -1 && previousTrend == -1; var preserveUp = ready && prev > support && newSupport <= supportAnchor; var preserveDown = ready && prev < resistance && newResistance >= resistanceAnchor;
            if (!preserveUp) supportAnchor = newSupport; if (!preserveDown) resistanceAnchor = newResistance; if (!preserveUp || !stayedLong) previousLongDistance = longDistance; if (!preserveDown || !stayedShort) previousShortDistance = shortDistance;
            // While the trend holds, a held line may give back half of any widening in distance.
            // Without a hold, the line is just the new candidate.
            support = Math.Max(newSupport, supportAnchor - (stayedLong ? .5 * Math.Max(0, longDistance - previousLongDistance) : 0)); resistance = Math.Min(newResistance, resistanceAnchor + (stayedShort ? .5 * Math.Max(0, shortDistance - previousShortDistance) : 0));
            // characterFlip fires when the close crosses the previous bar's band. changeFlip needs
            // 5 bars since the last flip, qualities of more than .55 and less than .25 favoring
            // the other side, and a 5-bar move against the trend.
            var characterFlip = ready && (trend == 1 ? bar.Close < previousSupport : bar.Close > previousResistance); var changeFlip = ready && !characterFlip && i - lastFlip >= 5 && (trend == 1 ? shortQuality > .55 && longQuality < .25 && bar.Close < bars[i - 5].Close : longQuality > .55 && shortQuality < .25 && bar.Close > bars[i - 5].Close);
            // ready is false on the first scored bar, so that bar cannot flip. Flips count in
            // stats only from bar 112.
            previousTrend = trend; var reverse = characterFlip || changeFlip; var countStatistics = i >= 112; ready = true; if (reverse) { trend = -trend; lastFlip = i; trapped = false; if (countStatistics) { stats.Flips++; if (changeFlip) stats.CharacterFlips++; } }
            bands[i] = trend == 1 ? support : resistance; quality = Math.Clamp((.35 * (trend == 1 ? longStructure : shortStructure)) + .2 * adx + (trend == 1 ? longBase : shortBase), 0, 1);
            // trend is already updated here, so a flip against the open trade closes it on this
            // same bar.
            if (last is not null && last.Exit is null) {
                Settle(last, bar, i, trend, options.Breakeven);
                if (last.Exit is not null) { lastWin = i; last.ExitIndex = i; stats.Record(last); }
            }
            var progress = trend == 1 ? bar.Close - high10 : low10 - bar.Close;
            // Entries open only from bar 112, only on a flip or a reentry, and only while no trade
            // is open.
            var reentry = options.Reentry && !reverse && !trapped && lastWin > lastFlip && i - lastWin >= 3 && progress > 0; if (!countStatistics || !(reverse || reentry) || (last is not null && last.Exit is null)) continue;
            var pivot = trend == 1 ? lastLow : lastHigh; var line = pivot < 0 ? bar.Close : trend == 1 ? bars[pivot].Low : bars[pivot].High; var directionalDivergence = pivot >= 0 && i - pivot <= 100 && trend * (bar.Close - line) > 0;
            // When both averages are zero the RSI is 50.
            var rsi = down == 0 ? (up == 0 ? 50 : 100) : 100 - (100 / (1 + (up / down))); var directionalRsi = trend == 1 ? rsi : 100 - rsi;
            double score = (17 * Scale(trend * (bar.Close - bars[i - 3].Close) / atr, .2, 1.5)) + (17 * Scale(efficiency, .1, .5)) + (17 * Scale(directionalRsi, 45, 60) * (1 - Scale(directionalRsi, 65, 70))) + (directionalDivergence ? 16 - (10 * Scale(Math.Abs(bar.Close - line) / atr, 0, 1.5)) : 0) + (16 * Scale((reverse ? trend == 1 ? bar.Close - previousResistance : previousSupport - bar.Close : progress) / atr, 0, 1));
            // maximum makes the divergence and volume parts count only when present. Without
            // either, maximum is 67, so a raw score of 33.5 becomes 50.
            var maximum = 67 + (directionalDivergence ? 16 : 0); var volume = VolumeZ(bars, i); if (volume is not null) { score += 17 * Scale(volume.Value, 0, 2); maximum += 17; } score = 100 * score / maximum;
            // Percentile against up to 100 stored scores, with ties counting half. With 20 stored,
            // 15 lower and 2 equal give 80, which is grade 0.
            var grade = -1; if (distribution.Count >= 20) { var lowerScores = 100 * distribution.Sum(prior => prior < score ? 1d : prior == score ? .5 : 0) / distribution.Count; grade = lowerScores >= 80 ? 0 : lowerScores >= 60 ? 1 : lowerScores >= 40 ? 2 : 3; }
            // Only flip scores are stored, and only after grading, so a score is never graded
            // against itself.
            if (reverse) { distribution.Enqueue(score); if (distribution.Count > 100) distribution.Dequeue(); }
            if (score < options.Score || quality < options.Quality || grade > options.Grade) continue;
            // Example: ATR 2, multiple 1.5, long close 100, invalidation 97. Then 3 + 3 = 6,
            // clamped to [3, 8], so the stop is 94.
            var defaultStop = options.AtrMultiple * atr; var invalidation = directionalDivergence && pivot >= 0 ? line : trend == 1 ? bar.Low : bar.High; var stopDistance = options.DirectStop ? defaultStop : Math.Clamp(((trend * (bar.Close - invalidation)) + defaultStop), defaultStop, Math.Max(4, options.AtrMultiple) * atr);
            // Skips entries whose stop price or third target price would be zero or below.
            if (stopDistance <= 0 || bar.Close - (trend * stopDistance) <= 0 || bar.Close + (trend * stopDistance * 3) <= 0) continue;
            var trade = new Trade { Side = trend, Index = i, Grade = grade, Entry = bar.Close, Stop = bar.Close - (trend * stopDistance), Risk = stopDistance, Score = score, Quality = quality, Reentry = reentry, Character = changeFlip };
            // trapped blocks further reentries until the next flip clears it.
            trades.Add(trade); last = trade; trapped |= reentry;
        }
        return new Result(bars, bands, trend, quality, last, stats, trades);
    }
    /// <summary>
    /// Z-score of this bar's volume within the 20 bars ending here, using the population deviation.
    /// Returns null if any volume is missing or the variance is zero.
    /// </summary>
    private static double? VolumeZ(Bar[] bars, int index) { double sum = 0; for (var j = index - 19; j <= index; j++) { if (bars[j].Volume is not double amount) return null; sum += amount; } var mean = sum / 20; double variance = 0; for (var j = index - 19; j <= index; j++) variance += Math.Pow(bars[j].Volume!.Value - mean, 2); return variance <= 0 ? null : (bars[index].Volume!.Value - mean) / Math.Sqrt(variance / 20); }
    /// <summary>
    /// The stop is checked before the targets, so a bar that touches both counts as stopped. A gap
    /// past the stop fills at the open.
    /// </summary>
    private static void Settle(Trade trade, Bar bar, int index, int trend, bool breakeven) {
        var long_ = trade.Side == 1; bool hitStop = long_ ? bar.Low <= trade.Stop : bar.High >= trade.Stop;
        // Only the untouched thirds take the exit's R. After one target and a breakeven stop, R =
        // 1/3 + 0.
        if (hitStop) { var exitPrice = long_ ? Math.Min(trade.Stop, bar.Open) : Math.Max(trade.Stop, bar.Open); trade.Exit = trade.Stop == trade.Entry ? "تعادل" : "وقف"; trade.R += ((3 - trade.Hits) / 3d) * trade.Side * (exitPrice - trade.Entry) / trade.Risk; return; }
        var previous = trade.Hits;
        // Each target adds Hits/3, so all three give 1/3 + 2/3 + 1 = 2R.
        while (trade.Hits < 3) { var target = trade.Target(trade.Hits + 1); var reached = long_ ? bar.High >= target : bar.Low <= target; if (!reached) break; trade.Hits++; trade.R += trade.Hits / 3d; }
        // A reversal or 100 bars open closes the rest at the close. With breakeven on, the stop
        // moves to entry on the bar where the first target is reached.
        if (trade.Hits == 3) trade.Exit = "الهدف الثالث"; else if (trade.Side != trend || index - trade.Index >= 100) { trade.Exit = trade.Side != trend ? "انعكاس" : "انتهاء المهلة"; trade.R += ((3 - trade.Hits) / 3d) * trade.Side * (bar.Close - trade.Entry) / trade.Risk; }
        else if (breakeven && previous == 0 && trade.Hits > 0) trade.Stop = trade.Entry;
    }
    /// <summary>
    /// Linear map of low..high onto 0..1, clamped.
    /// </summary>
    private static double Scale(double value, double low, double high) => Math.Clamp((value - low) / (high - low), 0, 1);
    /// <summary>
    /// Returns 0 when the denominator is zero or negative.
    /// </summary>
    private static double Ratio(double value, double denominator) => denominator > 0 ? value / denominator : 0;
}
