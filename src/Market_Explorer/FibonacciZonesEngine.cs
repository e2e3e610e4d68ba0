/*
 * Scans OHLC bars once, from oldest to newest, and turns zigzag swings into Fibonacci zone trade
 * setups, then tracks each setup's lifecycle to its end. Each bar updates a 14-bar ATR and a
 * running close-to-close path length. It also fills any setup signalled on the previous bar and
 * checks open trades for stop and target hits. When a reversal confirms an A–B wave, a retracement
 * setup and two extension setups are created, and those still watching are moved toward a signal.
 * Levels prices the entry, stop and targets both at the signal close and again at the fill open.
 * Finish stamps every terminal state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MarketExplorerWinForms;

internal static class FibonacciZonesEngine
{
    internal sealed record Bar(DateTime Start, double Open, double High, double Low, double Close);

    internal enum SetupState
    {
        Waiting,
        Near,
        Touched,
        Pending,
        Confirmed,
        FirstTarget,
        Target,
        Stopped,
        Ambiguous,
        Cancelled
    }

    /// <summary>
    /// Side is +1 for long and -1 for short. Every price comparison multiplies by Side, so one
    /// formula serves both directions.
    /// </summary>
    internal sealed class Setup
    {
        /// <summary>
        /// Zone bounds for each Kind as fractions of the A–B move. Kind 0 is the retracement zone
        /// and kinds 1 and 2 are extension zones.
        /// </summary>
        internal static readonly (double A, double B)[] Ratios =
        [
            (0.5, 0.618), (1.414, 1.618), (2.0, 2.272)
        ];
        internal int Side;
        internal int Born, AnchorA, AnchorB, Kind, AdverseCloses;
        internal double Origin, Extreme;
        internal double ZoneLow, ZoneHigh;
        /// <summary>
        /// Stop starts at InitialStop and is moved to Entry once the first target is hit.
        /// </summary>
        internal double Entry, Stop, InitialStop, Target1, Target;
        internal double RewardRisk, SignalAtr, Excursion;
        internal bool AtrTargets;
        internal SetupState State = SetupState.Waiting;
        /// <summary>
        /// Bar indexes into the input array, or -1 until that event happens.
        /// </summary>
        internal int Signal = -1, Fill = -1, Finished = -1;
        internal string Detail = "بانتظار وصول السعر";
        internal string Trigger = "";
        internal string BreakKind => Kind == 0 ? "تصحيح مع الموجة" : Kind == 1 ? "الانعكاس الأول" : "الانعكاس الثاني";
        internal bool Watching => State is SetupState.Waiting or SetupState.Near or SetupState.Touched;
        internal bool Open => State is SetupState.Confirmed or SetupState.FirstTarget;
        /// <summary>
        /// Projects a ratio along Origin→Extreme. For example, with Origin 100 and Extreme 110, the
        /// ratio 1.414 gives 114.14 and 0.5 gives 105.
        /// </summary>
        internal double Fib(double ratio) => Origin + (Extreme - Origin) * ratio;
    }

    /// <summary>
    /// Returns every setup ever created, including cancelled ones, with its final state. At most
    /// one setup can be pending per bar, and it is filled or cancelled on the next bar.
    /// </summary>
    internal static List<Setup> Analyze(Bar[] bars, double minimumRR, System.Threading.CancellationToken token)
    {
        var created = new List<Setup>();
        var watching = new List<Setup>();
        var active = new List<Setup>();
        var cumulative = new double[bars.Length];
        double atr = 0;
        int direction = 0, swing = 0, previous = -1;
        double amplitude = 0, origin = 0, deepest = double.NegativeInfinity, newest = double.PositiveInfinity;
        Setup pending = null;
        for (int i = 0; i < bars.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            var bar = bars[i];
            double previousClose = i == 0 ? bar.Close : bars[i - 1].Close;
            double range = Math.Max(bar.High - bar.Low, Math.Max(bar.High - previousClose, previousClose - bar.Low));
            // For the first 14 bars the ATR sums range/14, so at i = 13 it equals the mean range.
            // After that it uses Wilder smoothing (13 parts old plus 1 part new, over 14).
            atr = i < 14 ? atr + range / 14 : (atr * 13 + range) / 14;
            // Running sum of absolute close changes, so cumulative[b] - cumulative[a] gives the
            // close path length between two bars.
            cumulative[i] = i == 0 ? 0 : cumulative[i - 1] + Math.Abs(bar.Close - previousClose);

            if (pending is not null)
            {
                // Re-prices the signal at this bar's open using the ATR from the signal bar, so a
                // gap can cancel the trade.
                if (Levels(pending, bar.Open, pending.SignalAtr, minimumRR))
                {
                    pending.Fill = i;
                    pending.State = SetupState.Confirmed;
                    pending.Detail = "دخول نموذجي عند افتتاح الشمعة التالية";
                    active.Add(pending);
                }
                else Finish(pending, i, SetupState.Cancelled, "افتتاح الشمعة التالية لم يحقق شروط الوقف والأهداف أو الحد الأدنى للعائد");
                pending = null;
            }

            foreach (var trade in active)
            {
                bool hitStop = trade.Side == 1 ? bar.Low <= trade.Stop : bar.High >= trade.Stop;
                bool hitFirst = trade.Side == 1 ? bar.High >= trade.Target1 : bar.Low <= trade.Target1;
                bool hitSecond = trade.Side == 1 ? bar.High >= trade.Target : bar.Low <= trade.Target;
                // If the stop and a not-yet-counted target fall inside the same bar, the order
                // within the bar is unknown, so the trade is marked Ambiguous.
                if (hitStop)
                    Finish(trade, i, hitSecond || (hitFirst && trade.State != SetupState.FirstTarget) ? SetupState.Ambiguous : SetupState.Stopped,
                        trade.State == SetupState.FirstTarget ? "عاد السعر إلى وقف التعادل" : "بلغ السعر الوقف الأولي");
                else if (hitSecond) Finish(trade, i, SetupState.Target, "تحقق الهدف الثاني");
                else if (hitFirst && trade.State == SetupState.Confirmed)
                {
                    // The stop is raised to breakeven only after this bar's checks, so it first
                    // applies on the next bar.
                    trade.State = SetupState.FirstTarget; trade.Detail = "تحقق الهدف الأول · وقف التعادل من الشمعة التالية"; trade.Stop = trade.Entry;
                }
            }
            active.RemoveAll(static t => !t.Open);

            // The ATR is only complete from bar 13 on. The first usable bar just starts an upward
            // leg.
            if (i < 13 || atr <= 0) continue;
            if (direction == 0) { direction = 1; swing = i; amplitude = atr; continue; }
            double currentPoint = direction == 1 ? bars[swing].High : bars[swing].Low;
            double candidate = direction == 1 ? bar.High : bar.Low;
            // Extends the current swing to a new extreme and resets amplitude to the ATR at that
            // extreme.
            if (direction * (candidate - currentPoint) > 0) { swing = i; amplitude = atr; currentPoint = candidate; }
            // A reversal is confirmed when a later bar closes at least twice that amplitude back
            // from the extreme.
            if (direction * (currentPoint - bar.Close) >= 2 * amplitude && i > swing)
            {
                int length = swing - previous;
                bool fresh = direction == 1 ? currentPoint > deepest : currentPoint < newest;
                double move = direction * (currentPoint - origin);
                double previousMove = previous >= 0 ? cumulative[swing] - cumulative[previous] : 0;
                // The A–B wave needs a prior swing and a length of 1 to 800 bars. Its net move
                // must be at least the amplitude and at least 15% of the close path length over
                // the leg. After the first wave it must also set a new overall high (up legs) or
                // low (down legs).
                if (previous >= 0 && length > 0 && length <= 800 && move >= amplitude && move >= 0.15 * previousMove && (created.Count == 0 | fresh))
                {
                    // A newer qualifying wave replaces all setups from the previous wave that are
                    // still watching.
                    foreach (var stale in watching.Where(static t => t.Watching)) Finish(stale, i, SetupState.Cancelled, "تأكدت موجة A–B أحدث");
                    watching.Clear();
                    for (int kind = 0; kind < Setup.Ratios.Length; kind++)
                    {
                        // The retracement trades with the wave, while the extensions fade it.
                        var setup = new Setup { Kind = kind, Side = kind == 0 ? direction : -direction, Born = i, AnchorA = previous, AnchorB = swing, Origin = origin, Extreme = currentPoint };
                        var (low, high) = Setup.Ratios[kind];
                        setup.ZoneLow = Math.Min(setup.Fib(low), setup.Fib(high));
                        setup.ZoneHigh = Math.Max(setup.Fib(low), setup.Fib(high));
                        // Excursion starts at the remote zone edge and later records how far price
                        // pushed through the zone.
                        setup.Excursion = setup.Side == 1 ? setup.ZoneLow : setup.ZoneHigh;
                        watching.Add(setup); created.Add(setup);
                    }
                }
                if (direction == 1) deepest = Math.Max(deepest, currentPoint);
                else newest = Math.Min(newest, currentPoint);
                // The confirmed extreme becomes the next leg's origin, and the confirming bar
                // starts the new swing.
                previous = swing; origin = currentPoint; direction = -direction; swing = i; amplitude = atr;
            }

            // Iterates in reverse, so kind 2 is checked before kind 1 and kind 0. The deepest
            // setup that signals first claims the single pending slot.
            for (int j = watching.Count - 1; j >= 0; j--)
            {
                var t = watching[j];
                if (!t.Watching || i <= t.Born) continue;
                // The watch window is 30 bars for the retracement and 100 bars for the extensions.
                if (i - t.Born > (t.Kind == 0 ? 30 : 100)) { Finish(t, i, SetupState.Cancelled, "انتهت مهلة الرصد"); continue; }
                double remote = t.Side == 1 ? t.ZoneLow : t.ZoneHigh;
                // A close beyond the remote edge counts as adverse. Two in a row cancel the setup,
                // and any other close resets the count.
                if (t.Side * (bar.Close - remote) < 0)
                {
                    t.Detail = "إغلاق خارج الطرف البعيد للمنطقة";
                    if (++t.AdverseCloses >= 2) Finish(t, i, SetupState.Cancelled, "إغلاقان خارج الطرف البعيد للمنطقة");
                    continue;
                }
                t.AdverseCloses = 0;
                // Once touched, a setup stays touched even if price leaves the zone.
                if ((bar.Low <= t.ZoneHigh && bar.High >= t.ZoneLow) || t.State == SetupState.Touched)
                {
                    t.State = SetupState.Touched;
                    t.Excursion = t.Side == 1 ? Math.Min(t.Excursion, bar.Low) : Math.Max(t.Excursion, bar.High);
                }
                else
                {
                    double distance = Math.Max(0, Math.Max(t.ZoneLow - bar.Close, bar.Close - t.ZoneHigh));
                    t.State = distance <= 0.30 * atr ? SetupState.Near : SetupState.Waiting;
                    t.Detail = t.State == SetupState.Near ? "يقترب من المنطقة" : "بانتظار وصول السعر";
                    continue;
                }
                t.Detail = "بانتظار إغلاق يؤكد خروج السعر من المنطقة في اتجاه الإشارة";
                double far = t.Side == 1 ? t.ZoneHigh : t.ZoneLow;
                // The signal needs a close beyond the far edge in the trade's direction on a
                // candle whose body points the same way.
                if (t.Side * (bar.Close - far) <= 0 || t.Side * (bar.Close - bar.Open) <= 0) continue;
                if (pending is not null) { t.Detail = "أُعطيت الأولوية لإشارة انعكاس أعمق على هذه الشمعة"; continue; }
                // The stop sits a quarter ATR beyond the deepest excursion.
                t.InitialStop = t.Excursion - t.Side * 0.25 * atr;
                t.SignalAtr = atr; t.AtrTargets = false;
                if (!Levels(t, bar.Close, atr, minimumRR)) { t.Detail = "الوقف أو الأهداف أو نسبة العائد إلى المخاطرة غير صالحة عند الإغلاق"; continue; }
                t.Signal = i; t.Trigger = t.Kind == 0 ? "استعادة منطقة التصحيح" : "رفض منطقة الامتداد";
                t.State = SetupState.Pending; t.Detail = "تأكيد بالإغلاق · بانتظار التحقق عند افتتاح الشمعة التالية"; pending = t;
            }
        }
        return created;
    }

    private static bool Levels(Setup t, double entry, double atr, double minRR)
    {
        // Fib targets per Kind. Example: for a long kind 0 with Origin 100 and Extreme 110, the
        // targets are 110 and 112.72. With entry 106.5 and stop 104, risk is 2.5, reward is 6.22,
        // and RewardRisk is about 2.49.
        var (primary, secondary) = t.Kind switch
        {
            0 => (1.0, 1.272),
            1 => (1.0, 0.618),
            _ => (1.618, 1.0)
        };
        double target1 = t.Fib(primary), target = t.Fib(secondary);
        // For extension kinds, if the Fib targets do not lie beyond the entry in order, targets of
        // 1.5 and 3 ATR are used instead. Once chosen at the signal, that choice carries through
        // to the fill.
        bool atrTargets = t.Kind != 0 && (t.AtrTargets || t.Side * (target1 - entry) <= 0 || t.Side * (target - target1) <= 0);
        if (atrTargets) { target1 = entry + t.Side * 1.5 * atr; target = entry + t.Side * 3 * atr; }
        // Risk and reward are measured to the second target. A failing check leaves the setup's
        // levels unchanged.
        double risk = t.Side * (entry - t.InitialStop), reward = t.Side * (target - entry);
        if (risk <= 0 || entry <= 0 || t.InitialStop <= 0 || target1 <= 0 || target <= 0 ||
            t.Side * (target1 - entry) <= 0 || t.Side * (target - target1) <= 0 || reward / risk < minRR) return false;
        t.Entry = entry; t.Stop = t.InitialStop; t.Target1 = target1; t.Target = target;
        t.RewardRisk = reward / risk; t.AtrTargets = atrTargets;
        return true;
    }

    private static void Finish(Setup t, int i, SetupState state, string detail) { t.State = state; t.Finished = i; t.Detail = detail; }
}
