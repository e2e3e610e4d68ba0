/*
 * Computes up to four upside price targets for a breakout from the daily bars before it, then
 * judges and writes them into a DataTable row. Calculate finds pivots two bars each side in the
 * last 180 bars before the session. Pivot highs above the reference become resistance targets, and
 * the most recent valid A-B-C wave adds Fibonacci extensions. All targets are rounded, merged when
 * within 0.3%, and capped at four. FillRow calls EnsureColumns first, then uses EvaluationHigh and
 * Status to mark each target against the highest high after the session.
 */
using System.Data;

namespace MarketExplorerWinForms;

/// <summary>
/// Builds next targets from bars observed up to the breakout date. It deliberately
/// works with confirmed pivots/fractals, not with a mechanical number of calendar days.
/// </summary>
public static class BreakoutTargetCalculator
{
    /// <summary>
    /// Source is joined with " + " and Basis with "؛ " when nearby targets merge.
    /// </summary>
    public sealed record Target(decimal Price, string Source, string Basis);

    /// <summary>
    /// Index points into the filtered history array, not into the caller's bar list.
    /// </summary>
    private sealed record Pivot(int Index, decimal Price, bool High);

    public static IReadOnlyList<Target> Calculate(
        IReadOnlyList<EarlyLaunchRadarBacktest.Row> bars, DateTime session, decimal reference)
    {
        // Every later filter compares against the reference and the merge divides by prices, so a
        // non-positive reference returns no targets.
        if (reference <= 0) return Array.Empty<Target>();

        // Only bars strictly before the session day count, so the breakout bar cannot shape its
        // own targets.
        var history = bars.Where(b => b.Date.Date < session.Date).OrderBy(b => b.Date).TakeLast(180).ToArray();
        var pivots = new List<Pivot>();

        // Pivot left/right bars define confirmed resistances and protective swings.
        for (int i = 2; i < history.Length - 2; i++)
        {
            // The loop bounds leave two neighbours on each side, so fewer than five bars yields no
            // pivots. The strict comparisons mean equal highs or lows disqualify a bar.
            bool high = true, low = true;
            for (int k = 1; k <= 2; k++)
            {
                high &= history[i].High > history[i - k].High && history[i].High > history[i + k].High;
                low &= history[i].Low < history[i - k].Low && history[i].Low < history[i + k].Low;
            }
            // Both flags true is an outside bar, and both false is no pivot; either way the bar is
            // skipped.
            if (high == low) continue; // expansion bar, not a clean pivot
            pivots.Add(new Pivot(i, high ? history[i].High : history[i].Low, high));
        }

        var targets = new List<Target>();
        foreach (var p in pivots.Where(p => p.High && p.Price > reference))
            targets.Add(new Target(p.Price, "مقاومة سابقة", $"قمة {history[p.Index].Date:yyyy-MM-dd}: {p.Price:N2}"));

        // Collapse adjacent same-side pivots into the dominant extreme.
        var compact = new List<Pivot>();
        foreach (var p in pivots)
        {
            // Runs of same-side pivots keep the higher high or lower low, and a tie goes to the
            // later one. This makes the list alternate low/high so the triples below can be read
            // directly.
            if (compact.Count > 0 && compact[^1].High == p.High)
            {
                if (p.High ? p.Price >= compact[^1].Price : p.Price <= compact[^1].Price) compact[^1] = p;
            }
            else compact.Add(p);
        }

        // A-B-C wave: A is swing low, B swing high, C higher low. Targets are C + A-to-B × Fib.
        for (int i = compact.Count - 3; i >= 0; i--)
        {
            var a = compact[i]; var b = compact[i + 1]; var c = compact[i + 2];
            if (a.High || !b.High || c.High || !(a.Price < c.Price) || !(c.Price < b.Price)) continue;
            // A later bar trading below C breaks the higher low and voids the wave.
            if (history.Skip(c.Index + 1).Any(x => x.Low < c.Price)) continue;

            string wave = $"A {history[a.Index].Date:yyyy-MM-dd}={a.Price:N2} | " +
                          $"B {history[b.Index].Date:yyyy-MM-dd}={b.Price:N2} | " +
                          $"C {history[c.Index].Date:yyyy-MM-dd}={c.Price:N2}";
            // Example: A=10, B=14, C=12 gives 16, 17.088 and 18.472.
            foreach (var ratio in new[] { 1.000m, 1.272m, 1.618m })
            {
                decimal t = c.Price + (b.Price - a.Price) * ratio;
                if (t > reference) targets.Add(new Target(t, $"فيبو {ratio * 100m:0.#}%", wave));
            }
            // The loop scans from the end, so only the most recent valid wave is used.
            break;
        }

        // Round and merge targets too close to avoid three copies of the same next level.
        var result = new List<Target>();
        foreach (var t in targets.OrderBy(t => t.Price))
        {
            var r = t with { Price = decimal.Round(t.Price, 2, MidpointRounding.AwayFromZero) };
            // Rounding can push a target down to the reference, so it is checked again.
            if (r.Price <= reference) continue;
            // Targets are ascending, so this compares against the last kept price. 100.30 merges
            // into 100.00, but 100.31 does not. The merged entry takes the higher price, so chains
            // can creep upward.
            if (result.Count > 0 && r.Price / result[^1].Price - 1m <= 0.003m)
            {
                var old = result[^1];
                // Distinct drops a repeated label when two resistances merge.
                var source = string.Join(" + ", (old.Source + " + " + r.Source)
                    .Split(" + ", StringSplitOptions.RemoveEmptyEntries).Distinct());
                result[^1] = new Target(r.Price, source, old.Basis + "؛ " + r.Basis);
            }
            else result.Add(r);
        }

        return result.Take(4).ToArray();
    }

