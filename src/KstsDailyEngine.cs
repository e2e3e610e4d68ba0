/*
 * Runs one pass over daily candles, smoothing closes with a two-state level and trend Kalman
 * filter whose noise scale comes from fast and slow EMAs of squared close changes. From the
 * filtered state it derives a trend side held by ratcheting bands, variance-ratio and volatility
 * regimes, a score out of 100, a tracked position with stop and targets, and a 20-session forecast
 * with its width. All state lives in locals of Calculate, so each call stands alone, and bars
 * before Warmup stay null in the result.
 */
namespace MarketExplorerWinForms;

/// <summary>
/// Independent daily dual-filter endpoint, regime, two-horizon forecast and confidence tracker.
/// </summary>
internal static class KstsDailyEngine
{
    internal record Candle(DateTime Date, double Open, double High, double Low, double Close);
    internal record Position(int Side, int EntryIndex, double Entry, double InitialStop, double Risk,
                             bool FirstHit = false, bool SecondHit = false)
    {
        /// <summary>
        /// Once the first target is hit, the stop moves up to the entry price.
        /// </summary>
        internal double Stop => FirstHit ? Entry : InitialStop;
        /// <summary>
        /// Targets are whole multiples of the initial risk; for a long entry at 100 with risk 3,
        /// target 2 is 106.
        /// </summary>
        internal double Target(int number) => Entry + Side * Risk * number;
    }
    internal record Reading(double Level, double Trail, int Direction, int Signal, int Score, double Strength,
                            double VarianceRatio, int Regime, double VolatilityRatio, double Forecast,
                            double ForecastWidth, double Break, Position? Active);
    internal const int Warmup = 110;
    internal const int ForecastSessions = 20;

