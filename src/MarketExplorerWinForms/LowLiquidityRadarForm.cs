/*
 * Builds a bottom-and-liquidity radar grid for a set of market symbols. RefreshAsync loads quote,
 * history and session data for each symbol, four at a time, through LoadAsync into Snapshot
 * objects, and keeps them in the snapshots list. Bind then derives the weekly, monthly and 52-week
 * lows, distances, flow changes and a status for each snapshot, and rebuilds the grid's DataTable.
 * FormatCell, PaintRange and StyleColumnGroups style the regenerated columns, and ApplyTheme
 * switches between the dark and light palettes. A 30-second timer, the busy flag and the closing
 * token control when refreshes run and stop.
 */
using System.Data;
namespace MarketExplorerWinForms
{
    public class LowLiquidityRadarForm : Form
    {
        /// <summary>
        /// Null means no list was passed, and each refresh then reads the symbol list from the
        /// history endpoint. Blank entries, duplicates and "9999" are dropped here, just as in
        /// RefreshAsync.
        /// </summary>
        readonly string[]? suppliedSymbols;
        public LowLiquidityRadarForm() : this(null) { }
        /// <summary>
        /// A RadarGrid instance, so double buffering is on for the custom-painted position column.
        /// </summary>
        readonly DataGridView grid = new RadarGrid();
        readonly TextBox search = new() { Width = 150 };
        readonly ComboBox filter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
        readonly NumericUpDown proximity = new()
        {
            Minimum = 0.1M,
            Maximum = 20,
            DecimalPlaces = 1,
            Increment = 0.5M,
            Value = 2,
            Width = 65
        };
        readonly Button refresh = new() { Text = "تحديث", AutoSize = true }, theme = new() { Text = "فاتح / غامق", AutoSize = true };
        readonly Label status = new() { Dock = DockStyle.Bottom, Height = 38, TextAlign = ContentAlignment.MiddleRight };
        /// <summary>
        /// Starts only after the first refresh in Shown, and then calls RefreshAsync every 30
        /// seconds. The busy flag makes a tick that arrives during a running refresh return at
        /// once.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new() { Interval = 30_000 };
        /// <summary>
        /// Cancelled on FormClosing and in Dispose. Loads, Bind and RefreshAsync all check it so
        /// that no work touches controls after close.
        /// </summary>
        readonly CancellationTokenSource closing = new();
        /// <summary>
        /// Replaced as a whole, never changed in place. Bind reads it, and RefreshAsync swaps in
        /// the new list only after every batch has finished, except on the first load.
        /// </summary>
        List<Snapshot> snapshots = [];
        /// <summary>
        /// loadErrorShown keeps the warning dialog to once per form lifetime.
        /// </summary>
        bool busy, dark = true, loadErrorShown;

        public LowLiquidityRadarForm(IEnumerable<string>? symbols)
        {
            suppliedSymbols = symbols?.Where(s => !string.IsNullOrWhiteSpace(s) && s != "9999").Distinct().ToArray();
            Text = "راصد القيعان والسيولة"; Width = 1550; Height = 800; RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            Font = new Font("Tahoma", 10, FontStyle.Bold);
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 80,
                AutoScroll = true,
                Padding = new Padding(8),
                RightToLeft = RightToLeft.Yes
            };
            filter.Items.AddRange(["الكل", "قريب من القاع", "سيولة تتحسن", "ارتداد محتمل", "ارتداد مؤكد بالشروط", "كسر قاع"]); filter.SelectedIndex = 0;
            panel.Controls.AddRange([new Label { Text = "الرمز / الاسم", AutoSize = true }, search, filter, new Label { Text = "قرب القاع %", AutoSize = true }, proximity, refresh, theme]);
            grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false;
            grid.MultiSelect = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.RowHeadersVisible = false; grid.RowTemplate.Height = 46; grid.EnableHeadersVisualStyles = false; grid.BorderStyle = BorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 64; grid.AllowUserToResizeRows = false; grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.DefaultCellStyle.Padding = new Padding(5, 0, 5, 0); grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True; grid.CellFormatting += FormatCell;
            Controls.Add(grid); Controls.Add(panel); Controls.Add(status);
            // Any change to the search text, filter or proximity rebinds from the cached snapshots
            // without calling the API again.
            search.TextChanged += (_, _) => Bind(); filter.SelectedIndexChanged += (_, _) => Bind(); proximity.ValueChanged += (_, _) => Bind();
            refresh.Click += async (_, _) => await RefreshAsync(); timer.Tick += async (_, _) => await RefreshAsync(); theme.Click += (_, _) => { dark = !dark; ApplyTheme(); };
            grid.CellPainting += PaintRange;
            // Double-clicking a data row opens the analysis form for that row's symbol. Header
            // clicks give RowIndex -1 and are ignored.
            grid.CellDoubleClick += (_, e) =>
           {
               if (e.RowIndex < 0)
                   return;
               string c = Convert.ToString(grid.Rows[e.RowIndex].Cells["الرمز"].Value)!;
               new StockVisualAnalysisForm(c).Show(this);
           };
            // Bind runs first so the grid has its columns before any data arrives. The timer
            // starts only after the first refresh completes, and not if the form was disposed
            // while it waited.
            Shown += async (_, _) => { Bind(); await RefreshAsync(); if (!IsDisposed) timer.Start(); };
            FormClosing += (_, _) => { timer.Stop(); closing.Cancel(); };
            ApplyTheme();
        }

