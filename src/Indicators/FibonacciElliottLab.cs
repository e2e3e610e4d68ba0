/*
 * Reads a daily bar series and builds one FibReading from it. Analyze marks bars dated before
 * today as closed. It finds alternating swing pivots among those closed bars with Pivots.
 * NumberWaves then fits a five-wave count, and optionally an A-B-C correction, to the newest
 * pivots. Analyze also builds a volume-by-price profile over the recent window. Finally it tests
 * the last close and the last closed bars against the 0.618 to 0.786 retracement band of the final
 * A-to-B swing.
 */
namespace MarketExplorerWinForms;

internal record FibBar(DateTime Date, double Open, double High, double Low, double Close, double Volume);
/// <summary>
/// Confirmed is the bar index (pivot index plus the lookaround length) at which the pivot first
/// becomes provable.
/// </summary>
internal record FibPivot(int Index, double Price, bool High, int Confirmed);
internal sealed class FibReading
{
    public List<FibBar> Bars = new();
    public FibPivot? A, B;
    public bool Bull;
    public List<FibPivot> Waves = new();
    public double Poc = double.NaN;
    public string Phase = "جار البحث";
    /// <summary>
    /// Projected price band for wave five; filled only when a five-pivot partial count is found.
    /// </summary>
    public double W5Min = double.NaN, W5Max = double.NaN;
    public double WaveInvalidation = double.NaN;
    public DateTime? WaveConfirmed;
    public bool InZone, PocConfluence, ConfirmedBounce;
    /// <summary>
    /// Level(1) returns B and Level(0) returns A. With Bull set, levels lie below B; otherwise they
    /// lie above it.
    /// </summary>
    public double Level(double ratio) => B == null || A == null
        ? double.NaN : B.Price + (Bull ? -1 : 1) * (1 - ratio) * Math.Abs(B.Price - A.Price);
    /// <summary>
    /// For example, with A=100, B=200 and Bull set, Retrace(.618) = 200 - 0.618*100 = 138.2.
    /// </summary>
    public double Retrace(double r) => Level(1 - r);
}

internal static class FibonacciElliottEngine
{
    /// <summary>
    /// A bar is a pivot only if its high is strictly above, or its low strictly below, every bar
    /// within length on each side. Only bars whose right-hand window ends before closed are tested.
    /// </summary>
    public static List<FibPivot> Pivots(List<FibBar> bars, int length, int closed, CancellationToken ct)
    {
        var r = new List<FibPivot>();
        for (int i = length; i + length < closed; i++)
        {
            ct.ThrowIfCancellationRequested();
            bool ph = true, pl = true;
            for (int j = i - length; j <= i + length; j++)
                if (j != i)
                { ph &= bars[i].High > bars[j].High; pl &= bars[i].Low < bars[j].Low; }
            // Bars that are both or neither kind of extreme are skipped.
            if (ph == pl) continue;
            var p = new FibPivot(i, ph ? bars[i].High : bars[i].Low, ph, i + length);
            // Two same-kind pivots in a row collapse into the more extreme one, so the list always
            // alternates highs and lows.
            if (r.Count > 0 && r[^1].High == ph)
            { if (ph ? p.Price > r[^1].Price : p.Price < r[^1].Price) r[^1] = p; }
            else r.Add(p);
        }
        return r;
    }
    /// <summary>
    /// Checks an impulse in progress, with prices multiplied by s so a bearish count is tested like
    /// a bullish one.
    /// </summary>
    private static bool ValidPartial(IReadOnlyList<FibPivot> p)
    {
        if (p.Count < 3 || p.Count > 6) return false;
        bool start = !p[0].High;
        double s = start ? 1 : -1;
        var v = p.Select(x => x.Price * s).ToArray();
        for (int i = 0; i < p.Count; i++) if (p[i].High != (i % 2 == 1 ? start : !start)) return false;
        // Wave two must stay above the start and below the end of wave one.
        if (!(v[1] > v[0] && v[2] > v[0] && v[2] < v[1])) return false;
        if (p.Count >= 4 && v[3] <= v[1]) return false;
        // Wave four may not reach down into wave one's top and must end below wave three's top.
        if (p.Count >= 5 && (v[4] <= v[1] || v[4] >= v[3])) return false;
        // With six pivots, wave three (v3 - v2) may not be shorter than both wave one and wave
        // five.
        return p.Count < 6 || (v[5] > v[3] && v[3] - v[2] >= Math.Min(v[1] - v[0], v[5] - v[4]));
    }
    public static bool ValidImpulse(IReadOnlyList<FibPivot> p) => p.Count == 6 && ValidPartial(p);
    private static bool ValidCorrection(List<FibPivot> p)
    {
        if (p.Count == 6) return true;
        double s = p[0].High ? -1 : 1;
        // Pivots 6 to 8 are the A, B and C legs. A ends between the impulse start and its peak, B
        // stays below that peak, and C stays above the start.
        var v = p.Select(x => x.Price * s).ToArray();        if (v[6] >= v[5] || v[6] <= v[0]) return false;
        if (p.Count >= 8 && (v[7] <= v[6] || v[7] >= v[5])) return false;
        return p.Count < 9 || (v[8] < v[6] && v[8] > v[0]);
    }
    private static void NumberWaves(FibReading r, List<FibPivot> pivots, int closed)
    {
        // Longer counts are tried first, so the first match is the one using the most recent
        // pivots.
        for (int n = Math.Min(9, pivots.Count); n >= 6; n--)
        {
            var w = pivots.TakeLast(n).ToList();
            var impulse = w.Take(6).ToList();
            if (!ValidImpulse(impulse) || !ValidCorrection(w)) continue;
            r.Waves = w;
            string dir = w[0].High ? "هابطة" : "صاعدة";
            r.Phase = n == 6 ? $"دافعة {dir} مكتملة" : n == 9 ? "تصحيح ABC محتمل مكتمل"
                : $"تصحيح {(n == 7 ? "A" : "AB")} محتمل بعد دافعة {dir}";
            // The whole count is void if price returns to the impulse's origin.
            r.WaveInvalidation = w[0].Price;
            break;
        }
        // Runs only when no full impulse fits; it tries partial counts of five, then four, then
        // three pivots.
        if (r.Waves.Count == 0) for (int n = Math.Min(5, pivots.Count); n >= 3; n--)
        {
            var w = pivots.TakeLast(n).ToList();
            if (!ValidPartial(w)) continue;
            r.Waves = w;
            bool bull = !w[0].High;
            double s = bull ? 1 : -1;
            string d = bull ? "صاعدة" : "هابطة";
            r.Phase = n == 5 ? $"رابعة {d} محتملة — الخامسة غير مؤكدة" : n == 3 ? $"ثانية {d} محتملة — ترقب الثالثة"
                : $"ثالثة {d} محتملة — ترقب الرابعة";
            // With five pivots, wave four must not overlap wave one, so wave one's end is the
            // cancel level.
            r.WaveInvalidation = n == 5 ? w[1].Price : w[0].Price;
            if (n == 5)
            {
                // For example, w0=100, w1=120 and w4=130 in a rising count give W5Min=142.36 and
                // W5Max=162.36.
                double l = Math.Abs(w[1].Price - w[0].Price);
                double c1 = w[4].Price + s * l * .618, c2 = w[4].Price + s * l * 1.618;
                r.W5Min = Math.Min(c1, c2); r.W5Max = Math.Max(c1, c2);
            }
            break;
        }
        if (r.Waves.Count > 0)
        {
            var last = r.Waves[^1];
            r.WaveConfirmed = r.Bars[last.Confirmed].Date;
            bool up = !r.Waves[0].High;
            // Scans closed bars after the last pivot's confirmation bar. Any touch of the cancel
            // level replaces the phase text.
            if (r.Bars.Skip(last.Confirmed + 1).Take(Math.Max(0, closed - last.Confirmed - 1))
                    .Any(b => up ? b.Low <= r.WaveInvalidation : b.High >= r.WaveInvalidation))
                r.Phase = "فشل الترقيم وفق مستوى الإلغاء";
        }
    }

