/*
 * Shows stocks returned by StockChartUI.ScanLiquidityBreakouts in a grid, rescans every ten
 * seconds, and keeps a per-symbol record of first nomination time, price, level and mode for a
 * seven-day window, saved as XML under local application data. On Shown, the saved record is
 * loaded, one refresh runs, and then the timer starts. Each refresh runs the scan on a worker
 * thread. MergeTracking stamps matched rows with first-nomination data from the previous table and
 * appends earlier nominees that no longer match. The new table then replaces the old one as the
 * grid source, selection and scroll are restored, and the record is saved. View mode and search
 * text act only through the DataView RowFilter, and the details pane renders the current row.
 */
using System.ComponentModel;
using System.Data;
using System.Diagnostics;

namespace MarketExplorerWinForms;

/// <summary>
/// Right-to-left form that owns the DataTable held in data; that table is disposed when a refresh
/// replaces it and when the form closes.
/// </summary>
public sealed class LiquidityMonitorForm : Form
{
    private readonly DataGridView grid = new();
    private readonly TextBox search = new() { Width = 180 };
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(6) };
    private readonly RichTextBox details = new() { Dock = DockStyle.Bottom, Height = 155, ReadOnly = true };
    /// <summary>
    /// Ticks every 10,000 ms on the UI thread and calls RefreshAsync; a tick that arrives while a
    /// scan is still awaited is dropped by the busy check rather than queued.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 10_000 };
    /// <summary>
    /// Cancelled once, on FormClosing, and never recreated, so every RefreshAsync after closing
    /// returns at its first check; it is also passed to the scan so a running scan can stop.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource cancel = new();
    private readonly Label countLabel = new();
    private readonly Label emptyLabel = new();
    private readonly ComboBox viewMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 185 };
    private readonly ComboBox entryMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
    private readonly Button refresh = new() { Text = "تحديث الآن", AutoSize = true };
    /// <summary>
    /// Table currently bound to the grid through its DefaultView; it holds matched rows and
    /// preserved earlier nominees; null until a saved record loads or the first scan succeeds.
    /// </summary>
    private DataTable? data;
    /// <summary>
    /// busy spans a whole RefreshAsync so clicks, ticks and entry-mode changes during a scan are
    /// ignored; binding is true while the data source is swapped, so the SelectionChanged storm
    /// from rebinding does not redraw the details pane.
    /// </summary>
    private bool busy, binding;
    /// <summary>
    /// Calendar day on a UTC+3 clock, used as the end of the tracking window; it is recomputed in
    /// LoadDailyTracking and MergeTracking, so the window moves forward on its own across midnight.
    /// </summary>
    private DateTime trackingDay = DateTime.UtcNow.AddHours(3).Date;
    /// <summary>
    /// The window covers today plus the six days before it: oldest = day.AddDays(1 - 7), so with
    /// day on the 10th a FirstAt on the 4th is kept and one on the 3rd expires.
    /// </summary>
    const int TrackingDays = 7;
    /// <summary>
    /// Suffix appended to the status text after a load or save failure; a successful save clears
    /// it.
    /// </summary>
    private string trackingWarning = "";

    /// <summary>
    /// Columns are created through Add before ApplyModernLayout, because the layout code looks
    /// columns up by name and would throw on a missing key.
    /// </summary>
    public LiquidityMonitorForm()
    {
        Text = "مراقب الاختراقات — مستكشف السوق"; Size = new Size(1280, 820); MinimumSize = new Size(1000, 640);
        AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterParent;
        RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; Font = new("Tahoma", 10, FontStyle.Bold);
        BackColor = Color.FromArgb(20, 26, 35); ForeColor = Color.WhiteSmoke;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(7), FlowDirection = FlowDirection.RightToLeft };
        refresh.BackColor = Color.FromArgb(40, 70, 100);
        refresh.ForeColor = ForeColor;
        var help = new Button { Text = "شروط الفلتر", AutoSize = true, BackColor = refresh.BackColor, ForeColor = ForeColor };
        // Index 1 makes RefreshAsync pass allowUnconfirmed = true to the scan; the displayed text
        // is stored as FirstMode for new nominations.
        entryMode.Items.AddRange(["اختراق مؤكد بالإغلاق فقط", "إيجابية لحظية — دون انتظار الإغلاق"]);
        entryMode.SelectedIndex = 0;
        // Indices map to the RowFilter in ApplySearch: 0 shows matched rows, 1 shows unmatched
        // rows, 2 applies no filter; configureColumns treats any index other than 0 as the history
        // layout.
        viewMode.Items.AddRange(["المطابقة الآن", "سبق ترشيحها — غير مطابقة", "كل الترشيحات"]);
        viewMode.SelectedIndex = 0;
        bar.Controls.AddRange([refresh, entryMode, viewMode, new Label { Text = "بحث:", AutoSize = true }, search, help]);
        var note = new Label { Dock = DockStyle.Top, Height = 55, Padding = new Padding(8), Text =
            "اختراق السوبرترند + استوكاستك إيجابي + سيولة يومية موجبة + اختراق EMA20 + اتجاه صاعد\nإغلاق مكتمل فوق مستوى الاختراق والسعر الحالي فوقه | يومي | تأكيد القاع: شمعة واحدة" };

        grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AutoGenerateColumns = false; grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false; grid.RowHeadersVisible = false; grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.BackgroundColor = BackColor;
        grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(32, 48, 67);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = ForeColor; grid.DefaultCellStyle.BackColor = Color.FromArgb(25, 33, 44);
        grid.DefaultCellStyle.ForeColor = ForeColor; grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(50, 74, 100);
        grid.DefaultCellStyle.SelectionForeColor = Color.White; grid.RowTemplate.Height = 34; grid.ColumnHeadersHeight = 48;
        // Each key is both the column Name and its DataPropertyName, so it must match a column of
        // the scan table or one that MergeTracking adds; the same names appear in
        // LoadDailyTracking's schema check.
        Add("Symbol", "الرمز", 70); Add("Name", "الشركة", 145); Add("EntryStatus", "حالة الدخول", 200);
        Add("Last", "السعر الحالي", 100, "0.##"); Add("Flow", "التدفق اليومي التقديري", 140, "#,##0.00");
        Add("EntryLevel", "مستوى الاختراق", 120, "0.##"); Add("Distance", "فوق الاختراق %", 120, "0.00"); Add("Trend", "الاتجاه", 75);
        Add("Ema20", "EMA20", 95, "0.##"); Add("Supertrend", "السوبرترند", 100, "0.##"); Add("K", "Stoch K", 85, "0.00");
        Add("D", "Stoch D", 85, "0.00"); Add("BreakDate", "تاريخ تأكيد الاختراق", 140, "yyyy-MM-dd"); Add("SuperDate", "اختراق السوبرترند", 140, "yyyy-MM-dd");
        Add("EmaDate", "اختراق EMA20", 130, "yyyy-MM-dd"); Add("SessionDate", "جلسة السعر", 120, "yyyy-MM-dd"); Add("FirstAt", "أول ترشيح", 150, "MM-dd HH:mm:ss");
        Add("FirstPrice", "سعر الترشيح", 100, "0.##"); Add("Since", "من الترشيح %", 110, "+0.00;-0.00;0.00");
        details.BackColor = BackColor; details.ForeColor = ForeColor; details.Font = Font;
        // This docking is temporary: ApplyModernLayout moves every one of these controls into a
        // TableLayoutPanel.
        Controls.AddRange([grid, details, status, note, bar]);
        ApplyModernLayout(bar, note, help);

        // Changing the entry mode triggers a full rescan because it changes the scan input, while
        // view mode and search only refilter the existing table.
        refresh.Click += async (_, _) => await RefreshAsync();
        entryMode.SelectedIndexChanged += async (_, _) => await RefreshAsync();
        viewMode.SelectedIndexChanged += (_, _) => ApplySearch();
        search.TextChanged += (_, _) => ApplySearch();
        // Details are redrawn on every selection change except during rebinding; RefreshAsync then
        // calls ShowDetails once itself.
        grid.SelectionChanged += (_, _) => { if (!binding) ShowDetails(); };
        // Moves the current cell onto the Name column, which stays visible in every column layout,
        // so that CurrentRow is the clicked row before OpenChart reads it.
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { grid.CurrentCell = grid.Rows[e.RowIndex].Cells["Name"]; OpenChart(); } };
        var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
        menu.Items.Add("شارت القيعان", null, (_, _) => OpenChart());
        // Selected returns an empty string when there is no current row, and in that case no form
        // is opened.
        menu.Items.Add("المحلل الرقمي", null, (_, _) => { if (Selected() != "") new DigitalStockAnalysisForm(Selected()).Show(this); });
        menu.Items.Add("المحلل الذكي", null, (_, _) => { if (Selected() != "") new StockVisualAnalysisForm(Selected()).Show(this); });
        menu.Items.Add("مراقب المضاربة", null, (_, _) => { if (Selected() != "") new Speculation_Monitor(Selected()).Show(this); });
        menu.Items.Add("أهداف السهم", null, (_, _) => { if (Selected() != "") new Enter_Day(Selected(), Convert.ToString(grid.CurrentRow!.Cells["Name"].Value!)!).Show(this); });
        // Cancelling the opening when there is no current row is what lets the handlers above
        // dereference grid.CurrentRow.
        menu.Opening += (_, e) => e.Cancel = grid.CurrentRow == null; grid.ContextMenuStrip = menu;
        // A right-click first makes the row under the pointer current, so the context menu acts on
        // that row rather than the previous selection.
        grid.CellMouseDown += (_, e) => { if (e.Button == MouseButtons.Right && e.RowIndex >= 0) grid.CurrentCell = grid.Rows[e.RowIndex].Cells["Name"]; };
        help.Click += (_, _) => MessageBox.Show(this, "المتابعة: المطابقة الآن، سبق ترشيحها وغير مطابقة، أو كل الترشيحات. السجل يحتفظ بأول وقت وسعر لآخر 7 أيام على هذا الجهاز حتى بعد إعادة فتح البرنامج؛ والحالة وفق نمط الفحص المختار.\nالمؤكد: ينتظر الإغلاق المكتمل. الإيجابية اللحظية: تشمل المؤكد وغير المؤكد دون انتظار الإغلاق، مع بقاء السعر فوق مستوى الاختراق وEMA20 وبقية الشروط.\nالسوبرترند 10/3، والاستوكاستك 14/3/3: K أعلى من D، والتدفق اليومي a.DailyFlow أكبر من صفر، بنفس محرك المحلل الذكي.\nالاتجاه صاعد: السعر فوق EMA20 والمتوسط يرتفع. يلزم عبور صاعد مرصود للسوبرترند والمتوسط مع بقاء السعر فوقهما. لا يشترط حدوث العبورين في الشمعة نفسها، ولا توجد مهلة عمر إضافية.\nمستوى الاختراق: أعلى سعر بين آخر قاع مؤكد وشمعة تأكيده، وفق حسابات الشارت. القاع يجب أن يظل صالحاً. الإغلاق المكتمل فوق المستوى مطلوب في وضع المؤكد فقط.\nكما في الشارت: شمعة اليوم لا تدخل في تأكيد الإغلاق حتى اليوم التالي بتوقيت الرياض. الشمعة المؤرشفة لها الأولوية كما في المحلل الذكي؛ وعند غيابها تستخدم شمعة DailyPrice. المؤشرات والتدفق والسعر تتحدث أثناء الجلسة وقد يخرج السهم من النتائج.\nالترتيب الافتراضي: أحدث تأكيد ثم أعلى سيولة. تاريخ جلسة السعر ظاهر لتوضيح حداثة البيانات. دبل كلك يفتح شارت القيعان.", "شروط الفلتر");

        // The saved record must be loaded before the first scan so MergeTracking can carry
        // first-nomination data forward; the timer starts only after that scan finishes and only
        // if the form still exists.
        Shown += async (_, _) => { LoadDailyTracking(); await RefreshAsync(); if (!IsDisposed) timer.Start(); };
        timer.Tick += async (_, _) => await RefreshAsync();
        // Stopping the timer and cancelling here comes before FormClosed disposes the timer and
        // the table, so no new refresh starts and an in-flight one discards its result.
        FormClosing += (_, e) => { timer.Stop(); cancel.Cancel(); };
        FormClosed += (_, _) => { timer.Dispose(); data?.Dispose(); };
    }

    /// <summary>
    /// Restyles the controls and rebuilds the whole form into a single seven-row TableLayoutPanel;
    /// it also creates the indicator-details checkbox, whose state is read only by the
    /// configureColumns closure.
    /// </summary>
    private void ApplyModernLayout(FlowLayoutPanel bar, Label title, Button help)
    {
        Color panel = Color.FromArgb(23, 34, 49);
        bar.Dock = DockStyle.Fill; bar.Height = 60; bar.WrapContents = false; bar.AutoScroll = true;
        bar.RightToLeft = RightToLeft.No; bar.FlowDirection = FlowDirection.RightToLeft; bar.BackColor = panel; bar.Padding = new Padding(10);
        // Margins apply only to the controls present at this point; the checkbox added below keeps
        // its own padding.
        foreach (Control c in bar.Controls) c.Margin = new Padding(6, 3, 6, 3);
        foreach (var b in new[] { refresh, help })
        {
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.Padding = new Padding(12, 5, 12, 5);
            b.Height = 36; b.BackColor = b == refresh ? Color.FromArgb(32, 112, 181) : Color.FromArgb(44, 62, 82);
            b.ForeColor = Color.White; b.Cursor = Cursors.Hand;
        }
        entryMode.BackColor = viewMode.BackColor = Color.FromArgb(35, 48, 65);
        entryMode.ForeColor = viewMode.ForeColor = Color.White;
        entryMode.RightToLeft = viewMode.RightToLeft = RightToLeft.Yes;
        search.Width = 120;
        search.Font = new Font("Tahoma", 11f);
        search.BackColor = Color.FromArgb(35, 48, 65); search.ForeColor = Color.White;
        search.BorderStyle = BorderStyle.FixedSingle;
        search.RightToLeft = RightToLeft.Yes;
        var advanced = new CheckBox { Text = "تفاصيل المؤشرات", AutoSize = true, ForeColor = Color.FromArgb(190, 210, 230), Padding = new Padding(3, 6, 3, 0), RightToLeft = RightToLeft.Yes };
        bar.Controls.Add(advanced);
        title.Text = "مراقب الاختراقات — حسابات المحلل الذكي";
        title.Font = new Font("Tahoma", 16f, FontStyle.Bold); title.ForeColor = Color.White;
        title.Dock = DockStyle.Fill; title.TextAlign = ContentAlignment.MiddleRight; title.Padding = new Padding(12, 0, 12, 0);
        countLabel.Dock = DockStyle.Left; countLabel.Width = 240; countLabel.TextAlign = ContentAlignment.MiddleCenter;
        countLabel.ForeColor = Color.FromArgb(72, 222, 165); countLabel.Font = new Font("Tahoma", 11f, FontStyle.Bold);
        countLabel.Text = "جارٍ تحميل النتائج...";
        Panel heading = new() { Dock = DockStyle.Fill, BackColor = panel };
        heading.Controls.Add(title); heading.Controls.Add(countLabel);
        Label subtitle = new()
        {
            Dock = DockStyle.Fill,
            Text = "يومي  •  تأكيد القاع: شمعة واحدة  •  سجل الترشيحات محفوظ 7 أيام  |  دبل كلك للشارت",
            ForeColor = Color.FromArgb(158, 182, 207),
            TextAlign = ContentAlignment.MiddleRight,
            Padding = new Padding(12, 0, 12, 0),
            AutoEllipsis = true
        };
        grid.BorderStyle = BorderStyle.None;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.GridColor = Color.FromArgb(42, 55, 73);
        grid.RowTemplate.Height = 43;
        grid.ColumnHeadersHeight = 52;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(34, 50, 70);
        grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = grid.ColumnHeadersDefaultCellStyle.BackColor;
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Tahoma", 10f, FontStyle.Bold);
        grid.DefaultCellStyle.Font = new Font("Tahoma", 10.5f, FontStyle.Bold);
        grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.DefaultCellStyle.Padding = new Padding(4);
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(43, 75, 108);
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(29, 40, 55);
        grid.AllowUserToResizeRows = false;
        grid.Columns["Name"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        grid.Columns["EntryStatus"]!.HeaderText = "تأكيد الدخول"; grid.Columns["BreakDate"]!.HeaderText = "تاريخ التأكيد";
        grid.Columns["Distance"]!.HeaderText = "فوق المستوى %";
        // Decides column visibility and widths from two inputs, the checkbox and the view mode,
        // and runs again whenever either one changes.
        Action configureColumns = () =>
        {
            string[] detail = { "Trend", "Ema20", "Supertrend", "K", "D", "SuperDate", "EmaDate", "SessionDate", "FirstAt", "FirstPrice", "Since" };
            foreach (var c in detail)
                grid.Columns[c]!.Visible = advanced.Checked;
            // Basic mode fills the grid width by FillWeight; advanced mode stops auto-fill so that
            // the many extra columns take fixed widths and scroll horizontally.
            grid.AutoSizeColumnsMode = advanced.Checked ? DataGridViewAutoSizeColumnsMode.None : DataGridViewAutoSizeColumnsMode.Fill;
            // With advanced off, the history views show the first-nomination columns and hide the
            // breakout columns, and the current view does the reverse; for example, viewMode 1
            // shows FirstAt, FirstPrice and Since and hides EntryLevel, Distance and BreakDate.
            bool history = viewMode.SelectedIndex != 0;
            foreach (var c in new[] { "FirstAt", "FirstPrice", "Since" })
                grid.Columns[c]!.Visible = advanced.Checked || history;
            foreach (var c in new[] { "EntryLevel", "Distance", "BreakDate" })
                grid.Columns[c]!.Visible = advanced.Checked || !history;
            // Both arrays have eight names and are paired with weights by index, so adding a
            // column name here also needs a matching weight.
            var visible = history
                ? new[] { "Symbol", "Name", "EntryStatus", "Last", "Flow", "FirstPrice", "Since", "FirstAt" }
                : new[] { "Symbol", "Name", "EntryStatus", "Last", "Flow", "EntryLevel", "Distance", "BreakDate" };
            var weights = new[] { 65, 145, 180, 90, 130, 100, 100, 125 };
            for (int i = 0; i < visible.Length; i++)
            {
                var column = grid.Columns[visible[i]]!;
                column.MinimumWidth = visible[i] == "Symbol" ? 55 : 75;
                column.FillWeight = weights[i];
                if (advanced.Checked)
                    column.Width = weights[i];
            }
        };
        advanced.CheckedChanged += (_, _) => configureColumns();
        // viewMode has a second SelectedIndexChanged handler, registered earlier in the
        // constructor, which refilters through ApplySearch; this one only changes the columns.
        viewMode.SelectedIndexChanged += (_, _) => configureColumns();
        // Runs once now so the initial columns match the unchecked box and view index 0.
        configureColumns();
        grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string column = grid.Columns[e.ColumnIndex].Name;
            // The two loss statuses show in salmon with their raw text; any other status is shown
            // as confirmed only when it equals the confirmed string exactly, otherwise as
            // unconfirmed. This changes the display only, so sorting and ShowDetails still see the
            // raw value.
            if (column == "EntryStatus")
            {
                string value = Convert.ToString(e.Value)!;
                if (value == "فقد شروط الترشيح" || value == "تعذر تقييم البيانات الحالية")
                    e.CellStyle!.ForeColor = e.CellStyle.SelectionForeColor = Color.Salmon;
                else
                {
                    bool confirmed = value == "اختراق مؤكد بالإغلاق";
                    e.Value = confirmed ? "✓ مؤكد بالإغلاق" : "◷ لحظي غير مؤكد";
                    // FormattingApplied stops the grid from formatting the replaced text again.
                    e.FormattingApplied = true;
                    e.CellStyle!.ForeColor = e.CellStyle.SelectionForeColor = confirmed ? Color.FromArgb(72, 222, 165) : Color.FromArgb(246, 201, 112);
                }
            }
            else if ((column == "Flow" || column == "Since") && e.Value != null && e.Value != DBNull.Value)
                e.CellStyle!.ForeColor = e.CellStyle.SelectionForeColor = Convert.ToDouble(e.Value) < 0 ? Color.Salmon : Color.FromArgb(72, 222, 165);
            else if (column == "EntryStatus" || column == "Flow" || column == "Trend")
                e.CellStyle!.ForeColor = e.CellStyle.SelectionForeColor = Color.FromArgb(72, 222, 165);
            else if (column == "EntryLevel" || column == "Distance") e.CellStyle!.ForeColor = e.CellStyle.SelectionForeColor = Color.FromArgb(246, 201, 112);
            else if (column == "Last") e.CellStyle!.ForeColor = e.CellStyle.SelectionForeColor = Color.FromArgb(115, 201, 240);
        };
        Panel gridPanel = new() { Dock = DockStyle.Fill, Padding = new Padding(10, 0, 10, 4) };
        gridPanel.Controls.Add(grid);
        emptyLabel.Text = "لا توجد أسهم مطابقة للعرض الحالي";
        emptyLabel.AutoSize = false; emptyLabel.Size = new Size(400, 45); emptyLabel.ForeColor = Color.FromArgb(158, 182, 207);
        emptyLabel.TextAlign = ContentAlignment.MiddleCenter; emptyLabel.Visible = false;
        gridPanel.Controls.Add(emptyLabel); emptyLabel.BringToFront();
        // Centers the empty-state label horizontally 95 px from the top; Math.Max keeps it at x =
        // 0 when the panel is narrower than the 400 px label.
        gridPanel.Resize += (_, _) => emptyLabel.Location = new Point(Math.Max(0, (gridPanel.ClientSize.Width - emptyLabel.Width) / 2), 95);
        Panel reportPanel = new() { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 16, 10), BackColor = panel };
        details.Dock = DockStyle.Fill; details.BorderStyle = BorderStyle.None; details.BackColor = panel; details.RightToLeft = RightToLeft.Yes; details.ScrollBars = RichTextBoxScrollBars.Vertical;
        Label reportTitle = new() { Text = "تفاصيل السهم المحدد", Dock = DockStyle.Top, Height = 30, ForeColor = Color.FromArgb(158, 182, 207) };
        reportPanel.Controls.Add(details); reportPanel.Controls.Add(reportTitle);
        status.Dock = DockStyle.Fill; status.BackColor = Color.FromArgb(16, 24, 35); status.ForeColor = Color.FromArgb(158, 182, 207);
        status.Font = new Font("Tahoma", 9f); status.AutoEllipsis = true; status.TextAlign = ContentAlignment.MiddleRight;

        // Rows from top to bottom: heading 58 px, toolbar 60 px, subtitle 36 px, grid taking the
        // remaining height, an 8 px spacer, details 220 px, status 34 px.
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7,
            Padding = new Padding(0), Margin = new Padding(0), RightToLeft = RightToLeft.Yes
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var pixels in new float[] { 58, 60, 36 })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, pixels));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 8));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 220));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        // Items are placed by index into those rows, so this order must match the RowStyles added
        // above.
        Control[] items = { heading, bar, subtitle, gridPanel, new Panel(), reportPanel, status };
        for (int i = 0; i < items.Length; i++) { items[i].Margin = Padding.Empty; layout.Controls.Add(items[i], 0, i); }
        // Every earlier top-level control has by now been reparented into the layout, so after
        // Clear the layout is the form's only child.
        Controls.Clear(); Controls.Add(layout);
    }

    /// <summary>
    /// Counts matched rows over the whole table regardless of the filter; the displayed count
    /// appears only when search text is present. For example, 12 rows with 5 matched and a search
    /// leaving 2 gives matched 5, record 12, shown 2.
    /// </summary>
    private void UpdateCount()
    {
        if (data == null) return;
        countLabel.Text = "مطابق: " + data.AsEnumerable().Count(r => (bool)r["Matched"]) + " | سجل: " + data.Rows.Count + (search.Text.Trim().Length > 0 ? "  |  المعروض: " + data.DefaultView.Count : "");
        emptyLabel.Visible = data.DefaultView.Count == 0;
    }

    /// <summary>
    /// Static fonts shared by all report appends, so no Font is created per append.
    /// </summary>
    private static readonly Font ReportRegular = new("Tahoma", 11, FontStyle.Regular), ReportBold = new("Tahoma", 11, FontStyle.Bold);

    private void AppendReport(string text, Color color, bool bold)
    {
        // Putting a zero-length selection at the end makes the color and font below apply only to
        // the text appended next.
        details.SelectionStart = details.TextLength;
        details.SelectionLength = 0;
        details.SelectionColor = color;
        details.SelectionFont = bold ? ReportBold : ReportRegular;   // kept alive: Mono's RichTextBox draws with the font later
        details.AppendText(text);
    }

    private void Add(string key, string caption, int width, string format = "")
    {
        // Automatic sorting lets a header click set DefaultView.Sort, which RefreshAsync copies to
        // the next table; NullValue shows a dash for the DBNull fields of preserved rows.
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = key, DataPropertyName = key, HeaderText = caption, Width = width, SortMode = DataGridViewColumnSortMode.Automatic, DefaultCellStyle = { Format = format, NullValue = "—" } });
    }
    /// <summary>
    /// Returns the Symbol of the current row, or an empty string when there is none; callers
    /// compare against the empty string.
    /// </summary>
    private string Selected() => grid.CurrentRow == null ? "" : Convert.ToString(grid.CurrentRow.Cells["Symbol"].Value)!;
    private void OpenChart()
    {
        if (grid.CurrentRow == null) return;
        // The chart is configured through ConfigureLiquidityChart before Show, so it opens already
        // in that setup.
        var form = new AdvancedStockChartForm(Selected(), Convert.ToString(grid.CurrentRow.Cells["Name"].Value)!, 1);
        form.ConfigureLiquidityChart();
        form.Show(this);
    }

    private void ApplySearch()
    {
        if (data == null) return;
        // Escapes the text for DataView LIKE: single quotes are doubled, and [, % and * are
        // wrapped in brackets. '[' is replaced first so the brackets added for the later
        // characters are not escaped again; for example, A%B becomes A[%]B.
        string text = search.Text.Trim().Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]");
        string monitor = viewMode.SelectedIndex == 0 ? "Matched = true" : viewMode.SelectedIndex == 1 ? "Matched = false" : "";
        // The search joins the view filter with AND; in view 2 the filter is empty, so the search
        // clause stands alone.
        if (text.Length > 0) monitor += (monitor.Length > 0 ? " AND " : "") + "(Symbol LIKE '%" + text + "%' OR Name LIKE '%" + text + "%')";
        data.DefaultView.RowFilter = monitor;
        UpdateCount();
        // After refiltering, the current row may have changed or disappeared, so the counts and
        // the details pane are rebuilt.
        ShowDetails();
    }

    /// <summary>
    /// Clears the pane when there is no bound current row. Unmatched rows go through V and DBNull
    /// checks because MergeTracking blanks their indicator fields, while matched rows convert their
    /// breakout fields directly.
    /// </summary>
    private void ShowDetails()
    {
        if (grid.CurrentRow?.DataBoundItem is not DataRowView row) { details.Clear(); return; }
        details.Clear();
        // This first-nomination line is written for both matched and unmatched rows.
        AppendReport("أول ترشيح: " + Convert.ToDateTime(row["FirstAt"]).ToString("yyyy-MM-dd HH:mm:ss") + "  |  سعر الترشيح: " + V(row["FirstPrice"]) + "  |  التغير: " + V(row["Since"]) + "%\n", Color.FromArgb(246, 201, 112), true);
        if (!(bool)row["Matched"])
        {
            AppendReport(row["Name"] + " (" + row["Symbol"] + ")  |  " + row["EntryStatus"] + "\n", Color.Salmon, true);
            AppendReport("السعر الحالي: " + V(row["Last"]) + "  |  التدفق اليومي التقديري: " + V(row["Flow"]) + "\n", Color.WhiteSmoke, true);
            AppendReport("سبق ترشيحه، لكنه لا يطابق الفحص الحالي أو بياناته غير كافية. وجوده هنا للمتابعة وليس ترشيحاً نشطاً.\n", Color.WhiteSmoke, false);
            AppendReport("نمط أول ترشيح: " + row["FirstMode"] + "  |  مستوى الاختراق عند أول ترشيح: " + V(row["FirstLevel"]) + "\n", Color.LightSteelBlue, false);
            AppendReport("جلسة السعر: " + (row["SessionDate"] is DBNull ? "غير متاحة" : Convert.ToDateTime(row["SessionDate"]).ToString("yyyy-MM-dd")) + "  |  دبل كلك لفتح الشارت.", Color.LightSteelBlue, false);
            // The appends leave the caret at the end, so it is moved back to the start and the
            // pane shows its first line.
            details.SelectionStart = 0; details.SelectionLength = 0; details.ScrollToCaret();
            return;
        }
        // Uses the same exact-string test as the grid formatting, so the color here agrees with
        // the status cell.
        bool confirmed = Convert.ToString(row["EntryStatus"]) == "اختراق مؤكد بالإغلاق";
        AppendReport(Convert.ToString(row["Name"]) + "  (" + row["Symbol"] + ")   •   " + row["EntryStatus"] + "\n", confirmed ? Color.FromArgb(72, 222, 165) : Color.FromArgb(246, 201, 112), true);
        AppendReport("السعر الحالي: " + Convert.ToDouble(row["Last"]).ToString("0.##") + "     |     مستوى الاختراق: " + Convert.ToDouble(row["EntryLevel"]).ToString("0.##") + "     |     فوق المستوى: " + Convert.ToDouble(row["Distance"]).ToString("0.00") + "%\n", Color.WhiteSmoke, true);
        AppendReport(confirmed ? "أغلقت شمعة مكتملة فوق المستوى، وآخر إغلاق مكتمل والسعر الحالي ما زالا فوقه.\n" : "السعر فوق مستوى الاختراق وEMA20 الآن؛ لم يثبت الاختراق بآخر إغلاق مكتمل، وقد تزول الإشارة أثناء الجلسة.\n", Color.FromArgb(205, 216, 230), false);
        AppendReport("الاتجاه: صاعد   •   السعر فوق EMA20   •   السوبرترند إيجابي   •   الاستوكاستك K > D\n", Color.FromArgb(115, 201, 240), false);
        AppendReport("التدفق اليومي التقديري: " + Convert.ToDouble(row["Flow"]).ToString("#,##0.00") + "    |    جلسة السعر: " + Convert.ToDateTime(row["SessionDate"]).ToString("yyyy-MM-dd") + "    |    تأكيد الاختراق: " + (row["BreakDate"] is DBNull ? "بانتظار الإغلاق" : Convert.ToDateTime(row["BreakDate"]).ToString("yyyy-MM-dd")) + "\n", Color.FromArgb(205, 216, 230), false);
        AppendReport("اختراق السوبرترند: " + Convert.ToDateTime(row["SuperDate"]).ToString("yyyy-MM-dd") + "    |    اختراق EMA20: " + Convert.ToDateTime(row["EmaDate"]).ToString("yyyy-MM-dd") + "    |    K: " + Convert.ToDouble(row["K"]).ToString("0.00") + "    D: " + Convert.ToDouble(row["D"]).ToString("0.00"), Color.FromArgb(155, 173, 195), false);
        details.SelectionStart = 0; details.SelectionLength = 0; details.ScrollToCaret();
    }

    /// <summary>
    /// The record is per user and per machine, stored under the local application data folder;
    /// TrackingFile uses a fixed file name inside that directory.
    /// </summary>
    private static string TrackingDirectory() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MarketExplorer", "LiquidityBreakoutTracking");
    private string TrackingFile() => Path.Combine(TrackingDirectory(), "nominations.xml");

    private void LoadDailyTracking()
    {
        // The window is computed before the file is read, so rows are pruned against today's UTC+3
        // date.
        trackingDay = DateTime.UtcNow.AddHours(3).Date;
        var saved = new DataTable();
        try
        {
            var file = TrackingFile();
            // With no saved file, data stays null and the temporary table is disposed in the
            // finally block.
            if (!File.Exists(file)) return;
            saved.ReadXml(file);
            string[] columns = { "Symbol", "Name", "EntryStatus", "Trend", "Last", "Flow", "EntryLevel", "Ema20", "Supertrend", "K", "D", "Distance", "SessionDate", "BreakDate", "SuperDate", "EmaDate", "Matched", "FirstAt", "FirstPrice", "FirstLevel", "FirstMode", "Since" };
            // A file whose columns differ in count, name or order from these 22 is rejected as a
            // whole and reported through trackingWarning, leaving data null.
            if (saved.Columns.Count != columns.Length || columns.Where((c, i) => saved.Columns[i].ColumnName != c).Any())
                throw new InvalidDataException("صيغة سجل الترشيحات غير متوافقة.");
            // The key on Symbol lets MergeTracking call Rows.Find on this table.
            saved.PrimaryKey = new[] { saved.Columns["Symbol"]! };
            // ToArray takes a snapshot so rows can be removed while iterating.
            foreach (DataRow row in saved.Rows.Cast<DataRow>().ToArray())
            {
                DateTime first = row["FirstAt"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["FirstAt"]);
                // A row is kept only if its FirstAt date lies between trackingDay − 6 and
                // trackingDay and its FirstPrice is positive, since Since divides by it. With
                // trackingDay on the 10th, the 4th is kept, while the 3rd and the 11th are
                // dropped. A missing FirstAt becomes MinValue and is dropped.
                if (first.Date < trackingDay.AddDays(1 - TrackingDays) || first.Date > trackingDay || row["FirstPrice"] == DBNull.Value || Convert.ToDouble(row["FirstPrice"]) <= 0)
                    saved.Rows.Remove(row);
                else
                { row["Matched"] = false; row["EntryStatus"] = "تعذر تقييم البيانات الحالية"; }
            }
            // Ownership moves to data, and clearing saved stops the finally block from disposing
            // the table now in use.
            data = saved; saved = null;
        }
        catch (Exception error) { trackingWarning = " | تعذر استعادة سجل المتابعة: " + error.Message; }
        finally { saved?.Dispose(); }
    }

    /// <summary>
    /// Writes to a uniquely named file in the same directory, then swaps it in with File.Replace or
    /// File.Move, so a failed write leaves the previous record in place. On failure the temporary
    /// file is deleted, ignoring further IO errors.
    /// </summary>
    private void SaveDailyTracking()
    {
        string? temporaryFile = null;
        try
        {
            Directory.CreateDirectory(TrackingDirectory());
            var file = TrackingFile();
            temporaryFile = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // WriteXml needs a table name, and each refresh produces a new table, so the name is
            // set on every save.
            data!.TableName = "DailyBreakoutNominations";
            // Writing the schema lets ReadXml restore bool, double and DateTime column types,
            // which the (bool) casts and Convert calls depend on.
            data.WriteXml(temporaryFile, XmlWriteMode.WriteSchema);
            if (File.Exists(file))
                File.Replace(temporaryFile, file, null);
            else
                File.Move(temporaryFile, file);
            // Clearing the path after the move stops the finally block from deleting the file that
            // now holds the record.
            temporaryFile = null;
            trackingWarning = "";
        }
        catch (Exception error)
        {
            trackingWarning = " | تعذر حفظ السجل؛ المتابعة متاحة داخل النافذة فقط: " + error.Message;
        }
        finally
        {
            if (temporaryFile != null)
            {
                try { File.Delete(temporaryFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Formats a number with at most two decimals, or a dash for null or DBNull; for example, 12.5
    /// gives "12.5" and 3.0 gives "3".
    /// </summary>
    private static string V(object? value) => value == null || value == DBNull.Value ? "—" : Convert.ToDouble(value).ToString("0.##");

    /// <summary>
    /// Extends the scan result with six tracking columns and fills them for matched rows. It then
    /// appends earlier nominees that the scan did not return, and finally removes the Quotes side
    /// table from the scan's ExtendedProperties.
    /// </summary>
    private void MergeTracking(DataTable next)
    {
        next.Columns.Add("Matched", typeof(bool)); next.Columns.Add("FirstAt", typeof(DateTime)); next.Columns.Add("FirstPrice", typeof(double)); next.Columns.Add("FirstLevel", typeof(double)); next.Columns.Add("FirstMode", typeof(string)); next.Columns.Add("Since", typeof(double));
        next.PrimaryKey = new[] { next.Columns["Symbol"]! };
        // For example, now on the 10th at 14:00 UTC+3 makes oldest the 4th at 00:00; an entry
        // first nominated before that counts as a new nomination.
        DateTime now = DateTime.UtcNow.AddHours(3); DateTime day = now.Date; DateTime oldest = day.AddDays(1 - TrackingDays); trackingDay = day;
        foreach (DataRow row in next.Rows)
        {
            // An expired or missing earlier entry starts a fresh record: FirstAt becomes now,
            // FirstPrice becomes the current Last, and FirstLevel and FirstMode take the current
            // values.
            var old = data?.Rows.Find(row["Symbol"]); if (old != null && Convert.ToDateTime(old["FirstAt"]) < oldest) old = null;
            row["Matched"] = true;
            row["FirstAt"] = old == null ? now : old["FirstAt"]; row["FirstPrice"] = old == null ? row["Last"] : old["FirstPrice"];
            // FirstMode keeps the entry-mode text from the first nomination, even if the mode has
            // changed since.
            row["FirstLevel"] = old == null ? row["EntryLevel"] : old["FirstLevel"]; row["FirstMode"] = old == null ? entryMode.Text : old["FirstMode"];
            // Percent change since the first nomination: Last 11 with FirstPrice 10 gives 10, and
            // a new nomination gives 0.
            row["Since"] = (Convert.ToDouble(row["Last"]) / Convert.ToDouble(row["FirstPrice"]) - 1) * 100;
        }
        // Expected to map a symbol to an object array holding the last price (double), the flow
        // (double) and the session date, in that order; the elements are cast directly.
        var nonMatchingQuotes = next.ExtendedProperties["Quotes"] as Dictionary<string, object[]>;
        if (data != null) foreach (DataRow old in data.Rows)
        {
            // Skips entries older than the window and symbols the scan returned, so each symbol
            // appears once and the primary key holds.
            if (Convert.ToDateTime(old["FirstAt"]) < oldest || next.Rows.Find(old["Symbol"]) != null) continue;
            var preserved = next.NewRow();
            // ItemArray assigns values by position, so this relies on next and data having the
            // same column order.
            preserved.ItemArray = (object[])old.ItemArray.Clone();
            preserved["Matched"] = false; preserved["EntryStatus"] = "تعذر تقييم البيانات الحالية";
            // Current-market fields are blanked so values from an earlier scan are not shown as
            // current; the grid, V and ShowDetails render them as dashes.
            foreach (var field in new[] { "Last", "Flow", "SessionDate", "Since", "EntryLevel", "Distance", "Ema20", "Supertrend", "K", "D", "BreakDate", "SuperDate", "EmaDate" })
                preserved[field] = DBNull.Value;
            preserved["Trend"] = "غير متاح";
            if (nonMatchingQuotes != null && nonMatchingQuotes.TryGetValue(Convert.ToString(old["Symbol"])!, out var quote))
            {
                double last = (double)quote[0], flow = (double)quote[1];
                // Only a finite, positive last price updates Last, SessionDate and Since and marks
                // the row as having lost its conditions; otherwise it stays not evaluated. Flow is
                // taken separately whenever it is finite, including zero or negative values.
                if (!double.IsNaN(last) && !double.IsInfinity(last) && last > 0)
                {
                    preserved["Last"] = last; preserved["SessionDate"] = quote[2];
                    preserved["Since"] = (last / Convert.ToDouble(preserved["FirstPrice"]) - 1) * 100;
                    preserved["EntryStatus"] = "فقد شروط الترشيح";
                }
                if (!double.IsNaN(flow) && !double.IsInfinity(flow)) preserved["Flow"] = flow;
            }
            next.Rows.Add(preserved);
        }
        next.ExtendedProperties.Remove("Quotes");
    }

    private async Task RefreshAsync()
    {
        // Also skipped while the context menu is open, so a rebind cannot change the current row
        // under an open menu.
        if (busy || cancel.IsCancellationRequested || (grid.ContextMenuStrip?.Visible ?? false)) return;
        busy = true; refresh.Enabled = false; entryMode.Enabled = false; status.Text = "جارٍ فحص شروط الاختراق...";
        try
        {
            // Read on the UI thread before switching to the thread pool.
            bool allowUnconfirmed = entryMode.SelectedIndex == 1;
            // The scan runs off the UI thread, and the await resumes on the UI context, where the
            // grid is updated.
            var next = await Task.Run(() => StockChartUI.ScanLiquidityBreakouts(cancel.Token, allowUnconfirmed), cancel.Token);
            // A result that arrives after closing is disposed instead of bound.
            if (IsDisposed || cancel.IsCancellationRequested) { next.Dispose(); return; }
            MergeTracking(next);
            // Stable selection and background refresh: rebind the existing grid rather than replacing its controls.
            string symbol = Selected(), sort = data == null ? "BreakDate DESC, Flow DESC" : data.DefaultView.Sort;
            int first = grid.FirstDisplayedScrollingRowIndex, horizontal = grid.HorizontalScrollingOffset;
            // The previous table stays alive until the new one is bound, because the grid still
            // points at its view.
            var old = data; binding = true;
            try
            {
                // The sort is set before binding, and ApplySearch reapplies the view and search
                // filter, because a RowFilter belongs to each DataView and is not carried to the
                // new table.
                data = next; data.DefaultView.Sort = sort; grid.DataSource = data.DefaultView; ApplySearch();
                // Restores the selection by symbol; if the symbol is no longer listed, the grid
                // keeps whatever row it selected by default.
                foreach (DataGridViewRow row in grid.Rows) if (Convert.ToString(row.Cells["Symbol"].Value) == symbol) { grid.CurrentCell = row.Cells["Name"]; break; }
                // Clamps the saved scroll row to the new row count so a shorter list does not
                // throw.
                if (grid.Rows.Count > 0 && first >= 0) grid.FirstDisplayedScrollingRowIndex = Math.Min(first, grid.Rows.Count - 1);
                grid.HorizontalScrollingOffset = horizontal;
            }
            finally { binding = false; old?.Dispose(); }
            // The details pane is drawn once here because binding suppressed it during the swap;
            // the record is saved after every successful merge.
            UpdateCount(); ShowDetails(); SaveDailyTracking();
            status.Text = "المطابقون: " + data!.AsEnumerable().Count(r => (bool)r["Matched"]) + " | تحديث: " + DateTime.UtcNow.AddHours(3).ToString("HH:mm:ss") + " | تحديث تلقائي كل 10 ثوانٍ" + (trackingWarning.Length == 0 ? " | سجل 7 أيام محفوظ محلياً" : trackingWarning);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested || IsDisposed || Disposing) { }
        catch (OperationCanceledException ex) { Debug.WriteLine("Liquidity refresh request canceled unexpectedly: " + ex); if (!IsDisposed && !Disposing) status.Text = "لم يكتمل طلب البيانات؛ قد تكون مهلة الاتصال انتهت. النتائج السابقة لم تُحدّث."; }
        catch (TimeoutException ex) { Debug.WriteLine("Liquidity refresh timeout: " + ex); if (!IsDisposed && !Disposing && !cancel.IsCancellationRequested) status.Text = ex.Message + " النتائج السابقة لم تُحدّث."; }
        catch (Exception ex)
        {
            Debug.WriteLine("Liquidity refresh error: " + ex);
            if (!IsDisposed && !Disposing && !cancel.IsCancellationRequested) status.Text = "تعذر التحديث؛ النتائج السابقة لم تُحدّث: " + ex.Message;
        }
        finally
        {
            // busy is always cleared so later refreshes can run; the controls are re-enabled only
            // while the form still exists.
            busy = false;
            if (!IsDisposed && !Disposing)
            {
                refresh.Enabled = true;
                entryMode.Enabled = true;
            }
        }
    }
}
