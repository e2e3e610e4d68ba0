/*
 * Scans market quotes for trading setups and shows them in a right-to-left grid that the user can
 * filter. The five-second timer or the refresh button runs RefreshRadar. It reads current quotes
 * through MarketDataApi on a worker thread, and also daily history when the cache is stale. It
 * then lays each symbol's latest quote over its history bars, scores the result in Evaluate, and
 * writes rows into a fresh results table through AddSignal. ApplyView runs that table through the
 * search, category, readiness, strength and top-10 filters into the grid and keeps the selection
 * and scroll position. Price cells flash briefly when a symbol's price moves between scans, and
 * ReadForStockGuide reuses Evaluate for a single stock.
 */
using ClosedXML.Excel;
using MarketExplorerWinForms.Services;
using Microsoft.Data.SqlClient;
using Microsoft.VisualBasic;
using MarketExplorerWinForms.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public class ExplorerRadarForm : Form
    {
        /// <summary>
        /// Grid with double buffering turned on, so the repaint the flash timer triggers every 80
        /// ms draws off-screen first instead of flickering.
        /// </summary>
        private sealed class RadarGrid : DataGridView
        {
            public RadarGrid() { DoubleBuffered = true; }
        }

        private static readonly Color Bg = Color.FromArgb(17, 24, 37);
        private static readonly Color PanelBg = Color.FromArgb(28, 39, 54);
        private static readonly Color Ink = Color.FromArgb(230, 239, 248);
        private static readonly Color Green = Color.FromArgb(104, 230, 165);
        private static readonly Color Red = Color.FromArgb(255, 133, 140);
        private static readonly Color Gold = Color.FromArgb(245, 200, 95);
        /// <summary>
        /// Categories, Colors and cards share indexes. Index 0 shows every row, and indexes 1 to 6
        /// match the cases in InCategory, so reordering one array means reordering the others and
        /// the switch.
        /// </summary>
        private static readonly string[] Categories = { "عرض الكل", "أفضل الفرص", "الارتداد", "التحذيرات", "احتمال جني الأرباح", "قرب التأكيد", "جاهز مبدئياً" };
        private static readonly Color[] Colors = { Color.FromArgb(43, 67, 93), Color.FromArgb(19, 116, 89), Color.FromArgb(38, 103, 168), Color.FromArgb(146, 39, 65), Color.FromArgb(147, 86, 24), Color.FromArgb(130, 96, 23), Color.FromArgb(18, 102, 115) };
        /// <summary>
        /// A flash holds full strength for the first 650 ms and then fades out linearly over the
        /// remaining 1150 ms.
        /// </summary>
        private const int PriceFlashDurationMs = 1800;
        private readonly RadarGrid grid = new RadarGrid();
        private readonly BindingSource binding = new BindingSource();
        private readonly TextBox search = new TextBox();
        private readonly ComboBox readyFilter = new ComboBox();
        private readonly NumericUpDown minimum = new NumericUpDown();
        private readonly CheckBox automatic = new CheckBox();
        private readonly CheckBox bestOnly = new CheckBox();
        private readonly Label status = new Label();
        private readonly TextBox details = new TextBox();
        private readonly Button refresh = new Button();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer priceFlashTimer = new System.Windows.Forms.Timer();
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Keyed by symbol and kept for the life of the form, so the "last change" column can
        /// compare a symbol's state across refreshes.
        /// </summary>
        private readonly Dictionary<string, SeenState> seen = new Dictionary<string, SeenState>();
        /// <summary>
        /// Last price seen for each symbol that produced a signal. A symbol's first price only
        /// seeds this map and does not flash.
        /// </summary>
        private readonly Dictionary<string, double> previousPrices = new Dictionary<string, double>();
        private readonly Dictionary<string, Color> flashingPrices = new Dictionary<string, Color>();
        private readonly Dictionary<string, long> priceFlashStarted = new Dictionary<string, long>();
        /// <summary>
        /// Bar lists from the latest scan that the chart window reads. They are rebuilt on every
        /// successful refresh.
        /// </summary>
        private readonly Dictionary<string, List<Bar>> chartBars = new Dictionary<string, List<Bar>>();
        private readonly Button[] cards = new Button[7];
        private readonly Font normalFont = new Font("Segoe UI", 11F, FontStyle.Bold);
        private readonly Font titleFont = new Font("Segoe UI", 18F, FontStyle.Bold);
        private readonly ComboBox orderFilter = new ComboBox();
        private readonly CheckBox compact = new CheckBox();
        /// <summary>
        /// DataView sort expression with bracketed column names. The default puts the highest
        /// signal strength first and breaks ties by symbol ascending.
        /// </summary>
        private string sort = "[قوة الإشارة] DESC, [الرقم] ASC";
        /// <summary>
        /// busy stops refreshes from overlapping, closing stops work after the form closes, and
        /// category holds the index of the selected card.
        /// </summary>
        private DataTable results; private bool busy, closing; private int category;
        /// <summary>
        /// History cache, with the UTC time it was loaded and the Riyadh session date it belongs
        /// to. ReadSnapshot uses both to decide when to fetch history again.
        /// </summary>
        private Dictionary<string, List<Bar>> cachedHistory; private DateTime historyLoadedUtc = DateTime.MinValue, historySession = DateTime.MinValue;
        private System.ComponentModel.IContainer components = null;
        public ExplorerRadarForm()
        {
            Text = "رادار مستكشف الذكي V2.0"; RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterScreen; WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1050, 700); AutoScaleMode = AutoScaleMode.Dpi; Font = normalFont; BackColor = Bg; ForeColor = Ink;
            BuildInterface();
            // A tick that arrives while a refresh is still running returns at once because of the
            // busy check.
            timer.Interval = 5000; timer.Tick += async (s, e) => await RefreshRadar();
            priceFlashTimer.Interval = 80;
            priceFlashTimer.Tick += (s, e) =>
            {
                if (closing || IsDisposed) return;
                grid.Invalidate();
                RemoveExpiredPriceFlashes();
            };
            // The first scan runs once the window is visible, and the timer starts only after it
            // finishes, so the first tick comes at least five seconds after the first load.
            Shown += async (s, e) => { await RefreshRadar(); if (!closing) timer.Start(); };
            // Cancelling lifetime makes an in-flight read end with OperationCanceledException,
            // which RefreshRadar catches without reporting an error.
            FormClosed += (s, e) => { closing = true; lifetime.Cancel(); timer.Stop(); timer.Dispose(); priceFlashTimer.Stop(); priceFlashTimer.Dispose(); };
            Disposed += (s, e) => { closing = true; if (!lifetime.IsCancellationRequested) lifetime.Cancel(); timer.Dispose(); binding.Dispose(); results?.Dispose(); normalFont.Dispose(); titleFont.Dispose(); };
        }
        private void BuildInterface()
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(12) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 165)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            layout.Controls.Add(new Label { Text = "مستكشف السوق  |  رادار مستكشف الذكي V2.0", Dock = DockStyle.Fill, Font = titleFont, ForeColor = Green, TextAlign = ContentAlignment.MiddleCenter }, 0, 0);
            var cardsPanel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            for (int i = 0; i < cards.Length; i++)
            {
                int index = i;
                cards[i] = MakeButton(Categories[i] + "\n0", Colors[i], 150, 54);
                // Each handler captures its own copy of the loop index so that every card selects
                // its own category.
                cards[i].Click += (s, e) => { category = index; ApplyView(); };
                cardsPanel.Controls.Add(cards[i]);
            }
            layout.Controls.Add(cardsPanel, 0, 1);
            var filters = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Padding = new Padding(0, 6, 0, 8) };
            search.Width = 200; search.PlaceholderText = "رقم السهم أو اسم الشركة"; search.TextChanged += (s, e) => ApplyView();
            readyFilter.DropDownStyle = ComboBoxStyle.DropDownList; readyFilter.Width = 180; readyFilter.Items.AddRange(new object[] { "كل حالات الدخول", "جاهز مبدئياً", "انتظار", "متأخر عن الدخول", "تجنب الدخول", "بيانات قديمة" }); readyFilter.SelectedIndex = 0; readyFilter.SelectedIndexChanged += (s, e) => ApplyView();
            minimum.Minimum = 0; minimum.Maximum = 100; minimum.Width = 65; minimum.ValueChanged += (s, e) => ApplyView();
            bestOnly.Text = "أفضل 10 (دون التحذيرات)"; bestOnly.AutoSize = true; bestOnly.Checked = true; bestOnly.CheckedChanged += (s, e) => ApplyView();
            // The checkbox turns the refresh timer on and off directly. It does not trigger a
            // refresh.
            automatic.Text = "تحديث كل 5 ثوانٍ"; automatic.Checked = true; automatic.AutoSize = true; automatic.CheckedChanged += (s, e) => timer.Enabled = automatic.Checked;
            StyleButton(refresh, "تحديث الآن", Colors[1], 120, 36);
            // Setting historyLoadedUtc to MinValue makes the five-minute test in ReadSnapshot
            // true, so a manual refresh always fetches history again.
            refresh.Click += async (s, e) => { if (!busy) { historyLoadedUtc = DateTime.MinValue; await RefreshRadar(); } };
            var help = MakeButton("شرح الاستخدام", Colors[0], 140, 36); help.Click += (s, e) => MessageBox.Show(this, "الرادار يجمع السعر والاتجاه والسيولة والزخم وموقع السهم من الدعم والمقاومة.\n\nأفضل الفرص: قوة 65 فأكثر مع سيولة موجبة واتجاه صاعد. الارتداد يحتاج اقترابا من دعم وإغلاقا قويا.\nجاهز مبدئياً: تجاوز المقاومة أو قمة الجلسة السابقة مع اكتمال الشروط. الابتعاد أكثر من 1.5% عن التأكيد يعني دخولاً متأخراً.\nالتحذيرات: كسر دعم أو ضعف مركب. احتمال جني الأرباح يحتاج امتدادا أو قرب مقاومة مع ضغط بيع أو تراجع زخم.\n\nدرجة القوة مقياس ترتيب للفرص وليست احتمال نجاح. التحذيرات لها أولوية عند التعارض، ولا تخضع لحد قوة الفرص أو حد أفضل 10.\nالدعم والمقاومة من 20 جلسة مكتملة. الاتجاه من متوسط 20 و50 جلسة. الزخم RSI من متوسط تغير آخر 14 جلسة.\nتاريخ أقدم من اليوم بتوقيت الرياض يعرض بيانات قديمة ويمنع وصف السهم بأنه جاهز. تاريخ اليوم لا يثبت حداثة السعر داخل الجلسة.\nآخر تغير هو وقت رصد تغير الحالة خلال فتح هذه الشاشة؛ عند الفتح يكتب رصد أولي.\n\nاضغط على السهم للتفاصيل، وعلى رأس العمود للفرز، ودبل كلك لفتح الشارت. الإشارات آلية تحتاج متابعة وليست ضمانا.", "شرح رادار مستكشف", MessageBoxButtons.OK, MessageBoxIcon.Information);
            orderFilter.DropDownStyle = ComboBoxStyle.DropDownList; orderFilter.Width = 165; orderFilter.Items.AddRange(new object[] { "قوة الاتجاه", "الأقرب للتأكيد", "جاهزية الدخول" }); orderFilter.SelectedIndex = 0;
            // Order index 1 sorts by the sort-distance column, so rows ready to wait on that are
            // closest to confirmation come first. Index 2 sorts by readiness score. Every other
            // index sorts by signal strength. Each choice then breaks ties by strength or by
            // symbol.
            orderFilter.SelectedIndexChanged += (s, e) => { sort = orderFilter.SelectedIndex == 1 ? "[مسافة الفرز] ASC, [قوة الإشارة] DESC" : orderFilter.SelectedIndex == 2 ? "[درجة الجاهزية] DESC, [قوة الإشارة] DESC" : "[قوة الإشارة] DESC, [الرقم] ASC"; ApplyView(); };
            compact.Text = "عرض مختصر"; compact.Checked = true; compact.AutoSize = true; compact.CheckedChanged += (s, e) => SetCompact();
            foreach (var c in new Control[] { search, readyFilter, orderFilter, minimum }) { c.BackColor = PanelBg; c.ForeColor = Ink; }
            filters.Controls.AddRange(new Control[] { search, readyFilter, orderFilter, compact, new Label { Text = "أقل قوة للفرص", AutoSize = true, Padding = new Padding(0, 5, 0, 0) }, minimum, bestOnly, automatic, refresh, help });
            layout.Controls.Add(filters, 0, 2);
            grid.Dock = DockStyle.Fill; grid.AutoGenerateColumns = false; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.AllowUserToResizeRows = false; grid.RowHeadersVisible = false; grid.MultiSelect = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None; grid.ScrollBars = ScrollBars.Both; grid.BackgroundColor = Bg; grid.GridColor = Color.FromArgb(57, 73, 91); grid.BorderStyle = BorderStyle.None; grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersHeight = 54; grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(40, 58, 77); grid.ColumnHeadersDefaultCellStyle.ForeColor = Ink; grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter; grid.DefaultCellStyle.BackColor = PanelBg; grid.DefaultCellStyle.ForeColor = Ink; grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter; grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(37, 83, 99); grid.DefaultCellStyle.SelectionForeColor = Color.White; grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(23, 33, 47); grid.RowTemplate.Height = 43;
            AddColumn("الرقم", 85); AddColumn("اسم الشركة", 160); AddColumn("السعر", 90, "0.00"); AddColumn("التغير %", 95, "0.00"); AddColumn("تصنيف الرادار", 175); AddColumn("قوة الإشارة", 100); AddColumn("حالة الفرصة", 160); AddColumn("جاهزية الدخول", 175); AddColumn("سبب الإشارة", 420); AddColumn("التأكيد", 100, "0.00"); AddColumn("للتأكيد %", 110, "0.00"); AddColumn("درجة الجاهزية", 105); AddColumn("السيولة اليومية", 145, "N0"); AddColumn("السيولة الأسبوعية", 145, "N0"); AddColumn("السيولة الشهرية", 145, "N0"); AddColumn("الإلغاء", 100, "0.00"); AddColumn("التحذير", 330); AddColumn("تاريخ البيانات", 155, "yyyy-MM-dd HH:mm"); AddColumn("آخر تغير", 175);
            grid.DataSource = binding; SetCompact(); grid.SelectionChanged += (s, e) => ShowDetails();
            // Clicking the same header again flips the direction. For example, with a sort of
            // "[السعر] ASC, [الرقم] ASC", another click on the price header gives "[السعر] DESC,
            // [الرقم] ASC". Every column except the symbol column gets the symbol as a tiebreaker.
            grid.ColumnHeaderMouseClick += (s, e) => { var column = "[" + grid.Columns[e.ColumnIndex].DataPropertyName + "]"; sort = column + (sort.StartsWith(column + " ASC", StringComparison.Ordinal) ? " DESC" : " ASC") + (column == "[الرقم]" ? "" : ", [الرقم] ASC"); ApplyView(); };
            // Classification, warning and readiness text is red for risk, gold for profit-taking,
            // sky blue for rebound and green otherwise, with risk checked first. Distance to
            // confirmation turns gold at 1.5% or less. Liquidity columns are green above zero and
            // red below it.
            grid.CellFormatting += (s, e) => { if (e.RowIndex < 0) return; var drv = grid.Rows[e.RowIndex].DataBoundItem as DataRowView; if (drv == null) return; var col = grid.Columns[e.ColumnIndex].DataPropertyName; ApplyPriceFlash(e, drv, col); if (col == "تصنيف الرادار" || col == "التحذير" || col == "جاهزية الدخول") e.CellStyle.ForeColor = (bool)drv["Risk"] ? Red : (bool)drv["Profit"] ? Gold : (bool)drv["Rebound"] ? Color.LightSkyBlue : Green; if (col == "للتأكيد %" && drv[col] != DBNull.Value) e.CellStyle.ForeColor = (double)drv[col] <= 1.5 ? Gold : Ink; if (col.StartsWith("السيولة") && drv[col] != DBNull.Value) e.CellStyle.ForeColor = (double)drv[col] > 0 ? Green : (double)drv[col] < 0 ? Red : Ink; };
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenChart(); };
            BuildMenu(); layout.Controls.Add(grid, 0, 3);
            details.Dock = DockStyle.Fill; details.Multiline = true; details.ReadOnly = true; details.ScrollBars = ScrollBars.Vertical; details.BackColor = PanelBg; details.ForeColor = Ink; details.BorderStyle = BorderStyle.FixedSingle;
            details.Text = "اختر سهما لعرض سبب الإشارة ومستويات التأكيد والإلغاء.";
            layout.Controls.Add(details, 0, 4);
            status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleLeft; status.ForeColor = Ink; status.Text = "جاهز لقراءة البيانات"; layout.Controls.Add(status, 0, 5); Controls.Add(layout);
        }

        private void SetCompact()
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // Compact mode hides seven long or secondary columns and switches the visible ones
                // to fill mode. The company name and readiness columns get a weight of 150, so
                // they receive about one and a half times the width of the others.
                column.Visible = !compact.Checked || !new[] { "سبب الإشارة", "التحذير", "تاريخ البيانات", "آخر تغير", "السيولة الأسبوعية", "السيولة الشهرية", "حالة الفرصة" }.Contains(column.Name);
                column.MinimumWidth = column.Name == "اسم الشركة" ? 130 : 65;
                column.AutoSizeMode = compact.Checked ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None;
                column.FillWeight = column.Name == "اسم الشركة" || column.Name == "جاهزية الدخول" ? 150 : 100;
            }
        }
        private static void StyleButton(Button b, string text, Color color, int width, int height)
        { b.Text = text; b.Width = width; b.Height = height; b.BackColor = color; b.ForeColor = Color.White; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.Margin = new Padding(5); b.Cursor = Cursors.Hand; }
        private static Button MakeButton(string text, Color color, int width, int height) { Button b = new Button(); StyleButton(b, text, color, width, height); return b; }
        /// <summary>
        /// Columns use programmatic sort mode because ApplyView sorts through the DataView. Null
        /// cells display as a dash.
        /// </summary>
        private void AddColumn(string name, int width, string format = "") => grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = name, DataPropertyName = name, Width = width, SortMode = DataGridViewColumnSortMode.Programmatic, DefaultCellStyle = new DataGridViewCellStyle { Format = format, NullValue = "—" } });

        /// <summary>
        /// Riyadh time is taken as a fixed offset of UTC plus three hours. This date decides both
        /// when a session counts as stale and when the history cache is reloaded.
        /// </summary>
        private static DateTime RiyadhNow() => DateTime.UtcNow.AddHours(3);

        /// <summary>
        /// One daily candle. ToBar only builds one when the OHLC values are valid, but Volume may
        /// be NaN.
        /// </summary>
        private sealed class Bar
        {
            public DateTime Date;
            public double Open, High, Low, Close, Volume;
        }

        /// <summary>
        /// Last known state signature for a symbol, the time it was last seen to change (MinValue
        /// until a change occurs), and the newest data date observed.
        /// </summary>
        private sealed class SeenState
        {
            public string Signature;
            public DateTime Changed, DataDate;
        }

        /// <summary>
        /// Raw tables from one read. History is null when the cached history is still valid.
        /// </summary>
        private sealed class Snapshot
        {
            public DataTable Current, History;
        }
        private sealed class Signal
        {
            public string Symbol, Name, Kind, State, Ready, Reason, Warning, Detail; public int Score; public bool Opportunity, Rebound, Risk, Profit;
            public double Price, Change, Support, Resistance, Confirm, Invalid, Daily, Weekly, Monthly; public DateTime Date;
        }
        /// <summary>
        /// Always reads current quotes. History is read only when nothing is cached, the Riyadh
        /// date has changed since the last load, or five minutes have passed. If the history read
        /// fails, the current table is disposed before the exception goes on.
        /// </summary>
        private async System.Threading.Tasks.Task<Snapshot> ReadSnapshot(CancellationToken token)
        {
            DataTable current = await MarketDataApi.ReadTableAsync("api/radars/explorer/current", token);
            try
            {
                DataTable history = cachedHistory == null || historySession != RiyadhNow().Date || DateTime.UtcNow - historyLoadedUtc >= TimeSpan.FromMinutes(5)
                    ? await MarketDataApi.ReadTableAsync("api/radars/explorer/history", token)
                    : null;
                return new Snapshot { Current = current, History = history };
            }
            catch
            {
                current.Dispose();
                throw;
            }
        }
        private async System.Threading.Tasks.Task RefreshRadar()
        {
            if (busy || closing || IsDisposed) return;
            busy = true; refresh.Enabled = false; status.Text = "جار فحص السعر والسيولة والشموع...";
            try
            {
                // The network read runs on the thread pool. After the await the code is back on
                // the UI thread, so all the dictionaries and controls below are used from that
                // thread only.
                Snapshot snapshot = await System.Threading.Tasks.Task.Run(() => ReadSnapshot(lifetime.Token), lifetime.Token);
                // A using over a null History is allowed and disposes nothing.
                using (snapshot.Current)
                using (snapshot.History)
                {
                if (closing || IsDisposed) return;
                if (snapshot.History != null) { cachedHistory = BuildHistory(snapshot.History); historyLoadedUtc = DateTime.UtcNow; historySession = RiyadhNow().Date; }
                // Copies every cached list so that merging live bars below never changes
                // cachedHistory itself.
                var nextBars = cachedHistory.ToDictionary(x => x.Key, x => new List<Bar>(x.Value));
                DataTable next = MakeTable(); int scanned = 0, skipped = 0, old = 0;
                // Several quote rows can share an ID. Only the one with the latest go1m_1
                // timestamp is kept, and rows with no timestamp rank lowest.
                foreach (DataRow row in System.Data.DataTableExtensions.AsEnumerable(snapshot.Current).GroupBy(r => TextOf(r, "ID")).Select(g => g.OrderByDescending(r => DateOf(r, "go1m_1") ?? DateTime.MinValue).First()))
                {
                    scanned++;
                    string symbol = TextOf(row, "ID");
                    if (symbol.Length == 0) { skipped++; continue; }
                    List<Bar> bars = nextBars.TryGetValue(symbol, out var cached) ? cached : new List<Bar>();
                    DateTime? date = DateOf(row, "go1m_1"); var live = ToBar(row, "go1m_1");
                    // Skips quotes with no valid date or OHLC values, and quotes dated after the
                    // current Riyadh day.
                    if (!(date.HasValue && live != null) || date.Value.Date > RiyadhNow().Date) { skipped++; continue; }
                    // Drops history bars on or after the quote's day and appends the live bar, so
                    // today's history bar (if any) is replaced by the live one rather than counted
                    // twice.
                    bars = bars.Where(b => b.Date.Date < date.Value.Date).ToList(); bars.Add(live); nextBars[symbol] = bars;
                    // Evaluate needs at least 51 bars. That covers the 50-bar mean and the
                    // 14-change RSI computed at the previous bar, which reaches back to index
                    // Count-16.
                    if (bars.Count < 51) { skipped++; continue; }
                    // Stale quotes are counted here but still evaluated, and Evaluate marks them
                    // as old data.
                    if (date.Value.Date < RiyadhNow().Date) old++;
                    Signal signal = Evaluate(row, bars);
                    if (signal != null) AddSignal(next, signal);
                }
                // Chart data is replaced only after a scan completes, so a failed refresh leaves
                // the previous bars in place.
                chartBars.Clear();
                foreach (var pair in nextBars) chartBars[pair.Key] = pair.Value;
                // The new table is bound before the old one is disposed, so the grid never points
                // at a disposed table.
                DataTable prior = results;
                results = next; ApplyView();
                prior?.Dispose();
                status.ForeColor = Ink;
                status.Text = "تم الفحص: " + scanned.ToString() + " | حالات مرصودة: " + next.Rows.Count + " | بيانات ناقصة/تاريخ غير صالح: " + skipped +
                    " | بيانات أقدم من اليوم: " + old + " | آخر قراءة: " + RiyadhNow().ToString("HH:mm:ss") + " (الرياض)";
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (!closing && !IsDisposed)
                {
                    // On failure the previous results stay on screen and only the status line
                    // reports the error.
                    status.Text = "تعذر التحديث — النتائج السابقة لم تحدث. " + ex.Message;
                    status.ForeColor = Red;
                }
            }
            finally { busy = false; if (!closing && !IsDisposed) refresh.Enabled = true; }
        }
        /// <summary>
        /// Groups history rows into bars per symbol and drops rows with an empty ID or invalid
        /// prices. When a symbol has several bars on one calendar day, the one with the latest
        /// timestamp wins. Each list is returned sorted by date ascending.
        /// </summary>
        private static Dictionary<string, List<Bar>> BuildHistory(DataTable table)
        {
            Dictionary<string, List<Bar>> result = new Dictionary<string, List<Bar>>();
            foreach (DataRow row in table.Rows)
            {
                string symbol = TextOf(row, "ID"); var bar = ToBar(row, "History_date");
                if (symbol.Length == 0 || bar == null) continue;
                if (!result.ContainsKey(symbol)) result[symbol] = new List<Bar>(); result[symbol].Add(bar);
            }
            foreach (string symbol in result.Keys.ToList()) result[symbol] = result[symbol].GroupBy(b => b.Date.Date).Select(g => g.OrderBy(b => b.Date).Last()).OrderBy(b => b.Date).ToList();
            return result;
        }
        private static Bar ToBar(DataRow row, string dateColumn)
        {
            DateTime? date = DateOf(row, dateColumn); double open = Number(row, "OPEN_Price"), high = Number(row, "HIGH"), low = Number(row, "LOW"), close = Number(row, "LAST"), volume = Number(row, "VOLUME");
            // A bar is accepted only when every price is positive and finite, the high is at least
            // the open and close, and the low is at most both.
            return date.HasValue && Positive(open) && Positive(high) && Positive(low) && Positive(close) && high >= Math.Max(open, close) && low <= Math.Min(open, close) && high >= low ? new Bar { Date = date.Value, Open = open, High = high, Low = low, Close = close, Volume = volume } : null;
        }
        private static bool Positive(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
        /// <summary>
        /// Returns an empty string for a missing column or DBNull, so callers treat "absent" and
        /// "blank" the same way.
        /// </summary>
        private static string TextOf(DataRow row, string column) => row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? Convert.ToString(row[column], System.Globalization.CultureInfo.InvariantCulture).Trim() : "";
        private static double Number(DataRow row, string column)
        {
            string s = TextOf(row, column);
            // Text that cannot be parsed, and infinite values, come back as NaN. NaN fails every
            // comparison, so missing liquidity never counts as positive or negative.
            return double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double value) && !double.IsInfinity(value) ? value : double.NaN;
        }
        private static DateTime? DateOf(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return null;
            if (row[column] is DateTime value) return value;
            // Values that are not DateTime are parsed as invariant-culture text. Text that cannot
            // be parsed gives null.
            return DateTime.TryParse(TextOf(row, column), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out value) ? value : null;
        }
        private static bool Contains(DataRow row, string column, string word) => TextOf(row, column).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        private static double Mean(IEnumerable<double> values) => values.Average();
        /// <summary>
        /// Simple RSI over the 14 close-to-close changes ending at index last. For example, gains
        /// totalling 7 and losses totalling 3 give 100 - 100 / (1 + 7/3) = 70. With no losses it
        /// returns 100, or 50 when nothing moved at all.
        /// </summary>
        private static double Rsi(List<Bar> bars, int last)
        {
            double gains = 0, losses = 0;
            for (int i = last - 13; i <= last; i++) { double d = bars[i].Close - bars[i - 1].Close; gains += Math.Max(d, 0); losses += Math.Max(-d, 0); }
            return losses == 0 ? (gains == 0 ? 50 : 100) : 100 - 100 / (1 + gains / losses);
        }
        /// <summary>
        /// Scores the last bar against the 20 bars before it and the 20- and 50-bar means. Returns
        /// null unless the bar is an opportunity, rebound, risk or profit-taking case. The caller
        /// must pass at least 51 bars.
        /// </summary>
        private static Signal Evaluate(DataRow row, List<Bar> bars)
        {
            Bar b = bars.Last(), p = bars[bars.Count - 2];
            // Takes the 20 completed bars just before the last one, so support and resistance
            // never include today's candle.
            var previousWindow = bars.Skip(bars.Count - 21).Take(20).ToList();
            double support = previousWindow.Min(x => x.Low), resistance = previousWindow.Max(x => x.High);
            // Unlike the window above, both means include the last bar.
            double m20 = Mean(bars.Skip(bars.Count - 20).Select(x => x.Close)), m50 = Mean(bars.Skip(bars.Count - 50).Select(x => x.Close));
            double recent = Mean(previousWindow.Select(x => x.Close));
            double rsi = Rsi(bars, bars.Count - 1), previousRsi = Rsi(bars, bars.Count - 2);
            // close is where the close sits within the day's range. For example, low 10, high 11
            // and close 10.8 give 0.8. A zero range counts as mid-range (0.5). upper is the upper
            // wick's share of the range.
            double range = b.High - b.Low, close = range > 0 ? (b.Close - b.Low) / range : 0.5;
            double upper = range > 0 ? (b.High - Math.Max(b.Open, b.Close)) / range : 0;
            // Daily, weekly and monthly liquidity come from the quote's expert, trgg2 and
            // zon4yster columns and may be NaN.
            double daily = Number(row, "expert"), weekly = Number(row, "trgg2"), monthly = Number(row, "zon4yster");
            // trend needs the close above m20, m20 at or above m50, and m20 above the mean close
            // of the previous 20 bars.
            bool liquidity = daily > 0, trend = b.Close > m20 && m20 >= m50 && m20 > recent;
            // A close more than 0.3% below support, or a weak trend with RSI under 45 and negative
            // daily liquidity, marks the stock as risk.
            bool lowBreak = b.Close < support * .997, deterioration = b.Close < m20 && rsi < 45 && daily < 0, risk = lowBreak || deterioration;
            bool weakness = previousRsi - rsi >= 3, distribution = upper >= .35 || (b.Close < b.Open && close < .4);
            bool nearResistance = b.Close >= resistance * .985 && b.Close <= resistance * 1.01;
            bool overextended = b.Close >= m20 * 1.06 || rsi >= 70;
            // Profit-taking needs a close near resistance or an overextended price, together with
            // distribution or RSI weakness. On top of that it needs either negative daily
            // liquidity or both distribution and weakness at once.
            bool profit = (nearResistance || overextended) && (distribution || weakness) && (daily < 0 || distribution && weakness);
            // Rebound requires a low between 1.5% below and 2% above support, a green candle
            // closing above support in the top 35% of its range, rising RSI and positive daily
            // liquidity.
            bool rebound = b.Low <= support * 1.02 && b.Low >= support * .985 && b.Close > support && b.Close > b.Open && close >= .65 && rsi > previousRsi && liquidity;
            // The score rules below add up to at most 100, which matches the maximum of the
            // minimum-strength control. The text columns add points when they contain the given
            // Arabic words.
            int score = 0;
            if (b.Close > m20) score += 10;
            if (m20 > m50) score += 10;
            if (m20 > recent) score += 5;
            if (liquidity) score += 15;
            if (weekly > 0) score += 8;
            if (monthly > 0) score += 7;
            if (rsi >= 50 && rsi <= 68) score += 10;
            if (close >= .65) score += 10;
            if (Contains(row, "Advice", "شراء فوري")) score += 10;
            if (Contains(row, "zon6yster", "إشارة قوية") || Contains(row, "zon6yster", "اشارة قوية")) score += 5;
            if (Contains(row, "trand2", "شراء")) score += 5;
            if (Contains(row, "TUESDAY4", "شراء")) score += 5;
            // For example, a stock with 70 points still needs trend and positive liquidity to
            // count as an opportunity.
            bool opportunity = score >= 65 && trend && liquidity;
            if (!opportunity && !rebound && !risk && !profit) return null;
            // Rebounds confirm above the previous bar's high and everything else confirms above
            // 20-bar resistance. For example, with resistance 10.00, a close above 10.01 is
            // confirmed and a close above 10.15 is extended.
            double confirm = rebound ? p.High : resistance;
            bool confirmed = b.Close > confirm * 1.001, extended = b.Close > confirm * 1.015, staleSession = b.Date.Date < RiyadhNow().Date;
            // Readiness is decided in this order: stale session first, then risk or profit, then
            // extended, then confirmed, and otherwise waiting.
            string ready = staleSession ? "بيانات قديمة" : risk || profit ? "تجنب الدخول" : extended ? "متأخر عن الدخول" : confirmed ? "جاهز مبدئياً" : "انتظار";
            var reasons = new List<string>();
            if (trend) reasons.Add("اتجاه صاعد فوق متوسطَي 20 و50");
            if (liquidity) reasons.Add("سيولة يومية موجبة");
            if (rebound) reasons.Add("شمعة ارتداد قرب دعم 20 جلسة مع تحسن الزخم");
            if (opportunity) reasons.Add(confirmed ? "تجاوز مستوى التأكيد" : "بانتظار تجاوز المقاومة");
            var warnings = new List<string>();
            if (lowBreak) warnings.Add("كسر دعم 20 جلسة");
            if (deterioration) warnings.Add("ضعف اتجاه وزخم مع سيولة سالبة");
            if (profit) warnings.Add("احتمال جني أرباح: قرب مقاومة أو امتداد صعود مع ضعف مؤكد في الحركة");
            if (extended) warnings.Add("السعر ابتعد أكثر من 1.5% عن التأكيد");
            if (staleSession) warnings.Add("بيانات جلسة سابقة");
            if (double.IsNaN(daily) || double.IsNaN(weekly) || double.IsNaN(monthly)) warnings.Add("بعض بيانات السيولة غير متاحة");
            // When more than one flag holds, the kind is decided in this order: risk, then
            // profit-taking, then rebound, then opportunity.
            string kind = risk ? "تحذير" : profit ? "احتمال جني الأرباح" : rebound ? "ارتداد" : "فرصة";
            // The invalidation level sits 0.3% below support, the same threshold that lowBreak
            // uses.
            double falseLow = support * .997;
            // When no reason applies, the reason text falls back to the warnings.
            return new Signal { Symbol = TextOf(row, "ID"), Name = TextOf(row, "NAME"), Price = b.Close, Daily = daily, Weekly = weekly, Monthly = monthly, Change = (b.Close / p.Close - 1) * 100, Kind = kind, Score = score, Opportunity = opportunity, Rebound = rebound, Risk = risk, Profit = profit, State = staleSession ? "إشارة من جلسة سابقة" : risk || profit ? "تحتاج حذرا" : confirmed ? "تجاوز لحظي حسب الشروط" : "تحت المراقبة", Ready = ready, Reason = reasons.Count > 0 ? string.Join("؛ ", reasons) : string.Join("؛ ", warnings), Warning = warnings.Count > 0 ? string.Join("؛ ", warnings) : "لا تحذير ضمن الشروط الحالية", Support = support, Resistance = resistance, Confirm = confirm, Invalid = falseLow, Date = b.Date, Detail = "متوسط 20: " + m20.ToString("0.00") + " | متوسط 50: " + m50.ToString("0.00") + " | RSI(14): " + rsi.ToString("0.0") + "\r\nالسيولة: يومية " + DisplayNumber(daily) + " | أسبوعية " + DisplayNumber(weekly) + " | شهرية " + DisplayNumber(monthly) + "\r\n" + (rebound ? "تأكيد الارتداد: تجاوز قمة الجلسة السابقة بـ0.1%." : "تأكيد الفرصة: تجاوز أعلى 20 جلسة سابقة بـ0.1%.") + " لا تطارد السعر بعد ابتعاده 1.5% عن المستوى.\r\nتاريخ اليوم لا يؤكد حداثة السعر داخل الجلسة. الإلغاء أسفل دعم 20 جلسة بـ0.3%." };
        }
        private static string DisplayNumber(double value) => double.IsNaN(value) ? "غير متاحة" : value.ToString("N0");
        /// <summary>
        /// Builds the results schema. The Arabic names double as grid DataPropertyNames, while the
        /// Latin columns are used only for details, colors and filters.
        /// </summary>
        private static DataTable MakeTable()
        {
            DataTable t = new DataTable();
            foreach (string c in new[] { "الرقم", "اسم الشركة", "تصنيف الرادار", "حالة الفرصة", "جاهزية الدخول", "سبب الإشارة", "التحذير", "آخر تغير", "Detail" }) t.Columns.Add(c, typeof(string));
            foreach (string c in new[] { "السعر", "التغير %", "التأكيد", "الإلغاء", "Support", "Resistance" }) t.Columns.Add(c, typeof(double));
            foreach (string c in new[] { "للتأكيد %", "مسافة الفرز", "السيولة اليومية", "السيولة الأسبوعية", "السيولة الشهرية" }) t.Columns.Add(c, typeof(double));
            t.Columns.Add("درجة الجاهزية", typeof(int)); t.Columns.Add("قوة الإشارة", typeof(int)); t.Columns.Add("تاريخ البيانات", typeof(DateTime));
            foreach (string c in new[] { "Opportunity", "Rebound", "Risk", "Profit" }) t.Columns.Add(c, typeof(bool));
            return t;
        }
        /// <summary>
        /// Updates the price flash and the change history for the symbol, then appends one display
        /// row. It must run on the UI thread because it touches the form's dictionaries and the
        /// flash timer.
        /// </summary>
        private void AddSignal(DataTable table, Signal s)
        {
            MarkPriceChange(s.Symbol, s.Price);
            // The signature covers only kind, state, readiness and the two warning flags, so
            // changes in price or score alone are not recorded as a change.
            string signature = s.Kind + "|" + s.State + "|" + s.Ready + "|" + s.Risk + "|" + s.Profit; string changed;
            if (!seen.TryGetValue(s.Symbol, out SeenState old))
            {
                seen[s.Symbol] = new SeenState { Signature = signature, DataDate = s.Date, Changed = DateTime.MinValue };
                changed = "رصد أولي";
            }
            else
            {
                // A snapshot older than the last one seen cannot overwrite the recorded state or
                // change time.
                if (s.Date >= old.DataDate && signature != old.Signature) { old.Changed = RiyadhNow(); old.Signature = signature; }
                if (s.Date >= old.DataDate) old.DataDate = s.Date;
                changed = old.Changed == DateTime.MinValue ? "رصد أولي" : old.Changed.ToString("MM-dd HH:mm:ss");
            }
            DataRow row = table.NewRow();
            row["الرقم"] = s.Symbol; row["اسم الشركة"] = s.Name; row["السعر"] = s.Price; row["التغير %"] = s.Change; row["تصنيف الرادار"] = s.Kind; row["قوة الإشارة"] = s.Score; row["حالة الفرصة"] = s.State; row["جاهزية الدخول"] = s.Ready; row["سبب الإشارة"] = s.Reason; row["التحذير"] = s.Warning;
            // The displayed confirmation level includes the 0.1% margin. Distance is clamped at
            // zero. For example, a confirmation of 10.00 and a price of 9.80 give 10.01 / 9.80 - 1
            // ≈ 2.14%.
            row["التأكيد"] = s.Confirm * 1.001; row["الإلغاء"] = s.Invalid; row["Support"] = s.Support; row["Resistance"] = s.Resistance; double toConfirm = Math.Max(0, (s.Confirm * 1.001 / s.Price - 1) * 100); bool eligible = !s.Risk && !s.Profit && s.Date.Date == RiyadhNow().Date && (s.Opportunity || s.Rebound);
            // Only eligible rows in the waiting state get a real sort distance. All others get one
            // billion, so they sort last when ordering by closeness. The readiness score is 100
            // when ready, and otherwise 90 minus 20 per percent of distance, floored at zero. For
            // example, 2.14% gives 90 - 42.8 ≈ 47, and 4.5% or more gives 0. NaN liquidity is
            // stored as DBNull.
            row["للتأكيد %"] = toConfirm; row["مسافة الفرز"] = eligible && s.Ready == "انتظار" ? toConfirm : 1000000000; row["درجة الجاهزية"] = eligible && s.Ready != "متأخر عن الدخول" ? s.Ready == "جاهز مبدئياً" ? 100 : (int)Math.Round(Math.Max(0, 90 - toConfirm * 20)) : 0; row["السيولة اليومية"] = double.IsNaN(s.Daily) ? DBNull.Value : s.Daily; row["السيولة الأسبوعية"] = double.IsNaN(s.Weekly) ? DBNull.Value : s.Weekly; row["السيولة الشهرية"] = double.IsNaN(s.Monthly) ? DBNull.Value : s.Monthly; row["تاريخ البيانات"] = s.Date; row["آخر تغير"] = changed; row["Detail"] = s.Detail; row["Opportunity"] = s.Opportunity; row["Rebound"] = s.Rebound; row["Risk"] = s.Risk; row["Profit"] = s.Profit; table.Rows.Add(row);
        }
        private void MarkPriceChange(string symbol, double price)
        {
            if (string.IsNullOrWhiteSpace(symbol) || double.IsNaN(price) || double.IsInfinity(price)) return;
            // Moves smaller than 1e-7 are ignored. The flash is green for a rise and red for a
            // fall, and a new move restarts the flash timing.
            if (previousPrices.TryGetValue(symbol, out double oldPrice) && Math.Abs(oldPrice - price) > 0.0000001)
            {
                flashingPrices[symbol] = price > oldPrice ? Color.FromArgb(25, 150, 95) : Color.FromArgb(210, 65, 65);
                priceFlashStarted[symbol] = Stopwatch.GetTimestamp();
                if (!priceFlashTimer.Enabled) priceFlashTimer.Start();
            }
            previousPrices[symbol] = price;
        }
        /// <summary>
        /// Called from CellFormatting for the price column only. It blends the cell's colors toward
        /// the flash color based on the time since the move started, so each repaint from the 80 ms
        /// timer shows the next step of the fade.
        /// </summary>
        private void ApplyPriceFlash(DataGridViewCellFormattingEventArgs e, DataRowView row, string column)
        {
            if (column != "السعر") return;
            string symbol = Convert.ToString(row["الرقم"])?.Trim();
            if (string.IsNullOrEmpty(symbol) || !flashingPrices.TryGetValue(symbol, out Color flash) || !priceFlashStarted.TryGetValue(symbol, out long start)) return;
            double elapsedMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            if (elapsedMs >= PriceFlashDurationMs) return;
            // For example, at 1000 ms the strength is (1800 - 1000) / 1150 ≈ 0.70. At 650 ms the
            // formula gives exactly 1, so the hold and the fade join without a jump.
            double strength = elapsedMs < 650 ? 1 : Math.Max(0, (PriceFlashDurationMs - elapsedMs) / 1150);
            e.CellStyle.BackColor = BlendPriceFlash(e.CellStyle.BackColor, flash, strength);
            e.CellStyle.ForeColor = BlendPriceFlash(e.CellStyle.ForeColor, Color.White, strength);
            e.CellStyle.SelectionBackColor = BlendPriceFlash(e.CellStyle.SelectionBackColor, flash, strength);
            e.CellStyle.SelectionForeColor = BlendPriceFlash(e.CellStyle.SelectionForeColor, Color.White, strength);
        }
        /// <summary>
        /// Runs on each flash tick after the repaint. It stops the timer once no flash is left, and
        /// MarkPriceChange starts it again when needed.
        /// </summary>
        private void RemoveExpiredPriceFlashes()
        {
            long now = Stopwatch.GetTimestamp();
            List<string> expired = priceFlashStarted.Where(x => (now - x.Value) * 1000.0 / Stopwatch.Frequency >= PriceFlashDurationMs).Select(x => x.Key).ToList();
            foreach (string symbol in expired)
            {
                priceFlashStarted.Remove(symbol);
                flashingPrices.Remove(symbol);
            }
            if (priceFlashStarted.Count == 0) priceFlashTimer.Stop();
        }
        /// <summary>
        /// Linear blend of RGB values. A strength of 0 keeps the normal color and 1 gives the flash
        /// color, and the alpha is always opaque.
        /// </summary>
        private static Color BlendPriceFlash(Color normal, Color flash, double strength)
        {
            return Color.FromArgb(
                (int)(normal.R + (flash.R - normal.R) * strength),
                (int)(normal.G + (flash.G - normal.G) * strength),
                (int)(normal.B + (flash.B - normal.B) * strength));
        }
        private DataRowView Selected() => grid.CurrentRow?.DataBoundItem as DataRowView;
        /// <summary>
        /// Returns null for an out-of-range index, including the -1 the grid reports when no row is
        /// displayed, so callers can compare the result without checking bounds.
        /// </summary>
        private string RowKey(int index) { if (index < 0 || index >= grid.Rows.Count) return null; return (grid.Rows[index].DataBoundItem as DataRowView)?["الرقم"].ToString(); }
        /// <summary>
        /// Risk outranks profit-taking, and both are excluded from the opportunity, rebound,
        /// near-confirmation and ready categories. Category 5 means waiting rows within 1.5% of
        /// confirmation.
        /// </summary>
        private static bool InCategory(DataRow r, int index)
        {
            bool clean = !r.Field<bool>("Risk") && !r.Field<bool>("Profit");
            switch (index) { case 1: return clean && r.Field<bool>("Opportunity"); case 2: return clean && r.Field<bool>("Rebound"); case 3: return r.Field<bool>("Risk"); case 4: return !r.Field<bool>("Risk") && r.Field<bool>("Profit"); case 5: return clean && r.Field<string>("جاهزية الدخول") == "انتظار" && r.Field<double>("للتأكيد %") <= 1.5; case 6: return clean && r.Field<string>("جاهزية الدخول") == "جاهز مبدئياً"; default: return true; }
        }
        /// <summary>
        /// Rebuilds the grid from results with the current filters and sort. It first records the
        /// selected symbol, the current column, the top visible row and the horizontal offset, then
        /// restores them on the new rows by matching symbols.
        /// </summary>
        private void ApplyView()
        {
            if (results == null || closing) return;
            string selected = Selected()?["الرقم"].ToString(); string currentColumn = grid.CurrentCell?.OwningColumn.Name; string displayedKey = RowKey(grid.FirstDisplayedScrollingRowIndex); int horizontal = grid.HorizontalScrollingOffset;
            IEnumerable<DataRow> query = System.Data.DataTableExtensions.AsEnumerable(results); string q = search.Text.Trim();
            // An empty search matches everything. Otherwise the text matches any part of the
            // symbol or the company name, ignoring case.
            query = query.Where(r => q.Length == 0 || r.Field<string>("الرقم").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || r.Field<string>("اسم الشركة").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            if (category > 0)
            {
                query = query.Where(r => InCategory(r, category));
            }
            if (readyFilter.SelectedIndex > 0) query = query.Where(r => r.Field<string>("جاهزية الدخول") == readyFilter.Text);
            // Risk and profit rows bypass the minimum-strength filter, so warnings stay visible at
            // any threshold.
            query = query.Where(r => r.Field<bool>("Risk") || r.Field<bool>("Profit") || r.Field<int>("قوة الإشارة") >= (int)minimum.Value);
            var filteredRows = query.ToList();
            // Ranks only non-warning rows, using the same key as the chosen order, and keeps the
            // first 10 symbols. Filtering by strength happens before this step, so the top 10 are
            // chosen among rows that already pass it.
            var topKeys = new HashSet<string>(filteredRows.Where(r => !r.Field<bool>("Risk") && !r.Field<bool>("Profit")).OrderBy(r => orderFilter.SelectedIndex == 1 ? r.Field<double>("مسافة الفرز") : orderFilter.SelectedIndex == 2 ? -r.Field<int>("درجة الجاهزية") : -r.Field<int>("قوة الإشارة")).ThenByDescending(r => r.Field<int>("قوة الإشارة")).ThenBy(r => r.Field<string>("الرقم")).Take(10).Select(r => r.Field<string>("الرقم")));
            // With best-only on, all warning rows stay and the other rows are limited to the
            // top-10 set.
            if (bestOnly.Checked) filteredRows = filteredRows.Where(r => r.Field<bool>("Risk") || r.Field<bool>("Profit") || topKeys.Contains(r.Field<string>("الرقم"))).ToList();
            DataTable projection = results.Clone();
            foreach (var row in filteredRows) projection.ImportRow(row);
            // The filtered rows are copied into a new table so the sort and binding never change
            // results. The previous projection table is disposed only after the grid has been
            // rebound away from it.
            projection.DefaultView.Sort = sort; var oldView = binding.DataSource as DataView; binding.DataSource = projection.DefaultView; grid.DataSource = null; grid.DataSource = binding; oldView?.Table.Dispose();
            foreach (DataGridViewColumn c in grid.Columns) c.HeaderCell.SortGlyphDirection = sort.StartsWith("[" + c.DataPropertyName + "] ASC", StringComparison.Ordinal) ? System.Windows.Forms.SortOrder.Ascending : sort.StartsWith("[" + c.DataPropertyName + "] DESC", StringComparison.Ordinal) ? System.Windows.Forms.SortOrder.Descending : System.Windows.Forms.SortOrder.None;
            // Restores the previous column only if it still exists and is visible. Otherwise it
            // falls back to the symbol column.
            for (int i = 0; i < grid.Rows.Count; i++) if (RowKey(i) == selected) { grid.CurrentCell = grid.Rows[i].Cells[currentColumn != null && grid.Columns.Contains(currentColumn) && grid.Columns[currentColumn].Visible ? currentColumn : "الرقم"]; break; }
            for (int i = 0; i < grid.Rows.Count; i++) if (RowKey(i) == displayedKey) { grid.FirstDisplayedScrollingRowIndex = i; break; }
            // Card counts use the full results table, not the filtered view, so they do not change
            // with search or other filters.
            grid.HorizontalScrollingOffset = compact.Checked ? 0 : horizontal; for (int i = 0; i < cards.Length; i++) { int c = System.Data.DataTableExtensions.AsEnumerable(results).Count(r => InCategory(r, i)); cards[i].Text = (category == i ? "● " : "") + Categories[i] + "\n" + c; } ShowDetails();
        }
        /// <summary>
        /// Shows the selected row's levels, readiness and warnings, or a no-match message when
        /// nothing is selected.
        /// </summary>
        private void ShowDetails() { var r = Selected(); if (r == null) { details.Text = "لا توجد حالات مطابقة للعرض الحالي. يمكنك تغيير البحث أو الفلاتر."; return; } details.Text = r["اسم الشركة"] + " (" + r["الرقم"] + ") — " + r["تصنيف الرادار"] + " | " + r["جاهزية الدخول"] + "\r\n" + r["سبب الإشارة"] + "\r\nالدعم: " + ((double)r["Support"]).ToString("0.00") + " | المقاومة: " + ((double)r["Resistance"]).ToString("0.00") + " | التأكيد: " + ((double)r["التأكيد"]).ToString("0.00") + " | إلغاء الحالة: " + ((double)r["الإلغاء"]).ToString("0.00") + "\r\nالمسافة للتأكيد: " + ((double)r["للتأكيد %"]).ToString("0.00") + "% | درجة الجاهزية: " + r["درجة الجاهزية"] + "/100 (ترتيب تقريبي وليس احتمال نجاح)\r\nالتحذير: " + r["التحذير"] + "\r\n" + r["Detail"]; }
        private void BuildMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip() { RightToLeft = RightToLeft.Yes }; menu.Items.Add("المحلل الذكي", null, (s, e) => OpenRelated(0)); menu.Items.Add("مراقب المضاربة", null, (s, e) => OpenRelated(1)); menu.Items.Add("عرض أهداف السهم", null, (s, e) => OpenRelated(2)); menu.Items.Add("عرض الشارت", null, (s, e) => OpenChart());
            menu.Opening += (s, e) => e.Cancel = Selected() == null || grid.SelectedRows.Count == 0;
            // Selects the row under the pointer on right-click so the menu acts on the row the
            // user clicked, not on the previous selection.
            grid.MouseDown += (s, e) => { if (e.Button != MouseButtons.Right) return; var hit = grid.HitTest(e.X, e.Y); grid.ClearSelection(); if (hit.RowIndex >= 0 && hit.ColumnIndex >= 0) { grid.CurrentCell = grid.Rows[hit.RowIndex].Cells[hit.ColumnIndex]; grid.Rows[hit.RowIndex].Selected = true; } };
            grid.ContextMenuStrip = menu;
            grid.Disposed += (s, e) => menu.Dispose();
        }
        /// <summary>
        /// kind 0, 1 and 2 match the first three menu items. The symbol is passed to each form, and
        /// kind 2 also receives the company name.
        /// </summary>
        private void OpenRelated(int kind)
        {
            var r = Selected(); if (r == null) return;
            try
            {
                string symbol = r["الرقم"].ToString();
                string name = r["اسم الشركة"].ToString();

                Form targetForm;
                if (kind == 0)
                {
                    targetForm = new StockVisualAnalysisForm(symbol);
                }
                else if (kind == 1)
                {
                    targetForm = new Speculation_Monitor(symbol);
                }
                else
                {
                    targetForm = new Enter_Day(symbol, name);
                }

                targetForm.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "تعذر فتح التحليل");
            }
        }
        /// <summary>
        /// Builds a table from the bars of the last scan for the selected symbol and returns
        /// quietly if that symbol has none. The table is disposed when the chart window closes, and
        /// NaN volume is stored as DBNull.
        /// </summary>
        private void OpenChart()
        {
            var r = Selected(); if (r == null) return;
            try
            {
                if (!chartBars.TryGetValue(r["الرقم"].ToString(), out List<Bar> bars)) return; DataTable table = new DataTable(); table.Columns.Add("Date", typeof(DateTime)); foreach (string c in new[] { "Open", "High", "Low", "Close", "Volume" }) table.Columns.Add(c, typeof(double)); foreach (var b in bars) table.Rows.Add(b.Date, b.Open, b.High, b.Low, b.Close, double.IsNaN(b.Volume) ? DBNull.Value : b.Volume); var chart = new StockChartUI(); chart.LoadChartForSymbol(r["اسم الشركة"].ToString(), r["الرقم"].ToString(), table); chart.FormClosed += (s, e) => table.Dispose(); chart.Show();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "تعذر فتح الشارت"); }
        }
        /// <summary>
        /// Disposes the designer container, if one exists, and then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Text = "ExplorerRadarForm";
        }
        /// <summary>Reads the Explorer Radar V2.0 guide state without inventing a separate session.</summary>
        public static StockGuideSignal ReadForStockGuide(DataRow quote, MarketHistoricalAnalysisEngine.Result analysis)
        {
            // Uses the same 51-bar minimum as the scan, because Evaluate indexes that far back.
            if (analysis.Candles.Count < 51) return StockGuideSignal.Missing("رادار مستكشف", "التاريخ غير كافٍ؛ يلزم 51 جلسة على الأقل.");
            // Converts the engine's candles to Bar by casting each value to double, so Evaluate
            // runs on the same kind of input as the radar.
            var bars = analysis.Candles.Select(b => new Bar { Date = b.Date, Open = (double)b.Open, High = (double)b.High, Low = (double)b.Low, Close = (double)b.Close, Volume = (double)b.Volume }).ToList();
            DateTime session = bars[^1].Date.Date;
            // Only today's Riyadh session is evaluated here, so a guide can never report a
            // stale-data signal.
            if (session != DateTime.UtcNow.AddHours(3).Date) return StockGuideSignal.Missing("رادار مستكشف", "المصدر مخصص للجلسة الحالية؛ المعروض جلسة سابقة.");
            var signal = Evaluate(quote, bars);
            // A null result means no condition matched, which gives a neutral tone of 0.
            if (signal == null) return new StockGuideSignal { Source = "رادار مستكشف", State = "الشروط غير مكتملة", Reason = "تم حساب شروط المصدر على اللقطة الحالية؛ لا توجد مطابقة جديدة. لا يشمل سجل الرصد المحفوظ.", Tone = 0, Session = bars[^1].Date };
            // Tone is -1 for risk or profit-taking, +1 for opportunity or rebound, and 0
            // otherwise. The level is the confirmation price without the 0.1% margin added in
            // AddSignal.
            return new StockGuideSignal { Source = "رادار مستكشف", State = signal.Kind + " | " + signal.State, Reason = signal.Reason + " | " + signal.Warning + " | " + signal.Detail, Tone = signal.Risk || signal.Profit ? -1 : signal.Opportunity || signal.Rebound ? 1 : 0, Level = StockGuideBridge.Price(signal.Confirm), Session = signal.Date };
        }
    }
}
