/*
 * Builds the analysis readouts for one stock. It combines the current snapshot with historical
 * daily bars, then turns them into an entry screen or position guidance, breakout and wave chart
 * state, chart levels and alert text. ChartBars merges a live session bar into the history, and
 * most chart helpers take that merged, date-ordered list. Several helpers rerun DetectChartWave on
 * the same bars, so breakout, wave and target rules stay consistent. Reading text goes through
 * UpdateReading, which re-highlights cautionary sentences and negative numbers while keeping the
 * user's selection and scroll position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
#nullable enable
namespace MarketExplorerWinForms;
public partial class DigitalStockAnalysisForm : Form
{
    /// <summary>
    /// Win32 edit-control message codes, matching their names, sent to the RichTextBox handle to
    /// read and restore the first visible line.
    /// </summary>
    private const int EmGetFirstVisibleLine = 206, EmLineScroll = 182;

    /// <summary>
    /// Collects every unmet entry condition instead of stopping at the first, so the waiting
    /// verdict names all of them. The pass text appears only when the list stays empty.
    /// </summary>
    private string EntryAssessment()
    {
        if (snapshot == null || analysis == null) return "بانتظار البيانات.";
        if (stale) return "متوقف حتى نجاح التحديث.";
        var waits = new List<string>();
        if (analysis.Coverage < 70) waits.Add("تغطية البيانات أقل من 70%");
        // The pivot counts as unavailable whenever Positive gives no value for that snapshot
        // column.
        decimal? pivot = Positive(snapshot.N("artkaz_yster"));
        if (!pivot.HasValue) waits.Add("الارتكاز غير متاح");
        else if (snapshot.Last <= pivot.Value) waits.Add("السعر لم يتجاوز الارتكاز");
        decimal? flow = snapshot.N("CalculatedDailyFlow");
        if (!flow.HasValue) waits.Add("السيولة اليومية غير متاحة");
        else if (flow <= 0m) waits.Add("السيولة اليومية ليست موجبة");
        // Gated on coverage so that low coverage and a low score are not both reported for the
        // same underlying gap.
        if (analysis.Coverage >= 70 && analysis.Score < 70m) waits.Add("توافق الإشارات أقل من 70/100");
        // Reward is the distance to the nearest higher level, and risk is a 1.5% stop from the
        // current price. For example, last 100 with resistance 104 gives 4 / 1.5 = 2.67, which
        // passes. Resistance 102 gives 1.33, which fails. A resistance below the price gives a
        // negative ratio, which also fails.
        decimal? rewardRisk = analysis.Resistance != null ? (analysis.Resistance.Price - snapshot.Last) / (snapshot.Last * 0.015m) : null;
        if (!rewardRisk.HasValue) waits.Add("لا يوجد مستوى أعلى صالح لحساب العائد");
        else if (rewardRisk < 1.5m) waits.Add("العائد إلى أقرب مستوى أقل من 1.5 مرة المخاطرة");
        string verdict = waits.Count > 0 ? "انتظار: " + string.Join("؛ ", waits) + "." : "يجتاز الفرز الحسابي الأولي؛ تحقق من حركة السعر والسيولة على الشارت قبل اتخاذ القرار.";
        string ratio = rewardRisk.HasValue ? " عائد/مخاطرة من السعر الحالي: " + rewardRisk.Value.ToString("N2") + "." : "";
        return verdict + ratio + " هذا تقييم للسعر الحالي بوقف 1.5%، ولا يغير خطة دخولك المثبتة.";
    }

    /// <summary>
    /// The checks run in priority order: staleness, then ownership, then an established plan, then
    /// an observed stop. After that come the 1.5% stop test and coverage. Only a position that
    /// clears all of these gets the plan plus a score-band comment.
    /// </summary>
    private string Guidance()
    {
        if (stale) return "التوجيه متوقف حتى نجاح التحديث.";
        if (!own.Checked) return EntryAssessment();
        if (!fixedEntry.HasValue || !planEstablished) return "أدخل سعر شرائك لتفعيل متابعة المركز.";
        if (observedStop.HasValue) return PlanState();
        // A 1.5% stop under the fixed entry. For example, entry 200 puts the stop at 197.
        if (snapshot.Last <= fixedEntry.Value * 0.985m) return "السعر عند الوقف الحسابي أو دونه؛ راجع خطة الخروج.";
        if (analysis.Coverage < 70) return "المركز أعلى الوقف، لكن البيانات ناقصة لتقييم قوته؛ راجع أسباب التقييم.";
        return PlanState() + " " + (analysis.Score < 45m ? "الإشارات ضعيفة؛ راقب الحد السفلي والوقف." : analysis.Score < 70m ? "الإشارات متباينة؛ راقب تغير السيولة." : "الإشارات متوافقة إيجابيا في القراءة الحالية.");
    }

    private static void UpdateReading(RichTextBox box, string text)
    {
        // Skipping identical text avoids re-highlighting and moving the caret or scroll on every
        // refresh.
        if (box.Text == text) return;
        int selectionStart = box.SelectionStart, selectionLength = box.SelectionLength;
        int firstLine = box.IsHandleCreated ? SendReadingMessage(box.Handle, EmGetFirstVisibleLine, IntPtr.Zero, IntPtr.Zero).ToInt32() : 0;
        box.Text = text;
        ApplyReadingHighlights(box);
        // Clamps the old selection to the new text. For example, start 50, length 10 and a new
        // length of 55 select 50..55. A start past the end collapses to an empty selection at the
        // end.
        box.Select(Math.Min(selectionStart, box.TextLength), Math.Min(selectionLength, Math.Max(0, box.TextLength - selectionStart)));
        if (box.IsHandleCreated)
        {
            int currentLine = SendReadingMessage(box.Handle, EmGetFirstVisibleLine, IntPtr.Zero, IntPtr.Zero).ToInt32();
            // Assigning Text and highlighting move the view, so this scrolls vertically by the
            // difference to return to the line that was on top before.
            SendReadingMessage(box.Handle, EmLineScroll, IntPtr.Zero, new IntPtr(firstLine - currentLine));
        }
    }

    private static void ApplyReadingHighlights(RichTextBox box)
    {
        string text = box.Text;
        // Resets the whole text to the box's base colors and font first, so highlights from
        // earlier text do not linger.
        box.SelectAll();
        box.SelectionColor = box.ForeColor;
        box.SelectionBackColor = box.BackColor;
        box.SelectionFont = box.Font;
        bool dark = box.BackColor.GetBrightness() < 0.5f;
        var bold = new Font(box.Font, FontStyle.Bold); // يبقى حيا: RichTextBox في Mono يرسم بالخط نفسه لاحقا
        // Splits text into sentences at line breaks, '.', '!' and the Arabic question mark. A dot
        // followed by a digit stays inside the sentence, so decimals such as 1.5 do not cut it.
        foreach (Match sentence in Regex.Matches(text, "[^\\r\\n.!؟]+(?:\\.(?=\\d)[^\\r\\n.!؟]*)*"))
        {
            // Highlights a whole sentence only if it holds one of the listed cautionary words as a
            // separate word. The lookarounds act as word boundaries for letters, digits and
            // underscores.
            if (!Regex.IsMatch(sentence.Value, "(?<![\\p{L}\\p{N}_])(?:سالبة|سالب|سلبية|سلبي|السلبية|السلبي|مقاومة|المقاومة|مقاومات|المقاومات|ملاحظة|الملاحظة|ملاحظات|الملاحظات|تحذير|التحذير|تنبيه|انخفض|هبوطا|هابط|هابطة|ضعفا|ضعيفة|تعذر)(?![\\p{L}\\p{N}_])")) continue;
            box.Select(sentence.Index, sentence.Length);
            box.SelectionColor = dark ? Color.FromArgb(255, 158, 176) : Color.FromArgb(128, 24, 48);
            box.SelectionBackColor = dark ? Color.FromArgb(72, 40, 53) : Color.FromArgb(255, 243, 245);
            box.SelectionFont = bold;
        }
        // Matches numbers led by a hyphen or minus sign, with ASCII or Arabic separators and an
        // optional percent sign. The lookbehind skips signs glued to a preceding letter or digit,
        // such as the dash in 5-3.
        foreach (Match negative in Regex.Matches(text, "(?<![\\p{L}\\p{N}_])[-−]\\d+(?:[.,٫٬]\\d+)*(?:%)?"))
        {
            box.Select(negative.Index, negative.Length);
            box.SelectionColor = dark ? Color.FromArgb(255, 158, 176) : Color.FromArgb(128, 24, 48);
            box.SelectionFont = bold;
        }
    }

    private Control BuildDashboard()
    {
        // The outer grid keeps left-to-right order, so the wave chart sits left, the reading panel
        // in the middle and the breakout chart right. The reading panel itself is right-to-left.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, RightToLeft = RightToLeft.No, Margin = new Padding(0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        breakoutChart.Dock = waveChart.Dock = DockStyle.Fill;
        breakoutChart.Margin = waveChart.Margin = new Padding(4);
        var readingPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.White, Margin = new Padding(6, 4, 6, 4), Padding = new Padding(10), RightToLeft = RightToLeft.Yes };
        readingPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Fixed 76-pixel header row for the summary and expand button; the session comparison
        // fills the rest.
        readingPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 76f));
        readingPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        chartSummary.Dock = DockStyle.Fill;
        chartSummary.TextAlign = ContentAlignment.MiddleRight;
        chartSummary.BackColor = Color.FromArgb(232, 242, 251);
        chartSummary.Padding = new Padding(8);
        chartSummary.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
        sessionComparison.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
        sessionComparison.WordWrap = true;
        sessionComparison.ScrollBars = RichTextBoxScrollBars.Vertical;
        sessionComparison.RightToLeft = RightToLeft.Yes;
        sessionComparison.Dock = DockStyle.Fill;
        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, RightToLeft = RightToLeft.Yes, Margin = new Padding(0) };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var expand = Button("تكبير التحليل", (_, _) => OpenExpandedAnalysis());
        expand.Anchor = AnchorStyles.None;
        header.Controls.Add(expand, 0, 0);
        header.Controls.Add(chartSummary, 1, 0);
        sessionComparison.DoubleClick += (_, _) => OpenExpandedAnalysis();
        readingPanel.Controls.Add(header, 0, 0);
        readingPanel.Controls.Add(sessionComparison, 0, 1);
        layout.Controls.Add(waveChart, 0, 0);
        layout.Controls.Add(readingPanel, 1, 0);
        layout.Controls.Add(breakoutChart, 2, 0);
        return layout;
    }

    private void OpenExpandedAnalysis()
    {
        // Modal window disposed by the using declaration once ShowDialog returns.
        using var window = new Form
        {
            Text = "التحليل المكبّر — " + title.Text,
            Size = new Size(1000, 760),
            MinimumSize = new Size(640, 440),
            StartPosition = FormStartPosition.CenterParent,
            RightToLeft = RightToLeft.Yes,
            RightToLeftLayout = true,
            BackColor = surfaceColor,
            ForeColor = ink,
            ShowInTaskbar = false,
            MinimizeBox = false,
            Padding = new Padding(14),
            AutoScaleMode = AutoScaleMode.Dpi
        };
        var enlarged = Box();
        enlarged.Font = new Font("Segoe UI", 13f, FontStyle.Regular);
        enlarged.BackColor = surfaceColor;
        enlarged.ForeColor = ink;
        enlarged.WordWrap = true;
        enlarged.ScrollBars = RichTextBoxScrollBars.Vertical;
        var close = Button("إغلاق", (_, _) => window.Close());
        // With CancelButton set below, Escape also closes the window.
        close.DialogResult = DialogResult.Cancel;
        close.Dock = DockStyle.Bottom;
        close.BackColor = surfaceColor;
        close.ForeColor = ink;
        window.Controls.Add(enlarged);
        window.Controls.Add(close);
        window.CancelButton = close;
        // Mirrors the summary and session comparison into the enlarged box, and reruns on each
        // TextChanged so the open window follows live updates.
        EventHandler refresh = (_, _) =>
        {
            if (!enlarged.IsDisposed) UpdateReading(enlarged, chartSummary.Text + "\n\n" + sessionComparison.Text);
        };
        refresh(this, EventArgs.Empty);
        sessionComparison.TextChanged += refresh;
        chartSummary.TextChanged += refresh;
        try
        {
            window.ShowDialog(this);
        }
        finally
        {
            // Detaching in finally stops the form's controls from keeping this handler and its
            // disposed box after the dialog closes.
            sessionComparison.TextChanged -= refresh;
            chartSummary.TextChanged -= refresh;
        }
    }

    private static decimal? ReadVolume(Snapshot row)
    {
        // Uses the first volume column that has a value. A negative or missing volume yields null,
        // because the lifted comparison is false for null.
        decimal? volume = row.N(VolumeColumn) ?? row.N("Volume_1") ?? row.N("TotalVolume") ?? row.N("حجم التداول");
        return volume >= 0m ? volume : null;
    }

    private List<HistoricalBar> ChartBars()
    {
        var bars = historical == null ? new List<HistoricalBar>() : historical.Bars.ToList();
        // Appends the snapshot as a live bar only when its date is new and later than the final
        // historical bar.
        if (snapshot != null && snapshot.TryDate("go1m_1", out DateTime date))
        {
            date = date.Date;
            if (!bars.Any(x => x.Date == date) && (bars.Count == 0 || date > bars[bars.Count - 1].Date))
            {
                decimal? open = snapshot.N("OPEN_Price");
                decimal? high = snapshot.N("HIGH");
                decimal? low = snapshot.N("LOW");
                decimal last = snapshot.Last;
                // Lifted comparisons are false when any value is null, so a missing open, high or
                // low drops the live bar. Inconsistent OHLC values are dropped the same way.
                if (open > 0m && low > 0m && high >= open && high >= last && low <= open && low <= last && last > 0m)
                    bars.Add(new HistoricalBar { Date = date, Open = open.Value, High = high.Value, Low = low.Value, Close = last, Volume = ReadVolume(snapshot), Liquidity = snapshot.N("CalculatedDailyFlow"), Live = true, Valid = true });
            }
        }
        return bars.OrderBy(x => x.Date).ToList();
    }

    /// <summary>
    /// Highest high of the 19 bars before index, excluding the bar itself. For example, index 19
    /// uses bars 0..18. It returns null when fewer than 19 earlier bars exist.
    /// </summary>
    private static decimal? BreakoutLevel(List<HistoricalBar> bars, int index) =>
        index >= 19 ? bars.Skip(index - 19).Take(19).Max(x => x.High) : null;

    private static string BreakoutState(List<HistoricalBar> bars)
    {
        // Twenty bars guarantee that the level below is non-null.
        if (bars.Count < 20) return "الاختراق: يلزم 20 جلسة صالحة";
        var last = bars[bars.Count - 1];
        decimal level = BreakoutLevel(bars, bars.Count - 1).Value;
        // A close above the level counts as a breakout, pending the close if the bar is live. A
        // high above with a close not above means it pierced then fell back.
        string state = last.Close > level ? (last.Live ? "تجاوز جارٍ — ينتظر الإغلاق" : "إغلاق أعلى المقاومة") : last.High > level ? "تجاوز ثم عاد دون المقاومة" : last.Close == level ? "عند المقاومة" : "لا يوجد اختراق";
        return state + " | المقاومة " + F(level);
    }

    private static List<WavePivot> DisplayPivots(List<HistoricalBar> bars) =>
        WavePivots(bars.Where(x => !x.Live).ToList());

    private static ChartWave DetectChartWave(List<HistoricalBar> bars)
    {
        var result = new ChartWave { Text = "لا يوجد ترقيم موجي واضح في البيانات المتاحة" };
        var pivots = DisplayPivots(bars);
        // Tries the longest recent pivot run first, six pivots (five waves) down to three (two
        // waves), and keeps the first that MatchesImpulse accepts.
        for (int count = Math.Min(6, pivots.Count); count >= 3; count--)
        {
            var points = pivots.Skip(pivots.Count - count).ToList();
            if (!MatchesImpulse(points)) continue;
            result.Points = points;
            // The wave counts as upward when its first pivot is not a high.
            result.Up = !points[0].High;
            int waves = count - 1;
            result.Boundary = waves switch
            {
                2 => points[2].Price,
                3 => points[1].Price,
                _ => points[4].Price
            };
            // Any later bar, the live one included, reaching the boundary invalidates the count:
            // lows for an up wave, highs for a down wave.
            result.Invalid = bars.Skip(points[points.Count - 1].Index + 1).Any(x => result.Up ? x.Low <= result.Boundary : x.High >= result.Boundary);
            string direction = result.Up ? "صاعدة" : "هابطة";
            result.Text = "موجة " + direction + " محتملة | ترقيم 0–" + waves;
            if (waves == 5) result.Text += " | الخامسة مرشحة للاكتمال";
            else result.Text += result.Invalid ? " | تجاوز حد الإبطال" : " | متابعة الاستمرار";
            // Marks the count as old once more than 30 bars follow its last pivot.
            if (bars.Count - 1 - points[points.Count - 1].Index > 30) result.Text += " | آخر نقطة قديمة";
            return result;
        }
        return result;
    }

    private static string WaveState(List<HistoricalBar> bars) => DetectChartWave(bars).Text;

    private static int ChartStart(List<HistoricalBar> bars)
    {
        // Shows the last 60 bars, extended back to six bars before the wave's first pivot. For
        // example, with 200 bars and the wave starting at 120, the start moves from 140 to 114.
        int start = Math.Max(0, bars.Count - 60);
        var wave = DetectChartWave(bars);
        if (wave.Points.Count > 0) start = Math.Min(start, Math.Max(0, wave.Points[0].Index - 6));
        return start;
    }

    private static List<ChartLevel> ChartLevels(List<HistoricalBar> bars, bool withTargets)
    {
        var levels = new List<ChartLevel>();
        if (bars.Count < 2) return levels;
        var previous = bars[bars.Count - 2];
        // Classic floor pivots from the second-to-last bar. For example, H 110, L 100, C 105 gives
        // P 105 and R1/R2/R3 110/115/120. It also gives S1/S2/S3 100/95/90.
        decimal pivot = (previous.High + previous.Low + previous.Close) / 3m;
        decimal range = previous.High - previous.Low;
        string[] names = { "R3", "R2", "R1", "P", "S1", "S2", "S3" };
        decimal[] prices = { previous.High + 2m * (pivot - previous.Low), pivot + range, 2m * pivot - previous.Low, pivot, 2m * pivot - previous.High, pivot - range, previous.Low - 2m * (previous.High - pivot) };
        // Non-positive levels are dropped; the three resistances are red, the pivot gray and the
        // supports blue.
        for (int i = 0; i < names.Length; i++)
            if (prices[i] > 0m) levels.Add(new ChartLevel { Name = names[i], Price = prices[i], Color = i < 3 ? Color.FromArgb(155, 52, 65) : i == 3 ? Color.SlateGray : Color.FromArgb(21, 101, 145) });
        decimal? breakout = BreakoutLevel(bars, bars.Count - 1);
        if (breakout.HasValue) levels.Add(new ChartLevel { Name = "BR", Price = breakout.Value, Color = Color.DarkOrange });
        var wave = DetectChartWave(bars);
        // Targets are projected only for a valid, recent two-wave count with exactly three points.
        if (withTargets && wave.Points.Count == 3 && !wave.Invalid && bars.Count - 1 - wave.Points[wave.Points.Count - 1].Index <= 30)
        {
            decimal leg = Math.Abs(wave.Points[1].Price - wave.Points[0].Price);
            decimal direction = wave.Up ? 1m : -1m;
            for (int t = 0; t < 2; t++)
            {
                // Projects the first leg from the third point at 1x and 1.618x. For example, 10,
                // 14, 12 upward gives T1 16 and T2 18.472. Each target is kept only while it still
                // lies beyond the last close in the wave's direction.
                decimal target = wave.Points[2].Price + direction * leg * (t == 0 ? 1m : 1.618m);
                if (target > 0m && direction * (target - bars[bars.Count - 1].Close) > 0m)
                    levels.Add(new ChartLevel { Name = "T" + (t + 1), Price = target, Color = Color.SeaGreen });
            }
        }
        return levels;
    }

    private static string AttentionText(List<HistoricalBar> bars)
    {
        if (bars.Count < 2) return "بانتظار جلسات كافية للتنبيهات";
        var last = bars[bars.Count - 1];
        var previous = bars[bars.Count - 2];
        var notes = new List<string>();
        decimal? breakout = BreakoutLevel(bars, bars.Count - 1);
        if (breakout.HasValue)
        {
            if (last.Close > breakout) notes.Add(last.Live ? "تجاوز المقاومة الآن — ينتظر الإغلاق" : "إغلاق أعلى مقاومة 19 جلسة");
            else if (last.High > breakout) notes.Add("تنبيه: تجاوز المقاومة ثم عاد أسفلها");
            else if ((breakout.Value - last.Close) / last.Close <= 0.005m) notes.Add("قريب من الاختراق: أقل من 0.5% للمقاومة");
        }
        // Lowest low of up to 19 bars before the last one. For example, 25 bars take bars 5..23,
        // and 20 or fewer take every earlier bar.
        decimal priorLow = bars.Take(bars.Count - 1).Skip(Math.Max(0, bars.Count - 20)).Min(x => x.Low);
        if (last.Close < priorLow) notes.Add("تنبيه: السعر أسفل أدنى الجلسات السابقة");
        // Flags volume at least double the previous session's. A missing or zero previous volume
        // skips the check.
        if (last.Volume.HasValue && previous.Volume > 0m && last.Volume.Value >= previous.Volume.Value * 2m)
            notes.Add("حجم لافت: " + (last.Volume.Value / previous.Volume.Value).ToString("0.0") + " مرة الجلسة السابقة");
        var wave = DetectChartWave(bars);
        if (wave.Points.Count > 0 && wave.Invalid) notes.Add("السيناريو الموجي تجاوز حد الإبطال");
        return notes.Count > 0 ? string.Join("\n", notes) : "لا يوجد تنبيه جديد من شروط الاختراق والحجم والكسر";
    }
}