        /// <summary>
        /// Resets every theme colour from the dark flag. StyleColumnGroups is called again because
        /// per-column header styles override the grid-wide header style set here.
        /// </summary>
        void ApplyTheme()
        {
            BackColor = dark ? Color.FromArgb(23, 29, 39) : Color.FromArgb(241, 245, 250); ForeColor = dark ? Color.FromArgb(232, 239, 248) : Color.FromArgb(30, 44, 64);
            grid.BackgroundColor = BackColor; grid.GridColor = dark ? Color.FromArgb(43, 55, 72) : Color.FromArgb(220, 228, 239);
            grid.DefaultCellStyle.BackColor = dark ? Color.FromArgb(28, 36, 48) : Color.White; grid.DefaultCellStyle.ForeColor = ForeColor;
            grid.AlternatingRowsDefaultCellStyle.BackColor = dark ? Color.FromArgb(33, 43, 57) : Color.FromArgb(243, 247, 252);
            grid.DefaultCellStyle.SelectionBackColor = dark ? Color.FromArgb(49, 78, 111) : Color.FromArgb(208, 226, 248); grid.DefaultCellStyle.SelectionForeColor = ForeColor;
            grid.ColumnHeadersDefaultCellStyle.BackColor = dark ? Color.FromArgb(39, 56, 79) : Color.FromArgb(221, 232, 247);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = ForeColor; grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = grid.ColumnHeadersDefaultCellStyle.BackColor;
            status.BackColor = BackColor; status.ForeColor = ForeColor;
            // Only FlowLayoutPanel children are restyled, which covers the toolbar with its
            // labels, inputs and buttons.
            foreach (Control parent in Controls) if (parent is FlowLayoutPanel bar)
                {
                    bar.BackColor = BackColor; bar.ForeColor = ForeColor;
                    foreach (Control c in bar.Controls)
                    { c.ForeColor = ForeColor; c.BackColor = dark ? Color.FromArgb(39, 50, 66) : Color.White; if (c is Button b) { b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = grid.GridColor; b.Height = 32; } }
                }
            StyleColumnGroups(); grid.Invalidate();
        }

