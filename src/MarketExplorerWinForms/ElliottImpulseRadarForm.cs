/*
 * Scans each symbol's candle history for a rule-based Elliott impulse count and shows the results
 * in a filterable grid, a candle chart and a details line. Scan fetches candles for the chosen
 * frame and runs Read on a worker thread, which builds bar arrays and calls Detect for each
 * symbol; Render then fills the grid, and Selected passes the current row to the chart. A separate
 * quote read every 5 seconds replaces live prices and today's daily candle, which are only
 * displayed and never reach Detect. The busy and quoteBusy flags stop each fetch from overlapping
 * itself, and the life token ends all work once the form closes.
 */
using MarketExplorerWinForms.Services;
using System.Data;
using System.Globalization;
namespace MarketExplorerWinForms;
public class ElliottImpulseRadarForm : Form
{
    static readonly Color Bg = Color.FromArgb(18, 25, 36), Surface = Color.FromArgb(35, 49, 65), Up = Color.MediumAquamarine, Down = Color.Salmon;
    /// <summary>
    /// Cancelled on FormClosed. It is passed to every fetch and to the worker, and checked after
    /// each await so that no result is applied to a closed form.
    /// </summary>
    readonly CancellationTokenSource life = new();
    readonly System.Windows.Forms.Timer timer = new() { Interval = 30000 };
    readonly System.Windows.Forms.Timer clock = new() { Interval = 5000 };
    readonly ComboBox frame = new() { Width = 110, DropDownStyle = ComboBoxStyle.DropDownList }, filter = new() { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox search = new() { Width = 170, PlaceholderText = "الرمز أو الاسم" };
    /// <summary>
    /// swing is the structure pivot half-width n and depth the wave-point confirmation half-width
    /// d; Scan refuses to run when depth exceeds swing.
    /// </summary>
    readonly NumericUpDown swing = new() { Minimum = 3, Maximum = 50, Value = 10, Width = 55 }, depth = new() { Minimum = 1, Maximum = 50, Value = 5, Width = 55 };
    readonly Button refresh = new() { Text = "تحديث", AutoSize = true };
    readonly Label status = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight }, details = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new(8) };
    readonly DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, EnableHeadersVisualStyles = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    readonly WaveChart chart = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Keyed by symbol ID and replaced as a whole on each successful quote read; a name here
    /// overrides the scanned name in the grid.
    /// </summary>
    readonly Dictionary<string, (string Name, double Last)> quotes = [];
    // Current session candle. The historical chart excludes today; this candle is shown for monitoring only
    // and never feeds the wave analysis.
    readonly Dictionary<string, Bar> dailyQuotes = [];
    List<Row> rows = [];
    /// <summary>
    /// Indexed by the frame combo's SelectedIndex, so the order must match its four items; 1440
    /// (minutes in a day) selects the daily endpoint and today's-candle handling.
    /// </summary>
    readonly int[] frames = [15, 30, 60, 1440];
    /// <summary>
    /// rendering is set while Render rebuilds the grid, so the SelectionChanged events fired by
    /// Rows.Clear and Add do not call Selected once per row.
    /// </summary>
    bool busy, quoteBusy, rendering;
    /// <summary>
    /// Frame of the rows currently shown, not the combo's current value, which can change before a
    /// scan finishes.
    /// </summary>
    int loadedFrame;
    DateTime started;
    string lastStatus = "جاهز";
    /// <summary>
    /// Null after a failed quote read, which the details line reports as an unknown read time.
    /// </summary>
    DateTime? quoteRead;
    public ElliottImpulseRadarForm()
    {
        Text = "رادار موجات إليوت الذكي"; WindowState = FormWindowState.Maximized; MinimumSize = new(1050, 650); BackColor = Bg; ForeColor = Color.WhiteSmoke; Font = new("Tahoma", 10, FontStyle.Bold); RightToLeft = RightToLeft.Yes;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new(8) }; foreach (var h in new[] { 44, 48 }) root.RowStyles.Add(new(SizeType.Absolute, h)); root.RowStyles.Add(new(SizeType.Percent, 42)); root.RowStyles.Add(new(SizeType.Percent, 58)); root.RowStyles.Add(new(SizeType.Absolute, 75)); root.RowStyles.Add(new(SizeType.Absolute, 32));
        root.Controls.Add(new Label { Text = Text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Up, Font = new("Tahoma", 17, FontStyle.Bold) }, 0, 0);
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, RightToLeft = RightToLeft.Yes, BackColor = Surface, WrapContents = false, AutoScroll = true };
        // Filter indices 1 and 2 test direction, while later items are compared by text against
        // Stage, so their strings must stay identical to Stage's labels.
        frame.Items.AddRange(["15 دقيقة", "30 دقيقة", "ساعة", "يومي"]); frame.SelectedIndex = 3; filter.Items.AddRange(["عرض الكل", "صاعد", "هابط", "موجة 2", "موجة 3", "موجة 4", "موجة 5", "تصحيح ABC", "تغير الهيكل"]); filter.SelectedIndex = 0;
        toolbar.Controls.AddRange([frame, filter, search, new Label { Text = "هيكل", AutoSize = true }, swing, new Label { Text = "تأكيد", AutoSize = true }, depth, refresh]);
        root.Controls.Add(toolbar, 0, 1);
        foreach (Control c in toolbar.Controls) { c.Margin = new Padding(5, 8, 5, 3); c.BackColor = Surface; c.ForeColor = Color.WhiteSmoke; }
        grid.BackgroundColor = Bg; grid.GridColor = Surface; grid.ColumnHeadersDefaultCellStyle.BackColor = Surface; grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White; grid.ColumnHeadersHeight = 42; grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing; grid.DefaultCellStyle.BackColor = Bg; grid.DefaultCellStyle.ForeColor = Color.WhiteSmoke; grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(42, 77, 100); grid.DefaultCellStyle.SelectionForeColor = Color.White; grid.RowTemplate.Height = 30;
        foreach (var c in new[] { "الرمز", "الشركة", "آخر سعر / إغلاق", "الاتجاه", "المرحلة", "منطقة المتابعة", "الهدف التالي", "الإبطال", "تاريخ آخر نقطة" }) grid.Columns.Add(c, c);
        root.Controls.Add(grid, 0, 2); root.Controls.Add(chart, 0, 3); root.Controls.Add(details, 0, 4); root.Controls.Add(status, 0, 5); Controls.Add(root);
        refresh.Click += async (_, _) => await Scan(); frame.SelectedIndexChanged += async (_, _) => await Scan(); filter.SelectedIndexChanged += (_, _) => Render(); search.TextChanged += (_, _) => Render(); grid.SelectionChanged += (_, _) => { if (!rendering) Selected(); }; timer.Tick += async (_, _) => await Scan();
        // While a scan runs, this tick also shows the elapsed time; it fetches quotes on every
        // tick, and ReadQuotes ignores the tick if a read is still running.
        clock.Tick += async (_, _) => { if (busy) status.Text = $"جار فحص السوق | {DateTime.UtcNow - started:mm\\:ss} | النتائج السابقة محفوظة"; await ReadQuotes(); };
        // Quotes are read before the first scan so the first grid already shows live prices.
        Shown += async (_, _) => { timer.Start(); clock.Start(); await ReadQuotes(); await Scan(); };
        FormClosed += (_, _) => { life.Cancel(); timer.Stop(); clock.Stop(); timer.Dispose(); clock.Dispose(); };
    }

    /// <summary>
    /// True when bar j's High (or Low) is the strict extreme of the window j-n..j+n. An equal value
    /// earlier in the window is allowed, but an equal value later disqualifies j, so a run of equal
    /// highs gives one pivot at its last bar. Bars within n of either end never qualify, so a pivot
    /// is confirmed only n bars after it forms.
    /// </summary>
    static bool Pivot(Bar[] b, int j, int n, bool high)
    {
        if (j < n || j + n >= b.Length) return false;
        double x = high ? b[j].High : b[j].Low;
        for (int i = j - n; i <= j + n; i++) if (i != j) { double y = high ? b[i].High : b[i].Low; if (high ? y > x || (i > j && y == x) : y < x || (i > j && y == x)) return false; }
        return true;
    }
    /// <summary>
    /// Makes one pass over the bars. At bar i, j=i-n is the structure pivot just confirmed and
    /// k=i-d the wave-point candidate. State equals the number of points in P: 1 holds only point
    /// 0, Push appends a point and advances, Revise moves the newest point, and Fail clears
    /// everything back to 0. The returned Wave holds whatever count is still alive after the last
    /// bar.
    /// </summary>
    static Wave Detect(Bar[] b, int n, int d)
    {
        // dir is the direction of the latest structure break and survives Fail. last and lastL are
        // the newest confirmed swing high and low; hP and lP mark that each one has already been
        // broken, so it triggers only once.
        var w = new Wave(); int dir = 0; int last = -1, lastL = -1; bool hP = false, lP = false;
        for (int i = 0; i < b.Length; i++)
        {
            int j = i - n, k = i - d; var x = b[i];
            // Checked against the close before this bar's pivots are processed, using the
            // invalidation level the count held on the previous bar.
            if (w.State > 0 && Beyond(w.Invalid, x.Close)) Fail("كسر مستوى الإبطال");
            if (Pivot(b, j, n, true)) { last = j; hP = false; }
            if (Pivot(b, j, n, false)) { lastL = j; lP = false; }
            int change = 0, ci = -1; double clevel = 0;
            // No break counts before bar max(50, 3n), which gives the swing tracking time to
            // settle.
            if (i >= Math.Max(50, n * 3) && last >= 0 && !hP && x.Close > b[last].High) { hP = true; change = 1; ci = last; clevel = b[last].High; }
            // If the same bar breaks both the swing high and the swing low, the low break wins
            // because it is assigned last.
            if (i >= Math.Max(50, n * 3) && lastL >= 0 && !lP && x.Close < b[lastL].Low) { lP = true; change = -1; ci = lastL; clevel = b[lastL].Low; }
            if (change != 0)
            {
                int prev = dir; dir = change;
                // A count starts only when the break reverses the previous break direction. For
                // example, after a downside break, a close above swing high 120 sets Dir=1 and
                // Choch=120, and puts point 0 at the lowest low between that swing high and bar i.
                if (w.State == 0 && prev == -change) { w.Dir = change; w.State = 1; w.Choch = clevel; int start = ci; for (int q = ci; q <= i; q++) if (change == 1 ? b[q].Low < b[start].Low : b[q].High > b[start].High) start = q; w.P.Add(new(start, change == 1 ? b[start].Low : b[start].High, "0")); }
            }
            if (w.State == 0 || k < 0) continue;
            // Normalized to the impulse direction: for Dir=-1, "high" is a low pivot and high2 its
            // Low, so each case below reads the same for both directions.
            bool high = Pivot(b, k, d, w.Dir == 1), low = Pivot(b, k, d, w.Dir == -1); double high2 = w.Dir == 1 ? b[k].High : b[k].Low, low2 = w.Dir == 1 ? b[k].Low : b[k].High;
            // Only a pivot later than the newest point may add or move a point, so a pivot already
            // used cannot be counted again.
            bool newer = k > w.P[^1].Index;
            switch (w.State)
            {
                // Wave 1 needs a directional pivot that clears both the break level Choch and
                // point 0.
                case 1:
                    if (low && newer && Beyond(w.P[0].Price, low2)) Revise(low2, "0"); // only a lower low can revise wave 0
                    else if (high && newer && Beyond(high2, w.Choch) && Beyond(high2, w.P[0].Price)) Push(high2, "1");
                    break;
                case 2:
                    // Retrace gives the fraction of wave 1 given back. With P0=100, P1=120 and a
                    // pivot low at 110, r=0.5, which fits the 0.5–0.705 band and is tagged "2";
                    // 125 gives r<0 and is ignored; 100 or lower gives r>=1 and fails.
                    if (high && newer && Beyond(high2, w.P[1].Price)) Revise(high2, "1"); else if (low && newer) { double r = Retrace(low2); if (r >= 1) Fail("كسر 0"); else if (r > 0) Push(low2, Tag("2", r, .5, .705)); }
                    break;
                // Once a close has passed wave 1 (Break1), a deeper wave 2 fails the count instead
                // of moving point 2. Wave 3 is accepted only after that break, and its tag uses
                // the extension beyond wave 1: with P0=100 and P1=120, a high of 130 gives -0.5.
                case 3:
                    if (low && newer && Beyond(w.P[2].Price, low2)) { if (w.Break1 || Retrace(low2) >= 1) Fail("كسر 2"); else Revise(low2, Tag("2", Retrace(low2), .5, .705)); }
                    else if (high && newer && w.Break1 && Beyond(high2, w.P[1].Price)) Push(high2, Tag("3", Retrace(high2), -.5, -.618));
                    break;
                // Wave 4 may not pass point 2. Its depth is measured on wave 3 (P2 to P3) with the
                // same 0.5–0.705 band used for wave 2.
                case 4:
                    if (high && newer && Beyond(high2, w.P[3].Price)) Revise(high2, Tag("3", Retrace(high2), -.5, -.618));
                    else if (low && newer) { if (Beyond(w.P[2].Price, low2)) Fail("كسر 2"); else if (Retrace34(low2) > 0) Push(low2, Tag("4", Retrace34(low2), .5, .705)); }
                    break;
                // Wave 5 fails when wave 3 is shorter than both wave 1 and wave 5. For example,
                // lengths of 20, 15 and 18 fail, while 20, 15 and 12 do not. After Break3, a
                // deeper wave 4 fails the count instead of being revised.
                case 5:
                    if (low && newer && Beyond(w.P[4].Price, low2)) { if (w.Break3 || Beyond(w.P[2].Price, low2)) Fail("كسر 4/2"); else Revise(low2, Tag("4", Retrace34(low2), .5, .705)); }
                    else if (high && newer && w.Break3 && Beyond(high2, w.P[3].Price)) { double len = Math.Abs(w.P[3].Price - w.P[2].Price); if (len < Math.Abs(w.P[1].Price - w.P[0].Price) && len < Math.Abs(high2 - w.P[4].Price)) Fail("الموجة 3 الأقصر"); else Push(high2, Tag("5", Retrace(high2), -.618, -1)); }
                    break;
                // A correction that passes point 2 ends the count; otherwise the first counter
                // pivot becomes A.
                case 6:
                    if (high && newer && Beyond(high2, w.P[5].Price)) Revise(high2, Tag("5", Retrace(high2), -.618, -1));
                    else if (low && newer) { if (Beyond(w.P[2].Price, low2)) Fail("تصحيح عميق"); else Push(low2, "A"); }
                    break;
                // B must stay short of the wave 5 extreme; a B pivot at or past it ends the count.
                case 7:
                    if (low && newer && Beyond(w.P[6].Price, low2)) Revise(low2, "A");
                    else if (high && newer) { if (!Beyond(w.P[5].Price, high2)) Fail("انتهاء التصحيح"); else Push(high2, Tag("B", Retrace(high2), -.5, -.618)); }
                    break;
                // Any counter pivot after B ends the count: as a deep correction if it passes
                // point 2, otherwise as a completed ABC.
                case 8:
                    if (low && newer) Fail(Beyond(w.P[2].Price, low2) ? "تصحيح عميق" : "اكتمال ABC");
                    else if (high && newer && Beyond(high2, w.P[7].Price)) { if (!Beyond(w.P[5].Price, high2)) Fail("انتهاء التصحيح"); else Revise(high2, Tag("B", Retrace(high2), -.5, -.618)); }
                    break;
            }
            // Each break flag arms only after the correction point and follows the current impulse direction.
            if (w.State == 3 && Beyond(x.Close, w.P[1].Price)) w.Break1 = true;
            // Break3 arms only in state 5 (wave 4 recorded), when a close passes the wave 3
            // extreme.
            if (w.State == 5 && Beyond(x.Close, w.P[3].Price)) w.Break3 = true;
            // During B and C, a close beyond the wave 5 extreme ends the correction.
            if (w.State >= 7 && Beyond(x.Close, w.P[5].Price)) Fail("انتهاء التصحيح");
            // A failed count clears all in-progress points.
            bool Beyond(double a, double z) => w.Dir * (a - z) > 0;
            // The local dir is kept, so a new count needs another break in the opposite direction.
            void Fail(string why) { w.P.Clear(); w.State = w.Dir = 0; w.Break1 = w.Break3 = false; w.Reset = why; }
            void Push(double p, string name) { w.P.Add(new(k, p, name)); w.State++; }
            void Revise(double p, string name) => w.P[^1] = new(k, p, name);
            // The ratio is checked against the band in either order. With 0.5 and 0.705, a ratio
            // of 0.6 keeps "2", and 0.8 gives "2~".
            static string Tag(string name, double ratio, double a, double z) => ratio >= Math.Min(a, z) && ratio <= Math.Max(a, z) ? name : name + "~";
            // Both are ratios of price distances, so they give the same values for falling counts.
            // Retrace34 measures against wave 3 instead of wave 1.
            double Retrace(double p) => (w.P[1].Price - p) / (w.P[1].Price - w.P[0].Price); double Retrace34(double p) => (w.P[3].Price - p) / (w.P[3].Price - w.P[2].Price);
        } return w;
    }
    /// <summary>
    /// Returns NaN when the column is missing, null, not an invariant-culture number or infinite.
    /// Callers rely on NaN failing every &gt; and &lt;= comparison.
    /// </summary>
    static double Num(DataRow r, string col) => r.Table.Columns.Contains(col) && !r.IsNull(col) && double.TryParse(Convert.ToString(r[col], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : double.NaN;

    /// <summary>
    /// Rebuilds the live price map and today's candles from the current-quotes endpoint, then
    /// updates only the price column and the selected view. On failure, the old prices stay but
    /// today's candles are dropped and the read time is cleared.
    /// </summary>
    async Task ReadQuotes()
    {
        if (quoteBusy || life.IsCancellationRequested) return;
        quoteBusy = true;
        try
        {
            using var t = await MarketDataApi.ReadTableAsync("api/radars/explorer/current", life.Token);
            if (IsDisposed || life.IsCancellationRequested) return;
            var q = new Dictionary<string, (string Name, double Last)>();
            // Today's date is taken as UTC+3, the same clock Read and Selected use, so candle
            // dates compare consistently.
            var day = new Dictionary<string, Bar>(); var today = DateTime.UtcNow.AddHours(3).Date;
            foreach (DataRow r in t.Rows)
            {
                var id = Convert.ToString(r["ID"]) ?? ""; var p = Num(r, "LAST"); if (p > 0) q[id] = (Convert.ToString(r["NAME"]) ?? id, p);
                // The current session candle comes from OPEN/HIGH/LOW/LAST; rows with an older date are not
                // shifted into today's daily chart.
                if (t.Columns.Contains("go1m_1") && DateTime.TryParse(Convert.ToString(r["go1m_1"]), out var date) && date.Date == today)
                {
                    var candle = new Bar(today, Num(r, "OPEN_Price"), Num(r, "HIGH"), Num(r, "LOW"), p);
                    // A candle with any NaN or non-positive field, or whose high/low do not
                    // enclose open and close, is discarded.
                    if (candle.Low > 0 && candle.Open > 0 && candle.Close > 0 && candle.High >= Math.Max(candle.Open, candle.Close) && candle.Low <= Math.Min(candle.Open, candle.Close)) day[id] = candle;
                }
            }
            // The shared dictionaries are replaced only after the whole table has been parsed, so
            // an exception midway leaves the previous data in place.
            dailyQuotes.Clear(); foreach (var kv in day) dailyQuotes[kv.Key] = kv.Value;
            quotes.Clear(); foreach (var kv in q) quotes[kv.Key] = kv.Value; quoteRead = DateTime.UtcNow.AddHours(3);
            // Only the price cells are rewritten here; the grid is not rebuilt, so order, filter
            // and selection stay as they are.
            foreach (DataGridViewRow gr in grid.Rows) if (gr.Tag is Row rw) gr.Cells[2].Value = Price(rw);
            Selected();
        }
        catch (Exception) { quoteRead = null; dailyQuotes.Clear(); if (!IsDisposed && !life.IsCancellationRequested) Selected(); }
        finally { quoteBusy = false; }
    }
    /// <summary>
    /// Falls back to the last analysed close when no live quote exists.
    /// </summary>
    string Price(Row r) => quotes.TryGetValue(r.Symbol, out var q) ? q.Last.ToString("N2") : r.Bars[^1].Close.ToString("N2");
    /// <summary>
    /// Loads candles for the selected frame, runs detection off the UI thread, and swaps in the new
    /// rows only on success, so a failed scan leaves the previous results on screen. A call made
    /// while a scan is running returns at once and is not queued.
    /// </summary>
    async Task Scan()
    {
        if (busy || life.IsCancellationRequested) return;
        if (depth.Value > swing.Value) { status.Text = "تأكيد النقطة يجب ألا يتجاوز طول الهيكل"; return; }
        busy = true; started = DateTime.UtcNow; refresh.Enabled = frame.Enabled = swing.Enabled = depth.Enabled = false; status.Text = "جار تحميل الشموع وفحص الموجات…";
        // Control values are read on the UI thread before any await; the worker receives only
        // these copies.
        int f = frames[frame.SelectedIndex], n = (int)swing.Value, d = (int)depth.Value;
        try
        {
            using var t = await MarketDataApi.ReadTableAsync(f == 1440 ? "api/chart/swing-history" : "api/chart/swing-intraday", life.Token);
            // Detection runs on the thread pool; Read touches no controls or form fields.
            var result = await Task.Run(() => Read(t, f, n, d, life.Token), life.Token);
            if (IsDisposed || life.IsCancellationRequested) return;
            rows = result; loadedFrame = f; Render(); lastStatus = $"تم الفحص | {rows.Count} سهم | {DateTime.UtcNow - started:mm\\:ss}"; status.Text = lastStatus;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!IsDisposed) status.Text = "تعذر الفحص: " + ex.Message + " | النتائج السابقة محفوظة"; }
        finally { busy = false; if (!IsDisposed) { refresh.Enabled = frame.Enabled = swing.Enabled = depth.Enabled = true; } }
    }
    /// <summary>
    /// Groups the table by symbol, builds clean ordered bars for frame f and runs Detect on each.
    /// For the daily frame, today's candle is set aside. A missing required column throws and fails
    /// the whole scan.
    /// </summary>
    static List<Row> Read(DataTable t, int f, int n, int d, CancellationToken ct)
    {
        // The daily and intraday endpoints name their symbol and time columns differently.
        string id = f == 1440 ? "ID" : "Symbol", date = f == 1440 ? "Date" : "CandleStart";
        foreach (var c in new[] { id, date, "Open", "High", "Low", "Close" }) if (!t.Columns.Contains(c)) throw new FormatException("عمود مفقود: " + c);
        var now = DateTime.UtcNow.AddHours(3); var b = new List<Row>();
        foreach (var g in t.AsEnumerable().Where(r => !r.IsNull(id) && !r.IsNull(date)).GroupBy(r => Convert.ToString(r[id]) ?? ""))
        {
            ct.ThrowIfCancellationRequested(); if (g.Key == "9999" || g.Key == "") continue;
            // Bars with invalid OHLC are dropped. Daily keeps dates up to today; intraday keeps
            // only 15-minute candles whose period has ended. Duplicate start times keep the last
            // row. For 30 and 60 these are merged below: with f=60, bars at 10:00, 10:15, 10:30
            // and 10:45 make one 10:00 bar, and a bucket missing any one of them is dropped.
            var a = g.Select(r => new Bar(Convert.ToDateTime(r[date]), Num(r, "Open"), Num(r, "High"), Num(r, "Low"), Num(r, "Close"))).Where(x => x.Low > 0 && x.High >= Math.Max(x.Open, x.Close) && x.Low <= Math.Min(x.Open, x.Close) && x.Open > 0 && x.Close > 0 && (f == 1440 ? x.Start.Date <= now.Date : x.Start.AddMinutes(15) <= now)).GroupBy(x => x.Start).Select(e => e.Last()).OrderBy(x => x.Start).ToArray();
            // Target-frame candles must contain the full 15-minute source count, otherwise a partial segment
            // can become a false 30/60-minute "last candle".
            if (f == 30 || f == 60) a = [.. a.GroupBy(x => { var s = x.Start.Date.AddMinutes((int)x.Start.TimeOfDay.TotalMinutes / f * f); return s; }).Where(g => g.Count() == f / 15 && g.Select((x, i) => x.Start == g.Key.AddMinutes(i * 15)).All(x => x)).Select(g => new Bar(g.Key, g.First().Open, g.Max(x => x.High), g.Min(x => x.Low), g.Last().Close))];
            Bar? today = null;
            // The historical chart never includes today's live candle; it is kept aside for display only and
            // cannot affect wave structure or confirmation.
            if (f == 1440) { today = a.LastOrDefault(x => x.Start.Date == now.Date); a = [.. a.Where(x => x.Start.Date < now.Date)]; }
            // Symbols left with no bars are skipped, so every Row has at least one bar, which
            // Price, Selected and the chart rely on when they read Bars[^1].
            if (a.Length == 0) continue;
            var name = t.Columns.Contains("NAME") ? Convert.ToString(g.First()["NAME"]) ?? g.Key : g.Key;
            b.Add(new(g.Key, name, a, Detect(a, n, d), today));
        }
        return b;
    }
    /// <summary>
    /// States 6 to 8 all show as the ABC correction; state 0 shows as searching.
    /// </summary>
    static string Stage(Wave w) => w.State switch { 1 => "تغير الهيكل", 2 => "موجة 2", 3 => "موجة 3", 4 => "موجة 4", 5 => "موجة 5", 6 or 7 or 8 => "تصحيح ABC", _ => "بحث عن موجة" };
    static string F(double v) => double.IsFinite(v) ? v.ToString("N2") : "—";
    /// <summary>
    /// Follow-up zone for a pending correction. With P0=100 and P1=120 in state 2, it is 110 to
    /// 105.9.
    /// </summary>
    static (double A, double B) Zone(Wave w) => w.State == 2 ? (w.Fib(.5), w.Fib(.705)) : w.State == 4 ? (w.Fib23(.5), w.Fib23(.705)) : (double.NaN, double.NaN);
    /// <summary>
    /// Projected targets beyond wave 1. With P0=100 and P1=120, states 2 and 3 give 130 to 132.36,
    /// and states 4 and 5 give 132.36 to 140.
    /// </summary>
    static (double A, double B) Target(Wave w) => w.State is 2 or 3 ? (w.Fib(-.5), w.Fib(-.618)) : w.State is 4 or 5 ? (w.Fib(-.618), w.Fib(-1)) : (double.NaN, double.NaN);
    static string Range((double A, double B) z) => double.IsFinite(z.A) ? F(Math.Min(z.A, z.B)) + " – " + F(Math.Max(z.A, z.B)) : "—";
    /// <summary>
    /// Rebuilds the grid from rows, with active counts first and then by symbol. A non-empty search
    /// overrides the filter combo.
    /// </summary>
    void Render()
    {
        // Keep the selected stock selected when the grid is rebuilt.
        string? selected = (grid.CurrentRow?.Tag as Row)?.Symbol;
        rendering = true;
        try
        {
            grid.Rows.Clear(); var s = search.Text.Trim();
            foreach (var r in rows.OrderByDescending(x => x.W.State > 0).ThenBy(x => x.Symbol))
            {
                var name = quotes.TryGetValue(r.Symbol, out var q) ? q.Name : r.Name;
                // The symbol match is case-sensitive; the name match ignores case.
                if (s.Length > 0 && !r.Symbol.Contains(s) && !name.Contains(s, StringComparison.CurrentCultureIgnoreCase)) continue;
                if (s.Length == 0 && filter.SelectedIndex != 0 && !(filter.SelectedIndex == 1 ? r.W.Dir == 1 : filter.SelectedIndex == 2 ? r.W.Dir == -1 : Stage(r.W) == filter.Text)) continue;
                // The last column shows the date of the newest wave point, looked up in the same
                // Bars array that Detect indexed.
                int i = grid.Rows.Add(r.Symbol, name, Price(r), r.W.Dir == 1 ? "صاعد" : r.W.Dir == -1 ? "هابط" : "—", Stage(r.W), Range(Zone(r.W)), Range(Target(r.W)), F(r.W.Invalid), r.W.P.Count > 0 ? r.Bars[r.W.P[^1].Index].Start.ToString("MM-dd HH:mm") : "—"); grid.Rows[i].Tag = r;
                grid.Rows[i].Cells[3].Style.ForeColor = r.W.Dir == 1 ? Up : r.W.Dir == -1 ? Down : Color.WhiteSmoke;
                // Setting CurrentCell restores the previous selection while SelectionChanged is
                // muted.
                if (r.Symbol == selected) grid.CurrentCell = grid.Rows[i].Cells[0];
            }
        }
        finally { rendering = false; }
        // Called once after the rebuild, because the muted SelectionChanged events did not update
        // the chart or details.
        Selected();
    }
    /// <summary>
    /// Shows the current grid row in the chart and details line. For the daily frame, the live
    /// quote candle replaces the scanned today candle when both are dated today.
    /// </summary>
    void Selected()
    {
        var r = grid.CurrentRow?.Tag as Row; Bar? today = null;
        if (r != null && loadedFrame == 1440)
        {
            var date = DateTime.UtcNow.AddHours(3).Date;
            today = r.Today is { } t && t.Start.Date == date ? r.Today : null;
            if (dailyQuotes.TryGetValue(r.Symbol, out var currentQuote) && currentQuote.Start.Date == date) today = currentQuote;
        }
        chart.Set(r, today);
        if (r == null) { details.Text = "اختر سهماً"; return; }
        var w = r.W; details.ForeColor = w.Dir == 1 ? Up : w.Dir == -1 ? Down : Color.WhiteSmoke;
        details.Text = $"{r.Symbol} | {Stage(w)} | منطقة المتابعة {Range(Zone(w))} | أهداف هندسية {Range(Target(w))} | الإبطال {F(w.Invalid)}\nآخر شمعة للتحليل {r.Bars[^1].Start:yyyy-MM-dd HH:mm} | {(loadedFrame == 1440 ? today != null ? "شمعة اليوم للعرض فقط" : "شمعة اليوم غير متاحة بتاريخ موثق" : "شموع مكتملة")} | آخر إعادة ضبط: {w.Reset} | قراءة السعر: {(quoteRead.HasValue ? quoteRead.Value.ToString("HH:mm:ss") : "غير موثقة/غير متاحة")} | ~ خارج نطاق الفيبو المتوقع. النقاط قابلة للمراجعة.";
    }
    sealed record Bar(DateTime Start, double Open, double High, double Low, double Close);
    sealed record Point(int Index, double Price, string Name);
    /// <summary>
    /// Invalid is point 0 through wave 2 and until wave 3 breaks wave 1. After that it is point 2,
    /// moving to point 4 once wave 5 is armed by Break3. Fib and Fib23 project ratios from wave 1
    /// and wave 3, and need at least two and four points.
    /// </summary>
    sealed class Wave { public int Dir, State; public bool Break1, Break3; public double Invalid { get => P.Count != 0 ? State > 2 && !(State == 3 && !Break1) ? State == 5 && Break3 ? P[4].Price : P.Count > 2 ? P[2].Price : P[0].Price : P[0].Price : double.NaN; } public List<Point> P = []; public double Choch; public string Reset = "—"; public double Fib(double f) => P[1].Price - f * (P[1].Price - P[0].Price); public double Fib23(double f) => P[3].Price - f * (P[3].Price - P[2].Price); }
    sealed record Row(string Symbol, string Name, Bar[] Bars, Wave W, Bar? Today = null);
    /// <summary>
    /// Draws the selected row's last count candles with wave lines, zone and target bands, and the
    /// invalidation line, plus a header with OHLC values for the candle under the pointer.
    /// </summary>
    sealed class WaveChart : Panel
    {
        /// <summary>
        /// count is the number of visible candles; each wheel notch changes it by 10, within 20 to
        /// 300, and scrolling up zooms in.
        /// </summary>
        Row? row; Bar? today; int count = 100; public WaveChart()
        {
            DoubleBuffered = true; ResizeRedraw = true;
            // Keep candle coordinates independent of WinForms RightToLeft.
            BackColor = Bg; ForeColor = Color.WhiteSmoke; RightToLeft = RightToLeft.No; SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true); MouseWheel += (_, e) => { count = Math.Clamp(count + (e.Delta > 0 ? -10 : 10), 20, 300); Invalidate(); };
        }

        /// <summary>
        /// Every mouse move repaints so the hover crosshair and OHLC header follow the pointer.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Invalidate(); }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Invalidate(); }

        public void Set(Row? r, Bar? current) { row = r; today = current; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Too small an area is left blank rather than drawn with negative plot sizes.
            if (row == null || Width < 250 || Height < 100) return;
            // A doji candle (Open=High=Low=Close) still gets a minimum body height so it stays visible.
            var bars = today != null ? row.Bars.Concat([today]).ToArray() : row.Bars;
            var w = row.W;
            // Vertical range includes the visible annotation levels so they are not clipped.
            int start = Math.Max(0, bars.Length - count); float left = 12, right = Width - 135, top = 66, bottom = Height - 25;
            var vis = bars.Skip(start).ToArray();
            var levels = new[] { w.Invalid, Zone(w).A, Zone(w).B, Target(w).A, Target(w).B }.Where(x => double.IsFinite(x) && x > 0).ToArray();
            double lo = vis.Min(x => x.Low), hi = vis.Max(x => x.High);
            if (levels.Length > 0) { lo = Math.Min(lo, levels.Min()); hi = Math.Max(hi, levels.Max()); }
            // The second term keeps the range non-zero for flat data. With hi=lo=50, pad=0.1, so
            // the plot spans 49.9 to 50.1.
            double pad = Math.Max((hi - lo) * .06, hi * .002); lo -= pad; hi += pad;
            float dx = (right - left) / Math.Max(1, vis.Length); Graphics g = e.Graphics;
            // X centres bar i in its slot counted from start; Y maps lo..hi linearly onto
            // bottom..top.
            float X(int i) => left + (i - start + .5f) * dx; float Y(double p) => bottom - (float)((p - lo) / (hi - lo)) * (bottom - top);
            void Band((double A, double B) z, Color col) { if (!double.IsFinite(z.A) || !double.IsFinite(z.B)) return; using var b = new SolidBrush(Color.FromArgb(45, col)); g.FillRectangle(b, left, Math.Min(Y(z.A), Y(z.B)), right - left, Math.Max(1, Math.Abs(Y(z.A) - Y(z.B)))); }
            using var txt = new SolidBrush(Color.WhiteSmoke); using var grid = new Pen(Color.FromArgb(55, 70, 87));
            // Five evenly spaced grid lines, each labelled with its price in the right margin.
            for (int gi = 0; gi <= 4; gi++) { float y = top + (bottom - top) * gi / 4f; g.DrawLine(grid, left, y, right, y); g.DrawString(F(hi - (hi - lo) * gi / 4), Font, txt, right + 5, y - 7); }
            for (int i = start; i < bars.Length; i++)
            {
                // The appended today candle is drawn in gold to set it apart from analysed
                // candles.
                var x = bars[i]; var col = today != null && i == bars.Length - 1 ? Color.Gold : x.Close >= x.Open ? Up : Down; using var pen = new Pen(col); using var brush = new SolidBrush(col);
                float xx = X(i); g.DrawLine(pen, xx, Y(x.High), xx, Y(x.Low)); g.FillRectangle(brush, xx - dx * .3f, Math.Min(Y(x.Open), Y(x.Close)), Math.Max(1, dx * .6f), Math.Max(1, Math.Abs(Y(x.Open) - Y(x.Close))));
            }
            using var wave = new Pen(w.Dir < 0 ? Down : Up, 2);
            // A point's label is drawn when it is visible; its connecting line is drawn only when
            // the previous point is also visible.
            for (int qi = 0; qi < w.P.Count; qi++) { var q = w.P[qi]; if (q.Index < start) continue; if (qi > 0 && w.P[qi - 1].Index >= start) g.DrawLine(wave, X(w.P[qi - 1].Index), Y(w.P[qi - 1].Price), X(q.Index), Y(q.Price)); g.DrawString(q.Name, Font, txt, X(q.Index), Y(q.Price) - 20); }
            Band(Zone(w), Color.Gold); Band(Target(w), Up);
            if (double.IsFinite(w.Invalid)) { using var inv = new Pen(Down) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }; g.DrawLine(inv, left, Y(w.Invalid), right, Y(w.Invalid)); }
            // OHLC label follows the candle under the pointer, otherwise the newest candle.
            var cursor = PointToClient(Cursor.Position); bool hover = ClientRectangle.Contains(cursor) && cursor.X >= left && cursor.X < right && cursor.Y >= top && cursor.Y <= bottom;
            // The pointer's X position is converted to a bar index and clamped into the visible
            // range; without hover, the newest candle is used.
            int inspect = hover ? Math.Clamp(start + (int)((cursor.X - left) / dx), start, bars.Length - 1) : bars.Length - 1;
            var selected = bars[inspect];
            // Clears the header band on every paint, since the labels below are drawn over it.
            using (var title = new SolidBrush(Surface)) g.FillRectangle(title, 0, 0, Width, 60);
            var top1 = new Rectangle(8, 3, Width - 16, 24);
            TextRenderer.DrawText(g, $"{row.Symbol} | {Stage(w)} | {(today != null && inspect == bars.Length - 1 ? "شمعة اليوم — للعرض فقط" : hover ? "الشمعة تحت الماوس" : "آخر شمعة مكتملة")} | {selected.Start:yyyy-MM-dd HH:mm}", Font, top1, Color.WhiteSmoke, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.RightToLeft);
            string[] labels = ["الافتتاح", "الأعلى", "الأدنى", "الإغلاق"]; double[] values = [selected.Open, selected.High, selected.Low, selected.Close];
            // The close value is coloured by candle direction; the other values use fixed colours.
            var colors = new[] { Color.WhiteSmoke, Up, Down, selected.Close >= selected.Open ? Up : Down }; int slotWidth = (Width - 16) / 4;
            // Each value gets its own fixed slot, laid out right-to-left.
            for (int slotIndex = 0; slotIndex < 4; slotIndex++) { var slot = new Rectangle(8 + (3 - slotIndex) * slotWidth, 29, slotWidth, 27); TextRenderer.DrawText(g, labels[slotIndex] + ": " + F(values[slotIndex]), Font, slot, colors[slotIndex], TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.RightToLeft); }
            // The dashed vertical line marks the inspected candle's centre.
            if (hover) { using var cross = new Pen(Color.FromArgb(140, 180, 200)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }; g.DrawLine(cross, X(inspect), top, X(inspect), bottom); }
        }
    }
}
