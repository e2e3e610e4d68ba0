/*
 * Scans session history from the market data API for closes that cross square-based angle levels,
 * and fills the form's target and breakout displays for the loaded price. ScanRecentAngles fetches
 * the history and keeps the newest sessionCount sessions. For each symbol it compares each
 * session's close with the previous one against levels from CalculateAngleLevels and adds one
 * result row per crossed level, finished by UpdateProfitZone. UpdateDirectionalTargets reads form
 * state (price, profitLevels, sessionClose, priorSessionClose) to write the target labels, add
 * grid rows through AddLevel and toggle label rows through SetTargetRowsVisible.
 */
using System.Data;
using System.Globalization;
using System.Net.Http;
using MarketExplorerWinForms.Services;
using ClosedXML.Excel;

namespace MarketExplorerWinForms;

public partial class GA
{
    /// <summary>
    /// Builds one row per level crossing found in the allowed session window, with up to three next
    /// targets and, for upside crossings, a nearest profit level and zone.
    /// </summary>
    private static DataTable ScanRecentAngles(DateTime asOf, int sessionCount, bool includeLive, bool autoScale, decimal manualScale, int size, bool fitSize)
    {
        // Columns are added by type in four passes (text, DateTime, decimal, bool), so every new
        // column must go into the pass matching the values written later.
        var dt = new DataTable();
        foreach (var text in new[] { "الرمز", "الشركة", "الاتجاه", "قراءة الإشارة", "حالة آخر قراءة", "هدف 1", "هدف 2", "هدف 3", "منطقة الجني القريبة", "سبب مستوى الجني", "حالة الجني" }) dt.Columns.Add(text);
        foreach (var text in new[] { "تاريخ الإشارة", "الجلسة السابقة", "تاريخ آخر قراءة" }) dt.Columns.Add(text, typeof(DateTime));
        foreach (var text in new[] { "الزاوية", "مستوى التجاوز", "الإغلاق السابق", "سعر الإشارة", "آخر قراءة", "الابتعاد %", "الوحدة", "حجم المربع", "مستوى الجني", "المسافة للجني %" }) dt.Columns.Add(text, typeof(decimal));
        dt.Columns.Add("قراءة حديثة", typeof(bool));
        // Blocks on the async API call; the query carries the as-of date and whether live,
        // non-final readings are included.
        var history = MarketDataApi.ReadTableAsync("api/gann/scan?date=" + asOf.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "&includeLive=" + (includeLive ? "true" : "false")).GetAwaiter().GetResult();
        try
        {
            // An empty or missing history returns the empty table with only a summary; the finally
            // block still runs for this early return.
            if (history is null || history.Rows.Count == 0) { dt.ExtendedProperties["Summary"] = "لا توجد بيانات جلسات ضمن 120 يومًا حتى التاريخ المختار."; return dt; }
            var asOfDate = asOf.Date;
            // Distinct session dates across all symbols up to the as-of date, newest first, so
            // sessions[0] is the latest session anywhere in the data.
            var sessions = history.Rows.Cast<DataRow>().Where(r => !r.IsNull("SessionDate") && Convert.ToDateTime(r["SessionDate"]).Date <= asOfDate).Select(r => Convert.ToDateTime(r["SessionDate"]).Date).Distinct().OrderByDescending(d => d).ToList();
            // The window is shared by all symbols: the newest sessionCount dates, or none when
            // sessionCount is zero.
            var allowedSessions = new HashSet<DateTime>(sessions.Take(sessionCount));
            // Angle matrices depend only on the square size, so one matrix per size is reused
            // across symbols.
            var angleCache = new Dictionary<int, int[,]>();
            var excludedDuplicates = 0;
            foreach (var group in history.Rows.Cast<DataRow>().GroupBy(r => Convert.ToString(r["ID"])))
            {
                var rows = group.Where(r => !r.IsNull("SessionDate") && Convert.ToDateTime(r["SessionDate"]).Date <= asOfDate).OrderBy(r => Convert.ToDateTime(r["SessionDate"])).ToList();
                if (rows.Count == 0) continue;
                // A symbol with two rows on the same date is dropped entirely and only counted for
                // the summary.
                if (rows.GroupBy(r => Convert.ToDateTime(r["SessionDate"]).Date).Any(g => g.Count() > 1)) { excludedDuplicates++; continue; }
                // The symbol's last close feeds the state, distance and recent-reading columns; if
                // it is null the check below skips every session of the symbol.
                var latest = SessionValue(rows.Last(), "LAST");
                // Starts at 1 because each signal needs the previous row; that previous row may
                // itself fall outside the allowed window.
                for (var i = 1; i < rows.Count; i++)
                {
                    var row = rows[i];
                    var previousRow = rows[i - 1];
                    var sessionDate = Convert.ToDateTime(row["SessionDate"]).Date;
                    if (!allowedSessions.Contains(sessionDate)) continue;
                    var signalClose = SessionValue(row, "LAST");
                    var priorClose = SessionValue(previousRow, "LAST");
                    if (signalClose is null || priorClose is null || latest is null) continue;
                    ResolvePriceSquare(signalClose.Value, autoScale, manualScale, fitSize, size, out var resolvedPrice, out var resolvedSize);
                    // The close must lie inside the square's price range, unit to size² × unit;
                    // for example unit 10 and size 9 accept 10 to 810.
                    if (signalClose.Value < resolvedPrice || signalClose.Value > resolvedSize * resolvedSize * resolvedPrice) continue;
                    if (!angleCache.TryGetValue(resolvedSize, out var m)) angleCache[resolvedSize] = m = CreateAngleMatrix(resolvedSize);
                    // Ascending order lets the next targets be read as neighbouring levels in
                    // either direction.
                    var squareLevels = CalculateAngleLevels(m, resolvedPrice).OrderBy(p => p.Price).ToList();
                    foreach (var level in squareLevels)
                    {
                        // The prior close may sit exactly on the level, but the signal close must
                        // end strictly past it; prior 100, level 100, signal 101 is an upside
                        // crossing. A session crossing several levels yields one row per level.
                        var upsideTouch = priorClose.Value <= level.Price && signalClose.Value > level.Price;
                        var downsideTouch = priorClose.Value >= level.Price && signalClose.Value < level.Price;
                        if (!upsideTouch && !downsideTouch) continue;
                        // Up to three levels beyond the crossed one in the crossing's direction:
                        // ascending for upside, descending for downside.
                        var nextTargets = (upsideTouch
                            ? squareLevels.Where(p => p.Price > level.Price).OrderBy(p => p.Price)
                            : squareLevels.Where(p => p.Price < level.Price).OrderByDescending(p => p.Price)).Take(3).ToList();
                        var target = dt.NewRow();
                        target["الرمز"] = group.Key;
                        target["الشركة"] = group.Key == "9999" ? "المؤشر العام — تاسي" : Convert.ToString(row["NAME"]);
                        target["الاتجاه"] = upsideTouch ? "صعود" : "هبوط";
                        target["قراءة الإشارة"] = Convert.ToBoolean(row["IsLive"]) ? "لحظية غير نهائية" : "إغلاق مؤرشف";
                        target["حالة آخر قراءة"] = (upsideTouch ? latest.Value > level.Price : latest.Value < level.Price) ? "ما زال في اتجاه التجاوز" : "عاد إلى المستوى أو خلفه";
                        target["تاريخ الإشارة"] = sessionDate;
                        target["الجلسة السابقة"] = Convert.ToDateTime(previousRow["SessionDate"]);
                        target["تاريخ آخر قراءة"] = Convert.ToDateTime(rows.Last()["SessionDate"]);
                        target["الزاوية"] = level.Angle;
                        target["مستوى التجاوز"] = level.Price;
                        target["الإغلاق السابق"] = priorClose.Value;
                        target["سعر الإشارة"] = signalClose.Value;
                        target["آخر قراءة"] = latest.Value;
                        // Signed distance of the last reading from the crossed level; level 100
                        // and latest 103 give 3.
                        target["الابتعاد %"] = (latest.Value - level.Price) / level.Price * 100m;
                        // Marks symbols whose own last session is the newest session in the whole
                        // history.
                        target["قراءة حديثة"] = sessions.Count > 0 && Convert.ToDateTime(rows.Last()["SessionDate"]).Date == sessions[0];
                        target["الوحدة"] = resolvedPrice;
                        target["حجم المربع"] = resolvedSize;
                        // Slots with no level left show the out-of-square text; targets the last
                        // reading has already reached get a suffix.
                        for (var t = 0; t < 3; t++) target["هدف " + (t + 1)] = t >= nextTargets.Count ? "خارج المربع" : AnglePrice(nextTargets[t]) + ((upsideTouch ? latest.Value >= nextTargets[t].Price : latest.Value <= nextTargets[t].Price) ? " — تجاوزته آخر قراءة" : "");
                        if (upsideTouch)
                        {
                            // The initial profit level is the first square level above the last
                            // reading, labelled with its angle.
                            var profitGate = squareLevels.FirstOrDefault(p => p.Price > latest.Value);
                            decimal? historical = profitGate?.Price;
                            var historicalReason = profitGate is null ? "" : $"زاوية {profitGate.Angle}°";
                            if (row.Table.Columns.Contains("HIGH"))
                            {
                                // Looks for interior HIGH peaks above the last reading that are at
                                // least as high as both neighbours and not equal to both.
                                for (var peakIndex = 1; peakIndex < rows.Count - 1; peakIndex++)
                                {
                                    var peak = SessionValue(rows[peakIndex], "HIGH");
                                    var before = SessionValue(rows[peakIndex - 1], "HIGH");
                                    var after = SessionValue(rows[peakIndex + 1], "HIGH");
                                    if (peak is null || before is null || after is null || peak <= latest || peak < before || peak < after || (peak == before && peak == after)) continue;
                                    // A peak is dropped if any later HIGH exceeds it; a null later
                                    // HIGH counts as zero here.
                                    var laterPeak = rows.Skip(peakIndex + 1).Any(r => SessionValue(r, "HIGH").GetValueOrDefault() > peak.Value);
                                    if (laterPeak) continue;
                                    // The lowest qualifying peak replaces the square level; a peak
                                    // equal to the current level only appends the peak reason
                                    // once.
                                    if (historical is null || peak < historical) { historical = peak; historicalReason = "قمة تاريخية " + Convert.ToDateTime(rows[peakIndex]["SessionDate"]).ToString("yyyy/MM/dd"); }
                                    else if (peak == historical && !historicalReason.Contains("قمة")) historicalReason += " + قمة تاريخية";
                                }
                            }
                            if (historical is not null) { target["مستوى الجني"] = historical.Value; target["سبب مستوى الجني"] = historicalReason; }
                        }
                        // Applies a 0.5% margin below the profit level to form the zone.
                        UpdateProfitZone(target, .5m);
                        dt.Rows.Add(target);
                    }
                }
            }
            dt.DefaultView.Sort = "[تاريخ الإشارة] DESC, [الرمز] ASC";
            // ToTable returns a new table in the sorted order, which is why the summary is set
            // afterwards on the returned table.
            dt = dt.DefaultView.ToTable();
            dt.ExtendedProperties["Summary"] = "التجاوزات: " + dt.Rows.Count + " | آخر " + allowedSessions.Count + " جلسات متاحة حتى " + (allowedSessions.Count > 0 ? allowedSessions.Max().ToString("yyyy/MM/dd") : asOfDate.ToString("yyyy/MM/dd")) + " | رموز مستبعدة لتكرار السجلات: " + excludedDuplicates;
            return dt;
        }
        finally { history?.Dispose(); }
    }