    public static FibReading Analyze(List<FibBar> bars, int pivot, int lookback, int buckets,
        DateTime today, CancellationToken ct)
    {
        var r = new FibReading { Bars = bars };
        if (bars.Count == 0) return r;
        // Counts the leading bars dated before today, so today's unfinished bar never forms a
        // pivot.
        int closed = bars.TakeWhile(x => x.Date.Date < today.Date).Count();
        var pivots = Pivots(bars, pivot, closed, ct);
        // Bull is true when the last pivot is a high, meaning the final swing ran up from A to B.
        if (pivots.Count >= 2) { r.A = pivots[^2]; r.B = pivots[^1]; r.Bull = r.B.High; }
        NumberWaves(r, pivots, closed);
        var window = bars.TakeLast(lookback).ToList();
        double lo = window.Min(x => x.Low), hi = window.Max(x => x.High), step = (hi - lo) / buckets;
        // The profile is built only when the window has a price range and at least one positive,
        // finite volume.
        if (step > 0 && window.Any(b => double.IsFinite(b.Volume) && b.Volume > 0))
        {
            var vol = new double[buckets];
            foreach (var b in window)
            {
                ct.ThrowIfCancellationRequested();
                if (!double.IsFinite(b.Volume) || b.Volume <= 0) continue;
                // A bar with no range puts all its volume in the bucket holding its close.
                if (b.High == b.Low) { vol[Math.Clamp((int)((b.Close - lo) / step), 0, buckets - 1)] += b.Volume; continue; }
                int a = Math.Clamp((int)((b.Low - lo) / step), 0, buckets - 1);
                int z = Math.Clamp((int)((b.High - lo) / step), 0, buckets - 1);
                // Volume is split by overlap. With step 1 from 100, a bar from 102.5 to 104.5 with
                // volume 100 gives 25, 50 and 25 to buckets 2 to 4.
                for (int i = a; i <= z; i++) vol[i] += b.Volume *
                    Math.Max(0, Math.Min(b.High, lo + (i + 1) * step) - Math.Max(b.Low, lo + i * step)) / (b.High - b.Low);
            }
            // The point of control is the midpoint of the first bucket with the largest volume.
            r.Poc = lo + (Array.IndexOf(vol, vol.Max()) + .5) * step;
        }
        if (r.A == null || r.B == null) return r;
        double l618 = r.Retrace(.618), l786 = r.Retrace(.786);
        double zoneMin = Math.Min(l618, l786), zoneMax = Math.Max(l618, l786);
        r.InZone = bars[^1].Close >= zoneMin && bars[^1].Close <= zoneMax;
        r.PocConfluence = double.IsFinite(r.Poc) && r.Poc >= zoneMin && r.Poc <= zoneMax;
        // Both the rejection bar and the bar after it must be closed, and neither may come before
        // B was confirmed.
        if (closed >= 2 && closed - 2 >= r.B.Confirmed)
        {
            var rej = bars[closed - 2]; var prev = bars[closed - 1];
            // In a bullish case, the rejection bar must touch the band and hold above A, and the
            // next closed bar must close above its high. The bearish case is the mirror image.
            r.ConfirmedBounce = rej.Low <= zoneMax && rej.High >= zoneMin && (r.Bull
                ? prev.Close > rej.High && rej.Low > r.A.Price : prev.Close < rej.Low && rej.High < r.A.Price);
        }
        return r;
    }
}