    public static decimal? EvaluationHigh(IReadOnlyList<EarlyLaunchRadarBacktest.Row> bars,
        DateTime session, decimal? observedHigh = null)
    {
        var after = bars.Where(b => b.Date.Date > session.Date).ToArray();
        decimal? historical = after.Length == 0 ? null : after.Max(b => b.High);
        // Returns the larger of the post-session maximum and observedHigh, or observedHigh alone
        // when no later bars exist.
        return observedHigh.HasValue ? Math.Max(historical ?? observedHigh.Value, observedHigh.Value) : historical;
    }

    public static string Status(Target t, decimal? high, decimal? last)
    {
        if (high.HasValue && high.Value >= t.Price) return "✓ تحقق";
        // The follow-up close can exist without a high because FillRow includes the session day
        // while EvaluationHigh excludes it.
        return last.HasValue ? (high.HasValue ? "لم يصل حسب البيانات" : "بانتظار متابعة") : "متابعة غير متاحة";
    }

    public static void EnsureColumns(DataTable table)
    {
        void add(string name, Type type)
        {
            // Existing columns are skipped, so repeated calls are harmless.
            if (!table.Columns.Contains(name)) table.Columns.Add(name, type);
        }

        add("مرجع الأهداف", typeof(decimal));
        add("سعر المتابعة", typeof(decimal));
        add("جلسة المتابعة", typeof(DateTime));
        add("أعلى سعر بعد الإشارة", typeof(decimal));
        for (int i = 1; i <= 4; i++)
        {
            add($"الهدف {i}", typeof(decimal));
            add($"مصدر الهدف {i}", typeof(string));
            add($"حالة الهدف {i}", typeof(string));
        }
        add("الهدف القادم", typeof(decimal));
        add("تفاصيل الأهداف", typeof(string));
    }

    public static void FillRow(DataRow row, IReadOnlyList<EarlyLaunchRadarBacktest.Row> bars,
        decimal? observedHigh = null)
    {
        EnsureColumns(row.Table);
        var session = row.Field<DateTime>("تاريخ بداية العبور").Date;
        // A null breakout price falls back to the second price column.
        decimal reference = row.Field<decimal?>("سعر بداية العبور") ?? row.Field<decimal>("السعر الحالي");
        var targets = Calculate(bars, session, reference);
        // This is the latest bar on or after the session day.
        var followup = bars.Where(b => b.Date.Date >= session).OrderBy(b => b.Date).LastOrDefault();
        decimal? high = EvaluationHigh(bars, session, observedHigh);
        row["مرجع الأهداف"] = reference;
        row["سعر المتابعة"] = followup is null ? DBNull.Value : followup.Close;
        row["جلسة المتابعة"] = followup is null ? DBNull.Value : followup.Date;
        row["أعلى سعر بعد الإشارة"] = high.HasValue ? high.Value : DBNull.Value;
        for (int i = 0; i < 4; i++)
        {
            row[$"الهدف {i + 1}"] = i < targets.Count ? targets[i].Price : DBNull.Value;
            row[$"مصدر الهدف {i + 1}"] = i < targets.Count ? targets[i].Source : DBNull.Value;
            row[$"حالة الهدف {i + 1}"] = i < targets.Count ? Status(targets[i], high, followup?.Close) : DBNull.Value;
        }
        // The first target not yet exceeded, or the lowest one when no high is known.
        var next = targets.FirstOrDefault(t => !high.HasValue || t.Price > high.Value);
        row["الهدف القادم"] = next is null ? DBNull.Value : next.Price;
        row["تفاصيل الأهداف"] = targets.Count == 0 ? "لا توجد مقاومات أو موجة فيبو مؤكدة فوق المرجع"
            : string.Join("\n", targets.Select((t, i) => $"{i + 1}: {t.Price:N2} | {t.Source} | {t.Basis}"));
    }
}
