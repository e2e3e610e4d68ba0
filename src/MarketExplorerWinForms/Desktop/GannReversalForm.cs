/*
 * Gann-style analysis window for one stock symbol. It loads daily bars from a market-data API,
 * then derives swing highs and lows, Square of 9 price levels, and trend, volume and time-cycle
 * scores. It draws all of these on a custom-painted chart with a Gann fan and a hexagram star.
 * Searches, the timer, the market scan and MasterSelect all funnel into LoadSymbolAsync, which
 * reads bars, resets per-symbol state when the symbol changes, runs CalculateAll and repaints; the
 * drawing code reads the shared lists _bars, _swings and _gannLevels. Chart_Paint caches the plot
 * geometry that the mouse handlers use to turn clicks into bar indexes and prices, so interaction
 * works only after a paint. Star vertices can be pinned as angle lines, kept per symbol in one
 * JSON file, and a _busy flag lets only one load or scan run at a time.
 */
using System.Text;
using System.Globalization;
using System.Data;
using System.Text.Json;
using MarketExplorerWinForms.Services;
using Microsoft.Data.SqlClient;

namespace MarketExplorerWinForms
{
    /// <summary>
    /// مستكشف السوق | محلل جان الذكي
    /// • مروحة جان (Gann Fan) مع اختيار النسب
    /// • مربع جان Square 9 بزوايا قابلة للاختيار
    /// </summary>
    public class GannReversalForm : Form
    {
        #region Theme

        private readonly Color _background = Color.FromArgb(235, 239, 244);
        private readonly Color _card = Color.White;
        private readonly Color _ink = Color.FromArgb(38, 50, 68);
        private readonly Color _muted = Color.FromArgb(100, 112, 128);
        private readonly Color _border = Color.FromArgb(207, 216, 227);
        private readonly Color _blue = Color.FromArgb(39, 87, 155);
        private readonly Color _green = Color.FromArgb(21, 130, 98);
        private readonly Color _red = Color.FromArgb(176, 55, 68);
        private readonly Color _amber = Color.FromArgb(185, 119, 25);
        private readonly Color _purple = Color.FromArgb(112, 75, 165);
        /// <summary>
        /// Holds the latest symbol requested through MasterSelect while a load is running; each new
        /// request overwrites it, and LoadSymbolAsync replays it once its own work has finished.
        /// </summary>
        private string masterPendingSymbol;
        /// <summary>
        /// Reports the symbol the form is showing or about to show: a queued request wins over the
        /// loaded one, and a blank loaded symbol yields null.
        /// </summary>
        internal string MasterSymbol => masterPendingSymbol ?? (string.IsNullOrWhiteSpace(_symbol) ? null : _symbol);
        /// <summary>
        /// Selects a symbol from outside the form. Blank ids, the symbol already loaded, or calls
        /// after closing are ignored. While another operation holds _busy the id is only queued,
        /// because LoadSymbolAsync would otherwise return at once without loading. Being async
        /// void, callers cannot await it; load errors are caught inside LoadSymbolAsync.
        /// </summary>
        internal async void MasterSelect(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || _symbol == id || _closed) return;
            if (_busy) { masterPendingSymbol = id; return; }
            txtSymbol.Text = id;
            await LoadSymbolAsync(id, "");
        }
        #endregion

        #region Data Classes

        /// <summary>نقطة تحليل زاوي (قمة/قاع)</summary>
        private sealed class SwingPoint
        {
            /// <summary>
            /// Index is the position of the swing bar in _bars; Price is that bar's High for a
            /// swing high and its Low for a swing low.
            /// </summary>
            public int Index;
            public DateTime Date;
            public double Price;
            public bool IsHigh;
        }

        /// <summary>مستوى جان</summary>
        private sealed class GannLevel
        {
            /// <summary>
            /// Price is a Square of 9 level derived from the last close, Degree is one of 45 to 360
            /// in 45-degree steps, and Type holds the Arabic word for support or resistance, which
            /// the drawing and explanation code compare against literally.
            /// </summary>
            public double Price;
            public int Degree;
            public string Type = "";
        }

        /// <summary>خط مثبت من زاوية نجمة جان</summary>
        private sealed class PinnedAngle
        {
            /// <summary>
            /// Index into _bars of the star center at pin time. DrawGannStar shows only pins whose
            /// AnchorIndex equals the current star anchor, and pinning the same vertex again on the
            /// same anchor removes the pin instead of adding another.
            /// </summary>
            public int AnchorIndex;
            public double AnchorPrice;
            /// <summary>
            /// Angle is a vertex angle in degrees, a multiple of 60 from 0 to 300, and TargetPrice
            /// is the price computed from it when pinned; neither is recomputed later when bars
            /// change.
            /// </summary>
            public double Angle;
            public double TargetPrice;
            /// <summary>
            /// Taken in rotation from _pinColors when the pin is created and changeable later from
            /// the right-click menu.
            /// </summary>
            public Color LineColor;
            public string Label = "";
            public DateTime PinnedAt;
            public bool IsFromHigh;
        }

        /// <summary>نسخة قابلة للحفظ من الخط المثبت (بدون Color)</summary>
        private sealed class SerializedPinnedAngle
        {
            public int AnchorIndex { get; set; }
            public double AnchorPrice { get; set; }
            public double Angle { get; set; }
            public double TargetPrice { get; set; }
            /// <summary>
            /// Color is stored as the integer from Color.ToArgb so the record serializes with
            /// System.Text.Json; LoadPinnedAnglesForSymbol turns it back with Color.FromArgb, alpha
            /// included.
            /// </summary>
            public int ColorArgb { get; set; }
            public string Label { get; set; } = "";
            public DateTime PinnedAt { get; set; }
            public bool IsFromHigh { get; set; }
            /// <summary>
            /// Symbol partitions the shared file: saving replaces only entries whose Symbol equals
            /// the current one, and loading keeps only those entries.
            /// </summary>
            public string Symbol { get; set; } = "";
        }

        /// <summary>نتيجة التحليل</summary>
        private sealed class AnalysisResult
        {
            public double CurrentPrice;
            public string Direction = "محايد";
            /// <summary>
            /// BullScore and BearScore accumulate points from trend, Square of 9 proximity, recent
            /// swings, breakouts, volume, time cycles and the fan; the string fields hold Arabic
            /// display text whose defaults read as neutral, no clear signal, waiting and no strong
            /// window.
            /// </summary>
            public int BullScore;
            public int BearScore;
            public string Signal = "لا توجد إشارة واضحة";
            public string Confirmation = "انتظار";
            public string TimeWindow = "لا توجد نافذة قوية";
            public string FanState = "—";
            public string SquareState = "—";
            public string SwingState = "—";
            public string VolumeState = "—";
            /// <summary>
            /// NaN marks a level that could not be found; callers test it with Finite, and F prints
            /// a dash for it.
            /// </summary>
            public double Support = double.NaN;
            public double Resistance = double.NaN;
            public double ConfirmationPrice = double.NaN;
            public double StopReference = double.NaN;
            public string Summary = "";
        }

        /// <summary>نتيجة تحميل السهم</summary>
        private sealed class StockLoadResult
        {
            /// <summary>
            /// Bars arrive sorted oldest first from ReadStockDataAsync; Note is a short status text
            /// that LoadSymbolAsync appends to the status bar.
            /// </summary>
            public List<Bar> Bars = new();
            public string Name = "";
            public string Note = "";
        }

        #endregion

        #region UI Properties

        private TextBox txtSymbol = null!;
        private Label lblStatus = null!;
        private Label lblName = null!;
        private Label lblClose = null!;
        private ChartCanvas chart = null!;
        private CheckBox chkFan = null!;
        private CheckBox chkSquare = null!;
        private CheckBox chkSwings = null!;
        private CheckBox chkCycles = null!;
        private CheckBox _chkStar = null!;
        private CheckBox chkAutoRefresh = null!;
        private Button btnSearch = null!;
        private Button btnRefresh = null!;
        private Button btnMarketScan = null!;
        private Button btnExplainAnalysis = null!;
        private ContextMenuStrip _pinnedMenu = null!;
        /// <summary>
        /// Prices of horizontal lines placed with the line tool; they survive reloads of the same
        /// symbol and are cleared when the symbol changes or by the clear-drawings button.
        /// </summary>
        private readonly List<double> _priceLines = new();
        private Label? _candleInfo;
        private CheckBox? _emaToggle;
        /// <summary>
        /// One JSON file shared by every symbol; SavePinnedAngles rewrites it whole while keeping
        /// other symbols' entries.
        /// </summary>
        private readonly string _pinnedAnglesFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MarketExplorerWinForms", "pinned_angles.json");

        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread and its handler may touch controls
        /// directly; ConfigureTimer sets a ten-second interval.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new();
        private System.ComponentModel.IContainer? components = null;
        #endregion

        #region Data & State

        private string _symbol = "";
        private string _stockName = "";
        /// <summary>
        /// Daily bars for the loaded symbol, oldest first and capped at 400; swing indexes,
        /// anchors, pins and the visible range all point into this list.
        /// </summary>
        private readonly List<Bar> _bars = new();
        /// <summary>
        /// Alternating swing highs and lows in bar order, rebuilt by FindGannSwings on each load
        /// with enough data.
        /// </summary>
        private readonly List<SwingPoint> _swings = new();
        /// <summary>
        /// Square of 9 levels sorted by ascending price, rebuilt from the last close on each load.
        /// </summary>
        private readonly List<GannLevel> _gannLevels = new();
        private readonly List<PinnedAngle> _pinnedAngles = new();
        private AnalysisResult _analysis = new();
        /// <summary>
        /// True while a load or market scan runs; LoadSymbolAsync and ScanMarketAsync both refuse
        /// to start while it is set, and the timer and refresh button check it first.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set when the form closes so a load that finishes its await afterwards stops before
        /// touching disposed controls.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Number of bars drawn; ZoomChart keeps it between 15 and the bar count, or exactly 15
        /// when fewer bars exist.
        /// </summary>
        private int _visibleBars = 90;
        private int _chartOffset; // عدد الشموع المخفية من الخلف
        private int _futureSpaceBars = 12; // مساحة المستقبل على اليمين
        /// <summary>أداة الرسم النشطة</summary>
        private string _chartTool = "cursor";
        /// <summary>
        /// Kept equal to _chartTool being "anchor" by SetChartTool; while true, the next left click
        /// on a bar becomes the manual fan anchor.
        /// </summary>
        private bool _selectingFanAnchor;
        /// <summary>
        /// Bar index chosen by hand for the fan; null makes DrawGannFan use the latest swing.
        /// _anchorHigh decides whether the fan starts from that bar's high and slopes down or from
        /// its low and slopes up.
        /// </summary>
        private int? _manualFanAnchorIndex;
        private bool _anchorHigh;
        /// <summary>
        /// Start and end of the measure tool, stored as bar date and price so
        /// DrawInteractiveOverlay can find the bars again by date after zooming or scrolling.
        /// </summary>
        private (DateTime Date, double Price)? _measureStart;
        private (DateTime Date, double Price)? _measureEnd;
        /// <summary>
        /// Price range, plot rectangle, visible index range and bar spacing from the most recent
        /// paint; click and hover handlers invert the paint mapping with these values, so they
        /// reflect the chart only as of the last repaint.
        /// </summary>
        private double _plotMin;
        private double _plotMax;
        private RectangleF _lastPlotRectangle = RectangleF.Empty;
        private int _lastVisibleStart;
        private int _lastVisibleEnd;
        private float _lastBarSpacing;
        /// <summary>
        /// Last mouse position over the chart, or null after the mouse leaves; the overlay draws a
        /// crosshair and writes the hovered bar's values to the status bar from it.
        /// </summary>
        private Point? _hover;
        /// <summary>زوايا Square 9 المختارة (0° = قمة/قاع، 45°، 90°، ...)</summary>
        private readonly HashSet<int> _selectedGannAngles = [0, 45, 90, 135, 180, 225, 270, 315, 360];

        /// <summary>نسب المروحة المرسومة</summary>
        private readonly HashSet<string> _selectedFanRatios = ["1×4", "1×2", "1×1", "2×1", "4×1"];
        /// <summary>
        /// Follows the star checkbox; the star is drawn only when this is true and _starAnchorIndex
        /// is a valid bar index, so -1 hides it regardless.
        /// </summary>
        private bool _showStar = true;
        private bool _starAnchorHigh;
        private int _starAnchorIndex = -1;
        /// <summary>
        /// Used in the star size formula (sqrt(P) + 2 × factor)² − P; with the default 10 and an
        /// anchor price of 100 this gives (10 + 20)² − 100 = 800.
        /// </summary>
        private double _gannFactor = 10.0;
        private double _gannBasePrice;
        /// <summary>
        /// Hover state filled by UpdateStarHover: whether the pointer is on the star, its angle in
        /// degrees, the price that angle maps to, and the vertex within 12 degrees or -1.
        /// </summary>
        private bool _starHoverActive;
        private double _starHoverAngle;
        private double _starHoverPrice;
        private int _starHoverNearestVertex = -1;
        /// <summary>
        /// Screen geometry of the star from the last DrawGannStar call; hover tracking, pin hit
        /// testing and vertex pinning all read it, and Empty means no star has been painted yet.
        /// </summary>
        private PointF _starCenterScreen = PointF.Empty;
        private PointF _starHoverScreen = PointF.Empty;
        private float _starRadiusX;
        private float _starRadiusY;
        private int _starAnchorIdxCached = -1;
        /// <summary>
        /// Anchor price, the bar's high or low, stored at paint time; PinAngleFromVertex and
        /// UpdateStarHover compute their prices from it rather than from the bar.
        /// </summary>
        private double _starAnchorPriceCached;
        /// <summary>
        /// Palette for new pins, cycled through by _nextPinColorIdx modulo its seven entries, so
        /// the eighth pin reuses the first color.
        /// </summary>
        private readonly Color[] _pinColors = [
            Color.FromArgb(255, 200, 30),
            Color.FromArgb(80, 220, 255),
            Color.FromArgb(180, 255, 100),
            Color.FromArgb(255, 130, 200),
            Color.FromArgb(200, 140, 255),
            Color.FromArgb(255, 100, 100),
            Color.White
        ];
        private int _nextPinColorIdx;
        /// <summary>
        /// Pin drawn with a wider halo and border; set by a left click near a pin in cursor mode or
        /// by opening its context menu, and cleared when pins are deleted.
        /// </summary>
        private PinnedAngle? _selectedPinnedAngle;
        /// <summary>
        /// LW multiplies base widths by this value, so a 4.5-pixel fan line becomes about 3.24
        /// pixels at the starting scale.
        /// </summary>
        private float _lineScale = 0.72f; // 0.7 رفيع | 1.0 عادي | 1.6 عريض
        private Button? _btnLineThin;
        private Button? _btnLineNormal;
        private Button? _btnLineThick;
        #endregion
        /// <summary>
        /// InitializeComponent runs first so the designer container and defaults exist;
        /// BuildInterface then creates every control, and ConfigureTimer comes after it because the
        /// tick handler reads chkAutoRefresh.
        /// </summary>
        public GannReversalForm()
        {
            InitializeComponent();
            BuildInterface();
            ConfigureTimer();
        }

        /// <summary>
        /// Opens the form on a given symbol; the load waits for the Shown event so the window is on
        /// screen before LoadSymbolAsync fills it. Because _symbol is set here first, that load
        /// counts as the same symbol, so LoadSymbolAsync skips its per-symbol reset and the
        /// automatic explanation window.
        /// </summary>
        public GannReversalForm(string symbol, string stockName = "") : this()
        {
            _symbol = symbol?.Trim() ?? "";
            _stockName = stockName ?? "";
            txtSymbol.Text = _symbol;
            Shown += async (_, __) =>
            {
                if (!string.IsNullOrWhiteSpace(_symbol))
                    await LoadSymbolAsync(_symbol, _stockName);
            };
        }

        #region Building UI

        /// <summary>
        /// Builds all controls in code. Existing child controls are disposed and removed first, so
        /// calling it again rebuilds the window from scratch, and layout stays suspended until
        /// every control is added. The form uses right-to-left layout for its Arabic text and opens
        /// maximized with a 1200 × 700 minimum size.
        /// </summary>
        private void BuildInterface()
        {
            SuspendLayout();
            foreach (Control control in Controls.Cast<Control>().ToArray()) control.Dispose();
            Controls.Clear();
            Text = "مستكشف السوق | محلل جان الذكي";
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1200, 700);
            BackColor = _background;
            ForeColor = _ink;
            Font = new Font("Tahoma", 9F, FontStyle.Bold);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            #region Main Layout

