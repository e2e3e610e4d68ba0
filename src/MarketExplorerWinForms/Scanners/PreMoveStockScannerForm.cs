/*
 * Scans every stock for two setups, a squeeze near 20-session resistance before a move and an
 * early rebound from support, and lists the scored results in a filterable right-to-left grid that
 * refreshes every 25 seconds. ScanAsync loads the history and live tables on the thread pool,
 * scores each stock with Analyze and overlays its live quote. Back on the UI thread it sets
 * targets, builds the master DataTable, tracks price changes for the blink and rebinds a filtered
 * view. _isScanning and _closing guard against re-entry and against UI work after closing.
 * Context-menu and double-click actions open other views for the chosen stock id.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms
{
    public class PreMoveStockScannerForm : Form
    {
        /// <summary>
        /// Stock id captured by the right-click handler. Every context-menu action reads it through
        /// TryGetMenuStock, which treats null or a non-positive id as no stock.
        /// </summary>
        int? contextStockId;
        /// <summary>
        /// Token source for the scan in progress. It is replaced at each scan start and cancelled
        /// by the Cancel button and on closing; when the form closes mid-scan, ScanAsync's finally
        /// disposes it.
        /// </summary>
        CancellationTokenSource _scanCts;
        /// <summary>
        /// Master result table from the last successful scan. The grid only ever binds a filtered
        /// DataView over it, and a failed or cancelled scan leaves the previous table in place.
        /// </summary>
        DataTable _allResults;
        /// <summary>
        /// Re-entry guard: a manual click, an auto-refresh tick and the best-candidates button all
        /// return early while it is set.
        /// </summary>
        bool _isScanning;
        /// <summary>
        /// Set in OnFormClosing. Async continuations, progress reports and menu handlers check it
        /// before touching controls that may already be disposed.
        /// </summary>
        bool _closing;
        /// <summary>
        /// Incremented only after a scan builds new results, so a caller can tell whether an
        /// awaited ScanAsync really completed rather than being skipped, cancelled or failing.
        /// </summary>
        int _resultVersion;
        const int AutoRefreshSeconds = 25;
        /// <summary>
        /// How long a changed live price keeps blinking, measured against Environment.TickCount64
        /// milliseconds.
        /// </summary>
        const long PriceFlashMilliseconds = 1800;
        readonly DataGridView dgv = new DataGridView();
        readonly ContextMenuStrip stockContextMenu = new ContextMenuStrip();
        string contextStockName = string.Empty;
        /// <summary>
        /// Portfolio store with one line per stock, symbol and name separated by a tab. The whole
        /// file is read and rewritten on each save.
        /// </summary>
        readonly string _portfolioPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MarketExplorer", "Portfolio", "stocks.tsv");

        readonly Button btnScan = new Button();
        readonly Button btnBestCandidates = new Button();
        readonly Button btnCancel = new Button();
        readonly Button btnAuto = new Button();
        readonly NumericUpDown nudMinimumScore = new NumericUpDown();
        readonly ComboBox cmbResultMode = new ComboBox();
        readonly TextBox txtSearch = new TextBox();
        readonly ProgressBar progress = new ProgressBar();
        readonly Label lblStatus = new Label();
        readonly System.Windows.Forms.Timer autoTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Mirrors autoTimer's running state. InitializeScannerUi starts the timer, so this begins
        /// true.
        /// </summary>
        bool _autoEnabled = true;
        readonly CheckBox chkTechnical = new CheckBox();
        readonly NumericUpDown nudLiquidity = new NumericUpDown();
        readonly TextBox txtDetails = new TextBox();
        readonly System.Windows.Forms.Timer priceFlashTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Last valid live price per stock id, kept across scans so the next scan can tell whether
        /// the price moved up or down.
        /// </summary>
        readonly Dictionary<int, double> previousPrices = new Dictionary<int, double>();
        /// <summary>
        /// Active blink per stock id. Entries expire after PriceFlashMilliseconds, and the flash
        /// timer runs only while any remain.
        /// </summary>
        readonly Dictionary<int, PriceFlash> priceFlashes = new Dictionary<int, PriceFlash>();
        System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The first scan waits for Shown, so the grid and status label are laid out before
        /// progress updates arrive. Later scans come from the buttons and from autoTimer.
        /// </summary>
        public PreMoveStockScannerForm()
        {
            InitializeComponent();
            InitializeScannerUi();
            Shown += async (_, __) => await ScanAsync();
        }

        /// <summary>
        /// Builds the whole layout in code: a six-row table holding the title, a wrapping toolbar,
        /// the grid, a details box, a progress bar and a status line. It then starts the
        /// auto-refresh timer.
        /// </summary>
        private void InitializeScannerUi()
        {
            Text = "مستكشف السوق | قناص التحرك والارتداد";
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1000, 650);
            BackColor = Color.FromArgb(244, 247, 251); ForeColor = Color.FromArgb(32, 49, 66);
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; Font = new Font("Tahoma", 9F);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(10),
                BackColor = BackColor
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Rows in order: fixed title, toolbar sized to its wrapped buttons, grid taking all
            // remaining height, fixed details box, thin progress bar, status line.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 6F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));

            var title = new Label
            {
                Dock = DockStyle.Fill,
                Text = "مستكشف السوق — قناص التحرك والارتداد\nإغلاق الجلسة السابقة + السعر الحالي | متابعة شروط الارتداد والاختراق كل 25 ثانية",
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Tahoma", 11F, FontStyle.Bold),
                BackColor = Color.FromArgb(230, 239, 249),
                ForeColor = Color.FromArgb(26, 67, 102)
            };

            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(3, 8, 3, 8)
            };

            btnScan.Text = "فحص السوق";
            StyleButton(btnScan, Color.FromArgb(27, 106, 154), 115);
            btnScan.Click += async (_, __) => await ScanAsync();

            btnBestCandidates.Text = "أفضل 10 فرص";
            StyleButton(btnBestCandidates, Color.FromArgb(28, 126, 101), 120);
            btnBestCandidates.Click += async (_, __) => await ScanAndShowBestCandidatesAsync();

            btnCancel.Text = "إلغاء";
            StyleButton(btnCancel, Color.FromArgb(163, 75, 75), 65);
            btnCancel.Enabled = false;
            // Cancel only signals the token. ScanAsync's catch blocks reset the status, and its
            // finally re-enables the buttons.
            btnCancel.Click += (_, __) => { _scanCts?.Cancel(); };

            btnAuto.Text = "إيقاف التحديث التلقائي";
            StyleButton(btnAuto, Color.FromArgb(73, 98, 127), 155);
            btnAuto.Click += BtnAuto_Click;

            var help = new Button { Text = "شرح الاستخدام" };
            StyleButton(help, Color.FromArgb(73, 98, 127), 125);
            help.Click += (_, __) => MessageBox.Show(this, "قبل التحرك: ضغط سعري قرب مقاومة مع اتجاه متماسك ودلائل تجميع.\nالارتداد: اختبار دعم ثم تحسن الزخم وشمعة استعادة، وليس انخفاض RSI وحده.\nانتظار التأكيد: تراقب الأسعار الحالية مستوى التأكيد المحسوب من الجلسات السابقة.\nالدرجة ليست احتمال صعود. الشروط والأوزان تحتاج اختبارا تاريخيا مع الرسوم والانزلاق.\nحد السيولة بالمليون هو متوسط الإغلاق × الحجم لـ20 جلسة، وليس قيمة تداول فعلية.\nإغلاق أمس يعني آخر جلسة مسجلة قبل اليوم، ويظهر تاريخها الفعلي بجانبه.\nالسعر الحالي من DailyPrice. وقت القراءة ليس وقت تحديث المصدر؛ تحقق الشروط لحظيا لا يعني تأكيد إغلاق الجلسة.\nالأسعار غير المعدلة للتوزيعات والتجزئة قد تنتج إشارات زائفة.\nاضغط صف السهم لقراءة التفاصيل، أو انقر مرتين لفتح المحلل.", "شرح الاستخدام", MessageBoxButtons.OK, MessageBoxIcon.Information);

            nudMinimumScore.Minimum = 0;
            nudMinimumScore.Maximum = 100;
            nudMinimumScore.Value = 65;
            nudMinimumScore.Width = 55;
            // The minimum score is applied in the view filter and in the best-candidates pick, so
            // changing it re-filters existing results without a rescan.
            nudMinimumScore.ValueChanged += (_, __) => ApplyViewFilter();

            nudLiquidity.Minimum = 0;
            nudLiquidity.Maximum = 1000;
            nudLiquidity.DecimalPlaces = 1;
            nudLiquidity.Increment = 0.5M;
            nudLiquidity.Value = 1;
            nudLiquidity.Width = 65;
            // Unlike the score, liquidity is read once at scan start and built into each result's
            // eligibility, so a change only takes effect on the next scan.
            nudLiquidity.ValueChanged += (_, __) => lblStatus.Text = "تغير حد السيولة؛ اضغط فحص السوق لتطبيقه.";

            cmbResultMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbResultMode.Width = 145;
            // These item texts are compared literally in ApplyViewFilter. An item whose text
            // matches no comparison there falls back to the score-only filter.
            cmbResultMode.Items.AddRange(new object[] { "الفرص المؤهلة", "قبل التحرك", "فرص الارتداد", "تحقق التأكيد", "كل النتائج", "تصريف محتمل" });
            cmbResultMode.SelectedIndex = 0;
            cmbResultMode.SelectedIndexChanged += (_, __) => ApplyViewFilter();

            txtSearch.Width = 130;
            txtSearch.PlaceholderText = "الرمز أو الاسم";
            txtSearch.TextChanged += (_, __) => ApplyViewFilter();

            chkTechnical.Text = "المؤشرات التفصيلية";
            chkTechnical.AutoSize = true;
            // Toggling only re-runs column visibility and sizing; the data is unchanged.
            chkTechnical.CheckedChanged += (_, __) => FormatColumns();

            toolbar.Controls.AddRange(new Control[] { btnScan, btnBestCandidates, btnAuto, btnCancel, help,
                MakeLabel("أقل درجة"), nudMinimumScore, MakeLabel("سيولة/مليون"), nudLiquidity,
                cmbResultMode, txtSearch, chkTechnical });

            ConfigureGrid();
            // Every selection move rebuilds the details text from the bound row.
            dgv.SelectionChanged += (_, __) => UpdateDetails();

            txtDetails.Dock = DockStyle.Fill; txtDetails.Multiline = true; txtDetails.ReadOnly = true;
            txtDetails.ScrollBars = ScrollBars.Vertical; txtDetails.BackColor = Color.White;
            txtDetails.ForeColor = ForeColor; txtDetails.Font = new Font("Tahoma", 9F, FontStyle.Bold);
            txtDetails.BorderStyle = BorderStyle.FixedSingle; progress.Dock = DockStyle.Fill;
            lblStatus.Dock = DockStyle.Fill; lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            lblStatus.ForeColor = Color.FromArgb(43, 77, 106); lblStatus.Text = "جاهز للفحص";

            root.Controls.Add(title, 0, 0);
            root.Controls.Add(toolbar, 0, 1);
            root.Controls.Add(dgv, 0, 2);
            root.Controls.Add(txtDetails, 0, 3);
            root.Controls.Add(progress, 0, 4);
            root.Controls.Add(lblStatus, 0, 5);
            Controls.Add(root);
            root.BringToFront();

            // Ticks every 25 seconds. A tick is dropped, not queued, while a scan runs, and it
            // passes automatic so that failures update only the status line, without a message
            // box.
            autoTimer.Interval = AutoRefreshSeconds * 1000;
            autoTimer.Tick += async (_, __) => { if (!_isScanning && !_closing) await ScanAsync(true); };
            autoTimer.Start();
            // Redraws every 150 ms, so the 300 ms blink phases in Dgv_CellFormatting alternate on
            // time. TrackPriceChanges starts this timer only when a flash exists.
            priceFlashTimer.Interval = 150;
            priceFlashTimer.Tick += (_, __) => RefreshPriceFlashes();
        }

        /// <summary>
        /// Reads columns by name from the DataRowView behind the current row, so every column used
        /// here must exist in BuildResultTable even when it is hidden in the grid.
        /// </summary>
        private void UpdateDetails()
        {
            var drv = dgv.CurrentRow?.DataBoundItem as DataRowView;
            if (drv == null) { txtDetails.Clear(); return; }
            txtDetails.Text =
                $"{drv["الاسم"]} ({drv["الرمز"]}) | {drv["التصنيف"]} | {drv["جاهزية الدخول"]}\r\n" +
                $"التوقع: {drv["التوقع"]} | تأكيد الدخول: {drv["تأكيد الدخول"]}\r\n" +
                $"إغلاق أمس: {drv["الإغلاق"]} | السعر الحالي: {drv["السعر الحالي"]} | أعلى الجلسة: {drv["أعلى الجلسة"]} | الهدف: {drv["هدف الارتداد"]} | {drv["حقق الهدف"]} | {drv["حالة المصدر"]}\r\n" +
                $"الأسباب: {drv["الأسباب"]}\r\n" +
                $"تحذير: {drv["تحذير"]}";
            // Resetting the selection keeps the multiline box at its first line instead of
            // highlighting the assigned text.
            txtDetails.SelectionStart = 0; txtDetails.SelectionLength = 0;
        }

        /// <summary>
        /// Makes the grid read-only with single full-row selection, user sorting and column
        /// reordering. Each context-menu item opens a view for the right-clicked stock through
        /// TryGetMenuStock.
        /// </summary>
        private void ConfigureGrid()
        {
            dgv.Dock = DockStyle.Fill; dgv.ReadOnly = true; dgv.AllowUserToAddRows = false;
            dgv.AllowUserToDeleteRows = false; dgv.MultiSelect = false;
            dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            dgv.RowHeadersVisible = false; dgv.ColumnHeadersVisible = true;
            dgv.ColumnHeadersHeight = 44; dgv.RowTemplate.Height = 34;
            dgv.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            dgv.AllowUserToOrderColumns = true; dgv.ShowCellToolTips = true;
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgv.BackgroundColor = Color.White; dgv.BorderStyle = BorderStyle.None; dgv.EnableHeadersVisualStyles = false;
            dgv.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            { BackColor = Color.FromArgb(224, 234, 245), ForeColor = Color.FromArgb(28, 62, 93), Font = new Font("Tahoma", 9F, FontStyle.Bold), Alignment = DataGridViewContentAlignment.MiddleCenter };
            dgv.DefaultCellStyle = new DataGridViewCellStyle
            { BackColor = Color.White, ForeColor = Color.FromArgb(38, 52, 67), Font = new Font("Tahoma", 9F, FontStyle.Bold), Alignment = DataGridViewContentAlignment.MiddleCenter,
              SelectionBackColor = Color.FromArgb(40, 85, 125), SelectionForeColor = Color.White };
            dgv.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(244, 248, 252);
            // CellFormatting supplies all per-row colouring, including the live price blink, so
            // colours are recomputed on every repaint rather than stored in cells.
            dgv.CellFormatting += Dgv_CellFormatting;
            dgv.CellDoubleClick += Dgv_CellDoubleClick;
            dgv.MouseDown += Dgv_MouseDown;
            stockContextMenu.RightToLeft = RightToLeft.Yes;
            stockContextMenu.Items.AddRange(new ToolStripItem[]
            {
                new ToolStripMenuItem("🧠 المحلل الذكي", null, OpenStockVisualAnalysisForm),
                new ToolStripMenuItem("📈 مراقب المضاربة", null, OpenSpeculationMonitor),
                new ToolStripMenuItem("🔢 المحلل الرقمي", null, OpenDigitalStockAnalysisForm),
                new ToolStripMenuItem("📊 عرض الشارت", null, ShowStockChart),
                new ToolStripMenuItem("🎯 عرض أهداف السهم", null, OpenEnterDayForm),
                new ToolStripMenuItem("📥 حفظ في المحفظة", null, SaveToPortfolio)
            });
        }

        private static Label MakeLabel(string text) => new Label
        { Text = text, AutoSize = true, ForeColor = Color.FromArgb(38, 52, 67), Padding = new Padding(4, 8, 4, 0), Font = new Font("Tahoma", 9F, FontStyle.Bold) };
        private static void StyleButton(Button button, Color color, int width)
        {
            button.Width=width; button.Height=32; button.BackColor=color; button.ForeColor=Color.White; button.FlatStyle=FlatStyle.Flat; button.FlatAppearance.BorderSize=0; button.Font=new Font("Tahoma",9F,FontStyle.Bold);
        }

        /// <summary>
        /// Runs one full scan. It loads both API tables on a worker thread, then scores every stock
        /// on a second worker task while reporting progress. Back on the UI thread it computes
        /// targets, builds the table, tracks price changes and re-filters the view. Cancellation,
        /// failure and closing all leave the previous results shown.
        /// </summary>
        private async Task ScanAsync(bool automatic = false)
        {
            if (_isScanning || _closing) return;
            _isScanning = true;
            btnScan.Enabled = false;
            btnCancel.Enabled = true;
            progress.Value = 0;
            lblStatus.Text = automatic ? "تحديث تلقائي: جار تحليل السوق..." : "جار تحميل بيانات السوق...";
            // Each scan gets a fresh source, because a cancelled source cannot be reset. The one
            // left by the previous scan is disposed first.
            _scanCts?.Dispose();
            _scanCts = new CancellationTokenSource();
            var token = _scanCts.Token;
            try
            {
                // LoadAllSeries blocks on network reads, so it runs on the thread pool. The await
                // resumes on the UI thread, where nudLiquidity can be read.
                Dictionary<int, StockSeries> stocks = await Task.Run(() => LoadAllSeries(token), token);
                token.ThrowIfCancellationRequested();
                // The control holds millions: the default 1.0 becomes a floor of 1,000,000 on the
                // 20-bar average of close × volume.
                double minimumTurnover = (double)nudLiquidity.Value * 1000000.0;
                // The latest bar date across all stocks is the market date; a stock whose last bar
                // is older fails dateRecent in Analyze. With no bars at all it stays
                // DateTime.MinValue.
                DateTime marketDate = stocks.Values.Where(x => x.Bars.Count > 0).Select(x=>x.Bars.Keys.Last()).DefaultIfEmpty(DateTime.MinValue).Max();
                // Progress<int> captures the UI context here, so reports from the worker loop are
                // posted to the UI thread. The guard drops reports that land after the scan ended
                // or the form closed.
                IProgress<int> reporter = new Progress<int>(value =>
                {
                    if (_closing || IsDisposed || !_isScanning) return;
                    progress.Value = value;
                    lblStatus.Text = $"جار تحليل السوق... {value}%";
                });
                List<ScanResult> results = new List<ScanResult>();
                int done = 0;
                // Math.Max keeps the percentage division from dividing by zero when no stocks were
                // loaded.
                int total = Math.Max(1, stocks.Count);
                await Task.Run(() =>
                {
                    foreach (var stock in stocks.Values)
                    {
                        token.ThrowIfCancellationRequested();
                        var result = Analyze(stock, marketDate, minimumTurnover);
                        // Analyze returns null for short histories or zero ATR. Such stocks are
                        // absent from the results but still counted in stocks.Count for the status
                        // line.
                        if (result != null) { ApplyLiveQuote(stock, result); results.Add(result); }
                        done++;
                        // Reports every 15 stocks and at the end. For example, 40 stocks report
                        // 37%, 75% and then 100%.
                        if (done % 15 == 0 || done == total)
                        {
                            int value = Math.Min(100, done * 100 / total);
                            reporter.Report(value);
                        }
                    }
                }, token);
                token.ThrowIfCancellationRequested();
                // Order matters: UpdateTargets reads the SessionHigh and CurrentPrice set by
                // ApplyLiveQuote, and then overwrites Readiness and Outlook for rows that reached
                // the target.
                UpdateTargets(results);
                // Rows are inserted by score, then relative volume, but the grid's visible order
                // comes from the DataView Sort in ApplyViewFilter.
                _allResults = BuildResultTable(results.OrderByDescending(x => x.Score).ThenByDescending(x => x.Rvol));
                // Must run before ApplyViewFilter so that newly started flashes are painted as
                // soon as the new view is bound.
                TrackPriceChanges(_allResults);
                ApplyViewFilter();
                _resultVersion++;
                progress.Value = 100;
                // The qualified count uses the fixed 65 threshold, not the minimum-score control,
                // which matches how Eligible is set in Analyze.
                lblStatus.Text = $"تاريخ الإغلاق السابق: {marketDate:yyyy-MM-dd} | تحليل {results.Count} / {stocks.Count} | مؤهل: {results.Count(x=>x.Eligible && x.Score>=65)} | قراءة DailyPrice: {DateTime.Now:HH:mm:ss} (وقت المصدر غير متاح)";
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves _allResults and the grid unchanged; only the status text and
                // progress bar reset.
                if (!_closing && !IsDisposed) { lblStatus.Text = "تم إلغاء الفحص."; progress.Value = 0; }
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                // Any other exception thrown after cancellation was requested is reported as a
                // cancellation rather than as an error.
                if (!_closing && !IsDisposed) { lblStatus.Text = "تم إلغاء الفحص."; progress.Value = 0; }
            }
            catch (Exception ex)
            {
                // Errors keep the previous results. A manual scan also shows a message box, while
                // an automatic one only updates the status line, so a failing source does not
                // raise a dialog every 25 seconds.
                if (_closing || IsDisposed) return;
                lblStatus.Text = "تعذر التحديث؛ النتائج المعروضة من القراءة السابقة. " + DateTime.Now.ToString("HH:mm:ss");
                if (!automatic) MessageBox.Show("تعذر تحميل أو تحليل بيانات الأسهم:\n" + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { _isScanning = false; if (_closing) { _scanCts?.Dispose(); _scanCts=null; } if (!_closing && !IsDisposed) { btnScan.Enabled = true; btnCancel.Enabled=false; } }
        }

        /// <summary>
        /// Runs a manual scan and opens the best-candidates window only if that scan produced new
        /// results. A skipped, cancelled or failed scan leaves _resultVersion unchanged, so nothing
        /// opens.
        /// </summary>
        private async Task ScanAndShowBestCandidatesAsync()
        {
            if (_isScanning || _closing) return;
            btnBestCandidates.Enabled = false;
            try
            {
                int versionBeforeScan = _resultVersion;
                await ScanAsync();
                if (!_closing && versionBeforeScan != _resultVersion) ShowBestCandidates(10);
            }
            finally
            {
                if (!_closing && !IsDisposed) btnBestCandidates.Enabled = true;
            }
        }

        /// <summary>
        /// Picks qualified rows at or above the minimum score from the full table, ignoring the
        /// grid's mode and search filters. It ranks them by score, then RVOL, then CMF, and opens
        /// them in a separate window.
        /// </summary>
        private void ShowBestCandidates(int maximumCount)
        {
            if (_allResults == null || _allResults.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد نتائج متاحة للفحص.", "افحص لي", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The count is clamped to 5..10: a request for 3 still takes up to 5 rows, and a
            // request for 20 takes at most 10.
            var rows = _allResults.AsEnumerable()
                .Where(row => (bool)row["مؤهل"] && SafeInt(row["الدرجة"]) >= (int)nudMinimumScore.Value)
                .OrderByDescending(row => SafeInt(row["الدرجة"]))
                .ThenByDescending(row => SafeDouble(row["RVOL"]))
                .ThenByDescending(row => SafeDouble(row["CMF20"]))
                .Take(Math.Max(5, Math.Min(10, maximumCount)))
                .ToArray();

            // Clone copies only the schema and ImportRow copies each row, so the new window gets
            // its own table, unaffected when a later scan replaces _allResults.
            var selected = _allResults.Clone();
            foreach (DataRow row in rows) selected.ImportRow(row);
            if (selected.Rows.Count == 0)
            {
                lblStatus.Text = "لم يظهر سهم مستوف لجميع شروط الترشيح حاليا.";
                MessageBox.Show("لا توجد فرصة قوية مكتملة الشروط حاليا.\nانتظر التحديث التالي ولا تخفض الشروط لمجرد الحصول على نتائج.",
                    "افحص لي", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            lblStatus.Text = $"تم اختيار أفضل {selected.Rows.Count} أسهم وفتحها في نافذة مستقلة.";
            var window = new BestCandidatesForm(selected);
            window.Show(this);
        }

        /// <summary>
        /// Builds one series per stock. Live rows create entries with a name and quote fields;
        /// history rows then add daily bars, creating an entry named by its id for any stock
        /// without a live row.
        /// </summary>
        static Dictionary<int, StockSeries> LoadAllSeries(CancellationToken token)
        {
            var stocks = new Dictionary<int, StockSeries>();
            using (var data = new DataSet())
            {
                token.ThrowIfCancellationRequested();
                // The caller runs this on the thread pool, so blocking on the async read does not
                // freeze the UI. Table 0 holds history and table 1 holds live quotes.
                data.Tables.Add(MarketExplorerWinForms.Services.MarketDataApi.ReadTableAsync("api/scanners/premove/history", token).GetAwaiter().GetResult());
                token.ThrowIfCancellationRequested();
                data.Tables.Add(MarketExplorerWinForms.Services.MarketDataApi.ReadTableAsync("api/scanners/premove/live", token).GetAwaiter().GetResult());
                token.ThrowIfCancellationRequested();
                if (data.Tables.Count < 2) return stocks;

                foreach (DataRow row in data.Tables[1].Rows)
                {
                    token.ThrowIfCancellationRequested();
                    // Rows with a missing or non-positive id are dropped. A repeated id replaces
                    // the earlier series.
                    int id = SafeInt(row["ID"]); if (id <= 0) continue;
                    var stock = new StockSeries
                    {
                        Id = id,
                        Name = Convert.ToString(row["NAME"]) ?? string.Empty,
                        LivePrice = SafeDouble(row["LivePrice"]),
                        LiveHigh = SafeDouble(row["LiveHigh"]),
                        LiveLow = SafeDouble(row["LiveLow"]),
                        LiveVolume = SafeDouble(row["LiveVolume"]),
                        ReadAt = Convert.ToDateTime(row["ReadAt"])
                    };
                    stocks[id] = stock;
                }

                foreach (DataRow row in data.Tables[0].Rows)
                {
                    token.ThrowIfCancellationRequested();
                    int id = SafeInt(row["ID"]);
                    if (!stocks.TryGetValue(id, out var stock)) { stock = new StockSeries { Id = id, Name = id.ToString() }; stocks[id] = stock; }
                    DateTime date = SafeDate(row["DT"]);
                    // SafeDate strips the time, so several rows for the same day collapse into one
                    // bar. The first row that passes validation wins, and later ones are skipped.
                    if (!stock.Bars.ContainsKey(date)) AddOrReplaceBar(stock, row);
                }
                return stocks;
            }
        }

        /// <summary>
        /// Validates one history row and stores it as a bar keyed by its day. A row is silently
        /// dropped if it has an invalid date, non-finite or non-positive prices, negative volume,
        /// or a high/low that does not enclose open and close. LoadAllSeries calls it only for
        /// dates not yet present.
        /// </summary>
        static void AddOrReplaceBar(StockSeries stock, DataRow row)
        {
            DateTime date = SafeDate(row["DT"]);
            double open = SafeDouble(row["Open"]), high = SafeDouble(row["High"]), low = SafeDouble(row["Low"]),
                   close = SafeDouble(row["Close"]), volume = SafeDouble(row["Volume"]);
            // Example: open 10, high 9.8, low 9.5 and close 9.7 are rejected because the high is
            // below the open.
            if (date == DateTime.MinValue || !Finite(open) || !Finite(high) || !Finite(low) || !Finite(close) || !Finite(volume)
                || open <= 0 || low <= 0 || close <= 0 || volume < 0 || high < low || high < Math.Max(open, close) || low > Math.Min(open, close)) return;
            stock.Bars[date] = new Bar { Date = date, Open = open, High = high, Low = low, Close = close, Volume = Math.Max(0, volume) };
        }

        /// <summary>
        /// Scores the latest bar against two setups, each capped at 100 points: a pre-move squeeze
        /// near 20-session resistance and an early rebound from support or the 21 EMA. It also
        /// computes a separate distribution score, then decides eligibility, the entry trigger and
        /// the grid text. At least 65 bars are required, so the 50 EMA and the lookbacks have data.
        /// </summary>
        static ScanResult Analyze(StockSeries stock, DateTime marketDate, double minimumTurnover)
        {
            var b = stock.Bars.Values.OrderBy(x => x.Date).ToArray();
            if (b.Length < 65) return null;
            // a is the latest bar and p the one before it. prefix excludes a, so ATR and the range
            // and volume lookbacks describe the base before the current session.
            int i = b.Length - 1; var a = b[i];
            var p = b[i-1]; var prefix = b.Take(i).ToArray(); var c = b.Select(x => x.Close).ToArray();
            var ema9=Ema(c,9);var ema21=Ema(c,21);var ema50=Ema(c,50);var rsi=RsiSeries(c,14);
            // ATR here is a plain average of 14 true ranges over prefix. Zero means no range at
            // all and the stock is skipped, since every band below is a multiple of it.
            double atr=Atr(prefix,14);
            if (atr<=0) return null;
            // b.Skip(i-20).Take(20) yields indices i-20..i-1, the 20 bars before the latest one,
            // so resistance and support never include the bar being judged.
            var baseBars=b.Skip(i-20).Take(20).ToArray();
            double avgVol=baseBars.Average(x=>x.Volume);
            double avgTurnover=baseBars.Average(x=>x.Close*x.Volume);
            // Relative volume of the latest bar against that 20-bar average. For example, 300,000
            // traded on a 200,000 average gives 1.5.
            double rvol=avgVol>0?a.Volume/avgVol:0;
            // cmfPrev is the same 20-bar CMF ending four bars earlier. This lets moneyFlow reward
            // flow that is rising while still slightly negative.
            double cmf=Cmf(b,20),cmfPrev=Cmf(b.Take(b.Length-4).ToArray(),20); bool obv=IsObvRising(b,6);
            // compression is the 5-bar ATR divided by the 20-bar ATR; for example, 0.34 / 0.50 =
            // 0.68 passes the 0.85 squeeze test. The 1e-9 floor avoids dividing by zero.
            double avwap=AnchoredVwap(b,20); double atrShort=Atr(prefix,5),atrLong=Atr(prefix,20),compression=atrShort/Math.Max(atrLong,1e-9);
            // distance is how far below resistance the close sits, in percent. For example,
            // resistance 10.20 and close 10.00 give 2%; the value is negative when the close is
            // above resistance.
            var res=baseBars.Max(x=>x.High); var sup=baseBars.Min(x=>x.Low); double distance=(res-a.Close)/a.Close*100;
            // Position of the close within the bar's range, 0 at the low and 1 at the high. A bar
            // with no range counts as 0.5.
            double closeLocation=(a.High>a.Low)?(a.Close-a.Low)/(a.High-a.Low):.5;
            bool trend=ema21[i]>=ema50[i] && ema21[i]>=ema21[i-5];
            // Sharp-decline test: the close is below a falling 50 EMA and more than 1.5 ATR under
            // the 21 EMA. It blocks eligibility and adds to the distribution score.
            bool sharpDecline=a.Close<ema50[i] && ema50[i]<ema50[i-5] && a.Close<ema21[i]-1.5*atr;
            // The close must be between 0.8% above and 3% below resistance and also within 1.5 ATR
            // of it. Both must hold, so a wide ATR cannot widen the percent window.
            bool resistanceZone=distance>=-.8 && distance<=3.0 && Math.Abs(res-a.Close)<=1.5*atr;
            bool compAvailable=compression<=.85;
            // rangeShort is the range of the older half of the base (i-20..i-11), and
            // rangeLongerShort is the range of the last five prior bars (i-5..i-1). contraction
            // needs the recent range to be at most 65% of the older one; for example, 0.40 against
            // 0.70 passes.
            var rangeShort=baseBars.Take(10).Max(x=>x.High)-baseBars.Take(10).Min(x=>x.Low);
            var rangeLongerShort=prefix.Skip(prefix.Length-5).Select(x=>x.High).Max()-prefix.Skip(prefix.Length-5).Select(x=>x.Low).Min();
            bool contraction=rangeShort>0 && rangeLongerShort<=rangeShort*.65;
            // The lowest low of bars i-5..i-1 must exceed the lowest low of bars i-10..i-6.
            bool higherLows=prefix.Skip(prefix.Length-5).Select(x=>x.Low).Min()>prefix.Skip(prefix.Length-10).Take(5).Select(x=>x.Low).Min();
            // For volumeCalm, the last five prior bars must average under 80% of the 20-bar
            // average volume.
            double baseAverageVol=prefix.Skip(prefix.Length-5).Average(x=>x.Volume);
            bool volumeCalm=avgVol>0 && baseAverageVol<avgVol*.8;
            bool moneyFlow = cmf>.03 || (cmf>-.03 && cmf>cmfPrev+.04 && obv);

            // Pre-move weights add up to 100 (15+15+15+10+10+10+10+5+5+5), and so do rebound
            // weights (20+15+15+15+10+10+10+5). Both scores therefore share the 0..100 range of
            // the minimum-score control. AddScore records a reason only for points actually
            // awarded.
            int score=0, reboundScore=0; var reasons=new List<string>(); var reboundReasons=new List<string>();
            AddScore(trend,15,"اتجاه متوسط متماسك",ref score,reasons);
            AddScore(resistanceZone,15,"قرب مقاومة 20 جلسة دون امتداد",ref score,reasons);
            AddScore(compAvailable,15,"انكماش متوسط المدى",ref score,reasons);
            AddScore(contraction,10,"تضيق نطاق القاعدة",ref score,reasons);
            AddScore(moneyFlow,10,"تحسن تدفق الحجم",ref score,reasons);
            AddScore(obv,10,"رصيد الحجم صاعد",ref score,reasons);
            // The volume point has two routes, and its reason text names the calm route whenever
            // that holds: calm base volume, or RVOL of 1.1..2.5 with a close in the top 40% of the
            // bar.
            AddScore(volumeCalm || (rvol>=1.1 && rvol<=2.5 && closeLocation>=.6),10,volumeCalm?"هدوء الحجم داخل القاعدة":"نشاط حجم مع إغلاق علوي",ref score,reasons);
            AddScore(higherLows,5,"قيعان قصيرة صاعدة",ref score,reasons);
            AddScore(a.Close>=avwap,5,"فوق متوسط السعر المرجح بالحجم",ref score,reasons);
            AddScore(rsi[i]>=45 && rsi[i]<=68,5,"زخم متوازن",ref score,reasons);

            // Support test: the low came within 0.6 ATR of 20-bar support on either side while the
            // close held at or above it. ema21Defense additionally requires trend.
            bool supportTest=a.Low<=sup+.6*atr && a.Close>=sup && a.Low>=sup-.6*atr;
            bool ema21Defense=a.Low<=ema21[i]+.35*atr && a.Close>= ema21[i] && trend;
            // A rejection candle closes up and in the top 35% of its range. It also needs either a
            // lower wick of at least 35% of the range, or an open at or below the prior close and
            // a close above the prior open after a down bar.
            bool rejection=a.Close>a.Open && closeLocation>=.65 && (Math.Min(a.Open,a.Close)-a.Low>=.35*Math.Max(a.High-a.Low,1e-9) || (a.Open<=p.Close && a.Close>p.Open && p.Close<p.Open));
            // RSI must have climbed at least 3 points over two bars while staying in 32..62; for
            // example, 38 rising to 42 passes.
            bool momentum=rsi[i]>=rsi[i-2]+3 && rsi[i]>=32 && rsi[i]<=62;
            bool shortRecovery=a.Close>p.High || (a.Close>=ema9[i] && p.Close<ema9[i-1]);
            bool volumeRecovery=rvol>=1.1 && closeLocation>=.65;
            // Takes seven RSI values from the latest eight, excluding the current bar's, and looks
            // for a dip under 40. A 21 EMA defense also counts as an earlier dip.
            bool weakness=rsi.Skip(Math.Max(0,rsi.Length-8)).Take(7).Min()<40 || ema21Defense;
            AddScore(supportTest || ema21Defense,20,ema21Defense?"استعادة متوسط الاتجاه بعد تراجع":"اختبار دعم 20 جلسة",ref reboundScore,reboundReasons);
            AddScore(rejection,15,"شمعة رفض للهبوط",ref reboundScore,reboundReasons);
            AddScore(momentum,15,"تحسن RSI",ref reboundScore,reboundReasons);
            AddScore(shortRecovery,15,"استعادة مستوى سعري قصير",ref reboundScore,reboundReasons);
            AddScore(volumeRecovery,10,"تحسن الحجم مع الارتداد",ref reboundScore,reboundReasons);
            AddScore(moneyFlow || (cmf>cmfPrev && obv),10,"تحسن التدفق مقارنة بالسابق",ref reboundScore,reboundReasons);
            AddScore(weakness,10,"تراجع سابق قابل للرصد",ref reboundScore,reboundReasons);
            AddScore(!sharpDecline,5,"غياب تسارع هابط حاد",ref reboundScore,reboundReasons);

            // The distribution score sums to at most 100. A score of 40 or more blocks
            // eligibility, and 60 or more relabels the row as possible distribution regardless of
            // setups. For example, RVOL 1.8 with a close in the lower third (35) plus CMF -0.10
            // (25) gives 60.
            int distribution=0;
            if(rvol>=1.5 && closeLocation<.35) distribution+=35;
            if(cmf<-.08) distribution+=25;
            if(!obv && a.Close<p.Close) distribution+=15;
            if(a.Close<sup) distribution+=15;
            if(sharpDecline) distribution+=10;
            // Five-bar change from the close of b[Length-6]. Above 10% counts as extended, as do a
            // close more than 2.5 ATR above the 21 EMA and RSI above 75.
            double change5=(a.Close/b[b.Length-6].Close-1)*100;
            bool extended=a.Close>ema21[i]+2.5*atr || rsi[i]>75 || change5>10;
            // Liquidity also needs volume on the latest bar and on at least 18 of the 20 base
            // bars.
            bool liquid=avgTurnover>=minimumTurnover && avgVol>0 && a.Volume>0 && baseBars.Count(x=>x.Volume>0)>=18;
            // The stock's last bar must be the market-wide latest date and at most seven days
            // older than the local date.
            bool dateRecent=a.Date==marketDate && (DateTime.Today-a.Date).TotalDays<=7;
            // Checks each of the last five opens against the prior close. Any gap over 15% blocks
            // eligibility and adds a split-or-adjustment warning.
            bool dataGap=b.Skip(b.Length-5).Select((x,index)=>Math.Abs(x.Open/b[b.Length-6+index].Close-1)).Any(x=>x>.15);

            // Structural eligibility is separate from score: a setup can reach 65 points yet fail
            // a required condition, or pass every condition with a low score.
            bool eligiblePreMove=resistanceZone && trend && (compAvailable || contraction) && moneyFlow;
            bool eligibleRebound=(supportTest || ema21Defense) && weakness && momentum && (rejection || shortRecovery);
            // When both setups qualify, the rebound is used only if it scores strictly higher; a
            // tie stays pre-move. When neither qualifies, the grid shows the higher of the two
            // scores.
            bool usingRebound=eligibleRebound && (!eligiblePreMove || reboundScore>score);
            int visibleScore=usingRebound ? reboundScore : score;
            if (!eligiblePreMove && !eligibleRebound) visibleScore=Math.Max(score,reboundScore);
            bool eligible=(eligiblePreMove||eligibleRebound) && liquid && dateRecent && !extended && !dataGap && distribution<40 && !sharpDecline;
            string classification=usingRebound?"ارتداد مبكر":"قبل التحرك";
            // The trigger is the previous bar's high for a rebound and the 20-bar resistance
            // otherwise, plus 0.1 ATR. For example, resistance 10.00 and ATR 0.20 give 10.02.
            double trigger=usingRebound?p.High:res;
            // confirmed judges the latest daily bar against the trigger. It requires RVOL of at
            // least 1.1 for rebounds or 1.3 for pre-move, and a close in the top 35%.
            bool confirmed=eligible && visibleScore>=65 && a.Close>trigger+.1*atr && rvol>=(usingRebound?1.1:1.3) && closeLocation>=.65;
            // Each failed gate adds a warning; an empty list yields the generic caution text
            // instead.
            var missing=new List<string>(); if(!dateRecent)missing.Add("السجل قديم أو متأخر عن آخر تاريخ في السوق"); if(!liquid)missing.Add("سيولة أقل من الحد أو جلسات بحجم صفري"); if(extended)missing.Add("السعر ممتد؛ انتظار تهدئة"); if(dataGap)missing.Add("فجوة غير معتادة؛ تحقق من التجزئة أو تعديل الأسعار"); if(distribution>=40)missing.Add("ضغط بيع مرتفع"); if(sharpDecline)missing.Add("اتجاه هابط حاد");
            if(!eligiblePreMove&&!eligibleRebound) missing.Add("بنية الفرصة غير مكتملة");
            if(visibleScore<65) missing.Add("قوة الشروط دون الحد الأساسي 65");
            if(usingRebound && a.Close<ema50[i]) missing.Add("ارتداد عكس الاتجاه المتوسط");
            // The reason text follows the score actually shown. Rebound reasons appear when the
            // rebound is used, or when neither setup qualifies and the rebound scored higher.
            var reasonList = usingRebound || (!eligiblePreMove && reboundScore>score) ? reboundReasons : reasons;

            // Eligible on the result also requires the shown score to reach 65. The classification
            // strings set here are compared literally by ApplyViewFilter, ApplyLiveQuote and
            // Dgv_CellFormatting.
            return new ScanResult { Id=stock.Id,Name=stock.Name,Close=a.Close,Direction=trend?(a.Close>ema9[i]?"صاعد قوي":"صاعد"):(sharpDecline?"هابط":"عرضي/انتقالي"),
                Score=visibleScore,PreMoveScore=score,ReboundScore=reboundScore,DistributionScore=distribution,Eligible=eligible && visibleScore>=65,
                Classification=distribution>=60 ? "تصريف محتمل" : (eligible ? classification : "غير مؤهل"),
                Readiness=confirmed?"تحقق التأكيد بالسجل":(eligible && visibleScore>=65?"انتظار التأكيد":"مراقبة فقط"),
                Trigger=trigger+.1*atr,Support=sup,Rsi=rsi[i],Turnover=avgTurnover,
                Confirmation=$"إغلاق أعلى {trigger+.1*atr:N2}، وحجم نسبي ≥ {(usingRebound?1.1:1.3):N1}، وإغلاق بالثلث العلوي",
                Outlook=eligible&&visibleScore>=65?(usingRebound?"احتمال استمرار الارتداد إذا ثبت الدعم وتحقق التأكيد":"احتمال خروج صاعد من القاعدة عند تجاوز المقاومة وتحقق التأكيد"):"لا توجد أفضلية كافية وفق الشروط",
                Warning=missing.Count==0?"إشارة احتمالية؛ راقب فشل التأكيد وكسر الدعم":string.Join("؛ ",missing),
                Rvol=rvol,Cmf=cmf,Obv=obv?"صاعد":"ضعيف",Avwap20=avwap,Resistance=res,DistancePercent=distance,Compression=compression,
                Reasons=string.Join("، ",reasonList),LastDate=a.Date };
        }

        /// <summary>
        /// Overlays the live quote onto a scored result. It sets the current price, the change
        /// against the last daily close and the session high. It then rewrites Readiness,
        /// Confirmation and Outlook from the live price, live RVOL and position in the live range.
        /// Without a positive finite price, only the session high and read time are set, and
        /// Readiness reports no current data.
        /// </summary>
        static void ApplyLiveQuote(StockSeries stock, ScanResult result)
        {
            result.Readiness = "لا تتوفر بيانات حالية";
            double current = stock.LivePrice;
            // The live high is kept only when it is positive and not below a valid current price.
            // With no valid current price, any positive high is kept.
            if (Finite(stock.LiveHigh) && stock.LiveHigh>0 && (!Finite(current) || current<=0 || stock.LiveHigh>=current)) result.SessionHigh=stock.LiveHigh;
            result.ReadAt = stock.ReadAt;
            if(!Finite(current) || current<=0) return;
            result.CurrentPrice = current;
            result.ReadAt = stock.ReadAt;
            // For example, a last close of 10.00 and a current price of 10.35 give a 3.5% change.
            result.ChangePercent = (current/result.Close-1)*100;
            // Averages the latest 20 stored bars, including the latest daily bar. Stocks reaching
            // here have at least 65 bars, so the average always has data.
            double averageVolume = stock.Bars.Values.Reverse().Take(20).Average(b=>b.Volume);
            bool rangeValid = Finite(stock.LiveHigh) && Finite(stock.LiveLow) && stock.LiveLow>0 && stock.LiveHigh>stock.LiveLow && current>=stock.LiveLow && current<=stock.LiveHigh;
            bool volumeValid = Finite(stock.LiveVolume) && stock.LiveVolume>0 && averageVolume>0;
            double rvol = volumeValid ? stock.LiveVolume/averageVolume : 0;
            result.LiveRvol = volumeValid ? rvol : null;
            // The required RVOL follows the classification text, so a row labelled as not eligible
            // or as distribution uses the pre-move threshold of 1.3.
            double requiredRvol=result.Classification=="ارتداد مبكر"?1.1:1.3;
            // For example, low 9.80, high 10.40 and current 10.30 give 0.50 / 0.60 = 0.83, above
            // the 0.65 threshold.
            double closeLocation = rangeValid ? (current - stock.LiveLow)/(stock.LiveHigh-stock.LiveLow) : 0;
            bool priceConfirmed = current>result.Trigger;
            // A live confirmation needs everything at once: eligibility, a price above both
            // trigger and support, a consistent live range and volume, enough RVOL, and a strong
            // position in the range.
            result.LiveConfirmed = result.Eligible && priceConfirmed && current>=result.Support && rangeValid && volumeValid && rvol>=requiredRvol && closeLocation>=.65;
            // Readiness is chosen in priority order: a support break first, then a price below the
            // trigger (noting a session high that had crossed it), then above the trigger but not
            // eligible, then fully confirmed, and otherwise a price-only break.
            if (current<result.Support) result.Readiness="كسر الدعم";
            else if(!priceConfirmed) result.Readiness= result.SessionHigh.HasValue && result.SessionHigh.Value>result.Trigger ? "تراجع دون مستوى التأكيد" : "لم يتجاوز مستوى التأكيد";
            else if(!result.Eligible) result.Readiness="فوق المستوى — غير مؤهل فنيا";
            else if(result.LiveConfirmed) result.Readiness="تجاوز مؤيد بالحجم والزخم";
            else result.Readiness="تجاوز سعري فقط";
            result.LiveStatus = "DailyPrice — وقت تحديث المصدر غير متاح";
            string volumeText = volumeValid ? $"الحجم النسبي {rvol:N2} من حد {requiredRvol:N1}: {(rvol>=requiredRvol?"مستوف":"غير مستوف حتى الآن")}" : "بيانات الحجم غير متاحة";
            string rangeText = rangeValid ? $"موضع السعر داخل النطاق {closeLocation:P0}: {(closeLocation>=.65?"قوي":"دون حد 65%")}" : "نطاق الجلسة غير متاح";
            // Live RVOL compares partial-session volume with full-session averages, and the
            // confirmation text states this to the user.
            result.Confirmation = volumeText + "؛ " + rangeText + ". الحجم مقارنة بمتوسط 20 جلسة كاملة وليس بنفس وقت الجلسة؛ لا يثبت الثبات الزمني.";
            result.Outlook = result.LiveConfirmed ? "السعر فوق المستوى مع استيفاء الحجم وموضع السعر؛ هذه قراءة حالية وليست تأكيد إغلاق نهائي" : (priceConfirmed ? "السعر تجاوز المستوى؛ تأييد الحجم والزخم منفصل عن تحقق الهدف السعري" : "السعر دون مستوى التأكيد حاليا");
        }

        /// <summary>
        /// NaN and both infinities count as not finite; every price check calls this before
        /// comparing.
        /// </summary>
        static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Wilder RSI: the first period changes seed the average gain and loss, then each later
        /// change is smoothed as (previous × (period−1) + new) / period. Entries before index
        /// period stay 50, as does a flat stretch, and no losses at all gives 100. For example, an
        /// average gain of 0.3 and loss of 0.1 give RS 3 and RSI 75.
        /// </summary>
        static double[] RsiSeries(double[] values,int period){
            var result=Enumerable.Repeat(50d,values.Length).ToArray();
            if(values.Length<=period) return result;
            double gain=0,loss=0;
            for(int i=1;i<=period;i++){double d=values[i]-values[i-1];gain+=Math.Max(d,0);loss+=Math.Max(-d,0);}
            gain/=period;loss/=period;
            for(int i=period;i<values.Length;i++){
                if(i>period){double d=values[i]-values[i-1];gain=(gain*(period-1)+Math.Max(d,0))/period;loss=(loss*(period-1)+Math.Max(-d,0))/period;}
                result[i]=gain+loss==0?50:(loss==0?100:100-100/(1+gain/loss));
            }
            return result;
        }

        /// <summary>
        /// Adds the points and the reason only when the condition holds, so reason lists name
        /// exactly the awarded items.
        /// </summary>
        static void AddScore(bool condition,int points,string reason,ref int score,List<string> reasons)
        { if(!condition)return; score+=points; reasons.Add(reason); }
        /// <summary>
        /// Exponential average seeded with the first value, using weight k = 2/(period+1), for
        /// example 0.2 for period 9. Early values lean heavily on that seed.
        /// </summary>
        static double[] Ema(double[] values,int period){
            var r=new double[values.Length]; if(values.Length==0)return r;
            double k=2.0/(period+1); r[0]=values[0];
            for(int i=1;i<values.Length;i++)r[i]=values[i]*k+r[i-1]*(1-k);
            return r;
        }
        /// <summary>
        /// Chaikin money flow over the last period bars. Each bar's multiplier ((C−L)−(H−C))/(H−L)
        /// runs from −1 at the low to +1 at the high and is weighted by volume. Zero-range bars
        /// count as 0, and zero total volume returns 0. For example, a bar closing at its high
        /// gives +1.
        /// </summary>
        static double Cmf(Bar[] bars,int period){
            int start=Math.Max(0,bars.Length-period); double num=0,den=0;
            for(int i=start;i<bars.Length;i++){double range=bars[i].High-bars[i].Low;double mfm=range>0?((bars[i].Close-bars[i].Low)-(bars[i].High-bars[i].Close))/range:0;num+=mfm*bars[i].Volume;den+=bars[i].Volume;}
            return den>0?num/den:0;
        }
        /// <summary>
        /// On-balance volume accumulated from the first bar, adding volume on up closes and
        /// subtracting it on down closes. It is rising when the last value beats the value lookback
        /// bars earlier, clamped to the first bar for short arrays.
        /// </summary>
        static bool IsObvRising(Bar[] bars,int lookback){
            double[] obv=new double[bars.Length];
            for(int i=1;i<bars.Length;i++){obv[i]=obv[i-1];if(bars[i].Close>bars[i-1].Close)obv[i]+=bars[i].Volume;else if(bars[i].Close<bars[i-1].Close)obv[i]-=bars[i].Volume;}
            int old=Math.Max(0,bars.Length-1-lookback);return obv[bars.Length-1]>obv[old];
        }
        /// <summary>
        /// Volume-weighted typical price (H+L+C)/3 over the last period bars. It returns 0 without
        /// volume, in which case any positive close counts as above it.
        /// </summary>
        static double AnchoredVwap(Bar[] bars,int period){
            int start=Math.Max(0,bars.Length-period);double num=0,den=0;
            for(int i=start;i<bars.Length;i++){double tp=(bars[i].High+bars[i].Low+bars[i].Close)/3;num+=tp*bars[i].Volume;den+=bars[i].Volume;}
            return den>0?num/den:0;
        }

        /// <summary>
        /// Simple mean of true ranges over the last period bars. start is at least 1 because each
        /// true range needs the previous close. For example, high 10.5, low 10.1 and prior close
        /// 9.9 give max(0.4, 0.6, 0.2) = 0.6.
        /// </summary>
        static double Atr(Bar[] bars,int period){
            int start=Math.Max(1,bars.Length-period);var list=new List<double>();
            for(int i=start;i<bars.Length;i++){double tr=Math.Max(bars[i].High-bars[i].Low,Math.Max(Math.Abs(bars[i].High-bars[i-1].Close),Math.Abs(bars[i].Low-bars[i-1].Close)));list.Add(tr);}
            return list.Count>0?list.Average():0;
        }

        /// <summary>
        /// Column order here must match the positional values in Rows.Add below. The column names
        /// are the keys used by ApplyViewFilter, FormatColumns, UpdateDetails and the grid
        /// handlers, so renaming one means updating them all.
        /// </summary>
        static DataTable BuildResultTable(IEnumerable<ScanResult> results)
        {
            var table = new DataTable();
            table.Columns.Add("الرمز", typeof(int));
            table.Columns.Add("الاسم", typeof(string));
            table.Columns.Add("الإغلاق", typeof(double));
            table.Columns.Add("الاتجاه", typeof(string));
            table.Columns.Add("الدرجة", typeof(int));
            table.Columns.Add("التصنيف", typeof(string));
            table.Columns.Add("درجة التصريف", typeof(int));
            table.Columns.Add("RVOL", typeof(double));
            table.Columns.Add("CMF20", typeof(double));
            table.Columns.Add("OBV", typeof(string));
            table.Columns.Add("VWAP20", typeof(double));
            table.Columns.Add("المقاومة", typeof(double));
            table.Columns.Add("البعد %", typeof(double));
            table.Columns.Add("ضغط ATR", typeof(double));
            table.Columns.Add("الأسباب", typeof(string));
            table.Columns.Add("آخر تاريخ", typeof(DateTime));
            foreach (string column in new[] { "جاهزية الدخول", "تأكيد الدخول", "التوقع", "تحذير" })
                table.Columns.Add(column, typeof(string));
            foreach (string column in new[] { "مستوى التأكيد", "الدعم", "RSI14", "متوسط السيولة" })
            table.Columns.Add(column, typeof(double));
            table.Columns.Add("درجة التحرك", typeof(int));
            table.Columns.Add("درجة الارتداد", typeof(int));
            table.Columns.Add("مؤهل", typeof(bool));
            table.Columns.Add("السعر الحالي", typeof(double));
            table.Columns.Add("التغير %", typeof(double));
            table.Columns.Add("الحجم النسبي الحالي", typeof(double));
            table.Columns.Add("وقت القراءة", typeof(DateTime));
            table.Columns.Add("حالة المصدر", typeof(string));
            table.Columns.Add("تأكيد لحظي", typeof(bool));
            table.Columns.Add("هدف الارتداد", typeof(double));
            table.Columns.Add("حقق الهدف", typeof(string));
            table.Columns.Add("أعلى الجلسة", typeof(double));
            // Boxing a null Nullable gives null, so ?? stores DBNull.Value, which the grid shows
            // as a dash through NullValue.
            foreach (var r in results)
                table.Rows.Add(r.Id, r.Name, r.Close, r.Direction, r.Score, r.Classification, r.DistributionScore, r.Rvol, r.Cmf, r.Obv, r.Avwap20, r.Resistance, r.DistancePercent, r.Compression, r.Reasons, r.LastDate,
                    r.Readiness, r.Confirmation, r.Outlook, r.Warning, r.Trigger, r.Support, r.Rsi, r.Turnover,
                    r.PreMoveScore, r.ReboundScore, r.Eligible, (object)r.CurrentPrice ?? DBNull.Value,
                    (object)r.ChangePercent ?? DBNull.Value, (object)r.LiveRvol ?? DBNull.Value, (object)r.ReadAt ?? DBNull.Value, r.LiveStatus, r.LiveConfirmed,
                    r.ReboundTarget, r.TargetStatus, (object)r.SessionHigh ?? DBNull.Value);
            return table;
        }

        /// <summary>
        /// Prepares text for a LIKE literal in a DataView filter. A single quote is doubled, and
        /// brackets and wildcards are wrapped in brackets so they match literally. For example,
        /// 50%'s becomes 50[%]''s.
        /// </summary>
        static string EscapeFilterText(string value)
        {
            return string.Concat(value.Select(c => c == '\'' ? "''" :
                c == '[' ? "[[]" : c == ']' ? "[]]" : c == '%' ? "[%]" : c == '*' ? "[*]" : c.ToString()));
        }

        /// <summary>
        /// Rebinds the grid to a new filtered view over _allResults while keeping the user's place.
        /// The selected stock, top visible stock, horizontal scroll, sort and current column are
        /// captured before the DataSource swap resets them, then restored afterwards by stock id.
        /// </summary>
        void ApplyViewFilter()
        {
            if (_allResults == null || _closing) return;
            int? selectedId = GetSelectedId();
            int scroll = dgv.FirstDisplayedScrollingRowIndex;
            int? topId = scroll < 0 || scroll >= dgv.Rows.Count ? null : SafeInt(dgv.Rows[scroll].Cells["الرمز"].Value); // Mono gives 0 for an empty grid
            int horizontalOffset = dgv.HorizontalScrollingOffset;
            string savedSort = (dgv.DataSource as DataView)?.Sort;
            string savedCurrentColumn = dgv.CurrentCell?.OwningColumn.Name;
            string mode = Convert.ToString(cmbResultMode.SelectedItem) ?? "";
            string search = EscapeFilterText(txtSearch.Text.Trim());
            // The minimum score applies in every mode except possible distribution, which replaces
            // it with a classification match alone.
            var filters = new List<string> { $"[الدرجة] >= {(int)nudMinimumScore.Value}" };
            if (mode=="الفرص المؤهلة") filters.Add("[مؤهل] = true");
            else if (mode=="قبل التحرك") filters.Add("[مؤهل] = true AND [التصنيف] = 'قبل التحرك'");
            else if (mode=="فرص الارتداد") filters.Add("[مؤهل] = true AND [التصنيف] = 'ارتداد مبكر'");
            else if (mode=="تحقق التأكيد") filters.Add("[مؤهل] = true AND [تأكيد لحظي] = true");
            else if (mode=="تصريف محتمل") { filters.Clear(); filters.Add("[التصنيف] = 'تصريف محتمل'"); }
            // The id is converted to text so a partial number matches; for example, typing 12
            // finds 1203.
            if (search.Length>0) filters.Add($"(CONVERT([الرمز], 'System.String') LIKE '%{search}%' OR [الاسم] LIKE '%{search}%')");

            dgv.DataSource = new DataView(_allResults) { RowFilter = string.Join(" AND ", filters),
                // Preserve the operator's manual header sorting across the 25-second refresh.
                // Only an uninitialized grid gets the market-opportunity default.
                Sort = string.IsNullOrEmpty(savedSort) ? "[الدرجة] DESC, [RVOL] DESC" : savedSort };
            // Columns are regenerated with the new DataSource, so visibility, widths and formats
            // must be reapplied each time.
            FormatColumns();
            RestoreSelection(selectedId);
            if (dgv.CurrentRow != null && savedCurrentColumn != null && dgv.Columns.Contains(savedCurrentColumn)
                && dgv.Columns[savedCurrentColumn].Visible)
                dgv.CurrentCell = dgv.CurrentRow.Cells[savedCurrentColumn];
            // Scroll restoration looks up the previously top stock by id. If that stock was
            // filtered out, the grid keeps its default position.
            if (topId.HasValue)
            {
                foreach (DataGridViewRow row in dgv.Rows)
                    if (SafeInt(row.Cells["الرمز"].Value) == topId.Value)
                    {
                        dgv.FirstDisplayedScrollingRowIndex = row.Index; break;
                    }
            }
            dgv.HorizontalScrollingOffset = horizontalOffset;
            UpdateDetails();
        }

        /// <summary>
        /// Shows the core columns in a fixed order, or every column when detailed indicators are
        /// checked; four flag and time columns stay hidden either way. In core mode, widths fill
        /// the grid by weight with minimums; otherwise, fixed pixel widths allow horizontal
        /// scrolling.
        /// </summary>
        void FormatColumns()
        {
            if (dgv.Columns.Count == 0) return;
            string[] keep = { "الرمز", "الاسم", "الإغلاق", "آخر تاريخ", "السعر الحالي", "أعلى الجلسة", "التغير %", "الدرجة", "جاهزية الدخول", "مستوى التأكيد", "هدف الارتداد", "حقق الهدف" };
            int i = 0;
            foreach (DataGridViewColumn c in dgv.Columns)
            {
                c.Visible = c.Name != "مؤهل" && c.Name != "تأكيد لحظي" && c.Name != "التصنيف" && c.Name != "وقت القراءة" && (keep.Contains(c.Name) || chkTechnical.Checked);
                c.SortMode = DataGridViewColumnSortMode.Automatic;
                c.DefaultCellStyle.NullValue="—";
                if(c.ValueType==typeof(double)) c.DefaultCellStyle.Format="N2";
            }
            // DisplayIndex is set in keep order, so the core columns lead and any shown technical
            // columns follow them.
            foreach (string c in keep) dgv.Columns[c].DisplayIndex = i++;
            dgv.Columns["الدرجة"].HeaderText = "قوة الشروط";
            dgv.Columns["التصنيف"].HeaderText = "حالة الفرصة";
            dgv.Columns["هدف الارتداد"].HeaderText = "هدف الارتداد 2.5%";
            dgv.Columns["هدف الارتداد"].ToolTipText = "مستوى التأكيد × 1.025، مقرب إلى منزلتين عشريتين";
            dgv.Columns["حقق الهدف"].ToolTipText = "أعلى الجلسة ≥ الهدف، بصرف النظر عن الحجم؛ تحقق سعري وليس إثبات تنفيذ صفقة بعد إشارة الدخول";
            dgv.Columns["الإغلاق"].HeaderText = "إغلاق أمس";
            dgv.Columns["الإغلاق"].ToolTipText = "إغلاق آخر جلسة مسجلة قبل اليوم؛ راجع تاريخ الجلسة بجانبه";
            dgv.Columns["آخر تاريخ"].HeaderText = "تاريخ الإغلاق";
            dgv.Columns["وقت القراءة"].ToolTipText = "وقت قراءة قاعدة البيانات وليس وقت تحديث السعر في المصدر";
            if (!chkTechnical.Checked)
            {
                dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                // There is one weight per entry of keep, in the same order. Adding a column to
                // keep needs a matching weight here, or the loop indexes past the array.
                float[] weights = { 48F, 110F, 70F, 85F, 75F, 75F, 65F, 60F, 195F, 80F, 80F, 145F };
                for (int index=0;index<keep.Length;index++)
                {
                    var column=dgv.Columns[keep[index]];
                    column.MinimumWidth=column.Name=="جاهزية الدخول"?190:column.Name=="حقق الهدف"?145:column.Name=="الاسم"?110:65;
                    column.FillWeight=weights[index];
                }
            }
            else
            {
                dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                foreach (DataGridViewColumn c in dgv.Columns) c.Width = 100;
                SetColumn("الاسم",150); SetColumn("التصنيف",130); SetColumn("جاهزية الدخول",240);
                SetColumn("هدف الارتداد",135); SetColumn("حقق الهدف",175);
                SetColumn("الأسباب",440); SetColumn("تأكيد الدخول",430); SetColumn("التوقع",430);
                SetColumn("تحذير",400);
            }
            dgv.Columns["وقت القراءة"].DefaultCellStyle.Format = "HH:mm:ss";
            dgv.Columns["CMF20"].DefaultCellStyle.Format = "N3";
            dgv.Columns["آخر تاريخ"].DefaultCellStyle.Format = "yyyy-MM-dd";
        }
        void SetColumn(string name,int width,string format=null){ if(!dgv.Columns.Contains(name))return; dgv.Columns[name].Width=width; if(!string.IsNullOrWhiteSpace(format))dgv.Columns[name].DefaultCellStyle.Format=format; }
        /// <summary>
        /// Sets the 2.5% target from the trigger and records whether the session high or current
        /// price reached it. For rows that did, Readiness and Outlook are replaced with
        /// target-specific text. For example, a trigger of 10.02 gives 10.2705, rounded to 10.27.
        /// </summary>
        void UpdateTargets(IEnumerable<ScanResult> results)
        {
            foreach (var result in results)
            {
                result.ReboundTarget=Math.Round(result.Trigger*1.025,2,MidpointRounding.AwayFromZero);
                bool targetReached=(result.SessionHigh.HasValue && result.SessionHigh.Value>=result.ReboundTarget)
                    || (result.CurrentPrice.HasValue && result.CurrentPrice.Value>=result.ReboundTarget);
                result.TargetStatus=targetReached?"نعم — حقق الهدف":(result.SessionHigh.HasValue?"لم يتحقق":"الأعلى غير متاح للتحقق");
                if(!targetReached) continue;
                // For a reached target, Readiness is chosen in order: no current price, still at
                // or above the target, below support, back at or below the trigger, or between
                // trigger and target.
                result.Readiness=!result.CurrentPrice.HasValue?"حقق الهدف — الحالي غير متاح":(result.CurrentPrice.Value>=result.ReboundTarget?"حقق الهدف — السعر عنده أو أعلى":(result.CurrentPrice.Value<result.Support?"حقق الهدف ثم كسر الدعم":(result.CurrentPrice.Value<=result.Trigger?"حقق الهدف ثم عاد دون التأكيد":"حقق الهدف ثم تراجع دونه")));
                // Do not reuse generic current-price wording for a target result. This field is the
                // row explanation, so it must explicitly say what "target reached" actually means.
                result.Outlook="بلغ السعر هدف 2.5% خلال الجلسة المتاحة في المصدر؛ لا يعني ذلك تنفيذ دخول أو بلوغ الهدف بعد إشارة الدخول. حالة السعر الحالية: "+result.Readiness;
            }
        }

        /// <summary>
        /// Compares each row's live price with the value stored from the previous scan and starts a
        /// flash on any change. The first sighting only stores a baseline, and stocks absent from
        /// this scan lose their baseline.
        /// </summary>
        void TrackPriceChanges(DataTable results)
        {
            long now=Environment.TickCount64;
            var present=new HashSet<int>();
            foreach(DataRow row in results.Rows)
            {
                int id=SafeInt(row["الرمز"]);
                double current=SafeDouble(row["السعر الحالي"]);
                // A missing live reading must not retain a stale baseline and trigger a false flash
                // when the next valid daily price is delivered.
                if(id<=0 || !Finite(current) || current<=0)
                {
                    previousPrices.Remove(id);
                    priceFlashes.Remove(id);
                    continue;
                }
                present.Add(id);
                if(previousPrices.TryGetValue(id,out var previous) && current!=previous)
                    priceFlashes[id]=new PriceFlash{Up=current>previous,StartedAt=now};
                previousPrices[id]=current;
            }
            // ToArray snapshots the keys before removal, because a dictionary cannot be modified
            // while it is being enumerated.
            foreach(int id in previousPrices.Keys.Where(id=>!present.Contains(id)).ToArray()) { previousPrices.Remove(id); priceFlashes.Remove(id); }
            // UI jobs keep a timer alive only while live prices are actually changing.
            if(priceFlashes.Count>0) priceFlashTimer.Start();
        }

        /// <summary>
        /// Drops flashes older than PriceFlashMilliseconds and repaints the price column, so
        /// CellFormatting recomputes each blink phase.
        /// </summary>
        void RefreshPriceFlashes()
        {
            if(_closing || IsDisposed) return;
            long now=Environment.TickCount64;
            foreach(int id in priceFlashes.Where(x=>now-x.Value.StartedAt>=PriceFlashMilliseconds).Select(x=>x.Key).ToArray()) priceFlashes.Remove(id);
            if(dgv.Columns.Contains("السعر الحالي")) dgv.InvalidateColumn(dgv.Columns["السعر الحالي"].Index);
            if(priceFlashes.Count==0) priceFlashTimer.Stop();
        }

        /// <summary>
        /// Colours cells at paint time: green on reached targets, a blink on changed prices, and
        /// eligibility or distribution colours on the classification, readiness and score columns.
        /// For the first two, the selection colours are set too, so the highlight stays visible on
        /// the selected row.
        /// </summary>
        void Dgv_CellFormatting(object sender,DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string column = dgv.Columns[e.ColumnIndex].Name;
            if (column == "حقق الهدف")
            {
                if (Convert.ToString(e.Value) == "نعم — حقق الهدف")
                {
                    e.CellStyle.BackColor=Color.FromArgb(185,239,202);
                    e.CellStyle.ForeColor=Color.FromArgb(15,92,44);
                    e.CellStyle.SelectionBackColor=e.CellStyle.BackColor;
                    e.CellStyle.SelectionForeColor=e.CellStyle.ForeColor;
                }
            }
            else if(column=="السعر الحالي")
            {
                if(!(dgv.Rows[e.RowIndex].DataBoundItem is DataRowView row)) return;
                int id=SafeInt(row["الرمز"]);
                if(priceFlashes.TryGetValue(id,out var flash))
                {
                    long elapsed=Environment.TickCount64-flash.StartedAt;
                    // Blinks in 300 ms phases and is lit when elapsed/300 is even: 0–299 ms on,
                    // 300–599 ms off, giving three lit phases within 1800 ms. For example, 450 ms
                    // falls in an off phase.
                    if(elapsed>=0 && elapsed<PriceFlashMilliseconds && (elapsed/300)%2==0)
                    {
                        var background=flash.Up?Color.FromArgb(185,239,202):Color.FromArgb(255,205,205);
                        var foreground=flash.Up?Color.FromArgb(15,92,44):Color.FromArgb(155,30,35);
                        e.CellStyle.BackColor=background;
                        e.CellStyle.ForeColor=foreground;
                        e.CellStyle.SelectionBackColor=background;
                        e.CellStyle.SelectionForeColor=foreground;
                    }
                }
            }
            else
            {
                // Only these three columns get eligibility colouring. The distribution check that
                // follows overrides the eligible colour.
                if (column != "التصنيف" && column != "جاهزية الدخول" && column != "الدرجة") return;
                if (!(dgv.Rows[e.RowIndex].DataBoundItem is DataRowView row)) return;
                bool eligible = (bool)row["مؤهل"];
                e.CellStyle.BackColor = eligible ? Color.FromArgb(224, 244, 235) : Color.FromArgb(242, 239, 232);
                e.CellStyle.ForeColor = eligible ? Color.FromArgb(20, 99, 71) : Color.FromArgb(107, 82, 48);
                if (Convert.ToString(row["التصنيف"]) == "تصريف محتمل")
                {
                    e.CellStyle.BackColor = Color.FromArgb(252, 230, 230);
                    e.CellStyle.ForeColor = Color.FromArgb(150, 50, 50);
                }
            }
        }

        /// <summary>
        /// A right-click selects the row under the cursor, makes it current and records its id and
        /// name for the menu. Clicks on headers or empty space are ignored.
        /// </summary>
        void Dgv_MouseDown(object sender,MouseEventArgs e)
        {
            if(e.Button!=MouseButtons.Right) return;
            var hit=dgv.HitTest(e.X,e.Y); if(hit.RowIndex<0)return;
            dgv.ClearSelection(); dgv.Rows[hit.RowIndex].Selected=true;
            // A hit outside any column falls back to the id column, so CurrentCell always gets a
            // real cell.
            dgv.CurrentCell=dgv.Rows[hit.RowIndex].Cells[hit.ColumnIndex>=0?hit.ColumnIndex:dgv.Columns["الرمز"].Index];
            contextStockId=SafeInt(dgv.Rows[hit.RowIndex].Cells["الرمز"].Value); contextStockName=Convert.ToString(dgv.Rows[hit.RowIndex].Cells["الاسم"].Value)??string.Empty;
            if(contextStockId>0)stockContextMenu.Show(dgv,e.Location);
        }
        void Dgv_CellDoubleClick(object sender,DataGridViewCellEventArgs e)
        { if(e.RowIndex>=0) OpenSelectedStock(); }
        /// <summary>
        /// The id as text is the symbol that every menu form receives. Returns false after closing
        /// or when no positive id was captured.
        /// </summary>
        bool TryGetMenuStock(out string symbol,out string name)
        { symbol=contextStockId?.ToString()??string.Empty; name=contextStockName; return !_closing && !IsDisposed && contextStockId>0; }

        void OpenDigitalStockAnalysisForm(object sender, EventArgs e)
        {
            if(!TryGetMenuStock(out string symbol,out _)) return;
            new DigitalStockAnalysisForm(symbol) { StartPosition = FormStartPosition.CenterParent }.Show(this);
        }

        void OpenStockVisualAnalysisForm(object sender, EventArgs e)
        {
            if(!TryGetMenuStock(out string symbol,out _)) return;
            new StockVisualAnalysisForm(symbol) { StartPosition = FormStartPosition.CenterParent }.Show(this);
        }

        void OpenSpeculationMonitor(object sender, EventArgs e)
        {
            if(!TryGetMenuStock(out string symbol,out _)) return;
            new Speculation_Monitor(symbol) { StartPosition = FormStartPosition.CenterParent }.Show(this);
        }

        void OpenEnterDayForm(object sender, EventArgs e)
        {
            if(!TryGetMenuStock(out string symbol,out string name)) return;
            new Enter_Day(symbol, name) { StartPosition = FormStartPosition.CenterParent }.Show(this);
        }

        /// <summary>
        /// This is async void because it is an event handler; exceptions are caught here so they do
        /// not reach the message loop. History loads on the thread pool, and the form is checked
        /// again after the await because it may have closed.
        /// </summary>
        async void ShowStockChart(object sender, EventArgs e)
        {
            if(!TryGetMenuStock(out string symbol,out string name)) return;
            StockChartUI chart=null;
            try
            {
                var history=await Task.Run(() => LoadHistoryData(symbol));
                if(_closing || IsDisposed) return;
                chart=new StockChartUI { StartPosition = FormStartPosition.CenterParent };
                chart.LoadChartForSymbol(name, symbol, history);
                chart.Show(this);
            }
            catch(Exception ex)
            {
                chart?.Dispose();
                if(!_closing && !IsDisposed)
                    MessageBox.Show(this,"تعذر فتح الشارت: "+ex.Message,"عرض الشارت",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Wraps the save so that file errors become a warning dialog.
        /// </summary>
        void SaveToPortfolio(object sender, EventArgs e)
        {
            try { SaveSelectedStockToPortfolio(sender,e); }
            catch(Exception ex)
            {
                MessageBox.Show(this,"تعذر حفظ السهم: "+ex.Message,"المحفظة",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Appends the right-clicked stock unless its symbol already appears as the first tab field
        /// of some line, compared case-insensitively. The file is written to a temp file first and
        /// then swapped in, so an interrupted write does not truncate the existing portfolio.
        /// </summary>
        void SaveSelectedStockToPortfolio(object sender, EventArgs e)
        {
            if(!TryGetMenuStock(out string symbol,out string name)) return;
            var lines = File.Exists(_portfolioPath)
                ? File.ReadAllLines(_portfolioPath).ToList()
                : new List<string>();

            bool exists = lines.Any(line => string.Equals(ReadPortfolioSymbol(line), symbol, StringComparison.OrdinalIgnoreCase));
            if(exists)
                MessageBox.Show("السهم [" + symbol + "] محفوظ مسبقا في المحفظة.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
            {
                // Tabs and line breaks in the name would split the one-line, tab-separated record,
                // so they become spaces.
                string safeName = (name ?? string.Empty).Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
                lines.Add(symbol + "\t" + safeName);
                Directory.CreateDirectory(Path.GetDirectoryName(_portfolioPath));
                string temp=_portfolioPath+"."+Guid.NewGuid().ToString("N")+".tmp";
                try
                {
                    File.WriteAllLines(temp,lines,System.Text.Encoding.UTF8);
                    // File.Replace overwrites an existing file without keeping a backup; Move
                    // handles the first save, when no file exists yet.
                    if(File.Exists(_portfolioPath)) File.Replace(temp,_portfolioPath,null); else File.Move(temp,_portfolioPath);
                }
                finally { if(File.Exists(temp)) File.Delete(temp); }
                MessageBox.Show("تمت إضافة السهم [" + symbol + "] إلى المحفظة بنجاح.", "تم الحفظ", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// The symbol is the text before the first tab, trimmed. A line without a tab is all
        /// symbol, and a blank line gives an empty string.
        /// </summary>
        static string ReadPortfolioSymbol(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return string.Empty;

            int tabIndex = line.IndexOf('\t');
            return (tabIndex >= 0 ? line.Substring(0, tabIndex) : line).Trim();
        }

        static DataTable LoadHistoryData(string symbol)
        {
            // The symbol is escaped for the query string. The read runs without cancellation and
            // is called from a thread pool task.
            return MarketExplorerWinForms.Services.MarketDataApi.ReadTableAsync("api/chart/history?symbol=" + Uri.EscapeDataString(symbol), default(CancellationToken)).GetAwaiter().GetResult();
        }

        void OpenSelectedStock() => OpenStockAnalysis(GetSelectedId());

        /// <summary>
        /// Opens the analyser without an owner, unlike the context-menu forms, and shows any error
        /// in a message box.
        /// </summary>
        void OpenStockAnalysis(int? id)
        {
            if(!id.HasValue)return;
            try{new StockVisualAnalysisForm(id.Value.ToString()).Show();}catch(Exception ex){MessageBox.Show("تعذر فتح المحلل:\n"+ex.Message,"خطأ",MessageBoxButtons.OK,MessageBoxIcon.Error);}
        }

        /// <summary>
        /// Parses through text so either an int cell or a numeric string works. An empty selection
        /// or an unparseable value returns null.
        /// </summary>
        int? GetSelectedId()
        {
            if (dgv.SelectedRows.Count == 0) return null;
            object value = dgv.SelectedRows[0].Cells["الرمز"].Value;
            return int.TryParse(Convert.ToString(value), out int id) ? id : null;
        }

        /// <summary>
        /// Reselects the row whose id matches and makes its first cell current. Nothing is selected
        /// if that stock was filtered out.
        /// </summary>
        void RestoreSelection(int? id)
        {
            if (!id.HasValue || dgv.Rows.Count == 0) return;
            dgv.ClearSelection();
            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (SafeInt(row.Cells["الرمز"].Value) != id.Value) continue;
                row.Selected = true; dgv.CurrentCell = row.Cells[0]; break;
            }
        }
        /// <summary>
        /// Toggles auto-refresh. Stopping only prevents future ticks; a scan already running
        /// continues.
        /// </summary>
        void BtnAuto_Click(object sender, EventArgs e)
        {
            _autoEnabled = !_autoEnabled;
            if (_autoEnabled)
            {
                autoTimer.Start();
                btnAuto.Text = "إيقاف التحديث التلقائي";
                btnAuto.BackColor = Color.FromArgb(0, 145, 90);
                lblStatus.Text = $"التحديث التلقائي يعمل كل {AutoRefreshSeconds} ثانية.";
            }
            else
            {
                autoTimer.Stop();
                btnAuto.Text = "تشغيل التحديث 25ث";
                btnAuto.BackColor = Color.FromArgb(0, 100, 170);
                lblStatus.Text = "تم إيقاف التحديث التلقائي.";
            }
        }

        /// <summary>
        /// Converters for API and grid values. Null, DBNull or a failed conversion give 0, or
        /// DateTime.MinValue for dates, which AddOrReplaceBar rejects. SafeDate also drops the time
        /// of day.
        /// </summary>
        static int SafeInt(object value) { try { return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value); } catch { return 0; } }
        static double SafeDouble(object value) { try { return value == null || value == DBNull.Value ? 0 : Convert.ToDouble(value); } catch { return 0; } }
        static DateTime SafeDate(object value) { try { return value == null || value == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(value).Date; } catch { return DateTime.MinValue; } }

        /// <summary>
        /// First honours a cancel set by other handlers. It then sets _closing so pending
        /// continuations skip UI work, stops and disposes the timers and clears the flash state. A
        /// running scan's token source is only cancelled here; that scan's finally disposes it.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.Cancel) return;
            _closing = true;
            autoTimer.Stop(); autoTimer.Dispose(); stockContextMenu.Dispose();
            priceFlashTimer.Stop(); priceFlashTimer.Dispose(); previousPrices.Clear(); priceFlashes.Clear();
            _scanCts?.Cancel();
            if (!_isScanning) { _scanCts?.Dispose(); _scanCts = null; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style defaults. InitializeScannerUi runs afterwards and replaces the title and
        /// window state.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            Text = "PreMoveStockScannerForm";
        }

        /// <summary>
        /// Per-stock data: live quote fields from the live table, plus daily bars keyed by date.
        /// SortedDictionary keeps Bars in date order, so Keys.Last() in ScanAsync is the latest
        /// date.
        /// </summary>
        private sealed class StockSeries
        {
            public int Id;
            public string Name = string.Empty;
            public double LivePrice;
            public double LiveHigh;
            public double LiveLow;
            public double LiveVolume;
            public DateTime ReadAt;
            public readonly SortedDictionary<DateTime,Bar> Bars=new SortedDictionary<DateTime,Bar>();
        }
        /// <summary>
        /// Direction and starting tick of one price blink.
        /// </summary>
        private sealed class PriceFlash
        {
            public bool Up;
            public long StartedAt;
        }
        private sealed class Bar { public DateTime Date; public double Open,High,Low,Close,Volume; }
        /// <summary>
        /// Nullable live fields stay null when the live price was missing, so BuildResultTable
        /// stores DBNull for them. Readiness, Confirmation and Outlook are first set by Analyze and
        /// may be rewritten by ApplyLiveQuote and UpdateTargets.
        /// </summary>
        private sealed class ScanResult { public int Id; public string Name=string.Empty,Direction=string.Empty,Classification=string.Empty,Obv=string.Empty,Reasons=string.Empty,TargetStatus="لم يتحقق",LiveStatus="لا تتوفر بيانات حالية";public double Close,Rvol,Cmf,Avwap20,Resistance,DistancePercent,Compression;public int Score,DistributionScore;public DateTime LastDate;public string Readiness,Confirmation,Outlook,Warning;public double Trigger,Support,Rsi,Turnover;public int PreMoveScore,ReboundScore;public bool Eligible,LiveConfirmed;public double? CurrentPrice,ChangePercent,LiveRvol;public DateTime? ReadAt;public double ReboundTarget;public double? SessionHigh;
        }
    }
}
