/*
 * Builds a right-to-left market scanner window. It loads stocks through VPEngine.Read, analyzes
 * each one with VPEngine.Analyze over a chosen session count, and shows the results in a filtered
 * grid with an embedded chart and a text report. RefreshAsync loads data off the UI thread and
 * then calls RecalculateAsync, which fills the shared results list. Bind then rebuilds a DataTable
 * from results using the current filter, search and checkbox state, and row selection drives
 * ShowReport. A version counter drops stale calculations and a busy flag blocks overlapping
 * refreshes. One CancellationTokenSource, cancelled on close, stops pending work, and open chart
 * windows are tracked per symbol so each new calculation can update them.
 */
#pragma warning disable CA1416, CS8600, CS8602, CS8618
using System.Data;

namespace MarketExplorerWinForms;
public sealed class VolumeProfileScannerForm : Form
{
    private readonly DataGridView grid = new();
    private readonly ComboBox filter = new(), period = new();
    private readonly TextBox search = new();
    private readonly CheckBox near = new(), positive = new() { Text = "سيولة موجبة", AutoSize = true }, complete = new() { Text = "فترة مكتملة", AutoSize = true }, confirmed = new() { Text = "إشارات بالإغلاق فقط", AutoSize = true }, automatic = new() { Text = "تحديث تلقائي", AutoSize = true, Checked = true };
    private readonly System.Windows.Forms.Label summary = new() { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleRight, Padding = new Padding(8) };
    /// <summary>
    /// Incremented by every RecalculateAsync call, so a calculation that finishes after a newer one
    /// has started sees a different value and throws its result away.
    /// </summary>
    private int calculationVersion;
    private readonly VPChartCanvas embedded = new() { Dock = DockStyle.Fill };
    private readonly System.Windows.Forms.ProgressBar progress = new() { Dock = DockStyle.Fill, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 25, Visible = false };
    private readonly System.Windows.Forms.Label elapsed = new() { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleRight, ForeColor = System.Drawing.Color.Turquoise };
    /// <summary>
    /// Redraws the elapsed-time label every 250 ms while a load or calculation is running.
    /// </summary>
    private readonly System.Windows.Forms.Timer loadingClock = new() { Interval = 250 };
    private readonly System.Diagnostics.Stopwatch watch = new();
    /// <summary>
    /// Label text for the current step, prefixed to the elapsed time by UpdateClock.
    /// </summary>
    private string phase = "";
    /// <summary>
    /// Restarts the stopwatch only if it is idle, so the load and calculate phases of one refresh
    /// share a single running clock instead of resetting between them.
    /// </summary>
    private void Loading(string text)
    {
        phase = text;
        if (!watch.IsRunning) watch.Restart();
        progress.Visible = true;
        loadingClock.Start();
        UpdateClock();
    }
    private void UpdateClock()
    {
        elapsed.Text = phase + " | الوقت المنقضي: " + watch.Elapsed.ToString(@"mm\:ss");
    }
    /// <summary>
    /// Does nothing when the stopwatch is idle, so a second call after the work has ended leaves
    /// the final duration text untouched.
    /// </summary>
    private void EndLoading()
    {
        if (!watch.IsRunning) return;
        watch.Stop();
        loadingClock.Stop();
        progress.Visible = false;
        elapsed.Text = "مدة العملية: " + watch.Elapsed.ToString(@"mm\:ss");
    }
    private readonly FlowLayoutPanel cards = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoScroll = true };
    private readonly List<Button> cardButtons = [];
    /// <summary>
    /// Time of the last successful market read, shifted by a fixed three hours from UTC and shown
    /// in the status line.
    /// </summary>
    private DateTime? lastRefresh;
    /// <summary>
    /// Always hides the reason column, whose text appears as the state cell's tooltip instead. The
    /// other columns show only if they are in the primary list or the all-columns box is checked.
    /// Wider minimums and fill weights go to the state, name and liquidity columns.
    /// </summary>
    void FormatColumns()
    {
        var primaryColumns = new[] { "الرمز", "السهم", "الأولوية", "الحالة", "آخر سعر", "مستوى الإشارة", "البعد %", "السيولة اليومية", "POC", "VAH", "VAL" };
        foreach (DataGridViewColumn c in grid.Columns)
        {
            c.Visible = c.Name != "سبب الإشارة" && (showAll || primaryColumns.Contains(c.Name));
            c.MinimumWidth = c.Name == "الحالة" ? 180 : (c.Name == "السهم" ? 125 : (c.Name == "السيولة اليومية" ? 115 : 65));
            c.FillWeight = c.Name == "الحالة" ? 190 : (c.Name == "السهم" ? 130 : 85);
        }
    }
    private readonly Label status = new();
    private readonly TextBox report = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(20, 27, 38), ForeColor = Color.WhiteSmoke };
    private readonly Button refresh = new();
    /// <summary>
    /// Auto-refresh interval of 30 seconds. It is enabled on Shown and toggled by the automatic
    /// checkbox.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 30_000 };
    /// <summary>
    /// Never reset, so once the form closes every later refresh and calculation returns early or
    /// ends with OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource cancel = new();
    private List<VPResult> results = [];
    private List<VPStock> stocks = [];
    /// <summary>
    /// Keyed by symbol, so each stock has at most one chart window. Entries are removed when a
    /// window closes.
    /// </summary>
    private readonly Dictionary<string, VolumeProfileChartForm> charts = [];
    /// <summary>
    /// busy guards RefreshAsync against overlapping timer ticks and clicks. binding stops
    /// SelectionChanged from rebuilding the report while the grid is being repopulated.
    /// </summary>
    private bool busy, binding;
    /// <summary>
    /// The DataTable currently bound to the grid, kept so it can be disposed once it is replaced or
    /// the form closes.
    /// </summary>
    private DataTable? bound;
    /// <summary>
    /// Count of stocks for which Analyze returned null in the last calculation.
    /// </summary>
    private int skipped;
    /// <summary>
    /// Set by the all-columns checkbox and read by FormatColumns.
    /// </summary>
    private bool showAll;

    public VolumeProfileScannerForm()
    {
        Text = "راصد الفوليوم بروفايل الذكي V2.0";
        WindowState = FormWindowState.Maximized;
        Width = 1450;
        Height = 880;
        MinimumSize = new(950, 600);
        StartPosition = FormStartPosition.CenterScreen;
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = new("Tahoma", 10, FontStyle.Bold);
        BackColor = Color.FromArgb(20, 27, 38);
        ForeColor = Color.WhiteSmoke;
        // Eight stacked rows: toolbar, quick cards, summary, grid (43%), embedded chart (57%),
        // report, progress line and status line. The fixed rows keep their height and the two
        // percentage rows share whatever space is left.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 43));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 57));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, AutoScroll = true, Padding = new Padding(5) };
        filter.DropDownStyle = period.DropDownStyle = ComboBoxStyle.DropDownList;
        filter.Items.AddRange(["الكل", "المرشحة", "التحذيرات", "ارتداد من دعم الفوليوم", "أولوية المراقبة", "اختراق منطقة القيمة", "بيانات قديمة", "بيانات غير سليمة"]);
        filter.SelectedIndex = 0;
        filter.Width = 210;
        period.Items.AddRange(["60 جلسة", "120 جلسة", "240 جلسة"]);
        period.SelectedIndex = 1;
        period.Width = 120;
        search.Width = 180;
        search.PlaceholderText = "بحث شامل بالاسم أو الرمز";
        near.Text = "المرشحة القريبة فقط ≤ 1%";
        near.AutoSize = true;
        refresh.Text = "فحص السوق";
        refresh.AutoSize = true;
        refresh.ForeColor = Color.Black;
        var showChart = new Button { Text = "عرض الشارت", AutoSize = true, ForeColor = Color.Black };
        var preferred = new Button { Text = "القريبة من الدعم", AutoSize = true };
        var all = new Button { Text = "عرض الكل", AutoSize = true };
        // Preset: filter index 3 (rebound from support) combined with the near, positive-liquidity
        // and complete-period checks. Each property change raises its own Bind through the
        // handlers wired below.
        preferred.Click += (s, e) => { filter.SelectedIndex = 3; near.Checked = positive.Checked = complete.Checked = true; confirmed.Checked = false; search.Clear(); };
        all.Click += (s, e) => { filter.SelectedIndex = 0; near.Checked = positive.Checked = complete.Checked = confirmed.Checked = false; search.Clear(); };
        top.Controls.AddRange([refresh, showChart, preferred, all, filter, period, search, near, positive, complete, confirmed, automatic]);
        foreach (var toolbarButton in top.Controls.OfType<Button>())
        {
            toolbarButton.FlatStyle = FlatStyle.Flat;
            toolbarButton.BackColor = Color.FromArgb(37, 93, 143);
            toolbarButton.ForeColor = Color.White;
            toolbarButton.Height = 34;
        }
        positive.CheckedChanged += (s, e) => Bind();
        complete.CheckedChanged += (s, e) => Bind();
        confirmed.CheckedChanged += (s, e) => Bind();
        // Unchecking stops the 30-second timer, but a refresh already running still finishes.
        automatic.CheckedChanged += (s, e) => timer.Enabled = automatic.Checked;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(25, 34, 47);
        grid.CellMouseEnter += (s, e) =>
        {
            if (e.RowIndex >= 0) grid.Rows[e.RowIndex].DefaultCellStyle.BackColor = Color.FromArgb(34, 48, 64);
        };
        // The bounds check matters because Bind can replace the rows between enter and leave,
        // leaving an index that no longer exists.
        grid.CellMouseLeave += (s, e) =>
        {
            if (e.RowIndex >= 0 && e.RowIndex < grid.Rows.Count)
                grid.Rows[e.RowIndex].DefaultCellStyle.BackColor = Color.Empty;
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("عرض الشارت", null, (s, e) => OpenChart());
        grid.ContextMenuStrip = menu;
        // A right-click moves the current row to the clicked one, so the context menu's chart
        // command opens the row under the mouse rather than the previously selected row.
        grid.CellMouseDown += (s, e) => { if (e.Button == MouseButtons.Right && e.RowIndex >= 0) grid.CurrentCell = grid.Rows[e.RowIndex].Cells[0]; };
        grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = false;
        grid.MultiSelect = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.RowHeadersVisible = false;
        grid.BackgroundColor = BackColor; grid.EnableHeadersVisualStyles = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.ColumnHeadersHeight = 46; grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(39, 53, 72);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        grid.DefaultCellStyle.BackColor = BackColor;
        grid.DefaultCellStyle.ForeColor = ForeColor;
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(48, 76, 108);
        grid.DefaultCellStyle.SelectionForeColor = Color.White;
        grid.RowTemplate.Height = 32;
        report.Dock = status.Dock = DockStyle.Fill;
        report.Padding = new Padding(8); status.Padding = new Padding(6);
        report.RightToLeft = RightToLeft.Yes;
        var quick = new Color[] { Color.FromArgb(48, 65, 82), Color.SeaGreen, Color.IndianRed, Color.Teal, Color.DarkGoldenrod };
        // Five quick cards whose index matches filter indices 0 to 4 (all, candidates, warnings,
        // rebound, priority). Bind later writes each card's label and count in the same order.
        for (int i = 0; i < 5; i++)
        {
            // Copies the loop variable so each click handler keeps its own index.
            int index = i;
            var card = new Button { Width = 155, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = quick[i], ForeColor = Color.White };
            card.Click += (s, e) => { search.Clear(); near.Checked = positive.Checked = complete.Checked = confirmed.Checked = false; filter.SelectedIndex = index; Bind(); };
            cards.Controls.Add(card);
            cardButtons.Add(card);
        }
        var feedback = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        feedback.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        feedback.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        feedback.Controls.Add(elapsed, 0, 0);
        feedback.Controls.Add(progress, 1, 0);
        root.Controls.Add(top, 0, 0);
        root.Controls.Add(cards, 0, 1);
        root.Controls.Add(summary, 0, 2);
        root.Controls.Add(grid, 0, 3);
        root.Controls.Add(embedded, 0, 4);
        root.Controls.Add(report, 0, 5);
        root.Controls.Add(feedback, 0, 6);
        root.Controls.Add(status, 0, 7);
        Controls.Add(root);
        loadingClock.Tick += (s, e) => UpdateClock();
        // Overrides the initializer's label to match the 30-second timer interval.
        automatic.Text = "تحديث كل 30 ثانية";
        var allColumns = new CheckBox { Text = "كل الأعمدة", AutoSize = true };
        top.Controls.Add(allColumns);
        allColumns.CheckedChanged += (s, e) => { showAll = allColumns.Checked; FormatColumns(); };
        refresh.Click += async (s, e) => await RefreshAsync();
        showChart.Click += (s, e) => OpenChart();
        grid.SelectionChanged += (s, e) => { if (!binding) ShowReport(); };
        filter.SelectedIndexChanged += (s, e) => Bind();
        search.TextChanged += (s, e) => Bind();
        near.CheckedChanged += (s, e) => Bind();
        // Changing the session count recalculates from the stocks already loaded, with no new
        // market read.
        period.SelectedIndexChanged += async (s, e) => await RecalculateAsync();
        timer.Tick += async (s, e) => await RefreshAsync();
        // The first scan waits until the window is visible, and the timer follows the automatic
        // checkbox, which starts checked.
        Shown += async (s, e) => { timer.Enabled = automatic.Checked; await RefreshAsync(); };
    }
    /// <summary>
    /// Returns null until the first Bind has created the symbol column. Otherwise it looks the
    /// current row's symbol up in results, so a row whose stock is missing there also yields null.
    /// </summary>
    private VPResult? Selected()
    {
        if (!grid.Columns.Contains("الرمز")) return null;
        string? id = Convert.ToString(grid.CurrentRow?.Cells["الرمز"].Value);
        return results.FirstOrDefault(r => r.Stock.Symbol == id);
    }
    private async Task RefreshAsync()
    {
        // Skips the call while another refresh is running or after the form has closed, so timer
        // ticks never stack.
        if (busy || cancel.IsCancellationRequested) return;
        busy = true; refresh.Enabled = false; period.Enabled = false;
        Loading("1/2 — تحميل بيانات السوق");
        status.Text = "جارٍ فحص السوق... النتائج السابقة محفوظة";
        try
        {
            var loaded = await Task.Run(() => VPEngine.Read(cancel.Token), cancel.Token);
            // The window may have closed while the read was running, so the loaded data is dropped
            // before it touches any controls.
            if (IsDisposed || cancel.IsCancellationRequested) return;
            // lastRefresh is set before the calculation so that the status line written by
            // RecalculateAsync shows this read's time.
            stocks = loaded; lastRefresh = DateTime.UtcNow.AddHours(3); await RecalculateAsync();
        }
        catch (Exception ex) { if (!IsDisposed && !cancel.IsCancellationRequested) status.Text = $"تعذر التحديث؛ المعروض من آخر فحص ناجح. {ex.Message}"; }
        finally { busy = false; if (!IsDisposed) { refresh.Enabled = period.Enabled = true; EndLoading(); } }
    }

    private async Task RecalculateAsync()
    {
        int version = ++calculationVersion;
        // Maps the period combo index to a session count, for example index 2 gives 240. Math.Max
        // turns an unselected index of -1 into 60.
        var sessions = new[] { 60, 120, 240 }[Math.Max(0, period.SelectedIndex)];
        var now = DateTime.UtcNow.AddHours(3);
        // The calculation works on a copy, so a refresh that replaces stocks mid-run does not
        // change the list being iterated.
        var snapshot = stocks.ToArray();
        Loading("2/2 — حساب مستويات الفوليوم");
        status.Text = "جارٍ حساب مستويات الفوليوم...";
        try
        {
            var calculated = await Task.Run(() =>
            {
                var next = new List<VPResult>();
                foreach (var item in snapshot)
                {
                    // Checked per stock, so closing the form stops a long calculation between
                    // stocks.
                    cancel.Token.ThrowIfCancellationRequested();
                    var r = VPEngine.Analyze(item, sessions, now);
                    if (r is not null) next.Add(r);
                }
                return next;
            }, cancel.Token);
            // Drops the result if the form closed or a newer calculation has started. For example,
            // two quick period changes give versions 1 and 2, and when version 1 finishes it sees
            // 2 and returns.
            if (IsDisposed || cancel.IsCancellationRequested || version != calculationVersion) return;
            results = calculated;
            // Stocks that Analyze rejected. For example, 200 loaded and 185 analyzed gives 15
            // skipped.
            skipped = snapshot.Length - results.Count;
            Bind();
            status.Text = $"آخر قراءة {lastRefresh:HH:mm:ss} الرياض | صالح للتحليل: {results.Count} | مستبعد لنقص البيانات: {skipped} | توزيع حجم تقديري من الشموع اليومية";
            // Open chart windows whose symbol disappeared from results are marked unavailable, and
            // those still present receive the new result.
            foreach (var entry in charts.ToArray())
                if (!results.Any(r => r.Stock.Symbol == entry.Key) && !entry.Value.IsDisposed) entry.Value.MarkUnavailable();
            foreach (var r in results)
                if (charts.TryGetValue(r.Stock.Symbol, out var chart) && !chart.IsDisposed) chart.UpdateResult(r);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        { if (!IsDisposed && !cancel.IsCancellationRequested && version == calculationVersion) status.Text = "تعذر الحساب: " + ex.Message; }
        finally { if (!IsDisposed && version == calculationVersion && !busy) EndLoading(); }
    }
    /// <summary>
    /// Rebuilds the grid from results while preserving the selected symbol, the vertical and
    /// horizontal scroll positions and the sort column and direction across the rebuild.
    /// </summary>
    private void Bind()
    {
        if (IsDisposed) return;
        string? current = Selected()?.Stock.Symbol;
        int firstRow = grid.Rows.Count > 0 ? grid.FirstDisplayedScrollingRowIndex : -1, horizontal = grid.HorizontalScrollingOffset;
        var sortColumn = grid.SortedColumn?.Name; var descending = grid.SortOrder == SortOrder.Descending;
        var table = new DataTable();
        foreach (var c in new[] { "الرمز", "السهم", "الأولوية", "الحالة" }) table.Columns.Add(c);
        foreach (var c in new[] { "آخر سعر", "التغير %", "مستوى الإشارة", "البعد %", "السيولة اليومية", "POC", "VAH", "VAL" })
            table.Columns.Add(c, typeof(double));
        table.Columns.Add("تاريخ الإشارة", typeof(DateTime));
        table.Columns.Add("آخر جلسة", typeof(DateTime));
        foreach (var c in new[] { "الجلسات المستخدمة", "نوع القراءة", "سبب الإشارة" }) table.Columns.Add(c);
        string query = search.Text.Trim();
        // Converts Arabic-Indic digits to ASCII, for example '٢' minus '٠' plus '0' gives '2', so
        // numeric symbols typed with either digit set match.
        query = new string(query.Select(c => c is >= '٠' and <= '٩' ? (char)(c - '٠' + '0') : c).ToArray());
        // Orders preferred results first, then by Kind descending (1, then 0, then -1), then by
        // absolute distance. A null distance becomes double.MaxValue and sorts last.
        foreach (var r in results.OrderByDescending(r => r.Preferred).ThenByDescending(r => r.Kind).ThenBy(r => Math.Abs(r.Distance ?? double.MaxValue)))
        {
            // A non-empty search bypasses every filter and checkbox, so a matching stock is found
            // whatever view is selected.
            if (query.Length == 0)
            {
                if (filter.SelectedIndex == 1 && r.Kind != 1 || filter.SelectedIndex == 2 && r.Kind != -1) continue;
                if (filter.SelectedIndex == 4 && !r.Preferred) continue;
                if (filter.SelectedIndex == 3 && (!r.IsRebound || r.Kind != 1)) continue;
                // The near check keeps only candidates (Kind 1) whose distance lies between 0 and
                // 1 inclusive. A null or negative distance fails.
                if (near.Checked && (r.Kind != 1 || r.Distance is null or < 0 or > 1)) continue;
                if (positive.Checked && r.Stock.Liquidity is not > 0) continue;
                if (complete.Checked && r.Profile.UsedSessions != r.RequestedSessions) continue;
                if (confirmed.Checked && (!r.Closed || r.Level is null)) continue;
                // Value-area breakout: the signal level must be the VAH itself, the result must
                // not be a rebound, and the price must be above the VAH.
                if (filter.SelectedIndex == 5 && (r.Level != r.Profile.VAH || r.IsRebound || !(r.Price > r.Profile.VAH))) continue;
                if (filter.SelectedIndex == 7 && !r.Stock.InvalidLiveBar) continue;
                if (filter.SelectedIndex == 6 && r.State != "بيانات قديمة") continue;
            }
            // The name is matched ignoring case, while the symbol uses the default ordinal,
            // case-sensitive Contains.
            if (query.Length > 0 && !r.Stock.Name.Contains(query, StringComparison.OrdinalIgnoreCase) && !r.Stock.Symbol.Contains(query)) continue;
            var b = r.Stock.Bars;
            // The change percent compares the price with the previous bar's close, for example
            // 10.5 against 10 gives 5.00. This requires at least two bars per stock. The data-type
            // column tests an invalid live bar first, then stale data, then closed versus forming.
            table.Rows.Add(r.Stock.Symbol, r.Stock.Name, r.Preferred ? "★ أولوية" : "", r.State, r.Price, (r.Price / b[^2].Close - 1) * 100,
                (object?)r.Level ?? DBNull.Value, (object?)r.Distance ?? DBNull.Value, (object?)r.Stock.Liquidity ?? DBNull.Value, r.Profile.POC, r.Profile.VAH, r.Profile.VAL,
                (object?)r.SignalDate ?? DBNull.Value, b[^1].Date, $"{r.Profile.UsedSessions} من {r.RequestedSessions}", r.Stock.InvalidLiveBar ? "غير صالحة" : r.State == "بيانات قديمة" ? "قديمة" : (r.Closed ? "مطابقة للأرشيف" : "قيد التكوين"), r.Reason);
        }
        // The summary and card counts come from all results, not the filtered table, so only the
        // displayed figure reflects the current filter.
        summary.Text = $"المرشحة: {results.Count(r => r.Kind == 1)}    |    ارتداد: {results.Count(r => r.IsRebound && r.Kind == 1)}    |    أولوية: {results.Count(r => r.Preferred)}    |    تحذيرات: {results.Count(r => r.Kind == -1)}    |    المعروض: {table.Rows.Count}";
        var names = new[] { "الكل", "المرشحة", "تحذيرات", "ارتداد", "أولوية" };
        var values = new[] { results.Count, results.Count(r => r.Kind == 1), results.Count(r => r.Kind == -1), results.Count(r => r.IsRebound && r.Kind == 1), results.Count(r => r.Preferred) };
        for (int i = 0; i < cardButtons.Count; i++) cardButtons[i].Text = $"{names[i]} | {values[i]}";
        binding = true;
        try
        {
            // The old table is disposed only after the grid has switched to the new one.
            var oldTable = bound;
            bound = table;
            grid.DataSource = table;
            oldTable?.Dispose();
            foreach (DataGridViewColumn c in grid.Columns)
            {
                if (c.ValueType == typeof(double)) c.DefaultCellStyle.Format = c.Name == "السيولة اليومية" ? "N0" : "0.00";
                if (c.ValueType == typeof(DateTime)) c.DefaultCellStyle.Format = "yyyy-MM-dd";
            }
            grid.Columns["POC"].HeaderText = "التحكم";
            grid.Columns["VAH"].HeaderText = "حد القيمة العلوي";
            grid.Columns["VAL"].HeaderText = "حد القيمة السفلي";
            FormatColumns();
            // Setting DataSource discards the sort, so the saved column and direction are applied
            // again.
            if (sortColumn is not null && grid.Columns.Contains(sortColumn)) grid.Sort(grid.Columns[sortColumn], descending ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending);
            foreach (DataGridViewRow row in grid.Rows)
            {
                // Every row's symbol comes from results, so First always finds a match here.
                var result = results.First(x => x.Stock.Symbol == Convert.ToString(row.Cells["الرمز"].Value));
                row.Cells["الحالة"].ToolTipText = result.Reason;
                if (result.Preferred)
                {
                    row.Cells["الأولوية"].Style.BackColor = row.Cells["الأولوية"].Style.SelectionBackColor = Color.DarkGoldenrod;
                    row.Cells["الأولوية"].Style.ForeColor = row.Cells["الأولوية"].Style.SelectionForeColor = Color.White;
                }
                row.Cells["الحالة"].Style.ForeColor = result.Kind > 0 ? Color.LightGreen : result.Kind < 0 ? Color.Salmon : Color.Gold;
                // Restores the previously selected symbol if it survived filtering. Otherwise the
                // grid's default current row is kept.
                if (result.Stock.Symbol == current) grid.CurrentCell = row.Cells[0];
            }
            // Clamped because the new table may have fewer rows than the old scroll position.
            if (firstRow >= 0 && grid.Rows.Count > 0) grid.FirstDisplayedScrollingRowIndex = Math.Min(firstRow, grid.Rows.Count - 1);
        }
        finally
        {
            binding = false;
        }
        if (grid.Columns.Count > 0) grid.HorizontalScrollingOffset = Math.Max(0, horizontal);
        // Called once here because the binding flag suppressed the selection events raised during
        // the rebuild.
        ShowReport();
    }
    private void ShowReport()
    {
        var selected = Selected();
        // The chart view resets only when the selected symbol changes, so a rebind of the same
        // stock keeps its zoom and pan.
        if (embedded.Result?.Stock.Symbol != selected?.Stock.Symbol) embedded.ResetView();
        embedded.Result = selected;
        embedded.Invalidate();
        // Newlines are converted because a multiline TextBox only breaks lines on CR LF.
        report.Text = selected is null ? @"لا توجد نتائج صالحة مطابقة؛ قد تكون بيانات السهم غير كافية لحساب الفوليوم." : VPText.Describe(selected).Replace("\n", Environment.NewLine);
    }
    private void OpenChart()
    {
        var selected = Selected();
        if (selected is null) return;
        // Brings an existing window for the symbol to the front instead of opening a second one.
        if (charts.TryGetValue(selected.Stock.Symbol, out var existing) && !existing.IsDisposed) { existing.Activate(); return; }
        var form = new VolumeProfileChartForm(selected);
        charts[selected.Stock.Symbol] = form;
        // The closed window's entry is removed, so RecalculateAsync stops sending it updates.
        form.FormClosed += (s, e) => charts.Remove(selected.Stock.Symbol);
        form.Show(this);
    }
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        loadingClock.Stop();
        loadingClock.Dispose();
        timer.Stop();
        timer.Dispose();
        // Cancelling the shared token makes pending reads and calculations stop or return without
        // touching the disposed controls.
        cancel.Cancel();
        grid.ContextMenuStrip?.Dispose();
        bound?.Dispose();
        base.OnFormClosed(e);
    }
}
#pragma warning restore CA1416, CS8600, CS8602, CS8618