            // Two columns: the chart takes all remaining width and the sidebar a fixed 270 pixels.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = _background,
                Padding = new Padding(6)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 270));

            // حاوية الشارت (تحتوي الشارت + شريط المعلومات)
            chart = new ChartCanvas { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0, 0, 4, 0) };
            chart.Paint += Chart_Paint;

            // الشريط الجانبي
            var sidebar = BuildRightSidebar();

            // شريط الحالة
            lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                Text = "أدخل رمز السهم ثم اضغط تحليل",
                ForeColor = _muted,
                BackColor = _card,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(8, 0, 8, 0),
                Font = new Font("Tahoma", 8.5f, FontStyle.Bold)
            };

            // Outer grid that stacks the chart-and-sidebar row above a 28-pixel status row; root
            // sits inside it, so the status bar spans the full window width.
            var chartContainer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = _background,
                Padding = new Padding(0)
            };
            chartContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            chartContainer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            chartContainer.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); // status bar

            root.Controls.Add(chart, 0, 0);
            root.Controls.Add(sidebar, 1, 0);
            chartContainer.Controls.Add(root, 0, 0);
            chartContainer.Controls.Add(lblStatus, 0, 1);
            Controls.Add(chartContainer);

            #endregion

            #region Events

            _candleInfo = new Label { Visible = false, AutoSize = false };
            // KeyPreview lets the form see Escape before the focused control, so Escape returns to
            // the cursor tool even when the text box or chart has focus.
            KeyPreview = true;
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { SetChartTool("cursor"); e.Handled = true; } };
            // On close, _closed makes pending loads stop before touching controls, the timer is
            // stopped and released, and the current symbol's pins are written one last time.
            FormClosed += (_, __) => { _closed = true; _timer.Stop(); _timer.Dispose(); _pinnedMenu?.Dispose(); SavePinnedAngles(); };
            // Taking focus when the pointer enters lets the chart receive mouse wheel messages
            // without a click first.
            chart.MouseEnter += (_, __) => chart.Focus();
            // Wheel up, a positive delta, shows 20 percent fewer bars and wheel down 25 percent
            // more; 0.80 and 1.25 undo each other, so 90 bars go to 72 and back to 90.
            chart.MouseWheel += (_, e) => ZoomChart(e.Delta > 0 ? 0.80 : 1.25);
            // Each move updates the star hover state before invalidating, so the next paint draws
            // the hover line and info panel for the new position.
            chart.MouseMove += (_, e) => { _hover = e.Location; UpdateStarHover(e.Location); chart.Invalidate(); };
            chart.MouseLeave += (_, __) => { _hover = null; _starHoverActive = false; _starHoverNearestVertex = -1; chart.Invalidate(); };
            chart.MouseClick += ChartToolClick;

            #endregion

            ResumeLayout(true);
        }

        /// <summary>
        /// Builds the scrollable sidebar: a top-docked, auto-sized FlowLayoutPanel inside an
        /// AutoScroll panel, so the content keeps its natural height and the outer panel scrolls
        /// when it is taller than the window. Each section adds a blue header label and then its
        /// controls in top-down order.
        /// </summary>
        private Panel BuildRightSidebar()
        {
            var rightShell = new Panel { Dock = DockStyle.Fill, BackColor = _card, Padding = new Padding(4), Margin = new Padding(0) };

            // Panel لـ scroll
            var sidebarPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = _card };
            
            var content = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = _card,
                Padding = new Padding(4),
                Width = 255
            };

            #region === قسم: الرمز والتحليل ===
            content.Controls.Add(MakeSidebarSection("📊 الرمز والتحليل"));

            txtSymbol = new TextBox
            {
                Width = 235,
                Height = 30,
                Font = new Font("Tahoma", 11, FontStyle.Bold),
                TextAlign = HorizontalAlignment.Center,
                PlaceholderText = "رمز السهم (مثال: 4263)",
                Margin = new Padding(3, 3, 3, 6)
            };
            // Enter starts a search; SuppressKeyPress keeps the key from also reaching the text
            // box.
            txtSymbol.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SearchAsync(); } };
            content.Controls.Add(txtSymbol);

            btnSearch = MakeSidebarButton("🔍 تحليل السهم", _blue, Color.White);
            btnSearch.Click += async (_, __) => await SearchAsync();
            content.Controls.Add(btnSearch);

            btnRefresh = MakeSidebarButton("⟳ تحديث البيانات", _card, _ink);
            // Reloads the current symbol, skipped while another operation holds _busy or before
            // any symbol has loaded.
            btnRefresh.Click += async (_, __) =>
            {
                if (!_busy && !string.IsNullOrWhiteSpace(_symbol))
                    await LoadSymbolAsync(_symbol, _stockName);
            };
            content.Controls.Add(btnRefresh);

            btnMarketScan = MakeSidebarButton("🔎 فحص السوق", _green, Color.White);
            btnMarketScan.Click += async (_, __) => await ScanMarketAsync();
            content.Controls.Add(btnMarketScan);

            btnExplainAnalysis = MakeSidebarButton("📘 شرح التحليل", _purple, Color.White);
            btnExplainAnalysis.Click += (_, __) => ShowAnalysisMessage();
            content.Controls.Add(btnExplainAnalysis);

            // معلومات السهم
            lblName = new Label
            {
                Width = 235,
                Height = 30,
                Text = "—",
                ForeColor = _blue,
                BackColor = Color.FromArgb(240, 245, 252),
                Font = new Font("Tahoma", 10, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(3, 6, 3, 2)
            };
            content.Controls.Add(lblName);

            lblClose = new Label
            {
                Width = 235,
                Height = 30,
                Text = "—",
                ForeColor = _ink,
                BackColor = Color.FromArgb(248, 250, 252),
                Font = new Font("Tahoma", 10, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(3, 2, 3, 8)
            };
            content.Controls.Add(lblClose);
            #endregion

            #region === قسم: العرض والتنقل ===
            content.Controls.Add(MakeSidebarSection("👁 العرض والتنقل"));

            // صف تكبير/تصغير
            var zoomRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, Width = 240, Height = 36, Margin = new Padding(3, 2, 3, 2), WrapContents = false };
            var btnZoomIn = MakeSidebarMiniButton("＋");
            btnZoomIn.Click += (_, __) => ZoomChart(0.80);
            zoomRow.Controls.Add(btnZoomIn);
            var btnZoomOut = MakeSidebarMiniButton("−");
            btnZoomOut.Click += (_, __) => ZoomChart(1.25);
            zoomRow.Controls.Add(btnZoomOut);
            var btnReset = MakeSidebarMiniButton("↺");
            // Restores the default 90-bar window ending at the newest bar.
            btnReset.Click += (_, __) => { _visibleBars = 90; _chartOffset = 0; chart.Invalidate(); };
            zoomRow.Controls.Add(btnReset);
            var btnLeft = MakeSidebarMiniButton("◀");
            // Pans back by a quarter of the visible window, at least one bar; with 90 visible bars
            // each click moves 22 bars.
            btnLeft.Click += (_, __) => PanChart(Math.Max(1, _visibleBars / 4));
            zoomRow.Controls.Add(btnLeft);
            var btnRight = MakeSidebarMiniButton("⏭");
            // Clearing the offset jumps straight to the newest bar.
            btnRight.Click += (_, __) => { _chartOffset = 0; chart.Invalidate(); };
            zoomRow.Controls.Add(btnRight);
            content.Controls.Add(zoomRow);

            // صف الشموع
            var barsRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, Width = 240, Height = 34, Margin = new Padding(3, 0, 3, 2), WrapContents = false };
            // Preset window sizes. The offset is clamped so the chosen window still fits the data:
            // offset 50 with 120 bars and a 90-bar window becomes 30.
            foreach (int b in new[] { 30, 60, 90, 120, 250 })
            {
                int captured = b;
                var btn = MakeSidebarMiniButton(b.ToString());
                btn.Click += (_, __) => { _visibleBars = captured; _chartOffset = Math.Clamp(_chartOffset, 0, Math.Max(0, _bars.Count - captured)); chart.Invalidate(); };
                barsRow.Controls.Add(btn);
            }
            content.Controls.Add(barsRow);
            #endregion

            #region === قسم: عناصر العرض ===
            content.Controls.Add(MakeSidebarSection("🎛 عناصر العرض"));

            chkFan = MakeSidebarCheck("📐 مروحة جان", true);
            chkFan.CheckedChanged += (_, __) => chart.Invalidate();
            content.Controls.Add(chkFan);

            chkSquare = MakeSidebarCheck("📊 Square of 9", true);
            chkSquare.CheckedChanged += (_, __) => chart.Invalidate();
            content.Controls.Add(chkSquare);

            chkSwings = MakeSidebarCheck("📈 Gann Swing", true);
            chkSwings.CheckedChanged += (_, __) => chart.Invalidate();
            content.Controls.Add(chkSwings);

            chkCycles = MakeSidebarCheck("⏱ الدورات الزمنية", true);
            chkCycles.CheckedChanged += (_, __) => chart.Invalidate();
            content.Controls.Add(chkCycles);

            _chkStar = MakeSidebarCheck("⭐ نجمة جان", true);
            // _showStar follows the checkbox; the star buttons below also set the checkbox, which
            // routes back through this handler.
            _chkStar.CheckedChanged += (_, __) => { _showStar = _chkStar.Checked; chart.Invalidate(); };
            content.Controls.Add(_chkStar);

            chkAutoRefresh = MakeSidebarCheck("🔄 تحديث تلقائي 10ث", true);
            // The checkbox starts or stops the timer itself; the tick handler checks it again
            // before loading.
            chkAutoRefresh.CheckedChanged += (_, __) => _timer.Enabled = chkAutoRefresh.Checked;
            content.Controls.Add(chkAutoRefresh);
            #endregion

            #region === قسم: نجمة جان ===
            content.Controls.Add(MakeSidebarSection("⭐ نجمة جان"));

            var btnStarLow = MakeSidebarButton("نجمة من قاع (تلقائي)", Color.FromArgb(255, 245, 220), _amber);
            // Anchors the star at the latest swing low, falling back to 60 bars before the end
            // when no swing low exists, and forces the star visible.
            btnStarLow.Click += (_, __) =>
            {
                _starAnchorHigh = false;
                _starAnchorIndex = GetLastSwingLowIndex();
                _showStar = true;
                if (_chkStar != null) _chkStar.Checked = true;
                chart.Invalidate();
            };
            content.Controls.Add(btnStarLow);

            var btnStarHigh = MakeSidebarButton("نجمة من قمة (تلقائي)", Color.FromArgb(255, 240, 240), _red);
            btnStarHigh.Click += (_, __) =>
            {
                _starAnchorHigh = true;
                _starAnchorIndex = GetLastSwingHighIndex();
                _showStar = true;
                if (_chkStar != null) _chkStar.Checked = true;
                chart.Invalidate();
            };
            content.Controls.Add(btnStarHigh);

            var btnStarLast = MakeSidebarButton("نجمة من آخر شمعة", _card, _ink);
            btnStarLast.Click += (_, __) =>
            {
                // Anchors the star on the newest bar; _starAnchorHigh keeps its previous value, so
                // the star uses that bar's high or low according to the last star choice.
                if (_bars.Count > 0) { _starAnchorIndex = _bars.Count - 1; _showStar = true; if (_chkStar != null) _chkStar.Checked = true; chart.Invalidate(); }
            };
            content.Controls.Add(btnStarLast);

            var btnStarHide = MakeSidebarButton("إخفاء النجمة", _card, _muted);
            // An index of -1 keeps the star hidden until an anchor button is used or the next
            // load's CalculateAll places it on the latest swing low again.
            btnStarHide.Click += (_, __) => { _starAnchorIndex = -1; if (_chkStar != null) _chkStar.Checked = false; chart.Invalidate(); };
            content.Controls.Add(btnStarHide);
            #endregion

            #region === قسم: أدوات المروحة ===
            content.Controls.Add(MakeSidebarSection("📐 مروحة جان"));

            var btnFanLow = MakeSidebarButton("مروحة من قاع", Color.FromArgb(240, 248, 240), _green);
            // Arms the anchor tool; the next left click on a bar sets the manual fan anchor, using
            // that bar's low so the fan rises.
            btnFanLow.Click += (_, __) => { _anchorHigh = false; SetChartTool("anchor"); };
            content.Controls.Add(btnFanLow);

            var btnFanHigh = MakeSidebarButton("مروحة من قمة", Color.FromArgb(250, 240, 240), _red);
            btnFanHigh.Click += (_, __) => { _anchorHigh = true; SetChartTool("anchor"); };
            content.Controls.Add(btnFanHigh);

            var btnAutoAnchor = MakeSidebarButton("مرساة تلقائية", _card, _ink);
            // Clearing the manual index returns the fan to the latest swing.
            btnAutoAnchor.Click += (_, __) => { _manualFanAnchorIndex = null; SetChartTool("cursor"); };
            content.Controls.Add(btnAutoAnchor);

            var btnFanRatios = MakeSidebarButton("⚙ نسب المروحة...", _card, _ink);
            btnFanRatios.Click += (_, __) => ShowFanRatiosDialog();
            content.Controls.Add(btnFanRatios);
            #endregion

            #region === قسم: Square 9 ===
            content.Controls.Add(MakeSidebarSection("📊 زوايا Square 9"));

            var btnGannDegrees = MakeSidebarButton("⚙ اختيار الزوايا...", _card, _ink);
            btnGannDegrees.Click += (_, __) => ShowGannAnglesDialog();
            content.Controls.Add(btnGannDegrees);
            #endregion

            #region === قسم: خطوط مثبتة ===
            content.Controls.Add(MakeSidebarSection("📌 الخطوط المثبتة"));

            var btnClearPinned = MakeSidebarButton("🗑 حذف كل الخطوط المثبتة", Color.FromArgb(250, 240, 240), _red);
            // Deletes every pin of the current symbol after confirmation and saves, which also
            // removes that symbol's entries from the file.
            btnClearPinned.Click += (_, __) => { if (_pinnedAngles.Count == 0) { MessageBox.Show(this, "لا توجد خطوط مثبتة.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Information); return; } if (MessageBox.Show(this, $"حذف {_pinnedAngles.Count} خط مثبت؟", "تأكيد", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { _pinnedAngles.Clear(); _selectedPinnedAngle = null; SavePinnedAngles(); chart.Invalidate(); } };
            content.Controls.Add(btnClearPinned);
            #endregion

            #region === قسم: سماكة الخطوط ===
            content.Controls.Add(MakeSidebarSection("📏 سماكة الخطوط"));

            var thicknessRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, Width = 240, Height = 38, Margin = new Padding(3, 2, 3, 4), WrapContents = false };
            _btnLineThin = new Button { Text = "رفيع", Width = 76, Height = 32, FlatStyle = FlatStyle.Flat, Font = new Font("Tahoma", 9, FontStyle.Regular), Margin = new Padding(2) };
            _btnLineThin.FlatAppearance.BorderColor = _border;
            _btnLineThin.Click += (_, __) => SetLineScale(0.7f);
            thicknessRow.Controls.Add(_btnLineThin);
            _btnLineNormal = new Button { Text = "عادي", Width = 76, Height = 32, FlatStyle = FlatStyle.Flat, Font = new Font("Tahoma", 9, FontStyle.Bold), Margin = new Padding(2) };
            _btnLineNormal.FlatAppearance.BorderColor = _border;
            _btnLineNormal.Click += (_, __) => SetLineScale(1f);
            thicknessRow.Controls.Add(_btnLineNormal);
            _btnLineThick = new Button { Text = "عريض", Width = 76, Height = 32, FlatStyle = FlatStyle.Flat, Font = new Font("Tahoma", 9, FontStyle.Bold), Margin = new Padding(2) };
            _btnLineThick.FlatAppearance.BorderColor = _border;
            _btnLineThick.Click += (_, __) => SetLineScale(1.6f);
            thicknessRow.Controls.Add(_btnLineThick);
            content.Controls.Add(thicknessRow);
            UpdateLineScaleButtons();
            #endregion

            #region === قسم: أدوات الرسم ===
            content.Controls.Add(MakeSidebarSection("✏️ أدوات الرسم"));
            var drawRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, Width = 240, Height = 36, Margin = new Padding(3, 2, 3, 2), WrapContents = false };
            var drawCursor = MakeSidebarMiniButton("◉"); drawCursor.Width = 44; drawCursor.Click += (_, __) => SetChartTool("cursor"); drawRow.Controls.Add(drawCursor);
            var drawLine = MakeSidebarMiniButton("━"); drawLine.Width = 44; drawLine.Click += (_, __) => SetChartTool("line"); drawRow.Controls.Add(drawLine);
            // Starting the measure tool discards any previous measurement so the next two clicks
            // define a fresh start and end.
            var drawMeasure = MakeSidebarMiniButton("📏"); drawMeasure.Width = 44; drawMeasure.Click += (_, __) => { _measureStart = _measureEnd = null; SetChartTool("measure"); }; drawRow.Controls.Add(drawMeasure);
            content.Controls.Add(drawRow);
            var btnClearDraw = MakeSidebarButton("🗑 مسح كل الرسوم", Color.FromArgb(250, 240, 240), _red);
            // Removes horizontal lines, the measurement and the manual fan anchor; pins are kept
            // and have their own clear button.
            btnClearDraw.Click += (_, __) => { _priceLines.Clear(); _measureStart = _measureEnd = null; _manualFanAnchorIndex = null; SetChartTool("cursor"); };
            content.Controls.Add(btnClearDraw);
            #endregion

            #region === قسم: حفظ وتصدير ===
            content.Controls.Add(MakeSidebarSection("💾 الحفظ والتصدير"));
            var btnSaveImage = MakeSidebarButton("🖼 حفظ الشارت PNG", _card, _ink);
            btnSaveImage.Click += (_, __) => SaveChartImage();
            content.Controls.Add(btnSaveImage);
            var btnExportPrices = MakeSidebarButton("📄 تصدير الأسعار CSV", _card, _ink);
            btnExportPrices.Click += (_, __) => ExportPrices();
            content.Controls.Add(btnExportPrices);
            var btnCopyClip = MakeSidebarButton("📋 نسخ الملخص", _card, _ink);
            // Copies the symbol, name and analysis summary only when bars are loaded; clipboard
            // failures are ignored.
            btnCopyClip.Click += (_, __) => { if (_bars.Count > 0) { try { Clipboard.SetText($"{_symbol} - {_stockName}\n{_analysis.Summary}"); lblStatus.Text = "✅ تم نسخ الملخص"; } catch { } } };
            content.Controls.Add(btnCopyClip);
            var btnHelp = MakeSidebarButton("ℹ️ شرح الاستخدام", _card, _muted);
            btnHelp.Click += (_, __) => ShowHelpDialog();
            content.Controls.Add(btnHelp);
            #endregion

            // مسافة فارغة
            content.Controls.Add(new Panel { Height = 20, Width = 240 });

            sidebarPanel.Controls.Add(content);
            rightShell.Controls.Add(sidebarPanel);

            return rightShell;
        }

        #endregion

        #region Sidebar UI Helpers

        private Label MakeSidebarSection(string title)
        {
            return new Label
            {
                Text = title,
                Width = 235,
                Height = 28,
                ForeColor = Color.White,
                BackColor = _blue,
                Font = new Font("Tahoma", 9.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(3, 8, 3, 4),
                Padding = new Padding(0, 2, 0, 2)
            };
        }

        private Button MakeSidebarButton(string text, Color backColor, Color foreColor)
        {
            var btn = new Button
            {
                Text = text,
                Width = 235,
                Height = 32,
                BackColor = backColor,
                ForeColor = foreColor,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Tahoma", 9f, FontStyle.Bold),
                Margin = new Padding(3, 2, 3, 2),
                TextAlign = ContentAlignment.MiddleCenter
            };
            btn.FlatAppearance.BorderColor = _border;
            return btn;
        }

        private Button MakeSidebarMiniButton(string text)
        {
            var btn = new Button
            {
                Text = text,
                Width = 44,
                Height = 30,
                BackColor = _card,
                ForeColor = _ink,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Tahoma", 8.5f, FontStyle.Bold),
                Margin = new Padding(2, 1, 2, 1)
            };
            btn.FlatAppearance.BorderColor = _border;
            return btn;
        }

        private CheckBox MakeSidebarCheck(string text, bool value)
        {
            return new CheckBox
            {
                Text = text,
                Checked = value,
                Width = 235,
                Height = 26,
                ForeColor = _ink,
                BackColor = Color.Transparent,
                Font = new Font("Tahoma", 9, FontStyle.Bold),
                Margin = new Padding(6, 2, 3, 2),
                Padding = new Padding(4, 0, 0, 0)
            };
        }

        #endregion

        #region Dialogs

        /// <summary>حساب سماكة خط بناءً على المقياس الحالي</summary>
        private float LW(float baseThickness) => baseThickness * _lineScale;

        /// <summary>
        /// Highlights the preset whose scale matches _lineScale within 0.01, the tolerance covering
        /// float comparison; a scale matching none of the three presets leaves every button
        /// unhighlighted.
        /// </summary>
        private void UpdateLineScaleButtons()
        {
            if (_btnLineThin == null || _btnLineNormal == null || _btnLineThick == null) return;
            SetBtnActive(_btnLineThin, Math.Abs(_lineScale - 0.7f) < 0.01f);
            SetBtnActive(_btnLineNormal, Math.Abs(_lineScale - 1.0f) < 0.01f);
            SetBtnActive(_btnLineThick, Math.Abs(_lineScale - 1.6f) < 0.01f);
        }

        private void SetLineScale(float scale)
        {
            _lineScale = scale;
            UpdateLineScaleButtons();
            chart.Invalidate();
        }

        /// <summary>
        /// Modal checklist editing _selectedFanRatios in place: each toggle adds or removes its
        /// ratio and repaints at once, so there is no OK or Cancel and closing keeps every change.
        /// </summary>
        private void ShowFanRatiosDialog()
        {
            using var form = new Form { Text = "نسب المروحة", Size = new Size(240, 300), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, RightToLeft = RightToLeft.Yes, RightToLeftLayout = true };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12), AutoScroll = true };
            foreach (string ratio in new[] { "1×4", "1×2", "1×1", "2×1", "4×1" })
            {
                var chk = new CheckBox { Text = ratio, Checked = _selectedFanRatios.Contains(ratio), AutoSize = true, Font = new Font("Tahoma", 10, FontStyle.Bold), Margin = new Padding(4) };
                string captured = ratio;
                chk.CheckedChanged += (_, __) => { if (chk.Checked) _selectedFanRatios.Add(captured); else _selectedFanRatios.Remove(captured); chart.Invalidate(); };
                panel.Controls.Add(chk);
            }
            form.Controls.Add(panel);
            form.ShowDialog(this);
        }

        /// <summary>
        /// Same in-place pattern for Square of 9 degrees, including 0, which only controls the base
        /// line at the last close.
        /// </summary>
        private void ShowGannAnglesDialog()
        {
            using var form = new Form { Text = "زوايا Square 9", Size = new Size(280, 380), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, RightToLeft = RightToLeft.Yes, RightToLeftLayout = true };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12), AutoScroll = true };
            foreach (int angle in new[] { 0, 45, 90, 135, 180, 225, 270, 315, 360 })
            {
                var chk = new CheckBox { Text = angle.ToString() + "°", Checked = _selectedGannAngles.Contains(angle), AutoSize = true, Font = new Font("Tahoma", 10, FontStyle.Bold), Margin = new Padding(4) };
                int captured = angle;
                chk.CheckedChanged += (_, __) => { if (chk.Checked) _selectedGannAngles.Add(captured); else _selectedGannAngles.Remove(captured); chart.Invalidate(); };
                panel.Controls.Add(chk);
            }
            form.Controls.Add(panel);
            form.ShowDialog(this);
        }

        private void ShowHelpDialog()
        {
            MessageBox.Show(this,
                "• أدخل رمز السهم ثم اضغط تحليل.\n" +
                "• عجلة الماوس: تكبير/تصغير الشموع.\n" +
                "• مرر الماوس على النجمة لعرض الزاوية.\n" +
                "• انقر على رأس النجمة لتثبيت الخط.\n" +
                "• زر الماوس الأيمن على خط مثبت: تغيير اللون / حذف.\n" +
                "• زر الماوس الأيمن في الفراغ: حذف الكل.\n" +
                "• الخطوط المثبتة تُحفظ تلقائياً لكل سهم.\n" +
                "• Esc: رجوع لأداة المؤشر.",
                "شرح الاستخدام", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns the bar index of the latest swing low; with none it falls back 60 bars from the
        /// end, or to bar 0 on short data, so 200 bars give 140 and 45 bars give 0.
        /// </summary>
        private int GetLastSwingLowIndex()
        {
            var lastLow = _swings.LastOrDefault(s => !s.IsHigh);
            return lastLow != null ? lastLow.Index : Math.Max(0, _bars.Count - 60);
        }

        private int GetLastSwingHighIndex()
        {
            var lastHigh = _swings.LastOrDefault(s => s.IsHigh);
            return lastHigh != null ? lastHigh.Index : Math.Max(0, _bars.Count - 60);
        }

        /// <summary>
        /// Switches the active tool, keeps _selectingFanAnchor in step and uses a crosshair for
        /// every tool except cursor. The hint replaces the status text only for other tools, so
        /// returning to cursor leaves the last status message in place.
        /// </summary>
        private void SetChartTool(string tool)
        {
            _chartTool = tool;
            _selectingFanAnchor = tool == "anchor";
            chart.Cursor = tool == "cursor" ? Cursors.Default : Cursors.Cross;
            string status = tool switch { "anchor" => "اضغط الشمعة لاختيار مرساة المروحة", "line" => "اضغط على السعر لإضافة خط أفقي", "measure" => "اضغط نقطة البداية ثم نقطة النهاية", _ => "مرر المؤشر فوق الشموع لعرض التفاصيل" };
            if (tool != "cursor") lblStatus.Text = status;
            chart.Invalidate();
        }

        /// <summary>
        /// Scales the visible bar count and clamps it between 15 and the bar count. Math.Round uses
        /// banker's rounding, so 90 × 1.25 = 112.5 becomes 112.
        /// </summary>
        private void ZoomChart(double factor)
        {
            _visibleBars = Math.Clamp((int)Math.Round(_visibleBars * factor), 15, Math.Max(15, _bars.Count));
            chart.Invalidate();
        }

        /// <summary>
        /// Positive amounts move the window back in time; the offset stays between 0 and the number
        /// of bars off screen, so 300 bars with 90 visible allow at most 210.
        /// </summary>
        private void PanChart(int amount)
        {
            _chartOffset = Math.Clamp(_chartOffset + amount, 0, Math.Max(0, _bars.Count - _visibleBars));
            chart.Invalidate();
        }

        #region ========== نجمة جان - تفاعل وحفظ ==========

        /// <summary>
        /// Routes a chart click by priority: a right click opens the pin menu; a left click inside
        /// the last plot area first pins a hovered star vertex, then selects a pinned line in
        /// cursor mode, then applies the line, anchor or measure tool. Nothing happens until a
        /// paint has stored a plot rectangle and a positive bar spacing.
        /// </summary>
        private void ChartToolClick(object? sender, MouseEventArgs e)
        {
            if (_bars.Count == 0) return;
            if (e.Button == MouseButtons.Right)
            {
                ShowPinnedMenu(e.Location);
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            if (!_lastPlotRectangle.Contains(e.Location) || _lastBarSpacing <= 0) return;
            if (_starHoverActive && _starHoverNearestVertex >= 0 && _showStar && _starAnchorIndex >= 0)
            {
                PinAngleFromVertex(_starHoverNearestVertex);
                return;
            }
            var hit = HitTestPinnedAngle(e.Location);
            if (hit != null && _chartTool == "cursor") { _selectedPinnedAngle = hit; chart.Invalidate(); return; }
            // Inverts X and Y from Chart_Paint. With plot top 56, height 400 and range 90 to 110,
            // a click at y = 156 gives 110 − 100/400 × 20 = 105; the index counts bar slots from
            // the plot's left edge.
            int index = _lastVisibleStart + (int)((e.X - _lastPlotRectangle.Left) / _lastBarSpacing);
            double price = _plotMax - (e.Y - _lastPlotRectangle.Top) / _lastPlotRectangle.Height * (_plotMax - _plotMin);
            // Horizontal lines need only a price, so they are accepted before the index check and
            // may also be placed over the empty future area.
            if (_chartTool == "line") { _priceLines.Add(price); chart.Invalidate(); return; }
            // Anchor and measure need a real bar, so clicks in the future area or past the data
            // end stop here.
            if (index < 0 || index >= _lastVisibleEnd || index >= _bars.Count) return;
            // Setting a fan anchor also ticks the fan checkbox so the result is visible, then
            // returns to the cursor tool.
            if (_selectingFanAnchor) { _manualFanAnchorIndex = index; chkFan.Checked = true; SetChartTool("cursor"); }
            else if (_chartTool == "measure")
            {
                // A new start is taken when none exists or a finished measurement is showing; the
                // second click stores the end and returns to the cursor tool.
                if (_measureStart == null || _measureEnd != null) { _measureStart = (_bars[index].Date, price); _measureEnd = null; }
                else { _measureEnd = (_bars[index].Date, price); SetChartTool("cursor"); }
            }
            chart.Invalidate();
        }

        /// <summary>
        /// Toggles a pinned line for one of the six star vertices at the current anchor: a pin with
        /// the same anchor and an angle within 0.1° is removed, otherwise a new one is added.
        /// Either way the file is rewritten at once.
        /// </summary>
        private void PinAngleFromVertex(int vertexIdx)
        {
            if (vertexIdx < 0 || vertexIdx >= 6) return;
            if (_starAnchorIndex < 0) return;
            double angle = vertexIdx * 60.0;

            var existing = _pinnedAngles.FirstOrDefault(p =>
                p.AnchorIndex == _starAnchorIndex && Math.Abs(p.Angle - angle) < 0.1);
            if (existing != null)
            {
                _pinnedAngles.Remove(existing);
                lblStatus.Text = $"✅ تم إزالة تثبيت الزاوية {angle:0}°";
            }
            else
            {
                double anchorPrice = _starAnchorPriceCached;
                // Star size for the anchor price: (sqrt(P) + 2 × factor)² − P. With P = 100 and
                // factor 10 it is 800, so the 60° vertex targets 100 + sin 60° × 800 ≈ 792.82 and
                // 0° gives back 100.
                double dpls = Math.Pow(Math.Sqrt(anchorPrice) + _gannFactor * 2, 2) - anchorPrice;
                double targetPrice = _starAnchorPriceCached + Math.Sin(angle * Math.PI / 180.0) * Math.Abs(dpls);

                var pinned = new PinnedAngle
                {
                    AnchorIndex = _starAnchorIndex,
                    AnchorPrice = _starAnchorPriceCached,
                    Angle = angle,
                    TargetPrice = targetPrice,
                    LineColor = _pinColors[_nextPinColorIdx % _pinColors.Length],
                    Label = $"📌 {angle:0}° = {targetPrice:0.00}",
                    PinnedAt = DateTime.Now,
                    IsFromHigh = _starAnchorHigh
                };
                // The color index only grows, so removing pins does not rewind the color rotation.
                _nextPinColorIdx++;
                _pinnedAngles.Add(pinned);
                lblStatus.Text = $"📌 تم تثبيت زاوية {angle:0}° عند {targetPrice:0.00}";
            }
            SavePinnedAngles();
            chart.Invalidate();
        }

        /// <summary>
        /// Returns the first pinned line whose segment from the star center to 2.5 times the radii
        /// passes within 8 pixels of the mouse. The segment is computed the same way as in
        /// DrawGannStar but without its clamping to the plot, and no star painted yet means no hit.
        /// </summary>
        private PinnedAngle? HitTestPinnedAngle(Point mouse)
        {
            if (_pinnedAngles.Count == 0) return null;
            if (_starCenterScreen == PointF.Empty) return null;
            float cx = _starCenterScreen.X;
            float cy = _starCenterScreen.Y;
            foreach (var p in _pinnedAngles)
            {
                double rad = p.Angle * Math.PI / 180.0;
                float tx = cx + _starRadiusX * 2.5f * (float)Math.Cos(rad);
                float ty = cy - _starRadiusY * 2.5f * (float)Math.Sin(rad);
                float dist = DistanceToSegment(mouse, new PointF(cx, cy), new PointF(tx, ty));
                if (dist <= 8) return p;
            }
            return null;
        }

        /// <summary>
        /// Projects the point onto segment a–b, clamps the projection parameter t to 0..1 and
        /// measures to that nearest point; a near-zero-length segment uses the distance to a. For a
        /// (0,0) and b (10,0), p (5,3) gives t 0.5 and distance 3, while p (15,4) clamps to b and
        /// gives about 6.40.
        /// </summary>
        private float DistanceToSegment(PointF p, PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float lenSq = dx * dx + dy * dy;
            if (lenSq < 0.0001f) return (float)Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
            float t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
            t = Math.Max(0, Math.Min(1, t));
            float ix = a.X + t * dx, iy = a.Y + t * dy;
            return (float)Math.Sqrt((p.X - ix) * (p.X - ix) + (p.Y - iy) * (p.Y - iy));
        }

        /// <summary>
        /// Rebuilds one reusable context menu on each right click. Over a pin it selects that pin
        /// and offers recolor, copy and delete; elsewhere it shows the pin count and a clear-all
        /// entry. Item handlers close over the hit pin, so they act on that object.
        /// </summary>
        private void ShowPinnedMenu(Point location)
        {
            _pinnedMenu ??= new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
            _pinnedMenu.Items.Clear();
            var hit = HitTestPinnedAngle(location);
            if (hit != null)
            {
                _selectedPinnedAngle = hit;
                var titleItem = new ToolStripMenuItem($"📌 زاوية {hit.Angle:0}° ({hit.TargetPrice:0.00})")
                { Enabled = false, Font = new Font("Tahoma", 9, FontStyle.Bold) };
                _pinnedMenu.Items.Add(titleItem);
                _pinnedMenu.Items.Add(new ToolStripSeparator());
                foreach (Color color in _pinColors)
                {
                    // Each palette color becomes an item drawn in that color; the current one is
                    // checked by comparing ARGB values, because Color equality also compares names
                    // and colors loaded from the file carry none.
                    var ci = new ToolStripMenuItem("● تغيير اللون") { ForeColor = color, Checked = hit.LineColor.ToArgb() == color.ToArgb() };
                    ci.Click += (_, __) => { hit.LineColor = color; SavePinnedAngles(); chart.Invalidate(); };
                    _pinnedMenu.Items.Add(ci);
                }
                _pinnedMenu.Items.Add(new ToolStripSeparator());
                var copyItem = new ToolStripMenuItem("📋 نسخ القيمة");
                copyItem.Click += (_, __) => { try { Clipboard.SetText($"{hit.Angle:0}° = {hit.TargetPrice:0.00}"); lblStatus.Text = "✅ تم نسخ القيمة"; } catch { } };
                _pinnedMenu.Items.Add(copyItem);
                var deleteItem = new ToolStripMenuItem("🗑 حذف هذا الخط");
                deleteItem.Click += (_, __) => { _pinnedAngles.Remove(hit); _selectedPinnedAngle = null; SavePinnedAngles(); chart.Invalidate(); };
                _pinnedMenu.Items.Add(deleteItem);
            }
            else
            {
                var headerItem = new ToolStripMenuItem("📌 الخطوط المثبتة")
                { Enabled = false, Font = new Font("Tahoma", 9, FontStyle.Bold) };
                _pinnedMenu.Items.Add(headerItem);
                var countItem = new ToolStripMenuItem($"عدد الخطوط: {_pinnedAngles.Count}") { Enabled = false };
                _pinnedMenu.Items.Add(countItem);
                if (_pinnedAngles.Count > 0)
                {
                    _pinnedMenu.Items.Add(new ToolStripSeparator());
                    var clearAllItem = new ToolStripMenuItem("🗑 حذف جميع الخطوط المثبتة");
                    clearAllItem.Click += (_, __) =>
                    { if (MessageBox.Show(this, $"حذف {_pinnedAngles.Count} خط مثبت؟", "تأكيد", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { _pinnedAngles.Clear(); _selectedPinnedAngle = null; SavePinnedAngles(); chart.Invalidate(); } };
                    _pinnedMenu.Items.Add(clearAllItem);
                }
                else
                {
                    _pinnedMenu.Items.Add(new ToolStripMenuItem("💡 انقر على رأس النجمة لتثبيت زاوية") { Enabled = false });
                }
            }
            _pinnedMenu.Show(chart, location);
        }

        /// <summary>حفظ جميع الخطوط المثبتة</summary>
        private void SavePinnedAngles()
        {
            // Merges rather than overwrites: all saved pins are read back, this symbol's entries
            // dropped and the in-memory list appended, so other symbols survive. Any exception
            // abandons the write silently.
            try
            {
                var dir = Path.GetDirectoryName(_pinnedAnglesFile);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // A file that reads but does not parse as JSON still yields an empty list here, so
                // it is replaced by the current symbol's pins alone.
                var existing = LoadAllPinnedAngles(forSave: true);
                existing.RemoveAll(x => x.Symbol == _symbol);
                foreach (var p in _pinnedAngles)
                {
                    existing.Add(new SerializedPinnedAngle
                    {
                        AnchorIndex = p.AnchorIndex,
                        AnchorPrice = p.AnchorPrice,
                        Angle = p.Angle,
                        TargetPrice = p.TargetPrice,
                        ColorArgb = p.LineColor.ToArgb(),
                        Label = p.Label,
                        PinnedAt = p.PinnedAt,
                        IsFromHigh = p.IsFromHigh,
                        Symbol = _symbol
                    });
                }
                File.WriteAllText(_pinnedAnglesFile, JsonSerializer.Serialize(existing, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Returns every saved pin for all symbols; a missing file or a JSON null yields an empty
        /// list.
        /// </summary>
        private List<SerializedPinnedAngle> LoadAllPinnedAngles(bool forSave = false)
        {
            try
            {
                if (!File.Exists(_pinnedAnglesFile)) return new List<SerializedPinnedAngle>();
                string json = File.ReadAllText(_pinnedAnglesFile, Encoding.UTF8);
                var result = JsonSerializer.Deserialize<List<SerializedPinnedAngle>>(json);
                return result ?? new List<SerializedPinnedAngle>();
            }
            catch (Exception ex) when (!forSave || ex is JsonException) { return new List<SerializedPinnedAngle>(); } // عند الحفظ لا يُستبدل ملف تعذرت قراءته الآن بخطوط هذا السهم وحدها
        }

        /// <summary>
        /// Replaces the in-memory pins with the saved ones for _symbol; LoadSymbolAsync calls it on
        /// each load with enough data, so after a refresh the pins match the file.
        /// </summary>
        private void LoadPinnedAnglesForSymbol()
        {
            try
            {
                var all = LoadAllPinnedAngles();
                var mine = all.Where(x => x.Symbol == _symbol).ToList();
                _pinnedAngles.Clear();
                foreach (var s in mine)
                {
                    _pinnedAngles.Add(new PinnedAngle
                    {
                        AnchorIndex = s.AnchorIndex,
                        AnchorPrice = s.AnchorPrice,
                        Angle = s.Angle,
                        TargetPrice = s.TargetPrice,
                        LineColor = Color.FromArgb(s.ColorArgb),
                        Label = s.Label,
                        PinnedAt = s.PinnedAt,
                        IsFromHigh = s.IsFromHigh
                    });
                }
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// Reloads the current symbol every ten seconds while the form is visible, auto refresh is
        /// ticked, a symbol exists and nothing else is running; a skipped tick simply waits for the
        /// next one.
        /// </summary>
        private void ConfigureTimer()
        {
            _timer.Interval = 10000;
            _timer.Tick += async (_, __) =>
            {
                if (Visible && !_busy && chkAutoRefresh.Checked && !string.IsNullOrWhiteSpace(_symbol))
                    await LoadSymbolAsync(_symbol, _stockName);
            };
            _timer.Start();
        }

        #endregion

        #region Load & Search

        /// <summary>
        /// Loads the trimmed symbol from the text box with no supplied name, so the name comes from
        /// the live quote; blank input only shows a message.
        /// </summary>
        private async Task SearchAsync()
        {
            string symbol = txtSymbol.Text.Trim();
            if (string.IsNullOrWhiteSpace(symbol))
            {
                MessageBox.Show("أدخل رمز السهم أولاً.", "محلل جان", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            await LoadSymbolAsync(symbol, "");
        }

        /// <summary>تحميل رمز السهم مباشرة</summary>
        private async Task LoadSymbolAsync(string symbol, string suppliedName)
        {
            // Only one load runs at a time: a busy or closed form ignores the call, which is why
            // MasterSelect queues its request and the scan releases _busy before calling in.
            if (_busy || _closed) return;
            try
            {
                _busy = true;
                btnSearch.Enabled = false;
                btnRefresh.Enabled = false;
                lblStatus.Text = "جار تحليل السهم " + symbol + "...";
                // The await resumes on the UI thread, but the form may have closed meanwhile; the
                // _closed check stops work before disposed controls are touched.
                var result = await ReadStockDataAsync(symbol);
                if (_closed) return;
                // The comparison ignores case, so reloading the same symbol keeps manual anchors,
                // drawings, scroll offset and the star anchor.
                bool changedSymbol = !string.Equals(_symbol, symbol, StringComparison.OrdinalIgnoreCase);
                // Bars are replaced before the size check, so with fewer than 15 bars the new
                // candles are still drawn but no new analysis is calculated.
                _bars.Clear();
                _bars.AddRange(result.Bars);
                if (changedSymbol)
                {
                    _manualFanAnchorIndex = null;
                    _chartOffset = 0;
                    _priceLines.Clear(); _measureStart = _measureEnd = null;
                    _starAnchorIndex = -1;
                    // Pins are cleared here and reloaded for the new symbol after the
                    // calculations.
                    _pinnedAngles.Clear();
                }
                _hover = null;
                _symbol = symbol;
                _stockName = !string.IsNullOrWhiteSpace(suppliedName) ? suppliedName : result.Name;
                txtSymbol.Text = symbol;
                // Fifteen bars is the least BuildAnalysis accepts; below it the previous analysis
                // result is dropped.
                if (_bars.Count < 15)
                {
                    ClearAnalysis();
                    lblStatus.Text = "البيانات غير كافية. يحتاج محلل جان إلى 15 جلسة على الأقل.";
                    return;
                }
                // Order matters: CalculateAll rebuilds swings and levels and may place the star,
                // pins are then read from the file, and UpdateInterface refreshes the labels and
                // repaints with all of it.
                CalculateAll();
                LoadPinnedAnglesForSymbol();
                UpdateInterface();
                if (changedSymbol && TopLevel)
                {
                    // The explanation window opens only when a different symbol loads and the form
                    // is top level; BeginInvoke posts it so the modal window opens after this
                    // method has finished and released _busy.
                    BeginInvoke(new Action(ShowAnalysisMessage));
                }
                lblStatus.Text = "آخر جلسة: " + _bars[^1].Date.ToString("yyyy-MM-dd")
                    + " | الجلسات: " + _bars.Count + " | تحديث: " + DateTime.Now.ToString("HH:mm:ss")
                    + " | " + result.Note;
            }
            catch (Exception ex)
            {
                if (_closed) return;
                lblStatus.Text = "تعذر تحميل البيانات: " + ex.Message;
                MessageBox.Show(ex.Message, "خطأ محلل جان", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // _busy is cleared on every path, then a symbol queued by MasterSelect during this
                // load is started; it is removed from the queue first so that call does not queue
                // it again.
                _busy = false;
                if (!_closed)
                {
                    btnSearch.Enabled = true;
                    btnRefresh.Enabled = true;
                    if (!string.IsNullOrWhiteSpace(masterPendingSymbol))
                    {
                        string next = masterPendingSymbol;
                        masterPendingSymbol = null;
                        MasterSelect(next);
                    }
                }
            }
        }

        #endregion

        #region Market Scan

        /// <summary>
        /// Runs the server-side scan, shows the candidates in a modal grid and, if a row was
        /// double-clicked, loads that symbol. _busy is held the whole time so the timer and refresh
        /// cannot reload underneath the dialog.
        /// </summary>
        private async Task ScanMarketAsync()
        {
            if (_busy) return;
            try
            {
                _busy = true;
                btnMarketScan.Enabled = false;
                lblStatus.Text = "جار فحص السوق...";
                var table = await ScanMarketTableAsync();
                using var dialog = new Form
                {
                    Text = "نتائج فحص السوق - إشارات جان أولية",
                    Width = 1050,
                    Height = 620,
                    StartPosition = FormStartPosition.CenterParent,
                    RightToLeft = RightToLeft.Yes,
                    RightToLeftLayout = true,
                    Font = new Font("Tahoma", 9, FontStyle.Regular),
                    BackColor = _background
                };
                var grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    AutoGenerateColumns = true,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    MultiSelect = false,
                    DataSource = table,
                    RightToLeft = RightToLeft.Yes
                };
                grid.EnableHeadersVisualStyles = false;
                grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = _blue,
                    ForeColor = Color.White,
                    Font = new Font("Tahoma", 9, FontStyle.Regular),
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                };
                grid.DefaultCellStyle = new DataGridViewCellStyle
                {
                    Font = new Font("Tahoma", 9, FontStyle.Regular),
                    ForeColor = _ink, // Mono لا يكمل لون النص الفارغ في نمط الخلية المستبدل
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    SelectionBackColor = Color.FromArgb(205, 225, 248),
                    SelectionForeColor = _ink
                };
                grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(246, 249, 253) };
                grid.RowTemplate.Height = 31;
                // Colors the score column green from 4, amber at 3 and muted below, and the change
                // column green or red by sign; header cells, row index −1, are skipped.
                grid.CellFormatting += (_, e) =>
                {
                    if (e.RowIndex < 0) return;
                    if (grid.Columns[e.ColumnIndex].Name == "قوة الإشارة" && e.Value != null)
                    {
                        int p = Convert.ToInt32(e.Value);
                        e.CellStyle.Font = new Font("Tahoma", 9, FontStyle.Bold);
                        e.CellStyle.ForeColor = p >= 4 ? _green : p >= 3 ? _amber : _muted;
                    }
                    if (grid.Columns[e.ColumnIndex].Name == "CHG" && e.Value != null)
                    {
                        double chg = Number(e.Value);
                        e.CellStyle.ForeColor = chg >= 0 ? _green : _red;
                    }
                };
                // Replaces the API's column names with Arabic headers and moves the symbol and
                // name columns to the front.
                grid.DataBindingComplete += (_, __) =>
                {
                    void SetHeader(string column, string title) { if (grid.Columns.Contains(column)) grid.Columns[column].HeaderText = title; }
                    SetHeader("ID", "الرمز");
                    SetHeader("NAME", "اسم الشركة");
                    SetHeader("LAST", "الإغلاق");
                    SetHeader("HIGH", "الأعلى");
                    SetHeader("LOW", "الأدنى");
                    SetHeader("CHG", "التغير %");
                    SetHeader("VOLUME", "السيولة");
                    SetHeader("السبب", "سبب الترشيح");
                    if (grid.Columns.Contains("ID")) grid.Columns["ID"].DisplayIndex = 1;
                    if (grid.Columns.Contains("NAME")) grid.Columns["NAME"].DisplayIndex = 2;
                };
                // Resetting DataSource after the handlers are attached rebinds the table with the
                // formatting and header handlers in place.
                grid.DataSource = null;
                grid.DataSource = table;
                string selectedSymbol = "";
                string selectedName = "";
                // A double click only records the row's symbol and name and closes the dialog; the
                // load itself runs after ShowDialog returns, outside the grid event.
                grid.CellDoubleClick += async (_, e) =>
                {
                    if (e.RowIndex < 0) return;
                    selectedSymbol = Convert.ToString(grid.Rows[e.RowIndex].Cells["ID"].Value)?.Trim() ?? "";
                    selectedName = Convert.ToString(grid.Rows[e.RowIndex].Cells["NAME"].Value)?.Trim() ?? "";
                    if (selectedSymbol.Length == 0) return;
                    dialog.Close();
                };
                dialog.Controls.Add(grid);
                dialog.Controls.Add(new Label
                {
                    Dock = DockStyle.Bottom,
                    Height = 30,
                    Text = $"عدد الأسهم المرشحة: {table.Rows.Count} | انقر مرتين على السهم لعرض تحليل جان الكامل",
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = _ink,
                    BackColor = _card
                });
                dialog.ShowDialog(this);
                if (!string.IsNullOrWhiteSpace(selectedSymbol))
                {
                    // LoadSymbolAsync refuses to run while _busy is set, so the scan releases it
                    // before handing over; the finally block clears it again afterwards.
                    _busy = false;
                    await LoadSymbolAsync(selectedSymbol, selectedName);
                }
                lblStatus.Text = $"اكتمل الفحص: {table.Rows.Count} فرصة";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "تعذر فحص السوق";
                MessageBox.Show(ex.Message, "فحص السوق", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _busy = false;
                if (!_closed) btnMarketScan.Enabled = true;
            }
        }

        /// <summary>
        /// Fetches the market snapshot, scores each row from 0 to 5 and keeps at most 50 rows
        /// scoring 3 or more, best score first and larger change first within a score. Example:
        /// last 9.9, high 10, low 9, change 2.5 scores 2 for a change of at least 2, 2 for being
        /// within 2 percent of the high and 1 for sitting at 90 percent of the range, 5 in all.
        /// </summary>
        private async Task<DataTable> ScanMarketTableAsync()
        {
            using DataTable result = await MarketDataApi.ReadTableAsync("api/gann/reversal/scan");
            // Score and reason columns are added when the API does not supply them, so the loop
            // below can always write to them.
            if (!result.Columns.Contains("قوة الإشارة")) result.Columns.Add("قوة الإشارة", typeof(int));
            if (!result.Columns.Contains("السبب")) result.Columns.Add("السبب", typeof(string));

            foreach (DataRow row in result.Rows)
            {
                double last = Number(row["LAST"]);
                double high = Number(row["HIGH"]);
                double low = Number(row["LOW"]);
                double chg = Number(row["CHG"]);
                int score = 0;
                var reasons = new List<string>();
                if (Finite(chg) && chg > 0)
                {
                    score += chg >= 2 ? 2 : 1;
                    reasons.Add("تغير إيجابي");
                }
                if (Finite(last) && Finite(high) && high > 0)
                {
                    double nearHigh = last / high;
                    if (nearHigh >= 0.98)
                    {
                        score += 2;
                        reasons.Add("قرب القمة");
                    }
                    else if (nearHigh >= 0.94)
                    {
                        score += 1;
                        reasons.Add("قرب نسبي من القمة");
                    }
                }
                // Position in the day's range is (last − low) / (high − low); 0.55 or more counts
                // as above the middle. The high > low test avoids dividing by zero on a flat day.
                if (Finite(last) && Finite(low) && Finite(high) && high > low && last > low)
                {
                    double position = (last - low) / (high - low);
                    if (position >= 0.55)
                    {
                        score += 1;
                        reasons.Add("فوق منتصف النطاق");
                    }
                }
                row["قوة الإشارة"] = score;
                row["السبب"] = reasons.Count == 0 ? "مراقبة" : string.Join(" + ", reasons);
            }

            IEnumerable<DataRow> filtered = result.AsEnumerable()
                .Where(r => Convert.ToInt32(r["قوة الإشارة"]) >= 3)
                .OrderByDescending(r => Convert.ToInt32(r["قوة الإشارة"]))
                .ThenByDescending(r => Number(r["CHG"]))
                .Take(50);
            // CopyToDataTable throws on an empty sequence, so an empty result falls back to an
            // empty copy of the schema, which keeps the grid's columns.
            DataTable output = filtered.Any() ? filtered.CopyToDataTable() : result.Clone();
            return output;
        }

        #endregion

        #region Explain Analysis

        /// <summary>
        /// Builds a plain-text explanation from _analysis and _gannLevels and shows it in a modal
        /// read-only window, with missing levels written as not defined. It does nothing before a
        /// symbol is loaded or after closing, which matters because it can arrive later through
        /// BeginInvoke.
        /// </summary>
        private void ShowAnalysisMessage()
        {
            if (_closed || string.IsNullOrWhiteSpace(_symbol)) return;
            string support = Finite(_analysis.Support) ? F(_analysis.Support) : "غير محدد";
            string resistance = Finite(_analysis.Resistance) ? F(_analysis.Resistance) : "غير محددة";
            string confirm = Finite(_analysis.ConfirmationPrice) ? F(_analysis.ConfirmationPrice) : "غير محدد";
            string stop = Finite(_analysis.StopReference) ? F(_analysis.StopReference) : "غير محدد";
            // Returns the level of one degree and type; CalculateSquareOfNine adds at most one
            // support and one resistance per degree, so the ordering picks from at most one
            // candidate.
            string GannLevel(int degree, string type)
            {
                var x = _gannLevels.Where(z => z.Degree == degree && z.Type == type).OrderBy(z => type == "دعم" ? -z.Price : z.Price).FirstOrDefault();
                return x == null ? "غير محدد" : F(x.Price);
            };
            string d45s = GannLevel(45, "دعم");
            string d90s = GannLevel(90, "دعم");
            string d45r = GannLevel(45, "مقاومة");
            string d90r = GannLevel(90, "مقاومة");
            string d180r = GannLevel(180, "مقاومة");
            string message =
                "تحليل جان للسهم: " + _symbol + Environment.NewLine + Environment.NewLine +
                "السعر الحالي: " + F(_analysis.CurrentPrice) + Environment.NewLine +
                "الاتجاه: " + _analysis.Direction + Environment.NewLine +
                "الإشارة: " + _analysis.Signal + Environment.NewLine + Environment.NewLine +
                "الدعم الأقرب: " + support + Environment.NewLine +
                "المقاومة الأقرب: " + resistance + Environment.NewLine +
                "سعر التأكيد: " + confirm + Environment.NewLine +
                "مرجع وقف الخسارة: " + stop + Environment.NewLine + Environment.NewLine +
                "قراءة المستويات الحالية:" +
                Environment.NewLine + "• دعم 45°: " + d45s + " | دعم 90°: " + d90s +
                Environment.NewLine + "• مقاومة 45°: " + d45r + " | مقاومة 90°: " + d90r +
                Environment.NewLine + "• مقاومة 180° / هدف أعلى: " + d180r +
                Environment.NewLine + "• المروحة 1×1 تُستخدم كخط الاتجاه المتوازن، و2×1 كحركة صاعدة أقوى." +
                Environment.NewLine + Environment.NewLine +
                "طريقة القراءة:" + Environment.NewLine +
                "• الثبات فوق الدعم مع إغلاق صاعد يدعم استمرار الاتجاه." + Environment.NewLine +
                "• اختراق المقاومة بإغلاق وحجم جيد قد يفتح الهدف التالي." + Environment.NewLine +
                "• كسر الدعم ينبه إلى ضعف الحركة والعودة للمستوى التالي." +
                Environment.NewLine + "• راقب الثبات فوق " + support + " ثم اختراق " + d45r + " بإغلاق واضح." +
                Environment.NewLine + "• بعد اختراق " + d45r + " تكون منطقة " + d90r + " هي الهدف التالي." +
                Environment.NewLine + "• كسر " + support + " يعيد مراقبة " + d45s + " ثم " + d90s + "." +
                Environment.NewLine + Environment.NewLine +
                "المستويات حسابية للمساعدة في القراءة وليست ضمانًا للصعود أو توصية شراء.";
            var help = new Form
            {
                Text = "ملخص تحليل جان",
                Width = 570,
                Height = 590,
                StartPosition = FormStartPosition.CenterParent,
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = true,
                BackColor = _card,
                Font = new Font("Tahoma", 10, FontStyle.Bold)
            };
            try
            {
                var text = new RichTextBox
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.None,
                    BackColor = _card,
                    ForeColor = _ink,
                    Font = new Font("Tahoma", 11, FontStyle.Bold),
                    Text = string.Empty,
                    DetectUrls = false,
                    ScrollBars = RichTextBoxScrollBars.Vertical,
                    Padding = new Padding(14)
                };
                text.RightToLeft = RightToLeft.Yes;
                // The text is appended into an emptied box and the caret moved to the start so the
                // window opens scrolled to the top.
                text.Clear();
                text.AppendText(message ?? "لا تتوفر بيانات تحليل كافية لهذا السهم.");
                text.SelectionStart = 0;
                text.SelectionLength = 0;
                var ok = new Button { Dock = DockStyle.Bottom, Height = 42, Text = "إغلاق", BackColor = _blue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Tahoma", 10, FontStyle.Bold) };
                ok.Click += (_, __) => help.Close();
                help.Controls.Add(text);
                help.Controls.Add(ok);
                var title = new Label { Dock = DockStyle.Top, Height = 38, Text = "مستكشف السوق | شرح تحليل جان", TextAlign = ContentAlignment.MiddleCenter, BackColor = _blue, ForeColor = Color.White, Font = new Font("Tahoma", 11, FontStyle.Regular) };
                help.Controls.Add(title);
                help.ShowDialog(this);
            }
            finally
            {
                help?.Dispose();
            }
        }
        #endregion

        #region Data Reading

        /// <summary>
        /// Reads the history table, overlays the current session's bar from the live quote, then
        /// cleans the list. A failed live request keeps the history and records the error in Note;
        /// a failed history request propagates to LoadSymbolAsync.
        /// </summary>
        private async Task<StockLoadResult> ReadStockDataAsync(string symbol)
        {
            var result = new StockLoadResult();
            // The symbol is URL-escaped because it goes into a query string.
            string encodedSymbol = Uri.EscapeDataString(symbol);
            using DataTable history = await MarketDataApi.ReadTableAsync($"api/gann/reversal/history?symbol={encodedSymbol}");

            foreach (DataRow row in history.Rows)
            {
                if (!TryReadBar(row, out Bar? bar) || bar == null) continue;
                result.Bars.Add(bar);
            }
            result.Note = "بيانات تاريخية";

            // دمج شمعة الجلسة الحالية من الواجهة الحية. الدمج حسب SESSION_DATE حتى لا يحدث ازدواج للجلسة نفسها.
            try
            {
                using DataTable live = await MarketDataApi.ReadTableAsync($"api/gann/reversal/current?symbol={encodedSymbol}");
                if (live.Rows.Count > 0)
                {
                    DataRow row = live.Rows[0];
                    result.Name = Convert.ToString(row["NAME"])?.Trim() ?? "";
                    // The session date comes from the go1m_1 column; without a parsable date the
                    // live row only supplies the company name.
                    if (TrySessionDate(row["go1m_1"], out DateTime session))
                    {
                        double open = Number(row["OPEN_Price"]);
                        double high = Number(row["HIGH"]);
                        double low = Number(row["LOW"]);
                        double close = Number(row["LAST"]);
                        double volume = Number(row["VOLUME"]);
                        // Only open and close must be positive here; the final IsValidBar filter
                        // also checks high, low and their consistency.
                        bool valid = Finite(open) && Finite(high) && Finite(low) && Finite(close) && Finite(volume)
                            && open > 0 && close > 0;
                        if (valid)
                        {
                            // Any historical bar with the same session date is removed first, so
                            // the live bar replaces that day instead of duplicating it.
                            result.Bars.RemoveAll(x => x.Date.Date == session.Date);
                            result.Bars.Add(new Bar { Date = session.Date, Open = open, High = high, Low = low, Close = close, Volume = volume });
                            result.Note = "التاريخي + شمعة الجلسة الحالية";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Note = "تم تحميل التاريخي؛ تعذر دمج DailyPrice: " + ex.Message;
            }

            // Drops invalid bars, keeps one bar per calendar date (the last in list order, so an
            // appended live bar wins) and sorts oldest first.
            result.Bars = result.Bars
                .Where(IsValidBar)
                .GroupBy(x => x.Date.Date)
                .Select(group => group.Last())
                .OrderBy(x => x.Date)
                .ToList();
            // Keeps only the newest 400 bars; with 520 bars the first 120 are skipped.
            if (result.Bars.Count > 400)
                result.Bars = result.Bars.Skip(result.Bars.Count - 400).ToList();
            return result;
        }

        /// <summary>
        /// Maps a history row from its Date, Open, High, Low, Close and Volume columns; a missing
        /// column, bad date or invalid bar returns false so the row is skipped.
        /// </summary>
        private static bool TryReadBar(DataRow row, out Bar? bar)
        {
            bar = null;
            try
            {
                DateTime session = Convert.ToDateTime(row["Date"]);
                var candidate = new Bar
                {
                    Date = session.Date,
                    Open = Number(row["Open"]),
                    High = Number(row["High"]),
                    Low = Number(row["Low"]),
                    Close = Number(row["Close"]),
                    Volume = Number(row["Volume"])
                };
                if (!IsValidBar(candidate)) return false;
                bar = candidate;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A bar passes when every value is finite, prices are positive, volume is not negative,
        /// the high is at least the larger of open and close, and the low at most the smaller. Open
        /// 10, close 11 and high 10.8 fails because the high is below the close.
        /// </summary>
        private static bool IsValidBar(Bar bar)
        {
            return Finite(bar.Open) && Finite(bar.High) && Finite(bar.Low) && Finite(bar.Close) && Finite(bar.Volume)
                && bar.Open > 0 && bar.High > 0 && bar.Low > 0 && bar.Close > 0
                && bar.Volume >= 0
                && bar.High >= Math.Max(bar.Open, bar.Close)
                && bar.Low <= Math.Min(bar.Open, bar.Close);
        }

        /// <summary>
        /// Accepts a DateTime as is, then a fixed list of formats in the invariant culture, then a
        /// general parse with British rules, always keeping only the date part. Ambiguous slash
        /// dates are read day first, since d/M/yyyy is in the list and en-GB is the fallback.
        /// </summary>
        private static bool TrySessionDate(object value, out DateTime session)
        {
            session = DateTime.MinValue;
            if (value == null || value == DBNull.Value) return false;
            if (value is DateTime dt) { session = dt.Date; return true; }
            string raw = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "";
            string[] formats = { "yyyy-MM-dd", "yyyy/MM/dd", "yyyyMMdd", "d/M/yyyy", "d-M-yyyy",
                "d/M/yyyy H:mm:ss", "d/M/yyyy h:mm:ss tt", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss" };
            if (DateTime.TryParseExact(raw, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out session))
            {
                session = session.Date;
                return true;
            }
            if (DateTime.TryParse(raw, CultureInfo.GetCultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces, out session))
            {
                session = session.Date;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Converts a cell to double with the invariant culture, so strings must use a decimal
        /// point; null, DBNull or unconvertible values become NaN, which callers reject through
        /// Finite.
        /// </summary>
        private static double Number(object value)
        {
            if (value == null || value == DBNull.Value) return double.NaN;
            try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); }
            catch { return double.NaN; }
        }

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        #endregion

        #region Calculations

        /// <summary>
        /// Runs the analysis in dependency order: swings and Square of 9 levels first, because
        /// BuildAnalysis reads both. When no star anchor is set and a swing low exists, the star is
        /// placed on the latest swing low.
        /// </summary>
        private void CalculateAll()
        {
            FindGannSwings();
            CalculateSquareOfNine();
            _analysis = BuildAnalysis();
            if (_swings.Count > 0 && _starAnchorIndex < 0)
            {
                var lastLow = _swings.LastOrDefault(s => !s.IsHigh);
                if (lastLow != null) { _starAnchorIndex = lastLow.Index; _starAnchorHigh = false; }
            }
        }

        /// <summary>تحديد نقاط القمم والقيعان (Swings)</summary>
        private void FindGannSwings()
        {
            _swings.Clear();
            // Seven bars are required; each candidate bar needs two bars on each side.
            if (_bars.Count < 7) return;

            // A bar is a swing high when its high is strictly above both earlier highs and not
            // below either of the next two, and a swing low mirrors that with lows. Equal bars on
            // the left block it and on the right do not, so a flat top marks only its first bar.
            for (int i = 2; i < _bars.Count - 2; i++)
            {
                bool high = true, low = true;
                for (int k = 1; k <= 2; k++)
                {
                    if (_bars[i].High <= _bars[i - k].High || _bars[i].High < _bars[i + k].High) high = false;
                    if (_bars[i].Low >= _bars[i - k].Low || _bars[i].Low > _bars[i + k].Low) low = false;
                }
                if (high) _swings.Add(new SwingPoint { Index = i, Date = _bars[i].Date, Price = _bars[i].High, IsHigh = true });
                if (low) _swings.Add(new SwingPoint { Index = i, Date = _bars[i].Date, Price = _bars[i].Low, IsHigh = false });
            }

            _swings.Sort((a, b) => a.Index.CompareTo(b.Index));

            // Enforces alternation: a run of same-type swings collapses to the most extreme, the
            // higher high or the lower low, keeping the earlier one on a tie; highs of 12 then 14
            // with no low between keep only 14.
            var filtered = new List<SwingPoint>();
            foreach (var sw in _swings)
            {
                if (filtered.Count == 0) { filtered.Add(sw); continue; }
                var prev = filtered[^1];
                if (prev.IsHigh == sw.IsHigh)
                {
                    bool better = sw.IsHigh ? sw.Price > prev.Price : sw.Price < prev.Price;
                    if (better) filtered[^1] = sw;
                }
                else filtered.Add(sw);
            }

            _swings.Clear();
            _swings.AddRange(filtered);
        }

        /// <summary>حساب مربع جان Square 9</summary>
        private void CalculateSquareOfNine()
        {
            _gannLevels.Clear();
            if (_bars.Count == 0) return;

            double basePrice = _bars[^1].Close;
            if (!Finite(basePrice) || basePrice <= 0) return;

            double sqrt = Math.Sqrt(basePrice);
            var degrees = new[] { 45, 90, 135, 180, 225, 270, 315, 360 };

            foreach (int deg in degrees)
            {
                // Each level moves the square root of the last close by degree/180 and squares it:
                // with close 100, 45° gives 10.25² = 105.0625 and 9.75² = 95.0625, 180° gives 121
                // and 81, and 360° gives 144 and 64.
                double step = deg / 180.0;
                double resistance = Math.Pow(sqrt + step, 2);
                if (Finite(resistance) && resistance > 0)
                    _gannLevels.Add(new GannLevel { Price = resistance, Degree = deg, Type = "مقاومة" });

                // Supports need a positive root, so low prices lose the wider degrees: with close
                // 1, degrees from 180 up add only resistance.
                double support = sqrt - step;
                if (support > 0)
                {
                    double sp = Math.Pow(support, 2);
                    if (Finite(sp) && sp > 0)
                        _gannLevels.Add(new GannLevel { Price = sp, Degree = deg, Type = "دعم" });
                }
            }

            // Sorted by price so lookups and drawing see levels from lowest to highest.
            var sorted = _gannLevels.OrderBy(x => x.Price).ToList();
            _gannLevels.Clear();
            _gannLevels.AddRange(sorted);
        }

        /// <summary>بناء نتيجة التحليل</summary>
        private AnalysisResult BuildAnalysis()
        {
            var result = new AnalysisResult();
            // Fewer than 15 bars returns the neutral defaults.
            if (_bars.Count < 15) return result;

            int last = _bars.Count - 1;
            var lastBar = _bars[last];
            result.CurrentPrice = lastBar.Close;

            #region Trend

            // EMA(50) is NaN with fewer than 50 bars, so such symbols report the trend as
            // incomplete and score nothing here.
            double e20 = EMA(20);
            double e50 = EMA(50);
            if (Finite(e20) && Finite(e50))
            {
                // An up trend needs close above EMA20 above EMA50 and adds 2 bull points; the
                // mirror order adds 2 bear points; any other arrangement is sideways.
                if (lastBar.Close > e20 && e20 > e50) { result.Direction = "صاعد"; result.BullScore += 2; }
                else if (lastBar.Close < e20 && e20 < e50) { result.Direction = "هابط"; result.BearScore += 2; }
                else result.Direction = "متذبذب";
            }
            else result.Direction = "غير مكتمل";

            #endregion

            #region Square of 9 Analysis

            // The nearest level at or below the close is support and the nearest at or above is
            // resistance, so a level equal to the close counts as both.
            var support = _gannLevels.Where(x => x.Price <= lastBar.Close).OrderByDescending(x => x.Price).FirstOrDefault();
            var resistance = _gannLevels.Where(x => x.Price >= lastBar.Close).OrderBy(x => x.Price).FirstOrDefault();
            result.Support = support?.Price ?? double.NaN;
            result.Resistance = resistance?.Price ?? double.NaN;

            if (support != null)
            {
                // Being within 0.8 percent of a level scores 2 points; close 100 with support at
                // 99.3 is 0.7 percent away. When both qualify, the resistance text replaces the
                // support text but both scores stay.
                double d = Math.Abs(lastBar.Close - support.Price) / lastBar.Close * 100;
                if (d <= 0.8)
                {
                    result.BullScore += 2;
                    result.SquareState = $"قرب دعم {support.Degree}° عند {support.Price:0.00}";
                }
            }
            if (resistance != null)
            {
                double d = Math.Abs(resistance.Price - lastBar.Close) / lastBar.Close * 100;
                if (d <= 0.8)
                {
                    result.BearScore += 2;
                    result.SquareState = $"قرب مقاومة {resistance.Degree}° عند {resistance.Price:0.00}";
                }
            }
            if (result.SquareState == "—")
                result.SquareState = "دعم " + F(result.Support) + " | مقاومة " + F(result.Resistance);

            #endregion

            #region Gann Swings

            // A swing within 8 bars of the last bar adds 2 points in the direction it suggests: a
            // recent low counts bullish and a recent high bearish.
            var lastSwing = _swings.LastOrDefault();
            if (lastSwing != null)
            {
                int sw = last - lastSwing.Index;
                if (!lastSwing.IsHigh)
                {
                    result.SwingState = $"آخر قاع {lastSwing.Price:0.00} قبل {sw} جلسة";
                    if (sw <= 8) result.BullScore += 2;
                }
                else
                {
                    result.SwingState = $"آخر قمة {lastSwing.Price:0.00} قبل {sw} جلسة";
                    if (sw <= 8) result.BearScore += 2;
                }
            }

            #region اختراق القمة / كسر القاع

            // نحسب أعلى قمة وأدنى قاع خلال آخر 3 جلسات كمستوى تأكيد
            int lookback = Math.Min(3, last);
            // The window is the three bars before the last one, excluding the last bar itself;
            // with last = 99 it covers bars 96 to 98. A close above their highest high adds 3 bull
            // points and one below their lowest low 3 bear points.
            double recentTop = _bars.Skip(last - lookback).Take(lookback).Max(x => x.High);
            double recentBottom = _bars.Skip(last - lookback).Take(lookback).Min(x => x.Low);

            if (lastBar.Close > recentTop)
            {
                // اختراق قمة حديثة
                result.BullScore += 3;
                result.Confirmation = $"اختراق قمة {recentTop:0.00}";
                result.ConfirmationPrice = recentTop;
            }
            else if (lastBar.Close < recentBottom)
            {
                // كسر قاع حديث
                result.BearScore += 3;
                result.Confirmation = $"كسر قاع {recentBottom:0.00}";
                result.ConfirmationPrice = recentBottom;
            }
            else
            {
                // لم يتم الاختراق بعد -> نعرض مستوى التأكيد المطلوب حسب الاتجاه الحالي
                if (result.Direction == "هابط")
                {
                    // With no breakout, a down trend names the recent high as the level that would
                    // confirm a turn up, an up trend the recent low, and sideways names both.
                    result.ConfirmationPrice = recentTop;
                    result.Confirmation = $"تأكيد الصعود فوق {recentTop:0.00}";
                }
                else if (result.Direction == "صاعد")
                {
                    result.ConfirmationPrice = recentBottom;
                    result.Confirmation = $"تأكيد الهبوط تحت {recentBottom:0.00}";
                }
                else
                {
                    result.Confirmation = $"فوق {recentTop:0.00} صعود | تحت {recentBottom:0.00} هبوط";
                }
            }

            #endregion

            #endregion

            #region Volume

            // Averages up to 20 bars before the last one; the last bar's volume ratio scores 2 at
            // 1.5× or more and 1 at 1.1× or more, toward bulls on an up or flat candle and bears
            // on a down candle. 30,000 against an average of 20,000 is 1.5× and scores 2.
            var recent = _bars.Take(_bars.Count - 1).TakeLast(Math.Min(20, _bars.Count - 1)).ToList();
            if (recent.Count > 0)
            {
                double avg = recent.Average(x => x.Volume);
                if (avg > 0)
                {
                    double r = lastBar.Volume / avg;
                    if (r >= 1.5) { result.VolumeState = $"حجم قوي {r:0.00}× المتوسط"; if (lastBar.Close >= lastBar.Open) result.BullScore += 2; else result.BearScore += 2; }
                    else if (r >= 1.1) { result.VolumeState = $"أعلى من المتوسط {r:0.00}×"; if (lastBar.Close >= lastBar.Open) result.BullScore += 1; else result.BearScore += 1; }
                    else result.VolumeState = $"الحجم {r:0.00}× المتوسط";
                }
            }

            #endregion

            #region Cycles

            // Bars since the last swing are compared with these cycle lengths. Landing exactly on
            // one adds a point against the swing, bull after a high and bear after a low; within 2
            // bars only the text changes. Nineteen bars after a swing picks 21 and reports that
            // window as 2 bars away.
            int[] cycles = { 7, 14, 21, 30, 45, 60, 90, 120, 144, 180 };
            if (lastSwing != null)
            {
                int elapsed = last - lastSwing.Index;
                var c = cycles.Select(x => new { Cycle = x, Distance = Math.Abs(x - elapsed) }).OrderBy(x => x.Distance).First();
                if (c.Distance == 0) { result.TimeWindow = $"نافذة جان {c.Cycle} جلسة الآن"; if (lastSwing.IsHigh) result.BullScore += 1; else result.BearScore += 1; }
                else if (c.Distance <= 2) { int at = c.Cycle - elapsed; result.TimeWindow = at > 0 ? $"نافذة {c.Cycle} بعد {at} جلسة" : $"مرّت نافذة {c.Cycle} منذ {Math.Abs(at)} جلسة"; }
                else result.TimeWindow = $"من آخر Swing: {elapsed} جلسة";
            }

            #endregion

            #region Gann Fan

            // CalculateFanState adds its own fan points to result and returns the fan text.
            result.FanState = CalculateFanState(last, lastBar.Close, ref result);

            #endregion

            #region Stop Reference

            // The stop reference is the latest swing low when bulls lead and the latest swing high
            // otherwise, ties included.
            if (_swings.Count > 0)
            {
                var low = _swings.LastOrDefault(x => !x.IsHigh);
                var high = _swings.LastOrDefault(x => x.IsHigh);
                if (result.BullScore > result.BearScore) { if (low != null) result.StopReference = low.Price; }
                else { if (high != null) result.StopReference = high.Price; }
            }

            #endregion

            #region Signal

            // Reversal signals need the opposite trend: a down trend with at least 5 bull points
            // and a net of 2 or more, 8 points for the stronger wording. Otherwise a net of ±5
            // gives a general agreement signal. Down trend, bull 7 and bear 3 give net 4 and the
            // possible bullish reversal text.
            int net = result.BullScore - result.BearScore;
            if (result.Direction == "هابط" && result.BullScore >= 5 && net >= 2)
                result.Signal = result.BullScore >= 8 ? "🟢 تأكيد أولي لانعكاس صاعد" : "🟡 منطقة انعكاس صاعد محتملة";
            else if (result.Direction == "صاعد" && result.BearScore >= 5 && net <= -2)
                result.Signal = result.BearScore >= 8 ? "🔴 تأكيد أولي لانعكاس هابط" : "🟠 منطقة انعكاس هابط محتملة";
            else if (net >= 5) result.Signal = "🟢 توافق جان إيجابي";
            else if (net <= -5) result.Signal = "🔴 توافق جان سلبي";
            else result.Signal = "⚪ منطقة مراقبة";

            #endregion

            result.Summary = BuildSummary(result);
            return result;
        }

        /// <summary>حساب حالة مروحة جان</summary>
        private string CalculateFanState(int currentIndex, double currentPrice, ref AnalysisResult result)
        {
            // Measures the last close against a fan from the latest swing, one price unit per bar
            // being 0.35 × ATR(14), or 1 percent of the price when ATR is unavailable. A low of 50
            // ten bars back with ATR 2 gives unit 0.7, 1×1 at 57 and 1×2 at 53.5, so a close of 58
            // adds 2 bull points.
            if (_swings.Count == 0) return "بيانات Swing غير كافية";

            var anchor = _swings[^1];
            // At least one bar, so a swing on the last bar still yields a sloped line.
            int bars = Math.Max(1, currentIndex - anchor.Index);

            double atr = ATR(14);
            if (!Finite(atr) || atr <= 0) atr = currentPrice * 0.01;
            double unit = atr * 0.35;

            if (!anchor.IsHigh)
            {
                double fan1x1 = anchor.Price + bars * unit;
                double fan1x2 = anchor.Price + bars * unit * 0.5;

                if (currentPrice > fan1x1) { result.BullScore += 2; return $"فوق زاوية 1×1 الصاعدة {fan1x1:0.00}"; }
                if (currentPrice > fan1x2) { result.BullScore += 1; return $"بين 1×2 و1×1 | 1×1={fan1x1:0.00}"; }
                return $"تحت زاوية 1×2 الصاعدة {fan1x2:0.00}";
            }
            else
            {
                // From a high the fan slopes down; a close above the 1×2 line counts as breaking
                // the falling fan and adds one bull point.
                double fan1x1 = anchor.Price - bars * unit;
                double fan1x2 = anchor.Price - bars * unit * 0.5;

                if (currentPrice < fan1x1) { result.BearScore += 2; return $"تحت زاوية 1×1 الهابطة {fan1x1:0.00}"; }
                if (currentPrice < fan1x2) { result.BearScore += 1; return $"بين 1×2 و1×1 الهابطة | 1×1={fan1x1:0.00}"; }
                result.BullScore += 1; return $"اختراق المروحة الهابطة فوق {fan1x2:0.00}";
            }
        }

        /// <summary>
        /// Builds the summary used for the clipboard; the lead sentence compares bull and bear
        /// points, and an equal count reads as balanced.
        /// </summary>
        private string BuildSummary(AnalysisResult result)
        {
            string bias = result.BullScore > result.BearScore ? "الكفة الحالية تميل للإيجابية"
                : result.BearScore > result.BullScore ? "الكفة الحالية تميل للسلبية"
                : "الإشارات متوازنة";
            string stop = Finite(result.StopReference) ? result.StopReference.ToString("0.00") : "—";
            return bias + ".\n\n" +
                $"الإيجابي: {result.BullScore} نقطة\n" +
                $"السلبي: {result.BearScore} نقطة\n\n" +
                $"التأكيد: {result.Confirmation}\n" +
                $"الزمن: {result.TimeWindow}\n" +
                $"مرجع الحماية: {stop}\n\n" +
                "الإشارة تعتمد على توافق جان مع حركة السعر والحجم، وليست ضماناً لحركة مستقبلية.";
        }

        /// <summary>
        /// Seeds with the simple average of the first period closes, then applies k = 2/(period +
        /// 1) to each later close; for period 20, k ≈ 0.0952. Fewer closes than the period give
        /// NaN.
        /// </summary>
        private double EMA(int period)
        {
            if (_bars.Count < period) return double.NaN;
            double k = 2.0 / (period + 1);
            double ema = _bars.Take(period).Average(x => x.Close);
            for (int i = period; i < _bars.Count; i++)
                ema = (_bars[i].Close - ema) * k + ema;
            return ema;
        }

        /// <summary>
        /// True range uses the previous close, so ranges start at bar 1; the result is the plain
        /// average of the last period ranges, NaN with fewer than period + 1 bars.
        /// </summary>
        private double ATR(int period)
        {
            if (_bars.Count < period + 1) return double.NaN;
            var tr = new List<double>();
            for (int i = 1; i < _bars.Count; i++)
            {
                double r = Math.Max(_bars[i].High - _bars[i].Low,
                    Math.Max(Math.Abs(_bars[i].High - _bars[i - 1].Close),
                             Math.Abs(_bars[i].Low - _bars[i - 1].Close)));
                tr.Add(r);
            }
            return tr.Skip(Math.Max(0, tr.Count - period)).Average();
        }

        #endregion

        #region Update & Draw

        /// <summary>
        /// Shows the name and last close with the percent change from the previous close; 10 to
        /// 10.5 shows +5.00% in green.
        /// </summary>
        private void UpdateInterface()
        {
            if (_bars.Count == 0) return;
            var lastBar = _bars[^1];
            double change = _bars.Count > 1 && _bars[^2].Close > 0
                ? (_bars[^1].Close / _bars[^2].Close - 1) * 100 : 0;

            // حالة السهم
            if (lblName != null)
            {
                string name = string.IsNullOrWhiteSpace(_stockName) ? _symbol : _stockName;
                lblName.Text = $"📊 {name} ({_symbol})";
            }
            if (lblClose != null)
            {
                lblClose.Text = $"إغلاق: {F(lastBar.Close)} | تغير: {change:+0.00;-0.00;0.00}%";
                lblClose.ForeColor = change > 0 ? _green : change < 0 ? _red : _ink;
            }

            chart.Invalidate();
        }

        /// <summary>
        /// Resets the result to defaults, shows just the symbol and repaints; used when the data is
        /// too short for analysis.
        /// </summary>
        private void ClearAnalysis()
        {
            _analysis = new AnalysisResult();
            if (lblName != null) lblName.Text = _symbol;
            if (lblClose != null) lblClose.Text = "—";
            chart.Invalidate();
        }

        #region ========== الرسم الرئيسي (مروحة + مربع + زاوي) ==========

        /// <summary>
        /// Paints in layers so later items sit on top: grid, Square of 9 lines, cycle markers,
        /// clipped fan and star, last-session marker, candles, swings, price line, legend and the
        /// interactive overlay. The geometry computed here is cached in fields for the mouse
        /// handlers.
        /// </summary>
        private void Chart_Paint(object? sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Color.White);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // العنوان
            using (var f = new Font("Tahoma", 12, FontStyle.Bold))
                using (var b = new SolidBrush(_blue))
                    g.DrawString("مستكشف السوق | محلل جان الذكي", f, b, new PointF(18, 6));

            // Clearing the stored plot rectangle first keeps clicks inert while nothing or only a
            // placeholder is drawn.
            _lastPlotRectangle = RectangleF.Empty;
            if (_bars.Count == 0)
            {
                using (var f = new Font("Tahoma", 14, FontStyle.Bold))
                    using (var b = new SolidBrush(_muted))
                        g.DrawString("أدخل رمز السهم لعرض تحليل جان", f, b, new PointF(30, 30));
                return;
            }
            if (chart.Width < 200 || chart.Height < 150) return;

            // حساب الشموع المرئية
            int visible = Math.Min(_visibleBars, _bars.Count);
            // The offset is clamped again because the data may have shrunk since it was set; end
            // is exclusive.
            _chartOffset = Math.Clamp(_chartOffset, 0, Math.Max(0, _bars.Count - visible));
            int end = _bars.Count - _chartOffset;
            int start = end - visible;
            var subset = _bars.Skip(start).Take(visible).ToList();

            // Fixed margins of 70 pixels left, 56 top, 85 right for price labels and 44 below for
            // the time axis, with a 100-pixel minimum each way.
            var plot = new RectangleF(70, 56, Math.Max(100, chart.Width - 155), Math.Max(100, chart.Height - 100));

            // حساب نطاق السعر
            double min = subset.Min(x => x.Low);
            double max = subset.Max(x => x.High);
            // Levels within 4 percent beyond the visible range widen it so nearby lines are not
            // cut off; levels farther away stay off screen.
            foreach (var lv in _gannLevels)
            {
                if (lv.Price > min * 0.96 && lv.Price < max * 1.04)
                {
                    min = Math.Min(min, lv.Price);
                    max = Math.Max(max, lv.Price);
                }
            }
            // The star's full reach above and below its anchor widens the range only within those
            // bounds, so a very large star does not flatten the candles.
            if (_showStar && _starAnchorIndex >= 0 && _starAnchorIndex < _bars.Count)
            {
                var ab = _bars[_starAnchorIndex];
                double ap = _starAnchorHigh ? ab.High : ab.Low;
                double as_ = Math.Sqrt(ap);
                double dpls = Math.Pow(as_ + _gannFactor * 2, 2) - ap;
                double absDpls = Math.Abs(dpls);
                double topPrice = ap + absDpls;
                double botPrice = ap - absDpls;
                if (topPrice > min * 0.9 && topPrice < max * 1.6) max = Math.Max(max, topPrice);
                if (botPrice > min * 0.4 && botPrice < max * 1.1) min = Math.Min(min, botPrice);
            }
            // Padding is 8 percent of the range or 0.3 percent of the top, whichever is larger; a
            // 90 to 110 range gets 1.6 on each side.
            double p = Math.Max((max - min) * 0.08, max * 0.003);
            min -= p; max += p;
            if (max <= min) max = min + 1;

            // Room for _futureSpaceBars empty slots is kept on the right; X centres a bar in its
            // slot and Y maps price linearly with the top of the range at the plot's top edge.
            float spacing = plot.Width / (visible + _futureSpaceBars);
            float Y(double price) => plot.Bottom - (float)((price - min) / (max - min) * plot.Height);
            float X(int index) => plot.Left + ((index - start) + 0.5f) * spacing;

            // تخزين للتفاعل
            _lastPlotRectangle = plot;
            // Stored before the fan and star are drawn, because DrawGannFan reads _lastVisibleEnd
            // and DrawGannStar reads _lastBarSpacing.
            _lastVisibleStart = start; _lastVisibleEnd = end; _lastBarSpacing = spacing;
            _plotMin = min; _plotMax = max;

            #region Grid & Labels

            for (int i = 0; i <= 5; i++)
            {
                float y = plot.Top + i * plot.Height / 5;
                using (var pen = new Pen(_border))
                    g.DrawLine(pen, plot.Left, y, plot.Right, y);
                double v = max - i * (max - min) / 5;
                DrawText(g, v.ToString("0.00"), _muted, new PointF(plot.Right + 7, y - 10), 8f, true);
            }

            #endregion

            #region Square 9 Levels

            if (chkSquare.Checked)
            {
                foreach (var lv in _gannLevels)
                {
                    if (!_selectedGannAngles.Contains(lv.Degree)) continue;
                    if (lv.Price < min || lv.Price > max) continue;

                    float y = Y(lv.Price);
                    var color = lv.Type == "دعم" ? Color.FromArgb(140, _green) : Color.FromArgb(140, _red);
                    // Degrees 180 and 360 are drawn heavier than the others.
                    bool primary = lv.Degree % 180 == 0;
                    float st = LW(primary ? 2.5f : 1.8f);
                    using var pen = new Pen(color, st) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                    g.DrawLine(pen, plot.Left, y, plot.Right, y);
                    DrawText(g, $"{lv.Degree}° {lv.Price:0.00}", color, new PointF(plot.Left + 4, y - 20), 8.5f, true);
                }
            }

            // خط الأساس 0°
            if (chkSquare.Checked && _selectedGannAngles.Contains(0))
            {
                // The 0° base line marks the last close, the price every level was derived from.
                double basePrice = _bars[^1].Close;
                if (basePrice >= min && basePrice <= max)
                {
                    using var basePen = new Pen(_blue, LW(1.2f)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
                    g.DrawLine(basePen, plot.Left, Y(basePrice), plot.Right, Y(basePrice));
                    DrawText(g, $"0° {basePrice:0.00}", _blue, new PointF(plot.Left + 4, Y(basePrice) - 20), 9f, true);
                }
            }

            #endregion

            #region Cycles

            if (chkCycles.Checked && _swings.Count > 0)
            {
                var lastSwing = _swings[^1];
                int[] cycles = { 7, 14, 21, 30, 45, 60, 90 };

                foreach (int c in cycles)
                {
                    // Cycle markers sit at fixed bar counts after the latest swing and are drawn
                    // only when they fall in the visible window or its future space.
                    int target = lastSwing.Index + c;
                    if (target < start || target >= end + _futureSpaceBars)
                        continue;
                    float x = X(target);
                    using var pen = new Pen(Color.FromArgb(160, _purple), LW(3f))
                    { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                    g.DrawLine(pen, x, plot.Top, x, plot.Bottom);
                    DrawText(g, c.ToString(), _purple, new PointF(x + 3, plot.Top + 3), 7.5f, true);
                }
            }

            #endregion

            #region Gann Fan (clipped)

            if (chkFan.Checked && _swings.Count > 0)
            {
                // قص مروحة جان لداخل منطقة الشارت فقط
                var oldClip = g.Save();
                g.SetClip(plot);
                DrawGannFan(g, plot, start, X, Y, min, max);
                g.Restore(oldClip);
            }
            #endregion

            #region Gann Star (specific anchor)

            if (_showStar && _starAnchorIndex >= 0 && _starAnchorIndex < _bars.Count)
            {
                var oldClip = g.Save();
                g.SetClip(plot);
                DrawGannStar(g, plot, X, Y, min, max);
                g.Restore(oldClip);
            }

            #endregion
            #region Last Session Marker

            if (end > start)
            {
                int lastIdx = end - 1;
                float lastX = X(lastIdx);
                // The marker's half-width follows the bar spacing but stays between 4 and 16
                // pixels.
                float markerHalf = Math.Max(4f, Math.Min(16f, spacing * 0.7f));

                using (var stripe = new SolidBrush(Color.FromArgb(45, 255, 215, 0)))
                    g.FillRectangle(stripe, lastX - markerHalf * 1.5f, plot.Top, markerHalf * 3, plot.Height);

                using (var edgePen = new Pen(Color.FromArgb(140, 255, 200, 60), 1.2f)
                    { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                {
                    g.DrawLine(edgePen, lastX - markerHalf * 1.5f, plot.Top, lastX - markerHalf * 1.5f, plot.Bottom);
                    g.DrawLine(edgePen, lastX + markerHalf * 1.5f, plot.Top, lastX + markerHalf * 1.5f, plot.Bottom);

                    using (var lbl = new Font("Tahoma", 10, FontStyle.Bold))
                    {
                        string t = "آخر جلسة";
                        var sz = g.MeasureString(t, lbl);
                        var lblRect = new RectangleF(lastX - sz.Width / 2 - 8, plot.Top + 4, sz.Width + 16, sz.Height + 4);

                        using (var bgB = new SolidBrush(Color.FromArgb(240, 255, 200, 50)))
                            g.FillRectangle(bgB, lblRect);
                        using (var bp = new Pen(Color.FromArgb(255, 200, 30), 1.8f))
                            g.DrawRectangle(bp, lblRect.X, lblRect.Y, lblRect.Width, lblRect.Height);
                        using (var tb = new SolidBrush(Color.FromArgb(80, 50, 10)))
                            g.DrawString(t, lbl, tb, lastX - sz.Width / 2, plot.Top + 6);
                    }
                }
            }

            #endregion

            #region Candles

            // Bodies are 62 percent of the spacing, clamped between 2 and 12 pixels, and at least
            // 1.5 pixels tall so bars with equal open and close stay visible.
            float candleWidth = Math.Max(2, Math.Min(12, spacing * 0.62f));
            for (int i = start; i < end; i++)
            {
                var bar = _bars[i];
                float x = X(i);
                Color c = bar.Close >= bar.Open ? _green : _red;

                using (var pen = new Pen(c, LW(1.3f)))
                    g.DrawLine(pen, x, Y(bar.High), x, Y(bar.Low));

                float oy = Y(bar.Open), cy = Y(bar.Close);
                float top = Math.Min(oy, cy);
                float h = Math.Max(1.5f, Math.Abs(oy - cy));
                using (var br = new SolidBrush(c))
                    g.FillRectangle(br, x - candleWidth / 2, top, candleWidth, h);
            }

            #endregion

            #region Swings

            if (chkSwings.Checked)
            {
                // Only swings inside the visible window are joined, so the zigzag does not run off
                // the left edge.
                var visibleSwings = _swings.Where(x => x.Index >= start && x.Index < end).ToList();

                // خط الزاوي
                if (visibleSwings.Count > 1)
                {
                    using var line = new Pen(_purple, LW(4f));
                    for (int i = 1; i < visibleSwings.Count; i++)
                    {
                        g.DrawLine(line, X(visibleSwings[i - 1].Index), Y(visibleSwings[i - 1].Price),
                            X(visibleSwings[i].Index), Y(visibleSwings[i].Price));
                    }
                }

                // النقاط
                foreach (var sw in visibleSwings)
                {
                    float x = X(sw.Index), y = Y(sw.Price);
                    using var brush = new SolidBrush(_purple);
                    g.FillEllipse(brush, x - 5, y - 5, 10, 10);
                }
            }

            #endregion

            #region Price Line & Tool

            // The price line and box follow the last visible bar, which is an older bar when
            // scrolled back.
            var lastVisibleBar = _bars[end - 1];
            float lastY = Y(lastVisibleBar.Close);

            using (var pen = new Pen(_blue, LW(3.5f))
            { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawLine(pen, plot.Left, lastY, plot.Right, lastY);

            // مربع السعر على اليمين
            using (var b = new SolidBrush(_blue))
                g.FillRectangle(b, plot.Right + 2, lastY - 16, 84, 32);
            using (var bp = new Pen(Color.White, 1.5f))
                g.DrawRectangle(bp, plot.Right + 2, lastY - 16, 84, 32);
            DrawText(g, lastVisibleBar.Close.ToString("0.00"), Color.White, new PointF(plot.Right + 10, lastY - 13), 12.5f, true);

            #endregion

            #region Time Axis

            // About seven date labels across the axis; with 90 visible bars every 12th bar is
            // labeled.
            int step = Math.Max(1, visible / 7);
            for (int i = start; i < end; i += step)
                DrawText(g, _bars[i].Date.ToString("MM-dd"), _muted, new PointF(X(i) - 24, plot.Bottom + 10), 8, true);

            #endregion

            #region Legend

            DrawText(g, "● Gann Swing", _purple, new PointF(15, 34), 8, false);
            DrawText(g, "━ مروحة/Swing", _amber, new PointF(160, 34), 8, false);
            DrawText(g, "━ السعر", _blue, new PointF(290, 34), 8, false);
            if (_showStar && _starAnchorIndex >= 0) DrawText(g, "⭐ نجمة جان", _amber, new PointF(410, 34), 8, false);
            if (_pinnedAngles.Count > 0) DrawText(g, $"📌 {_pinnedAngles.Count} مثبت", Color.Gold, new PointF(530, 34), 8, false);
            DrawInteractiveOverlay(g, plot, X, Y);

            #endregion
        }

        /// <summary>رسم مروحة جان من آخر Swing</summary>
        private void DrawGannFan(Graphics g, RectangleF plot, int visibleStart,
            Func<int, float> X, Func<double, float> Y, double min, double max)
        {
            // Draws each selected ratio as a line from the anchor to the right edge of the future
            // space, with the same 0.35 × ATR unit per bar as CalculateFanState; 2×1 climbs twice
            // as fast as 1×1 and 1×4 a quarter as fast.
            if (_swings.Count == 0) return;

            // استخدام آخر قمة أو قاع، أو نقطة التثبيت اليدوية
            var anchor = _swings[^1];

            // إذا تم اختيار نقطة تثبيت يدوي
            if (_manualFanAnchorIndex.HasValue && _manualFanAnchorIndex.Value >= 0 && _manualFanAnchorIndex.Value < _bars.Count)
            {
                // A manual anchor overrides the latest swing; its price is the bar's high or low
                // according to _anchorHigh.
                int manual = _manualFanAnchorIndex.Value;
                var ab = _bars[manual];
                anchor = new SwingPoint
                { Index = manual, Date = ab.Date, IsHigh = _anchorHigh, Price = _anchorHigh ? ab.High : ab.Low };
            }

            if (anchor.Index >= _bars.Count) return;

            double atr = ATR(14);
            if (!Finite(atr) || atr <= 0) atr = _bars[^1].Close * 0.01;
            double unit = atr * 0.35;

            // تعريف النسب
            var ratios = new[]
            {
                ("1×4", 0.25), ("1×2", 0.50), ("1×1", 1.00), ("2×1", 2.00), ("4×1", 4.00)
            };

            // حساب نهاية الرسم
            int targetIndex = _lastVisibleEnd + _futureSpaceBars - 1;

            foreach (var (name, ratio) in ratios)
            {
                if (!_selectedFanRatios.Contains(name)) continue;
                if (anchor.Index > targetIndex) continue;

                // Anchor low 50 at index 100, right edge at index 130 and unit 0.7 put the 1×1 end
                // at 71 and the 2×1 end at 92.
                int span = Math.Max(1, targetIndex - anchor.Index);

                double endPrice;
                if (anchor.IsHigh)
                    endPrice = anchor.Price - span * unit * ratio;
                else
                    endPrice = anchor.Price + span * unit * ratio;

                var lineColor = name == "1×1" ? _amber : Color.FromArgb(160, _amber);
                float thickness = LW(name == "1×1" ? 4.5f : 2.5f);
                using var pen = new Pen(lineColor, thickness) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
                g.DrawLine(pen, X(anchor.Index), Y(anchor.Price), X(targetIndex), Y(endPrice));

                // إذا كان الهدف داخل النطاق المرئي نعرض التسمية
                if (endPrice >= min && endPrice <= max)
                {
                    // Labels are drawn only when the end price lies inside the visible range;
                    // elsewhere the clip would cut them off.
                    DrawText(g, name, lineColor, new PointF(X(targetIndex) - 48, Y(endPrice) - 18), 11f, true);
                }
            }

            // رسم نقطة المرساة
            using var anchorBrush = new SolidBrush(_amber);
            g.FillEllipse(anchorBrush, X(anchor.Index) - 7, Y(anchor.Price) - 7, 14, 14);
            DrawText(g, anchor.IsHigh ? "قمة جان" : "قاع جان", _amber, new PointF(X(anchor.Index) + 8, Y(anchor.Price) - 22), 11f, true);
        }

        /// <summary>نجمة جان مع زاوية محددة وتفاعل على الشارت</summary>
        private void DrawGannStar(Graphics g, RectangleF plot,
            Func<int, float> X, Func<double, float> Y, double min, double max)
        {
            // Draws a hexagram around the anchor bar and records its center, radii and anchor
            // price for hover and pin handling. The horizontal radius is a bar count in pixels and
            // the vertical radius is 62 percent of the star size formula in pixels, so the shape
            // is an ellipse on screen.
            if (_bars.Count == 0) return;
            if (_starAnchorIndex < 0 || _starAnchorIndex >= _bars.Count) return;

            var ab = _bars[_starAnchorIndex];
            double anchorPrice = _starAnchorHigh ? ab.High : ab.Low;

            float cx = X(_starAnchorIndex);
            float cy = Y(anchorPrice);

            _starCenterScreen = new PointF(cx, cy);
            _starAnchorIdxCached = _starAnchorIndex;
            _starAnchorPriceCached = anchorPrice;

            double aprice = anchorPrice;
            double sq = Math.Sqrt(aprice);
            // With anchor 100 and factor 10 the size is 800, so the vertical radius spans 496
            // price units.
            double dpls = Math.Pow(sq + _gannFactor * 2, 2) - aprice;
            double gdpls = Math.Abs(dpls) * 0.62;
            if (gdpls <= 0) gdpls = aprice * 0.5;

            // At least 10 bars wide, or 24 percent of the visible window; 90 visible bars give 21.
            int baseOffsetBars = Math.Max(10, (int)(_visibleBars * 0.24));
            float rxx = baseOffsetBars * _lastBarSpacing;
            float rxy = Math.Abs(Y(aprice + gdpls) - cy);
            _starRadiusX = rxx;
            _starRadiusY = rxy;

            var verts = new PointF[6];
            // Vertices sit at 0, 60, ... 300 degrees; screen y is subtracted so angles run
            // counterclockwise with 90° pointing up.
            for (int k = 0; k < 6; k++)
            {
                double a = k * 60.0 * Math.PI / 180.0;
                float ex = cx + rxx * (float)Math.Cos(a);
                float ey = cy - rxy * (float)Math.Sin(a);
                verts[k] = new PointF(ex, ey);
            }

            // تظليل المثلثين
            var upFill = Color.FromArgb(70, 20, 40, 140);
            var downFill = Color.FromArgb(70, 30, 60, 180);
            // Even-numbered vertices form one triangle and odd-numbered ones the other.
            var topTri = new[] { verts[0], verts[2], verts[4] };
            var bottomTri = new[] { verts[1], verts[3], verts[5] };
            using (var btu = new SolidBrush(upFill)) using (var btd = new SolidBrush(downFill))
            {
                g.FillPolygon(btu, topTri);
                g.FillPolygon(btd, bottomTri);
            }

            // الخطوط - أزرق للمثلثات
            using var pS = new Pen(Color.FromArgb(170, 60, 90, 200), LW(2f));
            g.DrawLine(pS, verts[0], verts[3]);
            g.DrawLine(pS, verts[1], verts[4]);
            g.DrawLine(pS, verts[2], verts[5]);
            using var pT = new Pen(Color.FromArgb(200, 80, 110, 220), LW(2.5f));
            for (int k = 0; k < 6; k++) g.DrawLine(pT, verts[k], verts[(k + 1) % 6]);
            using var pTri = new Pen(Color.FromArgb(220, 100, 130, 240), LW(3f));
            g.DrawLine(pTri, verts[0], verts[2]);
            g.DrawLine(pTri, verts[2], verts[4]);
            g.DrawLine(pTri, verts[4], verts[0]);
            g.DrawLine(pTri, verts[1], verts[3]);
            g.DrawLine(pTri, verts[3], verts[5]);
            g.DrawLine(pTri, verts[5], verts[1]);
            using var pO = new Pen(Color.FromArgb(150, 100, 130, 240), LW(2f))
            { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            g.DrawEllipse(pO, cx - rxx, cy - rxy, rxx * 2, rxy * 2);

            using var pD = new Pen(Color.FromArgb(120, 80, 110, 220), LW(1.8f))
            { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            foreach (var v in verts) g.DrawLine(pD, cx, cy, v.X, v.Y);

            using var pR = new Pen(Color.FromArgb(150, 112, 75, 165), LW(1.45f))
            { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot,
              StartCap = System.Drawing.Drawing2D.LineCap.Round,
              EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor };
            string[] angLabels = new[] { "0°", "45°", "90°", "135°", "180°", "225°", "270°", "315°" };
            // Eight reference rays at 45° steps reach 2.15 times the radii, clamped into the plot.
            for (int k = 0; k < 8; k++)
            {
                double ang = k * 45.0 * Math.PI / 180.0;
                float ex = cx + rxx * 2.15f * (float)Math.Cos(ang);
                float ey = cy - rxy * 2.15f * (float)Math.Sin(ang);
                ex = Math.Max(plot.Left, Math.Min(plot.Right, ex));
                ey = Math.Max(plot.Top, Math.Min(plot.Bottom, ey));
                g.DrawLine(pR, cx, cy, ex, ey);
                using (var rf = new Font("Tahoma", 8.5f, FontStyle.Regular))
                using (var rb = new SolidBrush(Color.FromArgb(210, 112, 75, 165)))
                {
                    float tx = ex - 12f;
                    float ty = ey - 15f;
                    g.DrawString(angLabels[k], rf, rb, tx, ty);
                }
            }

            // بطاقات التثبيت على خطوط النجمة
            foreach (var pinned in _pinnedAngles.Where(p => p.AnchorIndex == _starAnchorIndex))
            {
                bool isSelected = _selectedPinnedAngle == pinned;
                double angle = pinned.Angle * Math.PI / 180.0;
                // Pinned lines reach 2.5 times the radii, the same reach HitTestPinnedAngle tests.
                float px = cx + rxx * 2.5f * (float)Math.Cos(angle);
                float py = cy - rxy * 2.5f * (float)Math.Sin(angle);

                // بقاء البطاقات ضمن الإطار
                px = Math.Min(px, plot.Right + 40f);
                if (py < plot.Top) py = plot.Top;
                if (py > plot.Bottom) py = plot.Bottom;

                float width = LW(isSelected ? 6f : 4.5f);

                using (var shadow = new Pen(Color.FromArgb(80, 0, 0, 0), width + 3f))
                    g.DrawLine(shadow, cx + 3, cy + 3, px + 3, py + 3);

                using (var linePen = new Pen(pinned.LineColor, width))
                {
                    linePen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    linePen.EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor;
                    g.DrawLine(linePen, cx, cy, px, py);
                }
                // glow
                using (var glow = new Pen(Color.FromArgb(60, pinned.LineColor), width + 4f))
                    g.DrawLine(glow, cx, cy, px, py);
                if (isSelected)
                    using (var sel = new Pen(Color.FromArgb(130, pinned.LineColor), width + 10f))
                        g.DrawLine(sel, cx, cy, px, py);

                // بطاقة السعر
                using (var cardFont = new Font("Consolas", 12, FontStyle.Bold))
                {
                    var textSize = g.MeasureString(pinned.Label, cardFont);
                    float cardX = px + 8;
                    float cardY = py - textSize.Height / 2;
                    // The price card flips to the left of the end point when it would pass the
                    // chart's right edge.
                    if (cardX + textSize.Width > chart.Width - 5) cardX = px - textSize.Width - 15;

                    var cardRect = new RectangleF(cardX, cardY, textSize.Width + 14, textSize.Height + 8);
                    using (var bgBrush = new SolidBrush(Color.FromArgb(250,
                        Math.Max(0, pinned.LineColor.R - 50),
                        Math.Max(0, pinned.LineColor.G - 50),
                        Math.Max(0, pinned.LineColor.B - 50))))
                        g.FillRectangle(bgBrush, cardRect);
                    using (var borderPen = new Pen(pinned.LineColor, isSelected ? 3.5f : 2.5f))
                        g.DrawRectangle(borderPen, cardRect.X, cardRect.Y, cardRect.Width, cardRect.Height);
                    using (var textBrush = new SolidBrush(pinned.LineColor))
                        g.DrawString(pinned.Label, cardFont, textBrush, cardRect.X + 7, cardRect.Y + 4);
                }
            }

            // إظهار خط التفاعل المؤقت
            if (_starHoverActive)
            {
                // The hover line reaches the ellipse at the hover angle, radius 1, however far out
                // the pointer is.
                double hAngle = _starHoverAngle * Math.PI / 180.0;
                float hx = cx + rxx * (float)Math.Cos(hAngle);
                float hy = cy - rxy * (float)Math.Sin(hAngle);

                // خط مظلل للزاوية الحالية
                using (var gp = new Pen(Color.FromArgb(80, 255, 215, 0), LW(9f)))
                    g.DrawLine(gp, cx, cy, hx, hy);

                using var hp = new Pen(Color.Gold, LW(5f))
                {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round
                };
                g.DrawLine(hp, cx, cy, hx, hy);

                // نقطة النهاية الذهبية
                using var hb = new SolidBrush(Color.Gold);
                g.FillEllipse(hb, hx - 9, hy - 9, 18, 18);
                using var hs = new Pen(Color.White, 3f);
                g.DrawEllipse(hs, hx - 9, hy - 9, 18, 18);
            }

            // رسم رؤوس النجمة مع المؤشرات التفاعلية
            for (int k = 0; k < 6; k++)
            {
                var vpt = verts[k];
                // تمييز الرأس القريب من المؤشر
                bool nearHover = _starHoverActive && _starHoverNearestVertex == k;
                double vertexAngle = k * 60.0;
                // A vertex already pinned at this anchor takes its pin's color.
                bool hasPin = _pinnedAngles.Any(p => p.AnchorIndex == _starAnchorIndex && Math.Abs(p.Angle - vertexAngle) < 0.1);

                if (nearHover)
                {
                    using (var outerGlow = new SolidBrush(Color.FromArgb(120, 255, 220, 100)))
                        g.FillEllipse(outerGlow, vpt.X - 15, vpt.Y - 15, 30, 30);
                    using (var bright = new SolidBrush(Color.FromArgb(180, 255, 180, 50)))
                        g.FillEllipse(bright, vpt.X - 10, vpt.Y - 10, 20, 20);
                }

                var color = hasPin && _pinnedAngles.Any(p => p.AnchorIndex == _starAnchorIndex && Math.Abs(p.Angle - vertexAngle) < 0.1)
                    ? _pinnedAngles.First(p => p.AnchorIndex == _starAnchorIndex && Math.Abs(p.Angle - vertexAngle) < 0.1).LineColor
                    : Color.FromArgb(255, 100, 130, 240);

                using var hBrush = new SolidBrush(nearHover ? Color.Gold : color);
                using var hPen = new Pen(Color.White, nearHover ? 3 : 2);
                g.FillEllipse(hBrush, vpt.X - 6, vpt.Y - 6, 12, 12);
                g.DrawEllipse(hPen, vpt.X - 6, vpt.Y - 6, 12, 12);
            }

            // وسط النجمة
            using (var mb = new SolidBrush(Color.Gold)) using (var mp = new Pen(Color.DarkGoldenrod, 2.5f))
            {
                g.FillEllipse(mb, cx - 9, cy - 9, 18, 18);
                g.DrawEllipse(mp, cx - 9, cy - 9, 18, 18);
            }

            // تسميات الزوايا
            string[] deg = { "0°", "60°", "120°", "180°", "240°", "300°" };
            // Vertex labels sit above each vertex and grow for the hovered one.
            for (int k = 0; k < 6; k++)
            {
                bool nearHover = _starHoverActive && _starHoverNearestVertex == k;
                float fs = nearHover ? 13f : 11.5f;
                using (var fDeg = new Font("Consolas", fs, FontStyle.Bold))
                {
                    var sz = g.MeasureString(deg[k], fDeg);
                    var box = new RectangleF(verts[k].X - sz.Width / 2 - 6, verts[k].Y - 28, sz.Width + 12, sz.Height + 5);
                    using (var bb = new SolidBrush(nearHover ? Color.FromArgb(245, 60, 40, 10) : Color.FromArgb(235, 30, 40, 90)))
                    {
                        g.FillRectangle(bb, box);
                        using (var bp = new Pen(nearHover ? Color.Gold : Color.FromArgb(200, 100, 130, 240), nearHover ? 2.5f : 1.5f))
                        {
                            g.DrawRectangle(bp, box.X, box.Y, box.Width, box.Height);
                            using (var tb = new SolidBrush(nearHover ? Color.Gold : Color.White))
                                g.DrawString(deg[k], fDeg, tb, verts[k].X - sz.Width / 2, verts[k].Y - 26);
                        }
                    }
                }
            }

            // النص الرئيسي
            string starTitle = _starAnchorHigh ? "⭐ نجمة جان (من قمة)" : "⭐ نجمة جان (من قاع)";
            using (var f = new Font("Tahoma", 10.5f, FontStyle.Regular))
            {
                var sz = g.MeasureString(starTitle, f);
                var rect = new RectangleF(cx + 22, cy - 42, sz.Width + 14, sz.Height + 10);
                using (var bb = new SolidBrush(Color.FromArgb(235, 60, 40, 120)))
                {
                    g.FillRectangle(bb, rect);
                    using (var pen = new Pen(Color.FromArgb(220, 140, 110, 240), 1.8f))
                    {
                        g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
                        using (var tb = new SolidBrush(Color.FromArgb(255, 230, 210)))
                        {
                            g.DrawString(starTitle, f, tb, rect.X + 7, rect.Y + 4);
                            // لوحة الزاوية التفاعلية (hover)
                            if (_starHoverActive) DrawStarHoverPanel(g, plot);
                        }
                    }
                }
            }
        }

        /// <summary>تحديث حالة hover على النجمة لتتبع الزاوية</summary>
        private void UpdateStarHover(Point mouseLocation)
        {
            // Turns a mouse position into star hover state using the geometry from the last star
            // paint, so the star must be shown and painted first.
            if (!_showStar || _starAnchorIndex < 0 || _starCenterScreen == PointF.Empty)
            {
                _starHoverActive = false;
                _starHoverNearestVertex = -1;
                return;
            }
            if (_starRadiusX <= 0 || _starRadiusY <= 0) { _starHoverActive = false; return; }
            float dx = mouseLocation.X - _starCenterScreen.X;
            float dy = mouseLocation.Y - _starCenterScreen.Y;
            // Distance in star radii measured on the ellipse, where 1 is its edge; hover works
            // between 0.15 and 1.15, leaving a dead zone at the center.
            double normalized = Math.Sqrt(Math.Pow(dx / _starRadiusX, 2) + Math.Pow(dy / _starRadiusY, 2));
            if (normalized < 0.15 || normalized > 1.15) { _starHoverActive = false; _starHoverNearestVertex = -1; return; }
            _starHoverActive = true;
            _starHoverScreen = mouseLocation;
            // The vertical component is negated so the angle matches the drawing, where up is
            // positive; negative results are shifted into 0–360.
            double angleRad = Math.Atan2(-dy / _starRadiusY, dx / _starRadiusX);
            double angleDeg = (angleRad * 180.0 / Math.PI);
            if (angleDeg < 0) angleDeg += 360.0;
            _starHoverAngle = angleDeg;
            double aprice = _starAnchorPriceCached;
            double sq = Math.Sqrt(aprice);
            double dpls = Math.Pow(sq + _gannFactor * 2, 2) - aprice;
            double absDpls = Math.Abs(dpls);
            // The hover price scales the full star size by the distance in radii and the sine of
            // the angle; at the top of the ellipse with anchor 100 and size 800 it reads 900.
            double pricePerUnit = normalized * absDpls * Math.Sin(angleRad);
            _starHoverPrice = _starAnchorPriceCached + pricePerUnit;
            double stepSize = 60.0;
            // Snaps to the nearest 60° vertex and accepts it within 12°: 350° rounds to 360, wraps
            // to vertex 0 and is 10° away, so vertex 0 is highlighted, while 35° is 25° from 60°
            // and highlights nothing.
            double nearestAngle = Math.Round(angleDeg / stepSize) * stepSize;
            if (nearestAngle >= 360) nearestAngle -= 360;
            int nearestIdx = (int)(nearestAngle / stepSize);
            nearestIdx = ((nearestIdx % 6) + 6) % 6;
            double diff = Math.Abs(angleDeg - nearestAngle);
            if (diff > 180) diff = 360 - diff;
            if (diff <= 12.0) _starHoverNearestVertex = nearestIdx;
            else _starHoverNearestVertex = -1;
        }
        /// <summary>
        /// Draws the info box beside the pointer, flips it to the other side when it would cross
        /// the plot's right or bottom edge, then holds it inside the left and top edges.
        /// </summary>
        private void DrawStarHoverPanel(Graphics g, RectangleF plot)
        {
            float panelWidth = 240;
            float panelHeight = 150;
            float panelX = _starHoverScreen.X + 20;
            float panelY = _starHoverScreen.Y + 20;
            if (panelX + panelWidth > plot.Right - 5) panelX = _starHoverScreen.X - panelWidth - 20;
            if (panelY + panelHeight > plot.Bottom - 5) panelY = _starHoverScreen.Y - panelHeight - 20;
            if (panelX < plot.Left + 5) panelX = plot.Left + 5;
            if (panelY < plot.Top + 5) panelY = plot.Top + 5;
            var panelRect = new RectangleF(panelX, panelY, panelWidth, panelHeight);
            using (var shadow = new SolidBrush(Color.FromArgb(80, 0, 0, 0)))
                g.FillRectangle(shadow, panelRect.X + 3, panelRect.Y + 3, panelRect.Width, panelRect.Height);
            using (var panelBrush = new System.Drawing.Drawing2D.LinearGradientBrush(panelRect,
                Color.FromArgb(250, 25, 40, 70), Color.FromArgb(250, 15, 25, 50),
                System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                g.FillRectangle(panelBrush, panelRect);
            using (var borderPen = new Pen(Color.FromArgb(230, 255, 200, 60), 1.8f))
                g.DrawRectangle(borderPen, panelRect.X, panelRect.Y, panelRect.Width, panelRect.Height);
            var headerRect = new RectangleF(panelRect.X, panelRect.Y, panelRect.Width, 28);
            using (var headerBrush = new SolidBrush(Color.FromArgb(255, 60, 40, 110)))
                g.FillRectangle(headerBrush, headerRect);
            using (var titleFont = new Font("Tahoma", 10, FontStyle.Bold))
            using (var titleBrush = new SolidBrush(Color.FromArgb(255, 220, 200)))
                g.DrawString("📐 الزاوية التفاعلية", titleFont, titleBrush, panelRect.X + 10, panelRect.Y + 5);
            using (var sepPen = new Pen(Color.FromArgb(180, 255, 200, 60), 1f))
                g.DrawLine(sepPen, panelRect.X + 6, headerRect.Bottom, panelRect.Right - 6, headerRect.Bottom);
            float yy = panelRect.Y + 36;
            float xLabel = panelRect.X + 12;
            float xValue = panelRect.X + 120;
            using (var labelFont = new Font("Tahoma", 9, FontStyle.Bold))
            using (var valueFont = new Font("Consolas", 10, FontStyle.Bold))
            using (var labelBrush = new SolidBrush(Color.FromArgb(180, 210, 230)))
            using (var valueBrush = new SolidBrush(Color.Gold))
            {
                DrawHoverLine(g, "الزاوية الحالية:", $"{_starHoverAngle:0.00}°", xLabel, xValue, ref yy, labelFont, valueFont, labelBrush, valueBrush);
                yy += 20;
                DrawHoverLine(g, "السعر عند الزاوية:", F(_starHoverPrice), xLabel, xValue, ref yy, labelFont, valueFont, labelBrush, valueBrush);
                yy += 20;
                // Distance and percent are relative to the anchor price; anchor 100 and hover
                // price 900 show 800.00 (800.0%).
                double dist = Math.Abs(_starHoverPrice - _starAnchorPriceCached);
                double distPct = _starAnchorPriceCached > 0 ? (dist / _starAnchorPriceCached * 100) : 0;
                DrawHoverLine(g, "المسافة من المركز:", $"{F(dist)} ({distPct:0.0}%)", xLabel, xValue, ref yy, labelFont, valueFont, labelBrush, valueBrush);
                yy += 20;
                string direction = _starHoverPrice > _starAnchorPriceCached ? "▲ صاعد" :
                                   _starHoverPrice < _starAnchorPriceCached ? "▼ هابط" : "— محايد";
                Color dirColor = _starHoverPrice > _starAnchorPriceCached ? Color.FromArgb(100, 255, 120) :
                                 _starHoverPrice < _starAnchorPriceCached ? Color.FromArgb(255, 120, 100) : Color.Gray;
                using (var dirBrush = new SolidBrush(dirColor))
                    DrawHoverLine(g, "الاتجاه:", direction, xLabel, xValue, ref yy, labelFont, valueFont, labelBrush, dirBrush);
                yy += 20;
                string[] vertexNames = { "0° (قمة/قاع)", "60°", "120°", "180°", "240°", "300°" };
                string nearName = _starHoverNearestVertex >= 0 ? vertexNames[_starHoverNearestVertex] : "—";
                using (var nearBrush = new SolidBrush(_starHoverNearestVertex >= 0 ?
                    Color.FromArgb(120, 255, 180) : Color.FromArgb(140, 140, 140)))
                    DrawHoverLine(g, "أقرب رأس:", nearName, xLabel, xValue, ref yy, labelFont, valueFont, labelBrush, nearBrush);
                var tipRect = new RectangleF(plot.Left + 4, plot.Bottom - 20, 320, 20);
                using (var tipBg = new SolidBrush(Color.FromArgb(200, 50, 40, 20)))
                    g.FillRectangle(tipBg, tipRect);
                using (var tipFont = new Font("Tahoma", 8, FontStyle.Italic))
                using (var tipBrush = new SolidBrush(Color.FromArgb(220, 220, 180)))
                    g.DrawString("💡 انقر على رأس لتثبيت الخط | نقرة يمين للخيارات", tipFont, tipBrush, plot.Left + 6, plot.Bottom - 17);
            }
        }
        /// <summary>
        /// Writes a label and its value on the same row; y is not advanced here, so callers add the
        /// row step themselves.
        /// </summary>
        private void DrawHoverLine(Graphics g, string label, string value, float labelX, float valueX, ref float y,
            Font labelFont, Font valueFont, Brush labelBrush, Brush valueBrush)
        {
            g.DrawString(label, labelFont, labelBrush, labelX, y);
            g.DrawString(value, valueFont, valueBrush, valueX, y);
        }

        /// <summary>رسم عناصر الرسم التفاعلية</summary>
        private void DrawInteractiveOverlay(Graphics g, RectangleF plot, Func<int, float> X, Func<double, float> Y)
        {
            // Draws user drawings and the hover readout over everything else, clipped to the plot,
            // then the visible date range below it.
            var oldClip = g.Save();
            g.SetClip(plot);

            // خطوط السعر الأفقية
            using (var pen = new Pen(_blue, LW(3.0f)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            {
                foreach (double price in _priceLines)
                {
                    // Lines outside the current price range are skipped and reappear when the
                    // range includes them again.
                    if (price < _plotMin || price > _plotMax) continue;
                    float y = Y(price);
                    g.DrawLine(pen, plot.Left, y, plot.Right, y);
                    DrawText(g, "مستوى " + F(price), _blue, new PointF(plot.Left + 6, y - 20), 10.5f, true);
                }
                // EMA
                if (_emaToggle != null && _emaToggle.Checked)
                {
                    foreach (int period in new[] { 20, 50 })
                    {
                        // This EMA starts from the first close rather than an average and runs
                        // through every earlier bar, drawing only the visible part.
                        double eval = _bars[0].Close;
                        double k = 2.0 / (period + 1);
                        PointF? prev = null;
                        using var ema = new Pen(period == 20 ? _blue : _purple, LW(2f));
                        for (int i = 0; i < _lastVisibleEnd; i++)
                        {
                            if (i > 0) eval += k * (_bars[i].Close - eval);
                            if (i < _lastVisibleStart) continue;
                            var point = new PointF(X(i), Y(eval));
                            if (prev.HasValue) g.DrawLine(ema, prev.Value, point);
                            prev = point;
                        }
                    }
                }
                // قياس
                if (_measureStart != null)
                {
                    var start = _measureStart.Value;
                    // Measure points are found by date, so they follow zoom and scroll and are not
                    // drawn if that date is absent from the data.
                    int i = _bars.FindIndex(b => b.Date == start.Date);
                    if (i >= 0)
                    {
                        g.FillEllipse(Brushes.RoyalBlue, X(i) - 5, Y(start.Price) - 5, 10, 10);
                        if (_measureEnd != null)
                        {
                            var end = _measureEnd.Value;
                            int j = _bars.FindIndex(b => b.Date == end.Date);
                            if (j >= 0)
                            {
                                g.DrawLine(pen, X(i), Y(start.Price), X(j), Y(end.Price));
                                // Shows percent change, bars between and price difference; 100 to
                                // 110 over 5 bars shows +10.00%, 5 bars and 10.00.
                                string pct = Math.Abs(start.Price) > 0.000001 ? ((end.Price / start.Price - 1) * 100).ToString("+0.00;-0.00;0.00") + "%" : "—";
                                DrawText(g, $"{pct} | {Math.Abs(j - i)} جلسة | فرق {end.Price - start.Price:0.00}", _blue,
                                    new PointF(plot.Left + 10, plot.Top + 24), 11f, true);
                            }
                        }
                    }
                }
                // OHLC عند التحويم
                if (_hover.HasValue && plot.Contains(_hover.Value))
                {
                    // The same index and price inversion as ChartToolClick; the status bar text is
                    // set from inside paint.
                    int idx = _lastVisibleStart + (int)((_hover.Value.X - plot.Left) / _lastBarSpacing);
                    if (idx >= _lastVisibleStart && idx < _lastVisibleEnd && idx < _bars.Count)
                    {
                        // خط التقاطع
                        using var ch = new Pen(_muted) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
                        g.DrawLine(ch, X(idx), plot.Top, X(idx), plot.Bottom);
                        g.DrawLine(ch, plot.Left, _hover.Value.Y, plot.Right, _hover.Value.Y);
                        // معلومات الشمعة
                        var bb = _bars[idx];
                        double pr = _plotMax - (_hover.Value.Y - plot.Top) / plot.Height * (_plotMax - _plotMin);
                        lblStatus.Text = $"{bb.Date:yyyy-MM-dd} | " +
                            $"افتتاح {F(bb.Open)} | أعلى {F(bb.High)} | أدنى {F(bb.Low)} | إغلاق {F(bb.Close)} | " +
                            $"الحجم {Compact(bb.Volume)} | سعر المؤشر {F(pr)}";
                    }
                }
            }

            g.Restore(oldClip);

            // نطاق تاريخ الشموع الظاهرة
            if (_lastVisibleEnd > _lastVisibleStart)
            {
                DrawText(g, $"{_bars[_lastVisibleStart].Date:yyyy-MM-dd} — {_bars[_lastVisibleEnd - 1].Date:yyyy-MM-dd}",
                    _muted, new PointF(plot.Left, plot.Bottom + 30), 10.5f, true);
            }
        }

        #endregion

        #endregion

        #region Export

        /// <summary>حفظ صورة تقرير PNG</summary>
        private void SaveChartImage()
        {
            if (_bars.Count == 0) return;
            using var dialog = new SaveFileDialog
            {
                Filter = "PNG Image|*.png",
                FileName = "GannChart_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                // Clearing hover state leaves the crosshair and hover panel out of the saved
                // image.
                _hover = null;
                _starHoverActive = false;
                // The bitmap is 46 pixels taller than the chart; the title goes in that strip and
                // the chart is rendered below it.
                using var bmp = new Bitmap(chart.Width, chart.Height + 46);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    DrawText(g, "مستكشف السوق | " + _symbol + " " + _stockName, _blue, new PointF(15, 14), 13f, true);
                }
                chart.DrawToBitmap(bmp, new Rectangle(0, 46, chart.Width, chart.Height));
                bmp.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png);
                lblStatus.Text = "تم حفظ صورة الشارت";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "تعذر حفظ الصورة");
            }
        }

        /// <summary>تصدير بيانات الأسعار CSV</summary>
        private void ExportPrices()
        {
            if (_bars.Count == 0) return;
            using var dialog = new SaveFileDialog
            {
                Filter = "CSV|*.csv",
                FileName = "GannPrices_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                // Writes UTF-8 with a byte order mark and invariant-culture numbers, one row per
                // bar, oldest first.
                using var writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(true));
                writer.WriteLine("Date,Open,High,Low,Close,Volume");
                foreach (var bar in _bars)
                    writer.WriteLine(string.Join(",",
                        bar.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        bar.Open.ToString(CultureInfo.InvariantCulture),
                        bar.High.ToString(CultureInfo.InvariantCulture),
                        bar.Low.ToString(CultureInfo.InvariantCulture),
                        bar.Close.ToString(CultureInfo.InvariantCulture),
                        bar.Volume.ToString(CultureInfo.InvariantCulture)));
                lblStatus.Text = "تم تصدير بيانات الأسعار";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "تعذر التصدير");
            }
        }

        #endregion

        #region Drawing Helpers

        /// <summary>
        /// Creates and disposes a Tahoma font and brush on every call.
        /// </summary>
        private static void DrawText(Graphics g, string text, Color color, PointF location, float size, bool bold = false)
        {
            using var font = new Font("Tahoma", size, bold ? FontStyle.Bold : FontStyle.Regular);
            using var brush = new SolidBrush(color);
            g.DrawString(text, font, brush, location);
        }

        /// <summary>
        /// Two decimals, or a dash for NaN or infinity.
        /// </summary>
        private static string F(double value) => Finite(value) ? value.ToString("0.00") : "—";

        /// <summary>
        /// Shortens large values with K, M or B and up to two decimals; 1,234,567 becomes 1.23M.
        /// </summary>
        private static string Compact(double value)
        {
            if (!Finite(value)) return "—";
            double abs = Math.Abs(value);
            if (abs >= 1e9) return (value / 1e9).ToString("0.##") + "B";
            if (abs >= 1e6) return (value / 1e6).ToString("0.##") + "M";
            if (abs >= 1e3) return (value / 1e3).ToString("0.##") + "K";
            return value.ToString("0");
        }

        #endregion

        #region Button & UI State

        /// <summary>
        /// Active buttons are blue with white text and a blue border; others revert to card colors.
        /// </summary>
        private void SetBtnActive(Button b, bool active)
        {
            b.BackColor = active ? _blue : _card;
            b.ForeColor = active ? Color.White : _ink;
            b.FlatAppearance.BorderColor = active ? _blue : _border;
        }

        #endregion

        #region Nested Types

        /// <summary>ChartCanvas مع تحسين الرسم</summary>
        private sealed class ChartCanvas : Control
        {
            public ChartCanvas()
            {
                // Double buffering and full custom painting avoid flicker, and ResizeRedraw
                // repaints the whole chart when its size changes.
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            }
        }

        /// <summary>شمعة يومية</summary>
        private sealed class Bar
        {
            /// <summary>
            /// One daily bar; Date holds only the date part.
            /// </summary>
            public DateTime Date;
            public double Open, High, Low, Close, Volume;
        }

        #endregion
        /// <summary>
        /// Disposes the designer container; the base call releases the form and the child controls
        /// added in BuildInterface.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style defaults; BuildInterface afterwards replaces the title and opens the
        /// window maximized.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Text = "GannReversalForm";
        }
    }
}
