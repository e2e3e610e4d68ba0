/*
 * Shows one stock's saved liquidity readings in a window that polls a market-data service every
 * five seconds. Each cycle, RefreshAsync calls ReadAsync, which fetches the session context, the
 * samples and the daily candles (a cached history plus the live bar). RefreshAsync then merges the
 * samples into a keyed DataTable for the grid, passes the readings to FlowPlot through ApplyRange,
 * passes the candles and the floor price to CandlePlot, fills the quote cards and scores the
 * session in UpdateAnalysis. The shared busy flag keeps RefreshAsync and SearchAsync from
 * overlapping, and the closed flag plus one CancellationTokenSource stop work once the form
 * closes. SearchAsync switches the symbol, wipes every per-symbol cache, then triggers a fresh
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public sealed class LiquidityWatcherForm : Form
    {
        /// <summary>
        /// One liquidity sample built by RefreshAsync from rows that have both a time and a Daily
        /// value; Price stays null when the row has none, and both charts and UpdateAnalysis read
        /// these objects.
        /// </summary>
        sealed class Reading { public DateTime At; public decimal Daily; public decimal? Price; }
        /// <summary>
        /// DoubleBuffered is protected on Control, so a subclass is the way to switch it on;
        /// buffering reduces flicker when the bound table changes every five seconds.
        /// </summary>
        sealed class BufferedGrid : DataGridView { public BufferedGrid() => DoubleBuffered = true; }

        /// <summary>
        /// Changed by the constructor and by a successful SearchAsync; OpenForStock compares
        /// against the current value, so a window that searched its way to another stock is found
        /// under the new symbol.
        /// </summary>
        public string Symbol { get; private set; }
        /// <summary>
        /// busy is true while a refresh or a search is in progress and makes a second call return
        /// at once; closed is set on close or dispose and is rechecked after each await; expanded
        /// records whether the candle chart fills the layout.
        /// </summary>
        bool busy, closed, expanded;
        /// <summary>
        /// session is the session date of the rows now in the table, compared with each batch to
        /// decide whether to clear it; cacheAt (UTC) and cacheDay (server day) describe the cached
        /// candle history, and DateTime.MinValue means nothing is cached.
        /// </summary>
        DateTime session, cacheAt, cacheDay;
        string stockName;
        /// <summary>
        /// A fixed UTC+3 clock with no daylight-saving adjustment; CandlePlot uses its date to
        /// separate completed daily bars from the current day's bar.
        /// </summary>
        static DateTime RiyadhNow() => DateTime.UtcNow.AddHours(3);
        /// <summary>
        /// Trims the symbol and ignores an empty one; if a watcher for that symbol is already open
        /// it is restored from minimized and activated, otherwise a new window is shown with the
        /// given owner.
        /// </summary>
        public static void OpenForStock(Form owner, string symbol, string name)
        {
            symbol = (symbol ?? "").Trim(); if (symbol.Length == 0) return;
            var existing = Application.OpenForms.OfType<LiquidityWatcherForm>().FirstOrDefault(f => f.Symbol == symbol);
            if (existing != null) { if (existing.WindowState == FormWindowState.Minimized) existing.WindowState = FormWindowState.Normal; existing.Activate(); }
            else new LiquidityWatcherForm(symbol, name).Show(owner);
        }
        /// <summary>
        /// Grid backing store; its column order must match the positional values array built in
        /// RefreshAsync, and its SampleId primary key lets Rows.Find update a sample in place.
        /// </summary>
        readonly DataTable table = new DataTable();
        readonly DataGridView grid = new BufferedGrid();
        readonly Label summary = new Label { Dock = DockStyle.Top, Height = 54, TextAlign = ContentAlignment.MiddleLeft };
        readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 52, TextAlign = ContentAlignment.MiddleLeft };
        readonly Button refresh = new Button { Text = "تحديث الآن", AutoSize = true };
        readonly CheckBox light = new CheckBox { Text = "مظهر فاتح", AutoSize = true };
        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so handlers may touch controls directly;
        /// a tick that arrives while a refresh is still awaiting the service returns immediately
        /// because of busy.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 5000 };
        /// <summary>
        /// Cancelled on close and in Dispose; its token goes to every service read, so pending
        /// reads end with OperationCanceledException.
        /// </summary>
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        readonly TextBox search = new TextBox { Width = 180, TextAlign = HorizontalAlignment.Center };
        readonly Button searchButton = new Button { Text = "بحث", AutoSize = true };
        readonly CandlePlot candles = new CandlePlot { Dock = DockStyle.Fill };
        /// <summary>
        /// Starts with an empty list; data arrives only through SetData.
        /// </summary>
        readonly FlowPlot flow = new FlowPlot(new()) { Dock = DockStyle.Fill };
        readonly TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        /// <summary>
        /// Candle history from the last history fetch, reused by ReadCandlesAsync for up to five
        /// minutes and cleared by SearchAsync.
        /// </summary>
        List<Candle> cachedCandles = new();
        /// <summary>
        /// One daily bar; ReadCandle truncates Date to the calendar day and rejects bars whose open
        /// or close lies outside low..high.
        /// </summary>
        sealed class Candle { public DateTime Date; public decimal Open, High, Low, Close; }
        readonly CheckBox pause = new CheckBox { Text = "إيقاف التحديث", AutoSize = true };
        readonly ComboBox range = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        readonly Label analysis = new Label { Dock = DockStyle.Top, Height = 112, TextAlign = ContentAlignment.MiddleRight, RightToLeft = RightToLeft.Yes, Padding = new Padding(10, 5, 10, 5), AutoEllipsis = false, Font = new Font("Tahoma", 11F, FontStyle.Bold) };
        readonly Label stockHeading = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, RightToLeft = RightToLeft.Yes, Font = new Font("Tahoma", 22F, FontStyle.Bold), AutoEllipsis = true, Margin = Padding.Empty };
        readonly Label stockState = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, RightToLeft = RightToLeft.Yes, Font = new Font("Tahoma", 11F, FontStyle.Bold), AutoEllipsis = true, Margin = Padding.Empty };
        readonly TableLayoutPanel quoteCards = new TableLayoutPanel { Dock = DockStyle.Top, Height = 96, ColumnCount = 7, RowCount = 1, Margin = Padding.Empty };
        readonly Label indicators = new Label { Dock = DockStyle.Top, Height = 29, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Tahoma", 10F, FontStyle.Bold) };
        readonly CheckBox sound = new CheckBox { Text = "صوت التنبيه", AutoSize = true };
        /// <summary>
        /// The last non-stale analysis result; an empty value means there is no baseline, so the
        /// first result after start, a search, stale data or too few readings never plays the alert
        /// sound.
        /// </summary>
        string lastAlert = "";
        /// <summary>
        /// Seven card slots in a fixed order (open, high, close or current, low, daily, weekly,
        /// monthly); SetQuoteCards picks formats and colours by these index positions.
        /// </summary>
        readonly Label[] quoteValues = new Label[7];
        readonly Label[] quoteTitles = new Label[7];
        /// <summary>
        /// The full time-ordered readings from the last refresh, kept so ApplyRange can re-filter
        /// for a new time range without fetching again.
        /// </summary>
        List<Reading> latestReadings = new();
        public LiquidityWatcherForm(string symbol, string name)
        {
            // The name is kept exactly as passed and may be null or blank, in which case
            // UpdateStockHeading shows only the symbol.
            Symbol = (symbol ?? "").Trim(); stockName = name; search.Text = Symbol;
            Text = "راصد انعكاس السيولة V2.3 — " + name + " (" + Symbol + ") — مستكشف السوق";
            WindowState = FormWindowState.Maximized;
            Size = new Size(1280, 900); MinimumSize = new Size(980, 720); StartPosition = FormStartPosition.CenterScreen;
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; Font = new Font("Tahoma", 10F);
            // Column order here is relied on by the values array in RefreshAsync: key, time, five
            // decimal columns, then four text columns.
            table.Columns.Add("SampleId", typeof(long));
            table.Columns.Add("الوقت", typeof(DateTime));
            foreach (var c in new[] { "اليومية", "التغير", "السعر", "الأسبوعية", "الشهرية" }) table.Columns.Add(c, typeof(decimal));
            foreach (var c in new[] { "النصيحة", "الهامور", "الماكد", "الاستوكاستك" }) table.Columns.Add(c);
            // The primary key makes Rows.Find work, so a sample seen again in a later batch
            // updates its row instead of adding a duplicate.
            table.PrimaryKey = new[] { table.Columns["SampleId"] };
            // The view is sorted by SampleId descending, so the highest id is the first grid row;
            // the grid binds to the view, not to the table.
            table.DefaultView.Sort = "SampleId DESC";
            grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false;
            grid.RowHeadersVisible = false; grid.AutoGenerateColumns = true; grid.MultiSelect = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.EnableHeadersVisualStyles = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.RowTemplate.Height = 29;
            grid.DataSource = table.DefaultView;
            grid.DataBindingComplete += (s, e) => FormatColumns();
            grid.CellFormatting += FormatValue;
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(6), FlowDirection = FlowDirection.RightToLeft };
            // The toolbar's final height is 48; the 44 in the initializer is overridden here.
            bottom.Height = 48;
            bottom.Controls.Add(new Label { Text = "رقم السهم", AutoSize = true, Padding = new Padding(0, 7, 0, 0) });
            bottom.Controls.Add(search);
            bottom.Controls.Add(searchButton);
            bottom.Controls.Add(refresh);
            var reset = new Button { Text = "إعادة ضبط الرسم", AutoSize = true };
            bottom.Controls.Add(reset);
            bottom.Controls.Add(light);
            bottom.Controls.Add(pause);
            // Index order matters: ApplyRange maps 1, 2 and 3 to 30, 15 and 5 minutes, and any
            // other index to the whole session.
            range.Items.AddRange(new object[] { "الجلسة", "آخر 30 دقيقة", "آخر 15 دقيقة", "آخر 5 دقائق" });
            range.SelectedIndex = 0; bottom.Controls.Add(range); bottom.Controls.Add(sound);
            // Zoom is reset before re-filtering so the newly chosen range is shown in full rather
            // than as the tail of an earlier zoom.
            range.SelectedIndexChanged += (_, _) => { flow.ResetZoom(); ApplyRange(); };
            // Pausing only stops the timer; un-pausing restarts it and fires one refresh right
            // away without awaiting it, with busy preventing overlap.
            pause.CheckedChanged += (_, _) => { if (pause.Checked) timer.Stop(); else { timer.Start(); _ = RefreshAsync(); } };
            var help = new Button { Text = "شرح الراصد", AutoSize = true };
            bottom.Controls.Add(help);
            help.Click += (_, _) => MessageBox.Show(this, "الشارت العلوي: شموع يومية ودعوم مؤكدة.\nالشارت السفلي: السعر والسيولة على محور زمني مشترك. مرر الماوس لعرض القراءة.\nالقاع هو أدنى قراءة سيولة محفوظة وليس بالضرورة أدنى سعر للجلسة.\nالأهداف الافتراضية من سعر القاع باستخدام ATR يومي، وتتغير فقط عند تغير القاع أو البيانات التاريخية. ليست توصية ولا محاكاة تنفيذ.", "شرح الراصد");
            // Calls ApplyRange explicitly because setting SelectedIndex to 0 when it is already 0
            // raises no change event; when the index did change, the range filter simply runs
            // twice.
            reset.Click += (s, e) => { candles.ResetView(); flow.ResetZoom(); range.SelectedIndex = 0; ApplyRange(); };
            searchButton.Click += async (s, e) => await SearchAsync();
            // Suppressing the key press keeps the Enter keystroke from reaching the text box as
            // input.
            search.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; await SearchAsync(); } };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 38)); // candle chart
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 37)); // linked flow chart
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 25)); // data grid
            layout.Controls.Add(candles, 0, 0); layout.Controls.Add(flow, 0, 1); layout.Controls.Add(grid, 0, 2);
            // Double-click toggles between the candle chart taking the whole layout and the normal
            // 38/37/25 split; the other two rows are hidden while expanded.
            candles.DoubleClick += (s, e) =>
            {
                expanded = !expanded;
                layout.RowStyles[0].Height = expanded ? 100 : 38;
                layout.RowStyles[1].Height = expanded ? 0 : 37;
                layout.RowStyles[2].Height = expanded ? 0 : 25;
                flow.Visible = grid.Visible = !expanded;
            };
            // These heights replace the values in the field initializers; summary is later set to
            // Fill inside the header, so its height no longer applies there.
            summary.Height = 30; status.Height = 54;
            BuildQuoteCards();
            var header = new TableLayoutPanel { Dock = DockStyle.Top, Height = 72, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty, RightToLeft = RightToLeft.Yes };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
            header.Controls.Add(stockHeading, 0, 0);
            header.Controls.Add(stockState, 0, 1);
            summary.Dock = DockStyle.Fill; summary.TextAlign = ContentAlignment.MiddleCenter;
            header.Controls.Add(summary, 1, 0); header.SetRowSpan(summary, 2);
            UpdateStockHeading();
            SetStockState("بانتظار البيانات", Color.Gray);
            // WinForms docks controls in reverse order of addition, so controls added later take
            // their edge first: status goes to the bottom, the toolbar ends up above the header,
            // and layout, added first, fills whatever space remains.
            Controls.Add(layout); Controls.Add(analysis); Controls.Add(indicators); Controls.Add(quoteCards); Controls.Add(header); Controls.Add(bottom); Controls.Add(status);
            // The analysis text can span four or more lines, so its height is recalculated
            // whenever the text or width changes.
            analysis.TextChanged += (_, _) => ResizeAnalysis(); analysis.SizeChanged += (_, _) => ResizeAnalysis(); ResizeAnalysis();
            refresh.Click += async (s, e) => await RefreshAsync(); light.CheckedChanged += (s, e) => ApplyTheme();
            timer.Tick += async (s, e) => await RefreshAsync();
            // The first refresh runs once the window is visible; the timer starts only after it
            // finishes, and only if the form is still open and not paused.
            Shown += async (s, e) => { await RefreshAsync(); if (!closed && !IsDisposed && !pause.Checked) timer.Start(); };
            // Marking closed before cancelling lets code resuming after an await see that the form
            // is gone and skip UI updates.
            FormClosed += (s, e) => { closed = true; timer.Stop(); cancellation.Cancel(); };
            ApplyTheme();
        }

        void UpdateStockHeading()
        {
            // Falls back to the bare symbol when no name is known, for example a null name passed
            // to the constructor.
            stockHeading.Text = string.IsNullOrWhiteSpace(stockName) ? Symbol : $"{stockName} ({Symbol})";
        }

        void SetStockState(string text, Color color)
        {
            stockState.Text = text; stockState.ForeColor = color;
        }

        void ResizeAnalysis()
        {
            // Width available for text inside the padding; below 100 pixels (such as before first
            // layout) measuring would give a misleading height, so the label is left unchanged.
            int w = analysis.ClientSize.Width - analysis.Padding.Horizontal;
            if (w < 100) return;
            var flags = TextFormatFlags.Right | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.RightToLeft;
            // Line breaks are normalised to CRLF before measuring wrapped right-to-left text; the
            // extra 8 pixels leave a small margin under the last line.
            int textHeight = TextRenderer.MeasureText(analysis.Text.Replace("\r\n", "\n").Replace("\n", "\r\n"), analysis.Font, new Size(w, 32767), flags).Height + analysis.Padding.Vertical + 8;
            // The label never shrinks below four text lines; for example with a 18-pixel font and
            // padding 5+5, the minimum is 18*4+10+8 = 90 pixels.
            int target = Math.Max(analysis.Font.Height * 4 + analysis.Padding.Vertical + 8, textHeight);
            if (analysis.Height != target) analysis.Height = target;
        }

        void BuildQuoteCards()
        {
            var names = new[] { "الافتتاح", "الأعلى", "الإغلاق / الحالي", "الأدنى", "السيولة اليومية", "الأسبوعية", "الشهرية" };
            for (int i = 0; i < names.Length; i++)
            {
                // Each of the seven columns takes an equal share, 100/7 percent of the width.
                quoteCards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / names.Length));
                var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(3), Padding = new Padding(2), ColumnCount = 1, RowCount = 2 };
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                quoteTitles[i] = new Label { Text = names[i], Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleCenter };
                // The four price cards use a larger font than the three liquidity cards.
                quoteValues[i] = new Label { Text = "—", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Tahoma", i < 4 ? 19F : 13F, FontStyle.Bold) };
                quoteTitles[i].Dock = DockStyle.Fill;
                panel.Controls.Add(quoteTitles[i], 0, 0); panel.Controls.Add(quoteValues[i], 0, 1); quoteCards.Controls.Add(panel, i, 0);
            }
        }

        void SetQuoteCards(Batch batch)
        {
            // Card prices come from the last candle dated on the session day, so if no such bar
            // exists the first four cards show a dash.
            var session = batch.Candles.LastOrDefault(b => b.Date.Date == batch.Session.Date);
            // The newest sample by observation time, with SampleId breaking ties; null when the
            // batch has no timed rows.
            var last = batch.Rows.AsEnumerable().Where(r => !r.IsNull("ObservedAt")).OrderBy(r => Convert.ToDateTime(r["ObservedAt"])).ThenBy(r => Convert.ToInt64(r["SampleId"])).LastOrDefault();
            // Returns null rather than throwing when there is no sample, the service did not send
            // the column, or the value is null.
            decimal? Latest(string key) => last != null && last.Table.Columns.Contains(key) && !last.IsNull(key) ? Convert.ToDecimal(last[key]) : null;
            indicators.Text = $"النصيحة: {TextValue("Advice")}   |   الهامور: {TextValue("Whale")}   |   MACD: {TextValue("Macd")}   |   الاستوكاستك: {TextValue("Stochastic")}";
            decimal?[] values = { session?.Open, session?.High, session?.Close, session?.Low, Latest("Daily"), Latest("Weekly"), Latest("Monthly") };
            // The third card is titled as the live price when the session is the server's current
            // day, and as the session close otherwise.
            quoteTitles[2].Text = batch.Session.Date == batch.Now.Date ? "آخر سعر (شمعة اليوم)" : "إغلاق الجلسة";
            for (int i = 0; i < values.Length; i++)
            {
                // Prices use two decimals and liquidity uses thousands separators with no
                // decimals; a missing value shows a dash.
                quoteValues[i].Text = values[i]?.ToString(i < 4 ? "0.00" : "N0") ?? "—";
                // Close is blue, high green and low red; liquidity cards are red when negative and
                // green when zero or positive; the open card and empty liquidity cards take the
                // form's current fore colour.
                quoteValues[i].ForeColor = i == 2 ? Color.DeepSkyBlue : i == 1 ? Color.MediumSeaGreen : i == 3 ? Color.Salmon : i >= 4 && values[i] is < 0 ? Color.Salmon : i >= 4 && values[i].HasValue ? Color.MediumSeaGreen : ForeColor;
            }

            // A local function declared after its first use, which C# allows; it mirrors Latest
            // but returns text, with a dash for missing values.
            string TextValue(string key) => last != null && last.Table.Columns.Contains(key) && !last.IsNull(key) ? Convert.ToString(last[key]) : "—";
        }

        void FormatColumns()
        {
            // Until binding has generated columns there is nothing to format; SampleId stays bound
            // for lookups but is hidden.
            if (!grid.Columns.Contains("SampleId")) return; grid.Columns["SampleId"].Visible = false;
            foreach (DataGridViewColumn c in grid.Columns)
            {
                c.MinimumWidth = c.Name == "النصيحة" || c.Name == "الاستوكاستك" ? 110 : 80;
                c.DefaultCellStyle.NullValue = "—";
                // Decimal columns show at most two decimals with thousands separators; the third
                // section makes zero display as a plain 0.
                if (c.ValueType == typeof(decimal)) c.DefaultCellStyle.Format = "#,##0.##;-#,##0.##;0";
            }
            grid.Columns["الوقت"].DefaultCellStyle.Format = "HH:mm:ss"; grid.Columns["السعر"].DefaultCellStyle.Format = "0.00";
        }
        void ApplyTheme()
        {
            // The theme is read from the check box each time, so every colour below is recomputed
            // on each toggle.
            var bg = light.Checked ? Color.WhiteSmoke : Color.FromArgb(25, 28, 33);
            var fg = light.Checked ? Color.FromArgb(30, 35, 40) : Color.Gainsboro;
            BackColor = bg; ForeColor = fg;
            // Only direct children of the form are recoloured here; nested controls inherit
            // colours unless they set their own, and the cards and labels below set theirs
            // explicitly.
            foreach (Control c in Controls) { c.BackColor = bg; c.ForeColor = fg; }
            grid.BackgroundColor = grid.DefaultCellStyle.BackColor = bg;
            grid.DefaultCellStyle.ForeColor = fg;
            grid.AlternatingRowsDefaultCellStyle.BackColor = light.Checked ? Color.FromArgb(232, 237, 242) : Color.FromArgb(32, 36, 42);
            grid.ColumnHeadersDefaultCellStyle.BackColor = light.Checked ? Color.Gainsboro : Color.FromArgb(48, 52, 59);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = fg;
            grid.GridColor = light.Checked ? Color.LightGray : Color.FromArgb(65, 69, 75);
            // Selection colours equal the normal colours, so the current row does not stand out
            // visually; FormatValue keeps the signed colours when a row is selected.
            grid.DefaultCellStyle.SelectionBackColor = bg; grid.DefaultCellStyle.SelectionForeColor = fg;
            grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = grid.AlternatingRowsDefaultCellStyle.BackColor;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = grid.ColumnHeadersDefaultCellStyle.BackColor;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = fg;
            refresh.BackColor = light.Checked ? Color.Gainsboro : Color.FromArgb(48, 52, 59); refresh.ForeColor = fg;
            light.ForeColor = fg; search.BackColor = bg; search.ForeColor = fg;
            flow.BackColor = candles.BackColor = bg; flow.ForeColor = candles.ForeColor = fg;
            foreach (Control c in quoteCards.Controls) { c.BackColor = light.Checked ? Color.White : Color.FromArgb(31, 41, 56); c.ForeColor = fg; }
            foreach (var label in quoteTitles) if (label != null) label.ForeColor = fg;
            stockHeading.ForeColor = light.Checked ? Color.DarkCyan : Color.DeepSkyBlue;
            // Only the "good" state colour is swapped between themes; grey, orange and other state
            // colours are left as they are.
            if (stockState.ForeColor == Color.MediumAquamarine || stockState.ForeColor == Color.DarkGreen) stockState.ForeColor = light.Checked ? Color.DarkGreen : Color.MediumAquamarine;
            summary.ForeColor = fg;
            // The charts paint with their fore colour and grid colours, so they must be redrawn
            // after a theme change.
            candles.Invalidate(); flow.Invalidate(); grid.Invalidate();
        }

        void FormatValue(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells, the new-row area and null values keep the default style; nulls show
            // the dash set in FormatColumns.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Value == null || e.Value == DBNull.Value) return;
            var c = grid.Columns[e.ColumnIndex].Name;
            if (c is "اليومية" or "التغير" or "الأسبوعية" or "الشهرية")
            {
                var n = Convert.ToDecimal(e.Value, CultureInfo.InvariantCulture);
                // Signed liquidity columns are green when positive, red when negative and use the
                // default colour at zero, in shades chosen for the current theme.
                e.CellStyle.ForeColor = n > 0 ? (light.Checked ? Color.DarkGreen : Color.LightGreen) : n < 0 ? (light.Checked ? Color.Firebrick : Color.Salmon) : ForeColor;
                e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
            }
        }

        /// <summary>
        /// The result of one fetch: server time, session date, the raw sample table, the parsed
        /// candles, and any candle error text, so samples can still be shown when candles fail.
        /// </summary>
        sealed class Batch { public DateTime Now, Session; public DataTable Rows = new(); public List<Candle> Candles = new(); public string CandleError; }
        async Task<Batch> ReadAsync(CancellationToken token)
        {
            var result = new Batch();
            using (var context = await Services.MarketDataApi.ReadTableAsync("api/market/monitor-tools/watcher-context?symbol=" + Uri.EscapeDataString(Symbol), token))
            {
                // The context must be exactly one row; zero or several rows abort the whole
                // refresh with an error shown in the status label.
                if (context.Rows.Count != 1) throw new InvalidOperationException("تعذر تحديد جلسة الرصد.");
                result.Now = Convert.ToDateTime(context.Rows[0]["ServerNow"]);
                result.Session = Convert.ToDateTime(context.Rows[0]["SessionDate"]).Date;
            }
            // The empty table created with the Batch is disposed before being replaced by the
            // fetched one.
            result.Rows.Dispose();
            // Samples are requested for the session date in invariant yyyy-MM-dd form, so the
            // query does not depend on the user's culture.
            result.Rows = await Services.MarketDataApi.ReadTableAsync("api/market/monitor-tools/watcher-samples?symbol=" + Uri.EscapeDataString(Symbol) + "&session=" + result.Session.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), token);
            // Cancellation is rethrown so closing stops the refresh; any other candle failure is
            // kept as text and the batch still returns its samples.
            try { result.Candles = await ReadCandlesAsync(result.Now, token); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { result.CandleError = ex.Message; }
            return result;
        }

        /// <summary>
        /// Returns null for an index outside the current grid rows, including -1 when nothing is
        /// selected or scrolled.
        /// </summary>
        long? RowId(int index) => index < 0 || index >= grid.Rows.Count ? null : Convert.ToInt64(grid.Rows[index].Cells["SampleId"].Value);
        int FindRow(long? id)
        {
            if (id == null) return -1;
            // A linear scan across the grid rows; the row index changes whenever new samples are
            // inserted above because of the descending sort, so the saved id is looked up again
            // here.
            foreach (DataGridViewRow r in grid.Rows)
                if (Convert.ToInt64(r.Cells["SampleId"].Value) == id.Value) return r.Index;
            return -1;
        }
        async Task RefreshAsync()
        {
            // Returns without doing anything while a refresh or search is running or after close,
            // so timer ticks and clicks never start a second fetch.
            if (busy || closed || IsDisposed) return;
            busy = true; refresh.Enabled = searchButton.Enabled = false;
            try
            {
                var batch = await ReadAsync(cancellation.Token);
                // Disposes the fetched sample table when the try block ends, including the early
                // return below.
                using var _ = batch.Rows;
                // The form can close while the fetch is awaited; in that case nothing is touched.
                if (closed || IsDisposed) return;
                // Selection, top row and horizontal scroll are captured as ids before the table
                // changes, because inserting rows shifts grid indices.
                var selected = RowId(grid.CurrentRow == null ? -1 : grid.CurrentRow.Index);
                int top = grid.FirstDisplayedScrollingRowIndex;
                long? topId = RowId(top);
                int horizontal = grid.HorizontalScrollingOffset;
                string selectedColumn = grid.CurrentCell == null ? "الوقت" : grid.CurrentCell.OwningColumn.Name;
                // A new session date clears the table and discards the saved positions, since
                // those ids belong to the previous session.
                if (session != batch.Session) { table.Clear(); session = batch.Session; topId = selected = null; }
                decimal? previous = null;
                // Rows are processed oldest first so each change value is measured against the
                // preceding sample in time.
                foreach (var r in batch.Rows.AsEnumerable().OrderBy(r => Convert.ToDateTime(r["ObservedAt"])).ThenBy(r => Convert.ToInt64(r["SampleId"])))
                {
                    long id = Convert.ToInt64(r["SampleId"]);
                    decimal? daily = r.IsNull("Daily") ? null : Convert.ToDecimal(r["Daily"]);
                    // Change is current Daily minus the previous sample's Daily, for example
                    // 1,250,000 after 1,000,000 gives 250,000; the first sample, or a sample next
                    // to one with no Daily, gets a null change because previous is also set to
                    // null.
                    object delta = previous.HasValue && daily.HasValue ? daily.Value - previous.Value : DBNull.Value;
                    var values = new object[] { id, r["ObservedAt"], r["Daily"], delta, r["Price"], r["Weekly"], r["Monthly"], r["Advice"], r["Whale"], r["Macd"], r["Stochastic"] };
                    var existing = table.Rows.Find(id);
                    // New samples are added; for known ones each column after the key is written
                    // only when it differs, which avoids needless change notifications to the
                    // grid. Rows missing from a later batch stay until the session changes or a
                    // search clears the table.
                    if (existing == null) table.Rows.Add(values);
                    else for (int i = 1; i < values.Length; i++) if (!Equals(existing[i], values[i])) existing[i] = values[i];
                    previous = daily;
                }
                int selectedIndex = FindRow(selected);
                // Reselects the same sample and column after the merge; if that sample is gone,
                // the current cell is left as the binding set it.
                if (selectedIndex >= 0) grid.CurrentCell = grid.Rows[selectedIndex].Cells[selectedColumn];
                int topIndex = FindRow(topId);
                // If the user had scrolled away from the top and that row still exists it stays
                // first on screen; otherwise the view jumps to the first row, which shows the
                // highest SampleId.
                if (top > 0 && topIndex >= 0) grid.FirstDisplayedScrollingRowIndex = topIndex;
                else if (grid.Rows.Count > 0) grid.FirstDisplayedScrollingRowIndex = 0;
                grid.HorizontalScrollingOffset = horizontal;
                // Only rows with both a time and a Daily value become readings; they are ordered
                // by time for the charts and the analysis.
                var readings = batch.Rows.AsEnumerable().Where(r => !r.IsNull("Daily") && !r.IsNull("ObservedAt")).Select(r => new Reading { At = Convert.ToDateTime(r["ObservedAt"]), Daily = Convert.ToDecimal(r["Daily"]), Price = r.IsNull("Price") ? null : Convert.ToDecimal(r["Price"]) }).OrderBy(r => r.At).ToList();
                latestReadings = readings; ApplyRange();
                // The floor is the lowest Daily reading; OrderBy is stable, so among equal lows
                // the earliest reading wins, and its price becomes the candle chart's signal line.
                var floor = readings.OrderBy(r => r.Daily).FirstOrDefault();
                candles.SetData(batch.Candles, floor?.Price);
                SetQuoteCards(batch);
                UpdateAnalysis(readings, batch.Candles, batch.Now, batch.Session);
                if (batch.Rows.Rows.Count > 0)
                {
                    var latest = batch.Rows.AsEnumerable().OrderBy(r => Convert.ToDateTime(r["ObservedAt"])).ThenBy(r => Convert.ToInt64(r["SampleId"])).Last();
                    // The reading count is taken from the accumulated table, not from this batch.
                    summary.Text = $"جلسة {session:yyyy-MM-dd} | اليومية: {(latest.IsNull("Daily") ? "—" : Convert.ToDecimal(latest["Daily"]).ToString("N0"))} | سعر آخر قراءة: {(latest.IsNull("Price") ? "—" : Convert.ToDecimal(latest["Price"]).ToString("0.00"))} | عدد القراءات: {table.Rows.Count}";
                    // A session date earlier than the server's current day is flagged as data from
                    // a previous session.
                    status.Text = "آخر اتصال: " + batch.Now.ToString("HH:mm:ss") + " | آخر قراءة محفوظة: " + Convert.ToDateTime(latest["ObservedAt"]).ToString("yyyy-MM-dd HH:mm:ss") + (session < batch.Now.Date ? " | بيانات جلسة سابقة" : "") +
                        "\r\nتحديث كل 5 ثوانٍ. التغير = فرق السيولة اليومية عن القراءة السابقة؛ هذه قراءات رصد وليست سجل الصفقات المنفذة.";
                }
                else { summary.Text = "لا توجد قراءات محفوظة لهذا السهم."; status.Text = "تحقق من تشغيل جامع السيولة المركزي. ستتم إعادة المحاولة تلقائيًا."; }
                // Chart usage hints are appended only when candles loaded; otherwise the candle
                // error text takes their place.
                status.Text += batch.CandleError == null ? " | عجلة الفأرة للتكبير، سحب للتحريك، دبل كلك لتوسيع الشموع." : " | تعذر تحميل الشموع: " + batch.CandleError;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Other errors leave the previous data on screen and mark the state orange; a
                // cancellation from closing ends in the empty catch above without any message.
                if (!closed && !IsDisposed) { status.Text = "تعذر التحديث؛ البيانات المعروضة لم تُحدّث. ستتم إعادة المحاولة.\r\n" + ex.Message; SetStockState("تعذر التحديث — بيانات سابقة", Color.DarkOrange); }
            }
            finally { busy = false; if (!closed && !IsDisposed) refresh.Enabled = searchButton.Enabled = true; }
        }
        void ApplyRange()
        {
            // Index 0 or any unmapped index gives 0 minutes, meaning the whole session.
            int minutes = range.SelectedIndex switch { 1 => 30, 2 => 15, 3 => 5, _ => 0 };
            // The window is anchored at the last reading's time, not at the clock; with the last
            // reading at 10:40 and 15 minutes chosen, readings from 10:25 onward are kept.
            var input = minutes == 0 || latestReadings.Count == 0 ? latestReadings : latestReadings.Where(r => r.At >= latestReadings.Last().At.AddMinutes(-minutes)).ToList();
            flow.SetData(input);
        }

        void UpdateAnalysis(List<Reading> readings, List<Candle> bars, DateTime now, DateTime day)
        {
            // The plan is cleared first so old targets do not linger when there are too few
            // readings or no ATR can be computed.
            candles.SetPlan(null, null, null);
            // Fewer than two readings give no trend to judge; the alert baseline is reset so the
            // next real result is silent.
            if (readings.Count < 2) { analysis.ForeColor = Color.Gray; analysis.Text = "بانتظار قراءات كافية"; SetStockState(analysis.Text, Color.Gray); lastAlert = ""; return; }
            var floor = readings.OrderBy(r => r.Daily).First();
            var last = readings.Last();
            // Everything from the floor onward; peak, the continuity check and positive crossings
            // are measured only after the low point.
            var window = readings.Where(r => r.At >= floor.At).ToList();
            // Never negative because the floor is the minimum; zero means the latest reading is
            // itself at the floor level.
            decimal improvement = last.Daily - floor.Daily;
            // Lifted comparisons are false for a null price, so a missing price gives a null gain;
            // for example a floor of 20.00 and a last price of 20.50 give 0.025.
            decimal? priceGain = floor.Price > 0 && last.Price > 0 ? last.Price.Value / floor.Price.Value - 1 : null;
            // Phase ladder: no improvement means at the floor; a gain between -0.5% and 1% is an
            // early recovery; above 5%, 3% and 1% are the rebound tiers; a lower gain means
            // liquidity improving with a weak price; a null gain means no price. The 0.025 example
            // lands in the above-1% tier.
            string phase = improvement <= 0 ? "عند قاع السيولة" :
                priceGain is >= -0.005m and <= 0.01m ? "تعافٍ مبكر محتمل" :
                priceGain > 0.05m ? "ارتداد ممتد" :
                priceGain > 0.03m ? "ارتداد متقدم" :
                priceGain > 0.01m ? "ارتداد قائم" :
                priceGain.HasValue ? "تحسن السيولة مع ضعف السعر" :
                "تحسن السيولة؛ السعر غير متاح";
            // Data is stale when the session is not the server's current day or the last reading
            // is more than 90 seconds older than the server time.
            bool stale = day.Date != now.Date || now - last.At > TimeSpan.FromSeconds(90);
            var recent = window.TakeLast(4).ToArray();
            // Continuous needs at least three of the last four readings since the floor, each no
            // lower than the one before, with a net rise from first to last.
            bool continuous = recent.Length >= 3 && recent.Zip(recent.Skip(1), (a, b) => b.Daily >= a.Daily).All(x => x) && recent.Last().Daily > recent.First().Daily;
            var five = readings.Where(r => r.At >= last.At.AddMinutes(-5)).ToArray();
            // Per-minute change across the last five minutes of readings; for example 1,000,000 at
            // 10:00 and 1,600,000 at 10:04 gives +150,000 per minute, and fewer than two readings
            // or no elapsed time shows a dash.
            string velocity = five.Length < 2 || last.At <= five[0].At ? "—" : ((last.Daily - five[0].Daily) / (decimal)(last.At - five[0].At).TotalMinutes).ToString("+#,0;-#,0;0") + "/د";
            DateTime? lastRise = null;
            // Keeps the latest crossing from zero or below to above zero within the window.
            for (int i = 1; i < window.Count; i++) if (window[i - 1].Daily <= 0 && window[i].Daily > 0) lastRise = window[i].At;
            var peak = window.OrderByDescending(r => r.Daily).First();
            // Decay is how far the latest reading fell from the post-floor peak; range is how far
            // the peak rose above the floor.
            decimal decay = peak.Daily - last.Daily, range = peak.Daily - floor.Daily;
            bool priceWeak = peak.Price.HasValue && last.Price.HasValue && last.Price.Value < peak.Price.Value;
            // Trap score: 35 if at least a quarter of the rise has been given back, 30 if the
            // price is below the peak's price, and 35 if liquidity is lower than five minutes ago;
            // reaching 65 requires any two of the three.
            int trap = (range > 0 && decay / range >= .25m ? 35 : 0) + (priceWeak ? 30 : 0) + (five.Length >= 2 && last.Daily < five[0].Daily ? 35 : 0);
            // Recovery score out of 100 from five conditions worth 25, 25, 20, 15 and 15;
            // improvement, continuity and positive liquidity give 70, so reaching 75 needs one of
            // the last two as well.
            int recover = (improvement > 0 ? 25 : 0) + (continuous ? 25 : 0) + (last.Daily > 0 ? 20 : 0) + (priceGain >= 0 ? 15 : 0) + (five.Length >= 2 && last.Daily > five[0].Daily ? 15 : 0);
            // The warning is checked first, so a session that meets both thresholds is reported as
            // a warning.
            string result = trap >= 65 ? "تحذير ضعف السيولة / جني أرباح محتمل" : recover >= 75 ? "تعافٍ قوي بالشروط" : "مراقبة";
            // Plays only for live data with sound enabled, when there is a previous result, it
            // changed, and the new result is not the neutral watch state.
            if (!stale && sound.Checked && lastAlert.Length > 0 && lastAlert != result && result != "مراقبة") System.Media.SystemSounds.Exclamation.Play();
            lastAlert = stale ? "" : result;

            string planText = "ATR يومي: بيانات غير كافية";
            // Uses the last 15 completed daily bars before the session day; today's partial bar is
            // excluded.
            var closedBars = bars.Where(b => b.Date.Date < day.Date).OrderBy(b => b.Date).TakeLast(15).ToArray();
            if (closedBars.Length == 15 && floor.Price > 0)
            {
                // Simple average of 14 true ranges, each the largest of high minus low and the
                // gaps from the previous close to this high and low.
                var atr = Enumerable.Range(1, 14).Average(i => Math.Max(closedBars[i].High - closedBars[i].Low, Math.Max(Math.Abs(closedBars[i].High - closedBars[i - 1].Close), Math.Abs(closedBars[i].Low - closedBars[i - 1].Close))));
                if (atr > 0)
                {
                    decimal signal = floor.Price.Value;
                    // Targets are the floor price plus one and two ATR, with protection one ATR
                    // below only when it stays above zero; for a floor of 20.00 and an ATR of 0.80
                    // this gives 20.80, 21.60 and 19.20.
                    candles.SetPlan(signal + atr, signal + 2 * atr, signal > atr ? signal - atr : null);
                    planText = $"خطة مرجعية من سعر القاع {signal:0.00} | هدف 1: {signal + atr:0.00} | هدف 2: {signal + 2 * atr:0.00} | حماية: {(signal > atr ? (signal - atr).ToString("0.00") : "—")} | ATR يومي {atr:0.00}";
                }
            }
            analysis.ForeColor = stale ? Color.Gray : improvement <= 0 ? Color.DarkOrange : light.Checked ? Color.DarkGreen : Color.MediumAquamarine;
            // Stale data is prefixed and grey; otherwise the trap warning overrides the phase in
            // orange, and the phase takes the analysis colour.
            SetStockState(stale ? "بيانات غير لحظية | " + phase : trap >= 65 ? "تحذير ضعف السيولة / جني أرباح محتمل" : phase, stale ? Color.Gray : trap >= 65 ? Color.DarkOrange : analysis.ForeColor);
            analysis.Text = $"{(stale ? "بيانات غير لحظية | " : "")}{phase} | القاع {floor.At:HH:mm:ss} | تحسن {improvement:N0} | ارتداد السعر {priceGain?.ToString("P2") ?? "—"}\n{(continuous ? "تحسن متتابع في آخر القراءات" : "استمرار التحسن غير مؤكد")} | سرعة 5د {velocity} | آخر عبور موجب مرصود {lastRise?.ToString("HH:mm:ss") ?? "—"}\n{planText}\nقوة التعافي {recover}/100 | تحذير {trap}/100 | قمة السيولة {peak.Daily:N0} عند {peak.At:HH:mm:ss} | تراجع {decay:N0} | {result}";
        }

        async Task SearchAsync()
        {
            // A search cannot start while a refresh or another search holds busy.
            if (busy || closed) return;
            string requested = search.Text.Trim();
            if (requested.Length == 0) { status.Text = "اكتب رقم السهم ثم اضغط بحث أو Enter."; return; }
            // found stays false on every path where no single matching stock comes back, which
            // also keeps the refresh at the end from running.
            busy = true; refresh.Enabled = searchButton.Enabled = false; bool found = false;
            try
            {
                using (var quote = await Services.MarketDataApi.ReadTableAsync("api/market/monitor-tools/quote?symbol=" + Uri.EscapeDataString(requested), cancellation.Token))
                {
                    // More than one matching row is treated as an error; zero rows means not
                    // found.
                    if (quote.Rows.Count > 1) throw new InvalidOperationException("توجد سجلات متعددة للسهم.");
                    if (quote.Rows.Count == 1)
                    {
                        // The form can close during the lookup; in that case the symbol is not
                        // changed.
                        if (closed || IsDisposed) return;
                        Symbol = Convert.ToString(quote.Rows[0]["ID"]).Trim();
                        stockName = Convert.ToString(quote.Rows[0]["NAME"]); found = true;
                    }
                }
                if (closed || IsDisposed) return;
                if (!found) { status.Text = "لم يُعثر على سهم بهذا الرقم: " + requested; return; }
                Text = "راصد انعكاس السيولة V2.3 — " + stockName + " (" + Symbol + ") — مستكشف السوق";
                UpdateStockHeading(); SetStockState("بانتظار بيانات السهم", Color.Gray);
                // Setting session to MinValue and cacheAt to MinValue makes the next refresh treat
                // its batch as a new session and fetch fresh candle history for the new symbol.
                search.Text = Symbol; session = DateTime.MinValue; table.Clear(); cachedCandles.Clear(); cacheAt = DateTime.MinValue;
                // Charts are emptied right away so the previous stock's data is not shown while
                // the new one loads.
                candles.SetData(new(), null); candles.ResetView(); flow.SetData(new()); latestReadings.Clear();
                candles.SetPlan(null, null, null); indicators.Text = "—"; lastAlert = "";
                flow.ResetZoom(); foreach (var label in quoteValues) label.Text = "—";
                analysis.Text = "بانتظار بيانات السهم";
                summary.Text = "جار تحميل " + stockName + " (" + Symbol + ")...";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!closed && !IsDisposed) status.Text = "تعذر البحث: " + ex.Message; }
            finally
            {
                busy = false; if (!closed && !IsDisposed) refresh.Enabled = searchButton.Enabled = true;
            }
            // The refresh runs after the finally block has released busy; calling it inside the
            // try would make it return immediately because busy would still be set.
            if (found && !closed && !IsDisposed) await RefreshAsync();
        }

        static void ReadCandle(DbDataReader rd, List<Candle> bars)
        {
            // A row with a null in any of its first five columns (date, open, high, low, close) is
            // skipped.
            if (Enumerable.Range(0, 5).Any(rd.IsDBNull)) return;
            // The value is turned into invariant text and parsed back, so both DateTime values and
            // date strings are accepted; a row whose date cannot be parsed is dropped.
            if (!DateTime.TryParse(Convert.ToString(rd[0], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return;
            decimal open = Convert.ToDecimal(rd[1]), high = Convert.ToDecimal(rd[2]), low = Convert.ToDecimal(rd[3]), close = Convert.ToDecimal(rd[4]);
            // Skips bars with a non-positive low or an open or close outside the low to high
            // range.
            if (low <= 0 || high < low || open < low || open > high || close < low || close > high) return;
            bars.Add(new Candle { Date = date.Date, Open = open, High = high, Low = low, Close = close });
        }

        async Task<List<Candle>> ReadCandlesAsync(DateTime now, CancellationToken token)
        {
            // History is fetched again when nothing is cached, the server day has changed, or at
            // least five minutes have passed since the last fetch.
            if (cacheAt == DateTime.MinValue || cacheDay != now.Date || (DateTime.UtcNow - cacheAt).TotalMinutes >= 5)
            {
                var history = new List<Candle>();
                using (var data = await Services.MarketDataApi.ReadTableAsync("api/market/monitor-tools/watcher-candles?symbol=" + Uri.EscapeDataString(Symbol), token))
                using (var rd = data.CreateDataReader()) while (await rd.ReadAsync(token)) ReadCandle(rd, history);
                // The cache is stamped with the server day and the UTC fetch time, which the
                // condition above compares against.
                cachedCandles = history; cacheDay = now.Date; cacheAt = DateTime.UtcNow;
            }
            // A copy is used so live bars added below never enter the cached history.
            var bars = cachedCandles.ToList();
            // Each live row is parsed into its own list and kept only when dated on the server's
            // current day.
            using (var data = await Services.MarketDataApi.ReadTableAsync("api/market/monitor-tools/watcher-live?symbol=" + Uri.EscapeDataString(Symbol), token))
            using (var rd = data.CreateDataReader())
                while (await rd.ReadAsync(token)) { var current = new List<Candle>(); ReadCandle(rd, current); bars.AddRange(current.Where(b => b.Date == now.Date)); }
            // Bars sharing a date collapse to one when they all agree; a date whose bars differ in
            // any price is dropped entirely, for example a cached bar for today that no longer
            // matches the live bar.
            return bars.GroupBy(b => b.Date).Where(g => g.All(b => b.Open == g.First().Open && b.Close == g.First().Close && b.High == g.First().High && b.Low == g.First().Low)).Select(g => g.First()).OrderBy(b => b.Date).ToList();
        }

        protected override void Dispose(bool disposing)
        {
            // Dispose can run without FormClosed, so it marks the form closed, stops the timer and
            // cancels pending reads as well.
            if (disposing) { closed = true; timer.Stop(); timer.Dispose(); cancellation.Cancel(); }
            base.Dispose(disposing);
        }

        sealed class CandlePlot : Control
        {
            List<Candle> bars = new();
            readonly ToolTip tip = new ToolTip();
            /// <summary>
            /// count is the number of bars the view aims to show (45 by default), end is one past
            /// the last visible bar index, and hover is the bar under the pointer or -1.
            /// </summary>
            int count = 45, end, hover = -1;
            /// <summary>
            /// Pointer X and end value at the moment a left-button drag starts, so each move is
            /// measured from the press point.
            /// </summary>
            int dragX, dragEnd;
            bool dragging;
            /// <summary>
            /// signal is the floor price from RefreshAsync; the other three are the ATR plan lines
            /// from UpdateAnalysis.
            /// </summary>
            decimal? signal, target1, target2, protection;
            /// <summary>
            /// Focus follows the pointer so wheel events reach this control; the wheel changes
            /// count by 5, between 10 and the bar count (at least 10), and then moves end forward
            /// if needed so the view has enough bars before it.
            /// </summary>
            public CandlePlot() { DoubleBuffered = true; ResizeRedraw = true; TabStop = true; MouseEnter += (s, e) => Focus(); MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { dragging = true; dragX = e.X; dragEnd = end; Capture = true; } }; MouseUp += (s, e) => { dragging = false; Capture = false; }; MouseCaptureChanged += (s, e) => { if (!Capture) dragging = false; }; MouseMove += MoveCandlePointer; MouseLeave += (s, e) => { hover = -1; tip.Hide(this); Invalidate(); }; MouseWheel += (s, e) => { count = Math.Max(10, Math.Min(Math.Max(10, bars.Count), count + (e.Delta > 0 ? -5 : 5))); end = Math.Max(Math.Min(count, bars.Count), end); Invalidate(); }; }
            public void SetPlan(decimal? t1, decimal? t2, decimal? stop) { target1 = t1; target2 = t2; protection = stop; Invalidate(); }
            /// <summary>
            /// A view showing the newest bar keeps following new bars, for example end 100 with 100
            /// bars becomes 101 when 101 arrive; a scrolled-back view only gets clamped to the new
            /// count.
            /// </summary>
            public void SetData(List<Candle> values, decimal? firstPrice) { bool atEnd = end >= bars.Count; bars = values; signal = firstPrice; end = atEnd ? bars.Count : Math.Min(end, bars.Count); hover = -1; Invalidate(); }
            public void ResetView() { count = 45; end = bars.Count; Invalidate(); }
            /// <summary>
            /// Plot area with 65 pixels on the left for axis values and 165 on the right for level
            /// labels; the size is held at one pixel or more so a tiny control never yields an
            /// empty rectangle.
            /// </summary>
            RectangleF Area => new(65, 34, Math.Max(1, Width - 230), Math.Max(1, Height - 68));
            int Start => Math.Max(0, end - count);
            void MoveCandlePointer(object sender, MouseEventArgs e)
            {
                if (bars.Count == 0) return;
                // Drag converts pixels to bars using the width per visible bar; with 700 pixels
                // and 35 bars, dragging 60 pixels right moves end back 3 bars, and end stays
                // between the view size and the bar count.
                if (dragging) { end = Math.Max(Math.Min(count, bars.Count), Math.Min(bars.Count, dragEnd - (int)((e.X - dragX) / Math.Max(1f, Area.Width / Math.Min(count, bars.Count))))); hover = -1; Invalidate(); return; }
                if (!Area.Contains(e.Location)) { hover = -1; tip.Hide(this); Invalidate(); return; }
                int old = hover;
                // Maps the pointer's position across the plot to a bar index in proportion, then
                // clamps it to the visible range.
                hover = Start + (int)((e.X - Area.Left) / Area.Width * Math.Max(1, end - Start)); hover = Math.Max(Start, Math.Min(end - 1, hover));
                if (hover == old) return;
                // The tooltip and repaint happen only when the hovered bar changes.
                var b = bars[hover]; tip.SetToolTip(this, b.Date.ToString("yyyy-MM-dd") + "\nافتتاح: " + b.Open + "  أعلى: " + b.High + "\nأدنى: " + b.Low + "  إغلاق/آخر: " + b.Close);
                Invalidate();
            }
            List<decimal> Resistances()
            {
                // Only bars dated before the current UTC+3 day count, so a partial current-day bar
                // never forms a pivot.
                var normal = bars.Where(b => b.Date < RiyadhNow().Date).ToList();
                if (bars.Count == 0) return new();
                var raw = new List<decimal>(); decimal last = bars.Last().Close;
                // A pivot high must be strictly above the two bars before it and at least as high
                // as the two after, drawn from the last 60 completed bars, and must be at or above
                // the latest close.
                for (int i = Math.Max(2, normal.Count - 60); i + 2 < normal.Count; i++)
                    if (normal[i].High > normal[i - 1].High && normal[i].High > normal[i - 2].High && normal[i].High >= normal[i + 1].High && normal[i].High >= normal[i + 2].High && normal[i].High >= last) raw.Add(normal[i].High);
                // Returns up to the two lowest distinct pivot highs, meaning the nearest levels
                // above the price.
                return raw.Distinct().OrderBy(x => x).Take(2).ToList();
            }
            List<decimal> Supports()
            {
                var normal = bars.Where(b => b.Date < RiyadhNow().Date).ToList();
                var raw = new List<decimal>();
                // A pivot low mirrors the resistance test: strictly below the two bars before and
                // no higher than the two after, within the last 60 completed bars.
                for (int i = Math.Max(2, normal.Count - 60); i + 2 < normal.Count; i++)
                    if (normal[i].Low < normal[i - 1].Low && normal[i].Low < normal[i - 2].Low && normal[i].Low <= normal[i + 1].Low && normal[i].Low <= normal[i + 2].Low) raw.Add(normal[i].Low);
                decimal last = bars.Last().Close;
                var result = new List<decimal>();
                // Candidates at or below the latest close are taken from highest to lowest, so the
                // nearest supports come first.
                foreach (var value in raw.Distinct().Where(v => v <= last).OrderByDescending(v => v))
                {
                    // A level within 0.2% of one already chosen is skipped; with 20.00 chosen,
                    // 19.97 differs by about 0.15% and is dropped; the list stops at three levels.
                    if (result.All(v => Math.Abs(v - value) / Math.Max(value, .01m) > .002m)) result.Add(value);
                    if (result.Count == 3) break;
                }
                return result;
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                using var brush = new SolidBrush(ForeColor);
                e.Graphics.DrawString("شموع يومية — دعوم ومقاومات مؤكدة", Font, brush, 18, 7);
                // A zero end means the view holds no bars, which is treated the same as having no
                // data.
                if (bars.Count == 0 || end == 0) { e.Graphics.DrawString("لا توجد شموع متاحة", Font, brush, 25, 60); return; }
                var visible = bars.Skip(Start).Take(end - Start).ToList();
                var supports = Supports();
                // The price scale covers the visible bars and is then widened below for supports,
                // to the latest close, and to the signal and plan lines, so every labelled level
                // lies inside the plot.
                decimal low = visible.Min(b => b.Low), high = visible.Max(b => b.High);
                if (supports.Count > 0) low = Math.Min(low, supports.Min());
                // ضمان بقاء السعر داخل الرسم دائمًا، خاصة إذا انتقل إلى يوم جديد لم تتكوّن له شمعة بعد.
                decimal latestForScale = bars.Last().Close;
                low = Math.Min(low, latestForScale); high = Math.Max(high, latestForScale);
                if (signal != null && signal.Value > 0) { low = Math.Min(low, signal.Value); high = Math.Max(high, signal.Value); }
                foreach (var value in new[] { target1, target2, protection }) if (value.HasValue) { low = Math.Min(low, value.Value); high = Math.Max(high, value.Value); }
                // Padding is 8% of the span or 0.2% of the high, whichever is larger, which keeps
                // a flat series from producing a zero range; for example 19 to 21 gets 0.16 added
                // on each side.
                decimal pad = Math.Max((high - low) * .08m, high * .002m); low -= pad; high += pad;
                var area = Area;
                // Linear value-to-pixel mapping with higher prices nearer the top.
                Func<decimal, float> y = value => area.Bottom - (float)((value - low) / (high - low)) * area.Height;
                float spacing = area.Width / visible.Count;
                using (var axis = new Pen(Color.FromArgb(55, ForeColor)))
                    for (int i = 0; i <= 4; i++) { decimal value = low + (high - low) * i / 4; float yy = y(value); e.Graphics.DrawLine(axis, area.Left, yy, area.Right, yy); e.Graphics.DrawString(value.ToString("0.##"), Font, brush, 2, yy - 8); }
                for (int i = 0; i < visible.Count; i++)
                {
                    var b = visible[i]; float x = area.Left + (i + .5f) * spacing;
                    // Candles closing at or above their open are green and the rest red.
                    var color = b.Close >= b.Open ? Color.MediumSeaGreen : Color.IndianRed;
                    using var pen = new Pen(color, 1.5f); using var body = new SolidBrush(color);
                    e.Graphics.DrawLine(pen, x, y(b.High), x, y(b.Low));
                    // Bodies are at least 1.5 pixels tall so a doji stays visible, and 65% of the
                    // bar spacing wide, limited to between 2 and 18 pixels.
                    float top = Math.Min(y(b.Open), y(b.Close)), h = Math.Max(1.5f, Math.Abs(y(b.Open) - y(b.Close)));
                    float w = Math.Max(2f, Math.Min(18f, spacing * .65f));
                    e.Graphics.FillRectangle(body, x - w / 2, top, w, h);
                }
                var labels = new List<Tuple<float, string, Color>>();
                for (int i = 0; i < supports.Count; i++) labels.Add(Tuple.Create(y(supports[i]), "دعم " + (i + 1) + ": " + supports[i].ToString("0.##"), Color.MediumSeaGreen));
                labels.Add(Tuple.Create(y(latestForScale), "آخر: " + latestForScale.ToString("0.##"), Color.DodgerBlue));
                if (signal != null && signal.Value > 0) labels.Add(Tuple.Create(y(signal.Value), "الرصد: " + signal.Value.ToString("0.##"), Color.DarkGoldenrod));
                // Only resistances inside the current scale are labelled, since the scale is not
                // widened for them.
                foreach (var value in Resistances().Where(v => v >= low && v <= high)) labels.Add(Tuple.Create(y(value), "مقاومة: " + value.ToString("0.00"), Color.Goldenrod));
                if (target1.HasValue) labels.Add(Tuple.Create(y(target1.Value), "هدف 1: " + target1.Value.ToString("0.00"), Color.MediumAquamarine));
                if (target2.HasValue) labels.Add(Tuple.Create(y(target2.Value), "هدف 2: " + target2.Value.ToString("0.00"), Color.MediumAquamarine));
                if (protection.HasValue) labels.Add(Tuple.Create(y(protection.Value), "حماية: " + protection.Value.ToString("0.00"), Color.Salmon));
                // Labels are placed in order of their level from the top down so each can be
                // pushed below the one before it.
                var placed = labels.OrderBy(l => l.Item1).ToList();
                // The gap is 18 pixels, reduced when there are too many labels to fit the plot
                // height.
                float top2 = area.Top, minGap = Math.Min(18, area.Height / Math.Max(1, placed.Count));
                for (int i = 0; i < placed.Count; i++)
                {
                    // Each label sits at its level when possible, but never overlaps the previous
                    // label and never so low that the remaining labels run past the bottom; a
                    // short leader line joins the level to the label.
                    var item = placed[i]; float yy = Math.Max(top2, Math.Min(item.Item1 - 8, area.Bottom - (placed.Count - i) * minGap));
                    using var pen = new Pen(item.Item3) { DashStyle = DashStyle.Dash }; using var b = new SolidBrush(item.Item3);
                    e.Graphics.DrawLine(pen, area.Left, item.Item1, area.Right, item.Item1);
                    e.Graphics.DrawLine(pen, area.Right, item.Item1, area.Right + 6, yy + 8);
                    e.Graphics.DrawString(item.Item2, Font, b, area.Right + 7, yy);
                    top2 = yy + minGap;
                }
                // Date labels are spaced so roughly five appear across the visible bars.
                int interval = Math.Max(1, visible.Count / 5);
                for (int i = 0; i < visible.Count; i += interval) e.Graphics.DrawString(visible[i].Date.ToString("MM-dd"), Font, brush, area.Left + i * spacing, area.Bottom + 6);
                if (supports.Count == 0) e.Graphics.DrawString("لا توجد قيعان دعم مؤكدة أسفل السعر", Font, brush, area.Left + 8, area.Top + 6);
                // Dotted vertical line at the hovered bar, drawn only when that bar is in view.
                if (hover >= Start && hover < end) using (var pen = new Pen(Color.Gray) { DashStyle = DashStyle.Dot }) { float x = area.Left + (hover - Start + .5f) * spacing; e.Graphics.DrawLine(pen, x, area.Top, x, area.Bottom); }
            }
            protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }
        }
        sealed class FlowPlot : Control
        {
            /// <summary>
            /// source holds all readings passed in; data is the zoomed tail that is actually drawn
            /// and hit-tested.
            /// </summary>
            List<Reading> source = new List<Reading>(), data;
            /// <summary>
            /// int.MaxValue means no zoom, so the whole source is shown.
            /// </summary>
            int zoomCount = int.MaxValue;
            readonly ToolTip tip = new ToolTip { InitialDelay = 100 }; int hover = -1;
            public FlowPlot(List<Reading> values) { data = values; DoubleBuffered = true; ResizeRedraw = true; RightToLeft = RightToLeft.No; TabStop = true; MouseEnter += (_, _) => Focus(); }
            /// <summary>
            /// The hovered point is remembered by timestamp and found again in the new data, or
            /// cleared if it is no longer present; the incoming list is copied, so later changes to
            /// the caller's list do not affect the chart.
            /// </summary>
            public void SetData(List<Reading> values) { var old = hover < 0 || hover >= data.Count ? (DateTime?)null : data[hover].At; source = values.ToList(); data = source.TakeLast(Math.Min(zoomCount, source.Count)).ToList(); hover = old == null ? -1 : data.FindIndex(r => r.At == old.Value); Invalidate(); }
            public void ResetZoom() { zoomCount = int.MaxValue; SetData(source); }
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                base.OnMouseWheel(e);
                // Zoom needs at least two readings.
                if (source.Count < 2) return;
                int current = Math.Min(zoomCount, source.Count);
                // Each wheel step shows a quarter fewer or more of the most recent readings, with
                // at least 8 and at most all of them; for example 100 becomes 75 and then 57.
                zoomCount = Math.Min(source.Count, Math.Max(8, current + (e.Delta > 0 ? -Math.Max(1, current / 4) : Math.Max(1, current / 4))));
                SetData(source);
            }
            /// <summary>
            /// Positions are proportional to elapsed time, not to index, so gaps between readings
            /// show as gaps; the one-second minimum avoids dividing by zero when all readings share
            /// one time.
            /// </summary>
            float X(int i) => priceArea.Left + (float)((data[i].At - data[0].At).TotalSeconds / Math.Max(1, (data.Last().At - data[0].At).TotalSeconds)) * priceArea.Width;
            /// <summary>
            /// Set during painting and reused by the mouse handlers; they are empty until the first
            /// paint, so hit-testing before that finds nothing.
            /// </summary>
            RectangleF priceArea, flowArea;
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (data.Count == 0 || (!priceArea.Contains(e.Location) && !flowArea.Contains(e.Location))) { ClearHover(); return; }
                // Picks the reading whose time position is closest to the pointer's X in either
                // pane.
                int nearest = Enumerable.Range(0, data.Count).OrderBy(n => Math.Abs(X(n) - e.X)).First();
                if (nearest == hover) return; hover = nearest; var r = data[nearest];
                string delta = nearest > 0 ? (r.Daily - data[nearest - 1].Daily).ToString("+#,0;-#,0;0") : "—";
                // The tooltip opens right of and above the pointer, pulled left near the right
                // edge so its roughly 210-pixel width stays on the control.
                tip.Show(r.At.ToString("HH:mm:ss") + "\nالسعر: " + (r.Price?.ToString("0.00") ?? "—") + "\nالسيولة: " + r.Daily.ToString("N0") + "\nتغير السيولة: " + delta, this, Math.Min(e.X + 12, Math.Max(0, Width - 210)), Math.Max(0, e.Y - 70), 10000); Invalidate();
            }
            void ClearHover() { if (hover < 0) return; hover = -1; tip.Hide(this); Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { ClearHover(); base.OnMouseLeave(e); }
            protected override void OnPaint(PaintEventArgs e)
            {
                // Nothing is drawn for empty data or when the control is too small for two
                // labelled panes.
                base.OnPaint(e); if (data.Count == 0 || Width < 180 || Height < 100) return;
                var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The height minus 58 pixels of label space is split into two equal panes: price
                // on top and liquidity below, sharing one time axis.
                float half = (Height - 58) / 2f;
                priceArea = new RectangleF(12, 20, Width - 115, half);
                flowArea = new RectangleF(12, 40 + half, Width - 115, half);
                DrawSeries(g, priceArea, true, Color.DeepSkyBlue);
                DrawSeries(g, flowArea, false, Color.MediumSeaGreen);
                using var brush = new SolidBrush(ForeColor);
                // Five time labels at evenly spaced indices; with nine readings they fall at 0, 2,
                // 4, 6 and 8.
                for (int i = 0; i < 5; i++) { int idx = i * (data.Count - 1) / 4; g.DrawString(data[idx].At.ToString("HH:mm"), Font, brush, Math.Min(X(idx), Width - 110), flowArea.Bottom + 2); }
                if (hover >= 0 && hover < data.Count) using (var pen = new Pen(ForeColor) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot }) g.DrawLine(pen, X(hover), priceArea.Top, X(hover), flowArea.Bottom);
            }
            void DrawSeries(Graphics g, RectangleF area, bool price, Color color)
            {
                // Price may be null and is skipped; liquidity is always present.
                var values = data.Select(r => price ? r.Price : (decimal?)r.Daily).ToArray();
                var nums = values.Where(v => v.HasValue).Select(v => v!.Value).ToArray();
                using var brush = new SolidBrush(ForeColor);
                using var seriesBrush = new SolidBrush(color);
                using var pen = new Pen(color, 2.3f);
                using var axisPen = new Pen(Color.FromArgb(55, ForeColor));
                // Series label and axis
                g.DrawString(price ? "السعر اللحظي" : "السيولة اللحظية", Font, seriesBrush, area.Left, area.Top - 19);
                if (nums.Length == 0) return;
                // Padding is 10% of the span, with a minimum of 0.01 for price and 1 for
                // liquidity, so a flat series still has a non-zero range.
                decimal lo = nums.Min(), hi = nums.Max(), pad = Math.Max((hi - lo) * .10m, price ? 0.01m : 1m); lo -= pad; hi += pad;
                float Y(decimal n) => area.Bottom - (float)((n - lo) / (hi - lo)) * area.Height;
                // Three grid lines (bottom, middle, top of the padded range) labelled on the
                // right, with two decimals for price and thousands separators for liquidity.
                for (int i = 0; i <= 2; i++) { decimal v = lo + (hi - lo) * i / 2; float y = Y(v); g.DrawLine(axisPen, area.Left, y, area.Right, y); g.DrawString(price ? v.ToString("0.00") : v.ToString("N0"), Font, brush, area.Right + 4, y - 8); }
                // خط الصفر في السيولة، مهم جدًا لتفسير تحول الاتجاه بالسالب/الموجب.
                if (!price && lo <= 0 && hi >= 0) using (var zero = new Pen(Color.Gold, 1.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }) g.DrawLine(zero, area.Left, Y(0), area.Right, Y(0));
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i] == null) continue; float x = X(i), y = Y(values[i].Value);
                    // السعر يبقى باللون الموحد. السيولة تتلون حسب الإشارة: موجب/سالب.
                    Color flowColor = price ? color : (values[i]!.Value < 0 ? Color.Salmon : Color.MediumSeaGreen);
                    using var p = new Pen(flowColor, 2.5f);
                    using var b = new SolidBrush(flowColor);
                    if (i > 0 && values[i - 1].HasValue)
                    {
                        decimal a = values[i - 1]!.Value, c = values[i]!.Value;
                        // When liquidity changes sign between two readings, the segment is split
                        // at the interpolated zero crossing so each part takes the colour of its
                        // own side.
                        if (!price && ((a < 0 && c > 0) || (a > 0 && c < 0)))
                        {
                            // The crossing lies at the fraction -a/(c-a) between the two points;
                            // for example -100 then 300 crosses a quarter of the way along.
                            float crossX = X(i - 1) + (X(i) - X(i - 1)) * (float)(-a / (c - a));
                            using var before = new Pen(a < 0 ? Color.Salmon : Color.MediumSeaGreen, 2.5f);
                            g.DrawLine(before, X(i - 1), Y(a), crossX, Y(0)); g.DrawLine(p, crossX, Y(0), x, y);
                        }
                        else g.DrawLine(p, X(i - 1), Y(a), x, y);
                    }
                    // Point markers are drawn when there are fewer than 150 readings, or for the
                    // hovered reading.
                    if (data.Count < 150 || i == hover) g.FillEllipse(b, x - 3, y - 3, 6, 6);
                }
                if (!price)
                {
                    // Finds the first occurrence of the lowest and highest liquidity values,
                    // marked with orange and blue rings; each later step from zero or below to
                    // above zero gets a gold ring.
                    int lowIndex = Array.IndexOf(values, nums.Min()), highIndex = Array.IndexOf(values, nums.Max());
                    using Pen low = new Pen(Color.DarkOrange, 2), high = new Pen(Color.DeepSkyBlue, 2);
                    g.DrawEllipse(low, X(lowIndex) - 5, Y(nums.Min()) - 5, 10, 10);
                    g.DrawEllipse(high, X(highIndex) - 5, Y(nums.Max()) - 5, 10, 10);
                    // علامة العبور الموجب.
                    for (int i = 1; i < values.Length; i++) if (values[i - 1] <= 0 && values[i] > 0) g.DrawEllipse(Pens.Gold, X(i) - 4, Y(values[i]!.Value) - 4, 8, 8);
                }
            }
            protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }
        }
    }
}
