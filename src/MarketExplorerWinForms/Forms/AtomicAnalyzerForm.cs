/*
 * Builds a scan screen for daily stock rows: it loads the latest price row of every ID whose last
 * price is above 0.1, pulls each ID's recent history from the same connection, and computes
 * indicators, candle, Fibonacci and chart-pattern text, entry, stop, target, RR and a priority
 * score locally. RunScanAsync drives each scan, both when the form is first shown and when the
 * scan button is pressed. It loads the rows, optionally runs ApplyAdvancedFilters, optionally
 * keeps only IsIdealRow rows, and applies the search box. It then binds the result through _bs,
 * and afterwards orders, colors and sorts the grid. _cts lets the stop button cancel a scan,
 * _isRunning blocks overlapping scans, and ExportCsv writes whatever table _bs currently holds.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms
{
    /// <summary>
    /// Each scan builds one DataTable. The grid is bound to it only through _bs, so ExportCsv can
    /// read back exactly the table left after filtering and search.
    /// </summary>
    public class AtomicAnalyzerForm : Form
    {
        // أعمدة/فلاتر
        private NumericUpDown nudRsiMax, nudWillMax, nudVolLookback, nudMinPosDays, nudHistBars;
        // فلاتر إضافية
        private NumericUpDown nudVolMultiplier, nudMinVolume, nudMaxPrice, nudMinPrice;
        /// <summary>
        /// Only ApplyAdvancedFilters reads these four boxes, so they have no effect while
        /// chkShowAll is checked.
        /// </summary>
        private CheckBox chkVolumeSpike, chkBreakout, chkConsolidation, chkEarnings;
        // واجهة
        private DataGridView dgv;
        private TextBox txtSearch;
        private Button btnScan, btnExport, btnStop, btnSettings;
        private Label lblStatus;
        private CheckBox chkShowAll;
        private CheckBox chkIdeal;

        // تحميل/إلغاء
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set at the start of RunScanAsync and cleared in its finally block. A second call while
        /// it is true returns at once, so the Shown event and repeated clicks cannot start
        /// overlapping scans.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Flips to true after the first DefineColumnsOrder call and is never reset, so later scans
        /// skip that method even though their columns are regenerated.
        /// </summary>
        private bool _columnsDefinedOnce;

        // إعدادات متقدمة
        private AdvancedSettingsForm _settingsForm;

        /// <summary>
        /// RunScanAsync sets this source's DataSource to the final view table, and ExportCsv casts
        /// it back to a DataTable.
        /// </summary>
        private readonly BindingSource _bs = new();

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The first scan is started from Shown rather than here, so the window handle already
        /// exists; SafeUI silently drops UI updates before that.
        /// </summary>
        public AtomicAnalyzerForm()
        {
            BuildUI();
            Shown += async (_, __) => await RunScanAsync();
        }

        /// <summary>
        /// Lays out a maximized right-to-left form: a panel with the results grid filling it and a
        /// wrapping control bar docked on top. Numeric inputs are created through
        /// MakeNum/MakeNumDecimal and wrapped by AddLabeled.
        /// </summary>
        private void BuildUI()
        {
            Text = "🚀 الدخول المبكر قبل الانطلاقة - Atomic Analyzer Pro";
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Font = new Font("Tahoma", 9F);
            BackColor = Color.WhiteSmoke;

            // جدول النتائج - حجز مساحة للشريط العلوي
            var mainPanel = new Panel { Dock = DockStyle.Fill, BackColor = SystemColors.Control };
            Controls.Add(mainPanel);

            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                DataSource = _bs,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
                BackgroundColor = Color.White,
                RowHeadersVisible = false,
                AutoGenerateColumns = true
            };
            dgv.CellFormatting += Dgv_CellFormatting;
            dgv.CellDoubleClick += Dgv_CellDoubleClick;
            // The grid is added before the top bar on purpose. The bar, added last, is docked
            // first, so the fill-docked grid only gets the space left below it.
            mainPanel.Controls.Add(dgv);

            // شريط تحكم أعلى - أكثر أمانًا للارتفاعات الكبيرة
            var top = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 120,
                Padding = new Padding(10),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoScroll = true,
                BackColor = SystemColors.Control
            };
            mainPanel.Controls.Add(top);

            // بحث
            txtSearch = new TextBox { Width = 220, PlaceholderText = "بحث بالرمز/الاسم..." };
            top.Controls.Add(txtSearch);

            // قيود افتراضية
            nudRsiMax = MakeNum(30, 5, 50);            // RSI <= 30
            nudWillMax = MakeNum(-85, -100, -50);      // Williams %R <= -85
            nudVolLookback = MakeNum(10, 5, 60);
            nudMinPosDays = MakeNum(1, 0, 10);
            // Passed as the TOP count of the per-ID history query. With the default 160, the MA200
            // column stays 0 because the 200-close average needs at least 200 bars.
            nudHistBars = MakeNum(160, 60, 500);       // ~6–10 أشهر

            AddLabeled(top, "أقصى RSI:", nudRsiMax);
            AddLabeled(top, "أقصى Williams%R:", nudWillMax);
            AddLabeled(top, "فترة السيولة:", nudVolLookback);
            AddLabeled(top, "أيام سيولة +:", nudMinPosDays);
            AddLabeled(top, "الشموع:", nudHistBars);
            
            // فلاتر إضافية
            nudVolMultiplier = MakeNum(2, 1, 10);           // مضاعف الحجم
            // Stored in thousands; ApplyAdvancedFilters multiplies it by 1000, so a value of 10
            // means 10,000 shares.
            nudMinVolume = MakeNum(100, 10, 10000);         // أقل حجم بالآلاف
            nudMaxPrice = MakeNumDecimal(100, 1, 100000);   // أقصى سعر
            nudMinPrice = MakeNumDecimal(1, 0.01m, 1000);   // أقل سعر
            
            AddLabeled(top, "مضاعف الحجم:", nudVolMultiplier);
            AddLabeled(top, "أقل حجم (K):", nudMinVolume);
            AddLabeled(top, "أقصى سعر:", nudMaxPrice);
            AddLabeled(top, "أقل سعر:", nudMinPrice);

            // فلاتر إضافية
            chkVolumeSpike = new CheckBox { Text = "صعود حجم", Checked = false, AutoSize = true };
            chkBreakout = new CheckBox { Text = "اختراق مقاومة", Checked = false, AutoSize = true };
            chkConsolidation = new CheckBox { Text = "تماسك فوق دعم", Checked = false, AutoSize = true };
            chkEarnings = new CheckBox { Text = "قرب أرباح", Checked = false, AutoSize = true };
            // When checked, IsIdealRow is applied after the other filters whether or not
            // chkShowAll is checked.
            chkIdeal = new CheckBox { Text = "فرص ارتداد مثالية فقط", AutoSize = true, Checked = false };
            top.Controls.Add(chkIdeal);

            top.Controls.Add(chkVolumeSpike);
            top.Controls.Add(chkBreakout);
            top.Controls.Add(chkConsolidation);
            top.Controls.Add(chkEarnings);

            // Checked by default, so the first scan bypasses ApplyAdvancedFilters entirely and
            // shows every loaded row.
            chkShowAll = new CheckBox { Text = "عرض الكل (تجاوز الفلاتر)", AutoSize = true, Checked = true };
            top.Controls.Add(chkShowAll);

            btnScan = new Button { Text = "🔎 فحص متقدم", AutoSize = true, BackColor = Color.LightGreen };
            btnScan.Click += async (_, __) => await RunScanAsync();
            top.Controls.Add(btnScan);

            btnStop = new Button { Text = "⛔ إيقاف", AutoSize = true, BackColor = Color.LightCoral };
            // Cancelling is seen by OpenAsync, by the Task.Run calls, and by
            // ThrowIfCancellationRequested in the per-row loops. It reaches RunScanAsync as
            // OperationCanceledException.
            btnStop.Click += (_, __) => _cts?.Cancel();
            top.Controls.Add(btnStop);

            btnExport = new Button { Text = "📤 تصدير CSV", AutoSize = true };
            btnExport.Click += (_, __) => ExportCsv();
            top.Controls.Add(btnExport);

            btnSettings = new Button { Text = "⚙\uFE0F إعدادات", AutoSize = true };
            btnSettings.Click += (_, __) => ShowSettings();
            top.Controls.Add(btnSettings);

            lblStatus = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(16, 8, 0, 0), Text = "جاهز." };
            top.Controls.Add(lblStatus);

            // تعيين القيم بعد التهيئة لتجنب التصفير بسبب نطاقات ضيّقة
            SetNumericSafely(nudMinVolume, 10);       // 10k
            // The final defaults are set here after construction: minimum volume 10 (10,000
            // units), maximum price 10,000 and minimum price 0.01. SetNumericSafely widens the
            // range first if a value falls outside it.
            SetNumericSafely(nudMaxPrice, 10000);     // 10,000
            SetNumericSafely(nudMinPrice, 0.01m);     // 0.01
        }

        // اختبار مرحلة الارتداد: RSI<=30، Williams%R<=-80، MACD فوق الإشارة أو هيستوجرام موجب
        private bool IsIdealRow(DataRow r)
        {
            // GetD returns NaN for a missing column or DBNull, and NaN fails every comparison
            // below. Rows skipped during loading, whose computed columns stay DBNull, can
            // therefore never be ideal.
            double rsi = GetD(r, "RSI");
            double wr = GetD(r, "Williams%R");
            double macd = GetD(r, "MACD");
            double sig = GetD(r, "Signal");
            double hist = GetD(r, "Histogram");
            double rr = GetD(r, "RR");
            double close = GetD(r, "الإغلاق");
            double ma20 = GetD(r, "MA20");
            double mult = GetD(r, "مضاعف الحجم");
            // DBNull converts to an empty string, so a row with no candle and no Fibonacci text
            // has hasSignal false. Any candle name counts, including Bearish Engulfing.
            string candle = r["شمعة"]?.ToString() ?? "";
            string fibo = r["اختبار فيبو"]?.ToString() ?? "";

            // شرط مثالي أساسي
            bool ok = rsi > 0 && rsi <= 30 &&
                      !double.IsNaN(wr) && wr <= -80 &&
                      (macd > sig || hist > 0) &&
                      (close > 0 && close > ma20) &&
                      rr >= 1.5;

            // شرط حجم مسارّي (اختياري لكن مرغوب)
            if (!double.IsNaN(mult) && mult > 0)
                ok = ok && mult >= 2.0;

            // إشعار العكس الشمعي أو اختبار فبوناتشي (واحد على الأقل)
            bool hasSignal = candle.Length > 0 || fibo.Length > 0;

            // Example: RSI 25, Williams -90, MACD 0.3 over signal 0.2, close 10 above MA20 9.5, RR
            // 2.5 and a candle name. With a volume multiple of 1.4 the row fails because 1.4 is
            // below 2.0; with a multiple of 0, from zero average volume, the volume rule is
            // skipped and the row passes.
            return ok && hasSignal;
        }

        /// <summary>
        /// Integer spinner. The start value is clamped first because assigning a NumericUpDown
        /// Value outside Minimum..Maximum throws ArgumentOutOfRangeException.
        /// </summary>
        private NumericUpDown MakeNum(int val, int min, int max)
        {
            var n = new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = 0,
                Increment = 1,
                Width = 90,
                TextAlign = HorizontalAlignment.Center
            };
            n.Value = Clamp(val, min, max);
            return n;
        }

        /// <summary>
        /// Same as MakeNum but with two decimal places and a 0.1 step, used for price limits.
        /// </summary>
        private NumericUpDown MakeNumDecimal(decimal val, decimal min, decimal max)
        {
            var n = new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = 2,
                Increment = 0.1M,
                Width = 90,
                TextAlign = HorizontalAlignment.Center
            };
            n.Value = Clamp(val, min, max);
            return n;
        }
        /// <summary>
        /// Example: Clamp(120, 5, 50) gives 50, and Clamp(-120, -100, -50) gives -100.
        /// </summary>
        private static int Clamp(int v, int mn, int mx) => v < mn ? mn : (v > mx ? mx : v);
        private static decimal Clamp(decimal v, decimal mn, decimal mx) => v < mn ? mn : (v > mx ? mx : v);

        /// <summary>
        /// Each label and control share a non-wrapping auto-sized panel, so a pair stays on one
        /// line when the top bar wraps its contents.
        /// </summary>
        private static void AddLabeled(Control parent, string label, Control ctrl)
        {
            var wrap = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, Margin = new Padding(10, 6, 0, 0) };
            var lbl = new Label { Text = label, AutoSize = true, Margin = new Padding(0, 6, 4, 0) };
            wrap.Controls.Add(lbl);
            wrap.Controls.Add(ctrl);
            parent.Controls.Add(wrap);
        }

        // This helper can be useful if you set NUD values after overriding Min/Max
        private static void SetNumericSafely(NumericUpDown nud, decimal value)
        {
            // The range is widened before Value is assigned, since assigning first would throw.
            // Example: 0.005 on a spinner with Minimum 0.01 lowers Minimum to 0.005 and then sets
            // it.
            if (value > nud.Maximum) nud.Maximum = value;
            if (value < nud.Minimum) nud.Minimum = value;
            nud.Value = value;
        }

        /// <summary>
        /// Creates a new settings form on each call and shows it modally over this form.
        /// </summary>
        private void ShowSettings()
        {
            _settingsForm = new AdvancedSettingsForm();
            _settingsForm.ShowDialog(this);
        }

        /// <summary>
        /// Runs a UI action on the UI thread and drops it when the handle does not exist yet. Off
        /// the UI thread it only queues the action with BeginInvoke and does not wait for it.
        /// </summary>
        private void SafeUI(Action a)
        {
            if (!IsHandleCreated) return;   // منع محاولة الوصول قبل إنشاء المقبض
            // RunScanAsync starts from UI events and awaits without ConfigureAwait(false), so its
            // continuations normally resume on the UI thread and these actions usually run inline.
            if (InvokeRequired) BeginInvoke(a);
            else a();
        }

        // ================== تحميل وتحليل (مع إلغاء) ==================
        private async Task RunScanAsync()
        {
            if (_isRunning) return;
            _isRunning = true;

            // A fresh token source is made for every scan, and the stop button cancels whichever
            // one is current.
            _cts = new CancellationTokenSource();

            // The old grid contents are cleared before loading, so stale rows are not shown while
            // the scan runs.
            SafeUI(() =>
            {
                lblStatus.Text = "جاري الفحص المتقدم...";
                btnScan.Enabled = false;

                dgv.AutoGenerateColumns = true;
                dgv.DataSource = null;
                dgv.Columns.Clear();
            });

            try
            {
                // Read on the UI thread before the first await and passed down, so the loader does
                // not touch the control.
                int histBars = (int)nudHistBars.Value;

                DataTable table = await LoadCandidatesAsync(histBars, _cts.Token);
                SafeUI(() => lblStatus.Text = $"تم التحميل: {table.Rows.Count} صف.");

                // فلترة + ترتيب (أو عرض الكل)
                DataTable view;
                // In show-all mode the view is the loaded table itself, unfiltered and in database
                // order. Ordering comes later from the grid sort.
                if (chkShowAll.Checked)
                {
                    view = table;
                }
                else
                {
                    // Filtering runs on the thread pool. The token both stops it from starting and
                    // is checked inside its row loop.
                    view = await Task.Run(() => ApplyAdvancedFilters(table, _cts.Token), _cts.Token);
                }

                // تطبيق فرص الارتداد المثالية إذا طُلب ومع حماية من null
                if (chkIdeal.Checked && view.Rows.Count > 0)
                {
                    // Where is lazy, so IsIdealRow runs once for Any and again for
                    // CopyToDataTable. CopyToDataTable throws on an empty sequence, which is why
                    // an empty result falls back to Clone, keeping the columns with no rows.
                    var ideal = view.AsEnumerable().Where(IsIdealRow);
                    view = ideal.Any() ? ideal.CopyToDataTable()
                                       : view.Clone();
                }

                // فلترة بالبحث السريع مع حماية من null
                string q = (txtSearch.Text ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(q))
                {
                    // Case-insensitive substring match on symbol or name. Rows skipped during
                    // loading keep DBNull in the symbol column, so they can only match by name.
                    var rows = view.AsEnumerable().Where(r =>
                        (r["الرمز"]?.ToString() ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        (r["الاسم"]?.ToString() ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
                    view = rows.Any() ? rows.CopyToDataTable()
                                      : view.Clone();
                }

                // اربط الجدول بعد اكتمال الفحص (لا نضع جدول نتائج افتراضي بعد ذلك)
                SafeUI(() =>
                {
                    // Detaching and clearing columns before rebinding makes AutoGenerateColumns
                    // build columns for the new table instead of keeping old ones.
                    dgv.AutoGenerateColumns = true;
                    dgv.DataSource = null;
                    dgv.Columns.Clear();
                    _bs.DataSource = view;
                    _bs.ResetBindings(false);
                    dgv.DataSource = _bs;

                    // حدّد أعمدة العرض وترتيبها وألوانها بعد اكتمال الربط مرة واحدة فقط
                    if (dgv.Columns.Count > 0)
                    {
                        // Column order and visibility are applied only once per form; later scans
                        // reuse the flag and skip DefineColumnsOrder.
                        if (!_columnsDefinedOnce)
                        {
                            DefineColumnsOrder();
                            _columnsDefinedOnce = true;
                        }
                        // Coloring runs after binding because it reads each row's DataBoundItem.
                        // The sort then orders the bound view by priority, or by RR if no priority
                        // column exists.
                        ColorRowsByPriority();
                        if (dgv.Columns.Contains("الأولوية"))
                            dgv.Sort(dgv.Columns["الأولوية"], System.ComponentModel.ListSortDirection.Descending);
                        else if (dgv.Columns.Contains("RR"))
                            dgv.Sort(dgv.Columns["RR"], System.ComponentModel.ListSortDirection.Descending);
                    }

                    // الحالة النهائية بعد تطبيق الفلاتر/الأعمدة
                    int visibleCols = dgv.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible);
                    // Reports rows shown against rows loaded, and visible columns against all
                    // columns.
                    lblStatus.Text = $"بعد العرض: {view.Rows.Count} صف (من {table.Rows.Count}). | أعمدة: {visibleCols}/{dgv.Columns.Count}";
                    dgv.Refresh();
                });
            }
            catch (OperationCanceledException)
            {
                // A cancelled scan leaves the grid empty, since it was cleared at the start.
                SafeUI(() => lblStatus.Text = "تم الإيقاف.");
            }
            catch (Exception ex)
            {
                SafeUI(() =>
                {
                    MessageBox.Show(this, ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    lblStatus.Text = "فشل الفحص.";
                });
            }
            finally
            {
                // Runs on every exit path, so a failed or cancelled scan never blocks the next
                // one.
                _isRunning = false;
                SafeUI(() => btnScan.Enabled = true);
            }
        }

        /// <summary>
        /// Fills one row per current-price record, adds computed columns, then walks the rows
        /// sequentially on a background thread. It issues one history query per ID over the same
        /// open connection and writes each row's indicators in place.
        /// </summary>
        private async Task<DataTable> LoadCandidatesAsync(int histBars, CancellationToken ct)
        {
            DataTable dt = new();
            await using var conn = MarketExplorer.Database.GetConnection();
            // The connection stays open for the whole method because LoadHistory reuses it inside
            // the loop.
            await conn.OpenAsync(ct);

            // قائمة الأسهم فقط (بدون حساب المؤشرات في SQL)
            using (var da = new SqlDataAdapter(@"
SET NOCOUNT ON;
SELECT
    DP.ID                                              AS [ID],
    COALESCE(DP.NAME, N'')                             AS [الاسم],
    CAST(ISNULL(DP.LAST,     0) AS decimal(18,4))      AS [الإغلاق],
    CAST(ISNULL(DP.CHG,      0) AS decimal(18,4))      AS [التغير%],
    CAST(ISNULL(DP.VOLUME,   0) AS decimal(18,4))      AS [الحجم],
    CAST(ISNULL(DP.TRADES,   0) AS decimal(18,4))      AS [الصفقات],
    CAST(ISNULL(DP.HIGH,     0) AS decimal(18,4))      AS [أعلى سعر],
    CAST(ISNULL(DP.LOW,      0) AS decimal(18,4))      AS [أقل سعر],
    CAST(ISNULL(DP.OPEN_Price,0) AS decimal(18,4))     AS [سعر الافتتاح]
FROM [manager-q].[dbo].[DailyPrice] DP WITH (READPAST)
WHERE DP.LAST > 0.1;", conn))
            {
                // Fill is synchronous, so it runs on the thread pool; the token only prevents it
                // from starting and does not abort a Fill already running. The query allows 90
                // seconds.
                da.SelectCommand.CommandTimeout = 90;
                await Task.Run(() => da.Fill(dt), ct);
            }

            // إضافة أعمدة نحسبها محليًا
            dt.Columns.Add("الرمز", typeof(string));
            // Computed columns are added after Fill, so they start as DBNull. Rows skipped below
            // keep DBNull, which GetD later reads as NaN.
            dt.Columns.Add("RSI", typeof(double));
            dt.Columns.Add("Williams%R", typeof(double));
            dt.Columns.Add("MACD", typeof(double));
            dt.Columns.Add("Signal", typeof(double));
            dt.Columns.Add("Histogram", typeof(double));
            dt.Columns.Add("MA20", typeof(double));
            dt.Columns.Add("MA50", typeof(double));
            dt.Columns.Add("MA200", typeof(double));
            dt.Columns.Add("شمعة", typeof(string));
            dt.Columns.Add("اختبار فيبو", typeof(string));
            dt.Columns.Add("نمط مخطط", typeof(string));
            dt.Columns.Add("سيولة يومية", typeof(double));
            dt.Columns.Add("متوسط السيولة", typeof(double));
            dt.Columns.Add("مضاعف الحجم", typeof(double));
            dt.Columns.Add("قوة الاتجاه", typeof(double));
            dt.Columns.Add("نقطة دخول", typeof(double));
            dt.Columns.Add("إيقاف الخسارة", typeof(double));
            dt.Columns.Add("الهدف", typeof(double));
            dt.Columns.Add("RR", typeof(double));
            dt.Columns.Add("الأولوية", typeof(int));

            // لكل سهم: اجلب التاريخ وقم بحساب المؤشرات محليًا
            await Task.Run(() =>
            {
            // Rows are processed one at a time, so the total time grows with the number of IDs
            // times one history round trip.
            foreach (DataRow row in dt.Rows)
            {
                // Checked once per row, so Stop takes effect between rows rather than inside a
                // history query.
                ct.ThrowIfCancellationRequested();

                var id = Convert.ToString(row["ID"]);
                if (string.IsNullOrWhiteSpace(id)) continue;

                var hist = LoadHistory(conn, id, histBars);
                // IDs with fewer than 30 history bars keep DBNull indicators and end up excluded
                // by the filters and the ideal test.
                if (hist.Rows.Count < 30) continue;

                // LoadHistory returns bars oldest first, so the last element of each list is the
                // latest bar.
                var closes = hist.AsEnumerable().Select(r => GetNum(r["CLOSE"])).ToList();
                var highs = hist.AsEnumerable().Select(r => GetNum(r["HIGH"])).ToList();
                var lows = hist.AsEnumerable().Select(r => GetNum(r["LOW"])).ToList();
                var volumes = hist.AsEnumerable().Select(r => GetNum(r["VOLUME"])).ToList();

                var rsi = Indicators.RSI(closes, 14);
                var wr = Indicators.WilliamsR(highs, lows, closes, 14);
                // Returns zeros when there are fewer than 35 closes, so IDs with 30 to 34 bars get
                // MACD, signal and histogram of 0.
                var (macd, signal, histogram) = ComputeMACDLast(closes);
                // Each average covers the last N closes and is 0 when fewer exist. With under 50
                // closes, MA50 is 0, so price and MA20 compare above it in the trend score and
                // filters.
                var ma20 = closes.Count >= 20 ? closes.Skip(closes.Count - 20).Average() : 0;
                var ma50 = closes.Count >= 50 ? closes.Skip(closes.Count - 50).Average() : 0;
                var ma200 = closes.Count >= 200 ? closes.Skip(closes.Count - 200).Average() : 0;

                // تحليل متقدم للشموع والفيبوناتشي
                var candle = DetectAdvancedReversalCandle(hist);
                var fibo = CheckAdvancedFiboBounce(highs, lows, closes);
                var pattern = DetectChartPattern(highs, lows, closes);

                // Today's volume comes from the current-price row, while the average spans every
                // fetched history bar. Example: 300,000 against an average of 150,000 gives a
                // multiple of 2.0; a zero average gives 0.
                var volToday = GetNum(row["الحجم"]);
                var avgVol = volumes.Count > 0 ? volumes.Average() : 0;
                var volMultCalc = (avgVol > 0) ? (volToday / avgVol) : 0;
                double trendStrength = CalculateTrendStrength(closes, ma20, ma50);

                var last = GetNum(row["الإغلاق"]);
                var atr = Indicators.ATR(highs, lows, closes, 14);
                // A missing or non-positive ATR falls back to 1% of the last price with a floor of
                // 0.01. Example: last 50 gives 0.5, while last 0.5 gives 0.01.
                if (double.IsNaN(atr) || atr <= 0) atr = Math.Max(0.01, last * 0.01);

                // حساب نقاط الدخول والوقف الذكية
                double entry = CalculateEntryPoint(highs, lows, closes, last);
                double stop = CalculateStopLoss(highs, lows, closes, last, atr);
                double target = CalculateTarget(entry, stop, atr);
                // Priority uses the raw RSI and Williams values. A NaN earns no points there, even
                // though the stored columns replace NaN with 0.
                int priority = CalculatePriority(rsi, wr, macd, histogram, volMultCalc, trendStrength);

                row["الرمز"] = id;
                row["RSI"] = double.IsNaN(rsi) ? 0 : rsi;
                row["Williams%R"] = double.IsNaN(wr) ? 0 : wr;
                row["MACD"] = macd;
                row["Signal"] = signal;
                row["Histogram"] = histogram;
                row["MA20"] = ma20;
                row["MA50"] = ma50;
                row["MA200"] = ma200;
                row["شمعة"] = candle;
                row["اختبار فيبو"] = fibo;
                row["نمط مخطط"] = pattern;
                row["سيولة يومية"] = volToday;
                row["متوسط السيولة"] = avgVol;
                row["مضاعف الحجم"] = volMultCalc;
                row["قوة الاتجاه"] = trendStrength;
                row["نقطة دخول"] = entry;
                row["إيقاف الخسارة"] = stop;
                row["الهدف"] = target;
                // Because CalculateTarget always adds 2.5 times the risk, RR is about 2.5 whenever
                // entry is above stop, and 0 otherwise. Example: entry 10.2, stop 9.5, target
                // 11.95, giving 1.75 / 0.7 = 2.5.
                row["RR"] = (entry > stop && target > entry) ? (target - entry) / (entry - stop) : 0;
                row["الأولوية"] = priority;
            }
            }, ct);

            return dt;
        }

        /// <summary>
        /// Returns the latest MACD line, signal and histogram for standard periods, using simple
        /// averages as seed values for the exponential averages.
        /// </summary>
        private static (double macd, double signal, double hist) ComputeMACDLast(IList<double> closes, int fast = 12, int slow = 26, int signalPeriod = 9)
        {
            if (closes == null || closes.Count < slow + signalPeriod)
                return (0, 0, 0);

            // Use a recent window for stability
            int win = Math.Min(closes.Count, Math.Max(slow + signalPeriod + 20, 60));
            // The window is min(count, 60), since slow plus signal plus 20 is 55. Example: 160
            // closes leave the last 60.
            var arr = closes.Skip(closes.Count - win).ToList();

            // The fast EMA is seeded from the first 12 values and the slow EMA from the first 26.
            // The loop starts at index 26, so both are updated from the same bar onward.
            double emaFast = arr.Take(fast).Average();
            double emaSlow = arr.Take(slow).Average();

            double kFast = 2.0 / (fast + 1);
            double kSlow = 2.0 / (slow + 1);

            // Holds one MACD value per bar from index 26, for example 34 values for a 60-bar
            // window.
            var macdSeries = new List<double>();
            for (int i = Math.Max(fast, slow); i < arr.Count; i++)
            {
                double price = arr[i];
                emaFast = ((price - emaFast) * kFast) + emaFast;
                emaSlow = ((price - emaSlow) * kSlow) + emaSlow;
                macdSeries.Add(emaFast - emaSlow);
            }

            double macd = macdSeries.Count > 0 ? macdSeries.Last() : 0.0;

            // Compute signal EMA over macdSeries
            if (macdSeries.Count == 0) return (0, 0, 0);
            double kSig = 2.0 / (signalPeriod + 1);
            // The signal EMA is seeded with the mean of the first nine MACD values, then smoothed
            // with k = 0.2 over the rest.
            double emaSig = macdSeries.Take(signalPeriod).Average();
            for (int i = signalPeriod; i < macdSeries.Count; i++)
                emaSig = ((macdSeries[i] - emaSig) * kSig) + emaSig;

            double signal = emaSig;
            double hist = macd - signal;

            return (macd, signal, hist);
        }

        /// <summary>
        /// Converts database values, mostly decimal(18,4), to double. null and DBNull become the
        /// default.
        /// </summary>
        private static double GetNum(object v, double def = 0)
            => (v == null || v == DBNull.Value) ? def : Convert.ToDouble(v);

        /// <summary>
        /// Takes the newest bars for one ID, then re-sorts them ascending by History_date so
        /// callers can treat the last index as the latest bar.
        /// </summary>
        private DataTable LoadHistory(SqlConnection conn, string id, int bars)
        {
            var t = new DataTable();
            using (var da = new SqlDataAdapter(@"
SET NOCOUNT ON;
SELECT TOP (@bars)
    CAST(ISNULL(LAST,        0) AS decimal(18,4)) AS [CLOSE],
    CAST(ISNULL(HIGH,        0) AS decimal(18,4)) AS [HIGH],
    CAST(ISNULL(LOW,         0) AS decimal(18,4)) AS [LOW],
    CAST(ISNULL(OPEN_Price,  0) AS decimal(18,4)) AS [OPEN],
    History_date,
    CAST(ISNULL(VOLUME,      0) AS decimal(18,4)) AS [VOLUME],
    CAST(ISNULL(CHG,         0) AS decimal(18,4)) AS [CHG]
FROM [manager-q].[dbo].[DailyPrice_History] WITH (READPAST)
WHERE ID = @id
ORDER BY History_date DESC;", conn))
            {
                // AddWithValue infers the parameter types from the int and string values passed
                // in.
                da.SelectCommand.Parameters.AddWithValue("@bars", bars);
                da.SelectCommand.Parameters.AddWithValue("@id", id);
                da.SelectCommand.CommandTimeout = 90;
                da.Fill(t);

                // ترتيب تصاعدي بعد الاستعلام
                if (t.Rows.Count == 0) return t;
                return t.AsEnumerable()
                    .OrderBy(r => r.Field<DateTime>("History_date"))
                    .CopyToDataTable();
            }
        }

        // ================== فلترة ==================
        private DataTable ApplyAdvancedFilters(DataTable src, CancellationToken ct)
        {
            // The copy keeps the structure only. Matching rows are imported into it and then
            // re-sorted into a new table.
            var result = src.Clone(); // هيكل فقط

            // قيم الفلاتر
            double minVol = (double)nudMinVolume.Value * 1000; // آلاف
            double maxPrice = (double)nudMaxPrice.Value;
            double minPrice = (double)nudMinPrice.Value;
            double volMult = (double)nudVolMultiplier.Value;

            // Each row must pass price range, volume and an oversold test, then every active extra
            // rule. Minimum volume is the spinner value times 1000, for example 10 becomes 10,000.
            foreach (DataRow row in src.Rows)
            {
                ct.ThrowIfCancellationRequested();

                double price = GetD(row, "الإغلاق");
                double rsi = GetD(row, "RSI");
                double wr = GetD(row, "Williams%R");
                double macd = GetD(row, "MACD");
                double signal = GetD(row, "Signal");
                double hist = GetD(row, "Histogram");
                double ma20 = GetD(row, "MA20");
                double ma50 = GetD(row, "MA50");
                double volTodayRow = GetD(row, "سيولة يومية");
                double avgVol = GetD(row, "متوسط السيولة");
                double volRatio = GetD(row, "مضاعف الحجم");
                string pattern = row["نمط مخطط"] as string ?? "";
                string symbol = row["الرمز"]?.ToString() ?? "";

                bool priceOk = price >= minPrice && price <= maxPrice;
                // The alternative volume pass uses a fixed 1.2 ratio; the volume multiplier
                // spinner only applies when the spike box is checked.
                bool volOk = volTodayRow >= minVol || (avgVol > 0 && volRatio >= 1.2);
                // Either oversold reading is enough. Rows with NaN RSI and NaN Williams, those
                // skipped during loading, fail here.
                bool indyOk = (rsi > 0 && rsi <= (double)nudRsiMax.Value) ||
                              (!double.IsNaN(wr) && wr <= (double)nudWillMax.Value);

                if (!(priceOk && volOk && indyOk)) continue;

                bool extraFilters = true;
                if (chkVolumeSpike.Checked) extraFilters &= volRatio >= volMult;
                if (chkBreakout.Checked) extraFilters &= (pattern.Contains("اختراق") || price > ma20);
                if (chkConsolidation.Checked) extraFilters &= (pattern.Contains("تماسك") || price >= ma20 * 0.98);
                if (chkEarnings.Checked) extraFilters &= IsNearEarnings(symbol);
                // This MACD rule applies even with no box checked. A zero MACD from short history
                // passes because a histogram of 0 is at least -0.02.
                if (!double.IsNaN(macd) && !double.IsNaN(signal))
                    extraFilters &= (macd > signal) || (hist >= -0.02);
                // This trend rule also always applies. Example: price 9, MA20 9.5 and MA50 9.2
                // still pass because MA20 is above MA50.
                extraFilters &= (price > ma20) || (ma20 > ma50);

                if (extraFilters)
                    result.ImportRow(row);
            }

            // ترتيب افتراضي: الأولوية تنازلي ثم RR ثم الحجم قدر الإمكان
            var ordered = result.AsEnumerable()
                .OrderByDescending(r => GetD(r, "الأولوية"))
                .ThenByDescending(r => GetD(r, "RR"))
                .ThenByDescending(r => GetD(r, "مضاعف الحجم"));

            // Rows are ordered by priority, then RR, then volume multiple. An empty result falls
            // back to an empty clone because CopyToDataTable throws on no rows.
            var outTable = ordered.Any() ? ordered.CopyToDataTable() : result.Clone();
            return outTable;
        }

        /// <summary>
        /// NaN marks both a missing column and a null value, so callers can test one sentinel.
        /// </summary>
        private static double GetD(DataRow r, string col)
        {
            if (!r.Table.Columns.Contains(col) || r[col] == DBNull.Value) return double.NaN;
            return Convert.ToDouble(r[col]);
        }

        private string DetectAdvancedReversalCandle(DataTable hist)
        {
            // Only the last bar and the one before it are examined, and several names can match at
            // once.
            if (hist.Rows.Count < 5) return "";

            var patterns = new List<string>();
            int count = hist.Rows.Count;
            var lastRow = hist.Rows[count - 1];
            double o = GetNum(lastRow["OPEN"]);
            double c = GetNum(lastRow["CLOSE"]);
            double h = GetNum(lastRow["HIGH"]);
            double l = GetNum(lastRow["LOW"]);

            // تحليل أنماط الانعكاس المتقدمة
            double body = Math.Abs(c - o);
            double range = h - l;

            if (range > 0)
            {
                // Example: open 10, close 10.2, high 10.21, low 9.5 give a body of 0.2, a lower
                // shadow of 0.5 and an upper shadow of 0.01. That counts as Hammer but not Doji,
                // since 0.2 exceeds 10% of the 0.71 range. A bar with open equal to close is
                // always a Doji when its range is positive.
                double upperShadow = h - Math.Max(o, c);
                double lowerShadow = Math.Min(o, c) - l;

                // Hammer - ظل سفلي طويل
                if (lowerShadow >= 2.0 * body && upperShadow <= body * 0.1)
                    patterns.Add("Hammer");

                // Inverted Hammer - ظل علوي طويل  
                if (upperShadow >= 2.0 * body && lowerShadow <= body * 0.1)
                    patterns.Add("Inverted Hammer");

                // Doji - جسم صغير جداً
                if (body <= range * 0.1)
                    patterns.Add("Doji");
            }

            // Engulfing patterns
            if (count >= 2)
            {
                var prevRow = hist.Rows[count - 2];
                double prevO = GetNum(prevRow["OPEN"]);
                double prevC = GetNum(prevRow["CLOSE"]);

                // Bullish Engulfing
                bool bullEng = prevC < prevO && c > o && c >= prevO && o <= prevC;
                if (bullEng) patterns.Add("Bullish Engulfing");

                // Bearish Engulfing  
                bool bearEng = prevC > prevO && c < o && c <= prevO && o >= prevC;
                if (bearEng) patterns.Add("Bearish Engulfing");
            }

            // Matches are joined with an Arabic comma, and the result is empty when nothing
            // matched.
            return patterns.Count > 0 ? string.Join("، ", patterns) : "";
        }

        /// <summary>
        /// Measures the swing over the last 30 bars and reports the first retracement level whose
        /// price lies within 2% of the swing range of the last close.
        /// </summary>
        private string CheckAdvancedFiboBounce(List<double> highs, List<double> lows, List<double> closes)
        {
            if (highs.Count < 30) return "";

            int lookback = Math.Min(30, highs.Count);
            double swingHigh = highs.Skip(highs.Count - lookback).Max();
            double swingLow = lows.Skip(lows.Count - lookback).Min();
            double swingRange = swingHigh - swingLow;

            if (swingRange <= 0) return "";

            double lastClose = closes.Last();
            // Levels are tried in this order and the first match wins. Example: high 12 and low 10
            // give a tolerance of 0.04, and a close of 11.03 is within 0.03 of the 50% price 11.
            double[] fibLevels = { 0.236, 0.382, 0.50, 0.618, 0.786 };

            foreach (var level in fibLevels)
            {
                double fibPrice = swingHigh - (level * swingRange);
                double tolerance = swingRange * 0.02; // 2% tolerance

                if (Math.Abs(lastClose - fibPrice) <= tolerance)
                    return $"فيبوناتشي {level * 100}%";
            }

            return "";
        }

        /// <summary>
        /// Checks run in this order and only the first match is returned, so a breakout is reported
        /// only when none of the three earlier shapes match.
        /// </summary>
        private string DetectChartPattern(List<double> highs, List<double> lows, List<double> closes)
        {
            if (highs.Count < 20) return "";

            int lastIndex = highs.Count - 1;

            // قاع مزدوج
            if (IsDoubleBottom(lows, lastIndex))
                return "قاع مزدوج";

            // رأس وكتفين
            if (IsHeadAndShoulders(highs, lastIndex))
                return "رأس وكتفين";

            // مثلث
            if (IsTriangle(highs, lows, lastIndex))
                return "نمط مثلث";

            // اختراق مقاومة
            if (IsBreakout(highs, closes, lastIndex))
                return "اختراق مقاومة";

            return "";
        }

        /// <summary>
        /// Compares only the latest low with the low five bars earlier. Example: 10.0 and 10.15 are
        /// within the 0.2 tolerance, so this returns true.
        /// </summary>
        private bool IsDoubleBottom(List<double> lows, int lastIndex)
        {
            if (lastIndex < 10) return false;

            double currentLow = lows[lastIndex];
            double previousLow = lows[lastIndex - 5];
            double tolerance = currentLow * 0.02;

            return Math.Abs(currentLow - previousLow) <= tolerance;
        }

        /// <summary>
        /// Uses single highs 10 and 5 bars back plus the latest. The middle one must top both, and
        /// the outer two must be within 3% of the left one.
        /// </summary>
        private bool IsHeadAndShoulders(List<double> highs, int lastIndex)
        {
            if (lastIndex < 15) return false;

            double leftShoulder = highs[lastIndex - 10];
            double head = highs[lastIndex - 5];
            double rightShoulder = highs[lastIndex];

            return head > leftShoulder && head > rightShoulder &&
                   Math.Abs(leftShoulder - rightShoulder) <= leftShoulder * 0.03;
        }

        /// <summary>
        /// Narrowing test: the latest bar's high-low range must be under 70% of the range five bars
        /// earlier.
        /// </summary>
        private bool IsTriangle(List<double> highs, List<double> lows, int lastIndex)
        {
            if (lastIndex < 10) return false;

            // مبسّط: مقارنة مدى أعلى وأقل
            double currentRange = highs[lastIndex - 5] - lows[lastIndex - 5];
            double recentRange = highs[lastIndex] - lows[lastIndex];

            return recentRange < currentRange * 0.7; // تضيق
        }

        private bool IsBreakout(List<double> highs, List<double> closes, int lastIndex)
        {
            if (lastIndex < 10) return false;

            // Takes the five bars from lastIndex-10 to lastIndex-6. Example: lastIndex 159 uses
            // bars 149 to 153, so the latest five bars are not part of the high.
            double recentHigh = highs.Skip(lastIndex - 10).Take(5).Max();
            double currentClose = closes[lastIndex];

            return currentClose > recentHigh;
        }

        /// <summary>
        /// Adds up to 3 points for price and average alignment, plus the absolute slope of the last
        /// 10 closes as a share of their mean, times 1000.
        /// </summary>
        private double CalculateTrendStrength(List<double> closes, double ma20, double ma50)
        {
            if (closes.Count < 20) return 0;

            double lastClose = closes.Last();
            double trendScore = 0;

            // اتجاه واضح فوق المتوسطات
            if (lastClose > ma20) trendScore += 1;
            if (lastClose > ma50) trendScore += 1;
            if (ma20 > ma50) trendScore += 1;

            // قوة الاتجاه (ميل آخر 10 شموع)
            double sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0;
            int n = Math.Min(10, closes.Count);

            for (int i = 0; i < n; i++)
            {
                double x = i;
                double y = closes[closes.Count - n + i];
                sumX += x; sumY += y; sumXY += x * y; sumX2 += x * x;
            }

            double denominator = n * sumX2 - sumX * sumX;
            double slope = denominator == 0 ? 0 : (n * sumXY - sumX * sumY) / denominator;
            // Example: closes rising 0.1 per bar around a mean of 10 give |0.1 / 10| * 1000 = 10,
            // so with all three alignment points the strength is 13. Falling prices add the same
            // amount because the slope is taken as absolute.
            double strength = trendScore + (sumY > 0 ? Math.Abs(slope / (sumY / n)) * 1000 : 0); // تطبيع

            return strength;
        }

        /// <summary>
        /// Uses the last five bars. Example: resistance 10.5 and last 10.45 is at least 10.395, so
        /// entry is 10.45 * 1.005 = 10.50225; otherwise entry is the five-bar low plus 2%.
        /// </summary>
        private double CalculateEntryPoint(List<double> highs, List<double> lows, List<double> closes, double lastPrice)
        {
            // نقطة دخول ذكية بناء على الأنماط
            int lookback = Math.Min(5, highs.Count);
            double resistance = highs.Skip(highs.Count - lookback).Max();
            double support = lows.Skip(lows.Count - lookback).Min();

            // إذا كان السعر قرب المقاومة، ادخل بعد الاختراق
            if (lastPrice >= resistance * 0.99)
                return lastPrice * 1.005; // 0.5% فوق السعر الحالي

            // إذا كان السعر قرب الدعم، ادخل عند تماسك
            return support * 1.02; // 2% فوق الدعم
        }

        /// <summary>
        /// Takes the lower of two candidates. Example: last 10 and ATR 0.4 give 9.4, and a ten-bar
        /// support of 9.6 gives 9.312, so the stop is 9.312.
        /// </summary>
        private double CalculateStopLoss(List<double> highs, List<double> lows, List<double> closes, double lastPrice, double atr)
        {
            // وقف خسارة ذكي بناء على الدعم والمقاومة
            int lookback = Math.Min(10, lows.Count);
            double support = lows.Skip(lows.Count - lookback).Min();

            // أفضل من ATR واحد: الدعم الأقرب
            double atrStop = lastPrice - (atr * 1.5);
            double supportStop = support * 0.97; // 3% تحت الدعم

            return Math.Min(supportStop, atrStop); // الأقل أماناً
        }

        private double CalculateTarget(double entry, double stop, double atr)
        {
            // When entry is at or below stop, the risk is zero or negative, so the target lands at
            // or below entry and the loader stores RR 0.
            double risk = entry - stop;
            return entry + (risk * 2.5); // هدف RR = 2.5
        }

        /// <summary>
        /// Points stack across thresholds, so RSI at or below 30 earns 6 and volume at 3x or more
        /// earns 6. Example: RSI 28 gives 6, Williams -75 gives 3, negative MACD with histogram
        /// 0.05 gives 1, volume 2.2 gives 3, and trend 5 adds (int)2.5 = 2, for 15 in all.
        /// </summary>
        private int CalculatePriority(double rsi, double wr, double macd, double histogram, double volMultiplier, double trendStrength)
        {
            int priority = 0;

            // RSI Score (نقاط تراكمية)
            if (rsi <= 30) priority += 3;
            if (rsi <= 40) priority += 2;
            if (rsi <= 50) priority += 1;

            // Williams %R Score (نقاط تراكمية)
            if (wr <= -80) priority += 3;
            if (wr <= -70) priority += 2;
            if (wr <= -60) priority += 1;

            // MACD Score
            if (macd > 0) priority += 2;
            if (histogram > 0) priority += 1;

            // Volume Multiplier Score (نقاط تراكمية)
            if (volMultiplier >= 3.0) priority += 3;
            if (volMultiplier >= 2.0) priority += 2;
            if (volMultiplier >= 1.5) priority += 1;

            // Trend Strength Score
            priority += (int)(trendStrength * 0.5);

            return priority;
        }

        private bool IsNearEarnings(string symbol)
        {
            // حقل مواعيد النتائج غير متوفر؛ يعيد false دائماً
            return false;
        }

        // ================== تلوين الصفوف حسب الأولوية ==================
        private void ColorRowsByPriority()
        {
            // Priority 10 and up is green and 7 to 9 is yellow. Ideal rows then override this with
            // a brighter color and a bold font. A null priority parses as 0 and leaves the row
            // uncolored.
            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (row.IsNewRow) continue;

                int priority = 0;
                int.TryParse(row.Cells["الأولوية"]?.Value?.ToString(), out priority);

                if (priority >= 10)
                    row.DefaultCellStyle.BackColor = Color.LightGreen;
                else if (priority >= 7)
                    row.DefaultCellStyle.BackColor = Color.LightYellow;

                // ✅ تمييز إضافي بفواصل خضراء مشرقة لصفوف «فرص ارتداد مثالية»
                try
                {
                    // The underlying DataRow is used so IsIdealRow sees the same typed values as
                    // the filters, not the formatted cell text.
                    var dr = (row.DataBoundItem as DataRowView)?.Row;
                    if (dr != null && IsIdealRow(dr))
                    {
                        // لون فاتح + خط عريض + تظليل تحديد
                        row.DefaultCellStyle.BackColor = Color.MediumSpringGreen;
                        row.DefaultCellStyle.Font = new Font(row.DataGridView.Font, FontStyle.Bold);
                        row.DefaultCellStyle.SelectionBackColor = Color.SeaGreen;
                    }
                }
                catch { /* تجاهل أي حالة غير مهيأة */ }
            }
        }

        // ================== تفاعل المستخدم ==================
        private void Dgv_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            // Negative indexes mean a header was double-clicked, so they are ignored.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                string symbol = dgv.Rows[e.RowIndex].Cells["الرمز"].Value?.ToString() ?? "";
                if (!string.IsNullOrWhiteSpace(symbol))
                    ShowStockDetails(symbol);
            }
        }

        /// <summary>
        /// The details form is modal, so the grid stays unchanged until it closes.
        /// </summary>
        private void ShowStockDetails(string symbol)
        {
            var detailsForm = new StockDetailsForm(symbol);
            detailsForm.ShowDialog(this);
        }

        // ترتيب وإخفاء الأعمدة غير المهمة
        private void DefineColumnsOrder()
        {
            // المطلوب ترتيبه من اليمين: الرمز، الاسم، الإغلاق، RSI، Williams%R، RR، MACD، Histogram، MA20/50/200
            var wanted = new[]
            {
                "الرمز","الاسم","الإغلاق","التغير%","RSI","Williams%R","MACD","Signal","Histogram",
                "MA20","MA50","MA200","الحجم","الصفقات","سيولة يومية","متوسط السيولة",
                "مضاعف الحجم","شمعة","اختبار فيبو","نمط مخطط","قوة الاتجاه","نقطة دخول",
                "إيقاف الخسارة","الهدف","RR","الأولوية"
            };

            var cols = dgv.Columns.Cast<DataGridViewColumn>().ToList();

            // أظهر كل الأعمدة كبداية (سنقرر إخفاءً بعد الترتيب)
            foreach (var c in cols) c.Visible = true;

            int displayIndex = 0;
            int pickedCount = 0;

            // أظهر وامنح DisplayIndex للأعمدة المطلوبة حسب الترتيب في wanted
            foreach (var key in wanted)
            {
                var col = cols.FirstOrDefault(x =>
                    string.Equals(x.DataPropertyName, key, StringComparison.Ordinal) ||
                    string.Equals(x.HeaderText, key, StringComparison.Ordinal) ||
                    string.Equals(x.Name, key, StringComparison.Ordinal));

                if (col != null)
                {
                    col.Visible = true;
                    // Display order follows the wanted array; under the right-to-left layout,
                    // index 0 is shown at the right edge.
                    col.DisplayIndex = displayIndex++;
                    pickedCount++;
                }
            }

            // إذا لم نجد أيًا من الأعمدة المطلوبة، لا نخفي شيئًا (أفضل أن نظهر كل القائمة)
            if (pickedCount > 0)
            {
                // Columns missing from the array, namely ID, high, low and open price, are hidden
                // once at least one wanted column was found.
                foreach (var col in cols)
                {
                    bool keep = wanted.Contains(col.DataPropertyName) || wanted.Contains(col.HeaderText) || wanted.Contains(col.Name);
                    col.Visible = keep;
                }
            }
        }

        /// <summary>
        /// Styles cells by header text on every paint. The RSI and Williams highlights read the
        /// spinners at paint time, so changing a limit changes the highlight on the next repaint.
        /// </summary>
        private void Dgv_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            // تلوين النِّسَب
            string headerText = dgv.Columns[e.ColumnIndex].HeaderText;
            if (headerText == "التغير%")
            {
                if (double.TryParse(Convert.ToString(e.Value), out double v))
                {
                    e.CellStyle.ForeColor = v >= 0 ? Color.SeaGreen : Color.IndianRed;
                    e.CellStyle.Font = new Font(this.Font, FontStyle.Bold);
                }
            }
            else if (headerText == "RSI")
            {
                // An RSI stored as 0 because it was NaN also passes this test, so it gets
                // highlighted.
                if (double.TryParse(Convert.ToString(e.Value), out double rsi))
                    if (rsi <= (double)nudRsiMax.Value) e.CellStyle.BackColor = Color.FromArgb(235, 255, 235);
            }
            else if (headerText == "Williams%R")
            {
                if (double.TryParse(Convert.ToString(e.Value), out double wr))
                    if (wr <= (double)nudWillMax.Value) e.CellStyle.BackColor = Color.FromArgb(235, 245, 255);
            }
            else if (headerText == "RR")
            {
                if (double.TryParse(Convert.ToString(e.Value), out double rr))
                    if (rr >= 1.5)
                    {
                        e.CellStyle.BackColor = Color.Moccasin;
                        e.CellStyle.Font = new Font(this.Font, FontStyle.Bold);
                    }
            }
            else if (headerText == "MACD" || headerText == "Histogram")
            {
                if (double.TryParse(Convert.ToString(e.Value), out double v))
                {
                    e.CellStyle.ForeColor = v >= 0 ? Color.SeaGreen : Color.IndianRed;
                }
            }
        }

        // ================== تصدير ==================
        private void ExportCsv()
        {
            // Exports the bound table, not the grid, so hidden columns are included. Table order
            // is kept, since the grid sort only orders the bound view.
            var table = _bs.DataSource as DataTable;
            if (table == null || table.Rows.Count == 0) { MessageBox.Show(this, "لا توجد بيانات للتصدير.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            using var sfd = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "AtomicEarlyEntry.csv" };
            if (sfd.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                // Encoding.UTF8 makes the writer emit a byte order mark before the header line.
                using var sw = new StreamWriter(sfd.FileName, false, System.Text.Encoding.UTF8);

                // كتابة الرؤوس
                var headers = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName);
                sw.WriteLine(string.Join(",", headers.Select(EscapeCsv)));

                foreach (DataRow r in table.Rows)
                {
                    // DBNull converts to an empty field. Numbers use the current culture's format,
                    // so a comma decimal separator makes EscapeCsv quote the value.
                    var cells = table.Columns.Cast<DataColumn>().Select(c => EscapeCsv(Convert.ToString(r[c])));
                    sw.WriteLine(string.Join(",", cells));
                }

                MessageBox.Show(this, "تم تصدير الملف بنجاح.", "نجاح", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "خطأ تصدير", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static string EscapeCsv(string? s)
        {
            if (s is null) return "";
            // Quotes only values containing a comma, a double quote or a newline, and doubles the
            // inner quotes. Example: 5,"A" becomes "5,""A""".
            if (s.Contains(',') || s.Contains('"') || s.Contains('\n'))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the component container when one exists, then lets the base form dispose
            // its child controls.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
