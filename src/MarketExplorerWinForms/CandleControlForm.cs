/*
 * Evaluate applies the candle-control rule on its own. It rejects malformed or unordered candles,
 * then walks them oldest to newest, keeping the high of the latest falling candle and the low of
 * the latest rising one. Control flips whenever a close crosses the opposite level. The window
 * itself does not call Evaluate: it loads ready results from api/candle-control/results into a
 * DataTable, and ApplyView filters and sorts that table's DefaultView for the grid.
 */
using System.Data;
using System.Globalization;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms
{
    /// <summary>
    /// سيطرة الشموع: يتحول السوق إلى سيطرة المشترين حين تغلق شمعة فوق قمة آخر شمعة هابطة،
    /// وإلى سيطرة البائعين حين تغلق شمعة تحت قاع آخر شمعة صاعدة. تعرض النافذة نتائج الفحص لكل الأسهم.
    /// </summary>
    public sealed class CandleControlForm : Form
    {
        public sealed class Candle
        {
            public DateTime Date;
            public decimal Open, High, Low, Close;
            public bool Provisional;
        }

        public sealed class ScanRow
        {
            public int Signal;          // 1/-1: انتقلت السيطرة على آخر شمعة، 0: لا انتقال عليها
            public int Direction;       // السيطرة القائمة: 1 المشترون، -1 البائعون، 0 لا سيطرة بعد
            public int? Age;            // عدد الجلسات منذ انتقال السيطرة
            public DateTime? SignalDate;
            public string SignalText = "لا توجد إشارة";
            public decimal? BearHigh;       // قمة آخر شمعة هابطة (مستوى الاختراق القادم)
            public decimal? BrokenBearHigh; // القمة الهابطة التي كُسرت فبدأت سيطرة المشترين
            public decimal? BullLow;        // قاع آخر شمعة صاعدة (الدعم/الوقف)
        }

        /// <summary>يقرأ الشموع بالترتيب ويعيد حالة السيطرة عند آخر شمعة؛ يرفض الشموع غير الصالحة.</summary>
        public static ScanRow Evaluate(List<Candle> candles)
        {
            // Null or fewer than three candles throws before any scanning.
            if (candles == null || candles.Count < 3) throw new ArgumentException("يلزم ثلاث شموع على الأقل.");
            for (int i = 0; i < candles.Count; i++)
            {
                Candle c = candles[i];
                // Open and Low must be positive, and High and Low must bracket both Open and
                // Close; since Close is then at least Low, a positive Close follows. Example: Open
                // 10, Close 11, High 10.8 fails because High is below Close.
                if (c.Open <= 0 || c.Low <= 0 || c.High < Math.Max(c.Open, c.Close) || c.Low > Math.Min(c.Open, c.Close))
                    throw new ArgumentException($"شمعة غير صالحة بتاريخ {c.Date:yyyy-MM-dd}.");
                // Dates must rise strictly, so a repeated date is rejected as well as a reversed
                // one.
                if (i > 0 && c.Date <= candles[i - 1].Date) throw new ArgumentException("الشموع غير مرتبة زمنيًا.");
            }
            ScanRow row = new();
            int signalIndex = -1;
            // Each candle is first tested against the levels left by earlier candles and only then
            // sets its own level, so a candle never breaks the level it creates. Example: a
            // falling candle O 9.5, C 9, H 10 sets BearHigh 10. The next candle closing at 10.5
            // flips control to buyers at its index, and being a rising candle it then sets BullLow
            // to its low.
            for (int i = 0; i < candles.Count; i++)
            {
                Candle c = candles[i];
                // The Direction checks stop a repeated signal while control is unchanged, so
                // signalIndex keeps the first crossing of the current run. When one close breaks
                // both levels at once, the buyers' test wins because of the else.
                if (row.Direction != 1 && row.BearHigh.HasValue && c.Close > row.BearHigh)
                {
                    row.Direction = 1; row.BrokenBearHigh = row.BearHigh; signalIndex = i;
                }
                else if (row.Direction != -1 && row.BullLow.HasValue && c.Close < row.BullLow)
                {
                    row.Direction = -1; row.BrokenBearHigh = null; signalIndex = i;
                }
                // A candle with Close equal to Open updates neither level.
                if (c.Close < c.Open) row.BearHigh = c.High;
                else if (c.Close > c.Open) row.BullLow = c.Low;
            }
            // Without any crossing the row keeps Direction 0, Signal 0 and the default text,
            // though BearHigh and BullLow may still be set.
            if (signalIndex < 0) return row;
            // Age counts the candles after the crossing, and Signal is non-zero only when the
            // crossing is the last candle. Example: 10 candles with the crossing at index 7 give
            // Age 2, Signal 0 and a text ending in "منذ 2 جلسة".
            row.Age = candles.Count - 1 - signalIndex;
            row.SignalDate = candles[signalIndex].Date;
            row.Signal = row.Age == 0 ? row.Direction : 0;
            row.SignalText = (row.Direction == 1 ? "سيطرة المشترين: إغلاق فوق قمة آخر شمعة هابطة" : "سيطرة البائعين: إغلاق تحت قاع آخر شمعة صاعدة")
                + (row.Age == 0 ? " (جديدة)" : $" منذ {row.Age} جلسة");
            return row;
        }

        private readonly DataGridView grid = new();
        private readonly CheckBox includeLive = new() { Text = "تضمين شمعة الجلسة الحالية", Checked = true, AutoSize = true, Dock = DockStyle.Right };
        private readonly CheckBox buyersOnly = new() { Text = "سيطرة المشترين فقط", AutoSize = true, Dock = DockStyle.Right };
        private readonly TextBox search = new() { Width = 200, Dock = DockStyle.Right };
        private readonly Button refresh = new() { Text = "⟳ تحديث", Width = 90, Dock = DockStyle.Right };
        private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleRight };
        /// <summary>
        /// Replaced on every load; it starts with no columns, so ApplyView does nothing until the
        /// first load succeeds.
        /// </summary>
        private DataTable results = new();

        public CandleControlForm()
        {
            Text = "🕯 سيطرة الشموع";
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1250, 720);
            Font = new Font("Tahoma", 10);
            search.PlaceholderText = "ابحث بالرمز أو الاسم";

            Panel top = new() { Dock = DockStyle.Top, Height = 38, Padding = new Padding(6) };
            top.Controls.AddRange(new Control[] { search, buyersOnly, includeLive, refresh });
            grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.CellFormatting += (_, e) =>
            {
                // Colours only the Direction column: green for positive, red for negative, and the
                // default back colour for zero or a null value.
                if (e.RowIndex < 0 || grid.Columns[e.ColumnIndex].Name != "Direction") return;
                int d = Convert.ToInt32(e.Value ?? 0);
                e.CellStyle.BackColor = d > 0 ? Color.FromArgb(215, 245, 225) : d < 0 ? Color.FromArgb(255, 225, 225) : grid.DefaultCellStyle.BackColor;
            };
            ContextMenuStrip menu = new() { RightToLeft = RightToLeft.Yes };
            menu.Items.Add("🧠 المحلل الذكي", null, (_, _) => OpenSelected(id => new StockVisualAnalysisForm(id)));
            menu.Items.Add("📈 مراقب المضاربة", null, (_, _) => OpenSelected(id => new Speculation_Monitor(id)));
            menu.Items.Add("🔢 المحلل الرقمي", null, (_, _) => OpenSelected(id => new DigitalStockAnalysisForm(id)));
            grid.ContextMenuStrip = menu;
            Controls.Add(grid);
            Controls.Add(top);
            Controls.Add(status);

            // The include-live option changes the query, so it reloads from the server; the
            // buyers-only box and the search box only refilter the table already loaded.
            refresh.Click += async (_, _) => await LoadResultsAsync();
            includeLive.CheckedChanged += async (_, _) => await LoadResultsAsync();
            buyersOnly.CheckedChanged += (_, _) => ApplyView();
            search.TextChanged += (_, _) => ApplyView();
            Shown += async (_, _) => await LoadResultsAsync();
        }

        private async Task LoadResultsAsync()
        {
            refresh.Enabled = false;
            status.Text = "جارٍ فحص سيطرة الشموع...";
            try
            {
                results = await MarketDataApi.ReadTableAsync("api/candle-control/results?includeLive=" + (includeLive.Checked ? "true" : "false"));
                ApplyView();
                status.Text = $"آخر فحص: {DateTime.Now:HH:mm:ss} | {results.Rows.Count} سهم | الوقف قاع آخر شمعة صاعدة، والأهداف مضاعفات المخاطرة";
            }
            catch (Exception ex) when (ex is HttpRequestException or UnauthorizedAccessException or TimeoutException or FormatException or System.Text.Json.JsonException)
            {
                // Only the exception types in the filter become a status message; the finally
                // touches the button only while the form still exists.
                status.Text = "❌ تعذر تحميل النتائج: " + ex.Message;
            }
            finally { if (!IsDisposed) refresh.Enabled = true; }
        }

        private void ApplyView()
        {
            if (results.Columns.Count == 0) return;
            // Escapes the search text for a DataView LIKE filter: [, ], % and * are wrapped in
            // brackets so they match literally, and single quotes are doubled. Example: a%b
            // becomes a[%]b.
            string text = System.Text.RegularExpressions.Regex.Replace(search.Text.Trim(), @"[\[\]%*]", "[$0]").Replace("'", "''");
            List<string> filters = new();
            if (buyersOnly.Checked) filters.Add("Direction = 1");
            if (text.Length > 0) filters.Add($"(Symbol LIKE '%{text}%' OR Name LIKE '%{text}%')");
            results.DefaultView.RowFilter = string.Join(" AND ", filters);
            // Rows with the higher Signal value come first; among equal signals, the smaller Age
            // comes first.
            results.DefaultView.Sort = "Signal DESC, Age ASC";
            grid.DataSource = results.DefaultView;
            // Each entry is a column name and an Arabic header split at ':'; columns the server
            // did not return are skipped.
            string[] headers = { "Symbol:الرمز", "Name:الاسم", "Close:الإغلاق", "Signal:إشارة اليوم", "Direction:السيطرة", "SignalText:الحالة", "LastSignalDate:تاريخ الإشارة", "Age:عمر الإشارة", "EntryPrice:الدخول", "StopPrice:الوقف", "Target1:الهدف 1", "Target2:الهدف 2", "Target3:الهدف 3", "PlanState:حالة الخطة" };
            foreach (string h in headers)
            {
                string[] p = h.Split(':');
                if (grid.Columns.Contains(p[0])) grid.Columns[p[0]].HeaderText = p[1];
            }
        }

        private void OpenSelected(Func<string, Form> factory)
        {
            // Takes the Symbol cell of the current row; with no current row or an empty symbol
            // nothing opens.
            string? symbol = Convert.ToString(grid.CurrentRow?.Cells["Symbol"].Value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(symbol)) return;
            Form f = factory(symbol!);
            f.StartPosition = FormStartPosition.CenterScreen;
            f.Show(this);
        }
    }
}
