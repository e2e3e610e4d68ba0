/*
 * Polls a market-data service on a timer and ranks stocks by technical signals for short-term
 * trading. ReloadAsync is the only writer of the shared records dictionary: it fetches current
 * quotes, refreshes a daily-candle cache at most every five minutes, and runs each stock through
 * MarketHistoricalAnalysisEngine.Calculate, Evaluate and EvaluateCandleLiquidity. ApplyView then
 * filters records by the show-all box, the strategy combo and the search text, rebuilds the grid's
 * table, and restores the selection. UpdateSelected draws the side panel from the selected record.
 * The busy and paused flags keep reloads from overlapping, and applyingView mutes selection events
 * while the grid is rebound.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using MarketExplorerWinForms.Services;
using static MarketExplorerWinForms.MarketHistoricalAnalysisEngine;

namespace MarketExplorerWinForms
{
    public sealed class AlModarebForm : Form
    {
        /// <summary>
        /// Mutable per-symbol record. The quote fields come from the current-quotes table, and the
        /// analysis fields are filled later by Evaluate and EvaluateCandleLiquidity. A CandleAge of
        /// -1 means no candle signal age is known. LoadStocksAsync copies every analysis field by
        /// hand when it reuses a previous record, so any field added here must also be copied
        /// there.
        /// </summary>
        private sealed class StockInfo
        {
            public string Symbol = "", Name = "", Advice = "", State = "", Reasons = "", Warning = "";
            public decimal Price, Open, High, Low, Volume;
            public DateTime? Session;
            public Result? Analysis;
            public int Score, Positive, Negative;
            public bool Valid;
            public decimal? Support, Resistance;
            public int CandleSignal, CandleDirection, CandleAge = -1;
            public decimal? BreakoutLevel, CandleSupport, Entry, Stop, Target1, RiskReward;
            public decimal? VolumeRatio;
            public string CandleText = "لا توجد إشارة";
            public string LiquidityState = "غير متاح";
            public string TradeState = "انتظار";
        }

        /// <summary>
        /// The green, amber and red accents follow one score scale in the grid and the side panel:
        /// 75 and above is green, 55 to 74 is amber, and anything lower is red.
        /// </summary>
        private readonly Color bg = Color.FromArgb(17, 26, 39), panel = Color.FromArgb(30, 43, 60), ink = Color.FromArgb(231, 238, 248);
        private readonly Color muted = Color.FromArgb(163, 183, 206), green = Color.FromArgb(100, 224, 166), red = Color.FromArgb(255, 145, 155), amber = Color.FromArgb(244, 197, 112);
        private readonly DataGridView grid = new();
        private readonly ComboBox strategy = new();
        private readonly TextBox search = new();
        private readonly Label status = new(), summary = new(), details = new(), reasons = new(), selectedTitle = new();
        private readonly Label totalCard = new(), candidatesCard = new(), waitingCard = new(), missingCard = new();
        private readonly FlowLayoutPanel detailStack = new();
        private readonly CheckBox showAll = new();
        private readonly System.Windows.Forms.Timer timer = new();
        private readonly Button refreshButton = new(), pauseButton = new();
        private readonly BindingSource binding = new();
        /// <summary>
        /// Keyed by symbol and replaced as a whole only after a load completes without
        /// cancellation. A failed load leaves the previous results in place.
        /// </summary>
        private readonly Dictionary<string, StockInfo> records = new();
        /// <summary>
        /// Read only in the constructor to set the timer interval and in the status text. Changing
        /// it later does not change how often the timer ticks.
        /// </summary>
        private int refreshSeconds = 15;
        /// <summary>
        /// Holds one token source per reload. It is cancelled when the form closes and disposed
        /// when the next reload starts or the form is disposed.
        /// </summary>
        private CancellationTokenSource? activeLoad;
        /// <summary>
        /// busy blocks overlapping reloads from the timer and the refresh button. paused makes
        /// ReloadAsync return at once, so the refresh button does nothing while monitoring is
        /// paused.
        /// </summary>
        private bool busy, paused;
        /// <summary>
        /// Together with historyCache, this makes the heavy history request run only on the first
        /// load or once the cache is more than five minutes old.
        /// </summary>
        private DateTime lastHistoryLoadUtc = DateTime.MinValue;
        private Dictionary<string, List<MarketHistoricalAnalysisEngine.Candle>>? historyCache;
        /// <summary>
        /// Pool of detail cards reused by position. SetDetailCard creates them on demand, and
        /// UpdateSelected hides any it did not fill.
        /// </summary>
        private readonly List<(TableLayoutPanel Panel, Label Title, Label Body)> detailCards = new();
        private string? lastDetailSymbol;
        /// <summary>
        /// Holds the record instance last drawn. Each reload creates new StockInfo objects, so a
        /// refreshed record for the same symbol still counts as a change.
        /// </summary>
        private StockInfo? lastDetailStock;
        private bool applyingView;
        private System.ComponentModel.IContainer? components = null;

        /// <summary>
        /// Builds the controls first, then sets up the timer. The timer only starts after the first
        /// load has finished on Shown, so a tick cannot race the initial load. On closing, the
        /// timer is stopped and any in-flight load is cancelled.
        /// </summary>
        public AlModarebForm()
        {
            Text = "قوة المشترين| سيطرة الشموع والسيولة";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(1100, 720);
            Size = new Size(1480, 900);
            Font = new Font("Tahoma", 11, FontStyle.Bold);
            BackColor = bg;
            ForeColor = ink;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            BuildUi();
            timer.Interval = refreshSeconds * 1000;
            // The tick handler checks paused and busy before calling, and ReloadAsync checks them
            // again, so a tick during a running load is simply dropped.
            timer.Tick += async (_, _) => { if (!paused && !busy) await ReloadAsync(); };
            Shown += async (_, _) => { await ReloadAsync(); timer.Start(); };
            FormClosing += (_, _) => { timer.Stop(); activeLoad?.Cancel(); };
            Disposed += (_, _) => { timer.Dispose(); activeLoad?.Dispose(); binding.Dispose(); };
        }
        /// <summary>
        /// Creates a fixed-size, right-aligned right-to-left label. When no color is given, it uses
        /// the same foreground as ink.
        /// </summary>
        private static Label Label(string text, float size = 10, bool bold = false, Color? color = null) => new() { Text = text, ForeColor = color ?? Color.FromArgb(231, 238, 248), Font = new Font("Tahoma", size, bold ? FontStyle.Bold : FontStyle.Bold), AutoSize = false, TextAlign = ContentAlignment.MiddleRight, RightToLeft = RightToLeft.Yes };
        private static Control Surface(Control c, Color back) { c.BackColor = back; return c; }
        private static Button ActionButton(string text) => new()
        {
            Text = text, Height = 34, Width = 105,
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(45, 91, 135), ForeColor = Color.White,
            Font = new Font("Tahoma", 11, FontStyle.Bold), Cursor = Cursors.Hand
        };

        /// <summary>
        /// Stacks four rows: the toolbar at 65 px, the summary cards at 94 px, the grid and side
        /// panel filling the rest, and the status line at 34 px.
        /// </summary>
        private void BuildUi()
        {
            TableLayoutPanel root = new() { Dock = DockStyle.Fill, Padding = new Padding(12), RowCount = 4, ColumnCount = 1, BackColor = bg };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 94));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            Controls.Add(root);

            // The toolbar is laid out left to right, so column 0 is the leftmost. The search box
            // takes whatever width the five fixed columns leave.
            TableLayoutPanel toolbar = new() { Dock = DockStyle.Fill, ColumnCount = 6, RightToLeft = RightToLeft.No, BackColor = panel, Padding = new Padding(8) };
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 265));

            refreshButton.Text = "تحديث الآن";
            refreshButton.Dock = DockStyle.Fill;
            StyleButton(refreshButton);
            refreshButton.Click += async (_, _) => await ReloadAsync();
            pauseButton.Text = "إيقاف مؤقت";
            pauseButton.Dock = DockStyle.Fill;
            StyleButton(pauseButton);
            // Only flips the flag and the texts. A load already running is not cancelled and will
            // still publish its results.
            pauseButton.Click += (_, _) => { paused = !paused; pauseButton.Text = paused ? "استئناف" : "إيقاف مؤقت"; status.Text = paused ? "المراقبة متوقفة مؤقتًا" : "استؤنفت المراقبة"; };
            showAll.Text = "إظهار جميع الأسهم";
            showAll.Dock = DockStyle.Fill;
            showAll.ForeColor = ink;
            showAll.Checked = false;
            showAll.CheckedChanged += (_, _) => ApplyView();
            strategy.DropDownStyle = ComboBoxStyle.DropDownList;
            strategy.Dock = DockStyle.Fill;
            strategy.BackColor = Color.FromArgb(240, 245, 250);
            // The item order matters: each index is matched by a case in MatchesStrategy, and
            // ApplyView treats index 0 as "no strategy filter" and index 7 as the one that sorts
            // confirmed breakouts first.
            strategy.Items.AddRange(new object[] { "التوافق العام", "اقتناص الزخم", "اختراق مقاومة", "ارتداد من دعم", "تجميع وزخم", "مراقبة التحول", "⭐ نخبة المضارب (شروط صارمة)", "🔥 سيطرة المشترين " });
            strategy.SelectedIndex = 7; // الافتراضي: سيطرة المشترين
            strategy.SelectedIndexChanged += (_, _) => ApplyView();
            search.Dock = DockStyle.Fill; search.Font = new Font("Tahoma", 11, FontStyle.Bold);
            search.PlaceholderText = "ابحث بالرمز أو اسم الشركة";
            search.TextChanged += (_, _) => ApplyView();
            Label lbl = Label("المضارب  |  مركز الفرص الذكية", 13, true); lbl.Dock = DockStyle.Fill;
            toolbar.Controls.Add(refreshButton, 0, 0);
            toolbar.Controls.Add(pauseButton, 1, 0);
            toolbar.Controls.Add(showAll, 2, 0);
            toolbar.Controls.Add(strategy, 3, 0);
            toolbar.Controls.Add(search, 4, 0);
            toolbar.Controls.Add(lbl, 5, 0);
            root.Controls.Add(toolbar, 0, 0);
            strategy.Font = new Font("Tahoma", 10.5f, FontStyle.Bold);
            strategy.DropDownHeight = 300;
            strategy.IntegralHeight = false;

            TableLayoutPanel cards = new() { Dock = DockStyle.Fill, ColumnCount = 4, RightToLeft = RightToLeft.Yes, BackColor = bg };
            for (int i = 0; i < 4; i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            AddCard(cards, 0, "الأسهم المفحوصة", totalCard);
            AddCard(cards, 1, "فرص مرشحة", candidatesCard);
            AddCard(cards, 2, "تنتظر تأكيدًا", waitingCard);
            AddCard(cards, 3, "بيانات غير موثقة", missingCard);
            root.Controls.Add(cards, 0, 1);

            TableLayoutPanel body = new() { Dock = DockStyle.Fill, ColumnCount = 2, RightToLeft = RightToLeft.No };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 425));
            root.Controls.Add(body, 0, 2);
            grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = false;
            grid.MultiSelect = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.RightToLeft = RightToLeft.Yes; grid.RowHeadersVisible = false;
            grid.BackgroundColor = bg; grid.BorderStyle = BorderStyle.None; grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeight = 48; grid.RowTemplate.Height = 43; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(35, 65, 92); grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White; grid.ColumnHeadersDefaultCellStyle.Font = new Font("Tahoma", 11, FontStyle.Bold);
            grid.DefaultCellStyle.Font = new Font("Tahoma", 11, FontStyle.Bold); grid.DefaultCellStyle.BackColor = panel; grid.DefaultCellStyle.ForeColor = ink; grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(47, 91, 128); grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(24, 35, 50); grid.DataSource = binding;
            // Selection changes raised while ApplyView swaps the data source are ignored.
            // ApplyView refreshes the panel itself once the rebind is done.
            grid.SelectionChanged += (_, _) => { if (!applyingView) UpdateSelected(); };
            grid.CellFormatting += (_, e) =>
            {
                if (e.RowIndex < 0 || e.Value == null) return;
                string col = grid.Columns[e.ColumnIndex].Name;
                // Colors the score cell by the same thresholds as the cards. For example, 80 is
                // green, 60 is amber and 40 is red. Empty scores for unverified rows have a null
                // Value and are skipped above.
                if (col == "التقييم" && int.TryParse(Convert.ToString(e.Value), out int s)) e.CellStyle.ForeColor = s >= 75 ? green : s >= 55 ? amber : red;
                // A positive change from the open is green, a negative one is red, and exactly
                // zero keeps the normal ink color.
                if (col == "التغير من الافتتاح %" && decimal.TryParse(Convert.ToString(e.Value), out decimal p)) e.CellStyle.ForeColor = p > 0 ? green : p < 0 ? red : ink;
            };

            // سياق الأداة بزر الفأرة الأيمن
            ContextMenuStrip ctx = new() { RightToLeft = RightToLeft.Yes };
            // Each item passes a constructor for another tool window. OpenSelected supplies the
            // symbol of the current row.
            ctx.Items.Add("🧠 المحلل الذكي", null, (_, _) => OpenSelected(id => new StockVisualAnalysisForm(id)));
            ctx.Items.Add("📈 مراقب المضاربة", null, (_, _) => OpenSelected(id => new Speculation_Monitor(id)));
            ctx.Items.Add("🔢 المحلل الرقمي", null, (_, _) => OpenSelected(id => new DigitalStockAnalysisForm(id)));
            grid.ContextMenuStrip = ctx;
            // A right click first moves the current cell to the clicked row. Without this, the
            // context menu would open tools for the previously selected stock instead of the row
            // under the mouse.
            grid.CellMouseDown += (_, e) =>
            {
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
                {
                    grid.CurrentCell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
                    grid.Rows[e.RowIndex].Selected = true;
                }
            };
            body.Controls.Add(grid, 0, 0);
            Panel side = new() { Dock = DockStyle.Fill, BackColor = panel, Padding = new Padding(7) };
            detailStack.Dock = DockStyle.Fill;
            detailStack.FlowDirection = FlowDirection.TopDown;
            detailStack.WrapContents = false;
            detailStack.AutoScroll = true;
            detailStack.RightToLeft = RightToLeft.Yes;
            detailStack.BackColor = panel;
            detailStack.Padding = new Padding(4);
            side.Controls.Add(detailStack);
            // Keeps every detail card as wide as the scrollable stack whenever the side panel is
            // resized.
            detailStack.SizeChanged += (_, _) => ResizeDetailCards(); body.Controls.Add(side, 1, 0);
            status.Dock = DockStyle.Fill; status.ForeColor = muted; status.TextAlign = ContentAlignment.MiddleRight;
            status.Text = "جاهز للفحص | تدفق Chaikin تقديري، وليس صافي تنفيذات فعلية"; root.Controls.Add(status, 0, 3);
        }
        private void StyleButton(Button b) { b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.BackColor = Color.FromArgb(39, 101, 143); b.ForeColor = Color.White; b.Font = new Font("Tahoma", 11, FontStyle.Bold); }
        /// <summary>
        /// Places a two-row tile into the given card column: a small muted title on top and a large
        /// value below. The value starts as a dash until the first ApplyView fills it.
        /// </summary>
        private void AddCard(TableLayoutPanel host, int column, string title, Label value)
        {
            TableLayoutPanel p = new() { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, BackColor = panel, Margin = new Padding(4, 8, 4, 8), Padding = new Padding(8) };
            p.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            p.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            Label t = Label(title, 9, false, muted); t.Dock = DockStyle.Fill; value.Text = "—"; value.Dock = DockStyle.Fill; value.ForeColor = ink; value.Font = new Font("Tahoma", 19, FontStyle.Bold); value.TextAlign = ContentAlignment.MiddleRight;
            p.Controls.Add(t, 0, 0); p.Controls.Add(value, 0, 1); host.Controls.Add(p, column, 0);
        }
        /// <summary>
        /// Turns a cell into a decimal or null. DBNull and null become null, and boxed decimals
        /// pass through unchanged. Anything else is parsed with invariant culture and
        /// NumberStyles.Any, so "1,234.50" gives 1234.50, while unparseable text gives null rather
        /// than throwing.
        /// </summary>
        private static decimal? Dec(object? value) => value == null || value == DBNull.Value ? null : value is decimal d ? d : decimal.TryParse(Convert.ToString(value), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal p) ? p : null;
        /// <summary>
        /// A column that is missing from the table gives null, the same as an empty cell. This lets
        /// callers default with ?? without checking the schema.
        /// </summary>
        private static decimal? ReadDecimal(DataRow r, string name) => r.Table.Columns.Contains(name) ? Dec(r[name]) : null;

        /// <summary>
        /// Friday and Saturday are treated as non-trading days. Both the history filter and the
        /// live candle rule rely on this.
        /// </summary>
        private static bool IsTradingDay(DateTime day) => day.DayOfWeek != DayOfWeek.Friday && day.DayOfWeek != DayOfWeek.Saturday;
        private static bool SameDay(DateTime? a, DateTime b) => a.HasValue && a.Value.Date == b.Date;
        private static string Money(decimal? v) => v.HasValue ? v.Value.ToString("N2") : "—";

        /// <summary>
        /// The selected symbol is captured before the await so the same row can be re-selected
        /// after the table is rebuilt. When the load is cancelled or the form is gone, the old
        /// records stay untouched. Any other exception keeps them too and only reports the message.
        /// The finally block always clears busy.
        /// </summary>
        private async Task ReloadAsync()
        {
            if (busy || paused || IsDisposed) return;
            busy = true;
            refreshButton.Enabled = false;
            activeLoad?.Dispose();
            activeLoad = new CancellationTokenSource();
            CancellationToken token = activeLoad.Token;
            string selected = SelectedSymbol() ?? "";
            try
            {
                status.Text = "جارٍ قراءة الأسهم والتحليل...";
                // A snapshot of the last results. LoadStocksAsync uses it to reuse analysis for
                // symbols whose quote did not change.
                Dictionary<string, StockInfo> previous = new(records);
                // May throw OperationCanceledException through ThrowIfCancellationRequested; the
                // catch below absorbs it silently.
                List<StockInfo> data = await LoadStocksAsync(token, previous);
                if (IsDisposed || token.IsCancellationRequested) return;
                records.Clear();
                foreach (StockInfo s in data) records[s.Symbol] = s;
                ApplyView(selected);
                status.Text = $"آخر فحص: {DateTime.Now:HH:mm:ss} | {data.Count} سهم | تحديث كل {refreshSeconds} ثانية | وقت جلب البيانات لا يثبت وقت آخر صفقة";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!IsDisposed) status.Text = "تعذر تحديث البيانات؛ احتُفظ بالنتائج السابقة | " + ex.Message; }
            finally { busy = false; if (!IsDisposed) refreshButton.Enabled = true; }
        }

        /// <summary>
        /// Works in three stages: read and filter current quotes, rebuild the per-symbol candle
        /// cache if it is stale, then analyse each stock. Reuse of old results is allowed only when
        /// the history was not rebuilt. Failures in a single stock's analysis are recorded on that
        /// stock and do not abort the load.
        /// </summary>
        private async Task<List<StockInfo>> LoadStocksAsync(CancellationToken token, Dictionary<string, StockInfo> previous)
        {
            using DataTable current = await MarketDataApi.ReadTableAsync("api/monitors/modareb/current", token);
            List<StockInfo> rows = new();
            foreach (DataRow r in current.Rows)
            {
                token.ThrowIfCancellationRequested();
                // Missing numeric quote fields default to 0. Session keeps only the date part of
                // go1m_1 and stays null when that cell is DBNull.
                StockInfo s = new() { Symbol = Convert.ToString(r["ID"])?.Trim() ?? "", Name = Convert.ToString(r["NAME"])?.Trim() ?? "", Price = ReadDecimal(r,"LAST")??0m, Open = ReadDecimal(r,"OPEN_Price")??0m, High = ReadDecimal(r,"HIGH")??0m, Low = ReadDecimal(r,"LOW")??0m, Volume = ReadDecimal(r,"VOLUME")??0m, Advice = Convert.ToString(r["Advice"])?.Trim() ?? "", Session = r["go1m_1"] == DBNull.Value ? null : Convert.ToDateTime(r["go1m_1"]).Date };
                // Rows with an empty symbol, the symbol "9999" or a non-positive price are dropped
                // before any analysis.
                if (s.Symbol == "9999" || s.Symbol.Length == 0 || s.Price <= 0) continue; rows.Add(s);
            }
            token.ThrowIfCancellationRequested();
            // The current time shifted three hours ahead of UTC. Its date is the cut-off used to
            // reject history rows and live sessions dated in the future.
            DateTime now = DateTime.UtcNow.AddHours(3);
            // When this is true, every stock is re-analysed against the new cache, because the
            // reuse shortcut below requires historyRebuilt to be false.
            bool historyRebuilt = historyCache == null || DateTime.UtcNow - lastHistoryLoadUtc > TimeSpan.FromMinutes(5);
            if (historyRebuilt)
            {
                using DataTable historyTable = await MarketDataApi.ReadTableAsync("api/monitors/modareb/history", token);
                Dictionary<string, List<MarketHistoricalAnalysisEngine.Candle>> cache = new();
                foreach (DataRow r in historyTable.Rows)
                {
                    token.ThrowIfCancellationRequested();
                    if (r["ID"] == DBNull.Value || r["History_date"] == DBNull.Value) continue;
                    decimal? o = ReadDecimal(r, "OPEN_Price"), h = ReadDecimal(r, "HIGH"), l = ReadDecimal(r, "LOW"), c = ReadDecimal(r, "LAST"), v = ReadDecimal(r, "VOLUME");
                    DateTime day = Convert.ToDateTime(r["History_date"]).Date;
                    // A history row becomes a candle only if it falls on a trading day, is not
                    // after today, has all five values, and has a positive close. Rows arrive in
                    // table order and are not sorted here; EvaluateCandleLiquidity sorts its own
                    // copy.
                    if (!IsTradingDay(day) || day > now.Date || !o.HasValue || !h.HasValue || !l.HasValue || !c.HasValue || !v.HasValue || c <= 0) continue;
                    string id = Convert.ToString(r["ID"])?.Trim() ?? "";
                    if (id.Length == 0) continue;
                    // Groups candles by trimmed symbol, creating each list the first time that
                    // symbol appears.
                    if (!cache.TryGetValue(id, out List<MarketHistoricalAnalysisEngine.Candle>? candles)) cache[id] = candles = new();
                    candles.Add(new MarketHistoricalAnalysisEngine.Candle { Date = day, Open = o.Value, High = h.Value, Low = l.Value, Close = c.Value, Volume = v.Value });
                }
                // The cache is swapped in only after the whole table has been read, so a cancelled
                // rebuild leaves the old cache and timestamp in place.
                historyCache = cache;
                lastHistoryLoadUtc = DateTime.UtcNow;
            }
            foreach (StockInfo s in rows)
            {
                token.ThrowIfCancellationRequested();
                // A symbol with no history gets an empty list and is still analysed with whatever
                // live candle it has.
                historyCache!.TryGetValue(s.Symbol, out List<MarketHistoricalAnalysisEngine.Candle>? history);
                List<MarketHistoricalAnalysisEngine.Candle> bars = history ?? new();
                // Reuses every derived field when the history is unchanged and all six quote
                // values match the previous record exactly. Any tick in price, range, volume or
                // session forces a full recalculation.
                if (!historyRebuilt && previous.TryGetValue(s.Symbol, out StockInfo? old) && old.Price == s.Price && old.Open == s.Open && old.High == s.High && old.Low == s.Low && old.Volume == s.Volume && old.Session == s.Session)
                {
                    s.Analysis = old.Analysis; s.Score = old.Score; s.Positive = old.Positive; s.Negative = old.Negative; s.Valid = old.Valid;
                    s.State = old.State; s.Reasons = old.Reasons; s.Warning = old.Warning; s.Support = old.Support; s.Resistance = old.Resistance;
                    s.CandleSignal = old.CandleSignal; s.CandleDirection = old.CandleDirection; s.CandleAge = old.CandleAge;
                    s.BreakoutLevel = old.BreakoutLevel; s.CandleSupport = old.CandleSupport; s.Entry = old.Entry; s.Stop = old.Stop;
                    s.Target1 = old.Target1; s.RiskReward = old.RiskReward; s.VolumeRatio = old.VolumeRatio; s.CandleText = old.CandleText;
                    s.LiquidityState = old.LiquidityState; s.TradeState = old.TradeState;
                    continue;
                }
                MarketHistoricalAnalysisEngine.Candle? live = null;
                // A live candle is built only when the session is a trading day not in the future
                // and the quote forms a consistent bar. The high must be at least max(open,
                // price), and the low must be positive and at most min(open, price). For example,
                // open 10, price 10.4, high 10.5, low 9.9 passes; a high of 10.3 would fail, and
                // the stock would be analysed on history alone.
                if (s.Session.HasValue && IsTradingDay(s.Session.Value) && s.Session.Value.Date <= now.Date && s.Open > 0 && s.High >= Math.Max(s.Open, s.Price) && s.Low > 0 && s.Low <= Math.Min(s.Open, s.Price))
                {
                    // Drops any history candle for the live session's date so that day is not
                    // counted twice. Where creates a new list, so the cached list is left
                    // unchanged.
                    bars = bars.Where(b => b.Date.Date != s.Session.Value.Date).ToList();
                    live = new MarketHistoricalAnalysisEngine.Candle { Date = s.Session.Value.Date, Open = s.Open, High = s.High, Low = s.Low, Close = s.Price, Volume = s.Volume };
                }
                // The order matters. Evaluate needs the Analysis result and sets Valid, and
                // EvaluateCandleLiquidity returns at once unless Valid is true.
                try { s.Analysis = MarketHistoricalAnalysisEngine.Calculate(bars, live); Evaluate(s, now); EvaluateCandleLiquidity(s, bars, live); }
                catch (Exception ex) { s.State = "غير متاح"; s.Warning = "تعذر تحليل السهم: " + ex.Message; }
            }
            return rows;
        }
        /// <summary>
        /// Scores a stock out of 100 from weighted indicator checks, but only after confirming that
        /// the analysis ends on the quote's own session. The last candle must share the session
        /// date, close exactly at the current price and fall on a trading day; otherwise the stock
        /// is marked unverified and gets no score.
        /// </summary>
        private static void Evaluate(StockInfo s, DateTime now)
        {
            // Fewer than 20 candles stops the scoring here. Valid stays false, so the stock is
            // later counted as unverified.
            Result? x = s.Analysis; if (x == null || x.Candles.Count < 20) { s.State = "بيانات غير كافية"; s.Warning = "يلزم 20 شمعة صالحة على الأقل"; return; }
            MarketHistoricalAnalysisEngine.Candle last = x.Candles.Last(); s.Valid = s.Session.HasValue && last.Date.Date == s.Session.Value.Date && last.Close == s.Price && IsTradingDay(last.Date);
            if (!s.Valid) { s.State = "غير موثق"; s.Warning = "سعر التحليل لا يطابق جلسة DailyPrice أو آخر سعر"; return; }
            List<string> positive = new(), negative = new(); int gained = 0, available = 0;
            // A null outcome means the indicator is unavailable, and its weight is left out of the
            // denominator rather than counted as a failure.
            void Check(bool? ok, int weight, string good, string bad)
            {
                if (!ok.HasValue) return; available += weight;
                if (ok.Value) { gained += weight; positive.Add("✓ " + good); } else negative.Add("• " + bad);
            }
            // The weights of all fourteen checks add up to 100, so when every indicator is
            // available the score equals the gained weight.
            Check(x.Ema20.HasValue ? s.Price > x.Ema20 : null, 10, "السعر فوق متوسط 20", "السعر تحت متوسط 20");
            Check(x.Ema50.HasValue ? s.Price > x.Ema50 : null, 8, "السعر فوق متوسط 50", "السعر تحت متوسط 50");
            Check(x.Ema200.HasValue ? s.Price > x.Ema200 : null, 7, "السعر فوق متوسط 200", "السعر تحت متوسط 200");
            Check(x.Rsi14.HasValue ? x.Rsi14 >= 50 && x.Rsi14 < 70 : null, 8, "القوة النسبية في نطاق إيجابي", "القوة النسبية خارج نطاق الزخم المحدد");
            Check(x.Macd.HasValue && x.MacdSignal.HasValue ? x.Macd > x.MacdSignal : null, 10, "الماكد فوق الإشارة", "الماكد تحت الإشارة");
            Check(x.Macd.HasValue ? x.Macd > 0 : null, 7, "الماكد فوق الصفر", "الماكد تحت الصفر");
            Check(x.StochK.HasValue && x.StochD.HasValue ? x.StochK > x.StochD : null, 8, "استوكاستك K فوق D", "استوكاستك K تحت D");
            Check(x.Ema20.HasValue && x.Ema50.HasValue ? x.Ema20 > x.Ema50 : null, 7, "متوسط 20 فوق 50", "متوسط 20 تحت 50");
            Check(x.Candles.Count > 1 ? s.Price > x.Candles[^2].Close : null, 5, "السعر أعلى من الإغلاق السابق", "السعر ليس أعلى من الإغلاق السابق");
            // These flow comparisons always produce true or false, never null, so their weights
            // are always counted in available.
            Check(x.DailyFlow > 0, 10, "التدفق اليومي التقديري موجب", "التدفق اليومي التقديري غير موجب");
            Check(x.WeeklyFlow > 0, 6, "التدفق الأسبوعي التقديري موجب", "التدفق الأسبوعي التقديري غير موجب");
            Check(x.FlowPercent > 0, 4, "نسبة التدفق التقديري موجبة", "نسبة التدفق التقديري غير موجبة");
            // The monthly Fibonacci levels are reduced to distinct positive values in ascending
            // order. Support is the highest level at or below the price, and Resistance is the
            // lowest level above it. For example, with levels 9, 10, 11 and a price of 10.2,
            // support is 10 and resistance is 11. A price below every level leaves Support null.
            decimal[] levels = x.FibonacciMonthly.Where(v => v.HasValue && v.Value > 0).Select(v => v!.Value).Distinct().OrderBy(v => v).ToArray();
            s.Support = levels.Where(v => v <= s.Price).Cast<decimal?>().LastOrDefault();
            s.Resistance = levels.Where(v => v > s.Price).Cast<decimal?>().FirstOrDefault();
            Check(x.VwapProxy.HasValue ? s.Price > x.VwapProxy : null, 5, "السعر فوق VWAP التاريخي", "السعر تحت VWAP التاريخي");
            Check(s.Open > 0 ? s.Price > s.Open : null, 5, "السعر فوق افتتاح الجلسة", "السعر ليس فوق افتتاح الجلسة");
            // Scales the gained weight to the available weight. For example, if EMA200 is missing,
            // available is 93, and 70 gained gives round(7000/93) = 75. Decimal Math.Round uses
            // banker's rounding by default, so 74.5 becomes 74.
            s.Score = available == 0 ? 0 : (int)Math.Round(100m * gained / available);
            s.Positive = positive.Count; s.Negative = negative.Count;
            // Keeps at most six passed and five failed checks. UpdateSelected later splits these
            // lines apart again by their check-mark prefix.
            s.Reasons = string.Join(Environment.NewLine, positive.Take(6).Concat(negative.Take(5)));
            // Uses the same 75 and 55 thresholds as the grid colors and the summary cards.
            s.State = s.Score >= 75 ? "مرشح للمراقبة" : s.Score >= 55 ? "ينتظر تأكيدًا" : "ضعيف فنيًا";
            s.Warning = "الدرجة توافق مؤشرات، وليست توصية تنفيذ أو احتمال ربح. السيولة Chaikin تقديرية.";
        }
        /// <summary>
        /// For verified stocks only, runs the candle-control scan over history plus any live bar.
        /// It then derives the volume ratio, the flow-based liquidity label, a trade state and, for
        /// a recent bullish signal, an entry, stop and 1.5R target.
        /// </summary>
        private static void EvaluateCandleLiquidity(StockInfo s, List<MarketHistoricalAnalysisEngine.Candle> history, MarketHistoricalAnalysisEngine.Candle? live)
        {
            if (!s.Valid) return;
            List<MarketHistoricalAnalysisEngine.Candle> bars = history.OrderBy(b => b.Date).ToList();
            // The live bar is added only if no candle already exists for its date. The list is
            // sorted again afterwards because the live bar may not be the latest date.
            if (live != null && !bars.Any(b => b.Date.Date == live.Date.Date)) bars.Add(live);
            bars = bars.OrderBy(b => b.Date).ToList();
            // Fewer than three candles leaves every candle field at its default, including
            // CandleAge of -1 and the "no signal" text.
            if (bars.Count < 3) return;

            // The live bar is flagged as provisional, so the scan result and the trade state can
            // tell an unclosed session from a finished one.
            List<CandleControlForm.Candle> controlBars = bars.Select(b => new CandleControlForm.Candle { Date = b.Date.Date, Open = b.Open, High = b.High, Low = b.Low, Close = b.Close, Provisional = live != null && b.Date.Date == live.Date.Date }).ToList();
            try
            {
                // Invalid candles make the scan throw ArgumentException. The catch below turns
                // that into a trade-state message without losing the indicator score.
                CandleControlForm.ScanRow signal = CandleControlForm.Evaluate(controlBars);
                s.CandleSignal = signal.Signal;
                s.CandleDirection = signal.Direction;
                s.CandleAge = signal.Age ?? -1;
                s.CandleText = signal.SignalText + (controlBars[^1].Provisional ? " (غير مؤكدة)" : "");
                // The broken bearish high is preferred as the breakout level, falling back to the
                // plain bearish high.
                s.BreakoutLevel = signal.BrokenBearHigh ?? signal.BearHigh;
                s.CandleSupport = signal.BullLow;

                // Averages the volumes of up to 20 of the latest completed bars, excluding the
                // live bar, and skips zero volumes. At least ten such bars are required. For
                // example, 300,000 today against an average of 200,000 gives a ratio of 1.5.
                decimal[] volumes = bars.Take(bars.Count - (live == null ? 0 : 1)).TakeLast(20).Where(b => b.Volume > 0).Select(b => b.Volume).ToArray();
                if (volumes.Length >= 10 && s.Volume > 0) s.VolumeRatio = s.Volume / volumes.Average();
                // Both flags are false when Analysis is null or the flow is not positive.
                bool daily = s.Analysis?.DailyFlow > 0, weekly = s.Analysis?.WeeklyFlow > 0;
                s.LiquidityState = daily && weekly ? "تدفق يومي وأسبوعي موجب" : daily ? "تدفق يومي موجب فقط" : "تدفق تقديري غير مؤيد";

                // A bullish direction whose signal is between 0 and 3 sessions old counts as
                // confirmed.
                bool confirmed = s.CandleDirection == 1 && s.CandleAge >= 0 && s.CandleAge <= 3;
                bool ready = confirmed && !controlBars[^1].Provisional && daily && weekly;
                bool early = s.CandleSignal == 1 && controlBars[^1].Provisional && daily;
                // States are chosen in priority order: a confirmed signal on a closed bar with
                // both flows positive; then a provisional bullish signal with positive daily flow;
                // then any confirmed signal; otherwise no complete entry.
                s.TradeState = ready ? "اختراق مؤكد + سيولة تقديرية" : early ? "اختراق لحظي ينتظر الإغلاق" : confirmed ? "اختراق سابق ينتظر السيولة" : "لا يوجد دخول مكتمل";
                if (confirmed && s.BreakoutLevel.HasValue && s.CandleSupport.HasValue)
                {
                    // Entry is the current price or the breakout level, whichever is higher, and
                    // the stop is the bullish candle's low. For example, entry 10 and stop 9.6
                    // give a risk of 0.4 and a target of 10.6. RiskReward therefore always comes
                    // out as 1.5 whenever it is set.
                    decimal entry = Math.Max(s.Price, s.BreakoutLevel.Value), stop = s.CandleSupport.Value;
                    // If the stop is not strictly below the entry, Entry and Stop stay null, which
                    // also keeps the stock out of strategy 7.
                    if (entry > stop && stop > 0)
                    {
                        s.Entry = entry; s.Stop = stop;
                        s.Target1 = entry + (entry - stop) * 1.5m;
                        s.RiskReward = (s.Target1.Value - entry) / (entry - stop);
                    }
                }
            }
            catch (ArgumentException ex)
            {
                s.TradeState = "شموع غير صالحة";
                s.Warning += " | " + ex.Message;
            }
        }

        /// <summary>
        /// Decides whether a stock fits the selected strategy. Unverified stocks and stocks with no
        /// analysis never match.
        /// </summary>
        private bool MatchesStrategy(StockInfo s)
        {
            if (!s.Valid || s.Analysis == null) return false;
            Result x = s.Analysis;
            // Lifted comparisons on missing indicators are false, so a missing MACD or stochastic
            // value fails any case that uses it. For example, in case 2 a resistance of 10.08
            // against a price of 10 is 0.8% above, which is within the 1% limit. Case 7 also
            // requires the Entry and Stop set by EvaluateCandleLiquidity. Indexes outside 1 to 7
            // match everything.
            return strategy.SelectedIndex switch
            {
                1 => x.Macd.HasValue && x.MacdSignal.HasValue && x.Macd > x.MacdSignal && x.StochK > x.StochD && x.Ema20.HasValue && s.Price > x.Ema20 && x.DailyFlow > 0, // زخم: الماكد فوق الإشارة، الاستوكاستك K فوق D، السعر فوق المتوسط 20 الأسي، تدفق يومي موجب
                2 => s.Resistance.HasValue && s.Resistance > 0 && (s.Resistance.Value / s.Price - 1) * 100 <= 1 && x.DailyFlow > 0, // اختراق مقاومة: المقاومة الشهرية ضمن لا تزيد عن 1% من السعر، تدفق يومي موجب
                3 => s.Support.HasValue && s.Support > 0 && (s.Price / s.Support.Value - 1) * 100 <= .8m && x.Macd > x.MacdSignal, // ارتداد من دعم: السعر قريب من الدعم بفارق أقل من 0.8%، الماكد فوق الإشارة
                4 => x.DailyFlow > 0 && x.WeeklyFlow > 0 && x.Ema20.HasValue && s.Price > x.Ema20, // تجميع: تدفق يومي موجب، تدفق أسبوعي لا يزال موجباً، السعر فوق المتوسط 20 الأسي
                5 => x.Macd > x.MacdSignal && x.StochK > x.StochD && x.Ema20.HasValue && s.Price <= x.Ema20, // تحول: الماكد فوق الإشارة، الاستوكاستك K فوق D، لكن السعر تحت المتوسط 20 الأسي أو متساو معه
                6 => s.Score >= 80
                     && s.Open > 0 && s.Price > s.Open
                     && x.Ema20.HasValue && s.Price > x.Ema20
                     && x.Ema50.HasValue && x.Ema20 > x.Ema50
                     && x.Macd.HasValue && x.MacdSignal.HasValue && x.Macd > x.MacdSignal
                     && x.StochK.HasValue && x.StochD.HasValue && x.StochK > x.StochD
                     && x.Rsi14.HasValue && x.Rsi14 >= 50 && x.Rsi14 <= 68
                     && x.DailyFlow > 0 && x.WeeklyFlow > 0
                     && (!s.Resistance.HasValue || s.Resistance.Value >= s.Price * 1.015m),
                // سيطرة المشترين: سيطرة شموع حديثة + تدفق يومي وأسبوعي موجب + السعر فوق مستوى الاختراق وفوق الافتتاح
                7 => s.CandleDirection == 1 && s.CandleAge >= 0 && s.CandleAge <= 3
                     && x.DailyFlow > 0 && x.WeeklyFlow > 0
                     && s.BreakoutLevel.HasValue && s.Price >= s.BreakoutLevel.Value
                     && s.Stop.HasValue && s.Entry.HasValue
                     && s.Price > s.Open,
                _ => true
            };
        }

        /// <summary>
        /// Rebuilds the grid from records on every filter, search or strategy change and after each
        /// reload. Unless show-all is checked, only verified stocks scoring 55 or more are listed.
        /// The summary cards are counted over all records, not just the filtered rows.
        /// </summary>
        private void ApplyView(string? restore = null)
        {
            if (IsDisposed || grid.IsDisposed) return;
            restore ??= SelectedSymbol();
            // The search is trimmed and matched case-insensitively as a substring of either the
            // symbol or the name. Text made only of spaces disables the search filter.
            StockInfo[] rows = records.Values.Where(s => (showAll.Checked || (s.Valid && s.Score >= 55)) && (strategy.SelectedIndex == 0 || MatchesStrategy(s)) && (string.IsNullOrWhiteSpace(search.Text) || s.Symbol.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase) || s.Name.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(s => strategy.SelectedIndex == 7 && s.TradeState.StartsWith("اختراق مؤكد")) // سيطرة المشترين: المتحقق في المقدمة
                .ThenByDescending(s => s.Valid)
                .ThenByDescending(s => s.Score).ThenBy(s => s.Symbol).ToArray();
            DataTable table = new(); table.Columns.Add("الرمز"); table.Columns.Add("الشركة"); table.Columns.Add("آخر سعر", typeof(decimal)); table.Columns.Add("التغير من الافتتاح %", typeof(decimal)); table.Columns.Add("التقييم", typeof(int)); table.Columns.Add("التصنيف"); table.Columns.Add("نصيحة المصدر"); table.Columns.Add("تدفق يومي تقديري", typeof(decimal));
            table.Columns.Add("إشارة الشموع"); table.Columns.Add("عمر الإشارة"); table.Columns.Add("السيولة التقديرية"); table.Columns.Add("حجم/متوسط 20", typeof(decimal)); table.Columns.Add("حالة الدخول"); table.Columns.Add("الاختراق", typeof(decimal)); table.Columns.Add("الدخول", typeof(decimal)); table.Columns.Add("الوقف", typeof(decimal)); table.Columns.Add("هدف 1.5R", typeof(decimal)); table.Columns.Add("الدعم", typeof(decimal)); table.Columns.Add("المقاومة", typeof(decimal)); table.Columns.Add("جلسة السعر");
            // Missing values are stored as DBNull so the typed decimal and int columns stay empty
            // instead of showing 0. Unverified stocks therefore show no score.
            foreach (StockInfo s in rows) table.Rows.Add(s.Symbol, s.Name, s.Price, s.Open > 0 ? Math.Round((s.Price / s.Open - 1) * 100, 2) : DBNull.Value, s.Valid ? s.Score : DBNull.Value, s.State, s.Advice, s.Analysis != null ? s.Analysis.DailyFlow : DBNull.Value, s.CandleText, s.CandleAge >= 0 ? s.CandleAge.ToString() : "—", s.LiquidityState, s.VolumeRatio.HasValue ? Math.Round(s.VolumeRatio.Value, 2) : DBNull.Value, s.TradeState, s.BreakoutLevel.HasValue ? s.BreakoutLevel.Value : DBNull.Value, s.Entry.HasValue ? s.Entry.Value : DBNull.Value, s.Stop.HasValue ? s.Stop.Value : DBNull.Value, s.Target1.HasValue ? s.Target1.Value : DBNull.Value, s.Support.HasValue ? s.Support.Value : DBNull.Value, s.Resistance.HasValue ? s.Resistance.Value : DBNull.Value, s.Session?.ToString("yyyy-MM-dd") ?? "—");
            // Columns are regenerated on each rebind, and the flag keeps the selection events
            // raised by the swap from redrawing the panel with a half-bound grid.
            applyingView = true;
            try { grid.DataSource = null; binding.DataSource = table; grid.DataSource = binding; } // في Mono لا تُربط الأعمدة إلا عند تعيين مصدر الجدول
            finally { applyingView = false; }
            // Widths and formats must be reapplied here because rebinding recreates the columns.
            // The change column shows an explicit sign, for example +1.25 or -0.40, while the
            // other decimals use two-decimal grouping.
            foreach (DataGridViewColumn c in grid.Columns) { c.SortMode = DataGridViewColumnSortMode.Automatic; c.Width = c.Name switch { "الشركة" => 170, "التصنيف" => 145, "نصيحة المصدر" => 125, "جلسة السعر" => 110, "تدفق يومي تقديري" => 145, "إشارة الشموع" => 220, "السيولة التقديرية" => 185, "حالة الدخول" => 220, _ => 105 }; if (c.ValueType == typeof(decimal)) c.DefaultCellStyle.Format = c.Name == "التغير من الافتتاح %" ? "+0.00;-0.00;0.00" : "N2"; }
            totalCard.Text = records.Count.ToString("N0"); candidatesCard.Text = records.Values.Count(s => s.Valid && s.Score >= 75).ToString("N0"); waitingCard.Text = records.Values.Count(s => s.Valid && s.Score >= 55 && s.Score < 75).ToString("N0"); missingCard.Text = records.Values.Count(s => !s.Valid).ToString("N0");
            // Re-selects the previously selected symbol if it is still listed, otherwise the first
            // row.
            DataGridViewRow? match = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Convert.ToString(r.Cells["الرمز"].Value) == restore); if (match != null) grid.CurrentCell = match.Cells["الرمز"]; else if (grid.Rows.Count > 0) grid.CurrentCell = grid.Rows[0].Cells["الرمز"]; else { selectedTitle.Text = "لا توجد نتائج للشروط الحالية"; summary.Text = ""; details.Text = ""; reasons.Text = ""; }
            // Clearing the cached symbol forces the next call to redraw the panel, even when the
            // selected symbol did not change.
            lastDetailSymbol = null;
            UpdateSelected();
        }
        private string? SelectedSymbol() => grid.CurrentRow?.Cells["الرمز"]?.Value?.ToString();
        private static string Val(decimal? v, string format = "N2") => v.HasValue ? v.Value.ToString(format) : "—";
        /// <summary>
        /// Fits every card to the stack's client width minus padding and a 25 px allowance, but
        /// never narrower than 240 px. For example, a 410 px client area with 8 px of horizontal
        /// padding gives 377 px cards.
        /// </summary>
        private void ResizeDetailCards()
        {
            int width = Math.Max(240, detailStack.ClientSize.Width - detailStack.Padding.Horizontal - 25);
            foreach (Control c in detailStack.Controls) c.Width = width;
        }
        /// <summary>
        /// Creates cards lazily up to the requested index, then fills the card at that slot. Each
        /// property is assigned only when it differs, so cards that did not change are left as they
        /// are on each refresh.
        /// </summary>
        private void SetDetailCard(int index, string title, string body, Color accent, int height = 104)
        {
            while (detailCards.Count <= index)
            {
                TableLayoutPanel card = new() { ColumnCount = 1, RowCount = 2, Width = Math.Max(240, detailStack.ClientSize.Width - 30), Height = height, BackColor = Color.FromArgb(22, 37, 54), Margin = new Padding(2, 4, 2, 5), Padding = new Padding(10, 7, 10, 7), RightToLeft = RightToLeft.Yes };
                card.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
                card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                Label t = new() { Dock = DockStyle.Fill, Font = new Font("Tahoma", 11, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight };
                Label b = new() { Dock = DockStyle.Fill, ForeColor = ink, Font = new Font("Tahoma", 10.5f, FontStyle.Bold), TextAlign = ContentAlignment.TopRight, RightToLeft = RightToLeft.Yes };
                card.Controls.Add(t, 0, 0); card.Controls.Add(b, 0, 1);
                detailStack.Controls.Add(card);
                detailCards.Add((card, t, b));
            }
            (TableLayoutPanel panel, Label title_, Label body_) = detailCards[index];
            if (title_.Text != title) title_.Text = title;
            if (title_.ForeColor != accent) title_.ForeColor = accent;
            if (body_.Text != body) body_.Text = body;
            if (panel.Height != height) panel.Height = height;
            if (!panel.Visible) panel.Visible = true;
        }
        /// <summary>
        /// Redraws the side panel for the current row unless the symbol and the exact record
        /// instance are unchanged. Layout is suspended while the cards are filled. The finally
        /// block always hides the unused pooled cards, including on the early return for no
        /// selection, where only the prompt card remains.
        /// </summary>
        private void UpdateSelected()
        {
            string? symbol = SelectedSymbol();
            if (symbol == lastDetailSymbol && records.TryGetValue(symbol ?? "", out StockInfo? cached) && cached == lastDetailStock)
                return;
            lastDetailSymbol = symbol;
            lastDetailStock = symbol != null && records.TryGetValue(symbol, out StockInfo? selectedStock) ? selectedStock : null;
            detailStack.SuspendLayout();
            int index = 0;
            try
            {
                if (symbol == null || !records.TryGetValue(symbol, out StockInfo? s))
                {
            SetDetailCard(index++, "اختر سهمًا", "اختر أحد الأسهم من الجدول لعرض لوحة القرار.", muted, 104);
            return;
        }
                Result? x = s.Analysis;
                Color scoreColor = !s.Valid ? red : s.Score >= 75 ? green : s.Score >= 55 ? amber : red;
                // Percent change from the open. For example, open 10 and price 10.25 give +2.50%.
                // It stays null when the open is not positive.
                decimal? open = s.Open > 0 ? (s.Price - s.Open) / s.Open * 100 : null;
                string openText = open.HasValue ? open.Value.ToString("+0.00;-0.00;0.00") + "%" : "—";
                SetDetailCard(index++, $"{s.Name} | {s.Symbol}     ★ {s.Score}/100", s.State + "   •   " + (s.Valid ? "بيانات مطابقة للجلسة" : "بيانات غير موثقة"), scoreColor, 78);
                // When open is null, both lifted comparisons are false, and the card falls back to
                // amber.
                SetDetailCard(index++, "السعر وحركة الجلسة", $"السعر  {s.Price:N2} ر.س    {openText} من الافتتاح\n" + $"الافتتاح {s.Open:N2}    الأعلى {s.High:N2}    الأدنى {s.Low:N2}", open > 0 ? green : open < 0 ? red : amber, 105);
                SetDetailCard(index++, "◎ المستويات الرئيسية", $"الدعم الشهري: {Val(s.Support)}    |    المقاومة: {Val(s.Resistance)}\n" + $"الاختراق: {Val(s.BreakoutLevel)}    |    وقف الخسارة: {Val(s.Stop)}\n" + $"الدخول: {Val(s.Entry)}    |    هدف 1.5R: {Val(s.Target1)}", Color.FromArgb(115, 192, 255), 130);
                SetDetailCard(index++, "▥ السيولة والنشاط (تقديري)", $"التدفق اليومي: {Val(x?.DailyFlow, "N0")} ر.س\n" + $"الأسبوعي: {Val(x?.WeeklyFlow, "N0")} ر.س    |    حجم/متوسط20: {Val(s.VolumeRatio)}\n" + $"الحالة: {s.LiquidityState}", x?.DailyFlow > 0 ? green : amber, 126);
                SetDetailCard(index++, "⌁ المؤشرات الفنية", $"RSI  {Val(x?.Rsi14)}     |     MACD  {Val(x?.Macd)}\n" + $"إشارة MACD  {Val(x?.MacdSignal)}\n" + $"EMA20  {Val(x?.Ema20)}    EMA50  {Val(x?.Ema50)}\n" + $"EMA200  {Val(x?.Ema200)}    |    K/D  {Val(x?.StochK)} / {Val(x?.StochD)}", Color.FromArgb(115, 192, 255), 148);
                SetDetailCard(index++, "◈ سيطرة الشموع والاختراق", s.CandleText + "\n" + $"عمر الإشارة: {(s.CandleAge < 0 ? "غير متاح" : s.CandleAge.ToString())} جلسة    |    {s.TradeState}\n" + (s.Session.HasValue ? "جلسة السعر: " + s.Session.Value.ToString("yyyy-MM-dd") : "جلسة السعر غير متاحة"), s.CandleSignal == 1 ? green : s.CandleSignal == -1 ? red : amber, 125);
                // Splits the stored reasons into lines and separates them by the check-mark
                // prefix. Each card is capped at seven lines, although Evaluate already keeps at
                // most six passes and five failures.
                string[] allLines = (s.Reasons ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                string positiveCard = string.Join("\n", allLines.Where(x => x.TrimStart().StartsWith("✓")).Take(7));
                string negativeCard = string.Join("\n", allLines.Where(x => !x.TrimStart().StartsWith("✓")).Take(7));
                // Card height grows by 25 px per line with a minimum of 86. For example, four
                // reasons give 42 + 100 = 142.
                SetDetailCard(index++, "✓ أسباب الترشيح", string.IsNullOrWhiteSpace(positiveCard) ? "لا توجد شروط إيجابية موثقة" : positiveCard, green, Math.Max(86, 42 + positiveCard.Split('\n').Length * 25));
                // An empty negative list still splits into one element, so the minimum here is
                // effectively 115. For example, three warnings give 85 + 72 = 157.
                SetDetailCard(index++, "⚠ ملاحظات وتحذيرات", (string.IsNullOrWhiteSpace(negativeCard) ? "" : negativeCard + "\n") + s.Warning + "\nنصيحة المصدر: " + s.Advice + " | درجة التوافق ليست احتمال ربح.", amber, Math.Max(115, 85 + negativeCard.Split('\n').Length * 24));
            }
            finally
            {
                for (int i = index; i < detailCards.Count; i++) detailCards[i].Panel.Visible = false;
                detailStack.ResumeLayout(true);
            }
        }
        /// <summary>
        /// Does nothing without a selected symbol. The tool window is shown non-modal and owned by
        /// this form, and any exception from creating or showing it is reported in a message box.
        /// </summary>
        private void OpenSelected(Func<string, Form> factory)
        {
            string? symbol = SelectedSymbol();
            if (string.IsNullOrWhiteSpace(symbol)) return;
            try { Form f = factory(symbol); f.StartPosition = FormStartPosition.CenterParent; f.Show(this); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "تعذر فتح الأداة"); }
        }

        /// <summary>
        /// Only the designer components container is released here. The timer, the token source and
        /// the binding source are disposed by the Disposed handler set up in the constructor.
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
            Text = "AlModarebForm";
        }
    }
}
