/*
 * Builds a stock reading from a price snapshot and daily history, and shows it on the form.
 * WavePivots reduces the daily bars to alternating swing highs and lows. MatchesImpulse checks
 * whether the most recent pivots form a simplified five-wave impulse, and WaveReport turns that
 * into text with invalidation and projection levels. Analyze scores the snapshot against weighted
 * criteria and collects price levels. FreezeTargets fixes a follow plan from those levels, and
 * Render pushes every result into the cards, grids and text boxes.
 */
using System.Globalization;
using System.Text;

namespace MarketExplorerWinForms;

public partial class DigitalStockAnalysisForm : Form
{
    /// <summary>
    /// A bar is a pivot high only when each of the three bars on either side has a strictly lower
    /// High; a pivot low works the same way with Low. Fewer than seven bars gives an empty list.
    /// </summary>
    static List<WavePivot> WavePivots(List<HistoricalBar> bars)
    {
        List<WavePivot> raw = [];
        for (int i = 3; i < bars.Count - 3; i++)
        {
            bool high = true, low = true;
            for (int j = i - 3; j <= i + 3; j++)
            {
                if (j == i) continue;
                if (bars[j].High >= bars[i].High) high = false;
                if (bars[j].Low <= bars[i].Low) low = false;
            }
            // Skips bars that are neither a high nor a low, and also bars that qualify as both.
            if (high == low) continue;
            WavePivot p = new() { Index = i, Date = bars[i].Date, High = high, Price = high ? bars[i].High : bars[i].Low };
            if (raw.Count == 0) raw.Add(p);
            else
            {
                WavePivot last = raw[^1];
                // Two pivots of the same kind in a row are merged, and the more extreme one is
                // kept, so the list always alternates high and low.
                if (last.High == p.High)
                {
                    if (p.High ? p.Price > last.Price : p.Price < last.Price) raw[^1] = p;
                }
                else if (Math.Abs(p.Price - last.Price) / last.Price >= 0.01m) raw.Add(p);
            }
        }
        return raw;
    }
    /// <summary>
    /// Checks 3 to 6 alternating pivots, that is 2 to 5 waves. Prices are negated when the first
    /// pivot is a high, so every rule below is written for an upward impulse. For example, 10, 15,
    /// 12, 20, 17, 22 passes: wave 2 stays above 10, wave 3 passes 15, wave 4 stays above 15, and
    /// wave 3 (8) is not the shortest of 5, 8 and 5.
    /// </summary>
    static bool MatchesImpulse(List<WavePivot> p)
    {
        if (p.Count < 3 || p.Count > 6) return false;
        decimal direction = p[0].High ? -1 : 1;
        decimal[] q = p.Select(x => direction * x.Price).ToArray();
        for (int i = 1; i < p.Count; i++) if (p[i].High == p[i - 1].High) return false;
        // Wave 1 must rise, and wave 2 must retrace without reaching the starting point.
        if (!(q[1] > q[0] && q[2] > q[0] && q[2] < q[1])) return false;
        if (p.Count >= 4 && q[3] <= q[1]) return false;
        // Wave 4 must stay above the end of wave 1 and below the end of wave 3.
        if (p.Count >= 5 && (q[4] <= q[1] || q[4] >= q[3])) return false;
        if (p.Count == 6)
        {
            if (q[5] <= q[3]) return false;
            decimal firstL = q[1] - q[0], thirdL = q[3] - q[2], fifthL = q[5] - q[4];
            // Wave 3 is rejected only when it is strictly shorter than both wave 1 and wave 5.
            if (thirdL < firstL && thirdL < fifthL) return false;
        }
        return true;
    }
    string WaveReport(bool detailed = true)
    {
        if (historical == null || historical.Bars.Count < 10) return "لا تتوفر جلسات تاريخية كافية لاستخراج قمم وقيعان موجية.";
        StringBuilder b = new();
        if (!string.IsNullOrWhiteSpace(historyError)) b.AppendLine("تعذر تحديث التاريخ؛ القراءة الموجية من آخر تحميل ناجح.");
        if (stale) b.AppendLine("تعذر تحديث السعر الحالي؛ لا تعتمد مقارنة السعر الحي أدناه.");
        List<HistoricalBar> bars = historical.Bars;
        List<WavePivot> pivots = WavePivots(bars);
        b.AppendLine("الإطار اليومي | آخر تاريخ: " + bars[^1].Date.ToString("yyyy-MM-dd"));
        List<WavePivot>? impulse = null;
        // Tries the longest suffix of the latest pivots first, up to six, so the report labels the
        // most complete structure that ends at the newest pivot.
        for (int n = Math.Min(6, pivots.Count); n >= 3; n--)
        {
            List<WavePivot> candidate = pivots.Skip(pivots.Count - n).ToList();
            if (MatchesImpulse(candidate)) { impulse = candidate; break; }
        }
        if (impulse == null) b.AppendLine("لا يوجد ترقيم اندفاعي واضح وفق القواعد الحالية؛ الحركة متداخلة أو القمم والقيعان غير كافية. لا يفرض المحلل أرقام موجات على هذه الحالة.");
        else
        {
            // The wave count is one less than the pivot count, so n is between 2 and 5 here.
            int n = impulse.Count - 1;
            decimal sign = impulse[0].High ? -1m : 1m;
            string dir = sign > 0 ? "صاعد" : "هابط";
            b.AppendLine("سيناريو موجي " + dir + " محتمل: " + n + " موجات مرقمة على القمم والقيعان المحلية.");
            WavePivot last = impulse[^1];
            if (n == 5)
            {
                b.AppendLine("تتابع خماسي مرشح للاكتمال عند " + F(last.Price) + " بتاريخ " + last.Date.ToString("yyyy-MM-dd") + ". الحركة التالية تحتاج متابعة؛ لا يعني ذلك بدء تصحيح مؤكد أو جني أرباح مؤكد.");
                // Any later bar that goes beyond the fifth-wave extreme in the impulse direction
                // marks the count as open to relabelling.
                bool extended = bars.Skip(last.Index + 1).Any(x => sign > 0 ? x.High > last.Price : x.Low < last.Price);
                if (extended) b.AppendLine("امتدت الحركة بعد نقطة الخامسة المرشحة؛ نهاية الخامسة قابلة لإعادة الترقيم.");
                if (snapshot != null && sign * snapshot.Last > sign * last.Price) b.AppendLine("اللقطة الحالية تجاوزت نهاية الخامسة المرشحة في اتجاه الاندفاع؛ لا تعاملها كنهاية ثابتة.");
            }
            else
            {
                // Picks the level whose breach cancels the scenario. With two waves it is the end
                // of wave 2, with three it is the end of wave 1 (the overlap limit for wave 4),
                // and with four it is the end of wave 4.
                decimal boundary = n == 2 ? impulse[2].Price : n == 3 ? impulse[1].Price : impulse[4].Price;
                // Only bars after the last pivot are scanned; the live snapshot is checked
                // separately on the next line.
                bool invalidated = bars.Skip(last.Index + 1).Any(x => sign > 0 ? x.Low <= boundary : x.High >= boundary);
                bool currentInvalid = snapshot != null && (sign > 0 ? snapshot.Last <= boundary : snapshot.Last >= boundary);
                b.AppendLine("المرحلة التالية المرشحة: " + (n == 2 ? "الموجة الثالثة." : n == 3 ? "تصحيح الموجة الرابعة." : "الموجة الخامسة."));
                b.AppendLine("حد إبطال استمرار هذا السيناريو: " + F(boundary) + (sign > 0 ? " عنده أو أدناه." : " عنده أو أعلاه."));
                if (invalidated || currentInvalid) b.AppendLine("رصد تجاوز حد الإبطال " + (invalidated ? "في الشموع التالية" : "في آخر لقطة سعرية") + "; السيناريو غير نشط ويحتاج إعادة ترقيم.");
                else
                {
                    b.AppendLine("لم يرصد إبطال ضمن البيانات المتاحة؛ هذا لا يثبت بدء الموجة التالية.");
                    if (n == 2 || n == 4)
                    {
                        // The resume level is the previous impulse extreme, which is the end of
                        // wave 1 for n = 2 and the end of wave 3 for n = 4.
                        decimal trigger = n == 2 ? impulse[1].Price : impulse[3].Price;
                        b.AppendLine("مستوى متابعة استئناف الاندفاع: " + F(trigger) + (sign > 0 ? "؛ يراقب تجاوزه صعودا." : "؛ يراقب تجاوزه هبوطا."));
                        decimal initial = Math.Abs(impulse[1].Price - impulse[0].Price);
                        // With start 10, wave 1 ending at 15 and wave 2 at 12: initial = 5, and
                        // projected = 12 + 5 × 1.618 = 20.09. That is above the trigger at 15, so
                        // it is shown.
                        decimal projected = last.Price + sign * initial * (n == 2 ? 1.618m : 1m);
                        // The projection is shown only when it is positive and lies beyond the
                        // trigger in the impulse direction.
                        if (projected > 0 && sign * projected > sign * trigger) b.AppendLine("إسقاط حسابي مرجعي: " + F(projected) + (n == 2 ? " (161.8% من طول الأولى بدءا من الثانية)." : " (طول الأولى بدءا من الرابعة).") + " ليس هدفا مؤكدا ولا يغير أهداف خطتك المثبتة.");
                        else b.AppendLine("لا ينتج الإسقاط البسيط مستوى صالحا يتجاوز القمة/القاع السابق؛ لا يعرض هدف موجي.");
                    }
                }
            }
            if (detailed)
            {
                b.AppendLine("\nنقاط الترقيم المقترح");
                for (int i = 0; i < impulse.Count; i++) b.AppendLine((i == 0 ? "بداية الحركة" : "نهاية الموجة " + i) + ": " + F(impulse[i].Price) + " | " + impulse[i].Date.ToString("yyyy-MM-dd"));
            }
        }
        if (detailed)
        {
            b.AppendLine("\nآخر القمم والقيعان المحلية");
            // Lists at most the last ten pivots, whether or not an impulse was found.
            foreach (var p in pivots.Skip(Math.Max(0, pivots.Count - 10))) b.AppendLine((p.High ? "قمة" : "قاع") + " " + F(p.Price) + " | " + p.Date.ToString("yyyy-MM-dd"));
            b.AppendLine("\nمنهج القراءة وحدوده");
            b.AppendLine("النقطة تتطلب ثلاث جلسات أدنى منها/أعلى منها على كل جانب. تستبعد النقاط المتساوية والمزدوجة، ويشترط تغير 1% بين نقطتين متعاكستين. تدمج النقاط من النوع نفسه عند ظهور طرف أشد تطرفا؛ الترقيم قد يتغير مع البيانات الجديدة، ولا يمثل إشارة كانت متاحة في تاريخ النقطة نفسه.");
            b.AppendLine("هذا فرز مبسط لبنية اندفاعية شبيهة بإليوت: الثانية لا تتجاوز البداية، والثالثة تتجاوز الأولى، والرابعة لا تتداخل مع الأولى، والثالثة ليست الأقصر بعد اكتمال الخمس. لا يحلل الموجات الداخلية أو الأقطار أو الخامسة المبتورة أو تصحيحات ABC المركبة؛ لذلك لا يعد ترقيم إليوت كاملا.");
            b.AppendLine("مستوى الإبطال الموجي مستقل عن وقف الخسارة 1.5%؛ لا يغيره. الإسقاطات ليست أوامر تداول، ولا توجد نسبة ثقة إحصائية للترقيم. يقرأ التاريخ المتاح فقط ولا يثبت سلامة بياناته من التجزئات أو الفجوات.");
        }
        return b.ToString();
    }
    /// <summary>
    /// Points are null when the fraction is null. Such a reason then drops out of both coverage and
    /// score instead of counting as zero.
    /// </summary>
    static void Add(Analysis a, string name, string value, int weight, decimal? fraction, string explanation) =>
        a.Reasons.Add(new() { Name = name, Value = value, Weight = weight, Points = fraction * weight, Explanation = explanation });
    /// <summary>
    /// Returns null for a missing value or one outside the inclusive range [min, max].
    /// </summary>
    static decimal? Valid(decimal? n, decimal min, decimal max) => n is decimal v && v >= min && v <= max ? v : null;
    static decimal? Positive(decimal? n) => n is decimal v && v > 0 ? v : null;
    /// <summary>
    /// The weights add up to 100 (25 + 15 + 15 + 3 × 10 + 15), so Coverage is the percentage of
    /// criteria that have data.
    /// </summary>
    static Analysis Analyze(Snapshot s)
    {
        const int mu = 100;
        Analysis a = new();
        decimal last = s.Last;
        decimal? support = Positive(s.N("artkaz_yster")), open = Positive(s.N("OPEN_Price"));
        Add(a, "موقع السعر من الارتكاز", F(support), 25, support is null ? null : (last > support ? 1 : last == support ? 0.5m : 0), "فوق الارتكاز يدعم النظرة الإيجابية؛ المساواة حيادية.");
        Add(a, "الأداء من الافتتاح", open is null ? "غير متاح" : ((last - open.Value) / open.Value * 100).ToString("N2") + "%", 15, open is null ? null : (last > open.Value ? 1 : last == open.Value ? 0.5m : 0), "تغير من الافتتاح، وليس من إغلاق الجلسة السابقة.");
        decimal? high = Positive(s.N("HIGH")), low = Positive(s.N("LOW"));
        // The position in the session range is computed only when High is above Low and the price
        // lies within them; otherwise the criterion is excluded.
        decimal? position = high > low && last >= low && last <= high ? (last - low.Value) / (high.Value - low.Value) : null;
        Add(a, "الموقع داخل نطاق الجلسة", position is null ? "غير متاح" : (position * mu).Value.ToString("N1") + "%", 15, position, "كلما اقترب السعر من أعلى النطاق زادت نقاط هذا العنصر؛ لا يثبت اختراقا.");
        foreach (var f in new[] { ("CalculatedDailyFlow", "السيولة اليومية"), ("CalculatedWeeklyFlow", "السيولة الأسبوعية"), ("CalculatedMonthlyFlow", "السيولة الشهرية") })
        { decimal? n = s.N(f.Item1); Add(a, f.Item2, F(n), 10, n is null ? null : (n > 0 ? 1 : n == 0 ? 0.5m : 0), "تدفق تقديري من المحرك التاريخي نفسه المستخدم في المحلل الذكي (Chaikin)."); }
        decimal? strength = Valid(s.N("Strong"), 0, 1);
        Add(a, "القوة في المصدر", F(strength), 15, strength, "يفترض مقياسا من 0 إلى 1؛ القيم خارج النطاق تستبعد من التقييم.");
        string[] metadataLevels = ["mg3yster", "mg2yster", "mg1yster", "artkaz_yster", "dam3_yster", "dam2_yster", "dam1_yster", "First_resistance", "QUA_DIFFERENCE", "EXPECTED_DOWEN", "rty10", "AVG_1", "Monthly_1", "Daily_1", "sweekly_5", "sWEEKLY_1", "sig_1"];
        foreach (string c in metadataLevels) AddLevel(a, s, c, c == "artkaz_yster" ? "الارتكاز" : "مستوى المصدر: " + c);
        // Adds the columns U0 through U300 in steps of 15, which is 21 possible levels. Like the
        // other levels, a column is added only when its value is positive.
        for (int d = 0; d <= 300; d += 15) AddLevel(a, s, "U" + d, "جان " + d + "°");
        a.Levels.Sort((x, y) => x.Price.CompareTo(y.Price));
        // Levels are sorted ascending, so support is the highest level below the price and
        // resistance is the lowest above it. A level exactly at the price is neither.
        a.Support = a.Levels.LastOrDefault(x => x.Price < last);
        a.Resistance = a.Levels.FirstOrDefault(x => x.Price > last);
        a.Coverage = a.Reasons.Where(x => x.Points.HasValue).Sum(x => x.Weight);
        // Score is normalised by the available weight. For example, with strength missing,
        // coverage is 85 and 60 points give a score of about 70.6.
        a.Score = a.Coverage == 0 ? 0 : a.Reasons.Sum(x => x.Points ?? 0) * 100 / a.Coverage;
        // Low coverage overrides the score, so fewer than 70 weight points always reads as
        // insufficient data.
        a.State = a.Coverage < 70 ? "بيانات غير كافية" : a.Score >= 70 ? "إشارات إيجابية مشروطة" : a.Score >= 45 ? "إشارات متباينة" : "إشارات ضعيفة";
        return a;
    }
    static void AddLevel(Analysis a, Snapshot s, string column, string name) { decimal? v = Positive(s.N(column)); if (v is decimal p) a.Levels.Add(new() { Name = name, Price = p }); }
    /// <summary>
    /// Prints up to four decimals in the current culture, and the not-available text for null.
    /// </summary>
    static string F(decimal? n) => n?.ToString("0.####", CultureInfo.CurrentCulture) ?? "غير متاح";
    static string LevelText(Level? l) => l == null ? "غير متاح" : F(l.Price) + " (" + l.Name + ")";