        /// <summary>
        /// Colours headers by group and sets their two-line captions. It does nothing until columns
        /// exist, and must run after every Bind because rebinding regenerates the columns.
        /// </summary>
        void StyleColumnGroups()
        {
            if (grid.Columns.Count == 0) return;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                string name = column.Name;
                var headerColor = dark ? Color.FromArgb(39, 56, 79) : Color.FromArgb(221, 232, 247);
                // The checks run in order and each match overwrites the last, so the later groups
                // win. For example, the weekly-flow column contains the weekly word but also
                // starts with the flow prefix, so it gets the flow colour.
                if (name.Contains("5 جلسات") || name.Contains("أسبوعي") || name == "تاريخ القاع الأسبوعي")
                    headerColor = dark ? Color.FromArgb(32, 65, 77) : Color.FromArgb(216, 237, 241);
                if (name.Contains("21 جلسة") || name.Contains("شهري") || name == "تاريخ القاع الشهري")
                    headerColor = dark ? Color.FromArgb(58, 49, 83) : Color.FromArgb(235, 226, 247);
                if (name.Contains("52 أسبوع") || name == "بعد سنوي %")
                    headerColor = dark ? Color.FromArgb(67, 58, 39) : Color.FromArgb(245, 236, 215);
                if (name.StartsWith("تدفق") || name == "تغير التدفق اليومي" || name == "السيولة")
                    headerColor = dark ? Color.FromArgb(30, 66, 57) : Color.FromArgb(216, 238, 228);
                column.HeaderCell.Style.BackColor = headerColor;
                column.HeaderCell.Style.SelectionBackColor = headerColor;
                column.HeaderCell.Style.ForeColor = ForeColor;
                column.HeaderCell.Style.Padding = new Padding(3, 5, 3, 5);
                // A 3-pixel divider after these columns marks the visual boundary between column
                // groups.
                column.DividerWidth = name is "الحالة" or "تاريخ القاع الأسبوعي"
                    or "تاريخ القاع الشهري" or "تغطية 52 أسبوع" or "السيولة" ? 3 : 0;
            }
            // Only HeaderText changes; Name stays the same, so lookups by name in Bind and
            // FormatCell still work. The newlines show because header WrapMode is set to True.
            var labels = new Dictionary<string, string>
            {
                ["التغير %"] = "التغير\n%",
                ["الموقع %"] = "الموقع في نطاق 52 أسبوع\n%",
                ["أدنى 5 جلسات"] = "القاع الأسبوعي\n5 جلسات",
                ["بعد أسبوعي %"] = "البعد عن القاع\nالأسبوعي %",
                ["تاريخ القاع الأسبوعي"] = "تاريخ القاع\nالأسبوعي",
                ["أدنى 21 جلسة"] = "القاع الشهري\n21 جلسة",
                ["بعد شهري %"] = "البعد عن القاع\nالشهري %",
                ["تاريخ القاع الشهري"] = "تاريخ القاع\nالشهري",
                ["أدنى 52 أسبوع"] = "الأدنى\n52 أسبوع",
                ["أعلى 52 أسبوع"] = "الأعلى\n52 أسبوع",
                ["بعد سنوي %"] = "البعد عن قاع\n52 أسبوع %",
                ["تغطية 52 أسبوع"] = "تغطية البيانات\n52 أسبوع",
                ["تدفق يومي"] = "السيولة اليومية\nريال",
                ["تدفق أسبوعي"] = "السيولة الأسبوعية\nريال",
                ["تدفق شهري"] = "السيولة الشهرية\nريال",
                ["تغير التدفق اليومي"] = "تحسن السيولة اليومية\nمقارنة بالسابق",
                ["تأكيد فوق"] = "تأكيد الارتداد\nفوق السعر"
            };
            foreach (var label in labels)
                if (grid.Columns.Contains(label.Key))
                    grid.Columns[label.Key].HeaderText = label.Value;
        }
        /// <summary>
        /// Colours cells by column name while they format. Rising values in the change and flow
        /// columns turn green and falling ones red. Distance columns are coloured against the
        /// proximity threshold, and the status and liquidity text columns get both a background and
        /// a foreground colour.
        /// </summary>
        void FormatCell(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string name = grid.Columns[e.ColumnIndex].Name;
            var green = dark ? Color.FromArgb(108, 224, 178) : Color.FromArgb(16, 124, 83);
            var red = dark ? Color.FromArgb(255, 145, 157) : Color.FromArgb(190, 48, 67);
            var amber = dark ? Color.FromArgb(244, 204, 122) : Color.FromArgb(148, 100, 12);
            if (name == "السعر")
            {
                e.CellStyle.BackColor = dark ? Color.FromArgb(36, 53, 74) : Color.FromArgb(230, 239, 252);
                e.CellStyle.ForeColor = dark ? Color.FromArgb(162, 205, 255) : Color.FromArgb(25, 78, 145);
                e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
            }
            // Only typed decimal values reach this branch. Null cells arrive as DBNull and keep
            // the default colours.
            if (e.Value is decimal value)
            {
                if (name.StartsWith("تدفق") || name == "تغير التدفق اليومي" || name == "التغير %")
                {
                    e.CellStyle.ForeColor = value > 0 ? green : value < 0 ? red : ForeColor;
                    e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
                }
                if (name.StartsWith("بعد "))
                {
                    // With proximity 2: a distance of 1.5 is green, 4 is amber and 7 keeps the
                    // default colour. If proximity is above 5, amber is never reached, because
                    // green is tested first.
                    e.CellStyle.ForeColor = value <= proximity.Value ? green : value <= 5 ? amber : ForeColor;
                    e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
                }
            }
            if (name is "الحالة" or "السيولة")
            {
                string text = Convert.ToString(e.Value)!;
                // A cell counts as good when its text contains the bounce word or equals the
                // improving label, and as bad only on the broken-bottom status. Everything else,
                // including the initial-improvement and watch statuses, falls to amber.
                bool good = text.Contains("ارتداد") || text == "تتحسن"; bool bad = text == "كسر قاع";
                e.CellStyle.ForeColor = good ? green : (bad ? red : amber);
                e.CellStyle.BackColor = dark ? (good ? Color.FromArgb(26, 65, 55) : bad ? Color.FromArgb(73, 36, 47) : Color.FromArgb(61, 53, 36))
                : (good ? Color.FromArgb(225, 245, 235) : bad ? Color.FromArgb(255, 232, 236) : Color.FromArgb(255, 246, 222));
                e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
            }
            if (name == "تغطية 52 أسبوع" && Convert.ToString(e.Value)!.StartsWith("جزئية")) e.CellStyle.ForeColor = amber;
        }
        /// <summary>
        /// Returns null when the column is missing, the value is DBNull, or the text does not parse
        /// under invariant culture with NumberStyles.Any. Callers therefore treat absent and
        /// malformed numbers the same way.
        /// </summary>
        static decimal? Number(DataRow r, string key) => !r.Table.Columns.Contains(key) || r.IsNull(key) ? null : decimal.TryParse(Convert.ToString(r[key], System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
        /// <summary>
        /// Tries the keys in order and returns the first column that exists with a non-null value,
        /// or an empty string if none does.
        /// </summary>
        static string Value(DataRow r, params string[] keys) => keys.Where(k => r.Table.Columns.Contains(k) && !r.IsNull(k))
            .Select(k => Convert.ToString(r[k], System.Globalization.CultureInfo.InvariantCulture)).FirstOrDefault() ?? "";
        /// <summary>
        /// Builds one symbol's snapshot from three API reads: quote, history and session. A missing
        /// session date, too few history columns, an invalid last price or a missing session candle
        /// each throws InvalidOperationException, which RefreshAsync records as that symbol's
        /// error.
        /// </summary>
        async Task<Snapshot> LoadAsync(string code, CancellationToken ct)
        {
            using var quote = await MarketExplorerWinForms.Services.MarketDataApi.ReadTableAsync($"api/visual/quote?symbol={Uri.EscapeDataString(code)}", ct);
            if (quote.Rows.Count == 0) throw new InvalidOperationException("لا توجد أسعار: " + code);
            var q = quote.Rows[0];
            using var history = await MarketExplorerWinForms.Services.MarketDataApi.ReadTableAsync($"api/visual/history?symbol={Uri.EscapeDataString(code)}", ct);
            using var dates = await MarketExplorerWinForms.Services.MarketDataApi.ReadTableAsync($"api/visual/session?symbol={Uri.EscapeDataString(code)}", ct);
            if (dates.Rows.Count == 0 || !dates.Columns.Contains("SessionDate") || dates.Rows[0].IsNull("SessionDate"))
                throw new InvalidOperationException("جلسة السعر غير مؤكدة: " + code);
            var session = Convert.ToDateTime(dates.Rows[0]["SessionDate"]).Date;
            var candles = new List<MarketHistoricalAnalysisEngine.Candle>();
            // History columns are read by position: date, open, high, low, close, volume. Rows
            // with any of these six null are skipped.
            if (history.Columns.Count < 6) throw new InvalidOperationException("أعمدة التاريخ غير مكتملة");
            foreach (DataRow r in history.Rows)
            {
                if (Enumerable.Range(0, 6).Any(i => r.IsNull(i))) continue;
                var c = new MarketHistoricalAnalysisEngine.Candle
                {
                    Date = Convert.ToDateTime(r[0]).Date,
                    Open = Convert.ToDecimal(r[1]),
                    High = Convert.ToDecimal(r[2]),
                    Low = Convert.ToDecimal(r[3]),
                    Close = Convert.ToDecimal(r[4]),
                    Volume = Convert.ToDecimal(r[5])
                };
                // Only candles up to the session date with a positive low, high at or above low,
                // and positive close are kept. Later code divides by these lows and closes.
                if (c.Date <= session && c.Low > 0 && c.High >= c.Low && c.Close > 0) candles.Add(c);
            }
            // Duplicate dates keep the last row in the order the history arrived, and the list is
            // then sorted by date.
            candles = [.. candles.GroupBy(c => c.Date).Select(g => g.Last()).OrderBy(c => c.Date)];
            var o = Number(q, "OPEN_Price"); var h = Number(q, "HIGH"); var l = Number(q, "LOW"); var price = Number(q, "LAST"); var v = Number(q, "VOLUME");
            if (price is null or <= 0) throw new InvalidOperationException("السعر غير صالح: " + code);
            MarketHistoricalAnalysisEngine.Candle? live = null;
            // A live candle is built only when all quote fields are present and consistent.
            // Otherwise Calculate gets null for it.
            if (o.HasValue && h.HasValue && l.HasValue && v.HasValue && l > 0 && h >= l)
                live = new MarketHistoricalAnalysisEngine.Candle { Date = session, Open = o.Value, High = h.Value, Low = l.Value, Close = price.Value, Volume = v.Value };
            var a = await Task.Run(() => MarketHistoricalAnalysisEngine.Calculate(candles, live), ct);
            // The previous flow is the daily flow computed only from candles before the session
            // with no live candle. Bind compares today's flow against it.
            var previous = candles.Where(c => c.Date < session).ToList();
            decimal? previousFlow = null;
            if (previous.Count > 0) previousFlow = (await Task.Run(() => MarketHistoricalAnalysisEngine.Calculate(previous, null), ct)).DailyFlow;
            // The engine's returned candles replace the local list. A symbol without a candle for
            // the session date is rejected, so every Snapshot has at least one candle.
            candles = [.. a.Candles.OrderBy(c => c.Date)]; if (!candles.Any(c => c.Date == session)) throw new InvalidOperationException("شمعة الجلسة ناقصة: " + code);
            return new Snapshot
            {
                Code = code,
                Name = Value(q, "Name", "NAME", "CompanyName", "Company", "الشركة", "اسم الشركة"),
                Price = price.Value,
                Session = session,
                Candles = [.. candles.OrderBy(c => c.Date)],
                Day = a.DailyFlow,
                Week = a.WeeklyFlow,
                Month = a.MonthlyFlow,
                PreviousFlow = previousFlow
            };
        }
        /// <summary>
        /// Refreshes all symbols. It does nothing if a refresh is running or the form is closing.
        /// Errors go to the status bar, and the dialog appears only when nothing has ever loaded.
        /// </summary>
        async Task RefreshAsync()
        {
            // The guard and the set of busy happen before the first await on the UI thread, so a
            // timer tick and a button click cannot both start a refresh.
            if (busy || IsDisposed || closing.IsCancellationRequested) return; busy = true; refresh.Enabled = false; status.Text = "جار قراءة السوق…";
            try
            {
                string[]? codes = suppliedSymbols;
                if (codes is null)
                {
                    var (_, table) = await MarketExplorerWinForms.Services.MarketDataApi.ReadHistoryAsync();
                    using var universe = table;
                    // Uses the first known symbol-column name present in the history table, and
                    // throws if none matches.
                    var key = new[] { "Symbol", "symbol", "Code", "StockCode", "ID", "📌 الرمز", "الرمز" }.FirstOrDefault(universe.Columns.Contains)
                        ?? throw new InvalidOperationException("مرر رموز السوق إلى منشئ الفورم؛ استجابة history لا تحتوي عمود رمز معروفًا.");
                    codes = universe.AsEnumerable().Select(r => Convert.ToString(r[key])!).Where(c => !string.IsNullOrWhiteSpace(c) && c != "9999").Distinct().ToArray();
                }
                if (codes.Length == 0) throw new InvalidOperationException("لا توجد رموز؛ افتح الراصد من شاشة السوق بعد تحميلها.");
                var firstLoad = snapshots.Count == 0;
                var next = new List<Snapshot>(); var errors = new List<string>();
                // Runs batches of four concurrently with Task.WhenAll, one batch after another.
                // With 10 codes the batches are 4, 4 and 2, and the progress shows 4/10, 8/10 and
                // 10/10 because of Math.Min.
                for (int i = 0; i < codes.Length; i += 4)
                {
                    closing.Token.ThrowIfCancellationRequested();
                    var batch = codes.Skip(i).Take(4).Select(async code =>
                    { try { return (await LoadAsync(code, closing.Token), ""); } catch (OperationCanceledException) when (closing.IsCancellationRequested) { throw; } catch (Exception ex) { return (null!, code + ": " + ex.Message); } });
                    foreach (var (item, error) in await Task.WhenAll(batch))
                        if (item is not null) next.Add(item); else errors.Add(error);
                    if (closing.IsCancellationRequested) break;
                    // On the first load the grid fills batch by batch. Later refreshes keep
                    // showing the old snapshots until the loop finishes.
                    if (firstLoad && next.Count > 0) { snapshots = [.. next]; Bind(); }
                    status.Text = $"قراءة {Math.Min(i + 4, codes.Length)} / {codes.Length} • نجح {next.Count} • تعذر {errors.Count}";
                    if (errors.Count > 0)
                        status.Text += " • " + errors[0];
                }
                // If every symbol failed, the first error is rethrown so the catch block reports
                // it. A partial success is kept and its errors are only listed.
                if (next.Count == 0 && errors.Count > 0) throw new InvalidOperationException(errors[0]);
                snapshots = next; Bind();
                // The displayed time is UTC shifted forward three hours.
                status.Text = $"آخر تحديث {DateTime.UtcNow.AddHours(3):HH:mm:ss} • {next.Count} سهم • تعذر {errors.Count} • السيولة تقديرية • دبل كلك للمحلل الذكي";
                // Tag keeps the full newline-joined error list, while the text shows only the
                // first error.
                status.Tag = string.Join(Environment.NewLine, errors);
                if (errors.Count > 0) status.Text += " • " + errors[0];
            }
            catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
            catch (Exception ex)
            {
                if (!closing.IsCancellationRequested)
                {
                    status.Text = "تعذر التحديث: " + ex.Message;
                    // The warning dialog appears at most once, and only while there is no data on
                    // screen at all.
                    if (!loadErrorShown && snapshots.Count == 0)
                    {
                        loadErrorShown = true;
                        MessageBox.Show(this, ex.Message, "تعذر تحميل راصد القيعان", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            finally { busy = false; if (!IsDisposed && !closing.IsCancellationRequested) refresh.Enabled = true; }
        }


        /// <summary>
        /// Percentage of price above a low; for example, price 102 against low 100 gives (1.02 - 1)
        /// * 100 = 2.
        /// </summary>
        static decimal Distance(decimal price, decimal low) => (price / low - 1) * 100;
        /// <summary>
        /// Rebuilds the grid's table from snapshots using the current search, filter and proximity.
        /// It restores selection, scroll position and sort, because replacing DataSource resets
        /// them.
        /// </summary>
        void Bind()
        {
            if (IsDisposed || closing.IsCancellationRequested) return;
            var currentCode = grid.CurrentRow is null ? "" : Convert.ToString(grid.CurrentRow.Cells["الرمز"].Value);
            var scrollRow = grid.FirstDisplayedScrollingRowIndex;
            var sortedColumn = grid.SortedColumn?.Name;
            var sortDirection = grid.SortOrder;
            // Decimal and DateTime columns are typed so that FormatCell's decimal checks, the
            // numeric formats and correct sorting apply. The five text columns are plain strings.
            var t = new DataTable();
            foreach (var col in new[] { "الرمز", "الشركة", "الحالة", "السيولة", "تغطية 52 أسبوع" }) t.Columns.Add(col);
            foreach (var col in new[] { "السعر", "التغير %", "أدنى 5 جلسات", "بعد أسبوعي %", "أدنى 21 جلسة", "بعد شهري %", "أدنى 52 أسبوع", "أعلى 52 أسبوع", "الموقع %", "بعد سنوي %",
                "تدفق يومي", "تدفق أسبوعي", "تدفق شهري", "تغير التدفق اليومي", "تأكيد فوق" }) t.Columns.Add(col, typeof(decimal));
            foreach (var col in new[] { "جلسة السعر", "تاريخ القاع الأسبوعي", "تاريخ القاع الشهري" }) t.Columns.Add(col, typeof(DateTime));
            foreach (var s in snapshots)
            {
                var candles = s.Candles;
                // The search matches case-insensitively on the symbol and name joined by a space.
                // An empty search matches everything.
                if (!(s.Code + " " + s.Name).Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                // Safe without an empty check, because LoadAsync only produces snapshots that
                // contain the session candle.
                var last = candles.Last();
                var before = candles.Where(x => x.Date < s.Session).ToList();
                // TakeLast returns fewer candles when history is short. The Count checks below
                // then keep short windows out of candidacy and leave those cells null.
                var w = candles.TakeLast(5).ToList();
                var m = candles.TakeLast(21).ToList();
                // The year window covers candles dated strictly after the session minus 364 days.
                var year = candles.Where(x => x.Date > s.Session.AddDays(-364)).ToList();
                decimal wl = w.Min(x => x.Low);
                decimal ml = m.Min(x => x.Low);
                decimal yl = year.Min(x => x.Low);
                decimal yh = year.Max(x => x.High);
                decimal distance = Distance(s.Price, wl);
                decimal mdistance = Distance(s.Price, ml);
                // With proximity 2, price 102 and a full five-session low of 100, the distance is
                // 2, so the row is a candidate. It also qualifies through the 21-session low
                // alone.
                bool cand = (w.Count >= 5 && distance <= proximity.Value) || (m.Count >= 21 && mdistance <= proximity.Value);
                // A lifted comparison: it is false when either value is null, so a missing
                // previous flow never counts as improving.
                bool flow = s.Day > s.PreviousFlow;
                // down3 holds when the session low is at or above the previous session's low.
                // down5 holds when the session low breaks below the lowest low of the five
                // sessions before it.
                bool down3 = before.Count > 0 && last.Low >= before[^1].Low;
                bool down5 = before.Count >= 5 && last.Low < before.TakeLast(5).Min(x => x.Low);
                // A bounce also needs positive daily flow and a price above the previous session's
                // high. A confirmed bounce further needs the price above the highest high of the
                // prior five sessions and positive weekly flow.
                bool bounce = flow && down3 && s.Day > 0 && before.Count > 0 && s.Price > before[^1].High;
                decimal? resistance = before.Count < 5 ? null : before.TakeLast(5).Max(x => x.High);
                bool confirmed = bounce && resistance.HasValue && s.Price > resistance && s.Week > 0;
                // The status takes the first true case in this priority: broken bottom, confirmed
                // bounce, bounce, initial improvement, near bottom, and otherwise watch.
                string st = down5 ? "كسر قاع" : confirmed ? "ارتداد مؤكد بالشروط" : bounce ? "ارتداد محتمل" : flow && down3 ? "تحسن أولي" : cand ? "قريب من القاع" : "متابعة";
                // Filter indexes: 1 means candidate, 2 flow improving, 3 status exactly bounce (so
                // confirmed rows are excluded), 4 confirmed, 5 broken bottom, and 0 passes
                // everything. Each && pair binds before the ||.
                if (filter.SelectedIndex == 1 && !cand || filter.SelectedIndex == 2 && !flow || filter.SelectedIndex == 3 && st != "ارتداد محتمل" || filter.SelectedIndex == 4 && st != "ارتداد مؤكد بالشروط" || filter.SelectedIndex == 5 && !down5) continue;
                var row = t.NewRow();
                row["الرمز"] = s.Code; row["الشركة"] = s.Name; row["السعر"] = s.Price; row["الحالة"] = st;
                // The third label, meaning incomplete, marks snapshots that have no previous flow
                // to compare against.
                row["السيولة"] = flow ? "تتحسن" : s.PreviousFlow.HasValue ? "لم تتحسن" : "غير مكتملة";
                row["جلسة السعر"] = s.Session;
                // The change percent is measured against the previous session's close, and it
                // stays null on a symbol's first session.
                if (before.Count > 0) row["التغير %"] = Distance(s.Price, before[^1].Close);
                if (w.Count >= 5) { row["أدنى 5 جلسات"] = wl; row["بعد أسبوعي %"] = distance; row["تاريخ القاع الأسبوعي"] = w.Last(x => x.Low == wl).Date; }
                if (m.Count >= 21) { row["أدنى 21 جلسة"] = ml; row["بعد شهري %"] = mdistance; row["تاريخ القاع الشهري"] = m.Last(x => x.Low == ml).Date; }
                row["أدنى 52 أسبوع"] = yl; row["أعلى 52 أسبوع"] = yh; row["بعد سنوي %"] = Distance(s.Price, yl);
                // Position within the 52-week range: price 110 with low 100 and high 150 gives 10
                // / 50 * 100 = 20. It stays null when high equals low, to avoid dividing by zero.
                if (yh > yl) row["الموقع %"] = (s.Price - yl) / (yh - yl) * 100;
                // Coverage is full only when the earliest candle reaches back to the window
                // cutoff. Otherwise the cell shows the partial label with the session count, and
                // FormatCell colours it amber.
                row["تغطية 52 أسبوع"] = candles.First().Date <= s.Session.AddDays(-364) ? "متاحة*" : "جزئية: " + year.Count + " جلسة";
                row["تدفق يومي"] = (object?)s.Day ?? DBNull.Value; row["تدفق أسبوعي"] = (object?)s.Week ?? DBNull.Value; row["تدفق شهري"] = (object?)s.Month ?? DBNull.Value;
                // The lifted subtraction is null when either flow is missing, and then stores
                // DBNull.
                row["تغير التدفق اليومي"] = (object?)(s.Day - s.PreviousFlow) ?? DBNull.Value;
                row["تأكيد فوق"] = (object?)resistance ?? DBNull.Value; t.Rows.Add(row);
            }
            // The old table is disposed only after the grid has switched to the new one.
            var old = grid.DataSource as DataTable; grid.DataSource = t; old?.Dispose();

            string[] order = ["الرمز", "الشركة", "السعر", "التغير %", "الموقع %", "الحالة", "أدنى 5 جلسات", "بعد أسبوعي %", "تاريخ القاع الأسبوعي", "أدنى 21 جلسة", "بعد شهري %", "تاريخ القاع الشهري",
                "أدنى 52 أسبوع", "أعلى 52 أسبوع", "بعد سنوي %", "تغطية 52 أسبوع", "تدفق يومي", "تدفق أسبوعي", "تدفق شهري", "تغير التدفق اليومي", "السيولة", "تأكيد فوق", "جلسة السعر"];
            for (int i = 0; i < order.Length; i++)
            {
                var c = grid.Columns[order[i]]; c.DisplayIndex = i; c.Width = 125; c.MinimumWidth = 75; c.DefaultCellStyle.NullValue = "—";
                if (c.ValueType == typeof(decimal)) c.DefaultCellStyle.Format = "N2";
                // This overrides the N2 format for percent columns. Its positive;negative;zero
                // sections add the percent sign to every value.
                if (c.Name.Contains("%")) c.DefaultCellStyle.Format = "0.00' %';-0.00' %';0.00' %'";
                // Flow columns use the thousands format, a distinct minus character in the
                // negative section, and a bare 0 for zero.
                if (c.Name.StartsWith("تدفق") || c.Name == "تغير التدفق اليومي") { c.Width = 150; c.DefaultCellStyle.Format = "#,##0.##;−#,##0.##;0"; c.ToolTipText = "تدفق نقدي تقديري بالريال — مطابق لمحرك المحلل الذكي"; }
                if (c.ValueType == typeof(DateTime)) { c.DefaultCellStyle.Format = "yyyy-MM-dd"; c.Width = 125; }
                if (c.Name.StartsWith("بعد ")) c.ToolTipText = "نسبة ارتفاع السعر الحالي عن القاع؛ كلما اقتربت من صفر كان أقرب إلى القاع";
            }
            grid.Columns["الرمز"].Width = 78; grid.Columns["الشركة"].Width = 165; grid.Columns["الشركة"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; grid.Columns["الحالة"].Width = 180; grid.Columns["السيولة"].Width = 125;
            grid.Columns["الموقع %"].Width = 150;
            grid.Columns["الموقع %"].ToolTipText = "0% عند القاع و100% عند القمة خلال نافذة 52 أسبوعًا المتاحة";
            grid.Columns["تغطية 52 أسبوع"].Width = 155; grid.Columns["السعر"].Width = 105; grid.Columns["التغير %"].Width = 100;
            StyleColumnGroups(); grid.Columns["الرمز"].Frozen = true; grid.Columns["الشركة"].Frozen = true;
            // A column that was never sorted leaves sortedColumn null and skips this step. Any
            // non-descending order is reapplied as ascending.
            if (sortedColumn is not null && grid.Columns.Contains(sortedColumn))
                grid.Sort(grid.Columns[sortedColumn], sortDirection == SortOrder.Descending
                    ? System.ComponentModel.ListSortDirection.Descending
                    : System.ComponentModel.ListSortDirection.Ascending);
            // Reselects the row whose symbol matches the previous current row. If that symbol is
            // filtered out, nothing is reselected.
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (Convert.ToString(row.Cells["الرمز"].Value) == currentCode)
                {
                    row.Selected = true;
                    grid.CurrentCell = row.Cells["الرمز"];
                }
            }
            // The old scroll index is reused only while it is still in range for the new row
            // count.
            if (scrollRow >= 0 && scrollRow < grid.Rows.Count) grid.FirstDisplayedScrollingRowIndex = scrollRow;
        }
        /// <summary>
        /// Draws the 52-week position as a marker on a horizontal track with the value underneath.
        /// Null values fall through to normal painting and show the em-dash NullValue.
        /// </summary>
        void PaintRange(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || grid.Columns[e.ColumnIndex].Name != "الموقع %" ||
                e.Value is not decimal value) return;
            e.PaintBackground(e.ClipBounds, true);
            var bar = new Rectangle(e.CellBounds.X + 12, e.CellBounds.Y + 11,
                Math.Max(1, e.CellBounds.Width - 24), 7);
            using (var back = new SolidBrush(dark ? Color.FromArgb(70, 83, 102) : Color.FromArgb(214, 224, 237)))
                e.Graphics.FillRectangle(back, bar);
            decimal clamped = Math.Clamp(value, 0, 100);
            // The marker is measured from the right edge, so 0% is at the right and 100% at the
            // left to match the right-to-left layout. With a 100-pixel track and a value of 25, x
            // is Right - 25.
            int x = bar.Right - (int)((double)clamped / 100 * bar.Width);
            // Unclamped values of 20 or less are green, 80 or more coral, and anything between is
            // blue.
            var color = value <= 20
                ? (dark ? Color.MediumAquamarine : Color.SeaGreen)
                : value >= 80 ? Color.Coral : Color.DodgerBlue;
            using (var pen = new Pen(color, 4))
                e.Graphics.DrawLine(pen, x, bar.Top - 3, x, bar.Bottom + 3);
            bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
            TextRenderer.DrawText(e.Graphics, value.ToString("N1") + "%", e.CellStyle.Font,
                new Rectangle(e.CellBounds.X, e.CellBounds.Y + 24, e.CellBounds.Width, 19),
                selected ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor,
                TextFormatFlags.HorizontalCenter);
            // Only the border is painted back after the custom content. Setting Handled stops the
            // grid from drawing the default text over the bar.
            e.Paint(e.ClipBounds, DataGridViewPaintParts.Border);
            e.Handled = true;
        }
        /// <summary>
        /// Cancelling here as well as in FormClosing stops loads still in flight, and disposes the
        /// last bound table.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { closing.Cancel(); timer.Dispose(); (grid.DataSource as DataTable)?.Dispose(); } base.Dispose(disposing); }

        /// <summary>
        /// DoubleBuffered is protected on DataGridView, so it can only be set from a subclass like
        /// this one.
        /// </summary>
        sealed class RadarGrid : DataGridView
        {
            public RadarGrid() => DoubleBuffered = true;
        }
        /// <summary>
        /// One symbol's loaded state, with candles sorted by date and ending at or before Session.
        /// A null flow means the engine gave no value, or for PreviousFlow, that there were no
        /// earlier candles.
        /// </summary>
        sealed class Snapshot
        {
            public string Code = "", Name = ""; public decimal Price; public DateTime Session; public List<MarketHistoricalAnalysisEngine.Candle> Candles = [];
            public decimal? Day, Week, Month, PreviousFlow;
        }
    }
}