    /// <summary>
    /// Only upside rows with a profit level get a zone; others get the unavailable texts and an
    /// empty distance.
    /// </summary>
    private static void UpdateProfitZone(DataRow row, decimal marginPercent)
    {
        row["المسافة للجني %"] = DBNull.Value;
        if (row.IsNull("مستوى الجني") || Convert.ToString(row["الاتجاه"]) != "صعود") { row["منطقة الجني القريبة"] = "غير متاحة"; row["حالة الجني"] = "لا توجد مقاومة علوية متاحة"; return; }
        var latest = Convert.ToDecimal(row["آخر قراءة"]);
        var gate = Convert.ToDecimal(row["مستوى الجني"]);
        // Zone lower bound; a level of 200 with margin 0.5 gives 199, shown as "199 – 200".
        var zone = gate * (1 - marginPercent / 100m);
        row["منطقة الجني القريبة"] = F(zone) + " – " + F(gate);
        // Percent still to climb to the zone, clamped at zero once inside; latest 190 against zone
        // 199 gives about 4.74.
        row["المسافة للجني %"] = Math.Max(0m, (zone - latest) / latest * 100m);
        row["حالة الجني"] = latest >= zone ? "داخل منطقة الجني" : "قبل منطقة الجني";
    }

    private static string AnglePrice(ProfitLevel level) => F(level.Price) + " (" + level.Angle + "°)";