    internal static Reading[] Calculate(IReadOnlyList<Candle> candles, double tick)
    {
        var result = new Reading[candles.Count];
        var churn = new List<double>(10);
        double tick2 = tick * tick, fast = 0, slow = 0, level = 0, trend = 0, last = 0, study = 0,
               p00 = 0, p01 = 0, p11 = 0, ema13 = 0, maV = 0, maR = 0, lower = 0, upper = 0;
        int sign = 0, run = 0, side = 0, longRun = 0, volRun = 0;
        Position? active = null;
        double kQ = Math.Pow(1d / 11d, 4) / 4;
        // This is 1.3 times the spread of an h-step forecast: level variance, 2h times the
        // covariance, h² times the trend variance, plus h bars of measurement noise.
        double width(int horizon) => 1.3 * Math.Sqrt(Math.Max(0, p00 + 2 * horizon * p01 + horizon * horizon * p11 + horizon * fast));
        for (int i = 0; i < candles.Count; i++)
        {
            var bar = candles[i];
            double close = bar.Close, previous = i == 0 ? close : candles[i - 1].Close, delta = close - previous;
            double tr = Math.Max(bar.High, previous) - Math.Min(bar.Low, previous);
            // The first 13 bars add tr/13 to seed an average; later bars use Wilder-style
            // smoothing.
            ema13 = i < 13 ? ema13 + tr / 13 : ema13 + (tr - ema13) / 13;
            if (i >= 10)
            {
                // avV is the squared 10-bar change spread per bar and avR the squared 1-bar
                // change; the ratio of their EMAs becomes vr.
                double avV = (close - candles[i - 10].Close) * (close - candles[i - 10].Close) / 10, avR = delta * delta;
                maR = i == 10 ? avR : maR + 2d / 101 * (avR - maR);
                maV = i == 10 ? avV : maV + 2d / 101 * (avV - maV);
            }
            // Bars 0 to 9 only set the level and collect nine squared changes.
            if (i < 10) { level = close; if (i > 0) churn.Add(delta * delta); continue; }
            double innovation = 0;
            // The tenth change completes ten values; their median, scaled and floored at tick²,
            // seeds both noise estimates and the covariances.
            if (i == 10) { churn.Add(delta * delta); churn.Sort(); fast = slow = Math.Max((churn[4] + churn[5]) / 2d / .455, tick2); p00 = p11 = fast; }
            else { innovation = delta / Math.Sqrt(fast); double clipped = Math.Min(delta * delta, 16 * fast); fast = Math.Max(fast + 2d / 21 * (clipped - fast), tick2); slow = Math.Max(slow + 2d / 101 * (clipped - slow), tick2); }
            bool confirmed = Math.Abs(innovation) > 4;
            double sigmaQ = fast * kQ, p0 = level + trend, P00 = p00 + 2 * p01 + p11 + sigmaQ / 3, P01 = p01 + p11 + sigmaQ / 2, P11 = p11 + sigmaQ;
            double innovationE = close - p0, r = 1;
            int step = delta > 0 ? 1 : -1;
            // A confirmed move against the tracked sign that stays within half the studied
            // distance cancels the tracking.
            if (confirmed && sign != 0 && step != sign && Math.Abs(close - last) < .5 * Math.Abs(study)) sign = 0;
            else if (confirmed)
            {
                if (sign != step) last = previous;
                sign = step;
                // Since |innovation| > 4, r is below 1 and inflates the measurement noise; an
                // innovation of 8 doubles it.
                study = close - last; run = 0; r = 4 / Math.Abs(innovation);
            }
            else if (sign != 0)
            {
                run++;
                if ((close - last) / study < .5) sign = 0;
                else if (run >= 3) { P00 += innovationE * innovationE; P11 += .25 * innovationE * innovationE; sign = 0; }
            }
            double k0 = P00 / (P00 + fast / r), k1 = P01 / (P00 + fast / r);
            level = p0 + k0 * innovationE; trend = trend + k1 * innovationE; p00 = (1 - k0) * P00; p01 = (1 - k0) * P01; p11 = P11 - k1 * P01;
            if (i < Warmup) continue;
            double sd = Math.Sqrt(fast), next = level - 2 * sd;
            int prev = side;
            // The lower band only rises while long and the upper only falls while short.
            lower = side == 1 ? Math.Max(lower, next) : next;
            upper = side == -1 ? Math.Min(upper, level + 2 * sd) : level + 2 * sd;
            // A shock bar cannot flip the side.
            if (side == 0) side = close >= level ? 1 : -1; else if (!confirmed && side == 1 && close < lower) side = -1; else if (!confirmed && side == -1 && close > upper) side = 1;
            double vr = maR > 0 ? maV / maR : 1;
            // Hysteresis: the regime starts at 1.2 or 0.8 and only clears at 1.1 or 0.9.
            if (vr > 1.2) longRun = 1; else if (vr < .8) longRun = -1; else if (longRun == 1 && vr < 1.1 || longRun == -1 && vr > .9) longRun = 0;
            double vhat = Math.Sqrt(fast / slow);
            if (vhat > 1.3) volRun = 1; else if (vhat < .8) volRun = -1; else if (volRun == 1 && vhat < 1.15 || volRun == -1 && vhat > .9) volRun = 0;
            double horizonEfficiency = 0d;
            // Sums 21 absolute changes; the net 21-bar move over this path gives the efficiency
            // ratio.
            for (int j = i - ForecastSessions; j <= i; j++) horizonEfficiency += Math.Abs(candles[j].Close - candles[j - 1].Close);
            double horizonRatio = horizonEfficiency > 0 ? Math.Abs(close - candles[i - 21].Close) / horizonEfficiency : 0,
                extension = side * (close - (side == 1 ? upper : lower)) / sd,
                quality = Math.Min(1, horizonRatio / .6) * 40;
            // With ratio .3, a neutral volatility regime and extension .75, the score is 20 + 20 +
            // 15 = 55.
            int score = (int)Math.Round(quality + (volRun == -1 ? 30 : volRun == 1 ? 5 : ForecastSessions) + Math.Clamp(extension / 1.5, 0, 1) * 30, MidpointRounding.AwayFromZero);
            bool capped(double target) => (active!.Side == 1 ? bar.High >= target : bar.Low <= target);
            if (active is not null)
            {
                bool exitable = active.Side == 1 ? bar.Low <= active.Stop : bar.High >= active.Stop;
                bool firstTargetHit = !active.FirstHit && capped(active.Target(1));
                // A bar that hits the first target and the old stop keeps the position.
                if (capped(active.Target(3)) || exitable && !firstTargetHit) active = null;
                else active = active with { FirstHit = active.FirstHit || firstTargetHit, SecondHit = active.SecondHit || capped(active.Target(2)) };
            }
            int newSignal = 0;
            // A side flip opens a new position, replacing any held one, when the old one opposes
            // the new side or the regimes allow it.
            if (prev == -side && ema13 > 0 && (active?.Side == -side || longRun != -1 && volRun != 1))
            {
                newSignal = side;
                double pendingRisk = 1.5 * ema13;
                active = new(side, i, close, close - side * pendingRisk, pendingRisk);
            }
            // The break level is the more protective of the band and a five-bar projection pulled
            // back by .75 of its width.
            double confirmedBreak = side == 1 ? lower : upper, breakOver = level + 5 * trend - side * .75 * width(5), brk = side == 1 ? Math.Max(breakOver, confirmedBreak) : Math.Min(breakOver, confirmedBreak);
            result[i] = new(level, confirmedBreak, side, newSignal, score, trend * Math.Sqrt(21) / sd, vr, longRun, vhat, level + ForecastSessions * trend, width(ForecastSessions), brk, active);
        }
        return result;
    }
}
