/*
 * Loads daily candles for many symbols from a market-data endpoint and runs a bullish candlestick
 * detector on each symbol off the UI thread. Each detection becomes a scored trade row with a
 * confirmation level, a stop, two arithmetic targets, and stochastic and volume readings. Rows
 * live in _rows: ApplySort reorders that list and ApplyFilters derives the bound view from it, so
 * every sort, filter or risk-budget change ends by rebinding the grid through ApplyFilters.
 * Selecting a row feeds the detail box and the PatternCanvas chart from _chartBars, which holds
 * the candles kept from the last successful scan. Scans start from the button, once when the form
 * is shown, or from a one-second countdown timer, and _isScanning keeps them from overlapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace MarketExplorerWinForms
{
    public class BullishPatternsForm : Form
    {
        /// <summary>
        /// Cancels the load and analysis of the current scan. It is replaced at the start of each
        /// scan, disposed and nulled when that scan ends, and cancelled during cleanup.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Holds the result for one symbol that produced a detection. Its properties are bound by
        /// name to the grid columns and read by the cell formatter, the filters, the sort and the
        /// chart. PositionSize and EstimatedValue are rewritten whenever the risk budget changes.
        /// </summary>
        private sealed class ResultRow
        {
            public string Symbol { get; set; }
            public string Name { get; set; }
            public string LastSignal { get; set; }
            public string Pattern { get; set; }
            public double BoughtAt { get; set; }
            public double PrevClose { get; set; }
            public double LastClose { get; set; }
            public double GainPct { get; set; }
            public double ConfirmLevel { get; set; }
            public double StopLoss { get; set; }
            public double Target1 { get; set; }
            public double Target2 { get; set; }
            public double RrMarket { get; set; }
            public int PositionSize { get; set; }
            public bool HitTarget { get; set; }

            /// <summary>
            /// Internal status key (SETUP, FORMING, BUY, PULLBACK, LATE, TARGET1, TARGET2, VOID)
            /// that drives colours, filters and sizing. LastSignal and OpportunityStatus hold the
            /// displayed text derived from it.
            /// </summary>
            public string StatusCode { get; set; }
            public DateTime? EntryDate { get; set; }
            public string OpportunityStatus { get; set; }
            public int Confidence { get; set; }
            public string EntryZone { get; set; }
            public double DistancePct { get; set; }
            public string RecommendationReason { get; set; }
            public string Warning { get; set; }
            public int PatternAgeSessions { get; set; }
            /// <summary>
            /// Both ages count sessions after the event. EntryAgeSessions is int.MaxValue when
            /// there is no confirmation, so the last-4-sessions filter can never match such rows.
            /// </summary>
            public int EntryAgeSessions { get; set; }
            public DateTime DataDate { get; set; }
            public DateTime PatternDate { get; set; }
            public string DataState { get; set; }
            public double StochK { get; set; }
            public double StochD { get; set; }
            public bool StochPositive { get; set; }
            public string StochState { get; set; }
            public double VolumeRatio { get; set; }
            /// <summary>
            /// A fraction, not a percent: the distance from the higher of last close and
            /// confirmation level down to the stop, divided by that entry. 0.055 is the sizing
            /// cutoff.
            /// </summary>
            public double StopPct { get; set; }
            public double EstimatedValue { get; set; }
        }
        /// <summary>
        /// Owner-drawn candlestick chart for the selected row. It draws the newest `count` bars,
        /// marks the pattern candles in blue, and draws the row's confirmation, stop and target
        /// levels as dashed lines. It also shows an OHLC readout for the bar under the mouse; the
        /// wheel zooms, and hover is computed against the plot rectangle saved by the last paint.
        /// </summary>
        private sealed class PatternCanvas : Control
        {
            private ResultRow row;
            private List<Candle> bars = new();
            /// <summary>
            /// Bars actually drawn after validity filtering. The mouse handler maps positions
            /// against this list, so hover indexes refer to it rather than to bars.
            /// </summary>
            private List<Candle> shown = new();
            /// <summary>
            /// Plot area saved by the last paint. It is empty until the first full paint, so hover
            /// stays -1 until then.
            /// </summary>
            private RectangleF plot;
            /// <summary>
            /// count is the zoom window in bars (default 65, kept between 12 and 300); hover is an
            /// index into shown, or -1 for none.
            /// </summary>
            private int count = 65, hover = -1;
            public PatternCanvas()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
                RightToLeft = RightToLeft.No;
                // Taking focus on enter lets the control receive wheel events without a click
                // first.
                MouseEnter += (_, __) => Focus();
                // Wheel up shows 10 fewer bars and wheel down 10 more, so 65 becomes 55 or 75, and
                // the clamp stops at 12 and 300. Hover is cleared because bar indexes shift.
                MouseWheel += (_, e) => { count = Math.Clamp(count + (e.Delta > 0 ? -10 : 10), 12, 300); hover = -1; Invalidate(); };
                MouseMove += (_, e) =>
                {
                    // Maps x to a bar slot: with 65 shown bars on a 650-pixel plot, a point 100 px
                    // right of the plot's left edge gives 100/650*65 = 10. Min keeps the right
                    // edge from producing shown.Count. The control repaints only when the index
                    // changes, not on every move.
                    int h = plot.Contains(e.Location) && shown.Count > 0
                        ? Math.Min(shown.Count - 1, (int)((e.X - plot.Left) / plot.Width * shown.Count))
                        : -1;
                    if (h != hover) { hover = h; Invalidate(); }
                };
                MouseLeave += (_, __) => { hover = -1; Invalidate(); };
            }
            internal void SetData(ResultRow r, List<Candle> source)
            {
                // Zoom and hover reset only when a different symbol arrives, so reselecting the
                // same symbol after a rescan keeps the user's zoom.
                if (row?.Symbol != r?.Symbol) { count = 65; hover = -1; }
                // A null source becomes an empty list, so OnPaint's Count check still works when
                // the selected symbol has no candles.
                row = r; bars = source ?? new(); Invalidate();
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.Clear(Color.FromArgb(12, 19, 30));
                using (var brush = new SolidBrush(Color.WhiteSmoke))
                {
                 // With no row, no bars, or a control smaller than 450 by 105 pixels, only the
                 // prompt text is drawn.
                 if (row == null || bars.Count == 0 || Width < 450 || Height < 105)
                    { g.DrawString("اختر سهماً لعرض الشارت", this.Font, brush, 12, 8); return; }
                // Takes the zoom window first, then drops bars with non-finite prices, a
                // non-positive low, or a high/low pair that does not enclose open and close. A
                // zoom of 65 can therefore draw fewer than 65 candles.
                var scopedBars = bars.TakeLast(count).ToList();
                shown = scopedBars.Where(b => b.Low > 0 && double.IsFinite(b.High) && double.IsFinite(b.Low)
                    && double.IsFinite(b.Open) && double.IsFinite(b.Close)
                    && b.High >= Math.Max(b.Open, b.Close) && b.Low <= Math.Min(b.Open, b.Close)).ToList();
                // Every bar in the window was invalid, so nothing is drawn, not even the prompt.
                if (shown.Count == 0) return;
                // Only positive, finite levels are drawn, so a zero stop or target never stretches
                // the price range down to zero.
                var levels = new[] {
                    (Value: row.ConfirmLevel, Label: "التفعيل", Color: Color.Gold),
                    (Value: row.StopLoss, Label: "الوقف", Color: Color.Salmon),
                    (Value: row.Target1, Label: "هدف 1", Color: Color.LightGreen),
                    (Value: row.Target2, Label: "هدف 2", Color: Color.Turquoise)
                }.Where(x => double.IsFinite(x.Value) && x.Value > 0).ToArray();
                // The price range covers both bars and levels so the dashed lines stay inside the
                // plot. Example: bars 9.80–10.40 with target 2 at 11.25 give a range of
                // 9.80–11.25, padded on each side by 6% of 1.45 ≈ 0.087. The 0.01 minimum keeps hi
                // above lo when every price is equal.
                double lo = shown.Min(b => b.Low), hi = shown.Max(b => b.High);
                foreach (var level in levels)
                {
                    lo = Math.Min(lo, level.Value);
                    hi = Math.Max(hi, level.Value);
                }
                double pad = Math.Max((hi - lo) * 0.06, 0.01);
                lo -= pad; hi += pad;
                // The plot starts 43 px down, below the header and hover readout lines. It leaves
                // 205 px on the right for axis values and level labels, and 25 px at the bottom
                // for dates.
                plot = new RectangleF(12, 43, Width - 205, Height - 68);
                // Each bar gets an equal slot, and candles are centred at (i + 0.5) slots.
                float xStep = plot.Width / shown.Count;
                // Maps a price to a y pixel, with lo landing on plot.Bottom and hi on plot.Top.
                float Y(double v) => plot.Bottom - (float)((v - lo) / (hi - lo) * plot.Height);
                using var grid = new Pen(Color.FromArgb(49, 64, 80));
                // Draws five grid lines at 0, 25, 50, 75 and 100% of the padded range, each
                // labelled to two decimals right of the plot.
                for (int i = 0; i <= 4; i++)
                {
                    double v = lo + (hi - lo) * i / 4;
                    float y = Y(v);
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                    g.DrawString(v.ToString("0.00"), this.Font, brush, plot.Right + 4, y - 8);
                }
                // Pattern candles are located in the full bars list, not in shown, so they stay
                // marked when the zoom or bar filtering changes what is visible. If the pattern
                // date is absent, no candle turns blue.
                int start = bars.FindLastIndex(b => b.Date == row.PatternDate);
                // The doji-star and two-candle recovery labels from TranslatePattern span three
                // candles, all others two. With the pattern bar at index 50 and span 3, bars 48,
                // 49 and 50 are highlighted.
                int span = row.Pattern.Contains("الدوجي") || row.Pattern.Contains("تعاف") ? 3 : 2;
                var patternDates = start >= 0 ? bars.Skip(Math.Max(0, start - span + 1)).Take(span).Select(b => b.Date).ToHashSet() : new HashSet<DateTime>();
                for (int i = 0; i < shown.Count; i++)
                {
                    var c = shown[i];
                    float x = plot.Left + (i + 0.5f) * xStep;
                    // Blue for pattern candles overrides green (close at or above open) and salmon
                    // (close below open).
                    var color = patternDates.Contains(c.Date) ? Color.DeepSkyBlue : (c.Close >= c.Open ? Color.MediumSeaGreen : Color.Salmon);
                    using var pen = new Pen(color);
                    using var fill = new SolidBrush(color);
                    g.DrawLine(pen, x, Y(c.High), x, Y(c.Low));
                    // Body width is 62% of the slot but at least 1 px, and body height is at least
                    // 1 px, so doji bodies stay visible.
                    float w = Math.Max(1, xStep * .62f);
                    g.FillRectangle(fill, x - w / 2, Math.Min(Y(c.Open), Y(c.Close)), w, Math.Max(1, Math.Abs(Y(c.Open) - Y(c.Close))));
                }
                // Counter that stacks level labels in the right margin, 18 px apart, starting at
                // the plot's top.
                int row2 = 0;
                // الأعلى سعرا يظهر بملصقه في الأعلى، فلا تتراكم الملصقات على بعضها.
                foreach (var level in levels.OrderByDescending(x => x.Value))
                {
                    float y = Y(level.Value);
                    using var pen = new Pen(level.Color) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                    using var labelBrush = new SolidBrush(level.Color);
                    g.DrawLine(pen, plot.Left, y, plot.Right, y);
                    g.DrawString($"{level.Label} {level.Value:0.00}", this.Font, labelBrush, Width - 130, 43 + row2++ * 18);
                }
                // Draws about six date labels, with a step of (count + 5) / 6. For example, 65
                // shown bars give a step of 11 and labels at indexes 0, 11, …, 55.
                for (int i = 0; i < shown.Count; i += Math.Max(1, (shown.Count + 5) / 6))
                    g.DrawString(shown[i].Date.ToString("MM/dd"), this.Font, brush, plot.Left + i * xStep, plot.Bottom + 3);
                g.DrawString($"{row.Name} | {row.Pattern} | الأزرق: شموع النموذج | {row.DataState}", this.Font, brush, 12, 4);
                // hover can be stale after shown shrinks, so the index is bound-checked before
                // use.
                if (hover >= 0 && hover < shown.Count)
                {
                    var c = shown[hover];
                    using var hoverBrush = new SolidBrush(Color.LightSkyBlue);
                    float x = plot.Left + (hover + .5f) * xStep;
                    g.DrawLine(grid, x, plot.Top, x, plot.Bottom);
                    g.DrawString($"{c.Date:yyyy-MM-dd} | افتتاح {c.Open:0.00} | أعلى {c.High:0.00} | أدنى {c.Low:0.00} | إغلاق {c.Close:0.00} | حجم {c.Volume:N0}",
                        this.Font, hoverBrush, 12, 22);
                }
                } // using brush
            }
        }
        /// <summary>
        /// Dark palette shared by the panels, grid header and alternating rows.
        /// </summary>
        private static readonly Color ThemeBack = Color.FromArgb(16, 23, 34), ThemePanel = Color.FromArgb(25, 36, 49);
        private static readonly Color ThemeHeader = Color.FromArgb(39, 54, 72), ThemeAccent = Color.FromArgb(29, 103, 166);
        private static readonly Color ThemeGrid = Color.FromArgb(51, 65, 85), ThemeRow = Color.FromArgb(24, 34, 46), ThemeAltRow = Color.FromArgb(29, 41, 55);
        /// <summary>
        /// The grid's data source. Each ApplyFilters call replaces its DataSource with the newly
        /// filtered list, and ExportCsv reads that same list.
        /// </summary>
        private readonly BindingSource _bs = new BindingSource();
        /// <summary>
        /// Status-line suffix describing the last scan outcome; it survives filter changes.
        /// </summary>
        private string _scanMessage = "لم يجر الفحص بعد";
        /// <summary>
        /// Current sort property name and direction: Confidence descending by default, toggled by
        /// header clicks.
        /// </summary>
        private string _sortProp = "Confidence"; private ListSortDirection _sortDir = ListSortDirection.Descending;
        /// <summary>
        /// Full sorted scan result. Filters never remove items from it; they only build the bound
        /// view.
        /// </summary>
        private List<ResultRow> _rows = new List<ResultRow>();
        /// <summary>
        /// Candles from the last successful scan, keyed by symbol ignoring case, used to chart the
        /// selected row.
        /// </summary>
        private Dictionary<string, List<Candle>> _chartBars = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Newest session date across all loaded candles, or DateTime.MinValue when nothing loaded.
        /// Rows whose data date differs get a warning and are hidden by the latest-session filter.
        /// </summary>
        private DateTime _latestSession;
        private Timer _autoTimer; private NumericUpDown nudAutoSec; private CheckBox chkAutoRun; private Label lblAutoTick;
        /// <summary>
        /// _autoBusy stops a tick from starting a scan while its previous automatic scan runs.
        /// _remain is the countdown in seconds to the next one.
        /// </summary>
        private bool _autoBusy; private int _remain;
        private PatternCanvas _canvas; private Label _loading; private Timer _loadingTimer;
        private readonly Stopwatch _elapsed = new();
        /// <summary>
        /// Phase text shown with _elapsed in the loading label, which is refreshed every 250 ms
        /// while a scan runs.
        /// </summary>
        private string _phase = "";
        /// <summary>
        /// Set only after a scan has stored new rows; SafeScanAsync uses it to colour the final
        /// loading label.
        /// </summary>
        private bool _scanOk;
        private bool _isScanning;
        /// <summary>
        /// Set by CleanupResources. Async continuations and handlers check it before touching
        /// controls that may be disposed.
        /// </summary>
        private bool _disposed = false;

        public BullishPatternsForm()
        {
            // InitializeComponent sets scaling and the icon. BuildUI then replaces the title and
            // creates every control, since the control fields are assigned there.
            InitializeComponent();
            BuildUI();
        }

        private DataGridView dgv;
        /// <summary>
        /// These map one-to-one to Analyze's harami, cross, doji, engulf and rabbits flags.
        /// </summary>
        private CheckBox chkHarami, chkHaramiCross, chkDojiStar, chkEngulfing, chkTwoRabbits;
        private Button btnScan, btnExport;
        private NumericUpDown nudLookback;
        private Label lblStatus;
        private NumericUpDown nudRiskAmt;
        private CheckBox chkBuyActiveLast4;
        private CheckBox chkRecentPatterns; private NumericUpDown nudRecentSessions; private CheckBox chkQualityOnly;
        private TextBox txtSearch, txtDetails; private CheckBox chkNear, chkStoch, chkCurrent; private ComboBox cmbState;

        private void BuildUI()
        {
            this.Text = "مستكشف الشموع الذكي V2.0 — الفرص الصاعدة";
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.WindowState = FormWindowState.Maximized;
            this.Font = new Font("Tahoma", 10, FontStyle.Bold);
            this.MinimumSize = new Size(1000, 650);
            this.BackColor = ThemeBack;
            this.ForeColor = Color.FromArgb(235, 242, 250);

            Panel mainPanel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeBack, Padding = new Padding(12) };
            this.Controls.Add(mainPanel);

            // The top panel scrolls when the four option rows are wider than the window.
            Panel topPanel = new Panel { Dock = DockStyle.Top, Height = 232, Padding = new Padding(10, 8, 10, 8), BackColor = ThemePanel, AutoScroll = true };

            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoGenerateColumns = false,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = ThemeBack,
                BorderStyle = BorderStyle.None,
                GridColor = Color.FromArgb(52, 65, 80),
                RightToLeft = RightToLeft.Yes,
                ColumnHeadersVisible = true,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 48,
                RowTemplate = { Height = 30 },
                ScrollBars = ScrollBars.Both,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal
            };

            // Header clicks sort in code (columns use Programmatic sort mode). A right click
            // selects the row under the pointer so the context menu acts on it.
            dgv.ColumnHeaderMouseClick += Dgv_ColumnHeaderMouseClick;
            dgv.MouseClick += DgvStocks_MouseClick;
            mainPanel.Controls.Add(dgv);
            mainPanel.Controls.Add(topPanel);

            Label lblTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 72,
                Text = "مستكشف السوق  |  مستكشف الشموع الذكي",
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Tahoma", 17, FontStyle.Bold),
                ForeColor = Color.FromArgb(72, 219, 202),
                BackColor = ThemeBack
            };
            mainPanel.Controls.Add(lblTitle);

            // Pattern checkboxes are read only when a scan starts; changing them does not refilter
            // the current results.
            chkHaramiCross = new CheckBox { Text = "صليب هارامي الصاعد", Checked = true, AutoSize = true };
            chkDojiStar = new CheckBox { Text = "نجم الدوجي الصاعد", Checked = true, AutoSize = true };
            chkEngulfing = new CheckBox { Text = "الابتلاع الصاعد", Checked = true, AutoSize = true };
            chkHarami = new CheckBox { Text = "الهارامي الصاعد", Checked = true, AutoSize = true };
            chkTwoRabbits = new CheckBox { Text = "تعافٍ بشمعتين (مخصص)", Checked = false, AutoSize = true };

            // Number of sessions requested from the endpoint (40 to 300). Analyze skips symbols
            // with fewer than 25 bars.
            nudLookback = new NumericUpDown { Minimum = 40, Maximum = 300, Value = 90, Width = 70 };
            Label lblLb = new Label { Text = "جلسات الأرشيف:", AutoSize = true, Padding = new Padding(10, 6, 0, 0) };

            // Risk budget in currency units; position size is this amount divided by the per-share
            // risk.
            nudRiskAmt = new NumericUpDown { Minimum = 100, Maximum = 100000, DecimalPlaces = 0, Value = 1000, Width = 90 };
            Label lblRisk = new Label { Text = "ميزانية المخاطرة:", AutoSize = true, Padding = new Padding(10, 6, 0, 0) };

            chkAutoRun = new CheckBox { Text = "تشغيل تلقائي", Checked = false, AutoSize = true };

            nudAutoSec = new NumericUpDown { Minimum = 5, Maximum = 600, Value = 60, Width = 70 };
            Label lblSec = new Label { Text = "كل (ث):", AutoSize = true, Padding = new Padding(10, 6, 0, 0) };

            lblAutoTick = new Label { Text = "⏱️ جاهز", AutoSize = true, ForeColor = Color.SlateGray, Padding = new Padding(10, 6, 0, 0) };

            // Ticks once a second to count _remain down; the scan interval itself comes from
            // nudAutoSec.
            _autoTimer = new Timer { Interval = 1000, Enabled = false };
            _autoTimer.Tick += AutoTimer_Tick;

            // Checking the box restarts the countdown from the current interval; unchecking it
            // stops the timer.
            chkAutoRun.CheckedChanged += (_, __) => { if (chkAutoRun.Checked) StartAuto(); else StopAuto(); };

            btnScan = new Button { Text = "🔍 مسح الأنماط", Width = 100, Height = 32 };
            btnExport = new Button { Text = "⬇️ تصدير CSV", Width = 120, Height = 32 };
            lblStatus = new Label { AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(15, 6, 0, 0) };

            // Clicks go through SafeScanAsync, which returns at once while a scan is already
            // running.
            btnScan.Click += async (_, __) => await SafeScanAsync();
            btnExport.Click += (_, __) => ExportCsv();

            chkBuyActiveLast4 = new CheckBox { Text = "مؤكد خلال آخر 4 جلسات", AutoSize = true, Checked = false };
            // This filter and the ones below are local: each change calls ApplyFilters on the
            // existing rows without reloading data.
            chkBuyActiveLast4.CheckedChanged += (_, __) => ApplyFilters();
            chkRecentPatterns = new CheckBox { Text = "أنماط حديثة فقط", AutoSize = true, Checked = true };
            chkRecentPatterns.CheckedChanged += (_, __) => ApplyFilters();
            nudRecentSessions = new NumericUpDown { Minimum = 1, Maximum = 15, Value = 3, Width = 55 };
            nudRecentSessions.ValueChanged += (_, __) => ApplyFilters();
            Label lblRecent = new Label { Text="آخر جلسات:", AutoSize=true, Padding=new Padding(10,6,0,0) };
            chkQualityOnly = new CheckBox { Text="فرص قوية فقط (70+)", AutoSize=true, Checked=true };
            chkQualityOnly.CheckedChanged += (_, __) => ApplyFilters();
            txtSearch = new TextBox { Width = 185, PlaceholderText = "بحث بالرمز أو الاسم" };
            chkNear = new CheckBox { Text = "حول التفعيل ±1%", Checked = true, AutoSize = true };
            chkStoch = new CheckBox { Text = "استوكاستك إيجابي", Checked = false, AutoSize = true };
            chkCurrent = new CheckBox { Text = "أحدث جلسة فقط", Checked = true, AutoSize = true };
            cmbState = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
            // ApplyFilters matches these item texts literally, so renaming one here needs the same
            // change there.
            cmbState.Items.AddRange(new object[] { "كل الحالات", "مراقبة", "مؤكد", "تراجع عن التفعيل", "ملغي", "أهداف مرصودة" });
            cmbState.SelectedIndex = 0;
            txtSearch.TextChanged += (_, __) => ApplyFilters();
            foreach (var c in new CheckBox[] { chkNear, chkStoch, chkCurrent }) c.CheckedChanged += (_, __) => ApplyFilters();
            cmbState.SelectedIndexChanged += (_, __) => ApplyFilters();
            var help = new Button { Text="شرح الفحص", AutoSize=true };
            // Static help text. The confirmation and stop levels it describes come from
            // PatternDetector, while the targets, sizing limits, stochastic and volume rules
            // correspond to the code in this form.
            help.Click += (_, __) => MessageBox.Show(this, "الفحص من الأرشيف اليومي فقط. شمعة اليوم غير معتمدة للإغلاق.\nالتأكيد إغلاق جلسة لاحقة فوق أعلى النموذج + 0.1%. الوقف أسفل أدنى النموذج بهامش 0.2 من متوسط المدى الحقيقي. كسر الوقف بعد النموذج يلغي الإشارة ولو تعافى السعر لاحقا.\nالهدفان امتدادان حسابيان 1.5 و2.5 من المخاطرة الأصلية، وليسا مقاومتين مثبتتين. رصد الأهداف يبدأ بعد جلسة التأكيد؛ لا نفترض ترتيب أعلى وأدنى الشمعة.\nعند اجتماع وقف وهدف في جلسة واحدة نعتبرها ملغاة تحفظيا. الكمية تقديرية من الأكبر بين السعر والتفعيل، دون رسوم أو انزلاق، وتظهر فقط للإشارة المؤكدة القريبة ذات عائد/مخاطرة ≥ 1.2 ومسافة وقف ≤ 5.5%.\nالاستوكاستك البطيء 14،3،3: إيجابي عندما ك > د وك صاعد. حجم التداول مقارنة بمتوسط آخر 20 جلسة سابقة. النقاط تقييم فني وليست احتمال نجاح. نموذج التعافي بشمعتين قاعدة مخصصة وليست اسما قياسيا.\nالأزرار العلوية للأنماط وعدد الجلسات تطبق عند المسح. البحث وبقية الفلاتر محلية. انخفاض النتائج لا يعني وجود عطل. لا يوجد اختبار تاريخي يثبت تفوق هذه القواعد.", "شرح مستكشف الشموع", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Row 0 holds pattern types, row 1 age and quality filters, row 2 scan settings and
            // buttons, and row 3 search and status filters. The all-columns checkbox is appended
            // to row 3 later.
            var optionsFlow = CreateOptionsRow(chkHaramiCross, chkDojiStar, chkEngulfing, chkHarami, chkTwoRabbits);
            var patternFlow = CreateOptionsRow(chkBuyActiveLast4, chkRecentPatterns, lblRecent, nudRecentSessions, chkQualityOnly);
            var tuningFlow = CreateOptionsRow(lblLb, nudLookback, lblRisk, nudRiskAmt, chkAutoRun, lblSec, nudAutoSec, btnScan, btnExport);
            var filtersFlow = CreateOptionsRow(txtSearch, cmbState, chkNear, chkStoch, chkCurrent, help);
            TableLayoutPanel topOptions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = ThemePanel, Margin = Padding.Empty, Padding=Padding.Empty };
            topOptions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i=0;i<4;i++) topOptions.RowStyles.Add(new RowStyle(SizeType.Percent,25));
            topOptions.Controls.Add(optionsFlow,0,0);
            topOptions.Controls.Add(patternFlow,0,1);
            topOptions.Controls.Add(tuningFlow,0,2);
            topOptions.Controls.Add(filtersFlow,0,3);
            topPanel.Controls.Add(topOptions);

            // Three quarters of the bar show scan status and one quarter the auto-run countdown.
            TableLayoutPanel statusBar = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 44, ColumnCount = 2, RowCount = 1, BackColor = Color.FromArgb(31, 44, 60), Padding = new Padding(8,0,8,0) };
            statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,75));
            statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));
            foreach (var statusLabel in new[]{lblStatus,lblAutoTick})
            {
                statusLabel.AutoSize=false; statusLabel.Dock=DockStyle.Fill;
                statusLabel.TextAlign=ContentAlignment.MiddleLeft; statusLabel.Padding=Padding.Empty;
                statusLabel.ForeColor=Color.FromArgb(72,219,202);
            }
            lblStatus.Text="جاهز لفحص النماذج الصاعدة";
            statusBar.Controls.Add(lblStatus,0,0); statusBar.Controls.Add(lblAutoTick,1,0);
            mainPanel.Controls.Add(statusBar);

            txtDetails = new TextBox { Dock = DockStyle.Bottom, Height = 100, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = ThemeHeader, ForeColor = Color.FromArgb(235,242,250), BorderStyle = BorderStyle.None };
            mainPanel.Controls.Add(txtDetails);
            // Final layout is one column of seven rows: title 46 px, options 232, loading label
            // 34, grid 43% of the rest, chart 57%, details 82, status bar 44.
            var chartLayout = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=7, Margin=Padding.Empty };
            chartLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            chartLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,46));
            chartLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,232));
            chartLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,34));
            chartLayout.RowStyles.Add(new RowStyle(SizeType.Percent,43));
            chartLayout.RowStyles.Add(new RowStyle(SizeType.Percent,57));
            chartLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,82));
            chartLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,44));
            _canvas = new PatternCanvas { Dock=DockStyle.Fill };
            _loading = new Label { Text="جاهز", ForeColor=Color.LightSkyBlue, BackColor=ThemeHeader, TextAlign=ContentAlignment.MiddleCenter };
            _loadingTimer = new Timer { Interval = 250 };
            _loadingTimer.Tick += (_, __) => { if (!_disposed) _loading.Text = $"{_phase} | {_elapsed.Elapsed:mm\\:ss}"; };
            // Adding a control to chartLayout moves it out of mainPanel, which replaces the
            // docking set earlier. Each control goes into row Controls.Count, so the array order
            // decides the row.
            foreach (var item in new Control[] { lblTitle, topPanel, _loading, dgv, _canvas, txtDetails, statusBar })
            {
             item.Dock = DockStyle.Fill; item.Margin=Padding.Empty;
             chartLayout.Controls.Add(item,0,chartLayout.Controls.Count);
            }
            mainPanel.Controls.Add(chartLayout);
            dgv.MultiSelect = false;
            // Selection drives the detail text and chart, and a risk-budget change recomputes
            // sizes for all rows.
            dgv.SelectionChanged += (_, __) => UpdateDetails();
            nudRiskAmt.ValueChanged += (_, __) => RecalculateSizes();

            dgv.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleCenter,
                BackColor = ThemeHeader, ForeColor = Color.FromArgb(235,242,250),
                SelectionBackColor = ThemeHeader, SelectionForeColor = Color.FromArgb(235,242,250),
                Font = new Font("Tahoma", 10.5F, FontStyle.Bold), WrapMode = DataGridViewTriState.True
            };
            dgv.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = ThemeRow, ForeColor = Color.FromArgb(235,242,250),
                Font = new Font("Tahoma", 10.5F, FontStyle.Bold),
                SelectionBackColor = Color.FromArgb(48, 76, 108), SelectionForeColor = Color.White,
                Alignment = DataGridViewContentAlignment.MiddleRight, Padding = new Padding(5,2,5,2)
            };
            dgv.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = ThemeAltRow, ForeColor = Color.FromArgb(235,242,250),
                Font = new Font("Tahoma", 10.5F, FontStyle.Bold),
                SelectionBackColor = Color.FromArgb(48, 76, 108), SelectionForeColor = Color.White
            };

            // Columns are built by hand with Name equal to the property name. The compact set, the
            // right-click handler ("Symbol") and the tooltip code ("Confidence") look columns up
            // by that name.
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            AddTextCol("الرمز", "Symbol", 90);
            AddTextCol("الاسم", "Name", 220);
            AddTextCol("الإشارة", "LastSignal", 110);
            AddTextCol("النمط", "Pattern", 170);
            AddTextCol("حالة الفرصة", "OpportunityStatus", 120);
            AddTextCol("التقييم الفني", "Confidence", 90, "N0");
            AddTextCol("منطقة الدخول", "EntryZone", 145);
            AddTextCol("آخر إغلاق", "LastClose", 90, "N2");
            // P2 shows fractions as percents, e.g. a DistancePct of 0.0123 displays as 1.23%.
            AddTextCol("بعد السعر٪", "DistancePct", 90, "P2");
            AddTextCol("سبب الترشيح", "RecommendationReason", 260);
            AddTextCol("تحذير", "Warning", 230);
            AddTextCol("عمر النمط", "PatternAgeSessions", 80, "N0");
            AddTextCol("جلسة التأكيد", "EntryDate", 115, "yyyy-MM-dd");
            AddTextCol("تفعيل نظري", "BoughtAt", 85, "N2");
            AddTextCol("الإغلاق السابق", "PrevClose", 85, "N2");
            AddTextCol("التغير اليومي٪", "GainPct", 80, "P2");
            AddTextCol("مستوى التأكيد", "ConfirmLevel", 110, "N2");
            AddTextCol("وقف الخسارة", "StopLoss", 95, "N2");
            AddTextCol("الهدف الأول", "Target1", 100, "N2");
            AddTextCol("الهدف الثاني", "Target2", 100, "N2");
            AddTextCol("عائد/مخاطرة (سوق)", "RrMarket", 120, "N2");
            AddTextCol("كمية تقديرية", "PositionSize", 100, "N0");
            AddCheckCol("رُصد هدف", "HitTarget", 85);
            AddTextCol("جلسة البيانات", "DataDate", 115, "yyyy-MM-dd");
            AddTextCol("حالة البيانات", "DataState", 175);
            AddTextCol("جلسة النموذج", "PatternDate", 115, "yyyy-MM-dd");
            AddTextCol("الاستوكاستك ك", "StochK", 110, "N1");
            AddTextCol("الاستوكاستك د", "StochD", 110, "N1");
            AddTextCol("حالة الاستوكاستك", "StochState", 150);
            AddTextCol("مضاعف الحجم", "VolumeRatio", 110, "N2");
            AddTextCol("مسافة الوقف٪", "StopPct", 110, "P2");
            AddTextCol("قيمة تقديرية", "EstimatedValue", 120, "N2");
            // Styles cells by the bound row's StatusCode; rows whose bound item is not a ResultRow
            // keep default styling.
            dgv.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0 || e.RowIndex >= dgv.Rows.Count) return;
                if (dgv.Rows[e.RowIndex].DataBoundItem is not ResultRow row) return;
                string columnName = dgv.Columns[e.ColumnIndex].DataPropertyName;
                if (columnName == nameof(ResultRow.LastSignal))
                {
                    e.CellStyle.Font = dgv.DefaultCellStyle.Font;
                    if (row.StatusCode == "BUY") e.CellStyle.ForeColor = Color.LightGreen;
                    else if (row.StatusCode == "TARGET1" || row.StatusCode == "TARGET2") e.CellStyle.ForeColor = Color.LightSkyBlue;
                    else if (row.StatusCode == "LATE") e.CellStyle.ForeColor = Color.FromArgb(245, 195, 85);
                    else if (row.StatusCode == "SETUP") e.CellStyle.ForeColor = Color.FromArgb(245, 195, 85);
                    else if (row.StatusCode == "VOID") e.CellStyle.ForeColor = Color.Salmon;
                }
                if (columnName == nameof(ResultRow.OpportunityStatus))
                {
                    e.CellStyle.Font = dgv.DefaultCellStyle.Font;
                    e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    if (row.StatusCode == "BUY") { e.CellStyle.BackColor = Color.FromArgb(25,73,52); e.CellStyle.ForeColor = Color.FromArgb(150,245,170); }
                    else if (row.StatusCode == "TARGET1" || row.StatusCode == "TARGET2") { e.CellStyle.BackColor = Color.FromArgb(30,61,93); e.CellStyle.ForeColor = Color.FromArgb(150,210,255); }
                    else if (row.StatusCode == "SETUP") { e.CellStyle.BackColor = Color.FromArgb(72,57,25); e.CellStyle.ForeColor = Color.FromArgb(255,215,120); }
                    else { e.CellStyle.BackColor = Color.FromArgb(80,39,45); e.CellStyle.ForeColor = Color.FromArgb(255,166,166); }
                }
                if (columnName == nameof(ResultRow.Confidence))
                {
                    e.CellStyle.Font = dgv.DefaultCellStyle.Font;
                    e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    e.CellStyle.ForeColor = Color.White;
                    // Confidence bands are 80+ green, 70–79 blue, 55–69 amber and below 55 red; 70
                    // is also the quality-filter cutoff.
                    e.CellStyle.BackColor = row.Confidence >= 80 ? Color.FromArgb(22,163,74) :
                        row.Confidence >= 70 ? Color.FromArgb(37,99,235) :
                        row.Confidence >= 55 ? Color.FromArgb(217,119,6) : Color.FromArgb(220,38,38);
                }
                if (columnName == nameof(ResultRow.GainPct) && e.Value is double gain)
                {
                    e.CellStyle.ForeColor = gain >= 0 ? Color.LightGreen : Color.Salmon;
                    e.CellStyle.Font = dgv.DefaultCellStyle.Font;
                }
                if (columnName == nameof(ResultRow.Warning) && (row.StatusCode == "VOID" || row.StatusCode == "LATE"))
                {
                    e.CellStyle.ForeColor = Color.FromArgb(255, 145, 145);
                    e.CellStyle.Font = dgv.DefaultCellStyle.Font;
                }
            };
            // After each rebind, unfreezes symbol and name and puts a score tooltip on every
            // Confidence cell.
            dgv.DataBindingComplete += (s, e) =>
            {
                if (dgv.Columns.Contains("Symbol")) dgv.Columns["Symbol"].Frozen = false;
                if (dgv.Columns.Contains("Name")) dgv.Columns["Name"].Frozen = false;
                foreach (DataGridViewRow viewRow in dgv.Rows)
                    if (viewRow.DataBoundItem is ResultRow item)
                        viewRow.Cells["Confidence"].ToolTipText = $"درجة جودة الفرصة: {item.Confidence}/100";
            };

            // Compact mode shows only these eleven of the 32 columns; the all-columns checkbox
            // shows every column.
            var compact = new HashSet<string> { "Symbol", "Name", "Pattern", "OpportunityStatus", "Confidence",
             "LastClose", "ConfirmLevel", "StopLoss", "Target1", "Target2", "PatternAgeSessions" };
            var allColumns = new CheckBox { Text = "كل الأعمدة", AutoSize = true, ForeColor = Color.WhiteSmoke };
            ((FlowLayoutPanel)topOptions.GetControlFromPosition(0,3)).Controls.Add(allColumns);
            // All-columns mode keeps fixed widths with horizontal scrolling. Compact mode fills
            // the grid by FillWeight, giving name, pattern and status 160 against 80 for the rest.
            // Minimum widths are 125 px for name and pattern and 65 px for the others.
            void ApplyColumnMode()
            {
                foreach (DataGridViewColumn column in dgv.Columns) column.Visible = allColumns.Checked || compact.Contains(column.Name);
                dgv.AutoSizeColumnsMode = allColumns.Checked ? DataGridViewAutoSizeColumnsMode.None : DataGridViewAutoSizeColumnsMode.Fill;
                foreach (DataGridViewColumn column in dgv.Columns)
                {
                    column.MinimumWidth = column.Name == "Pattern" || column.Name == "Name" ? 125 : 65;
                    column.FillWeight = column.Name == "Pattern" || column.Name == "Name" || column.Name == "OpportunityStatus" ? 160 : 80;
                }
            }
            dgv.DataBindingComplete += (_, __) => { dgv.Columns["Symbol"].Frozen = false; dgv.Columns["Name"].Frozen = false; };
            allColumns.CheckedChanged += (_, __) => ApplyColumnMode();
            ApplyColumnMode();

            // The grid is bound only after all columns exist.
            dgv.DataSource = _bs;
             InitializeContextMenu();
            // Disposing the form stops both timers, cancels a running scan and disposes the
            // binding source and grid.
            this.Disposed += (s, e) =>
            {
                CleanupResources();
            };
        }

        /// <summary>
        /// Wraps the given controls in a non-wrapping, scrollable right-to-left row and applies the
        /// top-panel styling to them.
        /// </summary>
        private FlowLayoutPanel CreateOptionsRow(params Control[] controls)
        {
            FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, RightToLeft = RightToLeft.Yes, WrapContents=false, AutoScroll=true, BackColor=ThemePanel, Margin=Padding.Empty };
            flow.Controls.AddRange(controls);
            ApplyTopControlsTheme(flow);
            return flow;
        }
        private void ApplyTopControlsTheme(FlowLayoutPanel flow)
        {
            foreach (Control ctrl in flow.Controls)
            {
                ctrl.Margin = new Padding(6,5,6,5);
                // The scan button gets the accent colour and any other button green; all buttons
                // size to their text.
                if (ctrl is Button btn) { btn.FlatStyle=FlatStyle.Flat; btn.FlatAppearance.BorderSize=0; btn.Cursor=Cursors.Hand; btn.Font=new Font("Tahoma",9,FontStyle.Bold); btn.ForeColor=Color.White; btn.BackColor = btn == btnScan ? ThemeAccent : Color.FromArgb(25,120,96); btn.Height=36; btn.AutoSize=true; btn.Padding=new Padding(10,0,10,0); }
                else if (ctrl is CheckBox chk) { chk.ForeColor=Color.FromArgb(220,230,240); chk.BackColor=Color.Transparent; chk.Padding=new Padding(3); }
                else if (ctrl is Label lbl) { lbl.ForeColor=lbl==lblAutoTick?Color.FromArgb(29,103,166):Color.FromArgb(220,230,240); lbl.BackColor=Color.Transparent; }
                else if (ctrl is NumericUpDown num) { num.BackColor=Color.FromArgb(25,36,49); num.ForeColor=Color.FromArgb(235,242,250); num.BorderStyle=BorderStyle.FixedSingle; num.TextAlign=HorizontalAlignment.Center; }
            }
            lblStatus.Font=new Font("Tahoma",9,FontStyle.Bold); lblStatus.ForeColor=Color.FromArgb(72,219,202);
        }
/// <summary>
/// Grid context menu: open the analysis window for the selected symbol, or copy that symbol (an
/// empty string if it is null).
/// </summary>
private void InitializeContextMenu()
{
ContextMenuStrip contextMenu = new ContextMenuStrip();

ToolStripMenuItem analyzeItem = new ToolStripMenuItem("🔢 فتح المحلل الرقمي", null, OpenStockVisualAnalysisForm);

ToolStripMenuItem copyItem = new ToolStripMenuItem("📋 نسخ الرمز", null,
(_, __) =>
{
if (dgv.SelectedRows.Count > 0 && dgv.SelectedRows[0].DataBoundItem is ResultRow row)
Clipboard.SetText(row.Symbol ?? string.Empty);
});

contextMenu.Items.Add(analyzeItem);
contextMenu.Items.Add(copyItem);
dgv.ContextMenuStrip = contextMenu;
}
/// <summary>
/// A right click on a data row selects only that row and makes its symbol cell current. Clicks on
/// headers or empty space have RowIndex -1 and leave the selection unchanged.
/// </summary>
private void DgvStocks_MouseClick(object sender, MouseEventArgs e)
{
if (e.Button == MouseButtons.Right)
{
DataGridView.HitTestInfo hit = dgv.HitTest(e.X, e.Y);
if (hit.RowIndex >= 0)
{
dgv.ClearSelection();
dgv.Rows[hit.RowIndex].Selected = true;
dgv.CurrentCell = dgv.Rows[hit.RowIndex].Cells["Symbol"];
}
}
}
/// <summary>
/// Opens a non-modal analysis window for the selected row's symbol and reports construction errors
/// in a message box. An empty symbol does nothing.
/// </summary>
private void OpenStockVisualAnalysisForm(object sender, EventArgs e)
{
if (dgv.SelectedRows.Count == 0)
{
MessageBox.Show("يرجى تحديد سهم أولاً.");
return;
}

DataGridViewRow selectedRow = dgv.SelectedRows[0];

if (selectedRow.DataBoundItem is ResultRow row)
{
string symbol = row.Symbol;
if (!string.IsNullOrEmpty(symbol))
{
try
{
StockVisualAnalysisForm analysisForm = new StockVisualAnalysisForm(symbol);
analysisForm.Show();
}
catch (Exception ex)
{
MessageBox.Show("تعذر فتح المحلل: " + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
}
}
}
else
{
MessageBox.Show("تعذر قراءة بيانات السهم المحدد.", "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
}
}
        /// <summary>
        /// Builds the bound view from _rows while keeping the current symbol and scroll position. A
        /// non-empty search overrides everything else: the checkbox filters and the state combo are
        /// ignored, and only case-insensitive symbol or name matches are shown.
        /// </summary>
        private void ApplyFilters()
        {
            if (_disposed || _rows == null || dgv == null) return;
            string preservedSymbol = (dgv.CurrentRow?.DataBoundItem as ResultRow)?.Symbol;
            int preservedScrollTop = dgv.FirstDisplayedScrollingRowIndex;
            IEnumerable<ResultRow> view = _rows;
            string q = txtSearch?.Text.Trim() ?? "";
            if (q.Length == 0)
            {
                // Keeps rows confirmed fewer than 4 sessions ago. EntryAgeSessions counts bars
                // after the entry date, so 0 means confirmed on the latest bar.
                if (chkBuyActiveLast4?.Checked ?? false) view = view.Where(r => r.StatusCode == "BUY" && r.EntryDate.HasValue && r.EntryAgeSessions < 4);
                // Keeps patterns at most N sessions old; age 0 means the pattern ends on the
                // latest bar.
                if (chkRecentPatterns?.Checked ?? false) view = view.Where(r => r.PatternAgeSessions <= (int)(nudRecentSessions?.Value ?? 3));
                if (chkQualityOnly?.Checked ?? false) view = view.Where(r => r.Confidence >= 70 && r.StatusCode != "VOID" && r.StatusCode != "LATE");
                // Keeps rows whose last close is within ±1% of the confirmation level. Against
                // 10.00, closes of 9.95 and 10.10 pass and 10.15 does not.
                if (chkNear?.Checked ?? false) view = view.Where(r => Math.Abs(r.DistancePct) <= .01);
                if (chkStoch?.Checked ?? false) view = view.Where(r => r.StochPositive);
                // Hides symbols whose last bar is older than the newest date in the whole load.
                if (chkCurrent?.Checked ?? false) view = view.Where(r => r.DataDate.Date == _latestSession.Date);
            }
            if (q.Length > 0) view = view.Where(r => r.Symbol.Contains(q, StringComparison.OrdinalIgnoreCase) || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase));
            // Maps the combo text to status codes. The watch item covers both SETUP and FORMING.
            // The targets item tests HitTarget, which can also be true on a VOID row that reached
            // a target before the stop.
            string st = q.Length == 0 ? (cmbState?.SelectedItem?.ToString() ?? "كل الحالات") : "كل الحالات";
            if (st == "مراقبة") view = view.Where(r => r.StatusCode == "SETUP" || r.StatusCode == "FORMING");
            if (st == "مؤكد") view = view.Where(r => r.StatusCode == "BUY");
            if (st == "تراجع عن التفعيل") view = view.Where(r => r.StatusCode == "PULLBACK");
            if (st == "ملغي") view = view.Where(r => r.StatusCode == "VOID");
            if (st == "أهداف مرصودة") view = view.Where(r => r.HitTarget);
            // The view is materialised once so the count and the binding see the same list.
            var filtered = view.ToList();
            dgv.DataSource = null; _bs.DataSource = filtered; dgv.DataSource = _bs; // في Mono لا تُربط الأعمدة إلا عند تعيين مصدر الجدول، والجدول المربوط يتعطل بنقل خليته الحالية إلى ما بعد قائمة أقصر
            // Position is restored after rebinding because the new list may place the symbol at
            // another index or omit it.
            RestoreGridPosition(preservedSymbol, preservedScrollTop);
            lblStatus.Text = $"المعروض {filtered.Count} / {_rows.Count} نمط | {_scanMessage}";
            UpdateDetails();
        }
        /// <summary>
        /// Shows the current row in the detail box and the chart. With no current row, it clears
        /// the chart and shows a hint about filters. A symbol missing from _chartBars passes null,
        /// which the canvas turns into an empty list.
        /// </summary>
        private void UpdateDetails()
        {
            if (txtDetails == null || _disposed) return;
            if ((dgv.CurrentRow?.DataBoundItem as ResultRow) is not { } row)
            { _canvas?.SetData(null,null); txtDetails.Text = "لا توجد نتيجة محددة. جرّب إلغاء بعض الفلاتر لعرض الأنماط الأخرى."; return; }
            _chartBars.TryGetValue(row.Symbol, out var rowBars);
            _canvas?.SetData(row, rowBars);
            txtDetails.Text = $"{row.Symbol} — {row.Name} | {row.Pattern} | {row.LastSignal} | {row.DataState} ({row.DataDate:yyyy-MM-dd})\r\n" +
                              $"التفعيل {row.ConfirmLevel:N2} | الوقف {row.StopLoss:N2} | الهدفان الحسابيان {row.Target1:N2} / {row.Target2:N2} | العائد/المخاطرة {row.RrMarket:N2}\r\n" +
                              row.RecommendationReason + "\r\n" + row.Warning;
        }

        /// <summary>
        /// Recomputes every row, filtered out or not, then rebinds. Entry is the higher of last
        /// close and confirmation. Example: budget 1000, last 10.05, confirmation 10.00, stop 9.50
        /// give risk 0.55, size floor(1000/0.55) = 1818 and value 1818 × 10.05 = 18270.90. Only BUY
        /// rows with reward/risk of at least 1.2 and a stop distance of at most 5.5% get a size;
        /// all others get 0.
        /// </summary>
        private void RecalculateSizes()
        {
            foreach (var row in _rows)
            {
                double entry = Math.Max(row.LastClose, row.ConfirmLevel);
                double risk = entry - row.StopLoss;
                // Math.Min keeps a tiny risk from overflowing the int cast.
                row.PositionSize = row.StatusCode == "BUY" && row.RrMarket >= 1.2
                 && row.StopPct <= .055 && risk > 0
                    ? (int)Math.Min(int.MaxValue, Math.Floor((double)nudRiskAmt.Value / risk))
                    : 0;
                row.EstimatedValue = row.PositionSize * entry;
            }
            ApplyFilters();
        }

        /// <summary>
        /// Adds a text column with programmatic sorting. The format applies only to display; CSV
        /// export writes the raw values.
        /// </summary>
        private void AddTextCol(string header, string prop, int width, string format = null)
        {
            var col = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                DataPropertyName = prop,
                Name = prop,
                Width = width,
                SortMode = DataGridViewColumnSortMode.Programmatic,
                DefaultCellStyle = new DataGridViewCellStyle { Format = format ?? "", Alignment = DataGridViewContentAlignment.MiddleRight }
            };
            col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            col.HeaderCell.Style.Font = dgv.ColumnHeadersDefaultCellStyle.Font;
            dgv.Columns.Add(col);
        }

        private void AddCheckCol(string header, string prop, int width)
        {
            var col = new DataGridViewCheckBoxColumn { HeaderText = header, DataPropertyName = prop, Name = prop, Width = width, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Programmatic };
            dgv.Columns.Add(col);
        }

        /// <summary>
        /// The countdown starts from the current interval, and each tick decrements it.
        /// </summary>
        private void StartAuto()
        {
            _remain = (int)nudAutoSec.Value;
            lblAutoTick.Text = $"⏱️ التالي بعد: {_remain}s";
            _autoTimer.Start();
        }
        private void StopAuto()
        {
            _autoTimer.Stop();
            lblAutoTick.Text = "⏱️ متوقف";
        }
        /// <summary>
        /// Counts down one second per tick and, at zero, resets the countdown before scanning. With
        /// 60 seconds, the scan starts on the 60th tick after StartAuto. If the previous automatic
        /// scan is still running, the tick is skipped but the countdown has already restarted. A
        /// manual scan in progress makes SafeScanAsync return at once.
        /// </summary>
        private async void AutoTimer_Tick(object sender, EventArgs e)
        {
            if (_remain > 0) { _remain--; lblAutoTick.Text = $"⏱️ التالي بعد: {_remain}s"; if (_remain > 0) return; }
            _remain = (int)nudAutoSec.Value;
            lblAutoTick.Text = "⏱️ يعمل الآن...";
            if (_autoBusy) return;
            _autoBusy = true;
            try { await SafeScanAsync(); if (!_disposed) lblAutoTick.Text = $"⏱️ التالي بعد: {_remain}s"; }
            catch (Exception ex) { lblAutoTick.Text = "⏱️ فشل التشغيل"; MessageBox.Show(ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { _autoBusy = false; }
        }

        /// <summary>
        /// Runs once, from the Disposed event; the flag makes later calls return immediately.
        /// Cancelling _cts stops a running scan at its next token check, and the scan code checks
        /// _disposed before touching controls.
        /// </summary>
        private void CleanupResources()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
             _loadingTimer?.Stop();
             _loadingTimer?.Dispose();
                _autoTimer?.Stop();
                _autoTimer?.Dispose();
                _autoTimer = null;
                _cts?.Cancel();
                _bs?.Dispose();
                dgv?.Dispose();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Cleanup error: " + ex.Message);
            }
            finally
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// Refuses to run when disposed or already scanning. It starts the elapsed-time display,
        /// runs ScanAsync, then shows success or failure with the elapsed time. _scanOk starts
        /// false, so any early return shows failure.
        /// </summary>
        private async Task SafeScanAsync()
        {
            if (_disposed || _isScanning) return;
            _isScanning = true;
            _scanOk = false;
            _phase = "تحميل الشموع من API";
            _elapsed.Restart();
            _loadingTimer.Start();
            _loading.Text = _phase;
            try { await ScanAsync(); }
            finally
            {
                _isScanning = false;
                _elapsed.Stop();
                if (!_disposed)
                {
                    _loadingTimer.Stop();
                    _loading.ForeColor = _scanOk ? Color.LightGreen : Color.Salmon;
                    _loading.Text = $"{(_scanOk ? "انتهى الفحص" : "لم يكتمل الفحص")} | {_elapsed.Elapsed:mm\\:ss}";
                }
            }
        }
        /// <summary>
        /// Runs entirely on the UI thread except for Analyze. Pattern choices and lookback are
        /// locked and read before the first await, so the analysis uses one consistent set, and the
        /// current selection and scroll are captured for restoring. On any failure, _rows and
        /// _chartBars keep the previous results.
        /// </summary>
        private async Task ScanAsync()
        {
            btnScan.Enabled = false;
            foreach (var c in new Control[] { chkHarami, chkHaramiCross, chkDojiStar, chkEngulfing, chkTwoRabbits, nudLookback })
                c.Enabled = false;
            
            bool harami = chkHarami.Checked;
            bool cross = chkHaramiCross.Checked;
            bool doji = chkDojiStar.Checked;
            bool engulf = chkEngulfing.Checked;
            bool rabbits = chkTwoRabbits.Checked;
            
            string selectedSymbol = (dgv.SelectedRows.Count > 0 && dgv.SelectedRows[0].DataBoundItem is ResultRow r) ? r.Symbol : null;
            int firstVisibleRow = dgv.FirstDisplayedScrollingRowIndex;

            // Any earlier token source is cancelled before it is replaced.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            
            lblStatus.Text = "جاري التحميل من قاعدة البيانات...";
            
            try
            {
                var candlesBySymbol = await LoadCandlesAsync((int)nudLookback.Value, _cts.Token);
                if (_disposed) return;
                // Newest date across every symbol; DefaultIfEmpty turns an empty load into
                // DateTime.MinValue instead of throwing. It is set before Analyze because Analyze
                // reads it to label stale data.
                _latestSession = candlesBySymbol.Values.SelectMany(x => x).Select(x => x.Date).DefaultIfEmpty(DateTime.MinValue).Max();
                _phase = "تحليل النماذج";
                lblStatus.Text = "جاري التحليل واكتشاف الأنماط...";
                var token = _cts.Token;
                // Detection and scoring run on the thread pool. The token cancels both the task
                // start and the per-symbol loop.
                var rows = await Task.Run(() => Analyze(candlesBySymbol, harami, cross, doji, engulf, rabbits, token), token);
                if (_disposed) return;
                // The update time uses UTC plus three hours, the same clock Analyze uses for
                // "today".
                _scanMessage = _latestSession == DateTime.MinValue ? "لا توجد شموع صالحة" : $"أرشيف {_latestSession:yyyy-MM-dd} | تحديث {DateTime.UtcNow.AddHours(3):HH:mm:ss}";

                // Results replace the old ones only after analysis succeeds. The order is: sort so
                // the ordered list is bound, compute sizes, filter, then restore the selection.
                _chartBars = candlesBySymbol;
                _rows = rows ?? new();
                ApplySort(null, null);
                RecalculateSizes();
                ApplyFilters();
                RestoreGridPosition(selectedSymbol, firstVisibleRow);
                _scanOk = true;
            }
            catch (OperationCanceledException)
            {
                if (!_disposed) lblStatus.Text = "تم إلغاء العملية";
            }
            catch (HttpRequestException apiEx)
            {
                if (_disposed) return;
                _scanMessage = "فشل التحديث؛ النتائج السابقة لم تُحدّث";
                MessageBox.Show("تعذر تحميل البيانات عبر API: " + apiEx.Message,
                  "خطأ الاتصال", MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "تعذر الاتصال بخدمة البيانات";
            }
            catch (Exception ex)
            {
                if (_disposed) return;
                _scanMessage = "فشل التحديث؛ النتائج السابقة لم تُحدّث";
                MessageBox.Show("خطأ غير متوقع: " + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "فشل المسح.";
            }
            finally
            {
                // The token source is disposed at the end of every scan, and controls are
                // re-enabled unless the form is gone.
                _cts?.Dispose();
                _cts = null;
                if (!_disposed)
                {
                    btnScan.Enabled = true;
                    foreach (var c in new Control[] { chkHarami, chkHaramiCross, chkDojiStar, chkEngulfing, chkTwoRabbits, nudLookback })
                        c.Enabled = true;
                }
            }
        }
        /// <summary>
        /// Selects the first row whose symbol matches ignoring case and makes its first visible
        /// cell current, since a hidden column's cell cannot be current. Scroll restore is skipped
        /// for indexes past the new row count, and any exception from setting it is swallowed.
        /// </summary>
        private void RestoreGridPosition(string symbol, int firstVisibleRow)
        {
            if (!string.IsNullOrWhiteSpace(symbol))
                foreach (DataGridViewRow row in dgv.Rows)
                    if (row.DataBoundItem is ResultRow item && string.Equals(item.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                    { row.Selected = true; dgv.CurrentCell = row.Cells.Cast<DataGridViewCell>().FirstOrDefault(c => c.Visible); break; }
            if (firstVisibleRow >= 0 && firstVisibleRow < dgv.Rows.Count)
            {
                try { dgv.FirstDisplayedScrollingRowIndex = firstVisibleRow; } catch { }
            }
        }
        /// <summary>
        /// Reads one flat table of bars and groups rows by symbol, ignoring case, in reader order.
        /// Columns by ordinal: 0 symbol, 1 name (null falls back to the symbol), 2 date, 3–6 the
        /// four prices passed to the Candle constructor, 7 volume. Analyze treats the last candle
        /// in each list as the newest, so each symbol's rows need to arrive in ascending date
        /// order.
        /// </summary>
        private async Task<Dictionary<string, List<Candle>>> LoadCandlesAsync(int lookbackDays, CancellationToken ct)
        {
            var map = new Dictionary<string, List<Candle>>(StringComparer.OrdinalIgnoreCase);
            using var table = await Services.MarketDataApi.ReadTableAsync($"api/bullish-patterns/bars?lookback={lookbackDays}", ct).ConfigureAwait(false);
            using var rd = table.CreateDataReader();
            while (await rd.ReadAsync(ct).ConfigureAwait(false))
            {
                // Checks for cancellation on every row, not just at each await.
                ct.ThrowIfCancellationRequested();
                string symbol = rd.GetString(0);
                if (!map.TryGetValue(symbol, out var list)) map[symbol] = list = new();
                list.Add(new Candle(rd.GetDateTime(2), rd.GetDouble(3), rd.GetDouble(4), rd.GetDouble(5), rd.GetDouble(6)) { Name = rd.IsDBNull(1) ? symbol : rd.GetString(1), Volume = rd.GetDouble(7) });
            }
            return map;
        }

        /// <summary>
        /// Turns each symbol's candles into at most one row. A symbol is skipped with fewer than 25
        /// bars, no detection, a non-positive or non-finite risk, or a non-positive stop. "Today"
        /// is UTC plus three hours, so a last bar dated today counts as an unfinished session.
        /// </summary>
        private List<ResultRow> Analyze(Dictionary<string, List<Candle>> data, bool harami, bool cross, bool doji,
            bool engulf, bool rabbits, CancellationToken token)
        {
            var rows = new List<ResultRow>();

            DateTime today = DateTime.UtcNow.AddHours(3).Date;

            foreach (var (sym, bars) in data)
            {
                token.ThrowIfCancellationRequested();
                if (bars.Count < 25) continue;
                var det = new PatternDetector(bars);
                var res = det.Detect(harami, cross, doji, engulf, rabbits);
                if (res is null) continue;

                Candle lastBar = bars[^1];
                Candle prevBar = bars[^2];

                double last = lastBar.Close;
                double prev = prevBar.Close;
                // ATR uses only bars up to and including the pattern bar, so it reflects
                // volatility at the pattern rather than after it.
                double atr = CalculateAtr(bars.Take(res.PatternIndex + 1).ToList(), 14);
                // Original risk is confirmation minus stop; both targets scale from it.
                double risk = res.ConfirmAbove - res.StopLoss;
                if (risk <= 0 || !NumEx.IsFinite(risk) || res.StopLoss <= 0) continue;

                // أهداف حسابية من نفس مقياس المخاطرة الأصلية؛ لا تُدّعى مقاومات مثبتة.
                double target1 = res.ConfirmAbove + risk * 1.5, target2 = res.ConfirmAbove + risk * 2.5;
                bool stoppedOut = false, target1Hit = false, target2Hit = false, sameBarStopTarget = false;
                // Walks the bars after the pattern in order. The first bar whose low reaches the
                // stop voids the setup and ends the walk, even if price recovered later. Targets
                // count only on bars after the entry date, so the confirmation bar cannot hit one
                // and unconfirmed setups never do.
                foreach (var bar in bars.Skip(res.PatternIndex + 1))
                {
                    if (bar.Low <= res.StopLoss)
                    {
                        stoppedOut = true;
                        // Flags a stop bar that also reached target 1 after confirmation. The row
                        // stays VOID, and a warning notes that the order within the bar is
                        // unknown.
                        sameBarStopTarget = res.EntryDate != DateTime.MinValue && bar.Date > res.EntryDate && bar.High >= target1;
                        break;
                    }
                    if (res.EntryDate != DateTime.MinValue && bar.Date > res.EntryDate)
                    { target1Hit |= bar.High >= target1; target2Hit |= bar.High >= target2; }
                }
                bool confirmed = res.EntryDate != DateTime.MinValue;
                double distancePct = last / res.ConfirmAbove - 1;
                // The first match wins: VOID, then FORMING for a bar dated today or later,
                // TARGET2, TARGET1. Confirmed rows are then PULLBACK below confirmation, LATE when
                // more than 1% above, and otherwise BUY; unconfirmed rows are SETUP. Example with
                // confirmation at 10.00: last 9.90 gives PULLBACK, 10.05 gives BUY, and 10.15
                // gives LATE.
                string status = stoppedOut ? "VOID"
                 : lastBar.Date.Date >= today ? "FORMING" : target2Hit ? "TARGET2" : target1Hit ? "TARGET1"
                 : confirmed && last < res.ConfirmAbove ? "PULLBACK"
                 : confirmed && distancePct > .01 ? "LATE" : confirmed ? "BUY" : "SETUP";

                // Reward/risk is measured from where a buyer would enter now: the higher of last
                // close and confirmation.
                double entryForRr = Math.Max(last, res.ConfirmAbove);
                double activeRisk = entryForRr - res.StopLoss;
                // العائد/المخاطرة في الإشارة إلى الهدف الأول؛ الهدفان يمثلان امتداد النموذج حسابيا.
                double marketRr = activeRisk > 0 ? (target1 - entryForRr) / activeRisk : 0;
                // Readings for the last and previous bar feed the rule. Positive needs K above D
                // and K rising; a fresh cross also needs K at or below D on the previous bar.
                var stochastic = Stochastic(bars, bars.Count - 1);
                var previousStochastic = Stochastic(bars, bars.Count - 2);
                bool stochPositive = NumEx.IsFinite(stochastic.k) && NumEx.IsFinite(stochastic.d)
                    && NumEx.IsFinite(previousStochastic.k) && stochastic.k > stochastic.d
                    && stochastic.k > previousStochastic.k;
                bool stochCross = stochPositive && previousStochastic.k <= previousStochastic.d;
                // Averages the volume of the 20 bars before the last one; with 30 bars that is
                // indexes 9 to 28. The ratio is 0 when that average is 0.
                double average = bars.Skip(bars.Count - 21).Take(20).Average(x => x.Volume);
                double volumeRatio = average > 0 ? lastBar.Volume / average : 0;
                int confidence = CalculateConfidence(bars, res, last, atr, distancePct, status);
                // Adds 8 for a positive stochastic or subtracts 5 otherwise, adds 7 when volume is
                // at least 1.2 times average, then clamps to 0–100. Example: base 73, positive
                // stochastic and a volume ratio of 1.4 give 88.
                confidence = Math.Clamp(confidence + (stochPositive ? 8 : -5) + (volumeRatio >= 1.2 ? 7 : 0), 0, 100);
                // Age counts sessions after the pattern bar; 90 bars with the pattern at index 86
                // give age 3.
                string warning = BuildWarning(status, distancePct, marketRr, bars.Count - 1 - res.PatternIndex);
                // Uses the same 5.5% stop limit that makes RecalculateSizes give a size of 0.
                if (activeRisk / entryForRr > .055) warning += " | الوقف أبعد من 5.5%؛ لا كمية مقترحة";
                if (sameBarStopTarget) warning += " | لامست جلسة واحدة الوقف والهدف؛ ترتيب الحركة غير معلوم";
                if (lastBar.Date != _latestSession) warning += " | بيانات أقدم من أحدث جلسة متاحة";

                rows.Add(new ResultRow
                {
                    Symbol = sym,
                    Name = bars[^1].Name ?? sym,
                    Pattern = TranslatePattern(res.PatternName),
                    LastSignal = status switch { "BUY"=>"مؤكد بالإغلاق", "SETUP"=>"مراقبة", "VOID"=>"ملغي بكسر الوقف",
                        "FORMING"=>"قراءة غير نهائية", "PULLBACK"=>"تراجع عن التفعيل", "LATE"=>"بعيد عن التفعيل",
                        "TARGET1"=>"رُصد الهدف الأول", "TARGET2"=>"رُصد الهدف الثاني", _=>status },
                    StatusCode = status,
                    BoughtAt = res.ConfirmAbove,
                    PrevClose = prev,
                    LastClose = last,
                    GainPct = prev > 0 ? (last / prev - 1) : 0,
                    ConfirmLevel = res.ConfirmAbove,
                    StopLoss = res.StopLoss,
                    Target1 = target1,
                    Target2 = target2,
                    RrMarket = marketRr,
                    HitTarget = target1Hit || target2Hit,
                    EntryDate = confirmed ? res.EntryDate : null,
                    EntryAgeSessions = confirmed ? bars.Count(x => x.Date > res.EntryDate) : int.MaxValue,
                    PatternAgeSessions = bars.Count - 1 - res.PatternIndex,
                    PatternDate = bars[res.PatternIndex].Date,
                    DataDate = bars[^1].Date,
                    DataState = bars[^1].Date.Date >= today ? "أرشيف اليوم — غير نهائي" : bars[^1].Date == _latestSession ? "أحدث أرشيف متاح" : "أرشيف متأخر",
                    OpportunityStatus = GetOpportunityStatus(status, distancePct),
                    Confidence = confidence,
                    EntryZone = $"{res.ConfirmAbove:N2} — {res.ConfirmAbove * 1.01:N2}",
                    DistancePct = distancePct,
                    StochK = stochastic.k, StochD = stochastic.d, StochPositive = stochPositive,
                    StochState = stochCross ? "تقاطع صاعد حديث" : stochPositive ? "إيجابي صاعد" : "غير مؤكد",
                    VolumeRatio = volumeRatio, StopPct = activeRisk / entryForRr,
                    RecommendationReason = $"{TranslatePattern(res.PatternName)} | {(confirmed ? "إغلاق لاحق فوق التفعيل" : "لم يكتمل تأكيد الإغلاق")} | حجم ×{volumeRatio:N2} من 20 جلسة سابقة | هدفان حسابيان 1.5 و2.5 من المخاطرة الأصلية",
                    Warning = warning
                });
            }

            return rows;
        }
        /// <summary>
        /// Slow stochastic 14,3,3: raw %K over 14 bars, slow K is the mean of three raw values, and
        /// D is the mean of three slow K values. The deepest bar used is end − 4 − 13, so end must
        /// be at least 17, otherwise NaN is returned. A flat 14-bar window, where high equals low,
        /// reads as 50.
        /// </summary>
        private static (double k, double d) Stochastic(List<Candle> bars,int end)
        {
            if (end < 17) return (double.NaN, double.NaN);
            double K(int i)
            {
                var w = bars.Skip(i - 13).Take(14).ToList();
                double low = w.Min(x=>x.Low), high = w.Max(x=>x.High);
                return high > low ? (bars[i].Close - low) / (high - low) * 100 : 50;
            }
            double SlowK(int i) => (K(i) + K(i - 1) + K(i - 2)) / 3;
            double k = SlowK(end), d = (k + SlowK(end-1) + SlowK(end-2))/3;
            return (k,d);
        }
        /// <summary>
        /// Takes a simple mean of the last `period` true ranges, not a smoothed average. Each true
        /// range is the largest of high − low and the two gaps from the previous close. With 30
        /// candles and period 14, ranges at indexes 16–29 are averaged. With fewer candles every
        /// index from 1 is used, and fewer than two candles give 0.
        /// </summary>
        private static double CalculateAtr(List<Candle> candles, int period)
        {
            if (candles == null || candles.Count < 2) return 0;
            int start = Math.Max(1, candles.Count - period);
            var trs = new List<double>();
            for (int i = start; i < candles.Count; i++)
            {
                var b = candles[i]; var prev = candles[i - 1].Close;
                trs.Add(Math.Max(b.High - b.Low, Math.Max(Math.Abs(b.High - prev), Math.Abs(b.Low - prev))));
            }
            return trs.Count == 0 ? 0 : trs.Average();
        }
        /// <summary>
        /// Starts at 35 and adds fixed points: +10 when the pattern bar's body is at least 45% of
        /// its range, +10 for engulfing or +7 for harami cross. It adds +10 for a last close at or
        /// above the 20-bar close average, +8 for risk within 2.5 ATR, +10 for price 0–1% above
        /// confirmation and +7 when confirmed. It subtracts 40 for VOID and 20 for LATE. The best
        /// case is 35+10+10+10+8+10+7 = 90 before the stochastic and volume adjustments.
        /// </summary>
        private static int CalculateConfidence(List<Candle> candles, DetectionResult res, double last, double atr, double distancePct, string code)
        {
            int s = 35;
            var pBar = candles[res.PatternIndex];
            double bodyRatio = pBar.Range > 0 ? pBar.Body / pBar.Range : 0;
            if (bodyRatio >= .45) s += 10;
            if (res.PatternName == "Bullish Engulfing") s += 10;
            else if (res.PatternName == "Bullish Harami Cross") s += 7;
            // With fewer than 20 candles the average uses all of them.
            int sma = Math.Min(20, candles.Count);
            double sma20 = candles.Skip(candles.Count - sma).Average(c => c.Close);
            if (last >= sma20) s += 10;
            if (atr > 0 && (res.ConfirmAbove - res.StopLoss) <= atr * 2.5) s += 8;
            if (distancePct >= 0 && distancePct <= .01) s += 10;
            if (res.EntryDate != DateTime.MinValue) s += 7;
            if (code == "VOID") s -= 40; if (code == "LATE") s -= 20;
            return Math.Max(0, Math.Min(100, s));
        }
        /// <summary>
        /// Returns display text for each status; BUY splits at 1% distance, and unknown codes are
        /// shown unchanged.
        /// </summary>
        private static string GetOpportunityStatus(string code, double distancePct) => code switch
        {
            "SETUP" => "بانتظار التأكيد",
            "FORMING" => "غير نهائي",
            "PULLBACK" => "فقد مستوى التفعيل",
            "BUY" => distancePct <= .01 ? "مؤكد قريب من التفعيل" : "فعّال",
            "TARGET1" => "إدارة أرباح",
            "TARGET2" => "مكتمل",
            "LATE" => "لا تطارد السعر",
            "VOID" => "مستبعد",
            _ => code
        };
        private static string BuildRecommendationReason(List<Candle> candles, DetectionResult res, int confidence, double atr)
        {
            var reasons = new List<string> { "نمط " + res.PatternName };
            if (res.EntryDate != DateTime.MinValue) reasons.Add("تم اختراق التأكيد");
            if (confidence >= 80) reasons.Add("توافق فني قوي");
            else if (confidence >= 70) reasons.Add("توافق فني جيد");
            if (atr > 0) reasons.Add("وقف مبني على حركة السعر");
            return string.Join("، ", reasons);
        }
        /// <summary>
        /// Returns a single warning, and the first match wins in this order. A LATE or far-priced
        /// row therefore never reports low reward/risk or age. A SETUP 2% above confirmation gets
        /// the far-price text, a BUY at reward/risk 1.1 gets the low-return text, and age above 5
        /// shows only when no earlier case applies.
        /// </summary>
        private static string BuildWarning(string code, double distancePct, double rr, int age)
        {
            if (code == "FORMING") return "شمعة اليوم غير نهائية ولا تعتمد كتأكيد إغلاق";
            if (code == "PULLBACK") return "تأكد سابقا ثم عاد أسفل التفعيل؛ لا يُصنف فرصة مؤكدة حاليا";
            if (code == "VOID") return "كسر وقف الخسارة؛ الترشيح ملغى";
            if (code == "LATE" || distancePct > .01) return "السعر بعيد عن الدخول؛ لا تطارد السهم";
            if (code == "TARGET2") return "تحقق الهدف الثاني؛ راقب جني الأرباح";
            if (code == "TARGET1") return "رُصد الهدف الأول؛ الهدف حسابي وليس مقاومة مثبتة";
            if (rr < 1.2) return "العائد المتبقي أقل من المخاطرة";
            if (age > 5) return "النمط قديم نسبيًا";
            return code == "BUY" ? "تأكيد فني من الأرشيف وليس أمرا منفذا أو ضمانا للصعود" : "بانتظار إغلاق جلسة لاحقة فوق التفعيل";
        }
        /// <summary>
        /// Maps the detector's English pattern names to the labels shown in the grid and matched by
        /// the chart's highlight span; unknown names pass through unchanged.
        /// </summary>
        private string TranslatePattern(string en) => en switch
        {
            "Bullish Engulfing" => "الابتلاع الصاعد",
            "Bullish Harami Cross" => "صليب هارامي الصاعد",
            "Bullish Harami" => "الهارامي الصاعد",
            "Bullish Doji Star" => "نجم الدوجي الصاعد",
            "Bullish Two Rabbits" => "تعافٍ بشمعتين (مخصص)",
            _ => en
        };

        /// <summary>
        /// Exports what the grid currently shows: the rows of the filtered view and the visible
        /// columns in display order. Values are raw rather than grid-formatted. Numbers use the
        /// invariant culture, so a DistancePct of 0.0123 stays 0.0123, and dates become yyyy-MM-dd.
        /// </summary>
        private void ExportCsv()
        {
            var list = _bs.DataSource as List<ResultRow>;
            if (list == null || list.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات لتصديرها.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var sfd = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "BullishPatterns.csv" })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    // Writes UTF-8 with a byte-order mark and overwrites any existing file.
                    using var sw = new StreamWriter(sfd.FileName, false, new UTF8Encoding(true));

                    // تصدير نفس الأعمدة الظاهرة للمستخدم وبنفس ترتيب عرضها.
                    var visibleColumns = dgv.Columns.Cast<DataGridViewColumn>()
                        .Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
                    sw.WriteLine(string.Join(",", visibleColumns.Select(c => CsvCell(c.HeaderText))));
                    foreach (DataGridViewRow row in dgv.Rows)
                    {
                        sw.WriteLine(string.Join(",", visibleColumns.Select(c => {
                            var value = row.Cells[c.Index].Value;
                            string text = value is DateTime dt ? dt.ToString("yyyy-MM-dd") : (value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value) ?? "");
                            // Text starting with =, +, - or @ gets a leading apostrophe so
                            // spreadsheet programs read it as text rather than a formula. Negative
                            // numbers are not prefixed because only string values are checked.
                            if (value is string && text.Length > 0 && "=+-@".Contains(text[0])) text = "'" + text;
                            return CsvCell(text);
                        })));
                    }
                    sw.Flush();
                    MessageBox.Show("تم التصدير بنجاح.", "تم", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("فشل التصدير: " + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        /// <summary>
        /// Always quotes the value and doubles inner quotes, so a"b becomes "a""b"; null becomes an
        /// empty quoted cell.
        /// </summary>
        internal static string CsvCell(string value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
        /// <summary>
        /// Clicking the current sort column toggles its direction, while a different column starts
        /// ascending; the name comparison ignores case. Afterwards only the clicked header shows a
        /// sort glyph.
        /// </summary>
        private void Dgv_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex < 0 || e.ColumnIndex >= dgv.Columns.Count) return;
            var col = dgv.Columns[e.ColumnIndex];
            string prop = col.DataPropertyName;
            if (string.IsNullOrEmpty(prop)) return;
            if (string.Equals(_sortProp, prop, StringComparison.OrdinalIgnoreCase))
                _sortDir = _sortDir == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            else
            {
                _sortProp = prop;
                _sortDir = ListSortDirection.Ascending;
            }
            ApplySort(_sortProp, _sortDir);
            // ApplySort has already rebound through ApplyFilters; this call only refreshes the
            // displayed items.
            _bs.ResetBindings(false);
            foreach (DataGridViewColumn c in dgv.Columns)
                c.HeaderCell.SortGlyphDirection = SortOrder.None;
            col.HeaderCell.SortGlyphDirection = _sortDir == ListSortDirection.Ascending ? SortOrder.Ascending : SortOrder.Descending;
        }

        /// <summary>
        /// Reorders _rows by any ResultRow property found by reflection, ignoring case, with ties
        /// broken by symbol ascending, then rebinds through ApplyFilters. An unknown property name
        /// leaves the order unchanged. Typed branches unbox the value so comparisons are numeric or
        /// chronological; other types, strings included, use the default comparer on the boxed
        /// value.
        /// </summary>
        private void ApplySort(string prop = null, ListSortDirection? dir = null)
        {
            if (_rows == null) return;
            prop ??= _sortProp;   // لو ما تم تمرير اسم عمود نستخدم العمود الحالي
            dir ??= _sortDir;   // لو ما تم تمرير اتجاه نستخدم الاتجاه الحالي

            IEnumerable<ResultRow> view;
            System.Reflection.PropertyInfo pi =
                typeof(ResultRow).GetProperty(prop, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (pi == null) return;

            if (pi.PropertyType == typeof(double))
            {
                view = dir == ListSortDirection.Ascending
                    ? _rows.OrderBy(r => (double)pi.GetValue(r)).ThenBy(r => r.Symbol)
                    : _rows.OrderByDescending(r => (double)pi.GetValue(r)).ThenBy(r => r.Symbol);
            }
            else if (pi.PropertyType == typeof(int))
            {
                view = dir == ListSortDirection.Ascending
                    ? _rows.OrderBy(r => (int)pi.GetValue(r)).ThenBy(r => r.Symbol)
                    : _rows.OrderByDescending(r => (int)pi.GetValue(r)).ThenBy(r => r.Symbol);
            }
            else if (pi.PropertyType == typeof(decimal))
            {
                view = dir == ListSortDirection.Ascending
                    ? _rows.OrderBy(r => (decimal)pi.GetValue(r)).ThenBy(r => r.Symbol)
                    : _rows.OrderByDescending(r => (decimal)pi.GetValue(r)).ThenBy(r => r.Symbol);
            }
            else if (pi.PropertyType == typeof(float))
            {
                view = dir == ListSortDirection.Ascending
                    ? _rows.OrderBy(r => (float)pi.GetValue(r)).ThenBy(r => r.Symbol)
                    : _rows.OrderByDescending(r => (float)pi.GetValue(r)).ThenBy(r => r.Symbol);
            }
            else if (pi.PropertyType == typeof(bool))
            {
                view = dir == ListSortDirection.Ascending
                    ? _rows.OrderBy(r => (bool)pi.GetValue(r)).ThenBy(r => r.Symbol)
                    : _rows.OrderByDescending(r => (bool)pi.GetValue(r)).ThenBy(r => r.Symbol);
            }
            else if (pi.PropertyType == typeof(DateTime))
            {
                view = dir == ListSortDirection.Ascending
                    ? _rows.OrderBy(r => (DateTime)pi.GetValue(r)).ThenBy(r => r.Symbol)
                    : _rows.OrderByDescending(r => (DateTime)pi.GetValue(r)).ThenBy(r => r.Symbol);
            }
            else if (pi.PropertyType == typeof(DateTime?))
            {
                // Missing dates sort last in both directions: MaxValue when ascending, MinValue
                // when descending.
                view = dir == ListSortDirection.Ascending
                    ? _rows.OrderBy(r => ((DateTime?)pi.GetValue(r)) ?? DateTime.MaxValue).ThenBy(r => r.Symbol)
                    : _rows.OrderByDescending(r => ((DateTime?)pi.GetValue(r)) ?? DateTime.MinValue).ThenBy(r => r.Symbol);
            }
            else
            {
                view = dir == ListSortDirection.Ascending
                    ? _rows.OrderBy(r => pi.GetValue(r)).ThenBy(r => r.Symbol)
                    : _rows.OrderByDescending(r => pi.GetValue(r)).ThenBy(r => r.Symbol);
            }

            // Replacing _rows means later filters start from this order. ScanAsync calls ApplySort
            // with the saved column, so a rescan keeps it.
            _rows = view.ToList();
            ApplyFilters();
        }
        /// <summary>
        /// Restores the default sort (Confidence descending) and its header glyph, then runs the
        /// first scan once the window is visible.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _sortProp = "Confidence"; _sortDir = ListSortDirection.Descending;
            ApplySort();
            _bs.ResetBindings(false);
            var col = dgv.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.DataPropertyName == _sortProp);
            if (col != null) col.HeaderCell.SortGlyphDirection = SortOrder.Descending;
            await SafeScanAsync();
        }

        private IContainer components = null;
        /// <summary>
        /// Sets font scaling, a default size, the icon from the form's resources and a title that
        /// BuildUI later replaces.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BullishPatternsForm));
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "BullishPatternsForm";
            this.Text = "📈 مسح الأنماط الصاعدة";
            this.ResumeLayout(false);
        }
    }
}