    /// <summary>
    /// Hidden target labels collapse their layout rows to zero height; shown ones get 30.
    /// </summary>
    private void SetTargetRowsVisible(bool showUp, bool showDown)
    {
        upsideTargets.Visible = showUp;
        downsideTargets.Visible = showDown;
        if (upsideTargets.Parent is TableLayoutPanel target)
        {
            target.RowStyles[1].Height = showUp ? 30 : 0;
            target.RowStyles[2].Height = showDown ? 30 : 0;
            if (target.Parent is TableLayoutPanel parent) parent.RowStyles[2].Height = 0;
            target.Visible = false;
        }
    }

    private void UpdateDirectionalTargets(bool covered)
    {
        // Resets both rows to visible before the texts are recomputed.
        SetTargetRowsVisible(true, true);
        // Each fixed profit angle gets a card with its displayed price, or the out-of-range text
        // when that angle has no level.
        for (var i = 0; i < ProfitAngles.Length; i++)
        {
            var level = displayedProfitLevels.FirstOrDefault(p => p.Angle == ProfitAngles[i]);
            angleTargetCards[i].Text = ProfitAngles[i] + "° | " + (level is null ? "خارج النطاق" : F(level.Price));
        }
        // When the price is not covered by the square, only placeholder texts are set and no grid
        // rows are added.
        if (!covered)
        {
            upsideTargets.Text = "أهداف الصعود: غير متاحة خارج نطاق المربع";
            downsideTargets.Text = "أهداف الهبوط: غير متاحة خارج نطاق المربع";
            breakoutStatus.Text = "عدّل المقياس لاحتواء السعر أولًا.";
            targetReport = breakoutStatus.Text;
            return;
        }
        // Levels are de-duplicated by price, keeping the first angle seen, then sorted ascending.
        var allLevels = profitLevels.GroupBy(p => p.Price).Select(g => g.First()).OrderBy(p => p.Price).ToList();
        // Breakouts need both the current and prior closes and the prior date; otherwise both
        // breakout lists stay empty.
        var canShowBreakout = sessionClose.HasValue && priorSessionClose.HasValue && priorSessionDate.HasValue;
        var upBreakouts = canShowBreakout ? allLevels.Where(p => priorSessionClose!.Value <= p.Price && sessionClose!.Value > p.Price).ToList() : new List<ProfitLevel>();
        var downBreakouts = canShowBreakout ? allLevels.Where(p => priorSessionClose!.Value >= p.Price && sessionClose!.Value < p.Price).OrderByDescending(p => p.Price).ToList() : new List<ProfitLevel>();
        // Each direction's label is shown only if the opposite direction has no breakout; with no
        // breakouts both show.
        var showUp = downBreakouts.Count == 0;
        var showDown = upBreakouts.Count == 0;
        // Floor is the highest level at or below the price and ceiling the lowest above it; with
        // levels 90,100,110,120 and price 95 they are 90 and 100.
        var floor = allLevels.LastOrDefault(p => p.Price <= price);
        var ceiling = allLevels.FirstOrDefault(p => p.Price > price);
        // Upside targets start above the price, or above the ceiling when no floor exists; price
        // 85 with levels 90..130 gives 100, 110, 120.
        var up = allLevels.Where(p => p.Price > (floor is null && ceiling is not null ? ceiling.Price : price)).Take(3).ToList();
        // The downside gate is the floor only when the price sits exactly on it, otherwise the
        // ceiling, falling back to the floor; price 95 gets gate 100 and downside target 90.
        var downGate = floor?.Price == price ? floor : (ceiling ?? floor);
        var down = downGate is null ? new List<ProfitLevel>() : allLevels.Where(p => p.Price < Math.Min(price, downGate.Price)).OrderByDescending(p => p.Price).Take(3).ToList();
        upsideTargets.Text = floor is not null ? "صعود بشرط البقاء فوق " + AnglePrice(floor) + " | الأهداف: " + (up.Count == 0 ? "لا مستوى تالٍ ضمن المربع" : string.Join(" ثم ", up.Select(AnglePrice))) : ceiling is null ? "أهداف الصعود غير متاحة" : "صعود بعد تجاوز " + AnglePrice(ceiling) + " | الأهداف: " + (up.Count == 0 ? "لا مستوى تالٍ ضمن المربع" : string.Join(" ثم ", up.Select(AnglePrice)));
        downsideTargets.Text = downGate is null ? "لا مستوى أدنى ضمن المربع" : (price < downGate.Price ? "هبوط بشرط البقاء دون " : "هبوط بشرط كسر ") + AnglePrice(downGate) + " | الأهداف: " + (down.Count == 0 ? "لا مستوى أدنى ضمن المربع" : string.Join(" ثم ", down.Select(AnglePrice)));
        // Actual breakouts override the conditional texts; the up list is ascending and the down
        // list descending, so Last is the furthest level crossed.
        if (upBreakouts.Count > 0) upsideTargets.Text = "تجاوز صاعد فوق " + AnglePrice(upBreakouts.Last()) + " | أهداف الصعود: " + (up.Count == 0 ? "لا مستوى تالٍ ضمن المربع" : string.Join(" ثم ", up.Select(AnglePrice)));
        if (downBreakouts.Count > 0) downsideTargets.Text = "كسر هابط دون " + AnglePrice(downBreakouts.Last()) + " | أهداف الهبوط: " + (down.Count == 0 ? "لا مستوى أدنى ضمن المربع" : string.Join(" ثم ", down.Select(AnglePrice)));
        if (!showUp) upsideTargets.Text = "";
        if (!showDown) downsideTargets.Text = "";
        SetTargetRowsVisible(showUp, showDown);
        if (showUp) for (var i = 0; i < up.Count; i++) AddLevel("هدف صعود " + (i + 1) + " | " + up[i].Angle + "°", up[i].Price, Color.Honeydew);
        if (showDown) for (var i = 0; i < down.Count; i++) AddLevel("هدف بعد الكسر " + (i + 1) + " | " + down[i].Angle + "°", down[i].Price, Color.MistyRose);
        var basis = "الأهداف حسب " + loadedPriceName + " " + F(price) + ". ";
        // Without a full prior close reading the output is only the conditional scenario, with no
        // breakout rows.
        if (!sessionClose.HasValue || !priorSessionClose.HasValue || !priorSessionDate.HasValue) breakoutStatus.Text = basis + "لا تتوفر قراءة إغلاق سابقة لإثبات التجاوز؛ المعروض سيناريو مشروط.";
        else
        {
            var breakoutStatusText = upBreakouts.Count > 0 ? "تجاوز صاعد: " + string.Join("، ", upBreakouts.Select(AnglePrice)) : downBreakouts.Count > 0 ? "كسر هابط: " + string.Join("، ", downBreakouts.Select(AnglePrice)) : "لا يوجد تجاوز أو كسر جديد مقارنة بالإغلاق السابق المتاح";
            breakoutStatus.Text = basis + breakoutStatusText + "\r\n" + (archivedPrice ? "الإغلاق " : "آخر سعر (غير نهائي) ") + F(sessionClose.Value) + " مقابل " + F(priorSessionClose.Value) + " بتاريخ " + priorSessionDate.Value.ToString("yyyy/MM/dd");
            // Each breakout adds a highlighted grid row and a tooltip naming the next level in its
            // direction.
            foreach (var level in upBreakouts.Concat(downBreakouts))
            {
                var upChange = upBreakouts.Contains(level);
                var next = upChange
                    ? allLevels.FirstOrDefault(p => p.Price > level.Price)
                    : allLevels.LastOrDefault(p => p.Price < level.Price);
                AddLevel((upChange ? "تجاوز صاعد " : "كسر هابط ") + level.Angle + "°", level.Price, upChange ? Color.LightGreen : Color.LightCoral);
                var reading = (upChange ? "بعد التجاوز " : "بعد الكسر ") + AnglePrice(level) + " | التالي: " + (next is null ? "خارج المربع" : AnglePrice(next) + ((upChange ? sessionClose!.Value >= next.Price : sessionClose!.Value <= next.Price) ? " — تجاوزه الإغلاق/آخر سعر بالفعل" : " — هدف مشروط"));
                // Relies on AddLevel having just appended the row, so the last grid row is the
                // breakout's own row.
                for (var c = 0; c < levelsGrid.Rows[^1].Cells.Count; c++) levelsGrid.Rows[^1].Cells[c].ToolTipText = reading;
            }
        }
        // The report joins the non-blank label texts and appends a fixed caution line.
        targetReport = string.Join("\r\n", new[] { upsideTargets.Text, downsideTargets.Text, breakoutStatus.Text }.Where(t => !string.IsNullOrWhiteSpace(t))) + "\r\n" + "الأهداف مرتبة بالسعر وليست توقعًا مضمونًا؛ أعلى الجلسة لا يثبت استمرار الاختراق.";
        tips.SetToolTip(upsideTargets, upsideTargets.Text);
        tips.SetToolTip(downsideTargets, downsideTargets.Text);
        tips.SetToolTip(breakoutStatus, targetReport);
    }
}
