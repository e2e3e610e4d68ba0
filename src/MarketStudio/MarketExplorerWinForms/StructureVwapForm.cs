/*
 * A WinForms screen that fetches a server-computed structure VWAP scan as a DataTable and adds
 * derived columns to each row: live price, VWAP distance, signal age, distance to the next target,
 * a stage label and a rank. It shows the result in a grid that can be searched, filtered and
 * sorted, with six count cards above it. A 30-second timer reloads the whole table, and a 5-second
 * timer overwrites live price and flow from a live endpoint and re-classifies every row. The busy
 * and quoteBusy flags make each async operation return early while another runs, though opening a
 * chart checks only busy. A closing flag and one cancellation token discard work that finishes
 * after the form closes.
 */
using System.Data;
using System.Globalization;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms;
public sealed class StructureVwapForm : Form
{
    /// <summary>
    /// True during a quote pass; LoadAsync, InspectAsync and RefreshQuotesAsync return early while
    /// it is set.
    /// </summary>
    private bool quoteBusy;
    /// <summary>
    /// Suppresses the SelectionChanged handler while the view is rebound or rows are rewritten, so
    /// ShowAnalysis runs once afterwards instead of once per selection change.
    /// </summary>
    private bool updating;
    private readonly DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoGenerateColumns = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, BackgroundColor = Color.FromArgb(23, 31, 42), EnableHeadersVisualStyles = false };
    private readonly ComboBox ranking = new() { Width = 155, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox frame = new() { Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox allColumns = new() { Text = "كل الأعمدة", AutoSize = true };
    private readonly Label analysis = new() { Dock = DockStyle.Bottom, Height = 88, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(10), BackColor = Color.FromArgb(31, 43, 58) };
    /// <summary>
    /// Six buttons, one per filter index in the constructor's indices array; ApplyFilter rewrites
    /// each one's text as its Tag title plus a row count.
    /// </summary>
    private readonly Button[] cards = new Button[6];
    /// <summary>
    /// Like the 30-second timer, this only acts while the form is visible and the auto checkbox is
    /// checked.
    /// </summary>
    private readonly System.Windows.Forms.Timer quoteTimer = new() { Interval = 5000 };
    /// <summary>
    /// Text from the last successful quote pass, appended to the status line after each full load.
    /// </summary>
    private string quoteStatus = "";
    private readonly ComboBox mode = new() { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox filter = new() { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Sent as the pivot query parameter; only enabled for the first two wave modes.
    /// </summary>
    private readonly NumericUpDown pivot = new() { Minimum = 1, Maximum = 200, Value = 55, Width = 65 };
    private readonly NumericUpDown away = new() { Minimum = 1, Maximum = 100, Value = 5, Width = 55 };
    private readonly NumericUpDown strength = new() { Minimum = 0, Maximum = 100, Value = 0, Width = 55 };
    /// <summary>
    /// Always included in the route, but only enabled when the manual-date mode is selected.
    /// </summary>
    private readonly DateTimePicker manual = new() { Width = 130, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddMonths(-2) };
    private readonly TextBox search = new() { Width = 140, PlaceholderText = "الرمز أو الشركة" };
    private readonly Button refresh = new() { Text = "تحديث", AutoSize = true };
    private readonly CheckBox auto = new() { Text = "تحديث 30 ثانية", Checked = true, AutoSize = true };
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 30, TextAlign = ContentAlignment.MiddleRight };
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 30000 };
    /// <summary>
    /// Cancelled in OnFormClosed and passed to every API read, so pending requests end with the
    /// form.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly ToolTip tips = new() { AutoPopDelay = 20000, InitialDelay = 300, ShowAlways = true };
    /// <summary>
    /// The current scan table, owned by the form; it is replaced and disposed on each successful
    /// load and disposed on close.
    /// </summary>
    private DataTable? data;
    private bool busy, closing;
    /// <summary>
    /// Route of the last successful load, so a chart opened later uses the parameters that produced
    /// the visible rows even if the controls have changed since.
    /// </summary>
    private string loadedRoute = "";
    public StructureVwapForm()
    {
        Text = "مستكشف السوق | رادار VWAP الذكي V2.0 — يومي";
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1000, 600);
        RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; BackColor = Color.FromArgb(23, 31, 42); ForeColor = Color.WhiteSmoke; Font = new Font("Tahoma", 10, FontStyle.Bold);
        // Item order matters: Route maps indices 1, 2 and 3 to fixed mode names and anything else
        // to Swing.
        mode.Items.AddRange(["قمم وقيعان — Swing", "كسر الهيكل", "سريع — Fast", "تاريخ يدوي"]); mode.SelectedIndex = 0;
        // Indices 0 to 6 are handled inline in ApplyFilter, and the items added next (7 to 12) go
        // through SmartCondition, so the item order must match both.
        filter.Items.AddRange(["عرض الكل", "صفقات شراء نشطة", "إعادة اختبار مؤكدة — الكل", "موجة صاعدة — ليست إشارة دخول", "إعادة اختبار صاعد", "إعادة اختبار هابط", "صفقات هابطة نشطة"]);
        filter.Items.AddRange(["أفضل الفرص الحديثة", "ترقب الاستعادة", "إشارة شراء حديثة", "إشارة بيع حديثة", "إشارات سابقة / منتهية", "قرب هدف صاعد"]); filter.SelectedIndex = 0;
        ranking.Items.AddRange(["أفضل الفرص", "الأحدث", "الأقرب إلى VWAP", "القوة الأصلية"]); ranking.SelectedIndex = 0;
        frame.Items.AddRange(["يومي (الرادار)", "5 دقائق", "15 دقيقة", "30 دقيقة", "60 دقيقة"]); frame.SelectedIndex = 0;
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8), BackColor = Color.FromArgb(31, 43, 58) };
        void AddField(string text, Control c) { top.Controls.Add(new Label { Text = text, AutoSize = true, Margin = new Padding(5, 8, 3, 0) }); top.Controls.Add(c); }
        AddField("وضع الموجة:", mode); AddField("فاصل VWAP:", pivot); AddField("بعد شموع:", away); AddField("قوة أدنى:", strength); AddField("تاريخ يدوي:", manual);
        top.Controls.Add(search); top.Controls.Add(filter); top.Controls.Add(ranking); top.Controls.Add(refresh); top.Controls.Add(auto); top.Controls.Add(allColumns);
        auto.Text = "سعر 5ث / تحليل 30ث";
        var inspect = new Button { Text = "تحليل السهم", AutoSize = true }; top.Controls.Add(frame); top.Controls.Add(inspect); inspect.Click += async (_, __) => await InspectAsync();
        var boards = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 60, WrapContents = false, AutoScroll = true, FlowDirection = FlowDirection.RightToLeft, BackColor = BackColor };
        string[] titles = ["الكل", "أفضل الفرص", "ترقب الاستعادة", "شراء حديث", "بيع حديث", "قرب الهدف"];
        // Filter index for each card, in card order; ApplyFilter holds an identical array for the
        // counts, and the two must stay in step.
        int[] indices = [0, 7, 8, 9, 10, 12];
        Color[] colors = [Color.FromArgb(48, 66, 87), Color.SeaGreen, Color.DarkGoldenrod, Color.Teal, Color.IndianRed, Color.DarkSlateBlue];
        for (int i = 0; i < cards.Length; i++)
        {
            // Copies the loop variable so each click handler captures its own card index.
            int k = i;
            var button = cards[i] = new Button { Text = titles[i] + "\n—", Width = 165, Height = 50, BackColor = colors[i], ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Tag = titles[i] };
            button.FlatAppearance.BorderSize = 0;
            // Setting SelectedIndex raises SelectedIndexChanged, which runs ApplyFilter.
            button.Click += (_, __) => filter.SelectedIndex = indices[k];
            boards.Controls.Add(button);
        }
        var help = new Button { Text = "شرح", AutoSize = true }; top.Controls.Add(help); help.Click += (_, __) => MessageBox.Show(this, "فاصل يومي. شمعة اليوم قراءة جارية ولا تؤكد إشارات.\nSwing الافتراضي يؤكد القمة/القاع بعد 55 جلسة.\nدبل كلك لعرض الشارت. تاريخ الإشارة يخص آخر صفقة افتراضية وقد تكون منتهية؛ راجع حالة الصفقة.\nالأهداف 1R و2R و3R والوقف ATR13 × 1.5.\nهذه نسخة مستقلة وليست مطابقة مُختبرة لكود TradingView.", "شرح المؤشر");
        // Each column is bound by name to a table column; the derived ones (LivePrice, Stage,
        // Flow, AgeDays and so on) are filled by Prepare and Classify rather than by the server.
        Add("Symbol", "الرمز", 80); Add("Name", "الشركة", 160); Add("Close", "السعر", 85, "0.00"); Add("DistancePct", "البعد عن VWAP %", 125, "0.00"); Add("State", "حالة الموجة", 250); Add("SignalMeaning", "تفسير آخر إشارة", 300);
        Add("Trend", "الاتجاه", 80); Add("VWAP", "VWAP", 90, "0.00"); Add("Strength", "القوة", 75, "0"); Add("Date", "جلسة السعر", 110, "yyyy-MM-dd");
        Add("AnchorDate", "بداية الموجة", 110, "yyyy-MM-dd"); Add("Signal", "آخر إشارة", 85); Add("SignalDate", "تاريخ الإشارة", 110, "yyyy-MM-dd"); Add("TradeState", "حالة الصفقة", 190);
        Add("Entry", "سعر الإشارة", 100, "0.00"); Add("Stop", "الوقف", 85, "0.00"); Add("TP1", "مستوى هدف 1", 110, "0.00"); Add("TP2", "مستوى هدف 2", 110, "0.00"); Add("TP3", "مستوى هدف 3", 110, "0.00");
        Add("LivePrice", "آخر سعر / قراءة", 95, "0.00"); Add("LiveDistance", "بعد حي %", 95, "0.00");
        Add("Stage", "مرحلة الرصد", 185); Add("AgeDays", "عمر الإشارة (يوم)", 115, "0"); Add("Flow", "السيولة اليومية", 140, "N0"); Add("NextDistance", "للـهدف %", 100, "0.00");
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(41, 57, 77); grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        grid.DefaultCellStyle.BackColor = BackColor; grid.DefaultCellStyle.ForeColor = ForeColor; grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(45, 78, 110);
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(29, 39, 52); grid.RowTemplate.Height = 34; grid.ColumnHeadersHeight = 44;
        foreach (var button in top.Controls.OfType<Button>()) { button.BackColor = Color.FromArgb(38, 76, 97); button.ForeColor = Color.White; button.FlatStyle = FlatStyle.Flat; }
        grid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
        // Moves the live columns next to the price; the null-forgiving lookups depend on those
        // columns having been added above.
        grid.Columns["LivePrice"]!.DisplayIndex = 2; grid.Columns["Stage"]!.DisplayIndex = 3; grid.Columns["LiveDistance"]!.DisplayIndex = 4; grid.Columns["Flow"]!.DisplayIndex = 5;
        // The grid is added first, so its Fill docking takes whatever space the later-added top
        // and bottom panels leave.
        Controls.Add(grid); Controls.Add(analysis); Controls.Add(status); Controls.Add(boards); Controls.Add(top);
        // Called once directly so the compact column set applies before any change of the
        // checkbox.
        allColumns.CheckedChanged += (_, __) => SetColumns(); SetColumns();
        ranking.SelectedIndexChanged += (_, __) => ApplyFilter();
        grid.SelectionChanged += (_, __) => { if (!updating) ShowAnalysis(); };
        quoteTimer.Tick += async (_, __) => { if (Visible && auto.Checked) await RefreshQuotesAsync(); };
        refresh.Click += async (_, __) => await LoadAsync(); timer.Tick += async (_, __) => { if (Visible && auto.Checked) await LoadAsync(); };
        search.TextChanged += (_, __) => ApplyFilter(); filter.SelectedIndexChanged += (_, __) => ApplyFilter();
        // Manual starts disabled because mode index 0 is selected above and the handler has not
        // fired yet.
        mode.SelectedIndexChanged += (_, __) => { manual.Enabled = mode.SelectedIndex == 3; pivot.Enabled = mode.SelectedIndex < 2; }; manual.Enabled = false;
        tips.SetToolTip(mode, "Swing: قمة/قاع بعد تأكيد يمين ويسار. كسر الهيكل: إغلاق يتجاوز طرفًا مؤكدًا. Fast: أطراف آخر 30 شمعة. يدوي: من التاريخ المختار. تغيير الوضع يطبق عند التحديث.");
        tips.SetToolTip(filter, "إعادة الاختبار قد تكون صاعدة أو هابطة. موجة صاعدة وحدها لا تعني دخولًا. حالة الصفقة وتاريخ الإشارة يخصان آخر صفقة افتراضية.");
        tips.SetToolTip(pivot, "عدد شموع التأكيد على كل جانب؛ 55 يعني انتظار 55 جلسة بعد القمة أو القاع في وضع Swing.");
        tips.SetToolTip(away, "شموع متتالية بعيدة عن منطقة VWAP قبل قبول العودة إليه.");
        tips.SetToolTip(strength, "فلتر توافق الشروط من 0 إلى 100؛ ليس احتمال نجاح. صفر يعطله.");
        grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0) await OpenChartAsync(e.RowIndex); };
        grid.CellFormatting += (_, e) =>
        {
            // Skips header cells and rows not bound to a DataRowView.
            if (e.RowIndex < 0 || grid.Rows[e.RowIndex].DataBoundItem is not DataRowView row) return;
            string column = grid.Columns[e.ColumnIndex].DataPropertyName!;
            // Reads the companion TP1Hit, TP2Hit or TP3Hit column and highlights the target only
            // when it holds true.
            if ((column is "TP1" or "TP2" or "TP3") && row[column + "Hit"] is bool hit && hit) e.CellStyle!.ForeColor = Color.Turquoise;
            // The colour is chosen by substring match on the stage text, checked in this order,
            // with light grey as the fallback.
            if (column == "Stage" && row[column] as string is string stage) e.CellStyle!.ForeColor = stage.Contains("ترقب") ? Color.Gold : stage.Contains("شراء") ? Color.LightGreen : stage.Contains("بيع") ? Color.Salmon : Color.LightGray;
            // Non-negative distances, meaning price at or above VWAP, are green; negative ones are
            // salmon.
            if ((column == "DistancePct" || column == "LiveDistance") && row[column] is double distance) e.CellStyle!.ForeColor = distance >= 0 ? Color.LightGreen : Color.Salmon;
        };
        // Loading runs before the quote pass because RefreshQuotesAsync returns immediately while
        // data is still null.
        Shown += async (_, __) => { timer.Start(); quoteTimer.Start(); await LoadAsync(); await RefreshQuotesAsync(); };
    }
    /// <summary>
    /// NullValue makes DBNull cells, which is how Put stores non-finite numbers, display as a dash.
    /// </summary>
    private void Add(string key, string title, int width, string format = "") => grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = key, Name = key, HeaderText = title, Width = width, DefaultCellStyle = new DataGridViewCellStyle { Format = format, NullValue = "—", Alignment = DataGridViewContentAlignment.MiddleCenter } });
    private string Route(string? symbol = null)
    {
        string value = mode.SelectedIndex == 1 ? "Structure break" : mode.SelectedIndex == 2 ? "Fast" : mode.SelectedIndex == 3 ? "Manual" : "Swing";
        // Decimal control values are formatted as-is and the manual date is always sent in
        // invariant yyyy-MM-dd form; for example mode 0 with defaults gives
        // mode=Swing&pivot=55&away=5&minStrength=0 plus manualDate. The symbol parameter is
        // appended only when one is given.
        return $"api/scanners/structure-vwap?mode={Uri.EscapeDataString(value)}&pivot={pivot.Value}&away={away.Value}&minStrength={strength.Value}&manualDate={manual.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}" + (symbol == null ? "" : "&symbol=" + Uri.EscapeDataString(symbol));
    }
    private async Task LoadAsync()
    {
        // The route is captured before the await so that loadedRoute records exactly what was
        // requested, even if the controls change during the call.
        if (busy || quoteBusy || closing) return; busy = true; refresh.Enabled = false; string route = Route(); status.Text = "جار حساب المؤشر على السيرفر…";
        try
        {
            // Selection and scroll position are saved by symbol and index so they can be restored
            // after the view is rebound.
            string? selected = (grid.CurrentRow?.DataBoundItem as DataRowView)?["Symbol"]?.ToString();
            int scroll = grid.FirstDisplayedScrollingRowIndex;
            var fresh = await MarketDataApi.ReadTableAsync(route, lifetime.Token);
            // If the form closed during the request, the new table is disposed and nothing is
            // touched.
            if (closing) { fresh.Dispose(); return; }
            // The column is added when the server omits it; every row's value is overwritten below
            // either way.
            if (!fresh.Columns.Contains("SignalMeaning")) fresh.Columns.Add("SignalMeaning", typeof(string));
            // Chooses one of three explanations by comparing Signal with the two signal values;
            // anything else, including empty, gets the third text.
            foreach (DataRow row in fresh.Rows)
                row["SignalMeaning"] = row["Signal"].ToString() == "شراء" ? "إشارة صاعدة — أهداف أعلى سعر الإشارة"
                    : row["Signal"].ToString() == "بيع" ? "إشارة هابطة — أهداف أدنى سعر الإشارة"
                    : "لا توجد إشارة دخول";
            Prepare(fresh);
            // The new table is bound through ApplyFilter before the old one is disposed, so the
            // grid is never left bound to a disposed table.
            var old = data; data = fresh; loadedRoute = route; ApplyFilter(); old?.Dispose();
            foreach (DataGridViewRow row in grid.Rows)
                if ((row.DataBoundItem as DataRowView)?["Symbol"]?.ToString() == selected) { grid.CurrentCell = row.Cells[0]; break; }
            // Scroll is restored only when the saved index still exists in the new row set; -1,
            // meaning no rows before, is skipped.
            if (scroll >= 0 && scroll < grid.RowCount) grid.FirstDisplayedScrollingRowIndex = scroll;
            // The time shown is UTC plus three hours, the same clock Classify uses to decide what
            // counts as today.
            status.Text = $"{fresh.Rows.Count} سهم | تحليل يومي {DateTime.UtcNow.AddHours(3):HH:mm:ss} | شمعة اليوم غير مؤكدة | {quoteStatus}";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) { if (!closing) status.Text = "تعذر التحديث: " + ex.Message; }
        finally { busy = false; if (!closing) refresh.Enabled = true; }
    }
    private void ApplyFilter()
    {
        if (data == null) return;
        // Escapes text for a DataView LIKE pattern: quotes are doubled, and [, % and * are wrapped
        // in brackets. The [ is replaced first so the brackets added afterwards are not escaped
        // again; for example a%b becomes a[%]b.
        string escaped = search.Text.Trim().Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]");
        // An empty search gives LIKE '%%', which matches every non-null Symbol or Name.
        string condition = $"(Symbol LIKE '%{escaped}%' OR Name LIKE '%{escaped}%')";
        if (filter.SelectedIndex == 1) condition += " AND Active = true AND Signal = 'شراء'";
        if (filter.SelectedIndex == 2) condition += " AND State = 'إعادة اختبار مؤكدة'"; if (filter.SelectedIndex == 3) condition += " AND Trend = 'صاعد'";
        if (filter.SelectedIndex == 4) condition += " AND State = 'إعادة اختبار مؤكدة' AND Trend = 'صاعد'"; if (filter.SelectedIndex == 5) condition += " AND State = 'إعادة اختبار مؤكدة' AND Trend = 'هابط'";
        // Indices 7 and above delegate to SmartCondition, which holds the stage-based conditions
        // shared with the cards.
        if (filter.SelectedIndex == 6) condition += " AND Active = true AND Signal = 'بيع'"; if (filter.SelectedIndex >= 7) condition += " AND " + SmartCondition(filter.SelectedIndex);
        string? selected = (grid.CurrentRow?.DataBoundItem as DataRowView)?["Symbol"]?.ToString();
        int scroll = grid.FirstDisplayedScrollingRowIndex;
        // Horizontal offset is saved too, because rebinding the DataSource resets it.
        int offset = grid.HorizontalScrollingOffset;
        updating = true;
        try
        {
            data.DefaultView.RowFilter = condition;
            // The default ranking sorts by SmartRank, then Strength, then NearRank; the rank
            // values come from Classify.
            data.DefaultView.Sort = ranking.SelectedIndex switch {
                1 => "SignalDate DESC, Strength DESC",
                2 => "NearRank ASC, Strength DESC",
                3 => "Strength DESC",
                _ => "SmartRank DESC, Strength DESC, NearRank ASC"
            };
            grid.DataSource = data.DefaultView;
            foreach (DataGridViewRow row in grid.Rows)
                if ((row.DataBoundItem as DataRowView)?["Symbol"]?.ToString() == selected)
                { grid.CurrentCell = row.Cells["Symbol"]; break; }
            if (scroll >= 0 && scroll < grid.RowCount)
                grid.FirstDisplayedScrollingRowIndex = scroll;
            grid.HorizontalScrollingOffset = offset;
        }
        finally { updating = false; }
        int[] indices = [0, 7, 8, 9, 10, 12];
        // Counts come from data.Select over the whole table, so they ignore the search text and
        // the selected filter; index 0 passes an empty expression, which selects all rows.
        for (int i = 0; i < cards.Length; i++) cards[i].Text = cards[i].Tag + "\n" + data.Select(indices[i] == 0 ? "" : SmartCondition(indices[i])).Length;
        // Called once here, because the selection changes made above were suppressed by the
        // updating flag.
        ShowAnalysis();
    }
    /// <summary>
    /// Converts through an invariant string so stored doubles, decimals and numeric strings all
    /// parse; a missing column, DBNull, unparsable or infinite value gives NaN.
    /// </summary>
    private static double Num(DataRow r, string key) => r.Table.Columns.Contains(key) && !r.IsNull(key) && double.TryParse(Convert.ToString(r[key], CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double v) && double.IsFinite(v) ? v : double.NaN;
    /// <summary>
    /// A missing column gives an empty string, and Convert.ToString turns DBNull into an empty
    /// string as well.
    /// </summary>
    private static string Txt(DataRow r, string key) => r.Table.Columns.Contains(key) ? Convert.ToString(r[key]) ?? "" : "";
    /// <summary>
    /// Parses with the current culture and drops the time part; unparsable or empty text gives
    /// null.
    /// </summary>
    private static DateTime? Day(DataRow r, string key) => DateTime.TryParse(Txt(r, key), out var d) ? d.Date : null;
    private static string F(double v) => double.IsFinite(v) ? v.ToString("0.00") : "—";
    /// <summary>
    /// Non-finite values are stored as DBNull so the cell shows a dash and numeric comparisons in
    /// filters skip them.
    /// </summary>
    private static void Put(DataRow r, string k, double v) => r[k] = double.IsFinite(v) ? v : DBNull.Value;
    /// <summary>
    /// Maps filter and card indices 7 to 12 to DataView expressions on SmartRank or the Stage text
    /// written by Classify; any other index gives an always-true expression.
    /// </summary>
    private static string SmartCondition(int i) => i switch {
        7 => "SmartRank >= 2",
        8 => "Stage = 'ترقب الاستعادة'",
        9 => "Stage = 'شراء حديث نشط'",
        10 => "Stage = 'بيع حديث نشط'",
        11 => "Stage = 'إشارة سابقة / منتهية'",
        12 => "Stage = 'قرب هدف صاعد'",
        _ => "1=1"
    };
    private void SetColumns()
    {
        // Thirteen columns make up the compact view; the rest appear only when the all-columns box
        // is checked.
        HashSet<string> simple = ["Symbol", "Name", "LivePrice", "Stage", "LiveDistance", "Flow", "VWAP", "Strength", "AgeDays", "Entry", "Stop", "TP1", "NextDistance"];
        foreach (DataGridViewColumn c in grid.Columns) c.Visible = allColumns.Checked || simple.Contains(c.Name);
        // The compact view fills the width, and the full view keeps fixed widths and scrolls
        // horizontally.
        grid.AutoSizeColumnsMode = allColumns.Checked ? DataGridViewAutoSizeColumnsMode.None : DataGridViewAutoSizeColumnsMode.Fill;
    }
    private void Prepare(DataTable t)
    {
        // Adds the derived numeric columns when missing so Put and the filter expressions can
        // reference them.
        foreach (string c in new[] { "LivePrice", "LiveDistance", "Flow", "NextDistance", "AgeDays", "NearRank", "SmartRank" })
            if (!t.Columns.Contains(c)) t.Columns.Add(c, typeof(double));
        if (!t.Columns.Contains("Stage")) t.Columns.Add("Stage", typeof(string));
        // LivePrice starts from the scan's Close, so rows can be classified before the first quote
        // pass supplies live prices.
        foreach (DataRow r in t.Rows) { Put(r, "LivePrice", Num(r, "Close")); Classify(r); }
    }
    private void Classify(DataRow r)
    {
        // A row is active only when an Active column exists and holds the boolean true.
        bool active = r.Table.Columns.Contains("Active") && r["Active"] is bool ok && ok;
        double price = Num(r, "LivePrice"), vwap = Num(r, "VWAP"), flow = Num(r, "Flow");
        // Percent distance of price from VWAP; for example price 10.5 against VWAP 10 gives 5. A
        // missing or non-positive input gives NaN.
        double distance = price > 0 && vwap > 0 ? (price / vwap - 1) * 100 : double.NaN;
        // Unknown distances get a very large NearRank so they sort last under the ascending
        // closest-to-VWAP ranking.
        Put(r, "LiveDistance", distance); r["NearRank"] = double.IsFinite(distance) ? Math.Abs(distance) : 1_000_000_000;
        DateTime? price0 = Day(r, "Date"), signal0 = Day(r, "SignalDate"), today = (DateTime.UtcNow.AddHours(3)).Date;
        // Age in days from the signal session to the price session; it is NaN when either date is
        // missing or the signal is later, and a price session two days after the signal gives 2.
        double age = price0.HasValue && signal0.HasValue && price0 >= signal0 ? (price0.Value - signal0.Value).TotalDays : double.NaN;
        Put(r, "AgeDays", age);
        bool buy = active && Txt(r, "Signal") == "شراء", sell = active && Txt(r, "Signal") == "بيع";
        // A NaN age fails the range pattern, so rows without both dates are never current.
        bool current = active && age is >= 0 and <= 3 && price0 == today; double next = double.NaN;
        // For active buys, takes the first target in TP1, TP2, TP3 order that is above price and
        // not marked hit; for example target 11 against price 10 gives 10. If none qualifies, next
        // stays NaN.
        if (active && buy && price > 0) foreach (string key in new[] { "TP1", "TP2", "TP3" })
            { double target = Num(r, key); bool hit = r.Table.Columns.Contains(key + "Hit") && r[key + "Hit"] is bool h && h; if (target > price && !hit) { next = (target / price - 1) * 100; break; } }
        Put(r, "NextDistance", next);
        string stage = "مراقبة"; int rank = 0;
        // The first matching branch wins. Because current requires the price session to be today,
        // the later branches see only today's rows. NaN distances or targets fail every
        // comparison. Ranks are 4 for a fresh buy with positive flow, 3 for one without, 2 for the
        // recovery watch and 1 near a target. Every other stage keeps 0, so the card filter
        // SmartRank >= 2 counts only fresh buys and recovery watches.
        if (price0 != today) stage = "بيانات جلسة سابقة";
        else if (current && buy && distance >= 0 && next <= 0.5) { stage = "قرب هدف صاعد"; rank = 1; }
        else if (current && buy && distance >= 0) { stage = "شراء حديث نشط"; rank = flow > 0 ? 4 : 3; }
        else if (current && sell && distance < 0) stage = "بيع حديث نشط";
        else if (distance is >= -0.5 and <= 0 && flow > 0) { stage = "ترقب الاستعادة"; rank = 2; }
        else if (signal0 != null && (!active || age > 3)) stage = "إشارة سابقة / منتهية";
        r["Stage"] = stage; r["SmartRank"] = rank;
    }
    private async Task RefreshQuotesAsync()
    {
        // Nothing to update until a full load has produced a table.
        if (busy || quoteBusy || closing || data == null) return; quoteBusy = true;
        try
        {
            using var live = await MarketDataApi.ReadTableAsync("api/scanners/smart-vwap/live", lifetime.Token);
            if (closing || data == null) return;
            // A missing column throws with that column's name, which sends control to the catch
            // below and clears all live values.
            foreach (string c in new[] { "ID", "Date", "Close", "expert" }) if (!live.Columns.Contains(c)) throw new FormatException(c);
            // Live rows are grouped by ID, and duplicates are kept as arrays so a symbol with more
            // than one live row can be rejected below.
            var map = live.AsEnumerable().GroupBy(r => Txt(r, "ID")).ToDictionary(g => g.Key, g => g.ToArray());
            updating = true;
            try {
                foreach (DataRow r in data.Rows)
                {
                    // Live price and flow are cleared first so a row without a matching live quote
                    // does not keep stale values.
                    Put(r, "LivePrice", double.NaN); Put(r, "Flow", double.NaN);
                    // A live quote is used only when exactly one live row matches, its date equals
                    // the row's scan date, and that date is today on the UTC plus three clock.
                    if (map.TryGetValue(Txt(r, "Symbol"), out var rows) && rows.Length == 1 && Day(rows[0], "Date") == Day(r, "Date") && Day(r, "Date") == (DateTime.UtcNow.AddHours(3)).Date)
                    {
                        Put(r, "LivePrice", Num(rows[0], "Close")); Put(r, "Flow", Num(rows[0], "expert"));
                    }
                    // Every row is re-classified, since its price, flow and therefore distance,
                    // stage and rank may have changed.
                    Classify(r);
                }
            } finally { updating = false; }
            quoteStatus = "آخر قراءة سعر " + DateTime.UtcNow.AddHours(3).ToString("HH:mm:ss") + " | السيولة تقديرية";
            status.Text = "يومي | " + quoteStatus + " | VWAP من آخر فحص يومي";
            // Rebinds the view so the new stages affect the filter, sort order and card counts.
            ApplyFilter();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!closing && data != null) { foreach (DataRow r in data.Rows) { Put(r, "LivePrice", double.NaN); Put(r, "Flow", double.NaN); Classify(r); } status.Text = "تعذر تحديث السعر — " + ex.Message; ApplyFilter(); } }
        finally { quoteBusy = false; }
    }
    private void ShowAnalysis()
    {
        if (grid.CurrentRow?.DataBoundItem is not DataRowView selected) { analysis.Text = "اختر سهماً لعرض التحليل"; return; }
        // Colour follows SmartRank: 3 or more is green, exactly 2 is gold, and anything else,
        // including NaN, is the default.
        DataRow r = selected.Row; analysis.ForeColor = Num(r, "SmartRank") >= 3 ? Color.LightGreen : Num(r, "SmartRank") == 2 ? Color.Gold : Color.WhiteSmoke;
        analysis.Text = $"{Txt(r, "Name")} | {Txt(r, "Stage")} | السعر {F(Num(r, "LivePrice"))} | VWAP {F(Num(r, "VWAP"))} | البعد {F(Num(r, "LiveDistance"))}%\n" +
                        $"آخر إشارة: {Txt(r, "Signal")} | الحالة الأصلية: {Txt(r, "TradeState")} | العمر بالأيام: {F(Num(r, "AgeDays"))} | السيولة التقديرية: {F(Num(r, "Flow"))}\n" +
                        "التصنيف للمراقبة فقط؛ الإشارة اليومية الحالية غير مؤكدة. اختر الفاصل واضغط تحليل السهم لقراءة الشموع المغلقة.";
    }
    private async Task InspectAsync()
    {
        if (busy || quoteBusy || closing || grid.CurrentRow?.DataBoundItem is not DataRowView selected) return;
        // The daily frame has no intraday calculation and opens the daily chart instead.
        if (frame.SelectedIndex == 0) { await OpenChartAsync(grid.CurrentRow.Index); return; }
        string symbol = Txt(selected.Row, "Symbol"), name = Txt(selected.Row, "Name");
        // Maps the frame index to bucket minutes; 5-minute buckets use a 5-minute candle source,
        // and all larger buckets are built from 15-minute candles.
        int[] actual = [0, 5, 15, 30, 60]; int minutes = actual[frame.SelectedIndex];
        int source = minutes == 5 ? 5 : 15;
        busy = true;
        try {
            using var t = await MarketDataApi.ReadTableAsync(minutes == 5 ? "api/chart/msb-intraday-5m" : "api/chart/swing-intraday", lifetime.Token);
            if (closing) return;
            foreach (string c in new[] { "Symbol", "CandleStart", "Open", "High", "Low", "Close" })
                if (!t.Columns.Contains(c)) throw new FormatException(c);
            // Accepts either capitalisation of the volume column; without volume no VWAP can be
            // computed, so the call fails.
            string vol = t.Columns.Contains("Volume") ? "Volume" : t.Columns.Contains("VOLUME") ? "VOLUME" : "";
            if (vol == "") throw new FormatException("مصدر الشموع لا يعرض حجم التداول؛ لا يمكن حساب VWAP اللحظي.");
            var now = DateTime.UtcNow.AddHours(3);
            // Keeps this symbol's candles with a parseable start time, and only those that have
            // closed, meaning start plus source minutes is no later than now.
            var raw = t.AsEnumerable().Where(r => Txt(r, "Symbol") == symbol && DateTime.TryParse(Txt(r, "CandleStart"), out _))
                .Select(r => (D: Convert.ToDateTime(r["CandleStart"]), O: Num(r, "Open"), H: Num(r, "High"), L: Num(r, "Low"), C: Num(r, "Close"), V: Num(r, vol)))
                .Where(b => b.D.AddMinutes(source) <= now).OrderBy(b => b.D).ToArray();
            if (raw.Length == 0) throw new FormatException("لا توجد شموع مغلقة.");
            // Only the latest session present in the data is analysed.
            var day = raw[^1].D.Date; var bars = raw.Where(b => b.D.Date == day).ToArray();
            // Each candle must have a positive low, a high and low enclosing open and close, and
            // finite non-negative volume, and no start time may repeat.
            if (bars.Any(b => !(b.L > 0 && b.H >= Math.Max(b.O, b.C) && b.L <= Math.Min(b.O, b.C) && b.V >= 0 && double.IsFinite(b.V))) || bars.GroupBy(b => b.D).Any(g => g.Count() != 1)) throw new FormatException("شموع أو أحجام ناقصة أو مكررة.");
            // The session must start at 10:00 with each candle exactly source minutes after the
            // previous one, so the cumulative VWAP always starts from the session open.
            if (bars[0].D.TimeOfDay != TimeSpan.FromHours(10) || bars.Where((b, i) => i > 0 && b.D != bars[i - 1].D.AddMinutes(source)).Any()) throw new FormatException("تغطية الجلسة غير مكتملة من 10:00؛ لا نحسب VWAP جزئياً.");
            double sum = 0, volume = 0, prior = double.NaN, priorClose = double.NaN, currentV = double.NaN, close = double.NaN;
            int groups = 0; bool crossed = false, retest = false;
            // Buckets each candle by flooring its minute of day to a multiple of the chosen frame;
            // for example, for 30 minutes, 15-minute candles at 10:00 and 10:15 both fall in the
            // 10:00 bucket.
            foreach (var g in bars.GroupBy(b => b.D.Date.AddMinutes((int)(b.D.TimeOfDay.TotalMinutes / minutes) * minutes)))
            {
                // A bucket must hold exactly minutes divided by source candles, such as two for 30
                // minutes or four for 60. Since candles are contiguous from the aligned 10:00
                // start, only the final bucket can be short, and it is left out.
                var a = g.ToArray(); if (a.Length != minutes / source) continue;
                // Accumulates typical price (high + low + close) / 3 times volume across the
                // session, so currentV is a cumulative session VWAP rather than a per-bucket one.
                foreach (var b in a) { sum += (b.H + b.L + b.C) / 3 * b.V; volume += b.V; }
                if (volume <= 0) continue; currentV = sum / volume; close = a[^1].C;
                // Only the last completed bucket's flags survive the loop. A cross means the
                // previous close was at or below the previous VWAP and this close is above the
                // current VWAP.
                groups++; crossed = double.IsFinite(prior) && priorClose <= prior && close > currentV;
                // A retest means the previous close was above VWAP, this bucket's low touched the
                // current VWAP, and it still closed above it.
                retest = double.IsFinite(prior) && priorClose > prior && a.Min(b => b.L) <= currentV && close > currentV;
                prior = currentV; priorClose = close;
            }
            if (groups == 0) throw new FormatException("لا توجد مجموعات مكتملة بحجم موجب.");
            // Cross takes priority over retest, then position relative to VWAP decides.
            string stage = crossed ? "استعادة في آخر شمعة مغلقة" : retest ? "إعادة اختبار محتملة" : close > currentV ? "فوق VWAP" : "عند/دون VWAP";
            analysis.ForeColor = close > currentV ? Color.LightGreen : Color.Gold;
            analysis.Text = $"{name} | {minutes} دقيقة | جلسة {day:yyyy-MM-dd} | {stage}\nإغلاق {F(close)} | Session VWAP {F(currentV)} | البعد {F((close / currentV - 1) * 100)}% | مجموعات {groups}\n" +
                            $"حساب من بداية الجلسة باستخدام السعر النموذجي وحجم شموع المصدر، وليس VWAP الهيكلي اليومي. {(day != now.Date ? "جلسة سابقة." : "شموع مغلقة فقط.")}";
            MessageBox.Show(this, analysis.Text, "تحليل VWAP اللحظي");
        } catch (OperationCanceledException) { } catch (Exception ex) { if (!closing) MessageBox.Show(this, ex.Message, "تعذر تحليل VWAP اللحظي"); }
        finally { busy = false; }
    }
    private async Task OpenChartAsync(int index)
    {
        // Only busy is checked here, so a chart can open during a quote pass; a non-null data
        // implies a successful load, so loadedRoute is set.
        if (busy || data == null || grid.Rows[index].DataBoundItem is not DataRowView row) return;
        string symbol = row["Symbol"].ToString()!, name = row["Name"].ToString()!;
        // Reuses the loaded scan parameters and adds the symbol, matching how Route builds its
        // symbol form.
        string route = loadedRoute + "&symbol=" + Uri.EscapeDataString(symbol);
        busy = true;
        // If the form closed during the request, the series is disposed instead of being shown.
        try { var series = await MarketDataApi.ReadTableAsync(route, lifetime.Token); if (closing) { series.Dispose(); return; } new StructureVwapChart(series, symbol + " — " + name).Show(this); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) { if (!closing) status.Text = "تعذر تحميل الشارت: " + ex.Message; }
        finally { busy = false; }
    }
    /// <summary>
    /// Closing is set first so any awaits still pending discard their results, and then the timers
    /// stop, the token is cancelled and the table is disposed.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { closing = true; timer.Stop(); timer.Dispose(); quoteTimer.Stop(); quoteTimer.Dispose(); lifetime.Cancel(); data?.Dispose(); tips.Dispose(); base.OnFormClosed(e); }
}