    /// <summary>
    /// Clears the observed hits and stop before recomputing, so a new plan never inherits tracking
    /// from the previous one.
    /// </summary>
    void FreezeTargets()
    {
        observedTargets.Clear();
        observedStop = null;
        // A plan is fixed only with an entry price, an analysis, fresh data and no load in
        // progress; otherwise the targets list is empty.
        planEstablished = fixedEntry is decimal && analysis is not null && !stale && !busy;
        planAt = DateTime.Now;
        // Since Levels is already ascending, this takes the two nearest distinct prices above the
        // entry. When prices tie, the first level's name is kept.
        fixedTargets = !planEstablished ? [] : analysis!.Levels
            .Where(x => x.Price > fixedEntry!.Value)
            .GroupBy(x => x.Price)
            .Select(x => x.First())
            .Take(2)
            .ToList();
        if (planEstablished)
        {
            Log("بدء خطة متابعة من دخول " + F(fixedEntry!.Value) + "؛ الأهداف والوقف مثبتة.");
            TrackPlan();
        }
        // Runs whether or not a plan was established, so a cleared plan is saved as well.
        SaveFollowPlan();
    }
    void Render()
    {
        if (closing) return;
        RenderDashboard();
        RenderFollowCard();
        // Appended after RenderFollowCard so that the storage message is not overwritten by it.
        if (planStorageMessage.Length > 0) { followStatus.Text += " | " + planStorageMessage; followStatus.ForeColor = Color.OrangeRed; }
        entry.Enabled = snapshot != null && !stale && !busy;
        title.Text = "مستكشف السوق | المحلل الرقمي" + (snapshot == null ? "" : " | " + snapshot.Name + " — " + activeSymbol);
        // Both grids are cleared before the empty-data branch, so no rows from a previous symbol
        // stay visible.
        evidence.Rows.Clear(); levels.Rows.Clear();
        if (snapshot == null || analysis == null)
        {
            priceCard.Text = "مستكشف السوق\nالسعر: —"; scoreCard.Text = "مستكشف السوق\nالتوافق: —"; stateCard.Text = "مستكشف السوق\nبانتظار البيانات";
            overview.Text = "اختر رمز السهم واضغط تحليل السهم.";
            plan.Clear(); tradingRange.Clear(); waves.Clear(); changes.Text = changeText; history.Text = string.Join(Environment.NewLine, events);
            RenderAnswer();
            return;
        }
        priceCard.Text = "مستكشف السوق\nآخر سعر: " + F(snapshot.Last);
        scoreCard.Text = "مستكشف السوق\nتوافق: " + (analysis.Coverage == 0 ? "—" : analysis.Score.ToString("N0") + "/100") + " | تغطية: " + analysis.Coverage + "%";
        stateCard.Text = "مستكشف السوق\n" + (stale ? "بيانات سابقة — تعذر التحديث" : analysis.State);
        // Red wins whenever the data is stale or the score is below 45, even with low coverage.
        // Green needs both coverage and score of at least 70; everything else is amber.
        stateCard.ForeColor = stale || analysis.Score < 45 ? (darkTheme ? Color.FromArgb(255, 146, 163) : Color.Firebrick) : analysis.Coverage >= 70 && analysis.Score >= 70 ? (darkTheme ? Color.FromArgb(100, 224, 169) : Color.FromArgb(22, 112, 78)) : (darkTheme ? Color.FromArgb(245, 201, 119) : Color.FromArgb(142, 91, 19));
        foreach (Reason r in analysis.Reasons) evidence.Rows.Add(r.Name, r.Value, r.Points is decimal p ? p.ToString("0.#") + " / " + r.Weight : "مستبعد", r.Explanation);
        // The distance is a percentage of the last price, and the format string always shows an
        // explicit plus or minus sign.
        foreach (Level l in analysis.Levels) levels.Rows.Add(l.Name, F(l.Price), l.Price < snapshot.Last ? "أسفل السعر" : l.Price > snapshot.Last ? "أعلى السعر" : "عند السعر", ((l.Price - snapshot.Last) / snapshot.Last * 100).ToString("+0.00;-0.00;0.00") + "%");
        evidence.ClearSelection();
        levels.ClearSelection();
        UpdateReading(overview, Summary());
        UpdateReading(tradingRange, RangeReport());
        UpdateReading(waves, WaveReport());
        UpdateReading(plan, PlanText());
        UpdateReading(changes, changeText);
        UpdateReading(history, string.Join(Environment.NewLine, events));
        RenderAnswer();
    }
}
