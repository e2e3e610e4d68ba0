/*
 * Shows a Windows Forms screen that scans stock price tables in SQL Server and lists trend
 * candidates in a grid next to a ScottPlot candlestick chart. The scans (trend opportunities, EMA
 * crossovers, SuperTrend flips, whole market) each build a DataTable that becomes
 * _currentDisplayedData, which ApplyOpportunityFilter binds, filters by view and search text, and
 * sorts. Selecting or clicking a row runs LoadChart, which reloads that symbol's history, merges
 * the live quote, redraws, and keeps _ohlcs and _xs for the hover tooltip. The flags _isScanning,
 * _closing and _bindingGrid and the single _scanCts keep scans from overlapping, stop UI work once
 * closing starts, and stop rebinding from overwriting the selected symbol. An optional timer
 * re-runs whichever scan _currentFilterType names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using ScottPlot;
using ScottPlot.Plottable;
using MarketExplorer;
using MarketExplorerWinForms.Helpers;

namespace MarketExplorerWinForms
{
    /// <summary>
    /// Controls are only touched on the UI thread. The parallel scan bodies read settings fields
    /// such as _superTrendPeriod and _showBearBreakouts, write only to their own result table under
    /// a lock, and post progress text back through BeginInvoke.
    /// </summary>
    public class TrendAnalyzerForm : Form
    {
        /// <summary>
        /// Bound to _currentDisplayedData.DefaultView. Handlers across the form look up cells by
        /// the Arabic column names, so a column name must match between the result tables and these
        /// lookups.
        /// </summary>
        private DataGridView dgvStocks;
        /// <summary>
        /// Each scan replaces this table. A ترتيب column is what marks it as a trend-opportunity
        /// table in ApplyOpportunityFilter. While it is null, filtering does nothing.
        /// </summary>
        private DataTable? _currentDisplayedData = null;

        /// <summary>
        /// True while ApplyOpportunityFilter rebinds the grid. SelectionChanged and CellClick
        /// ignore events during that window, so passing selections made by the rebind neither
        /// replace _currentSelectedSymbol nor start chart loads.
        /// </summary>
        private bool _bindingGrid = false;
        /// <summary>
        /// Set once a close is accepted. Async continuations check it before touching controls, and
        /// the scan finally blocks use it to decide who disposes _scanCts.
        /// </summary>
        private bool _closing = false;
        /// <summary>
        /// One bold font shared by every highlighted cell across all scans. It is disposed in
        /// OnFormClosed.
        /// </summary>
        private readonly Font _gridBoldFont = new Font("Tahoma", 11, FontStyle.Bold);
        private SplitContainer _contentSplit;
        private Button _btnChart;
        private Button _btnAdvanced;
        private Button _btnCancel;
        private FlowLayoutPanel _advancedTools;

        private FormsPlot chart;
        private Button btnFilter;
        private Button btnToggleIndicators;
        private Button btnSettings;
        private Button btnFilterBreakout;
        private Button btnToggleAutoRefresh;
        private Button btnSmartOpportunities;
        private Button btnBestView;
        private Button btnReadyView;
        private Button btnAllCandidates;
        private TextBox txtStockSearch;
        private Label lblOpportunitySummary;
        private Label lblStatus;
        private Button btnShowAll;
        /// <summary>
        /// Recreated by each LoadChart and cleared by ClearChart. Chart_MouseMove moves it only
        /// while it is non-null.
        /// </summary>
        private Crosshair? _chartCrosshair;
        /// <summary>
        /// Full bar history of the charted symbol, including the merged live bar. _xs holds the
        /// same bars' OLE Automation dates, index for index and in ascending order, which the
        /// binary search in Chart_MouseMove depends on.
        /// </summary>
        private OHLC[] _ohlcs = Array.Empty<OHLC>();
        private double[] _xs = Array.Empty<double>();
        private readonly ToolTip _tip = new ToolTip();
        private CheckBox chkShowBearBreakouts;
        private bool _showBearBreakouts = false;
        private Button btnToggleTargets;
        private bool _showTargets = true;
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread. It is created stopped and starts only
        /// through the auto-refresh button.
        /// </summary>
        private System.Windows.Forms.Timer _refreshTimer;
        private bool _autoRefreshEnabled = false;
        /// <summary>
        /// One token source shared by every scan. It is replaced before a new scan starts and
        /// cancelled by the cancel button and on closing. It is disposed before replacement, or on
        /// close by OnFormClosed if idle, otherwise by the scan's finally.
        /// </summary>
        private CancellationTokenSource? _scanCts;
        /// <summary>
        /// Guards against starting a second scan. Each scan sets it before its first await and
        /// clears it in finally, both on the UI thread, so a click or timer tick that arrives
        /// mid-scan returns at once.
        /// </summary>
        private bool _isScanning = false;
        /// <summary>
        /// Count of matches in the running trend scan. The parallel body updates it with
        /// Interlocked, and the progress text reads it with Volatile.Read.
        /// </summary>
        private int _smartHits = 0;
        private ComboBox cmbCrossSide;
        private NumericUpDown nudCrossDays;
        private bool _mouseHooked = false;
        private bool _showSuperTrend = true;
        private bool _showVWAP = true;
        private int _superTrendPeriod = 10;
        private double _superTrendMultiplier = 3.0;
        /// <summary>
        /// Names the scan behind the grid: ALL, CROSS, SMART or BREAKOUT. RefreshAllData repeats
        /// that scan. LoadChart switches its highlighted candles to the 20-session breakout rule
        /// when the value is SMART.
        /// </summary>
        private string _currentFilterType = "ALL";
        /// <summary>
        /// The symbol to reselect after rebinding. It is taken from the current row outside
        /// rebinding and read again after every filter pass.
        /// </summary>
        private string? _currentSelectedSymbol = null;
        /// <summary>
        /// Makes sure the automatic first scan starts only once.
        /// </summary>
        private bool _initialSmartScanStarted = false;
        /// <summary>
        /// BEST, READY or ALL. It is kept across rescans and search typing, so the grid returns to
        /// the same view.
        /// </summary>
        private string _opportunityView = "BEST";
        /// <summary>
        /// Starting lookback for the crossover search. It seeds nudCrossDays, whose range is 1 to
        /// 20.
        /// </summary>
        private const int _defaultCrossDays = 5;
        private IContainer components = null;

        /// <summary>
        /// Builds the controls and the timer first. The first trend scan waits for Shown, so the
        /// grid and chart already exist and have been laid out before the scan writes to them.
        /// </summary>
        public TrendAnalyzerForm()
        {
            try
            {
                InitializeComponent();
                InitializeTimer();

                // Keep the first opportunity scan after the form is visible.
                Shown += async (s, e) =>
                {
                    // InitializeComponent subscribed its splitter-sizing Shown handler earlier,
                    // and multicast handlers run in subscription order. So the panel layout is
                    // settled before this scan starts.
                    if (_initialSmartScanStarted)
                        return;

                    _initialSmartScanStarted = true;
                    await LoadSmartOpportunitiesAsync(false);
                };
            }
            catch (Exception ex)
            {
                // If building the form fails, the message is shown and Close is requested instead
                // of leaving a half-built window.
                MessageBox.Show(
                    $"خطأ في تحميل التطبيق: {ex.Message}",
                    "خطأ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                Close();
            }
        }

        /// <summary>
        /// تهيئة المؤقت التلقائي لتحديث السوق
        /// </summary>
        private void InitializeTimer()
        {
            // The interval is in milliseconds: 60000 is 60 seconds. The settings dialog can change
            // it to any whole number of seconds from 10 to 300.
            _refreshTimer = new System.Windows.Forms.Timer();
            _refreshTimer.Interval = 60000; // 60 ثانية (يمكن تعديلها)
            _refreshTimer.Tick += RefreshTimer_Tick;
        }

        /// <summary>
        /// دالة المؤقت التلقائي
        /// </summary>
        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            // Ticks are ignored unless auto refresh is on. RefreshAllData also drops a tick while
            // any scan runs, so slow scans never pile up.
            if (_autoRefreshEnabled && !IsDisposed)
            {
                RefreshAllData();
            }
        }

        /// <summary>
        /// تحديث جميع البيانات حسب الفلتر الحالي
        /// </summary>
        private async void RefreshAllData()
        {
            // This is async void because the timer fires it, so every exception must be caught
            // here; none can reach a caller. It returns without doing anything while a scan runs
            // or before the window handle exists.
            if (_closing || IsDisposed || !IsHandleCreated || _isScanning)
                return;

            try
            {
                // Repeats the scan that produced the current grid, passing isAutoRefresh where
                // supported so dialogs stay quiet. Example: after a manual crossover scan, each
                // tick repeats it with the side and day count currently set in the controls.
                switch (_currentFilterType)
                {
                    case "CROSS":
                        await LoadCrossStocksAsync(isAutoRefresh: true);
                        break;
                    case "SMART":
                        await LoadSmartOpportunitiesAsync(isAutoRefresh: true);
                        break;
                    case "BREAKOUT":
                        // LoadBreakoutStocksAsync takes a token instead of creating its own, so
                        // the caller replaces _scanCts here. The other scans replace it
                        // themselves.
                        _scanCts?.Dispose();
                        _scanCts = new CancellationTokenSource();
                        await LoadBreakoutStocksAsync(_scanCts.Token);
                        break;
                    default:
                        // The whole-market load is synchronous and blocks the UI thread until the
                        // query returns.
                        LoadStocks(isAutoRefresh: true);
                        break;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!_closing)
                    lblStatus.Text = "تعذر التحديث: " + ex.Message;
            }
        }

        /// <summary>
        /// تحميل الأسهم المتقاطعة مع دعم التحديث التلقائي
        /// </summary>
        private async Task LoadCrossStocksAsync(bool isAutoRefresh = false)
        {
            // Finds, for every ID, the newest EMA10/EMA20 crossing within the last N sessions. One
            // connection reads the current names and prices from DailyPrice, then the newest 160
            // history rows per ID. The indicator work runs in Parallel.ForEach inside Task.Run so
            // the UI stays responsive. Matching rows are collected under a lock, then bound and
            // colored on the UI thread.
            if (_isScanning || _closing)
                return;

            // Claimed before any await, so another trigger sees the flag immediately.
            _isScanning = true;

            _scanCts?.Dispose();
            _scanCts = new CancellationTokenSource();
            var ct = _scanCts.Token;

            // Enables the cancel button and disables the scan controls until finally turns them
            // back.
            ToggleControls(false);
            this.UseWaitCursor = true;

            // Manual runs record the mode so the timer repeats it. Auto refresh leaves both the
            // mode and the status text unchanged.
            if (!isAutoRefresh)
            {
                _currentFilterType = "CROSS";
                lblStatus.Text = "جاري فحص التقاطعات خلال آخر أيام محددة...";
            }

            try
            {
                // نجلب آخر N سطرًا من [DailyPrice_History] لكل ID ولكل منها نحسب EMA10/EMA20 ونفحص هل حدث تقاطع خلال آخر X أيام
                const int barsToFetch = 160; // جلسات كافية للبحث ضمن آخر 5 أيام
                // The lookback comes from nudCrossDays, between 1 and 20 sessions.
                int lookbackDays = (int)nudCrossDays.Value;

                CrossSide side = CrossSide.Both;
                // The combo index maps to CrossSide in the order of its items: 0 both, 1 bullish,
                // 2 bearish, 3 positive. Any other index falls back to both.
                switch (cmbCrossSide.SelectedIndex)
                {
                    case 1: side = CrossSide.Bullish; break;
                    case 2: side = CrossSide.Bearish; break;
                    case 3: side = CrossSide.Positive; break;
                    default: side = CrossSide.Both; break;
                }

                DataTable allBars = new DataTable();
                DataTable liveNow = new DataTable();

                // Both queries share one connection opened with the token, so cancelling also
                // stops a slow open or read.
                using (var conn = MarketExplorer.Database.GetConnection())
                {
                    await conn.OpenAsync(ct);

                    // أحدث سعر حالي فقط من [DailyPrice]
                    const string sqlLive = @"
                        SELECT ID, NAME, LAST
                        FROM DailyPrice WITH (NOLOCK)
                        WHERE LAST IS NOT NULL;";
                    // NOLOCK lets the read proceed without waiting on writers, at the cost of
                    // possibly seeing uncommitted rows.
                    using (var cmdLive = new SqlCommand(sqlLive, conn))
                    using (var rd = await cmdLive.ExecuteReaderAsync(ct))
                        liveNow.Load(rd);

                    // آخر N تاريخ لكل ID. حدد التواريخ داخل الاستعلام كذلك، لا من شاشة الرسم فقط.
                    const string sql = @"
;WITH X AS (
  SELECT
    ID,
    History_date AS DT,
    [LAST]       AS [Close],
    ROW_NUMBER() OVER (PARTITION BY ID ORDER BY History_date DESC) AS rn
  FROM DailyPrice_History WITH (NOLOCK)
)
SELECT ID, DT, [Close]
FROM X
WHERE rn <= @N
ORDER BY ID, DT ASC;";
                    // ROW_NUMBER numbers each ID's rows newest first, the filter keeps rn up to
                    // @N, and the outer ORDER BY returns them oldest first per ID. For example, @N
                    // = 160 yields at most 160 rows per ID.
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.Add("@N", SqlDbType.Int).Value = barsToFetch;
                        using (var rd2 = await cmd.ExecuteReaderAsync(ct))
                            allBars.Load(rd2);
                    }
                }

                // Lookups by ID built from the live table. If DailyPrice lists an ID twice,
                // ToDictionary throws, and the scan ends in the general catch below.
                var nameById = liveNow.AsEnumerable().ToDictionary(r => Convert.ToInt32(r["ID"]), r => r.Field<string>("NAME"));
                var lastById = liveNow.AsEnumerable().ToDictionary(r => Convert.ToInt32(r["ID"]), r => Convert.ToDouble(r.Field<decimal>("LAST")));

                // GroupBy keeps the rows' source order inside each group. The body still sorts by
                // date explicitly before computing anything.
                var groups = allBars.AsEnumerable().GroupBy(r => Convert.ToInt32(r["ID"]));
                var result = new DataTable();
                result.Columns.Add("الرمز", typeof(int));
                result.Columns.Add("الاسم", typeof(string));
                result.Columns.Add("اخر", typeof(double));
                result.Columns.Add("تاريخ الإشارة", typeof(string));
                result.Columns.Add("النوع", typeof(string));

                var locker = new object();
                // Parallel.ForEach blocks the thread that calls it, so it is wrapped in Task.Run
                // to keep the UI thread free. It uses all cores but one, with a floor of one.
                await Task.Run(() =>
                {
                    Parallel.ForEach(groups, new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) }, g =>
                    {
                        // رتّب التواريخ تصاعديًا
                        var rows = g.OrderBy(r => r.Field<DateTime>("DT")).ToList();
                        var closes = rows.Select(r => SafeNum(r["Close"])).ToArray();
                        // IDs with fewer than 30 closes are skipped.
                        if (closes.Length < 30) return;

                        var ema10 = CalcEMA(closes, 10);
                        var ema20 = CalcEMA(closes, 20);

                        // ابحث عن آخر تقاطع داخل آخر X يوم.
                        int endIndex = closes.Length - 1;
                        // The window covers the last lookbackDays bars, and startIndex is at least
                        // 1 so i - 1 is always valid. Example: 160 closes and 5 days give endIndex
                        // 159 and startIndex 155, so bars 159 down to 155 are checked.
                        int startIndex = Math.Max(1, endIndex - lookbackDays + 1);
                        int crossIndex = -1;
                        string? crossType = null;

                        // MACD is computed for every group, although only the Positive side reads
                        // it.
                        var (macdLineArr, signalLineArr, histArr) = CalculateMACD(closes);
                        // The loop walks backwards, so the newest crossing in the window wins and
                        // the search stops there.
                        for (int i = endIndex; i >= startIndex; i--)
                        {
                            // A crossing means EMA10 is strictly on the new side on this bar and
                            // was level with or on the other side on the bar before. Example:
                            // EMA10/EMA20 of 9.9/10.0 followed by 10.1/10.0 is a bullish crossing
                            // on the second bar.
                            bool bullish = ema10[i] > ema20[i] && ema10[i - 1] <= ema20[i - 1];
                            bool bearish = ema10[i] < ema20[i] && ema10[i - 1] >= ema20[i - 1];

                            if (bullish && (side == CrossSide.Both || side == CrossSide.Bullish))
                            {
                                crossIndex = i;
                                crossType = "تقاطع صاعد";
                                break;
                            }
                            if (bearish && (side == CrossSide.Both || side == CrossSide.Bearish))
                            {
                                crossIndex = i;
                                crossType = "تقاطع هابط";
                                break;
                            }
                            // The Positive side keeps only a bullish EMA crossing on a bar where
                            // MACD is above zero and above its signal line. The two branches above
                            // never match this side.
                            if (side == CrossSide.Positive)
                            {
                                bool positive = macdLineArr[i] > 0 && macdLineArr[i] > signalLineArr[i];
                                if (positive && bullish)
                                {
                                    crossIndex = i;
                                    crossType = "إشارة إيجابية";
                                    break;
                                }
                            }
                        }

                        // With no qualifying crossing in the window, the stock is left out of the
                        // result.
                        if (crossIndex == -1)
                            return;

                        int id = g.Key;
                        string name = nameById.TryGetValue(id, out var nm) ? nm : id.ToString();
                        // When DailyPrice has no row for the ID, the ID stands in for the name and
                        // the last history close stands in for the price.
                        double last = lastById.TryGetValue(id, out var lp) ? lp : closes[endIndex];

                        DateTime cDate = rows[crossIndex].Field<DateTime>("DT");

                        // DataTable is not thread-safe for writes, so all rows are added under one
                        // lock.
                        lock (locker)
                        {
                            // إضافة السطر مع توضيح النوع
                            result.Rows.Add(id, name, last, cDate.ToString("yyyy-MM-dd"), crossType);
                        }
                    });
                }, ct);

                // A cancel that arrives after the loop still stops the scan before binding, so the
                // previous grid stays in place.
                ct.ThrowIfCancellationRequested();
                if (_closing) return;

                // Binding goes through ApplyOpportunityFilter, so the current search text also
                // filters this table. The signal-type cells are colored afterwards by matching
                // their text.
                _currentDisplayedData = result;
                UpdateDataGridWithSelection(result);
                ConfigureDataGridColumns();
                if (dgvStocks.Columns.Contains("تاريخ الإشارة"))
                    dgvStocks.Columns["تاريخ الإشارة"].Width = 110;
                if (dgvStocks.Columns.Contains("النوع"))
                {
                    dgvStocks.Columns["النوع"].Width = 110;
                    // Bullish and positive signals are shown in bold green, bearish ones in bold
                    // red. Any other text keeps the default style.
                    foreach (DataGridViewRow r in dgvStocks.Rows)
                    {
                        var val = r.Cells["النوع"].Value?.ToString() ?? "";
                        if (val.Contains("صاعد") || val.Contains("إيجابية"))
                        {
                            r.Cells["النوع"].Style.ForeColor = Color.FromArgb(22, 116, 79);
                            r.Cells["النوع"].Style.Font = _gridBoldFont;
                        }
                        else if (val.Contains("هابط"))
                        {
                            r.Cells["النوع"].Style.ForeColor = Color.FromArgb(190, 56, 45);
                            r.Cells["النوع"].Style.Font = _gridBoldFont;
                        }
                    }
                }
                if (!isAutoRefresh)
                {
                    string sideText = side switch
                    {
                        CrossSide.Bullish => "صاعدة",
                        CrossSide.Bearish => "هابطة",
                        CrossSide.Positive => "إيجابية",
                        _ => "جميع"
                    };
                    lblStatus.Text = $"تم إيجاد {result.Rows.Count} سهم بتقاطعات {sideText} خلال آخر {lookbackDays} أيام.";
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled scan reports it in the status bar and leaves the earlier grid as it
                // was.
                if (!_closing)
                    lblStatus.Text = "تم إلغاء فحص التقاطعات.";
            }
            catch (Exception ex)
            {
                // Errors during auto refresh show no dialog, so a failing database does not open a
                // message box on every tick.
                if (!isAutoRefresh && !_closing)
                {
                    MessageBox.Show(
                        $"خطأ أثناء فحص التقاطعات:\n{ex.Message}",
                        "الأسهم المتقاطعة",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                    lblStatus.Text = "تعذر الفلترة.";
                }
            }
            finally
            {
                // finally runs on every exit path. If the form started closing during the scan,
                // OnFormClosed skipped disposing _scanCts because _isScanning was still true, so
                // the source is disposed here.
                _isScanning = false;

                if (_closing)
                    _scanCts?.Dispose();

                // Controls are restored only while the form is still open.
                if (!_closing)
                {
                    this.UseWaitCursor = false;
                    ToggleControls(true);
                }
            }
        }

        /// <summary>
        /// حسابMACD (12-26-9)
        /// </summary>
        private (double[] macd, double[] signal, double[] hist) CalculateMACD(double[] closes, int fast = 12, int slow = 26, int signalPeriod = 9)
        {
            // Uses the 12, 26, 9 defaults. All three arrays have the length of closes: MACD is the
            // fast EMA minus the slow EMA, and hist is MACD minus its signal EMA. Every EMA is
            // seeded from its first input value.
            int n = closes.Length;
            var emaFast = CalcEMA(closes, fast);
            var emaSlow = CalcEMA(closes, slow);
            var macdLine = new double[n];

            for (int i = 0; i < n; i++)
                macdLine[i] = emaFast[i] - emaSlow[i];

            var signalLine = CalcEMA(macdLine, signalPeriod);
            var hist = new double[n];
            for (int i = 0; i < n; i++)
                hist[i] = macdLine[i] - signalLine[i];

            return (macdLine, signalLine, hist);
        }

        /// <summary>
        /// Builds the whole layout in code: a heading, a control panel with three wrapping tool
        /// rows and a summary label, a status bar, and a split container with the grid on the left
        /// and the chart on the right. Buttons get their final captions before a styling loop turns
        /// each button's current width into its minimum width. Docked controls are laid out in
        /// reverse order of addition, so the fill split is added first and the later top and bottom
        /// bars claim their edges before it.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            Text = "مستكشف السوق | محلل الاتجاهات";
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1200, 700);
            BackColor = Color.FromArgb(245, 247, 250);
            AutoScaleMode = AutoScaleMode.Font;
            ForeColor = Color.FromArgb(40, 55, 74);
            _tip.AutoPopDelay = 5000;
            _tip.ReshowDelay = 50;
            var controlPanel = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.FromArgb(237, 243, 249) };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8), BackColor = Color.FromArgb(237, 243, 249) };

            btnShowAll = new Button { Text = "🗂️ عرض الكل", Size = new Size(120, 40), BackColor = Color.FromArgb(220, 228, 237), ForeColor = Color.FromArgb(40, 55, 74) };
            btnShowAll.FlatStyle = FlatStyle.Flat;
            btnShowAll.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            btnShowAll.Margin = new Padding(4, 0, 4, 0);
            btnShowAll.FlatAppearance.BorderSize = 0;
            btnShowAll.Click += BtnShowAll_Click;

            btnSmartOpportunities = new Button
            {
                Text = "⭐ أفضل فرص الاتجاه",
                Size = new Size(170, 40),
                BackColor = Color.FromArgb(212, 239, 225),
                ForeColor = Color.FromArgb(40, 55, 74)
            };
            btnSmartOpportunities.FlatStyle = FlatStyle.Flat;
            btnSmartOpportunities.Font = new Font("Tahoma", 11F, FontStyle.Bold);
            btnSmartOpportunities.Margin = new Padding(4, 0, 4, 0);
            btnSmartOpportunities.FlatAppearance.BorderSize = 0;
            btnSmartOpportunities.Click += async (s, e) => await LoadSmartOpportunitiesAsync(false);

            btnBestView = CreateToolbarButton("🏆 الأفضل", 105, Color.FromArgb(213, 233, 250));
            btnReadyView = CreateToolbarButton("✅ الجاهزة", 110, Color.FromArgb(218, 241, 227));
            btnAllCandidates = CreateToolbarButton("📋 كل المرشحة", 125, Color.FromArgb(233, 235, 242));
            btnBestView.Click += (s, e) => ApplyOpportunityFilter("BEST");
            btnReadyView.Click += (s, e) => ApplyOpportunityFilter("READY");
            btnAllCandidates.Click += (s, e) => ApplyOpportunityFilter("ALL");

            var lblSearch = new Label
            {
                Text = "بحث:",
                AutoSize = false,
                Size = new Size(45, 40),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(45, 78, 112),
                Font = new Font("Tahoma", 10F, FontStyle.Bold),
                Margin = new Padding(8, 0, 0, 0)
            };
            txtStockSearch = new TextBox
            {
                Width = 150,
                Height = 30,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(40, 55, 74),
                Font = new Font("Tahoma", 11F, FontStyle.Bold),
                Margin = new Padding(0, 6, 6, 0),
                RightToLeft = RightToLeft.Yes
            };
            txtStockSearch.TextChanged += (s, e) => ApplyOpportunityFilter(_opportunityView);

            lblOpportunitySummary = new Label
            {
                Text = "جاري تجهيز الفرص...",
                AutoSize = false,
                Size = new Size(310, 40),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(25, 94, 125),
                Font = new Font("Tahoma", 10.5F, FontStyle.Bold),
                Margin = new Padding(8, 0, 4, 0)
            };

            btnFilterBreakout = new Button { Text = "📈 اختراق حديث", Size = new Size(120, 40), BackColor = Color.FromArgb(255, 233, 205), ForeColor = Color.FromArgb(40, 55, 74) };
            btnFilterBreakout.FlatStyle = FlatStyle.Flat;
            btnFilterBreakout.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            btnFilterBreakout.Margin = new Padding(4, 0, 4, 0);
            btnFilterBreakout.FlatAppearance.BorderSize = 0;
            btnFilterBreakout.Click += BtnFilterBreakout_Click;

            chkShowBearBreakouts = new CheckBox
            {
                Text = _showBearBreakouts ? "📉 إظهار الهابطة: مفعل" : "📉 إظهار الهابطة: معطل",
                Appearance = Appearance.Button,
                AutoSize = false,
                Size = new Size(160, 40),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = _showBearBreakouts ? Color.FromArgb(250, 216, 221) : Color.FromArgb(242, 246, 250),
                ForeColor = Color.FromArgb(40, 55, 74),
                Font = new Font("Tahoma", 10F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(4, 0, 4, 0),
                Checked = _showBearBreakouts
            };
            chkShowBearBreakouts.FlatAppearance.BorderSize = 0;
            chkShowBearBreakouts.CheckedChanged += ChkShowBearBreakouts_CheckedChanged;

            cmbCrossSide = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Size = new Size(120, 40),
                Margin = new Padding(4, 8, 4, 0),
                BackColor = Color.FromArgb(242, 246, 250),
                ForeColor = Color.FromArgb(40, 55, 74),
                Font = new Font("Tahoma", 10F, FontStyle.Bold)
            };
            cmbCrossSide.Items.AddRange(new object[] { "الكل", "صاعد", "هابط", "إيجابي" });
            cmbCrossSide.SelectedIndex = 0;

            nudCrossDays = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 20,
                Value = _defaultCrossDays,
                Size = new Size(70, 40),
                Margin = new Padding(4, 8, 4, 0),
                TextAlign = HorizontalAlignment.Center,
                BackColor = Color.FromArgb(242, 246, 250),
                ForeColor = Color.FromArgb(40, 55, 74),
                Font = new Font("Tahoma", 10F, FontStyle.Bold)
            };

            var lblCrossDays = new Label
            {
                Text = "أيام التقاطع:",
                Size = new Size(110, 40),
                ForeColor = Color.FromArgb(45, 78, 112),
                Font = new Font("Tahoma", 10F, FontStyle.Bold),
                Margin = new Padding(10, 16, 0, 0)
            };

            btnFilter = new Button { Text = "🧭  الأسهم المتقاطعة", Size = new Size(120, 40), BackColor = Color.FromArgb(216, 240, 227), ForeColor = Color.FromArgb(40, 55, 74) };
            btnFilter.FlatStyle = FlatStyle.Flat;
            btnFilter.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            btnFilter.Margin = new Padding(4, 0, 4, 0);
            btnFilter.FlatAppearance.BorderSize = 0;
            btnFilter.Click += BtnFilter_Click;

            btnToggleIndicators = new Button { Text = "📊 تبديل المؤشرات", Size = new Size(120, 40), BackColor = Color.FromArgb(229, 225, 246), ForeColor = Color.FromArgb(40, 55, 74) };
            btnToggleIndicators.FlatStyle = FlatStyle.Flat;
            btnToggleIndicators.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            btnToggleIndicators.Margin = new Padding(4, 0, 4, 0);
            btnToggleIndicators.FlatAppearance.BorderSize = 0;
            btnToggleIndicators.Click += BtnToggleIndicators_Click;

            btnToggleAutoRefresh = new Button { Text = "🔄 تشغيل التلقائي", Size = new Size(150, 40), BackColor = Color.FromArgb(214, 234, 253), ForeColor = Color.FromArgb(40, 55, 74) };
            btnToggleAutoRefresh.FlatStyle = FlatStyle.Flat;
            btnToggleAutoRefresh.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            btnToggleAutoRefresh.Margin = new Padding(4, 0, 4, 0);
            btnToggleAutoRefresh.FlatAppearance.BorderSize = 0;
            btnToggleAutoRefresh.Click += BtnToggleAutoRefresh_Click;

            btnSettings = new Button { Text = "⚙️ إعدادات", Size = new Size(100, 40), BackColor = Color.FromArgb(239, 227, 245), ForeColor = Color.FromArgb(40, 55, 74) };
            btnSettings.FlatStyle = FlatStyle.Flat;
            btnSettings.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            btnSettings.Margin = new Padding(4, 0, 4, 0);
            btnSettings.FlatAppearance.BorderSize = 0;
            btnSettings.Click += BtnSettings_Click;

            btnToggleTargets = new Button { Text = _showTargets ? "🎯 إخفاء الأهداف" : "🎯 إظهار الأهداف", Size = new Size(130, 40), BackColor = Color.FromArgb(232, 237, 244), ForeColor = Color.FromArgb(40, 55, 74) };
            btnToggleTargets.FlatStyle = FlatStyle.Flat;
            btnToggleTargets.Font = new Font("Tahoma", 10F, FontStyle.Bold);
            btnToggleTargets.Margin = new Padding(4, 0, 4, 0);
            btnToggleTargets.FlatAppearance.BorderSize = 0;
            btnToggleTargets.Click += (s, e) =>
            {
                _showTargets = !_showTargets;
                btnToggleTargets.Text = _showTargets ? "🎯 إخفاء الأهداف" : "🎯 إظهار الأهداف";
                if (dgvStocks.CurrentRow != null)
                    LoadChart(dgvStocks.CurrentRow.Cells["الرمز"].Value.ToString());
            };
            var btnHelp = CreateToolbarButton("شرح الاستخدام", 145, Color.FromArgb(226, 236, 247));
            btnHelp.Click += (sender, args) => ShowUsageHelp();
            _tip.SetToolTip(btnHelp, "طريقة استخدام الفلتر وقراءة حالات الفرص ومستويات الدخول والأهداف");

            // Keep the interface compact but use all width and avoid overlapping buttons.
            var mainTools = CreateToolRow();
            var viewTools = CreateToolRow();
            _advancedTools = CreateToolRow();
            _advancedTools.Visible = false;

            _btnChart = CreateToolbarButton("إخفاء الرسم", 120, Color.FromArgb(226, 236, 247));
            _btnAdvanced = CreateToolbarButton("فلاتر إضافية", 125, Color.FromArgb(226, 236, 247));
            _btnCancel = CreateToolbarButton("إلغاء الفحص", 115, Color.FromArgb(250, 221, 225));
            _btnCancel.Enabled = false;
            _btnCancel.Click += (s, e) => { _scanCts?.Cancel(); };
            _btnAdvanced.Click += (s, e) =>
            {
                _advancedTools.Visible = !_advancedTools.Visible;
                _btnAdvanced.Text = _advancedTools.Visible ? "إخفاء الفلاتر" : "فلاتر إضافية";
            };
            _btnChart.Click += (s, e) =>
            {
                _contentSplit.Panel2Collapsed = !_contentSplit.Panel2Collapsed;
                _btnChart.Text = _contentSplit.Panel2Collapsed ? "إظهار الرسم" : "إخفاء الرسم";
                if (!_contentSplit.Panel2Collapsed && !string.IsNullOrEmpty(_currentSelectedSymbol)) LoadChart(_currentSelectedSymbol);
            };

            btnSmartOpportunities.Text = "فحص فرص الاتجاه";
            btnBestView.Text = "الأفضل";
            btnReadyView.Text = "الجاهزة";
            btnAllCandidates.Text = "كل المرشحة";
            btnShowAll.Text = "كل السوق";
            btnFilter.Text = "فحص التقاطعات";
            btnFilter.Width = 145;
            btnToggleIndicators.Text = "تبديل المؤشرات";
            btnToggleIndicators.Width = 140;
            txtStockSearch.Width = 195;
            lblCrossDays.Margin = new Padding(4, 0, 4, 0);
            lblCrossDays.TextAlign = ContentAlignment.MiddleCenter;

            mainTools.Controls.AddRange(new Control[]
            {
                btnSmartOpportunities, _btnCancel, btnToggleAutoRefresh, _btnChart,
                btnToggleIndicators, btnToggleTargets, btnSettings, btnHelp
            });
            viewTools.Controls.AddRange(new Control[]
            {
                btnBestView, btnReadyView, btnAllCandidates, lblSearch, txtStockSearch, _btnAdvanced
            });
            _advancedTools.Controls.AddRange(new Control[]
            {
                btnShowAll, btnFilterBreakout, chkShowBearBreakouts, btnFilter,
                cmbCrossSide, lblCrossDays, nudCrossDays
            });

            foreach (var container in new[] { mainTools, viewTools, _advancedTools })
            {
                foreach (Control item in container.Controls)
                {
                    item.ForeColor = Color.FromArgb(40, 55, 74);
                    if (item is Button toolButton)
                    {
                        toolButton.BackColor = Color.FromArgb(226, 236, 247);
                        toolButton.FlatAppearance.BorderSize = 1;
                        toolButton.FlatAppearance.BorderColor = Color.FromArgb(205, 219, 233);
                        toolButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(183, 210, 234);
                        toolButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(203, 222, 244);
                        toolButton.Cursor = Cursors.Hand;
                        toolButton.Margin = new Padding(4);
                        toolButton.AutoSize = true;
                        toolButton.AutoSizeMode = AutoSizeMode.GrowOnly;
                        toolButton.MinimumSize = new Size(toolButton.Width, 44);
                        toolButton.Padding = new Padding(10, 3, 10, 3);
                    }
                }
                flow.Controls.Add(container);
            }
            btnSmartOpportunities.BackColor = Color.FromArgb(24, 105, 116);
            btnSmartOpportunities.ForeColor = Color.White;
            btnSmartOpportunities.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 124, 136);
            btnSmartOpportunities.FlatAppearance.MouseDownBackColor = Color.FromArgb(19, 86, 96);
            _btnCancel.BackColor = Color.FromArgb(250, 221, 225);

            lblOpportunitySummary.Dock = DockStyle.Bottom;
            lblOpportunitySummary.Height = 46;
            lblOpportunitySummary.BackColor = Color.FromArgb(226, 239, 247);
            lblOpportunitySummary.Padding = new Padding(12, 4, 12, 4);
            lblOpportunitySummary.AutoEllipsis = true;
            lblOpportunitySummary.RightToLeft = RightToLeft.Yes;

            controlPanel.Controls.Add(flow);
            controlPanel.Controls.Add(lblOpportunitySummary);
            controlPanel.SizeChanged += (s, e) =>
            {
                int width = Math.Max(200, controlPanel.ClientSize.Width - flow.Padding.Horizontal);
                foreach (var row in new[] { mainTools, viewTools, _advancedTools })
                {
                    if (row.Width == width) continue;
                    row.MaximumSize = new Size(width, 0);
                    row.MinimumSize = new Size(width, 0);
                    row.Width = width;
                }
            };
            _tip.SetToolTip(btnSmartOpportunities, "إعادة فحص السوق وترتيب الفرص من الأقوى إلى الأضعف");
            _tip.SetToolTip(btnBestView, "عرض الجاهزة والقريبة من الدخول فقط");
            _tip.SetToolTip(btnReadyView, "عرض فرص الاختراق والارتداد الجاهزة فقط");
            _tip.SetToolTip(btnAllCandidates, "عرض جميع الأسهم المرشحة بما فيها المراقبة");
            _tip.SetToolTip(txtStockSearch, "ابحث باسم الشركة أو رمز السهم");

            dgvStocks = new DataGridView
            {
                Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.Yes,
                Width = 900,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ReadOnly = true,
                MultiSelect = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                GridColor = Color.FromArgb(214, 223, 233),
                BackgroundColor = Color.White,
                ForeColor = Color.FromArgb(40, 55, 74),
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BorderStyle = BorderStyle.None,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(222, 234, 247),
                    ForeColor = Color.FromArgb(45, 78, 112),
                    Font = new Font("Tahoma", 10F, FontStyle.Bold),
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                },
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.White,
                    ForeColor = Color.FromArgb(40, 55, 74),
                    Font = new Font("Tahoma", 11F, FontStyle.Bold),
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(244, 248, 252) },
                RowHeadersVisible = false
            };
            // الحفاظ على ترويسة واضحة لا تعتمد على الأنماط الافتراضية للنظام.
            dgvStocks.EnableHeadersVisualStyles = false;
            // ارتفاع ثابت للترويسة وحد أدنى لارتفاع الصفوف.
            dgvStocks.ColumnHeadersHeight = 54;
            dgvStocks.RowTemplate.Height = 48;
            dgvStocks.RowTemplate.MinimumHeight = 48;
            dgvStocks.ScrollBars = ScrollBars.Both;
            // مسافات داخلية وخط واضح في كل خلية لتفادي ظهور النصوص متلاصقة.
            dgvStocks.DefaultCellStyle.SelectionBackColor = Color.FromArgb(202, 225, 249);
            dgvStocks.DefaultCellStyle.SelectionForeColor = Color.FromArgb(40, 55, 74);
            dgvStocks.DefaultCellStyle.Padding = new Padding(7, 6, 7, 6);
            dgvStocks.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgvStocks.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells;
            dgvStocks.Font = new Font("Tahoma", 11F, FontStyle.Bold);
            dgvStocks.DefaultCellStyle.Font = dgvStocks.Font;
            dgvStocks.CellClick += DgvStocks_CellClick;
            dgvStocks.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex >= 0)
                    OpenStockVisualAnalysisForm(s, EventArgs.Empty);
            };
            dgvStocks.SelectionChanged += DgvStocks_SelectionChanged;
            dgvStocks.CellFormatting += DgvStocks_CellFormatting;
            dgvStocks.MouseClick += DgvStocks_MouseClick;

            chart = new FormsPlot
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White
            };
            if (!_mouseHooked) { chart.MouseMove += Chart_MouseMove; _mouseHooked = true; }

            lblStatus = new Label
            {
                Text = "جاهز",
                Dock = DockStyle.Bottom,
                Height = 40,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(45, 78, 112),
                BackColor = Color.FromArgb(235, 242, 249),
                Font = new Font("Tahoma", 10F, FontStyle.Bold)
            };

            _contentSplit = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = System.Windows.Forms.Orientation.Vertical,
                RightToLeft = RightToLeft.No,
                FixedPanel = FixedPanel.Panel2,
                Size = new Size(1100, 550),
                SplitterWidth = 7,
                BackColor = Color.FromArgb(214, 223, 233),
                SplitterDistance = 690
            };
            _contentSplit.Panel1MinSize = 500;
            _contentSplit.Panel2MinSize = 360;
            _contentSplit.Panel1.Controls.Add(dgvStocks);
            _contentSplit.Panel2.Controls.Add(chart);
            var chartTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 48,
                Text = "آخر 20 جلسة | شموع الاختراق مميزة\nأزرق: اختراق صاعد • بنفسجي: اختراق هابط",
                TextAlign = ContentAlignment.MiddleCenter,
                RightToLeft = RightToLeft.Yes,
                Font = new Font("Tahoma", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(40, 55, 74),
                BackColor = Color.FromArgb(237, 243, 249)
            };
            _contentSplit.Panel2.Controls.Add(chartTitle);
            Shown += (s, e) =>
            {
                // توزيع مريح: جدول أوسع، مع الحفاظ على الرسم في الجانب الأيمن.
                int total = _contentSplit.ClientSize.Width - _contentSplit.SplitterWidth;
                int right = Math.Max(_contentSplit.Panel2MinSize, Math.Min(480, (int)(total * 0.34)));
                if (total >= _contentSplit.Panel1MinSize + _contentSplit.Panel2MinSize)
                    _contentSplit.SplitterDistance = Math.Max(_contentSplit.Panel1MinSize, total - right);
            };

            Controls.Add(_contentSplit);
            // Stack the application plus the two toolbar rows from top to bottom.
            Controls.Add(controlPanel);
            Controls.Add(lblStatus);
            var appHeading = new Label
            {
                Text = "مستكشف السوق  |  محلل الاتجاهات",
                Dock = DockStyle.Top,
                Height = 58,
                BackColor = Color.FromArgb(222, 237, 246),
                ForeColor = Color.FromArgb(26, 68, 98),
                Font = new Font("Tahoma", 15F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                RightToLeft = RightToLeft.Yes,
                Padding = new Padding(12, 6, 12, 6)
            };
            Controls.Add(appHeading);

            // القائمة السياقية المطلوبة
            InitializeContextMenu();
            ResumeLayout(true);
        }

        /// <summary>
        /// Opens a modal, right-to-left help dialog with four read-only tabs. The fonts and the
        /// form are released by using declarations when the method returns after ShowDialog.
        /// </summary>
        private void ShowUsageHelp()
        {
            // No help is shown once the form is closing or disposed.
            if (_closing || IsDisposed) return;

            using var helpFont = new Font("Tahoma", 11F, FontStyle.Bold);
            using var titleFont = new Font("Tahoma", 14F, FontStyle.Bold);
            using var help = new Form
            {
                Text = "شرح استخدام محلل الاتجاهات",
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(870, 650),
                MinimumSize = new Size(620, 440),
                AutoScaleMode = AutoScaleMode.Font,
                Font = helpFont,
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = true,
                BackColor = Color.FromArgb(245, 247, 250),
                ForeColor = Color.FromArgb(40, 55, 74),
                ShowInTaskbar = false,
                MinimizeBox = false,
                Padding = new Padding(14)
            };

            var title = new Label
            {
                Text = "دليل الفلتر | من قراءة الفرصة إلى فهم مستويات الدخول",
                Dock = DockStyle.Top,
                Height = 66,
                Font = titleFont,
                TextAlign = ContentAlignment.MiddleRight,
                AutoEllipsis = true
            };

            var tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = true,
                Multiline = true
            };

            // Each tab holds one read-only RichTextBox. Line breaks are turned into \n and then
            // into Environment.NewLine, so text written with either convention splits into the
            // same paragraphs.
            void AddHelpTab(string caption, string text)
            {
                var tab = new TabPage(caption)
                {
                    BackColor = Color.White,
                    Padding = new Padding(12)
                };
                var rich = new RichTextBox
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.None,
                    BackColor = tab.BackColor,
                    ForeColor = Color.FromArgb(40, 55, 74),
                    Font = helpFont,
                    RightToLeft = RightToLeft.Yes,
                    WordWrap = true,
                    ScrollBars = RichTextBoxScrollBars.Vertical,
                    DetectUrls = false,
                    Text = text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine)
                };
                // SelectAll followed by SelectionAlignment right-aligns every paragraph. Select(0,
                // 0) then clears the selection so the text does not open highlighted.
                rich.SelectAll();
                rich.SelectionAlignment = HorizontalAlignment.Right;
                rich.Select(0, 0);
                tab.Controls.Add(rich);
                tabs.TabPages.Add(tab);
            }

            // The help texts quote the thresholds used in AnalyzeSmartOpportunity: scores 75, 72,
            // 65 and 58, volume 1.2, a 2% distance, 0.10 ATR entry offsets, and the 1.5 and 2.5
            // target multiples. A change to those rules needs a matching change here.
            AddHelpTab("ابدأ هنا", @"كيف تستفيد من الفلتر؟

1. عند فتح الفورم يبدأ فحص فرص الاتجاه تلقائيا. استخدم زر «فحص فرص الاتجاه» لإعادة الفحص، أو «إلغاء الفحص» لإيقافه.

2. اختر طريقة العرض:
• الأفضل: الفرص الجاهزة والقريبة من الاختراق.
• الجاهزة: فرص جاهز اختراق وجاهز ارتداد فقط.
• كل المرشحة: تشمل أيضا أسهم المراقبة. لا تعني جميع أسهم السوق أو الأسهم المستبعدة.

3. ابحث باسم الشركة أو رمزها. بقاء نص البحث يضيق النتائج حتى بعد التحديث. امسح البحث لإظهار بقية النتائج.

4. اقرأ حالة الفرصة ونوعها ودرجة التقييم، ثم قارن آخر سعر بسعر الدخول ووقف الخسارة والأهداف. عمود التحليل يلخص المؤشرات التي استند إليها الفلتر.

5. اضغط على السهم لعرض الرسم، أو انقر مرتين لفتح المحلل. زر «إخفاء الرسم» يتيح مساحة أكبر للجدول.

6. شغل «التلقائي» إذا أردت إعادة الفحص دوريا؛ الفترة الافتراضية 60 ثانية ويمكن تغييرها من الإعدادات. التحديث التلقائي يبدأ معطلا.

عدم ظهور نتائج يعني عدم وجود أسهم تطابق شروط العرض والبحث حاليا، ولا يستلزم وجود خطأ.");

            AddHelpTab("معاني الحالات", @"جاهز اختراق
اتجاه يومي وأسبوعي صاعد، وتجاوز قمة آخر 20 جلسة مع حجم لا يقل عن 1.20 من متوسط الحجم السابق، وتقييم 75 فأعلى، دون تحقق شرط الامتداد في الفلتر.

جاهز ارتداد
اتجاه يومي وأسبوعي صاعد، وارتداد قرب متوسط 20 مع شمعة صاعدة وإغلاق قوي نسبيا، وتقييم 72 فأعلى، دون تحقق شرط الامتداد. كلمة «جاهز» تصف اكتمال شروط الترشيح؛ قد يبقى سعر الدخول المحسوب أعلى من آخر سعر.

قريب من الاختراق
اتجاه يومي وأسبوعي صاعد، والسعر أسفل قمة 20 جلسة أو عندها وبمسافة لا تتجاوز 2%، وتقييم 65 فأعلى. هذه حالة مراقبة لا تعني أن الاختراق تحقق.

مراقبة
اتجاه يومي صاعد وتقييم 58 فأعلى، لكن شروط الحالات الأعلى لم تكتمل. اقرأ عمود نوع الفرصة لمعرفة السبب.

درجة التقييم
نقاط مطابقة للشروط من 100، وليست نسبة احتمال نجاح. يشمل التقييم الاتجاه والزخم والحجم والهيكل السعري وتوقيت الفرصة.

الألوان
الأخضر الهادئ للحالة الجاهزة، والأزرق للقريبة، والبنفسجي للمراقبة. اقرأ اسم الحالة دائما؛ اللون وحده لا يحدد قرار الدخول.");

            AddHelpTab("قراءة الدخول والأهداف", @"كيف تقرأ مستوى الدخول؟

ابدأ بحالة الفرصة ثم قارن عمودي «آخر سعر» و«سعر الدخول». ظهور السهم ضمن الجاهزة لا يعني أن البرنامج نفذ شراء، ولا أن كل أسعار السوق مناسبة للمستوى المعروض.

• عندما يتحقق شرط الاختراق، يستخدم الحساب آخر سعر كسعر دخول مرجعي.
• إذا لم يتحقق شرط الاختراق وتحقق شرط الارتداد، يكون المستوى أعلى قمة الشمعة الأخيرة بمقدار 0.10 من ATR.
• في بقية الحالات المرشحة يكون المستوى أعلى مقاومة 20 جلسة بمقدار 0.10 من ATR.

إذا كان آخر سعر أقل من سعر الدخول، فالمستوى المحسوب لم يصل إليه السعر بعد. وإذا تجاوزه، فالمسافة السالبة تعني أن آخر سعر أصبح أعلى منه؛ لا تعني تحسن الفرصة تلقائيا.

المسافة للدخول %
(سعر الدخول − آخر سعر) ÷ آخر سعر × 100.

وقف الخسارة والأهداف
الوقف مستوى حسابي يعتمد على دعم 20 جلسة وATR. الفرق بين الدخول والوقف هو المخاطرة السعرية المستخدمة لحساب الأهداف:
الهدف الأول = الدخول + 1.5 × الفرق.
الهدف الثاني = الدخول + 2.5 × الفرق.
المخاطرة % = الفرق ÷ الدخول × 100؛ وهي نسبة مسافة الوقف، وليست احتمال الخسارة أو نسبة مخاطرة الحساب.

مثال حسابي فقط
دخول 100، ووقف 98: الفرق 2، والهدف الأول 103، والثاني 105، ومسافة الوقف 2%. المثال يوضح الحساب ولا يمثل ترشيحا لسهم.

هذه المستويات يعاد حسابها عند الفحص وليست أوامر شراء أو بيع أو وقفا منفذا لدى الوسيط. الفلتر لا يحفظ صفقة ثابتة ولا يؤكد تنفيذها أو تحقيق أهدافها. الإشارة اللحظية قد تتغير قبل إغلاق الجلسة، والأهداف ليست نتائج مضمونة.");

            AddHelpTab("الأزرار والبيانات", @"فحص فرص الاتجاه
يعيد قراءة البيانات وتحليلها وترتيب المرشحين. ترتيب النتائج يعتمد أولا على أولوية الحالة ثم درجة التقييم.

إلغاء الفحص
يطلب إيقاف الفحص الجاري. تبقى النتائج السابقة إن لم يكتمل الفحص الجديد، فلا تعتبرها نتائج محدثة.

فلاتر إضافية
تظهر كل السوق، والاختراق الحديث، وفحص التقاطعات مع نوع التقاطع وعدد أيام البحث. هذه أوضاع مختلفة عن فحص فرص الاتجاه. ارجع إلى «فحص فرص الاتجاه» لاستعادة جدول الفرص ومقاييسه.

كل السوق
يعرض أسهم قاعدة البيانات المتاحة. أزرار الأفضل والجاهزة وكل المرشحة تخص جدول فرص الاتجاه؛ لا تحول عرض كل السوق إلى فحص جديد.

تبديل المؤشرات / إظهار الأهداف
يتحكمان في العناصر المرسومة على الشارت. إخفاء الهدف من الرسم لا يغير حسابه داخل الجدول.

الإعدادات
تعدل فترة ومضاعف SuperTrend وفترة التحديث وخيار الاختراقات الهابطة. لا تغير أوزان تقييم فرص الاتجاه أو فترات متوسطاته.

ما الذي يلزم لفهم النتائج؟
النتائج تعتمد على اكتمال البيانات التاريخية واللحظية. وقت الفحص المعروض هو وقت تنفيذ البرنامج، وليس دليلا على حداثة سعر المصدر.

النسخة الحالية تفترض أن صف البيانات اللحظية يخص تاريخ اليوم، لعدم وجود تاريخ جلسة في الاستعلام المستخدم. لذلك يلزم التحقق من تاريخ بيانات المصدر، خصوصا خارج جلسات التداول. كما أن بيانات الجلسة الحالية والأسبوع الحالي قد تكون غير مكتملة.");

            // The close button carries DialogResult Cancel and is the dialog's CancelButton, so
            // both Esc and a click close the dialog.
            var buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(0, 10, 0, 0) };
            var close = new Button
            {
                Text = "إغلاق الشرح",
                DialogResult = DialogResult.Cancel,
                Dock = DockStyle.Left,
                Width = 140,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(226, 236, 247),
                ForeColor = Color.FromArgb(40, 55, 74),
                Cursor = Cursors.Hand
            };
            close.FlatAppearance.BorderSize = 0;
            buttonPanel.Controls.Add(close);
            help.CancelButton = close;
            // The fill-docked tabs are added before the bottom panel and the title. The docked
            // bars are laid out first and take their edges, and the tabs fill the rest.
            help.Controls.Add(tabs);
            help.Controls.Add(buttonPanel);
            help.Controls.Add(title);
            help.ShowDialog(this);
        }

        /// <summary>
        /// A right-to-left row that wraps its buttons. The control panel's SizeChanged handler
        /// later pins each row to the panel width, so wrapping happens within that width.
        /// </summary>
        internal static FlowLayoutPanel CreateToolRow()
        {
            return new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                BackColor = Color.White,
                Margin = new Padding(0, 3, 0, 3),
                Padding = new Padding(6, 5, 6, 5)
            };
        }

        /// <summary>
        /// Gives a new toolbar button its base size, font and border. The styling loop in
        /// InitializeComponent later overrides the colors, margins and sizing of every button
        /// placed in a tool row.
        /// </summary>
        private static Button CreateToolbarButton(string text, int width, Color color)
        {
            Button button = new Button
            {
                Text = text,
                Size = new Size(width, 40),
                BackColor = color,
                ForeColor = Color.FromArgb(40, 55, 74),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Tahoma", 10F, FontStyle.Bold),
                Margin = new Padding(4, 0, 4, 0),
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = Color.FromArgb(205, 219, 233);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(183, 210, 234);
            return button;
        }


        /// <summary>
        /// A right click moves the current row to the row under the pointer, so the context menu
        /// actions, which read CurrentRow or SelectedRows, act on that row. Clicks on the header or
        /// empty space have a negative RowIndex and leave the selection alone.
        /// </summary>
        private void DgvStocks_MouseClick(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                DataGridView.HitTestInfo hit = dgvStocks.HitTest(e.X, e.Y);
                if (hit.RowIndex >= 0)
                {
                    dgvStocks.ClearSelection();
                    // Setting CurrentCell also makes this row the CurrentRow. It relies on the
                    // الرمز column, which every result table has.
                    dgvStocks.CurrentCell = dgvStocks.Rows[hit.RowIndex].Cells["الرمز"];
                    dgvStocks.Rows[hit.RowIndex].Selected = true;
                }
            }
        }

        /// <summary>
        /// Every entry acts on the stock in the selected row, read at click time rather than from a
        /// stored symbol.
        /// </summary>
        private void InitializeContextMenu()
        {
            ContextMenuStrip contextMenu = new ContextMenuStrip();
            contextMenu.Items.AddRange(new ToolStripItem[]
            {
                new ToolStripMenuItem("🔢 المحلل الرقمي", null, OpenDigitalStockAnalysisForm),
                new ToolStripMenuItem("🧠 المحلل الذكي", null, OpenStockVisualAnalysisForm),
                new ToolStripMenuItem("📈 مراقب المضاربة", null, OpenSpeculationMonitor),
                new ToolStripMenuItem("🎯 عرض أهداف السهم", null, OpenEnterDayForm),
                new ToolStripMenuItem("📊 عرض الشارت", null, ShowStockChart),
                new ToolStripMenuItem("📥 حفظ في المحفظة", null, SaveToPortfolio)
            });
            contextMenu.RightToLeft = RightToLeft.Yes;
            dgvStocks.ContextMenuStrip = contextMenu;
        }

        /// <summary>
        /// Reads the trimmed symbol and, if the column exists, the name from the current row. It
        /// warns and returns false when there is no current row, no symbol column or an empty
        /// symbol. The name stays empty when the table has no name column.
        /// </summary>
        private bool TryGetSelectedStock(out string symbol, out string name)
        {
            symbol = string.Empty;
            name = string.Empty;
            if (dgvStocks.CurrentRow == null || !dgvStocks.Columns.Contains("الرمز"))
            {
                MessageBox.Show("يرجى تحديد سهم أولا.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            symbol = dgvStocks.CurrentRow.Cells["الرمز"].Value?.ToString()?.Trim() ?? string.Empty;
            if (dgvStocks.Columns.Contains("الاسم"))
                name = dgvStocks.CurrentRow.Cells["الاسم"].Value?.ToString()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(symbol))
            {
                MessageBox.Show("تعذر قراءة رمز السهم المحدد.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }
        private void OpenDigitalStockAnalysisForm(object? sender, EventArgs e)
        {
            if (!TryGetSelectedStock(out var symbol, out _)) return;
            // Shown modeless and owned by this form, so it stays in front of the form and closes
            // along with it.
            new DigitalStockAnalysisForm(symbol) { StartPosition = FormStartPosition.CenterScreen }.Show(this);
        }

        private void OpenSpeculationMonitor(object? sender, EventArgs e)
        {
            if (!TryGetSelectedStock(out var symbol, out _)) return;
            new Speculation_Monitor(symbol) { StartPosition = FormStartPosition.CenterScreen }.Show(this);
        }

        private void OpenEnterDayForm(object? sender, EventArgs e)
        {
            if (!TryGetSelectedStock(out var symbol, out var name)) return;
            new Enter_Day(symbol, name) { StartPosition = FormStartPosition.CenterScreen }.Show(this);
        }

        /// <summary>
        /// Loads the stock's full history synchronously before opening the chart window.
        /// </summary>
        private void ShowStockChart(object? sender, EventArgs e)
        {
            if (!TryGetSelectedStock(out var symbol, out var name)) return;
            var dataTable = LoadStockHistoryForContextMenu(symbol);
            var chartForm = new StockChartUI { StartPosition = FormStartPosition.CenterScreen };
            chartForm.LoadChartForSymbol(name, symbol, dataTable);
            chartForm.Show(this);
        }
        /// <summary>
        /// Checks the user's saved symbols with a case-insensitive comparison before adding, so
        /// this menu does not save the same symbol twice.
        /// </summary>
        private void SaveToPortfolio(object? sender, EventArgs e)
        {
            if (!TryGetSelectedStock(out var symbol, out var name)) return;
            bool exists = FavoriteStockService.GetFavorites(Session.CurrentUserId).Any(f => f.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase));
            if (exists)
                MessageBox.Show($"السهم [{symbol}] محفوظ مسبقا في المحفظة.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
            {
                FavoriteStockService.AddFavorite(Session.CurrentUserId, symbol, name);
                MessageBox.Show($"تمت إضافة السهم [{symbol}] إلى المحفظة بنجاح.", "تم الحفظ", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// تحميل بيانات التاريخ لسهم معين
        /// </summary>
        private static DataTable LoadStockHistoryForContextMenu(string symbol)
        {
            // Returns every history row for one ID, oldest first, with columns renamed to Date,
            // Open, High, Low, Close and Volume. The symbol is sent as a string parameter.
            DataTable dataTable = new DataTable();

            using (SqlConnection conn = Database.GetConnection())
            {
                string query = @"
SELECT
    [History_date] AS [Date],
    [OPEN_Price] AS [Open],
    [HIGH] AS [High],
    [LOW] AS [Low],
    [LAST] AS [Close],
    [VOLUME] AS [Volume]
FROM [DailyPrice_History]
WHERE [ID] = @symbol
ORDER BY [History_date];";

                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@symbol", symbol);
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        dataTable.Load(reader);
                    }
                }
            }

            return dataTable;
        }

        /// <summary>
        /// فتح المحلل الذكي للسهم المحدد
        /// </summary>
        private void OpenStockVisualAnalysisForm(object? sender, EventArgs e)
        {
            // Reads SelectedRows rather than CurrentRow. Because the grid selects whole rows, a
            // double-click or a right click has already selected the row in question.
            if (dgvStocks.SelectedRows.Count == 0)
            {
                MessageBox.Show("يرجى تحديد سهم أولاً.");
                return;
            }

            DataGridViewRow selectedRow = dgvStocks.SelectedRows[0];
            string selectedSymbol = selectedRow.Cells["الرمز"].Value?.ToString();

            if (!string.IsNullOrEmpty(selectedSymbol))
            {
                try
                {
                    // Shown without an owner, so it stays open independently of this form.
                    var analysisForm = new StockVisualAnalysisForm(selectedSymbol);
                    analysisForm.Show();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"تعذر فتح المحلل: {ex.Message}", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// تغيير عرض الاختراقات الهابطة
        /// </summary>
        private async void ChkShowBearBreakouts_CheckedChanged(object? sender, EventArgs e)
        {
            // Updates the flag and the toggle's caption and color. The settings dialog also
            // reaches this handler by setting Checked, which raises CheckedChanged only when the
            // value actually changes.
            _showBearBreakouts = chkShowBearBreakouts.Checked;
            chkShowBearBreakouts.Text = _showBearBreakouts ? "📉 إظهار الهابطة: مفعل" : "📉 إظهار الهابطة: معطل";
            chkShowBearBreakouts.BackColor = _showBearBreakouts ? Color.FromArgb(250, 216, 221) : Color.FromArgb(242, 246, 250);

            // Rescans only when breakout results are showing and no scan is running. In other
            // modes, the flag applies from the next breakout scan or chart draw.
            if (_currentFilterType == "BREAKOUT" && !_isScanning && !_closing)
            {
                try
                {
                    _scanCts?.Dispose();
                    _scanCts = new CancellationTokenSource();
                    await LoadBreakoutStocksAsync(_scanCts.Token);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    if (!_closing)
                        lblStatus.Text = "تعذر الفحص: " + ex.Message;
                }
            }
        }

        private void DgvStocks_SelectionChanged(object? sender, EventArgs e)
        {
            // Records the current symbol only outside rebinding, so ApplyOpportunityFilter can
            // restore it after rebuilding the grid rows.
            if (!_bindingGrid && !_closing && dgvStocks.Columns.Contains("الرمز") && dgvStocks.CurrentRow?.Cells["الرمز"]?.Value != null)
                _currentSelectedSymbol = dgvStocks.CurrentRow.Cells["الرمز"].Value.ToString();
        }

        private void BtnToggleAutoRefresh_Click(object? sender, EventArgs e)
        {
            _autoRefreshEnabled = !_autoRefreshEnabled;

            if (_autoRefreshEnabled)
            {
                _refreshTimer.Start();
                btnToggleAutoRefresh.Text = "⏸️ إيقاف  التلقائي";
                btnToggleAutoRefresh.BackColor = Color.FromArgb(250, 221, 225);
                // The interval is in milliseconds, so 60000 is shown as 60.
                lblStatus.Text = $" التلقائي مفعل |التحديث كل {_refreshTimer.Interval / 1000} ثانية | آخر تحديث: {DateTime.Now:HH:mm:ss}";
            }
            else
            {
                _refreshTimer.Stop();
                btnToggleAutoRefresh.Text = "🔄 تشغيل  التلقائي";
                btnToggleAutoRefresh.BackColor = Color.FromArgb(214, 234, 253);
                lblStatus.Text = " التلقائي معطل";
            }
        }

        /// <summary>
        /// Switches the grid to SuperTrend flips. LoadBreakoutStocksAsync has no catch of its own,
        /// so cancellation and errors are reported here.
        /// </summary>
        private async void BtnFilterBreakout_Click(object? sender, EventArgs e)
        {
            if (_isScanning)
            {
                _scanCts?.Cancel();
                return;
            }

            if (_closing)
                return;

            // The mode is set before scanning, so auto refresh repeats breakout scans even if this
            // run fails.
            _currentFilterType = "BREAKOUT";

            _scanCts?.Dispose();
            _scanCts = new CancellationTokenSource();

            try
            {
                await LoadBreakoutStocksAsync(_scanCts.Token);
            }
            catch (OperationCanceledException)
            {
                if (!_closing)
                    lblStatus.Text = "تم إلغاء الفحص.";
            }
            catch (Exception ex)
            {
                if (!_closing)
                {
                    MessageBox.Show(
                        $"خطأ أثناء فحص الاختراقات:\n{ex.Message}",
                        "اختراقات",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                    lblStatus.Text = "تعذر الفحص.";
                }
            }
        }

        /// <summary>
        /// Manual crossover scan. LoadCrossStocksAsync handles its own errors and status text.
        /// </summary>
        private async void BtnFilter_Click(object? sender, EventArgs e)
        {
            await LoadCrossStocksAsync();
        }

        private void BtnToggleIndicators_Click(object? sender, EventArgs e)
        {
            // Both overlays flip together. Since both start on, they always stay in step.
            _showSuperTrend = !_showSuperTrend;
            _showVWAP = !_showVWAP;

            if (dgvStocks.CurrentRow != null)
            {
                // Redraws the current stock right away so the change shows without another click.
                string symbol = dgvStocks.CurrentRow.Cells["الرمز"].Value.ToString();
                LoadChart(symbol);
            }

            lblStatus.Text = $"SuperTrend: {(_showSuperTrend ? "مفعل" : "معطل")} | VWAP: {(_showVWAP ? "مفعل" : "معطل")} | آخر تحديث: {DateTime.Now:HH:mm:ss}";
        }

        /// <summary>
        /// Loads the whole market synchronously. The click is ignored while a scan runs or the form
        /// is closing.
        /// </summary>
        private void BtnShowAll_Click(object? sender, EventArgs e)
        {
            try
            {
                if (_isScanning || _closing) return;

                _currentFilterType = "ALL";
                lblStatus.Text = "جاري عرض جميع الأسهم...";
                ToggleControls(true);
                LoadStocks();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"تعذر عرض جميع الأسهم:\n{ex.Message}", "عرض الكل", MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "تعذر عرض الكل.";
            }
        }

        /// <summary>
        /// Modal settings dialog. Values are written back only by Save, so closing the dialog any
        /// other way discards the changes.
        /// </summary>
        private void BtnSettings_Click(object? sender, EventArgs e)
        {
            using Form settingsForm = new Form
            {
                Text = "إعدادات المؤشرات",
                Size = new Size(340, 300),
                BackColor = Color.FromArgb(244, 248, 252),
                ForeColor = Color.FromArgb(40, 55, 74),
                StartPosition = FormStartPosition.CenterParent
            };

            Label lblPeriod = new Label { Text = "فترة SuperTrend:", Location = new Point(20, 20), AutoSize = true };
            NumericUpDown numPeriod = new NumericUpDown { Value = _superTrendPeriod, Minimum = 5, Maximum = 20, Location = new Point(180, 18), Width = 100 };

            Label lblMultiplier = new Label { Text = "مضاعف SuperTrend:", Location = new Point(20, 55), AutoSize = true };
            NumericUpDown numMultiplier = new NumericUpDown { Value = (decimal)_superTrendMultiplier, Minimum = 1, Maximum = 5, DecimalPlaces = 1, Increment = 0.5m, Location = new Point(180, 53), Width = 100 };

            Label lblRefresh = new Label { Text = "فترة التحديث (ثانية):", Location = new Point(20, 90), AutoSize = true };
            // The refresh interval is shown in seconds, from 10 to 300.
            NumericUpDown numRefresh = new NumericUpDown { Minimum = 10, Maximum = 300, Value = _refreshTimer.Interval / 1000, Location = new Point(180, 88), Width = 100 };

            CheckBox chkShowBear = new CheckBox { Text = "عرض الاختراقات الهابطة أيضًا", Checked = _showBearBreakouts, Location = new Point(20, 125), AutoSize = true };

            Button btnSave = new Button { Text = "حفظ", Location = new Point(120, 170), Size = new Size(90, 30), BackColor = Color.FromArgb(216, 240, 227), ForeColor = Color.FromArgb(40, 55, 74), FlatStyle = FlatStyle.Flat };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += (s, ev) =>
            {
                // Save writes the SuperTrend period and multiplier, the timer interval (for
                // example 30 seconds becomes 30000 ms) and the bear option. It then redraws the
                // current stock with the new indicator settings.
                _superTrendPeriod = (int)numPeriod.Value;
                _superTrendMultiplier = (double)numMultiplier.Value;
                _refreshTimer.Interval = (int)numRefresh.Value * 1000;
                // Goes through the toolbar checkbox so that its handler updates the caption, the
                // color and any breakout list on screen.
                chkShowBearBreakouts.Checked = chkShowBear.Checked;

                if (dgvStocks.CurrentRow != null)
                {
                    var symbol = dgvStocks.CurrentRow.Cells["الرمز"].Value.ToString();
                    LoadChart(symbol);
                }

                settingsForm.Close();
            };

            settingsForm.Controls.AddRange(new Control[] { lblPeriod, numPeriod, lblMultiplier, numMultiplier, lblRefresh, numRefresh, chkShowBear, btnSave });
            settingsForm.ShowDialog(this);
        }

        /// <summary>
        /// Finds the bar nearest the pointer's X, moves the crosshair to that bar's date and close,
        /// and shows an OHLC tooltip. It does nothing until a chart has been drawn.
        /// </summary>
        private void Chart_MouseMove(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (_ohlcs == null || _ohlcs.Length == 0 || _xs == null || _xs.Length == 0)
                return;

            (double x, double y) = chart.GetMouseCoordinates();

            // BinarySearch returns the index on an exact hit, otherwise the complement of the
            // insertion point. That point is clamped to the last bar, then the left neighbour is
            // taken if it is closer. Example: _xs 10, 11, 12 and x 11.4 give insertion point 2,
            // and because 0.4 < 0.6 the result is index 1.
            int idx = Array.BinarySearch(_xs, x);
            if (idx < 0) idx = ~idx;
            if (idx < 0) idx = 0;
            if (idx >= _ohlcs.Length) idx = _ohlcs.Length - 1;

            if (idx > 0)
            {
                if (Math.Abs(_xs[idx - 1] - x) < Math.Abs(_xs[idx] - x))
                    idx--;
            }

            OHLC candle = _ohlcs[idx];

            if (_chartCrosshair != null)
            {
                _chartCrosshair.X = _xs[idx];
                _chartCrosshair.Y = candle.Close;
            }

            // The change is close over open for that candle: open 10 and close 10.5 show +5.00%. A
            // zero open shows 0.00.
            string text =
                $"التاريخ: {candle.DateTime:yyyy-MM-dd}\n" +
                $"الافتتاح: {candle.Open:0.###}\n" +
                $"الأعلى: {candle.High:0.###}\n" +
                $"الأدنى: {candle.Low:0.###}\n" +
                $"الإغلاق: {candle.Close:0.###}\n" +
                $"التغير: {(candle.Open > 0 ? ((candle.Close / candle.Open - 1) * 100) : 0):+0.00;-0.00;0.00}%";

            _tip.Show(text, chart, e.Location.X + 15, e.Location.Y + 15, 4000);
            // A low-quality redraw keeps rendering cheap while the mouse moves.
            chart.Refresh(lowQuality: true, skipIfCurrentlyRendering: false);
        }

        /// <summary>
        /// Loads every DailyPrice row that has a price, ordered by name, on the UI thread. The last
        /// column is the server time of the query as HH:mm:ss (CONVERT style 108). Errors reach the
        /// status bar only on manual loads.
        /// </summary>
        private void LoadStocks(bool isAutoRefresh = false)
        {
            try
            {
                if (!isAutoRefresh)
                {
                    _currentFilterType = "ALL";
                    lblStatus.Text = "جاري تحميل البيانات...";
                }

                using (SqlConnection conn = Database.GetConnection())
                {
                    string query = @"
                    SELECT 
                        ID AS [الرمز], 
                        NAME AS [الاسم], 
                        LAST AS [اخر],
                        [OPEN_Price] AS [الافتتاح], 
                        [HIGH] AS [الاعلى], 
                        [LOW] AS [الادنى],
                        CONVERT(varchar, GETDATE(), 108) AS [آخر تحديث]
                    FROM DailyPrice WITH (NOLOCK)
                    WHERE LAST IS NOT NULL
                    ORDER BY NAME;";

                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        // Fill opens the closed connection itself and closes it again when done.
                        SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                        DataTable allData = new DataTable();
                        adapter.Fill(allData);

                        _currentDisplayedData = allData;
                        UpdateDataGridWithSelection(allData);
                        ConfigureDataGridColumns();

                        if (!isAutoRefresh)
                            lblStatus.Text = $"تم تحميل {allData.Rows.Count} شركة | آخر تحديث: {DateTime.Now:HH:mm:ss}";
                    }
                }
            }
            catch (Exception ex)
            {
                if (!isAutoRefresh)
                    lblStatus.Text = "خطأ في تحديث البيانات: " + ex.Message;
            }
        }

        /// <summary>
        /// Synchronous signal filter over DailyPrice text columns. A row qualifies when trand1
        /// exceeds trand2 and zon6yster is above zero after cleaning. When no row qualifies, the
        /// full priced list is shown instead, with a status saying so.
        /// </summary>
        private void LoadCrossStocks(bool isAutoRefresh = false)
        {
            if (!isAutoRefresh)
            {
                _currentFilterType = "CROSS";
                lblStatus.Text = "جاري فحص إشارات الدخول...";
            }

            try
            {
                using (SqlConnection conn = Database.GetConnection())
                {
                    // SQL template applied to a column through string.Format. TRANSLATE maps
                    // Arabic-Indic digits and separators to ASCII digits, comma and dot; then
                    // commas, non-breaking spaces and spaces are removed so TRY_CONVERT can read
                    // the number. Unreadable text becomes NULL and drops the row. Example:
                    // '١٬٢٣٤٫٥' becomes '1234.5'.
                    string normalize = @"
REPLACE(
  REPLACE(
    REPLACE(
      TRANSLATE(CONVERT(nvarchar(100),{0}), N'٠١٢٣٤٥٦٧٨٩٬٫', N'0123456789,.'),
    ',', ''),
  NCHAR(160), ''),
' ', '')";

                    string sql = $@"
WITH T AS (
  SELECT
    [ID],
    [NAME],
    [LAST],
    TRY_CONVERT(decimal(18,6), {string.Format(normalize, "[trand1]")}) AS tr1,
    TRY_CONVERT(decimal(18,6), {string.Format(normalize, "[trand2]")}) AS tr2,
    TRY_CONVERT(decimal(18,6), {string.Format(normalize, "[zon6yster]")}) AS macd
  FROM [DailyPrice] WITH (NOLOCK)
)
SELECT 
  [ID]   AS [الرمز],
  [NAME] AS [الاسم],
  [LAST] AS [اخر]
FROM T
WHERE tr1 IS NOT NULL AND tr2 IS NOT NULL AND macd IS NOT NULL
  AND tr1 > tr2
  AND macd > 0
ORDER BY [NAME];";

                    DataTable dt = new DataTable();
                    using (SqlDataAdapter da = new SqlDataAdapter(sql, conn))
                        da.Fill(dt);

                    // With no matches, the unfiltered list of priced stocks is bound instead of an
                    // empty grid.
                    if (dt.Rows.Count == 0)
                    {
                        string probe = @"
                        SELECT [ID] AS [الرمز], [NAME] AS [الاسم], [LAST] AS [اخر]
                        FROM [DailyPrice] WITH (NOLOCK)
                        WHERE [LAST] IS NOT NULL
                        ORDER BY [NAME];";
                        using (SqlCommand cmd2 = new SqlCommand(probe, conn))
                        {
                            DataTable dtAll = new DataTable();
                            new SqlDataAdapter(cmd2).Fill(dtAll);

                            _currentDisplayedData = dtAll;
                            UpdateDataGridWithSelection(dtAll);
                            if (!isAutoRefresh)
                                lblStatus.Text = $"لم يتم العثور على إشارات دخول. عُرضت القائمة الكاملة ({dtAll.Rows.Count}).";
                        }
                    }
                    else
                    {
                        _currentDisplayedData = dt;
                        UpdateDataGridWithSelection(dt);
                        if (!isAutoRefresh)
                            lblStatus.Text = $"تم إيجاد {dt.Rows.Count} سهم بإشارة دخول.";
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                if (!isAutoRefresh)
                {
                    MessageBox.Show(
                        $"خطأ SQL أثناء الفلترة:\n{sqlEx.Message}",
                        "فلترة الإشارات",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    lblStatus.Text = "تعذر الفلترة.";
                }
            }
            catch (Exception ex)
            {
                if (!isAutoRefresh)
                {
                    MessageBox.Show(ex.Message, "فلترة الإشارات",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    lblStatus.Text = "تعذر الفلترة.";
                }
            }
        }

        /// <summary>
        /// Lists IDs whose SuperTrend flipped on the latest bar. It loads live names and prices
        /// plus the newest history rows per ID, builds daily bars, and runs CalculateSuperTrend per
        /// ID in parallel. It keeps bullish flips, and bearish ones too when _showBearBreakouts is
        /// set. There is no catch here: cancellation and errors reach the caller, and finally only
        /// restores the flag and the controls.
        /// </summary>
        private async Task LoadBreakoutStocksAsync(CancellationToken ct)
        {
            if (_isScanning || _closing) return;
            _isScanning = true;

            try
            {
                ToggleControls(false);
                this.UseWaitCursor = true;
                lblStatus.Text = "جاري البحث عن الأسهم المخترقة حديثاً...";

                // Three times the SuperTrend period with a floor of 120. The settings range of 5
                // to 20 keeps it at 120, since 20 × 3 = 60.
                int barsToFetch = Math.Max(_superTrendPeriod * 3, 120);

                DataTable allBars = new DataTable();
                DataTable liveNow = new DataTable();

                using (var conn = MarketExplorer.Database.GetConnection())
                {
                    await conn.OpenAsync(ct);

                    // آخر سعر حالي
                    const string sqlLive = @"
                        SELECT ID, NAME, LAST
                        FROM DailyPrice WITH (NOLOCK)
                        WHERE LAST IS NOT NULL;";
                    using (var cmdLive = new SqlCommand(sqlLive, conn))
                    using (var rd = await cmdLive.ExecuteReaderAsync(ct))
                        liveNow.Load(rd);

                    // آخر N من الشموع لكل سهم
                    const string sql = @"
;WITH X AS (
  SELECT
    ID,
    History_date AS DT,
    OPEN_Price   AS [Open],
    HIGH         AS [High],
    [LOW]        AS [Low],
    [LAST]       AS [Close],
    TRY_CONVERT(bigint, COALESCE([VOLUME],1)) AS [Volume],
    ROW_NUMBER() OVER (PARTITION BY ID ORDER BY History_date DESC) AS rn
  FROM DailyPrice_History WITH (NOLOCK)
)
SELECT ID, DT, [Open], [High], [Low], [Close], [Volume]
FROM X
WHERE rn <= @N
ORDER BY ID, DT ASC;";
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.Add("@N", SqlDbType.Int).Value = barsToFetch;
                        using (var rd2 = await cmd.ExecuteReaderAsync(ct))
                            allBars.Load(rd2);
                    }
                }

                // One array of daily bars per ID, oldest first. Bars with a non-positive open or
                // close are dropped before SuperTrend sees them.
                var groups = allBars
                    .AsEnumerable()
                    .GroupBy(r => Convert.ToInt32(r["ID"]))
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(r => new OHLC(
                            SafeNum(r["Open"]),
                            SafeNum(r["High"]),
                            SafeNum(r["Low"]),
                            SafeNum(r["Close"]),
                            r.Field<DateTime>("DT"),
                            TimeSpan.FromDays(1))
                        )
                        .Where(o => o.Open > 0 && o.Close > 0)
                        .ToArray()
                    );

                // نتيجة الاختراقات
                var result = new DataTable();
                result.Columns.Add("الرمز", typeof(int));
                result.Columns.Add("الاسم", typeof(string));
                result.Columns.Add("اخر", typeof(double));
                result.Columns.Add("الاتجاه الجديد", typeof(string));
                result.Columns.Add("آخر تحديث", typeof(string));
                // The primary key on the symbol makes a second row for the same ID throw
                // ConstraintException. The add swallows that exception, so each ID appears at most
                // once.
                result.PrimaryKey = new[] { result.Columns["الرمز"] };

                int total = groups.Count;
                int done = 0;
                object locker = new object();

                // خرائط الاسم/السعر الحالي
                var nameById = liveNow.AsEnumerable().ToDictionary(r => Convert.ToInt32(r["ID"]), r => r.Field<string>("NAME"));
                var lastById = liveNow.AsEnumerable().ToDictionary(r => Convert.ToInt32(r["ID"]), r => Convert.ToDouble(r.Field<decimal>("LAST")));

                await Task.Run(() =>
                {
                    var po = new ParallelOptions
                    {
                        CancellationToken = ct,
                        MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
                    };

                    Parallel.ForEach(groups, po, kvp =>
                    {
                        po.CancellationToken.ThrowIfCancellationRequested();
                        int id = kvp.Key;
                        var bars = kvp.Value;

                        // A stock needs at least period + 2 bars, for example 12 for period 10.
                        // Shorter histories are counted as done and skipped.
                        if (bars.Length < _superTrendPeriod + 2)
                        {
                            Interlocked.Increment(ref done);
                            return;
                        }

                        var (st, uptrend) = CalculateSuperTrend(bars, _superTrendPeriod, _superTrendMultiplier);
                        if (uptrend.Length < 2)
                        {
                            Interlocked.Increment(ref done);
                            return;
                        }

                        int cur = uptrend.Length - 1;
                        int prev = cur - 1;
                        // Only the last two trend states are compared: bull means down yesterday
                        // and up today, bear means the reverse.
                        bool bull = uptrend[cur] && !uptrend[prev];
                        bool bear = !uptrend[cur] && uptrend[prev];

                        bool include = _showBearBreakouts ? (bull || bear) : bull;

                        if (include)
                        {
                            string type = bull ? "صاعد ▲" : "هابط ▼";
                            string name = nameById.TryGetValue(id, out var nm) ? nm : id.ToString();
                            double last = lastById.TryGetValue(id, out var lp) ? lp : bars[cur].Close;

                            lock (locker)
                            {
                                try { result.Rows.Add(id, name, last, type, DateTime.Now.ToString("HH:mm:ss")); }
                                catch (ConstraintException) { }
                            }
                        }

                        // Progress is posted every 50 IDs through BeginInvoke, because this body
                        // runs on pool threads. The posted action checks for closing again, since
                        // it runs later.
                        var p = Interlocked.Increment(ref done);
                        if (p % 50 == 0)
                        {
                            try
                            {
                                this.BeginInvoke(new System.Action(() =>
                                {
                                    if (_closing || IsDisposed) return;
                                    lblStatus.Text = $"تحليل {p} / {total}...";
                                }));
                            }
                            catch { }
                        }
                    });
                }, ct);

                ct.ThrowIfCancellationRequested();
                if (_closing) return;

                _currentDisplayedData = result;
                UpdateDataGridWithSelection(result);
                ConfigureDataGridColumns();

                // Colors the new-trend cells: bold green for upward flips, bold red for downward
                // ones.
                foreach (DataGridViewRow row in dgvStocks.Rows)
                {
                    string currentTrend = row.Cells["الاتجاه الجديد"].Value?.ToString() ?? "";
                    if (currentTrend.Contains("صاعد"))
                    {
                        row.Cells["الاتجاه الجديد"].Style.ForeColor = Color.FromArgb(22, 116, 79);
                        row.Cells["الاتجاه الجديد"].Style.Font = _gridBoldFont;
                    }
                    else if (currentTrend.Contains("هابط"))
                    {
                        row.Cells["الاتجاه الجديد"].Style.ForeColor = Color.FromArgb(180, 49, 67);
                        row.Cells["الاتجاه الجديد"].Style.Font = _gridBoldFont;
                    }
                }

                lblStatus.Text = _showBearBreakouts
                    ? $"تم العثور على {result.Rows.Count} سهم (اختراقات صاعدة/هابطة) | آخر تحديث: {DateTime.Now:HH:mm:ss}"
                    : $"تم العثور على {result.Rows.Count} سهم اخترق الاتجاه صعودًا | آخر تحديث: {DateTime.Now:HH:mm:ss}";
            }
            finally
            {
                // Always releases the scan flag. While closing, it also disposes the token source
                // that OnFormClosed left behind because a scan was still running.
                _isScanning = false;

                if (_closing)
                    _scanCts?.Dispose();

                if (!_closing && !IsDisposed)
                {
                    this.UseWaitCursor = false;
                    ToggleControls(true);
                }
            }
        }
        /// <summary>
        /// The main trend scan. For every ID with a live row it builds up to 280 cleaned daily bars
        /// plus today's live bar, scores them with AnalyzeSmartOpportunity, and keeps rows with
        /// priority 3 or more and a score of 55 or more. The summary label shows counts per status,
        /// and the table is bound through ApplyOpportunityFilter so the current view and search
        /// apply. isAutoRefresh only suppresses the cancel text and the error dialog.
        /// </summary>
        private async Task LoadSmartOpportunitiesAsync(bool isAutoRefresh)
        {
            if (_isScanning || _closing) return;
            _isScanning = true;
            _currentFilterType = "SMART";
            // The previous source is replaced only after the _isScanning guard, so no running scan
            // still holds it.
            _scanCts?.Dispose();
            _scanCts = new CancellationTokenSource();
            var ct = _scanCts.Token;
            try
            {
                ToggleControls(false);
                this.UseWaitCursor = true;
                lblStatus.Text = "جاري فحص الاتجاه اليومي والأسبوعي وتوقيت الدخول...";

                DataTable history = new DataTable();
                DataTable live = new DataTable();
                using (var conn = MarketExplorer.Database.GetConnection())
                {
                    await conn.OpenAsync(ct);
                    const string liveSql = @"
SELECT ID, NAME, OPEN_Price AS [Open], HIGH AS [High], LOW AS [Low], LAST AS [Close],
       TRY_CONVERT(bigint, COALESCE(VOLUME, 0)) AS [Volume]
FROM DailyPrice WITH (NOLOCK)
WHERE LAST IS NOT NULL;";
                    using (var cmdLive = new SqlCommand(liveSql, conn))
                    using (var reader = await cmdLive.ExecuteReaderAsync(ct)) live.Load(reader);

                    // ما يكفي لبناء المتوسطات الأسبوعية دون تحميل كامل قاعدة البيانات.
                    const string historySql = @"
;WITH X AS (
    SELECT ID, History_date AS DT, OPEN_Price AS [Open], HIGH AS [High], LOW AS [Low],
           LAST AS [Close], TRY_CONVERT(bigint, COALESCE(VOLUME, 0)) AS [Volume],
           ROW_NUMBER() OVER (PARTITION BY ID ORDER BY History_date DESC) AS rn
    FROM DailyPrice_History WITH (NOLOCK)
)
SELECT ID, DT, [Open], [High], [Low], [Close], [Volume]
FROM X WHERE rn <= 280
ORDER BY ID, DT;";
                    using (var cmdHistory = new SqlCommand(historySql, conn))
                    using (var reader = await cmdHistory.ExecuteReaderAsync(ct)) history.Load(reader);
                }

                // Live rows keyed by ID. A repeated ID makes ToDictionary throw, ending the scan
                // in the general catch.
                var liveById = live.AsEnumerable().ToDictionary(r => Convert.ToInt32(r["ID"]));
                var groups = history.AsEnumerable().GroupBy(r => Convert.ToInt32(r["ID"])).ToList();
                var result = CreateSmartResultTable();
                object locker = new object();
                int total = groups.Count, done = 0;
                // Resets the match counter before the parallel body starts incrementing it.
                Interlocked.Exchange(ref _smartHits, 0);

                await Task.Run(() =>
                {
                    var options = new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
                    Parallel.ForEach(groups, options, group =>
                    {
                        options.CancellationToken.ThrowIfCancellationRequested();
                        int id = group.Key;
                        // IDs with no DailyPrice row are counted as done and skipped.
                        if (!liveById.TryGetValue(id, out var currentRow)) { Interlocked.Increment(ref done); return; }

                        // Keeps only bars whose prices are all positive and whose high is at or
                        // above both open and close and whose low is at or below both. For
                        // example, open 10 with high 9.8 is dropped.
                        var rawBars = group
                            .Where(r => SafeNum(r["Open"]) > 0 && SafeNum(r["High"]) > 0 && SafeNum(r["Low"]) > 0 && SafeNum(r["Close"]) > 0)
                            .Where(r => SafeNum(r["High"]) >= Math.Max(SafeNum(r["Open"]), SafeNum(r["Close"]))
                                     && SafeNum(r["Low"]) <= Math.Min(SafeNum(r["Open"]), SafeNum(r["Close"])))
                            .Select(r => new { Bar = new OHLC(SafeNum(r["Open"]), SafeNum(r["High"]), SafeNum(r["Low"]), SafeNum(r["Close"]), r.Field<DateTime>("DT"), TimeSpan.FromDays(1)), Volume = Convert.ToInt64(SafeNum(r["Volume"])) })
                            .OrderBy(x => x.Bar.DateTime)
                            .ToList();
                        // At least 80 clean bars are required, which covers the fixed indexes used
                        // in the analysis: the 20-bar windows, the 29 bars ADX needs for period
                        // 14, and the five-bar EMA20 slope.
                        if (rawBars.Count < 80) { Interlocked.Increment(ref done); return; }

                        double liveClose = SafeNum(currentRow["Close"]);
                        if (liveClose <= 0) return;
                        double liveHigh = SafeNum(currentRow["High"]);
                        double liveLow = SafeNum(currentRow["Low"]);
                        double liveOpen = SafeNum(currentRow["Open"]);
                        double liveCloseValue = SafeNum(currentRow["Close"]);
                        long liveVolume = Convert.ToInt64(SafeNum(currentRow["Volume"]));
                        // A live bar passing the same range checks is dated today. It replaces a
                        // history bar already dated today, or is appended, so the analysis sees
                        // the live quote as a daily bar.
                        if (liveOpen > 0 && liveLow > 0 && liveCloseValue > 0
                            && liveHigh >= Math.Max(liveOpen, liveCloseValue)
                            && liveLow <= Math.Min(liveOpen, liveCloseValue))
                        {
                            var liveBar = new OHLC(liveOpen, liveHigh, liveLow, liveCloseValue, DateTime.Today, TimeSpan.FromDays(1));
                            int existing = rawBars.FindIndex(x => x.Bar.DateTime.Date == DateTime.Today);
                            var liveEntry = new { Bar = liveBar, Volume = liveVolume };
                            if (existing >= 0) rawBars[existing] = liveEntry;
                            else rawBars.Add(liveEntry);
                        }

                        var bars = rawBars.Select(x => x.Bar).ToArray();
                        var volumes = rawBars.Select(x => x.Volume).ToArray();
                        var signal = AnalyzeSmartOpportunity(bars, volumes);
                        // Keeps priorities 3 to 5 (watch, near, ready) with a score of at least
                        // 55. Extended rows (priority 2) and excluded rows (1) never reach the
                        // grid.
                        if (signal.Priority >= 3 && signal.Score >= 55)
                        {
                            double last = SafeNum(currentRow["Close"]);
                            string name = currentRow["NAME"]?.ToString() ?? id.ToString();
                            lock (locker)
                            {
                                result.Rows.Add(
                                    id, name, last, signal.Status, signal.Setup, signal.Score,
                                    signal.DailyTrend, signal.WeeklyTrend, signal.Strength, signal.Adx,
                                    signal.DistancePercent, signal.RiskPercent, signal.Entry,
                                    signal.Stop, signal.Target1, signal.Target2, signal.Analysis,
                                    signal.Priority, DateTime.Now.ToString("HH:mm:ss"));
                                Interlocked.Increment(ref _smartHits);
                            }
                        }
                        int progress = Interlocked.Increment(ref done);
                        // Progress is posted every 25 IDs and at the last one, through SafeUi.
                        if (progress % 25 == 0 || progress == total)
                            SafeUi(() => lblStatus.Text = $"فحص الفرص {progress}/{total} | المطابق: {Volatile.Read(ref _smartHits)}");
                    });
                }, ct);

                // Strongest priority first, then highest score. ApplyOpportunityFilter sets the
                // same order again with the symbol added as a tie-breaker.
                result.DefaultView.Sort = "[ترتيب] DESC, [الثقة] DESC";
                ct.ThrowIfCancellationRequested();
                if (_closing) return;

                _currentDisplayedData = result;
                // Counts per status family, taken from the status text prefixes, for the summary
                // label.
                int ready = result.AsEnumerable().Count(r => (r["حالة الفرصة"]?.ToString() ?? "").StartsWith("جاهز"));
                int near = result.AsEnumerable().Count(r => (r["حالة الفرصة"]?.ToString() ?? "").StartsWith("قريب"));
                int watch = result.AsEnumerable().Count(r => (r["حالة الفرصة"]?.ToString() ?? "") == "مراقبة");
                lblOpportunitySummary.Text = $"جاهزة: {ready}  |  قريبة: {near}  |  مراقبة: {watch}";
                ApplyOpportunityFilter(_opportunityView);
                lblStatus.Text = $"أفضل فرص الاتجاه: {result.Rows.Count} | جاهز: {ready} | قريب: {near} | {DateTime.Now:HH:mm:ss}";
            }
            catch (OperationCanceledException)
            {
                if (!isAutoRefresh && !_closing) lblStatus.Text = "تم إلغاء فحص الفرص.";
            }
            catch (Exception ex)
            {
                if (!isAutoRefresh && !_closing)
                    MessageBox.Show("تعذر فحص أفضل الفرص:\n" + ex.Message, "محلل الاتجاهات", MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (!_closing) lblStatus.Text = "تعذر تحليل فرص الاتجاه.";
            }
            finally
            {
                _isScanning = false;
                if (_closing)
                    _scanCts?.Dispose();
                if (!_closing && !IsDisposed)
                {
                    this.UseWaitCursor = false;
                    ToggleControls(true);
                }
            }
        }

        /// <summary>
        /// The column order must match the argument order of Rows.Add in the trend scan. ترتيب
        /// holds the priority: ApplyOpportunityFilter uses it to recognize this table and to filter
        /// and sort it, and it is hidden in the grid.
        /// </summary>
        private static DataTable CreateSmartResultTable()
        {
            var result = new DataTable();
            result.Columns.Add("الرمز", typeof(int));
            result.Columns.Add("الاسم", typeof(string));
            result.Columns.Add("اخر", typeof(double));
            result.Columns.Add("حالة الفرصة", typeof(string));
            result.Columns.Add("نوع الفرصة", typeof(string));
            result.Columns.Add("الثقة", typeof(int));
            result.Columns.Add("الاتجاه اليومي", typeof(string));
            result.Columns.Add("الاتجاه الأسبوعي", typeof(string));
            result.Columns.Add("قوة الاتجاه", typeof(string));
            result.Columns.Add("ADX", typeof(double));
            result.Columns.Add("المسافة للدخول %", typeof(double));
            result.Columns.Add("المخاطرة %", typeof(double));
            result.Columns.Add("سعر الدخول", typeof(double));
            result.Columns.Add("وقف الخسارة", typeof(double));
            result.Columns.Add("الهدف الأول", typeof(double));
            result.Columns.Add("الهدف الثاني", typeof(double));
            result.Columns.Add("التحليل", typeof(string));
            result.Columns.Add("ترتيب", typeof(int));
            result.Columns.Add("آخر تحديث", typeof(string));
            return result;
        }

        /// <summary>
        /// Result of one analysis. The default values describe the excluded case, and the prices
        /// stay zero when no entry level is set.
        /// </summary>
        private sealed class SmartOpportunity
        {
            public int Score { get; set; }
            public int Priority { get; set; }
            public string Status { get; set; } = "استبعاد حاليا";
            public string Setup { get; set; } = "الشروط غير مكتملة";
            public string DailyTrend { get; set; } = "جانبي";
            public string WeeklyTrend { get; set; } = "محايد";
            public string Strength { get; set; } = "ضعيف";
            public string Analysis { get; set; } = string.Empty;
            public double Adx { get; set; }
            public double Entry { get; set; }
            public double Stop { get; set; }
            public double Target1 { get; set; }
            public double Target2 { get; set; }
            public double DistancePercent { get; set; }
            public double RiskPercent { get; set; }
        }

        private class TargetLevels
        {
            public double? Entry { get; set; }
            public double? Stop { get; set; }
            public double? Target5 { get; set; }
            public double? Target7 { get; set; }
            public double? BreakoutTarget { get; set; }
            public string SourceNote { get; set; } = "";
        }

        /// <summary>
        /// The values follow the item order of cmbCrossSide, index 0 to 3.
        /// </summary>
        private enum CrossSide
        {
            Both,
            Bullish,
            Bearish,
            Positive
        }

        /// <summary>
        /// Scores the last bar of a daily series from 0 to 100, picks a status, then derives entry,
        /// stop and two targets. Bars must be oldest first, with at least 80 of them for the fixed
        /// indexes such as n - 21, and volumes must line up with bars index for index.
        /// </summary>
        private SmartOpportunity AnalyzeSmartOpportunity(OHLC[] bars, long[] volumes)
        {
            int n = bars.Length;
            double[] closes = bars.Select(x => x.Close).ToArray();
            double[] ema20 = CalcEMA(closes, 20), ema50 = CalcEMA(closes, 50), ema200 = CalcEMA(closes, 200);
            double close = closes[n - 1];
            // Each indicator is read at the last bar. RSI returns 50 and ADX returns 0 when the
            // input is too short.
            double atr = CalculateATR(bars, 14)[n - 1];
            double rsi = CalculateRSI(closes, 14);
            double adx = CalculateADXValue(bars, 14);
            double volumeRatio = CalculateVolumeRatio(volumes, 20);
            // EMA20 change over five bars, in percent. For example, 10.0 to 10.05 gives 0.5, which
            // passes the 0.2 slope test below.
            double ema20SlopePercent = ema20[n - 6] > 0 ? ((ema20[n - 1] / ema20[n - 6]) - 1) * 100 : 0;

            // Weekly bars start on Monday. Both weeklyUp and weeklyDown need at least 30 weeks, so
            // shorter histories score as neutral on the weekly trend.
            var weeklyBars = AggregateWeeklyBars(bars);
            var weeklyCloses = weeklyBars.Select(x => x.Close).ToArray();
            var weeklyEma10 = CalcEMA(weeklyCloses, 10);
            var weeklyEma30 = CalcEMA(weeklyCloses, 30);
            bool weeklyUp = weeklyBars.Length >= 30 && weeklyCloses.Last() > weeklyEma10.Last() && weeklyEma10.Last() > weeklyEma30.Last();
            bool weeklyDown = weeklyBars.Length >= 30 && weeklyCloses.Last() < weeklyEma10.Last() && weeklyEma10.Last() < weeklyEma30.Last();
            string weeklyTrend = weeklyUp ? "صاعد" : weeklyDown ? "هابط" : "محايد";

            // With 200 or more bars, the long trend means EMA50 above EMA200. With fewer, it means
            // the close is above EMA50.
            bool dailyLongTrend = n >= 200 ? ema50[n - 1] > ema200[n - 1] : close > ema50[n - 1];
            bool dailyUp = close > ema20[n - 1] && ema20[n - 1] > ema50[n - 1] && dailyLongTrend;
            bool dailyDown = close < ema20[n - 1] && ema20[n - 1] < ema50[n - 1];
            bool risingStructure = HasRisingStructure(bars, 10);
            // The previous 20 bars exclude the latest one (indexes n - 21 to n - 2), so a close
            // above their high is a fresh break. A breakout also needs the prior close at or below
            // that high and volume at least 1.2 times its 20-bar average.
            var previous20 = bars.Skip(n - 21).Take(20).ToArray();
            double resistance = previous20.Max(x => x.High);
            double support = previous20.Min(x => x.Low);
            double resistanceDistance = (resistance - close) / close * 100;
            bool breakout = close > resistance && closes[n - 2] <= resistance && volumeRatio >= 1.2;
            // Near means 0% to 2% below resistance. For example, resistance 102 with a close of
            // 100 is exactly 2%.
            bool nearResistance = resistanceDistance >= 0 && resistanceDistance <= 2;
            // A bullish bar closes up and in the top 35% of its range. For example, low 10 and
            // high 11 need a close of at least 10.65.
            bool bullishBar = bars[n - 1].Close > bars[n - 1].Open && bars[n - 1].Close >= bars[n - 1].Low + ((bars[n - 1].High - bars[n - 1].Low) * 0.65);
            // A pullback needs a daily uptrend, a low no more than 1.5% above EMA20 (or below it),
            // a close back at or above EMA20, and a bullish bar.
            bool pullback = dailyUp && bars[n - 1].Low <= ema20[n - 1] * 1.015 && close >= ema20[n - 1] && bullishBar;
            // Extended means RSI above 75, or a close more than 2.5 ATR above EMA20. This blocks
            // every ready and near status.
            bool extended = rsi > 75 || (atr > 0 && (close - ema20[n - 1]) / atr > 2.5);

            // The positive weights add up to exactly 100 (18+12+10+8+6+9+10+9+8+10). A weekly
            // downtrend and an RSI above 75 each subtract 8, and the clamp turns any negative
            // total into 0. RSI above 74 and up to 75 adds nothing.
            int score = 0;
            if (weeklyUp) score += 18;
            else if (weeklyDown) score -= 8;
            if (ema20[n - 1] > ema50[n - 1]) score += 12;
            if (dailyLongTrend) score += 10;
            if (close > ema20[n - 1]) score += 8;
            if (ema20SlopePercent > 0.2) score += 6;
            if (risingStructure) score += 9;
            if (adx >= 25) score += 10; else if (adx >= 18) score += 5;
            if (rsi >= 50 && rsi <= 68) score += 9; else if (rsi > 68 && rsi <= 74) score += 4; else if (rsi > 75) score -= 8;
            if (volumeRatio >= 1.3) score += 8; else if (volumeRatio >= 0.8) score += 3;
            if (breakout || pullback) score += 10; else if (nearResistance) score += 5;
            score = Math.Min(100, Math.Max(0, score));

            string status;
            string setup;
            int priority;
            // Rules are tried in order and the first match wins. Priorities are 5 for both ready
            // states, 4 for near, 3 for watch, 2 for extended and 1 for excluded, which is the
            // order the grid sorts by.
            if (dailyUp && weeklyUp && breakout && !extended && score >= 75)
            { status = "جاهز اختراق"; setup = "اختراق 20 جلسة بحجم"; priority = 5; }
            else if (dailyUp && weeklyUp && pullback && !extended && score >= 72)
            { status = "جاهز ارتداد"; setup = "ارتداد مؤكد من EMA20"; priority = 5; }
            else if (dailyUp && weeklyUp && nearResistance && !extended && score >= 65)
            { status = "قريب من الاختراق"; setup = "مراقبة قمة 20 جلسة"; priority = 4; }
            else if (dailyUp && weeklyUp && extended)
            { status = "ممتد - انتظار"; setup = "انتظار عودة آمنة"; priority = 2; }
            else if (dailyUp && score >= 58)
            { status = "مراقبة"; setup = weeklyUp ? "اتجاه بلا محفز" : "بانتظار تأكيد أسبوعي"; priority = 3; }
            else
            { status = "استبعاد حاليا"; setup = "الشروط غير مكتملة"; priority = 1; }

            // An entry exists only for priority 3 and up. It is the close on a breakout, else the
            // last high plus 0.10 ATR on a pullback, else resistance plus 0.10 ATR.
            double entry = priority >= 3 ? (breakout ? close : pullback ? bars[n - 1].High + atr * 0.10 : resistance + atr * 0.10) : 0;
            // The stop is the higher of support minus 0.10 ATR and entry minus 1.8 ATR. Example:
            // entry 100, support 95 and ATR 2 give max(94.8, 96.4) = 96.4, a risk of 3.6, targets
            // 105.4 and 109, and a risk of 3.6%.
            double stop = entry > 0 ? Math.Max(support - atr * 0.10, entry - atr * 1.8) : 0;
            if (entry > 0 && stop >= entry) stop = entry - atr * 1.5;
            double risk = entry > stop ? entry - stop : 0;

            // Strength bands are 85+ very strong, 75+ strong, 62+ medium, and weak below that.
            // Prices pass through RoundMarketPrice, percentages are rounded to two decimals, and
            // the distance is (entry − close) / close × 100.
            return new SmartOpportunity
            {
                Score = score, Priority = priority, Status = status, Setup = setup,
                DailyTrend = dailyUp ? "صاعد" : dailyDown ? "هابط" : "جانبي",
                WeeklyTrend = weeklyTrend,
                Strength = score >= 85 ? "قوي جدا" : score >= 75 ? "قوي" : score >= 62 ? "متوسط" : "ضعيف",
                Adx = Math.Round(adx, 1),
                Entry = RoundMarketPrice(entry),
                Stop = RoundMarketPrice(stop),
                Target1 = RoundMarketPrice(entry > 0 ? entry + risk * 1.5 : 0),
                Target2 = RoundMarketPrice(entry > 0 ? entry + risk * 2.5 : 0),
                DistancePercent = Math.Round(entry > 0 ? (entry - close) / close * 100 : 0, 2),
                RiskPercent = Math.Round(entry > 0 ? risk / entry * 100 : 0, 2),
                Analysis = $"أسبوعي {weeklyTrend} | RSI {rsi:0} | ADX {adx:0.0} | حجم {volumeRatio:0.0}x" + (risingStructure ? " | قمم وقيعان صاعدة" : " | الهيكل غير مكتمل")
            };
        }

        /// <summary>
        /// Groups daily bars by the Monday of their week. (DayOfWeek + 6) % 7 is the number of days
        /// since Monday: Sunday 0 becomes 6, Wednesday 3 becomes 2. Each week takes the first open,
        /// highest high, lowest low and last close, oldest week first.
        /// </summary>
        private static OHLC[] AggregateWeeklyBars(OHLC[] daily)
        {
            return daily.GroupBy(x =>
            {
                var d = x.DateTime.Date;
                return d.AddDays(-(((int)x.DateTime.DayOfWeek + 6) % 7));
            })
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                var part = g.OrderBy(x => x.DateTime).ToArray();
                return new OHLC(part.First().Open, part.Max(x => x.High), part.Min(x => x.Low), part.Last().Close, g.Key, TimeSpan.FromDays(7));
            })
            .ToArray();
        }

        /// <summary>
        /// A simple RSI over the last period changes, without smoothing. Example: gains 6 and
        /// losses 2 give RS 3 and RSI 75. No movement gives 50, gains only give 100, and fewer than
        /// period + 1 closes give 50.
        /// </summary>
        private static double CalculateRSI(double[] closes, int period)
        {
            // Use only the final window to avoid recalculating the full bar set.
            if (closes.Length <= period) return 50;
            double gains = 0, losses = 0;
            for (int i = closes.Length - period; i < closes.Length; i++)
            {
                double change = closes[i] - closes[i - 1];
                if (change > 0) gains += change; else losses -= change;
            }
            if (gains == 0 && losses == 0) return 50;
            if (losses <= 0) return 100;
            double rs = gains / losses;
            return 100 - (100 / (1 + rs));
        }

        /// <summary>
        /// Averages plain DX values over the last period bars. Each DX sums raw +DM, −DM and true
        /// range over the period bars ending at that point, without smoothing. It needs 2 × period
        /// + 1 bars (29 for period 14), otherwise it returns 0. Windows with zero range are
        /// skipped.
        /// </summary>
        private static double CalculateADXValue(OHLC[] bars, int period)
        {
            if (bars.Length < period * 2 + 1) return 0;
            var dxValues = new List<double>();
            for (int end = bars.Length - period; end < bars.Length; end++)
            {
                double tr = 0, plus = 0, minus = 0;
                int start = Math.Max(1, end - period + 1);
                for (int i = start; i <= end; i++)
                {
                    double up = bars[i].High - bars[i - 1].High;
                    double down = bars[i - 1].Low - bars[i].Low;
                    // Only the larger positive move counts. For example, a high up 2 and a low
                    // down 1 add 2 to plus and nothing to minus.
                    plus += up > down && up > 0 ? up : 0;
                    minus += down > up && down > 0 ? down : 0;
                    tr += Math.Max(bars[i].High - bars[i].Low,
                        Math.Max(Math.Abs(bars[i].High - bars[i - 1].Close), Math.Abs(bars[i].Low - bars[i - 1].Close)));
                }
                if (tr <= 0) continue;
                double plusDi = 100 * plus / tr, minusDi = 100 * minus / tr;
                if (plusDi + minusDi > 0) dxValues.Add(100 * Math.Abs(plusDi - minusDi) / (plusDi + minusDi));
            }
            return dxValues.Count > 0 ? dxValues.Average() : 0;
        }

        /// <summary>
        /// The latest volume divided by the average of up to period earlier positive volumes.
        /// Example: with 25 volumes and period 20, indexes 4 to 23 are averaged. Fewer than two
        /// values, or no positive earlier volume, give 1.
        /// </summary>
        private static double CalculateVolumeRatio(long[] volumes, int period)
        {
            if (volumes == null || volumes.Length < 2) return 1;
            int latest = volumes.Length - 1;
            var previous = volumes.Skip(Math.Max(0, latest - period)).Take(Math.Min(period, latest)).Where(v => v > 0).Select(v => (double)v).ToArray();
            if (previous.Length == 0 || previous.Average() <= 0) return 1;
            return volumes[latest] / previous.Average();
        }

        /// <summary>
        /// True when the last window has both a higher high and a higher low than the window just
        /// before it. Fewer than two full windows give false.
        /// </summary>
        private static bool HasRisingStructure(OHLC[] bars, int window)
        {
            int count = bars.Length;
            if (count < window * 2) return false;
            var previous = bars.Skip(count - window * 2).Take(window).ToArray();
            var recent = bars.Skip(count - window).Take(window).ToArray();
            return recent.Max(x => x.High) > previous.Max(x => x.High)
                && recent.Min(x => x.Low) > previous.Min(x => x.Low);
        }

        /// <summary>
        /// Three decimals below 10 and two otherwise; zero and negative values become 0. Examples:
        /// 9.87654 becomes 9.877, and 12.3456 becomes 12.35.
        /// </summary>
        private static double RoundMarketPrice(double value) => value > 0 ? Math.Round(value, value < 10 ? 3 : 2) : 0;

        /// <summary>
        /// Runs an action on the UI thread from a pool thread. State is checked before posting and
        /// again when the action runs, since the form can close in between. Exceptions thrown by a
        /// handle that is gone or disposed are swallowed.
        /// </summary>
        private void SafeUi(Action action)
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            try
            {
                this.BeginInvoke(new Action(() =>
                {
                    if (!_closing && !IsDisposed && !Disposing) action();
                }));
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Applies the trend-table layout on top of the common column setup: display order, widths,
        /// number formats, wrapping, and the hidden priority column.
        /// </summary>
        private void ConfigureSmartColumns()
        {
            ConfigureDataGridColumns();
            // Frozen is cleared on every column before the display order changes, then set again
            // on the first three once they sit at the front.
            foreach (DataGridViewColumn c in dgvStocks.Columns) c.Frozen = false;
            string[] order = { "الرمز", "الاسم", "اخر", "حالة الفرصة", "نوع الفرصة", "الثقة", "سعر الدخول", "وقف الخسارة", "الهدف الأول", "الهدف الثاني", "التحليل", "الاتجاه اليومي", "الاتجاه الأسبوعي", "قوة الاتجاه", "ADX", "المسافة للدخول %", "المخاطرة %", "آخر تحديث", "ترتيب" };
            for (int i = 0; i < order.Length; i++) if (dgvStocks.Columns.Contains(order[i])) dgvStocks.Columns[order[i]].DisplayIndex = i;
            var widths = new Dictionary<string, int>
            {
                ["حالة الفرصة"] = 165, ["نوع الفرصة"] = 210, ["الثقة"] = 110,
                ["الاتجاه اليومي"] = 135, ["الاتجاه الأسبوعي"] = 145, ["قوة الاتجاه"] = 120,
                ["ADX"] = 85, ["المسافة للدخول %"] = 155, ["المخاطرة %"] = 130,
                ["سعر الدخول"] = 125, ["وقف الخسارة"] = 125, ["الهدف الأول"] = 125,
                ["الهدف الثاني"] = 125, ["التحليل"] = 510
            };
            foreach (var item in widths) if (dgvStocks.Columns.Contains(item.Key)) dgvStocks.Columns[item.Key].Width = item.Value;
            foreach (var name in new[] { "ADX", "المسافة للدخول %", "المخاطرة %", "سعر الدخول", "وقف الخسارة", "الهدف الأول", "الهدف الثاني" })
                if (dgvStocks.Columns.Contains(name)) dgvStocks.Columns[name].DefaultCellStyle.Format = "0.###";
            if (dgvStocks.Columns.Contains("ترتيب")) dgvStocks.Columns["ترتيب"].Visible = false;
            foreach (var name in new[] { "الرمز", "الاسم", "اخر" }) if (dgvStocks.Columns.Contains(name)) dgvStocks.Columns[name].Frozen = true;
            foreach (var name in new[] { "التحليل", "نوع الفرصة", "حالة الفرصة" }) if (dgvStocks.Columns.Contains(name)) dgvStocks.Columns[name].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            dgvStocks.Columns["التحليل"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            dgvStocks.Columns["الثقة"].HeaderText = "درجة التقييم";
            // The quoted text is literal in a .NET custom format, so a score of 82 shows as "82 /
            // 100".
            dgvStocks.Columns["الثقة"].DefaultCellStyle.Format = "0' / 100'";
            dgvStocks.Columns["الثقة"].ToolTipText = "درجة مطابقة شروط الفلتر، وليست احتمال نجاح إحصائيا";
        }

        /// <summary>
        /// Escapes text for a LIKE literal in a DataView RowFilter. Quotes are doubled, and [ ] % *
        /// are wrapped in brackets so they match themselves. Example: 50% becomes 50[%].
        /// </summary>
        private static string EscapeFilterText(string text)
        {
            return string.Concat(text.Select(c => c switch
            {
                '\'' => "''",
                '[' => "[[]",
                ']' => "[]]",
                '%' => "[%]",
                '*' => "[*]",
                _ => c.ToString(System.Globalization.CultureInfo.InvariantCulture)
            }));
        }

        /// <summary>
        /// Rebinds the grid to the current table with a filter for the view and the search text. It
        /// keeps the selected symbol and the scroll position, then refreshes the chart and the
        /// view-button highlight. Every scan's binding passes through here.
        /// </summary>
        private void ApplyOpportunityFilter(string view)
        {
            if (_currentDisplayedData == null || _closing) return;
            bool smart = _currentDisplayedData.Columns.Contains("ترتيب");
            _opportunityView = view;
            // READY keeps priority 5, ALL keeps 3 and up, and BEST or any other value keeps 4 and
            // up. Tables without ترتيب pass every row.
            string filter = smart
                ? (view == "READY" ? "[ترتيب] = 5" : view == "ALL" ? "[ترتيب] >= 3" : "[ترتيب] >= 4")
                : "1 = 1";
            string search = EscapeFilterText((txtStockSearch.Text ?? "").Trim());
            if (search.Length > 0)
                filter += $" AND (CONVERT([الرمز], 'System.String') LIKE '%{search}%' OR [الاسم] LIKE '%{search}%')";

            // Saved before rebinding, because assigning DataSource rebuilds the rows and resets
            // the selection and the scroll position.
            string selected = _currentSelectedSymbol;
            int firstVisibleRow = dgvStocks.FirstDisplayedScrollingRowIndex;
            int horizontalOffset = dgvStocks.HorizontalScrollingOffset;
            // Suppresses SelectionChanged and CellClick while rows are rebuilt. finally clears it
            // even if binding throws.
            _bindingGrid = true;
            try
            {
                _currentDisplayedData.DefaultView.RowFilter = filter;
                if (smart) _currentDisplayedData.DefaultView.Sort = "[ترتيب] DESC, [الثقة] DESC, [الرمز] ASC";
                // Reassigning the DataSource rebuilds the rows. The first visible row is clamped
                // when fewer rows remain.
                dgvStocks.DataSource = _currentDisplayedData.DefaultView;
                if (smart) ConfigureSmartColumns(); else ConfigureDataGridColumns();
                RestoreGridSelection(selected);
                if (firstVisibleRow >= 0 && dgvStocks.Rows.Count > 0)
                    dgvStocks.FirstDisplayedScrollingRowIndex = Math.Min(firstVisibleRow, dgvStocks.Rows.Count - 1);
                dgvStocks.HorizontalScrollingOffset = horizontalOffset;
            }
            finally { _bindingGrid = false; }

            // Read back from the grid, because the saved symbol may have been filtered out. An
            // empty result clears the chart; otherwise the chart reloads unless its panel is
            // collapsed.
            _currentSelectedSymbol = GetCurrentGridText("الرمز");
            if (string.IsNullOrEmpty(_currentSelectedSymbol)) ClearChart();
            else if (!_contentSplit.Panel2Collapsed) LoadChart(_currentSelectedSymbol);

            // The active view's button is highlighted only for trend tables. Other tables reset
            // all three buttons.
            btnBestView.BackColor = view == "BEST" && smart ? Color.FromArgb(180, 214, 243) : Color.FromArgb(226, 236, 247);
            btnReadyView.BackColor = view == "READY" && smart ? Color.FromArgb(185, 227, 207) : Color.FromArgb(226, 236, 247);
            btnAllCandidates.BackColor = view == "ALL" && smart ? Color.FromArgb(217, 203, 239) : Color.FromArgb(226, 236, 247);
            lblStatus.Text = $"المعروض: {dgvStocks.Rows.Count} | آخر تحديث للعرض: {DateTime.Now:HH:mm:ss}";
        }

        /// <summary>
        /// Selects the first row whose symbol text equals the saved one. If none matches, the
        /// selection stays where binding left it.
        /// </summary>
        private void RestoreGridSelection(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol) || !dgvStocks.Columns.Contains("الرمز")) return;
            foreach (DataGridViewRow row in dgvStocks.Rows)
            {
                if (row.Cells["الرمز"].Value?.ToString() != symbol) continue;
                dgvStocks.ClearSelection();
                row.Selected = true;
                dgvStocks.CurrentCell = row.Cells["الرمز"];
                break;
            }
        }

        /// <summary>
        /// The entry point for binding a non-trend scan result. For such tables, the summary label
        /// shows the row count after filtering.
        /// </summary>
        private void UpdateDataGridWithSelection(DataTable newData)
        {
            if (_closing) return;
            _currentDisplayedData = newData;
            ApplyOpportunityFilter(_opportunityView);
            if (!newData.Columns.Contains("ترتيب"))
                lblOpportunitySummary.Text = $"عدد الأسهم: {dgvStocks.Rows.Count}";
        }

        /// <summary>
        /// Empties the chart and the hover arrays together, so Chart_MouseMove stops at its length
        /// check.
        /// </summary>
        private void ClearChart()
        {
            _ohlcs = Array.Empty<OHLC>();
            _xs = Array.Empty<double>();
            _chartCrosshair = null;
            chart.Plot.Clear();
            chart.Refresh(lowQuality: false, skipIfCurrentlyRendering: false);
        }

        /// <summary>
        /// Styles whichever known columns the bound table has. StyleColumn skips missing columns,
        /// so one routine serves every result table.
        /// </summary>
        private void ConfigureDataGridColumns()
        {
            if (dgvStocks.Columns.Count == 0) return;
            // ترتيب واضح يمنع تراكب الرمز/الاسم/السعر ويستغل عرض الجدول بالكامل.
            StyleColumn("الرمز", 85);
            if (dgvStocks.Columns.Contains("الاسم")) { dgvStocks.Columns["الاسم"].Width = 190; dgvStocks.Columns["الاسم"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; }
            StyleColumn("اخر", 105, "0.###", Color.FromArgb(18, 112, 92));
            if (dgvStocks.Columns.Contains("اخر")) dgvStocks.Columns["اخر"].HeaderText = "آخر سعر";
            StyleColumn("الافتتاح", 70, "N2");
            StyleColumn("الادنى", 70, "N2", Color.FromArgb(180, 49, 67));
            StyleColumn("الاعلى", 70, "N2", Color.FromArgb(36, 97, 157));
            StyleColumn("آخر تحديث", 145);
        }

        /// <summary>
        /// Sets width, centering and, when given, a format and a text color. It does nothing if the
        /// column is absent.
        /// </summary>
        private void StyleColumn(string name, int width, string? fmt = null, Color? fore = null)
        {
            if (!dgvStocks.Columns.Contains(name)) return;
            DataGridViewColumn column = dgvStocks.Columns[name];
            column.Width = width;
            column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            if (!string.IsNullOrEmpty(fmt)) column.DefaultCellStyle.Format = fmt;
            if (fore.HasValue) column.DefaultCellStyle.ForeColor = fore.Value;
        }

        /// <summary>
        /// Runs each time a cell is formatted. Price-level columns get fixed colors, and the status
        /// cell is colored by its prefix.
        /// </summary>
        private void DgvStocks_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var dgv = (DataGridView)sender;
            string colName = dgv.Columns[e.ColumnIndex].Name;
            if (colName == "وقف الخسارة")
            {
                e.CellStyle.ForeColor = Color.FromArgb(145, 37, 61);
                e.CellStyle.BackColor = Color.FromArgb(255, 240, 243);
            }
            else if (colName == "الهدف الأول" || colName == "الهدف الثاني")
            {
                e.CellStyle.ForeColor = Color.FromArgb(20, 105, 75);
                e.CellStyle.BackColor = Color.FromArgb(237, 249, 243);
            }
            else if (colName == "سعر الدخول")
            {
                e.CellStyle.ForeColor = Color.FromArgb(30, 82, 143);
                e.CellStyle.BackColor = Color.FromArgb(237, 245, 255);
            }

            // Ready statuses are green, near ones blue, and anything else, which in the grid means
            // watch, purple.
            if (colName == "حالة الفرصة")
            {
                string status = e.Value?.ToString() ?? "";
                e.CellStyle.BackColor = status.StartsWith("جاهز") ? Color.FromArgb(224, 244, 232) : status.StartsWith("قريب") ? Color.FromArgb(226, 239, 252) : Color.FromArgb(240, 235, 250);
                e.CellStyle.ForeColor = status.StartsWith("جاهز") ? Color.FromArgb(22, 106, 66) : status.StartsWith("قريب") ? Color.FromArgb(32, 88, 143) : Color.FromArgb(100, 71, 144);
                e.CellStyle.Font = _gridBoldFont;
            }

            if (colName == "اخر")
            {
                // The price is colored against the open only when the table has an open column,
                // which only the whole-market list has.
                if (!dgv.Columns.Contains("الافتتاح")) return;

                var cellOpen = dgv.Rows[e.RowIndex].Cells["الافتتاح"];
                if (e.Value != null && decimal.TryParse(e.Value.ToString(), out decimal lastClose) &&
                    cellOpen != null && cellOpen.Value != null && decimal.TryParse(cellOpen.Value.ToString(), out decimal openPrice))
                {
                    if (lastClose > openPrice)
                    {
                        e.CellStyle.ForeColor = Color.FromArgb(22, 116, 79);
                        e.CellStyle.Font = _gridBoldFont;
                    }
                    else if (lastClose < openPrice)
                    {
                        e.CellStyle.ForeColor = Color.FromArgb(180, 49, 67);
                        e.CellStyle.Font = _gridBoldFont;
                    }
                }
            }
        }

        /// <summary>
        /// Clicks during rebinding, after closing, or on the header row are ignored.
        /// </summary>
        private void DgvStocks_CellClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (_bindingGrid || _closing || e.RowIndex < 0) return;

            string symbol = dgvStocks.Rows[e.RowIndex].Cells["الرمز"].Value.ToString();
            LoadChart(symbol);
        }

        /// <summary>
        /// Reports whether one symbol's SuperTrend flipped on its last bar, and the current
        /// direction, from its newest history rows. Any exception gives (false, false).
        /// </summary>
        private (bool isBreakout, bool isUptrend) CheckSuperTrendBreakoutQuick(string symbol)
        {
            try
            {
                using (var conn = MarketExplorer.Database.GetConnection())
                using (var cmd = new SqlCommand(@"
;WITH X AS (
  SELECT TOP (@N)
         [History_date] AS DT,
         [OPEN_Price]   AS [Open],
         [HIGH]         AS [High],
         [LOW]          AS [Low],
         [LAST]         AS [Close]
  FROM [DailyPrice_History] WITH (NOLOCK)
  WHERE [ID] = @id
  ORDER BY [History_date] DESC
)
SELECT * FROM X ORDER BY DT ASC;", conn))
                {
                    int len = Math.Max(_superTrendPeriod * 3, 120);
                    cmd.Parameters.Add("@N", SqlDbType.Int).Value = len;

                    // A numeric symbol is sent as an int parameter; any other text is sent as a
                    // string parameter.
                    if (int.TryParse(symbol, out int pid))
                        cmd.Parameters.Add("@id", SqlDbType.Int).Value = pid;
                    else
                        cmd.Parameters.AddWithValue("@id", symbol);

                    DataTable dt = new DataTable();
                    using (var da = new SqlDataAdapter(cmd)) da.Fill(dt);

                    if (dt.Rows.Count < _superTrendPeriod + 2) return (false, false);

                    var ohlcs = dt.AsEnumerable()
                        .Where(r => SafeNum(r["Open"]) > 0 && SafeNum(r["Close"]) > 0)
                        .Select(r => new OHLC(
                            Convert.ToDouble(SafeNum(r["Open"])),
                            Convert.ToDouble(SafeNum(r["High"])),
                            Convert.ToDouble(SafeNum(r["Low"])),
                            Convert.ToDouble(SafeNum(r["Close"])),
                            r.Field<DateTime>("DT"),
                            TimeSpan.FromDays(1))
                        )
                        .ToArray();

                    var (_, uptrend) = CalculateSuperTrend(ohlcs, _superTrendPeriod, _superTrendMultiplier);
                    if (uptrend.Length < 2) return (false, false);

                    // Any change between the last two trend states counts as a flip.
                    bool isBreakout = uptrend.Last() != uptrend[uptrend.Length - 2];
                    return (isBreakout, uptrend.Last());
                }
            }
            catch { return (false, false); }
        }

        /// <summary>
        /// Reloads up to 220 history bars for the symbol, merges today's live bar, and computes
        /// EMAs, SuperTrend and VWAP over the full series. Only the last 20 bars are drawn.
        /// Breakout candles, support and resistance, and the current row's decision levels are
        /// overlaid. It returns early while closing, for a blank symbol, or when the chart panel is
        /// collapsed.
        /// </summary>
        private void LoadChart(string symbol)
        {
            if (_closing || string.IsNullOrWhiteSpace(symbol) || _contentSplit.Panel2Collapsed)
                return;
            try
            {
                using (var conn = MarketExplorer.Database.GetConnection())
                using (var cmd = new SqlCommand(@"
SELECT *
FROM (
    SELECT TOP (@take)
           [History_date] AS [DT],
           [OPEN_Price]   AS [Open],
           [HIGH]         AS [High],
           [LOW]          AS [Low],
           [LAST]         AS [Close],
           TRY_CONVERT(bigint, COALESCE([VOLUME], 1)) AS [Volume]
    FROM [DailyPrice_History] WITH (NOLOCK)
    WHERE [ID] = @id
    ORDER BY [History_date] DESC
) AS T
ORDER BY [DT] ASC;", conn))
                {
                    // 220 sessions give the EMAs, SuperTrend and VWAP earlier history before the
                    // 20 bars that are drawn.
                    cmd.Parameters.Add("@take", SqlDbType.Int).Value = 220;

                    if (int.TryParse(symbol, out int id))
                        cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
                    else
                        cmd.Parameters.AddWithValue("@id", symbol);

                    DataTable dt = new DataTable();
                    using (var da = new SqlDataAdapter(cmd)) da.Fill(dt);

                    // Rows with any non-positive price are dropped before building bars.
                    DataRow[] valid = dt.AsEnumerable()
                        .Where(r => SafeNum(r["Open"]) > 0 && SafeNum(r["High"]) > 0 && SafeNum(r["Low"]) > 0 && SafeNum(r["Close"]) > 0)
                        .ToArray();

                    // نضيف/نحدّث شمعة اليوم من DailyPrice لتكون آخر الرسم.
                    double? liveOpen = null, liveHigh = null, liveLow = null, liveClose = null;
                    long? liveVolume = null;
                    using (var cmdToday = new SqlCommand(@"
SELECT TOP 1 
       [OPEN_Price] AS [Open],
       [HIGH]       AS [High],
       [LOW]        AS [Low],
       [LAST]       AS [Close],
       TRY_CONVERT(bigint, COALESCE([VOLUME], 1)) AS [Volume]
FROM [DailyPrice] WITH (NOLOCK)
WHERE [ID] = @id2;", conn))
                    {
                        // Fill put the connection back in its closed state, so it is opened again
                        // for the live query.
                        if (conn.State != ConnectionState.Open) conn.Open();

                        if (int.TryParse(symbol, out int idToday))
                            cmdToday.Parameters.Add("@id2", SqlDbType.Int).Value = idToday;
                        else
                            cmdToday.Parameters.AddWithValue("@id2", symbol);

                        using (var r2 = cmdToday.ExecuteReader())
                        {
                            if (r2.Read())
                            {
                                liveOpen = SafeNum(r2["Open"]);
                                liveHigh = SafeNum(r2["High"]);
                                liveLow = SafeNum(r2["Low"]);
                                liveClose = SafeNum(r2["Close"]);
                                liveVolume = Convert.ToInt64(SafeNum(r2["Volume"]));
                            }
                        }
                    }

                    var list = valid.Select(r => new OHLC(
                        Convert.ToDouble(SafeNum(r["Open"])),
                        Convert.ToDouble(SafeNum(r["High"])),
                        Convert.ToDouble(SafeNum(r["Low"])),
                        Convert.ToDouble(SafeNum(r["Close"])),
                        r.Field<DateTime>("DT"),
                        TimeSpan.FromDays(1))
                    ).ToList();

                    var volumeList = valid.Select(r => Convert.ToInt64(SafeNum(r["Volume"]))).ToList();

                    // Comparisons on a null double? are false, so a missing live row leaves the
                    // history unchanged.
                    if (liveOpen > 0 && liveHigh > 0 && liveLow > 0 && liveClose > 0)
                    {
                        var lastDtDate = list.Count > 0 ? list.Last().DateTime.Date : DateTime.MinValue;
                        var today = DateTime.Today;
                        // The live bar is appended when today is later than the last history date
                        // and replaces that bar when the dates are equal. An earlier today leaves
                        // it out.
                        if (today > lastDtDate)
                        {
                            list.Add(new OHLC(liveOpen.Value, liveHigh.Value, liveLow.Value, liveClose.Value, today, TimeSpan.FromDays(1)));
                            volumeList.Add(liveVolume ?? 1);
                        }
                        else if (today == lastDtDate)
                        {
                            list[list.Count - 1] = new OHLC(liveOpen.Value, liveHigh.Value, liveLow.Value, liveClose.Value, today, TimeSpan.FromDays(1));
                            volumeList[volumeList.Count - 1] = liveVolume ?? 1;
                        }
                    }

                    // Fewer than 20 bars clear the chart instead of drawing a partial one.
                    if (list.Count < 20)
                    {
                        lblStatus.Text = "بيانات غير كافية للرسم.";
                        ClearChart();
                        return;
                    }

                    // The hover arrays are set before drawing, so the tooltip works with the new
                    // symbol at once.
                    _ohlcs = list.ToArray();
                    var volumes = volumeList.ToArray();
                    var closes = _ohlcs.Select(o => o.Close).ToArray();
                    var dates = _ohlcs.Select(o => o.DateTime).ToArray();
                    _xs = dates.Select(d => d.ToOADate()).ToArray();

                    double[] ema20 = CalcEMA(closes, 20);
                    double[] ema50 = CalcEMA(closes, 50);
                    double[] ema200 = CalcEMA(closes, 200);
                    var (superTrend, uptrend) = CalculateSuperTrend(_ohlcs, _superTrendPeriod, _superTrendMultiplier);
                    double[] vwap = CalculateVWAP(_ohlcs, volumes);

                    chart.Plot.Clear();
                    _chartCrosshair = null;

                    // Draw only the last 20 sessions; indicators still use full history
                    int visibleStart = Math.Max(0, _ohlcs.Length - 20);
                    double[] visibleXs = _xs.Skip(visibleStart).ToArray();

                    var finance = chart.Plot.AddCandlesticks(_ohlcs.Skip(visibleStart).ToArray());
                    finance.ColorUp = Color.FromArgb(20, 139, 82);
                    finance.ColorDown = Color.FromArgb(225, 70, 75);

                    // Always plot base lines
                    var emaLine = chart.Plot.AddScatter(visibleXs, ema20.Skip(visibleStart).ToArray(), null, 1, 5, MarkerShape.filledCircle, LineStyle.Solid, null);
                    emaLine.Color = Color.FromArgb(0, 122, 157);
                    emaLine.LineWidth = 2;
                    emaLine.Label = "EMA 20";

                    var ema50Line = chart.Plot.AddScatter(visibleXs, ema50.Skip(visibleStart).ToArray(), null, 1, 5, MarkerShape.filledCircle, LineStyle.Solid, null);
                    ema50Line.Color = Color.FromArgb(185, 109, 0);
                    ema50Line.LineWidth = 2;
                    ema50Line.Label = "EMA 50";

                    var ema200Line = chart.Plot.AddScatter(visibleXs, ema200.Skip(visibleStart).ToArray(), null, 1, 5, MarkerShape.filledCircle, LineStyle.Solid, null);
                    ema200Line.Color = Color.FromArgb(130, 70, 192);
                    ema200Line.LineWidth = 2;
                    ema200Line.Label = "EMA 200";

                    if (_showSuperTrend)
                    {
                        var stLine = chart.Plot.AddScatter(visibleXs, superTrend.Skip(visibleStart).ToArray(), null, 1, 5, MarkerShape.filledCircle, LineStyle.Solid, null);
                        stLine.Color = uptrend.Last() ? Color.FromArgb(22, 116, 79) : Color.FromArgb(190, 56, 45);
                        stLine.LineWidth = 2;
                        stLine.Label = $"SuperTrend ({_superTrendPeriod},{_superTrendMultiplier})";
                        stLine.LineStyle = LineStyle.Dash;

                        // ابحث داخل الفترة المرسومة فقط عن تغيّرات SuperTrend.
                        for (int i = Math.Max(1, visibleStart); i < uptrend.Length; i++)
                        {
                            if (uptrend[i] != uptrend[i - 1])
                            {
                                var marker = chart.Plot.AddPoint(_xs[i], superTrend[i], null, 5, MarkerShape.filledCircle);
                                marker.Color = uptrend[i] ? Color.Green : Color.FromArgb(180, 49, 67);
                                marker.MarkerSize = 8;
                                marker.MarkerShape = MarkerShape.filledCircle;
                            }
                        }
                    }

                    if (_showVWAP)
                    {
                        var vwapLine = chart.Plot.AddScatter(visibleXs, vwap.Skip(visibleStart).ToArray(), null, 1, 5, MarkerShape.filledCircle, LineStyle.Solid, null);
                        vwapLine.Color = Color.FromArgb(39, 105, 154);
                        vwapLine.LineWidth = 2;
                        vwapLine.Label = "VWAP";
                        vwapLine.LineStyle = LineStyle.DashDot;
                    }

                    int breakCount = 0;
                    for (int i = Math.Max(1, visibleStart); i < _ohlcs.Length; i++)
                    {
                        bool bull = uptrend[i] && !uptrend[i - 1];   // بناء صعودي
                        bool bear = !uptrend[i] && uptrend[i - 1];   // بناء هبوطي

                        // For trend results, the highlighted candles follow the scan's breakout
                        // rule instead of SuperTrend flips: a close above the previous 20 highs, a
                        // prior close at or below them, and volume at least 1.2 times average. The
                        // volume ratio uses only the volumes up to bar i.
                        if (_currentFilterType == "SMART")
                        {
                            bull = false;
                            bear = false;
                            if (i >= 20)
                            {
                                double resistance = _ohlcs.Skip(i - 20).Take(20).Max(c => c.High);
                                bull = closes[i] > resistance && closes[i - 1] <= resistance
                                    && CalculateVolumeRatio(volumes.Take(i + 1).ToArray(), 20) >= 1.2;
                            }
                        }
                        // Bear candles appear only when _showBearBreakouts is set. In SMART mode
                        // bear is always false.
                        if (!bull && !(_showBearBreakouts && bear)) continue;

                        // Each highlighted bar is drawn as its own one-candle series on top, with
                        // both colors set the same so direction does not change the highlight.
                        var candle = chart.Plot.AddCandlesticks(new[] { _ohlcs[i] });
                        candle.ColorUp = candle.ColorDown = bull
                            ? Color.FromArgb(0, 100, 245)      // أزرق للاختراق الصاعد
                            : Color.FromArgb(151, 55, 190);    // بنفسجي للاختراق الهابط
                        breakCount++;
                    }

                    // Decision levels come from the grid's current row, so they match the row that
                    // was selected when the chart was drawn.
                    AddSupportResistanceToChart();
                    if (_showTargets) AddDecisionLevelsToChart();

                    // Crosshair
                    _chartCrosshair = chart.Plot.AddCrosshair(_xs.Last(), closes.Last());
                    _chartCrosshair.VerticalLine.PositionLabel = true;
                    _chartCrosshair.HorizontalLine.PositionLabel = true;
                    _chartCrosshair.VerticalLine.Color = Color.FromArgb(180, 87, 102, 122);
                    _chartCrosshair.HorizontalLine.Color = Color.FromArgb(180, 87, 102, 122);

                    // Axes/Title
                    string opportunityState = GetCurrentGridText("حالة الفرصة");
                    string confidence = GetCurrentGridText("الثقة");
                    string title = string.IsNullOrWhiteSpace(opportunityState) ? symbol : $"{symbol} | {opportunityState} | تقييم {confidence}/100";
                    chart.Plot.Style(ScottPlot.Style.Default);
                    chart.Plot.XAxis.DateTimeFormat(true);

                    chart.Plot.XAxis.Label("التاريخ");
                    chart.Plot.YAxis.Label("السعر");
                    chart.Plot.Title($"{title} | {DateTime.Now:HH:mm:ss}", true, Color.FromArgb(40, 55, 74), 11);
                    chart.Plot.Grid(color: Color.FromArgb(220, 228, 237));

                    var legend = chart.Plot.Legend(false, ScottPlot.Alignment.LowerRight);
                    legend.Location = ScottPlot.Alignment.UpperLeft;
                    legend.FillColor = Color.FromArgb(240, 255, 255, 255);
                    legend.FontColor = Color.FromArgb(40, 55, 74);
                    legend.OutlineColor = Color.FromArgb(190, 203, 217);

                    // AxisAuto fits all plottables, then X is narrowed to the drawn bars with one
                    // unit of margin, which is one day in OA dates.
                    chart.Plot.AxisAuto();
                    chart.Plot.SetAxisLimitsX(visibleXs.First() - 1, visibleXs.Last() + 1);
                    chart.Refresh();

                    lblStatus.Text = $"{symbol} | {opportunityState} | الشارت يعرض آخر 20 جلسة | شموع الاختراق المميزة: {breakCount} | حرّك الماوس لقراءة الشمعة";
                }

            }
            catch (Exception ex)
            {
                // Any failure while loading or drawing is reported in a dialog.
                lblStatus.Text = "خطأ أثناء الرسم";
                MessageBox.Show(ex.Message, "LoadChart()", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Uses the same 20-bar window as AnalyzeSmartOpportunity, the bars before the last one, so
        /// the drawn levels follow the grid's rule. It needs 22 bars.
        /// </summary>
        private void AddSupportResistanceToChart()
        {
            if (_ohlcs == null || _ohlcs.Length < 22 || _xs.Length == 0) return;

            int n = _ohlcs.Length;
            var lookback = _ohlcs.Skip(n - 21).Take(20).ToArray();

            double resistance = lookback.Max(x => x.High);
            double support = lookback.Min(x => x.Low);

            AddChartLevel(resistance, $"مقاومة 20: {resistance:0.###}", Color.FromArgb(180, 111, 0), 1);
            AddChartLevel(support, $"دعم 20: {support:0.###}", Color.FromArgb(34, 119, 167), 1);
        }

        /// <summary>
        /// Draws entry, stop and targets from the current grid row. Nothing is drawn without a
        /// positive entry, which also covers tables that lack these columns.
        /// </summary>
        private void AddDecisionLevelsToChart()
        {
            if (!TryGetCurrentGridDouble("سعر الدخول", out double entry)) return;
            AddChartLevel(entry, $"دخول: {entry:0.###}", Color.FromArgb(0, 107, 172), 3);
            if (TryGetCurrentGridDouble("وقف الخسارة", out double stop))
                AddChartLevel(stop, $"وقف: {stop:0.###}", Color.FromArgb(190, 56, 45), 3);
            if (TryGetCurrentGridDouble("الهدف الأول", out double target1))
                AddChartLevel(target1, $"هدف 1: {target1:0.###}", Color.FromArgb(22, 116, 79), 2);
            if (TryGetCurrentGridDouble("الهدف الثاني", out double target2))
                AddChartLevel(target2, $"هدف 2: {target2:0.###}", Color.FromArgb(45, 78, 112), 2);
        }

        /// <summary>
        /// Labels are placed at the first drawn bar, 20 bars from the end. Non-positive prices are
        /// not drawn.
        /// </summary>
        private void AddChartLevel(double price, string label, Color color, double width)
        {
            if (price <= 0 || _xs == null || _xs.Length == 0) return;
            var line = chart.Plot.AddHorizontalLine(price);
            line.Color = color;
            line.LineWidth = width;
            line.LineStyle = LineStyle.Dash;
            double x = _xs[Math.Max(0, _xs.Length - 20)];
            var text = chart.Plot.AddText(label, x, price, 12);
            text.Color = color;
            text.FontSize = 11;
            text.Alignment = ScottPlot.Alignment.MiddleLeft;
        }

        /// <summary>
        /// Returns true only for a positive number, so zero levels and non-numeric cells count as
        /// absent.
        /// </summary>
        private bool TryGetCurrentGridDouble(string columnName, out double value)
        {
            value = 0;
            if (dgvStocks?.CurrentRow == null || !dgvStocks.Columns.Contains(columnName)) return false;
            object raw = dgvStocks.CurrentRow.Cells[columnName].Value;
            value = SafeNum(raw);
            return value > 0;
        }

        private string GetCurrentGridText(string columnName)
        {
            if (dgvStocks?.CurrentRow == null || !dgvStocks.Columns.Contains(columnName)) return string.Empty;
            return dgvStocks.CurrentRow.Cells[columnName].Value?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Returns a trailing SuperTrend line and a trend state per bar, both the length of ohlcs.
        /// The bands sit multiplier × ATR above and below the bar midpoint: high 11, low 9, ATR 0.5
        /// and multiplier 3 give bands at 11.5 and 8.5. The first bar starts up, with the line at
        /// its close.
        /// </summary>
        private (double[] SuperTrend, bool[] UpTrend) CalculateSuperTrend(OHLC[] ohlcs, int period, double multiplier)
        {
            int n = ohlcs.Length;
            if (n == 0)
                return (Array.Empty<double>(), Array.Empty<bool>());

            double[] superTrend = new double[n];
            bool[] uptrend = new bool[n];
            double[] atr = CalculateATR(ohlcs, period);

            double[] upperBand = new double[n];
            double[] lowerBand = new double[n];

            for (int i = 0; i < n; i++)
            {
                double hl2 = (ohlcs[i].High + ohlcs[i].Low) / 2;
                upperBand[i] = hl2 + multiplier * atr[i];
                lowerBand[i] = hl2 - multiplier * atr[i];
            }

            superTrend[0] = ohlcs[0].Close;
            uptrend[0] = true;

            for (int i = 1; i < n; i++)
            {
                // In an uptrend the line only rises, taking the higher of today's lower band and
                // yesterday's line. The trend stays up while the close is strictly above it.
                if (uptrend[i - 1])
                {
                    superTrend[i] = Math.Max(lowerBand[i], superTrend[i - 1]);
                    uptrend[i] = ohlcs[i].Close > superTrend[i];
                }
                else
                {
                    // On the bar after the trend turns down, the line restarts at the upper band,
                    // and from then on it only falls. A close at or above it turns the trend up.
                    superTrend[i] = (i >= 2 && !uptrend[i - 2])
                        ? Math.Min(upperBand[i], superTrend[i - 1])
                        : upperBand[i];
                    uptrend[i] = ohlcs[i].Close >= superTrend[i];
                }
            }

            return (superTrend, uptrend);
        }

        /// <summary>
        /// ATR with a running-mean start. The first period values average the true ranges so far;
        /// later ones use (previous × (period − 1) + TR) / period. Example: period 3 and TR 2, 4,
        /// 3, 5 give 2, 3, 3, 3.667. The first bar's true range is its high minus low.
        /// </summary>
        private double[] CalculateATR(OHLC[] ohlcs, int period)
        {
            int n = ohlcs.Length;
            if (n == 0)
                return Array.Empty<double>();

            double[] atr = new double[n];
            double[] tr = new double[n];
            tr[0] = ohlcs[0].High - ohlcs[0].Low;

            for (int i = 1; i < n; i++)
            {
                double hl = ohlcs[i].High - ohlcs[i].Low;
                double hc = Math.Abs(ohlcs[i].High - ohlcs[i - 1].Close);
                double lc = Math.Abs(ohlcs[i].Low - ohlcs[i - 1].Close);
                tr[i] = Math.Max(hl, Math.Max(hc, lc));
            }

            for (int i = 0; i < n; i++)
            {
                if (i < period)
                    atr[i] = tr.Take(i + 1).Average();
                else
                    atr[i] = (atr[i - 1] * (period - 1) + tr[i]) / period;
            }
            return atr;
        }

        /// <summary>
        /// A cumulative VWAP from the first loaded bar, not reset per session, using the typical
        /// price (H+L+C)/3. Example: prices 10 and 12 with volumes 100 and 300 give 11.5 at the
        /// second bar. If the total volume is zero, the bar's typical price is returned.
        /// </summary>
        private double[] CalculateVWAP(OHLC[] ohlcs, long[] volumes)
        {
            int n = ohlcs.Length;
            double[] vwap = new double[n];
            double cumulativePV = 0;
            long cumulativeVolume = 0;

            for (int i = 0; i < n; i++)
            {
                double typicalPrice = (ohlcs[i].High + ohlcs[i].Low + ohlcs[i].Close) / 3;

                // إذا لم يتوفر حجم لهذه الشمعة نستخدم حجمًا = 1
                long vol = (volumes != null && i < volumes.Length) ? volumes[i] : 1;

                cumulativePV += typicalPrice * vol;
                cumulativeVolume += vol;

                vwap[i] = cumulativeVolume > 0 ? cumulativePV / cumulativeVolume : typicalPrice;
            }
            return vwap;
        }

        /// <summary>
        /// Splits the series into runs of equal trend and fills each run between the SuperTrend
        /// line and zero, translucent green for up and red for down. All arrays must have the same
        /// non-zero length, otherwise nothing is drawn.
        /// </summary>
        private void AddTrendAreas(double[] xs, double[] superTrend, bool[] uptrend)
        {
            if (xs.Length == 0 || xs.Length != superTrend.Length || xs.Length != uptrend.Length) return;

            int start = 0;
            bool currentTrend = uptrend[0];

            for (int i = 1; i < uptrend.Length; i++)
            {
                if (uptrend[i] != currentTrend)
                {
                    AddTrendAreaSegment(xs, superTrend, start, i - 1, currentTrend);
                    start = i;
                    currentTrend = uptrend[i];
                }
            }

            AddTrendAreaSegment(xs, superTrend, start, uptrend.Length - 1, currentTrend);
        }

        private void AddTrendAreaSegment(double[] xs, double[] superTrend, int start, int end, bool isUptrend)
        {
            // A run of a single bar is skipped. The baseline array stays at zeros, so each fill
            // reaches down to zero.
            if (end <= start) return;

            int segmentLength = end - start + 1;
            double[] segmentXs = new double[segmentLength];
            double[] segmentYs = new double[segmentLength];
            double[] baselineArray = new double[segmentLength];

            Array.Copy(xs, start, segmentXs, 0, segmentLength);
            Array.Copy(superTrend, start, segmentYs, 0, segmentLength);

            var polygon = chart.Plot.AddFill(segmentXs, segmentYs, baselineArray);
            polygon.Color = isUptrend ? Color.FromArgb(30, 0, 255, 0) : Color.FromArgb(30, 255, 0, 0);
        }

        /// <summary>
        /// Converts a cell value to double through its current-culture text. Null, DBNull,
        /// unparsable text, NaN and infinity all give 0. Examples: decimal 12.5 gives 12.5, and
        /// "abc" gives 0.
        /// </summary>
        private static double SafeNum(object v)
        {
            try
            {
                if (v == null || v == DBNull.Value) return 0;
                if (double.TryParse(v.ToString(), out var d))
                    return (double.IsNaN(d) || double.IsInfinity(d)) ? 0 : d;
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// k = 2 / (period + 1), seeded with the first price. Example: period 10 gives k ≈ 0.1818,
        /// so prices 10 then 12 give 10 and 10.364. The output length equals the input length, and
        /// null or empty input gives an empty array.
        /// </summary>
        private static double[] CalcEMA(double[] prices, int period)
        {
            if (prices == null || prices.Length == 0)
                return Array.Empty<double>();
            double[] ema = new double[prices.Length];
            double k = 2.0 / (period + 1);
            ema[0] = prices[0];
            for (int i = 1; i < prices.Length; i++)
                ema[i] = prices[i] * k + ema[i - 1] * (1 - k);
            return ema;
        }

        // واجهة التحكم
        private void ToggleControls(bool enabled)
        {
            // Enables the scan and view controls and disables cancel, or the reverse. The chart,
            // advanced-filter and help buttons stay enabled either way.
            if (_closing || IsDisposed) return;
            if (_btnCancel != null) _btnCancel.Enabled = !enabled;
            if (btnShowAll != null) btnShowAll.Enabled = enabled;
            if (btnSmartOpportunities != null) btnSmartOpportunities.Enabled = enabled;
            if (btnBestView != null) btnBestView.Enabled = enabled;
            if (btnReadyView != null) btnReadyView.Enabled = enabled;
            if (btnAllCandidates != null) btnAllCandidates.Enabled = enabled;
            if (txtStockSearch != null) txtStockSearch.Enabled = enabled;
            btnFilter.Enabled = enabled;
            btnFilterBreakout.Enabled = enabled;
            btnSettings.Enabled = enabled;
            btnToggleIndicators.Enabled = enabled;
            btnToggleAutoRefresh.Enabled = enabled;
            if (chkShowBearBreakouts != null) chkShowBearBreakouts.Enabled = enabled;
            if (btnToggleTargets != null) btnToggleTargets.Enabled = enabled;
            if (cmbCrossSide != null) cmbCrossSide.Enabled = enabled;
            if (nudCrossDays != null) nudCrossDays.Enabled = enabled;
        }


        /// <summary>
        /// Calls base first so handlers can cancel the close. Only an accepted close sets _closing,
        /// stops the timer and cancels a running scan.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.Cancel) return;
            _closing = true;

            _refreshTimer?.Stop();
            _scanCts?.Cancel();
        }

        /// <summary>
        /// Marks closing again, cancels any scan, and frees the timer, tooltip and shared font. The
        /// cancel is wrapped because the source may already be disposed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _closing = true;
            try { _scanCts?.Cancel(); } catch (ObjectDisposedException) { }
            _refreshTimer?.Stop();
            _refreshTimer?.Dispose();
            _tip.Dispose();
            _gridBoldFont.Dispose();
            // While a scan is still unwinding, its finally disposes the source instead, so the
            // scan never holds a disposed token.
            if (!_isScanning) _scanCts?.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Frees the components container when one exists, then lets the base form dispose its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
