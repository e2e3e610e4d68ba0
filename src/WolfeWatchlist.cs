/*
 * Shows a right-to-left watchlist of breakout candidates returned by the dbo.sp_ScanBreakouts
 * stored procedure in a DataGridView, then enriches each row with indicators computed from recent
 * daily candles and with a rule-based score, state, reason and warning. OnLoad and
 * RefreshWatchlistAsync share one pipeline: load the procedure result into a DataTable, add alias
 * and derived columns, rebind through the BindingSource while remembering selection and scroll by
 * a key column, then run EnrichAsync. EnrichAsync batches one history query, computes ATR, RSI,
 * MACD histogram and Williams %R in parallel, and writes the results back on the UI thread. A
 * WinForms timer repeats the refresh every 25 seconds with the last scan factors, and
 * _isRefreshing plus a CancellationTokenSource keep refreshes from overlapping. Filtering,
 * sorting, cell colouring, close-price flashes, CSV export and a context menu that opens other
 * stock forms all read the same bound DataTable.
 */
using ClosedXML.Excel;
using MarketExplorer;
using MarketExplorerWinForms;
using MarketExplorerWinForms.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace MarketExplorerWinForms
{
    /// <summary>
    /// Controls and the DataTable are only touched on the UI thread; the one multi-threaded step is
    /// the Parallel.ForEach in EnrichAsync, whose workers read rows and build pending updates but
    /// never write to the table or the grid.
    /// </summary>
    public class WolfeWatchlistForm : Form
    {
        /// <summary>
        /// Replaced at the start of each refresh; cancelling it aborts the database calls and the
        /// parallel enrichment that hold its token. OnFormClosing cancels it and OnFormClosed
        /// disposes it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Created by StartAutoRefresh at the end of the first load, stopped while a refresh runs
        /// and restarted in that refresh's finally block, so a tick never lands in the middle of a
        /// refresh.
        /// </summary>
        private Timer _autoRefreshTimer;
        /// <summary>
        /// A 150 ms UI timer that drops expired flash entries and repaints the close-price columns,
        /// so the blink drawn by ApplyPriceFlash animates between refreshes.
        /// </summary>
        private Timer _priceFlashTimer;
        private ContextMenuStrip _stockMenu;
        /// <summary>
        /// Captured when the context menu opens, from the current row's key column; every menu
        /// action reads this copy rather than the current row, so each action acts on the row that
        /// was current when the menu opened.
        /// </summary>
        private string _menuSymbol;
        private string _menuName;
        /// <summary>
        /// True while ShowStockChart awaits its history query, so a second menu click does not
        /// start another load for the same chart.
        /// </summary>
        private bool _openingChart;
        /// <summary>
        /// Set by a right mouse-down outside any row; the menu's Opening handler then cancels that
        /// one opening and clears the flag.
        /// </summary>
        private bool _contextClickOnEmptyArea;
        /// <summary>
        /// Total lifetime of one price-change flash; ApplyPriceFlash switches the colour on and off
        /// every 300 ms inside it, giving lit phases at 0–299, 600–899 and 1200–1499 ms.
        /// </summary>
        private const int PriceFlashDurationMs = 1800;
        #region State / Fields
        /// <summary>
        /// Checked at the top of RefreshWatchlistAsync and set during OnLoad; a button click or
        /// timer tick that arrives while a load is running is dropped, not queued.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// The only BindingSource between the DataTable and the grid; its Filter holds the combined
        /// search and opportunity expression and HardRebind carries it over to each new table.
        /// </summary>
        private readonly BindingSource _bs = new BindingSource();
        /// <summary>
        /// Last seen close per key, rounded to two decimals, so TrackPriceChanges can tell whether
        /// a price moved between two refreshes; keys compare case-insensitively.
        /// </summary>
        private readonly Dictionary<string, decimal> _lastPrices =
            new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Active flashes per key: the Environment.TickCount64 value when the change was seen and
        /// whether the price went up.
        /// </summary>
        private readonly Dictionary<string, (long Ticks, bool Up)> _priceFlashes =
            new Dictionary<string, (long Ticks, bool Up)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Becomes true once DefineArabicColumnsOnce has built the grid columns; later refreshes
        /// keep the same columns and only swap the data.
        /// </summary>
        private bool _columnsDefined;
        /// <summary>
        /// Set first in OnFormClosing; async continuations, timers and error handlers check it so
        /// they stop touching controls once closing has begun.
        /// </summary>
        private bool _isShuttingDown;
        /// <summary>
        /// Used by ComputeRiskProximityStatic: a close within 0.5% of the entry price in either
        /// direction is flagged as near the entry.
        /// </summary>
        private readonly decimal _nearEntryThresholdDec = 0.005m; // 0.5%
        /// <summary>
        /// Period for ComputeAtrLocal, which needs period + 1 = 15 candles; the 60 bars EnrichAsync
        /// requests cover that.
        /// </summary>
        private readonly int _atrPeriod = 14;

        // عناصر الواجهة
        private TextBox txtSearch;
        /// <summary>
        /// These controls are created in InitializeComponentSafe, which the constructor calls
        /// before wiring their events.
        /// </summary>
        private Button btnScanDefault;
        private Button btnScanWithParams;
        private Button btnExportCsv;
        private Label lblLastRefresh;
        private ComboBox cmbOpportunityFilter;
        private Button btnUsageHelp;
        private TextBox txtStockDetails;
        private Label lblResultCount;
        private Panel panel1;
        private DataGridView dgvWatchlist;
        private Timer timer1;
        private Label label1;
        /// <summary>
        /// Its click handler only lists the three highest-scoring rows in a message box.
        /// </summary>
        private Button btnAutoBuy;
        /// <summary>
        /// Assigned in InitializeComponent; the toolbar's export button is btnExportCsv, which is
        /// wired to the same btnExport_Click handler.
        /// </summary>
        private Button btnExport;
        private System.ComponentModel.IContainer components = null;

        // معامل الحجم المستخدم في آخر فحص
        private decimal? _activeVolumeFactor;

        // ألوان التلوين
        private Color _adviceBuyBack;
        /// <summary>
        /// The highlight colours in this group are assigned in SetupColoringRules, which OnLoad
        /// calls after binding.
        /// </summary>
        private Color _adviceSellBack;
        private Color _adviceCautionBack;
        private Color _nearEntryBack;
        private Color _hitTargetBack;
        private Color _invalidBack;

        // مفتاح التعرف على الصف
        private readonly string[] _keyColumnAliases = new[]
        {
            "رقم الشركة", "ID", "Symbol", "Id", "Code", "CompanyId"
        };
        /// <summary>
        /// First name from _keyColumnAliases present in the first loaded table; it never changes
        /// afterwards because ResolveKeyColumn returns early once it is set. Selection restore, the
        /// derived cache, the context menu and price flashes all identify rows by this column.
        /// </summary>
        private string _keyColumnResolved;

        // الاحتفاظ بالحالة عند الفحص
        private readonly List<string> _savedSelectedKeys = new List<string>();
        /// <summary>
        /// Key and column index of the current cell saved by CaptureGridState and put back by
        /// RestoreGridState after a rebind.
        /// </summary>
        private string _savedCurrentKey = null;
        private int _savedCurrentColIndex = -1;
        /// <summary>
        /// Index fallback for the top visible row; RestoreGridState prefers the row whose key
        /// equals _savedFirstDisplayedKey, because indexes shift when rows are added, removed or
        /// re-sorted.
        /// </summary>
        private int _savedFirstDisplayedRow = -1;
        private string _savedFirstDisplayedKey = null;
        /// <summary>
        /// Saved so a rebind does not snap the wide grid back to its first columns.
        /// </summary>
        private int _savedHorizontalOffset = 0;

        // بيانات مشتقة (تبقى حسب المفتاح)
        private static readonly string[] _derivedCols = new[]
        {
            "ATR_14",
            "RSI_14",
            "MACD_Hist",
            "WilliamsR",
            "الردار",
            "قرب الدخول",
            "قوة السيولة",
            "نسبة الاختراق%",
            "جودة الإغلاق%",
            "البعد عن الدخول%",
            "المخاطرة%",
            "العائد المتوقع%",
            "RR",
            "حالة الاختراق",
            "درجة الثقة",
            "سبب الترشيح",
            "تحذير",
            "حالة الهدف",
            "أعلى الجلسة",
            "أداء من الدخول%"
        };
        /// <summary>
        /// Per-key copy of the derived values written by EnrichAsync, with DBNull stored as null;
        /// filled on every enrichment and read by RestoreDerivedFromCache.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> _derivedCache =
            new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

        // ترتيب آخر عمود ضغط عليه
        private string _lastSortColumn = null;
        /// <summary>
        /// Together with _lastSortColumn this is the sort re-applied after each rebind, because the
        /// DefaultView of a freshly loaded DataTable starts unsorted.
        /// </summary>
        private ListSortDirection _lastSortDirection = ListSortDirection.Ascending;
        #endregion

        // قصّ الشموع (هنحمّل بس اللي نحتاجه)
        private readonly TimeSpan _histTtl = TimeSpan.Zero;

        // خطوط
        private decimal _activeHighFactor = 1.0000m; // قيمة ابتدائية سيتم استبدالها
        /// <summary>
        /// Shared by the form, grid styles, details box and help dialog; OnFormClosed disposes it,
        /// so it must not be used after the form closes.
        /// </summary>
        private readonly Font _gridBoldFont = new Font("Tahoma", 10.50f, FontStyle.Bold);

        // أسماء الأعمدة البديلة
        private static readonly string[] CLOSE_ALIASES = new[] { "الإغلاق", "الاغلاق", "Close", "Last", "ClosePrice", "LAST" };
        /// <summary>
        /// Alias lists are searched in their own order, exact name first and then
        /// case-insensitively, by FindExistingColumn; GetByAliases takes the first alias whose
        /// column yields a finite number.
        /// </summary>
        private static readonly string[] ENTRY_ALIASES = new[] { "سعر الدخول", "EnterPrice", "EntryPrice", "ENTRY_PRICE", "Enter_Price", "rate_under" };
        private static readonly string[] SYMBOL_ALIASES = new[] { "Symbol", "SYMBOL", "الرمز", "رمز", "Code", "Ticker", "رقم الشركة" };
        private static readonly string[] STOP_ALIASES = new[] { "إيقاف الخسارة", "ايقاف الخسارة", "ايقاف", "Stop", "StopLoss", "dam2_yster", "SL", "ستوب", "وقف الخسارة", "Stop_Price" };
        private static readonly string[] VOLUME_ALIASES = new[] { "حجم التداول", "الكمية", "Volume", "VOLUME", "TotalVolume", "TOTAL_VOLUME", "TradeVolume" };
        private static readonly string[] AVG_VOLUME_ALIASES = new[] { "متوسط الحجم 20", "متوسط التداول", "AvgVolume20", "AVG_VOLUME_20", "AverageVolume20" };


        /// <summary>
        /// Parallel open/high/low/close lists, oldest first; index ^1 is the live DailyPrice row
        /// when one exists and ^2 the newest stored history day, which AnalyzeBreakout treats as
        /// the previous session.
        /// </summary>
        private sealed class Hist
        {
            /// <summary>
            /// Values that were null or unparseable are stored as NaN; the indicator helpers do not
            /// skip NaN entries.
            /// </summary>
            public List<double> O = new List<double>(), H = new List<double>(), L = new List<double>(), C = new List<double>();
        }
        /// <summary>
        /// Keyed by numeric company id with the UTC fetch time; FetchHistoryBatchByIdAsync serves
        /// an entry from here only while its age is below _histTtl.
        /// </summary>
        private readonly Dictionary<int, (DateTime fetchedUtc, Hist hist)> _histCacheById = new();

        // تحميل أرقام لأعداد موحدة وآمنة
        private static double GetDouble(object v, double def = double.NaN)
        {
            // Null, DBNull and blank text all return def, which defaults to NaN so callers can
            // test with double.IsNaN.
            if (v == null || v == DBNull.Value) return def;
            var s = v.ToString().Trim();
            if (string.IsNullOrEmpty(s)) return def;
            // Arabic and Latin thousands separators, non-breaking spaces and spaces are stripped
            // before parsing, then invariant, ar-SA and current culture are tried in that order;
            // e.g. "1,234.50" becomes "1234.50" and parses as 1234.5.
            s = s.Replace("٬", "").Replace(",", "").Replace("\u00A0", "").Replace(" ", "");
            double d;
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;
            if (double.TryParse(s, NumberStyles.Any, new CultureInfo("ar-SA"), out d)) return d;
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out d)) return d;
            return def;
        }
        /// <summary>
        /// Trimmed text of any value, empty for null; DBNull.Value also gives an empty string
        /// because its ToString is empty.
        /// </summary>
        private static string S(object v) => v?.ToString()?.Trim() ?? string.Empty;
        /// <summary>
        /// Controls are built in code and the grid is bound to _bs with AutoGenerateColumns off, so
        /// only the columns added later by DefineArabicColumnsOnce appear; the data itself arrives
        /// in OnLoad.
        /// </summary>
        public WolfeWatchlistForm()
        {
            InitializeComponentSafe();
            dgvWatchlist.AutoGenerateColumns = false;
            dgvWatchlist.DataSource = _bs;

            txtSearch.TextChanged += txtSearch_TextChanged;
            // Both the search box and this combo rebuild the whole _bs.Filter through
            // ApplyGridFilter rather than editing part of it.
            cmbOpportunityFilter.SelectedIndexChanged += (s, e) => ApplyGridFilter();
            btnScanDefault.Click += btnScanDefault_Click;
            btnScanWithParams.Click += btnScanWithParams_Click;
            // The CSV button shares btnExport_Click, which exports the full bound table.
            btnExportCsv.Click += btnExport_Click;
            dgvWatchlist.ColumnHeaderMouseClick += dgvWatchlist_ColumnHeaderMouseClick;
        }
        /// <summary>
        /// Lays the form out as a one-column, four-row TableLayoutPanel: toolbar, status line, the
        /// grid taking the remaining height, and a details box of fixed height.
        /// </summary>
        private void InitializeComponentSafe()
        {
            Text = "خبير الاختراقات الذهبية";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(980, 650);
            // Child controls that set no font of their own inherit this bold Tahoma.
            Font = _gridBoldFont;
            ForeColor = Color.FromArgb(30, 41, 59);
            BackColor = Color.FromArgb(248, 250, 253);

            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                RightToLeft = RightToLeft.Yes,
                Padding = new Padding(10),
                BackColor = Color.FromArgb(248, 250, 253)
            };
            txtSearch = new TextBox { PlaceholderText = "بحث بالرمز أو اسم الشركة", Width = 235, Margin = new Padding(5, 8, 5, 5) };
            cmbOpportunityFilter = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 180,
                Margin = new Padding(5, 8, 5, 5)
            };
            // These item texts are matched literally by the switch in ApplyGridFilter, so changing
            // an item here needs the same change there.
            cmbOpportunityFilter.Items.AddRange(new object[]
            {
                "كل الفرص",
                "ممتازة 80+",
                "قوية 65+",
                "قبل الاختراق",
                "اختراق مؤكد",
                "حقق الهدف",
                "عالية المخاطرة"
            });
            // Index 0 is the show-all option, which ApplyGridFilter maps to an empty status
            // filter.
            cmbOpportunityFilter.SelectedIndex = 0;
            btnScanDefault = CreateModernButton("تحديث", Color.FromArgb(45, 89, 128));
            btnScanWithParams = CreateModernButton("فحص مشدد", Color.FromArgb(90, 83, 135));
            btnExportCsv = CreateModernButton("تصدير CSV", Color.FromArgb(38, 112, 100));
            btnUsageHelp = CreateModernButton("شرح الاستخدام", Color.FromArgb(45, 89, 128));
            btnUsageHelp.Click += (sender, args) => ShowUsageHelp();
            btnAutoBuy = CreateModernButton("📥 شراء أفضل الأسهم", Color.FromArgb(38, 112, 100));
            btnAutoBuy.Click += btnAutoBuy_Click;
            toolbar.Controls.AddRange(new Control[] { txtSearch, cmbOpportunityFilter, btnScanDefault, btnScanWithParams, btnExportCsv, btnAutoBuy, btnUsageHelp });

            // Placeholder text until Heartbeat writes the first refresh time.
            lblLastRefresh = new Label { AutoSize = true, Margin = new Padding(8), ForeColor = Color.FromArgb(55, 65, 81), Text = "جار تحميل البيانات..." };
            lblResultCount = new Label { AutoSize = true, Margin = new Padding(8), ForeColor = Color.FromArgb(45, 89, 128) };
            var statusPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, RightToLeft = RightToLeft.Yes };
            statusPanel.Controls.AddRange(new Control[] { lblResultCount, lblLastRefresh });

            // Created here unless already assigned; the constructor uses dgvWatchlist right after
            // this method, so it must exist on return.
            dgvWatchlist ??= new DataGridView();
            dgvWatchlist.Dock = DockStyle.Fill;
            // Selection changes and completed data binding both redraw the details box and the
            // result count.
            dgvWatchlist.SelectionChanged += (sender, args) => UpdateStockDetails();
            dgvWatchlist.DataBindingComplete += (sender, args) => UpdateStockDetails();
            txtStockDetails = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Font = _gridBoldFont,
                ForeColor = Color.FromArgb(30, 41, 59)
            };
            var detailsGroup = new GroupBox
            {
                Dock = DockStyle.Fill,
                Text = "تفاصيل السهم المحدد",
                Padding = new Padding(12, 24, 12, 10)
            };
            detailsGroup.Controls.Add(txtStockDetails);

            var main = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(8)
            };
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The fixed 165-pixel row keeps the details box the same height while the 100% row
            // gives all remaining space to the grid.
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 165));
            main.Controls.Add(toolbar, 0, 0);
            main.Controls.Add(statusPanel, 0, 1);
            main.Controls.Add(dgvWatchlist, 0, 2);
            main.Controls.Add(detailsGroup, 0, 3);
            Controls.Add(main);
        }

        /// <summary>
        /// The given colour is not used directly: each channel is blended two thirds of the way to
        /// white, e.g. (45, 89, 128) becomes ((45+510)/3, (89+510)/3, (128+510)/3) = (185, 199,
        /// 212) with integer division.
        /// </summary>
        private static Button CreateModernButton(string text, Color backColor)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(95, 38)
            };
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Color.FromArgb(
                (backColor.R + 255 * 2) / 3,
                (backColor.G + 255 * 2) / 3,
                (backColor.B + 255 * 2) / 3);

            // Every button gets the same dark text, which stays readable on the pale blended
            // backgrounds.
            button.ForeColor = Color.FromArgb(30, 50, 70);
            button.Cursor = Cursors.Hand;
            button.Margin = new Padding(5);
            button.FlatAppearance.BorderSize = 0;
            button.Padding = new Padding(10, 5, 10, 5);
            return button;
        }

        /// <summary>
        /// Also updates the result count from _bs.Count, which counts only rows passing the active
        /// filter; called on selection change, after data binding, after each refresh and from
        /// Heartbeat.
        /// </summary>
        private void UpdateStockDetails()
        {
            if (txtStockDetails == null || _isShuttingDown) return;
            if (lblResultCount != null)
                lblResultCount.Text = $"النتائج المعروضة: {_bs.Count}";
            // Only rows bound to a DataRowView can be described; with no current row the box shows
            // a prompt instead.
            var view = dgvWatchlist.CurrentRow?.DataBoundItem as DataRowView;
            if (view == null)
            {
                txtStockDetails.Text = "اختر سهما من الجدول لعرض سبب الترشيح والتحذيرات كاملة.";
                return;
            }
            // A missing column or DBNull gives one placeholder text, a blank string gives another,
            // and anything else is shown trimmed; the exit-price column is read by the space-less
            // name that LoadBreakoutsAsync guarantees.
            string cell(string name) => !view.Row.Table.Columns.Contains(name) || view[name] == DBNull.Value
                ? "غير متاح"
                : string.IsNullOrWhiteSpace(S(view[name])) ? "بانتظار التحليل" : S(view[name]);
            txtStockDetails.Text =
                $"{cell("اسم الشركة")} | الحالة: {cell("حالة الاختراق")} | درجة الثقة: {cell("درجة الثقة")} / 100{Environment.NewLine}" +
                $"الدخول: {cell("سعر الدخول")} | الخروج: {cell("سعرالخروج")} | إيقاف الخسارة: {cell("إيقاف الخسارة")}{Environment.NewLine}" +
                $"أعلى الجلسة: {cell("أعلى الجلسة")} | الأداء من الدخول: {cell("أداء من الدخول%")}% | {cell("حالة الهدف")}{Environment.NewLine}" +
                $"سبب الترشيح: {cell("سبب الترشيح")}{Environment.NewLine}" +
                $"التحذيرات: {cell("تحذير")}";
        }

        /// <summary>
        /// Modal help window; the using declaration disposes it once ShowDialog returns.
        /// </summary>
        private void ShowUsageHelp()
        {
            using var help = new Form
            {
                Text = "شرح استخدام خبير الاختراقات الذهبية",
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(850, 700),
                MinimumSize = new Size(620, 480),
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = true,
                Font = _gridBoldFont,
                BackColor = Color.FromArgb(244, 247, 250),
                MinimizeBox = false,
                ShowInTaskbar = false,
                Padding = new Padding(18)
            };
            var body = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                BackColor = help.BackColor,
                ForeColor = Color.FromArgb(30, 41, 59),
                Text =
                "شرح الفلتر — خبير الاختراقات الذهبية\r\n" +
                "\r\n" +
                "قراءة سريعة للنتائج\r\n" +
                "1. اختر السهم من الجدول لعرض تفاصيله في التقرير السفلي.\r\n" +
                "2. اقرأ حالة الاختراق، ثم درجة الثقة وسبب الترشيح.\r\n" +
                "3. قارن الإغلاق بسعر الدخول وراجع التحذير ووقف الخسارة.\r\n" +
                "4. «يقترب من الاختراق» تعني المراقبة، ودرجة الثقة نقاط تقييم وليست نسبة نجاح.\r\n" +
                "\r\n" +
                "كيف يعمل الفلتر؟\r\n" +
                "يعرض الفلتر الأسهم التي يعيدها إجراء فحص الاختراقات في قاعدة البيانات، ثم يحلل اختراق أعلى الجلسة السابقة والاتجاه والزخم والسيولة. خيار «كل الفرص» يعرض جميع نتائج هذا الإجراء، وليس جميع أسهم السوق.\r\n" +
                "\r\n" +
                "1. ابدأ بالبحث والتصفية\r\n" +
                "ابحث باسم الشركة أو رمزها. اختر «قوية 65+» أو «ممتازة 80+» لتضييق القائمة. اضغط عنوان العمود لتغيير الترتيب، وحدد السهم لقراءة التحليل كاملا أسفل الجدول.\r\n" +
                "\r\n" +
                "2. افهم درجة الثقة\r\n" +
                "هي نقاط فنية من 100 وليست نسبة نجاح. الأوزان الأساسية: الاختراق 25، السيولة 20، جودة الإغلاق 15، الاتجاه 20، الزخم 10، والعائد مقابل المخاطرة 10. يعاد احتساب النسبة بحسب البيانات المتاحة وتطبق عقوبات الامتداد والمخاطرة ونقص البيانات.\r\n" +
                "\r\n" +
                "3. افهم حالة الاختراق\r\n" +
                "• تحقق هدف الخروج: السعر الحالي يساوي هدف الخروج أو يتجاوزه.\r\n" +
                "• تحقق الهدف ثم تراجع: أعلى الجلسة بلغ الهدف والسعر الحالي دونه؛ لا يثبت ذلك أن الملامسة حدثت بعد الإشارة.\r\n" +
                "• أداء من الدخول: نسبة تغير السعر الحالي عن سعر الدخول المعروض، وليست نسبة التغير اليومية.\r\n" +
                "• هدف الخروج يؤخذ من بيانات الفحص، ولا يفترض نسبة 3% تلقائيا.\r\n" +
                "• يقترب من الاختراق: السعر أقل من أعلى الجلسة السابقة بفارق لا يزيد على 0.35%؛ حالة مراقبة.\r\n" +
                "• اختراق يحتاج تأكيد: تجاوز المستوى دون اكتمال شروط التصنيف الأعلى.\r\n" +
                "• اختراق مؤكد: السعر عند أعلى الجلسة السابقة أو فوقه، والدرجة 65 فأكثر مع سيولة مؤكدة وعدم ضعف الإغلاق.\r\n" +
                "• اختراق قوي: تجاوز لا يقل عن 0.15% ودرجة 80 فأكثر، مع فحص شرط السيولة المتاح.\r\n" +
                "• اختراق ممتد وخطر: تجاوز سعر الدخول بأكثر من 4%.\r\n" +
                "• اختراق فاشل: هبوط أكثر من 0.35% دون أعلى الجلسة السابقة.\r\n" +
                "هذه التصنيفات تتغير مع البيانات أثناء الجلسة، ولا تعني تحقق إغلاق نهائي.\r\n" +
                "\r\n" +
                "4. كيف تقرأ الدخول؟\r\n" +
                "راجع سعر الدخول المعروض بجوار الإغلاق، ثم حالة الاختراق وسبب الترشيح والتحذير. سعر الدخول يأتي من قاعدة البيانات؛ وقد يختلف عن أعلى الجلسة السابقة المستخدم في التحليل. الدرجة المرتفعة وحدها ليست أمرا بالشراء. راجع ثبات السعر فوق المستوى والسيولة ووقف الخسارة قبل اتخاذ قرارك. يعرض قسم التفاصيل سعر الخروج ووقف الخسارة عندما تتوفر قيمهما.\r\n" +
                "غياب السيولة لا يثبت قوتها: تصنيفات الاختراق المؤكد والقوي تشترط سيولة متاحة تؤكدها. «لا يوجد» في التحذير يعني أن قواعد الفلتر لم تسجل تحذيرا، ولا يعني انعدام المخاطرة.\r\n" +
                "\r\n" +
                "5. جودة الإغلاق والردار\r\n" +
                "جودة الإغلاق تقيس موضع السعر داخل نطاق أعلى وأدنى اليوم، وليست احتمال نجاح. الردار ملخص للحالة والزخم؛ ارتفاع الزخم وحده لا يثبت انتهاء الصعود.\r\n" +
                "\r\n" +
                "6. الأزرار والتحديث\r\n" +
                "• تحديث: يعود للفحص الافتراضي.\r\n" +
                "• فحص مشدد: يرسل مضاعف حجم 1.30 ومعامل أعلى سابق 1.01 للإجراء المخزن؛ تطبيقهما الفعلي يعتمد على تعريف الإجراء في قاعدة البيانات.\r\n" +
                "• التحديث التلقائي: كل 25 ثانية بعد اكتمال الدورة السابقة، مع استمرار وضع الفحص المختار وحفظ اختيار السهم إذا بقي ضمن النتائج.\r\n" +
                "• تصدير CSV: يصدر جدول النتائج المحمل بكامل أعمدته، بما فيها الأعمدة المخفية، وليس الصفوف الظاهرة بعد البحث فقط.\r\n" +
                "\r\nالفلتر أداة تحليل ومتابعة، وتصنيفاته لا تضمن حركة السعر."
            };
            var close = CreateModernButton("إغلاق الشرح", Color.FromArgb(45, 89, 128));
            close.Dock = DockStyle.Bottom;
            close.DialogResult = DialogResult.OK;
            // The Fill text box is added before the Bottom button, so WinForms docks the button
            // first and the text fills only the space above it.
            help.Controls.Add(body);
            help.Controls.Add(close);
            // The close button is both the accept and cancel button, so Enter and Escape both
            // close the dialog with DialogResult.OK.
            help.AcceptButton = close;
            help.CancelButton = close;
            // Runs once the dialog is visible: collapses the selection to the start and scrolls
            // there so the text opens at the top, then moves focus to the close button.
            help.Shown += (sender, args) =>
            {
                body.SelectionStart = 0;
                body.SelectionLength = 0;
                body.ScrollToCaret();
                close.Focus();
            };
            help.ShowDialog(this);
        }

        #region OnLoad
        /// <summary>
        /// async void override, so nothing awaits it and every exception must be caught here. The
        /// first load sends no volume factor and the current high factor of 1.0000; handlers,
        /// context menu and timers are wired once before enrichment, and auto refresh starts only
        /// after the first load completes.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {

            base.OnLoad(e);
            // Blocks refresh requests during the initial load; RefreshWatchlistAsync returns
            // immediately while this is true.
            _isRefreshing = true;
            try
            {
                ToggleUi(false);
                _cts = new CancellationTokenSource();

                // A null volSurgeFactor means no @VolSurgeFactor parameter is sent at all.
                var dt = await LoadBreakoutsAsync(
                    volSurgeFactor: null,
                    prevHighFactor: _activeHighFactor,
                    token: _cts.Token);

                // The key column is resolved and the derived columns added before binding, because
                // GetRowKey, state restore and price flashes depend on the key column, and bound
                // columns must exist when the grid attaches.
                ResolveKeyColumn(dt);
                EnsureDerivedColumns(dt);
                HardRebind(dt);
                // Runs after HardRebind so the grid already has a DataSource when its columns are
                // built.
                DefineArabicColumnsOnce(dt);

                InitializeContextMenu();

                SetupColoringRules();
                ApplyDefaultSortIfNone();

                EnableDoubleBuffering(dgvWatchlist);
                // Remove-then-add keeps exactly one subscription of each handler. Handlers run in
                // subscription order: ColoringExtra (added in DefineArabicColumnsOnce), then
                // Visuals, then ApplyPriceFlash, so for close cells the flash colours set last
                // win.
                dgvWatchlist.CellFormatting -= dgvWatchlist_CellFormatting_Visuals;
                dgvWatchlist.CellFormatting += dgvWatchlist_CellFormatting_Visuals;
                dgvWatchlist.CellFormatting -= ApplyPriceFlash;
                dgvWatchlist.CellFormatting += ApplyPriceFlash;
                StartPriceFlashTimer();

                // The rows are already visible with the procedure's own values; enrichment fills
                // indicators, scores and states afterwards.
                await EnrichAsync(dt, _cts.Token);
                // The await may resume after the form started closing; touching controls then
                // would fail.
                if (_isShuttingDown || IsDisposed) return;

                // Filtering and sorting happen after enrichment because both depend on the score
                // and state columns, which are empty until EnrichAsync fills them.
                ApplyGridFilter();
                ApplyDefaultSortIfNone();
                RestoreGridState();
                UpdateStockDetails();

                StartAutoRefresh(25000);
                Heartbeat("OnLoad");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors raised while the form is closing are dropped instead of shown.
                if (_isShuttingDown || IsDisposed) return;
                MessageBox.Show("تعذر تحميل قائمة الاختراقات:\n" + ex.Message);
            }
            finally
            {
                // Cleared in finally so a failed first load still lets later manual refreshes run.
                _isRefreshing = false;
                if (!_isShuttingDown && !IsDisposed) ToggleUi(true);
            }
        }

        /// <summary>
        /// The shutdown flag is set before cancelling, so any continuation woken by the
        /// cancellation sees it and exits without touching controls; errors are swallowed so
        /// closing always proceeds.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try
            {
                _isShuttingDown = true;
                CancelRunning();
                _autoRefreshTimer?.Stop();
                _autoRefreshTimer?.Dispose();
            }
            catch { }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Releases what OnFormClosing left: the flash timer, menu, price maps, shared font and the
        /// last token source.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            _priceFlashTimer?.Stop();
            _priceFlashTimer?.Dispose();
            _stockMenu?.Dispose();
            _lastPrices.Clear();
            _priceFlashes.Clear();
            _gridBoldFont.Dispose();
            _cts?.Dispose();
        }
        #endregion

        #region Top-level Buttons
        /// <summary>
        /// Returns to the default scan: no volume factor and a previous-high factor of 1.0000;
        /// _activeVolumeFactor becomes null, so the status line and later timer ticks use the
        /// default mode.
        /// </summary>
        private async void btnScanDefault_Click(object sender, EventArgs e)
        {
            await RefreshWatchlistAsync(null, 1.0000m, "تحديث يدوي");
        }

        /// <summary>
        /// Sends 1.3 and 1.01 to the procedure; because _activeVolumeFactor then holds a value,
        /// every later timer tick repeats this tightened scan until the default button is pressed.
        /// </summary>
        private async void btnScanWithParams_Click(object sender, EventArgs e)
        {
            await RefreshWatchlistAsync(1.3m, 1.01m, "تحديث بالمعاملات");
        }

        /// <summary>
        /// Reads _bs.DataSource, not the filtered view, so the export holds every loaded row and
        /// every table column, including columns that have no grid column.
        /// </summary>
        private void btnExport_Click(object sender, EventArgs e)
        {
            var dt = _bs.DataSource as DataTable;
            if (dt == null || dt.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات لتصديرها.", "تصدير", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using var sfd = new SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv",
                FileName = "ترشيحات_الأسهم.csv"
            };

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    ExportDataTableToCsv(dt, sfd.FileName);
                    MessageBox.Show("✅ تم التصدير بنجاح!", "تم", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("حدث خطأ أثناء التصدير:\n" + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Every header and value is wrapped in double quotes with inner quotes doubled, so commas
        /// and line breaks inside a value stay in one field; DBNull becomes an empty quoted field
        /// and numbers are written with the current culture's ToString. Encoding.UTF8 makes the
        /// StreamWriter write a byte order mark.
        /// </summary>
        private void ExportDataTableToCsv(DataTable table, string filePath)
        {
            using var sw = new StreamWriter(filePath, false, Encoding.UTF8);
            var headers = table.Columns.Cast<DataColumn>().Select(c => $"\"{c.ColumnName}\"").ToArray();
            sw.WriteLine(string.Join(",", headers));

            foreach (DataRow row in table.Rows)
            {
                var fields = row.ItemArray.Select(f => $"\"{f?.ToString()?.Replace("\"", "\"\"")}\"").ToArray();
                sw.WriteLine(string.Join(",", fields));
            }
        }
        #endregion

        #region Auto refresh
        /// <summary>
        /// Stops and disposes any earlier timer first, so repeated calls never leave two timers
        /// ticking.
        /// </summary>
        private void StartAutoRefresh(int intervalMs)
        {
            _autoRefreshTimer?.Stop();
            _autoRefreshTimer?.Dispose();
            _autoRefreshTimer = new Timer { Interval = intervalMs };
            _autoRefreshTimer.Tick += AutoRefreshTimer_Tick;
            _autoRefreshTimer.Start();
        }

        /// <summary>
        /// async void handler; RefreshWatchlistAsync catches its own errors, and showErrorDialog
        /// false keeps a failing database from raising a dialog on every tick, sending the message
        /// to the status label instead.
        /// </summary>
        private async void AutoRefreshTimer_Tick(object sender, EventArgs e)
        {
            // أثناء التحديث التلقائي نحافظ على آخر صيغة فحص.
            // الفحص المشدد يبقى مشدداً في الدورات التالية حتى يتغير باختيار المستخدم.
            await RefreshWatchlistAsync(_activeVolumeFactor, _activeHighFactor, "تحديث تلقائي", showErrorDialog: false);
        }
        #endregion

        #region Central Refresh Logic
        /// <summary>
        /// Step order matters: capture state, load, bind, filter, restore, enrich, sort, restore
        /// again. The new factors are stored only after the load succeeds, so a failed tightened
        /// scan leaves timer ticks on the previous mode.
        /// </summary>
        private async Task RefreshWatchlistAsync(decimal? volSurgeFactor, decimal prevHighFactor, string refreshSource, bool showErrorDialog = true)
        {
            // A request during an active refresh is ignored, not queued; the buttons are also
            // disabled while one runs.
            if (_isShuttingDown || IsDisposed || Disposing || _isRefreshing) return;
            _isRefreshing = true;
            // Stopped here and restarted in finally, so the 25-second interval counts from the end
            // of each refresh.
            _autoRefreshTimer?.Stop();
            ToggleUi(false);

            lblLastRefresh.Text = $"جارٍ التحديث… {DateTime.Now:HH:mm:ss}";

            // Any earlier token is cancelled before its source is disposed and replaced; work
            // still holding the old token ends with OperationCanceledException, which is ignored
            // below.
            CancelRunning();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var refreshToken = _cts.Token;

            try
            {
                // Captured once before the database call and again just before rebinding, so a
                // selection the user makes while the query runs is the one restored.
                CaptureGridState();

                var dt = await LoadBreakoutsAsync(
                    volSurgeFactor: volSurgeFactor,
                    prevHighFactor: prevHighFactor,
                    token: refreshToken);

                // The form or token may have changed while the procedure ran.
                refreshToken.ThrowIfCancellationRequested();
                if (_isShuttingDown || IsDisposed) return;

                ResolveKeyColumn(dt);
                EnsureDerivedColumns(dt);
                CaptureGridState();
                HardRebind(dt);
                // Saved only now, after a successful load, so the timer repeats the last scan that
                // actually worked.
                _activeVolumeFactor = volSurgeFactor;
                _activeHighFactor = prevHighFactor;

                // Columns are normally built in OnLoad; this covers a first load that failed
                // before reaching that step.
                if (!_columnsDefined) DefineArabicColumnsOnce(dt);

                // تطبيق الفلتر أولا ثم الاستعلام
                ApplyGridFilter();
                // Restoring right after the rebind keeps the grid from jumping while enrichment
                // runs; it is restored again at the end once the final values and sort are in
                // place.
                RestoreGridState();

                await EnrichAsync(dt, refreshToken);

                refreshToken.ThrowIfCancellationRequested();
                ApplyDefaultSortIfNone();
                RestoreGridState();
                UpdateStockDetails();
                Heartbeat(refreshSource);
            }
            catch (OperationCanceledException)
            {
                /* تجاهل الإلغاء */
            }
            catch (Exception ex)
            {
                // The message stays in the status label until the next successful Heartbeat
                // overwrites it.
                lblLastRefresh.Text = $"فشل التحديث: {DateTime.Now:HH:mm:ss} - {ex.Message}";
                Debug.WriteLine($"{refreshSource} error: {ex}");
                if (showErrorDialog && !_isShuttingDown && !IsDisposed)
                {
                    MessageBox.Show("تعذر تحديث قائمة الاختراقات:\n" + ex.Message,
                        "خطأ في التحديث", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                _isRefreshing = false;
                if (!_isShuttingDown && !IsDisposed)
                {
                    ToggleUi(true);
                    _autoRefreshTimer?.Start();
                }
            }
        }

        /// <summary>
        /// Runs the action at once on the UI thread or posts it with BeginInvoke from another
        /// thread, and drops it silently while closing or before the handle exists. EnrichAsync
        /// calls it from the UI thread, so there the action runs immediately.
        /// </summary>
        private void UI(Action a)
        {
            if (_isShuttingDown || IsDisposed) return;
            if (!IsHandleCreated) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(a); }
                catch { }
            }
            else a();
        }

        /// <summary>
        /// The history fetch is awaited from the UI context, so the code after it runs back on the
        /// UI thread; Parallel.ForEach then blocks that thread, which takes part in the work, until
        /// every row is analysed.
        /// </summary>
        private async Task EnrichAsync(DataTable dt, CancellationToken ct)
        {
            try
            {
                if (dt == null || dt.Rows.Count == 0 || ct.IsCancellationRequested) return;
                // History is fetched by numeric company id, so only these two id columns are
                // accepted; a table with neither is left without enrichment.
                var idCol = dt.Columns.Contains("رقم الشركة") ? "رقم الشركة" :
                            (dt.Columns.Contains("ID") ? "ID" : null);
                if (idCol == null) return;

                // Non-numeric ids are skipped and duplicates removed, e.g. id values "101", "101",
                // "ABC" give the list [101].
                var ids = dt.AsEnumerable()
                            .Select(r => r[idCol]?.ToString())
                            .Select(s => int.TryParse(s, out var x) ? (int?)x : null)
                            .Where(x => x.HasValue)
                            .Select(x => x.Value)
                            .Distinct()
                            .ToList();

                // 60 bars means up to 59 stored days plus the live row, enough for the 50-period
                // EMA in the trend check and the 26-period EMA plus 9-period signal of the MACD.
                var all = await FetchHistoryBatchByIdAsync(ids, 60, ct);

                // Workers only compute; each adds its row's pending values here, and all DataTable
                // writes happen later on the UI thread because DataTable does not support
                // concurrent writes.
                var updates = new System.Collections.Concurrent.ConcurrentBag<(
                    DataRow row,
                    Dictionary<string, object> sets,
                    string key,
                    Dictionary<string, object> toCache)>();

                // Leaves one core for the rest of the process; Math.Max keeps the value at 1 on a
                // single-core machine.
                var po = new ParallelOptions
                {
                    CancellationToken = ct,
                    MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
                };

                // Cancellation of ct stops the loop and surfaces as OperationCanceledException to
                // the caller.
                Parallel.ForEach(dt.AsEnumerable(), po, row =>
                {
                    ct.ThrowIfCancellationRequested();

                    // Rows without a numeric id get no update and keep whatever values they
                    // already hold.
                    if (!int.TryParse(row[idCol]?.ToString(), out var id)) return;
                    // An id with no history gets an empty Hist, so every indicator comes out NaN
                    // while the analysis still runs on the row's own columns.
                    if (!all.TryGetValue(id, out var h)) h = new Hist();

                    // === الاحتساب (ATR / RSI / MACD / Williams) ===
                    double atr = ComputeAtrLocal(h.H, h.L, h.C, _atrPeriod);
                    var rsiList = ComputeRsiLocal(h.C, 14);
                    double rsi = rsiList.Count > 0 ? rsiList[^1] : double.NaN;
                    var macdHistList = ComputeMacdHistLocal(h.C, 12, 26, 9);
                    double macd = macdHistList.Count > 0 ? macdHistList[^1] : double.NaN;
                    double w = ComputeWilliamsR(h.H, h.L, h.C, 14);
                    // Clamped to the −100..0 range of Williams %R; rounding to two decimals
                    // happens when it is stored.
                    double williams = double.IsNaN(w) ? double.NaN : Math.Max(-100.0, Math.Min(0.0, w));
                    // The previous bar's histogram value lets AnalyzeBreakout tell whether MACD
                    // momentum is strengthening.
                    double macdPrev = macdHistList.Count > 1 ? macdHistList[macdHistList.Count - 2] : double.NaN;

                    var analysis = AnalyzeBreakout(row, h, rsi, macd, macdPrev, williams);

                    var sets = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    // Indicator values are written only when their column exists; NaN becomes
                    // DBNull so the grid shows its null text.
                    if (row.Table.Columns.Contains("ATR_14")) sets["ATR_14"] = double.IsNaN(atr) ? DBNull.Value : atr;
                    if (row.Table.Columns.Contains("RSI_14")) sets["RSI_14"] = double.IsNaN(rsi) ? DBNull.Value : rsi;
                    if (row.Table.Columns.Contains("MACD_Hist")) sets["MACD_Hist"] = double.IsNaN(macd) ? DBNull.Value : macd;
                    if (row.Table.Columns.Contains("WilliamsR")) sets["WilliamsR"] = double.IsNaN(williams) ? DBNull.Value : Math.Round(williams, 2);
                    // These three keys are set without a column check; the UI loop below skips any
                    // key the table lacks.
                    sets["حالة الهدف"] = analysis.TargetState;
                    sets["أعلى الجلسة"] = Db(analysis.SessionHigh);
                    // The same ExtensionPct also fills the distance-from-entry column further
                    // down.
                    sets["أداء من الدخول%"] = Db(analysis.ExtensionPct);

                    if (row.Table.Columns.Contains("الردار")) sets["الردار"] = analysis.Radar;
                    if (row.Table.Columns.Contains("درجة الثقة")) sets["درجة الثقة"] = analysis.Score;
                    if (row.Table.Columns.Contains("قوة السيولة")) sets["قوة السيولة"] = Db(analysis.VolumeRatio);
                    if (row.Table.Columns.Contains("نسبة الاختراق%")) sets["نسبة الاختراق%"] = Db(analysis.BreakoutPct);
                    if (row.Table.Columns.Contains("جودة الإغلاق%")) sets["جودة الإغلاق%"] = Db(analysis.CloseLocationPct);
                    if (row.Table.Columns.Contains("البعد عن الدخول%")) sets["البعد عن الدخول%"] = Db(analysis.ExtensionPct);
                    if (row.Table.Columns.Contains("المخاطرة%")) sets["المخاطرة%"] = Db(analysis.RiskPct);
                    if (row.Table.Columns.Contains("العائد المتوقع%")) sets["العائد المتوقع%"] = Db(analysis.RewardPct);
                    if (row.Table.Columns.Contains("RR")) sets["RR"] = Db(analysis.Rr);
                    if (row.Table.Columns.Contains("حالة الاختراق")) sets["حالة الاختراق"] = analysis.State;
                    if (row.Table.Columns.Contains("سبب الترشيح")) sets["سبب الترشيح"] = analysis.Reason;
                    if (row.Table.Columns.Contains("تحذير")) sets["تحذير"] = analysis.Warning;

                    // Only names listed in _derivedCols are cached, with DBNull stored as null;
                    // rows whose key is empty still get their updates but no cache slot.
                    string key = null;
                    var toCache = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    if (!string.IsNullOrEmpty(_keyColumnResolved) && row.Table.Columns.Contains(_keyColumnResolved))
                    {
                        key = row[_keyColumnResolved]?.ToString();
                        if (!string.IsNullOrEmpty(key))
                        {
                            foreach (var dc in _derivedCols)
                            {
                                if (sets.TryGetValue(dc, out var v))
                                    toCache[dc] = v == DBNull.Value ? null : v;
                            }
                        }
                    }
                    updates.Add((row, sets, key, toCache));
                });

                // Nothing is written if the refresh was cancelled while rows were being analysed.
                UI(() =>
                {
                    if (ct.IsCancellationRequested) return;

                    // Re-captures selection and scroll just before the values change, so the
                    // RestoreGridState that follows in OnLoad or RefreshWatchlistAsync puts back
                    // what the user had at this moment.
                    CaptureGridState();
                    foreach (var u in updates)
                    {
                        foreach (var kv in u.sets)
                        {
                            // kv.Value ?? DBNull.Value turns a null text into DBNull, since
                            // DataRow cells do not accept null.
                            if (u.row.Table.Columns.Contains(kv.Key))
                                u.row[kv.Key] = kv.Value ?? DBNull.Value;
                        }

                        if (!string.IsNullOrEmpty(u.key))
                        {
                            // One slot per key is created on first sight and then overwritten
                            // field by field on later refreshes.
                            if (!_derivedCache.TryGetValue(u.key, out var slot))
                            {
                                slot = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                                _derivedCache[u.key] = slot;
                            }
                            foreach (var kv in u.toCache) slot[kv.Key] = kv.Value;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Logged and rethrown so the calling refresh shows or records the error.
                Debug.WriteLine($"EnrichAsync error: {ex}");
                throw;
            }
        }

        // مساعد حقن مجمّع — يجلب آخر (bars) شمعة (يوم) لكل ID
        // → يضيف صف اليوم الحي من جدول DailyPrice الحالي بعد التاريخ
        private async Task<Dictionary<int, Hist>> FetchHistoryBatchByIdAsync(List<int> ids, int bars, CancellationToken ct)
        {
            // Returns an empty map without opening a connection when there are no ids or the bar
            // count is not positive.
            var result = new Dictionary<int, Hist>();
            if (ids == null || ids.Count == 0 || bars <= 0) return result;

            var need = new List<int>();
            foreach (var id in ids.Distinct())
            {
                // An id is served from the cache only while its age is below _histTtl; with the
                // TimeSpan.Zero set here the age is never below it, so every id is queried.
                if (_histCacheById.TryGetValue(id, out var pack) && (DateTime.UtcNow - pack.fetchedUtc) < _histTtl)
                    result[id] = pack.hist;
                else
                    need.Add(id);
            }
            if (need.Count == 0) return result;

            // IN (...)
            var inList = new StringBuilder();
            // One int parameter per id keeps the ids out of the SQL text, e.g. ids [7, 9] produce
            // "IN (@p0,@p1)"; both CTEs reuse the same list and parameters. The id count plus
            // @Bars must stay within SQL Server's limit of 2100 parameters per command.
            var pars = new List<SqlParameter>();
            for (int i = 0; i < need.Count; i++)
            {
                if (i > 0) inList.Append(",");
                inList.Append($"@p{i}");
                pars.Add(new SqlParameter($"@p{i}", SqlDbType.Int) { Value = need[i] });
            }

            // أولاً خذ تاريخ الجدول (بدون بدء/نهاية، رتّب تنازلياً وقُصّ)
            // لاحقاً نضيف صف "اليوم" الحي (cur) ثم نُعيد الترتيب تصاعدياً في النتيجة
            string sql = $@"
WITH Hist AS (
  SELECT
      H.[ID],
      H.[OPEN_Price] AS OpenPrice,
      H.[HIGH],
      H.[LOW],
      H.[LAST]       AS ClosePrice,
      H.[History_date],
      ROW_NUMBER() OVER (PARTITION BY H.[ID] ORDER BY H.[History_date] DESC) AS rn
  FROM [manager-q].[dbo].[DailyPrice_History] H WITH (INDEX(IX_DPH_ID_Date))
  WHERE H.[ID] IN ({inList})
),
HistCut AS (
  SELECT [ID], OpenPrice, [HIGH], [LOW], ClosePrice, [History_date], 0 AS ord
  FROM Hist
  WHERE rn <= (@Bars - 1)  -- خذ (Bars-1) فقط من التاريخ
),
Cur AS (
  SELECT
      D.[ID],
      D.[OPEN_Price] AS OpenPrice,
      D.[HIGH],
      D.[LOW],
      D.[LAST]       AS ClosePrice,
      CAST(SYSDATETIME() AS datetime) AS History_date,
      1 AS ord
  FROM [manager-q].[dbo].[DailyPrice] D WITH (NOLOCK)
  WHERE D.[ID] IN ({inList})
)
SELECT X.[ID], X.OpenPrice, X.[HIGH], X.[LOW], X.ClosePrice, X.[History_date]
FROM (
    SELECT * FROM HistCut
    UNION ALL
    SELECT * FROM Cur
) X
ORDER BY X.[ID], X.ord, X.[History_date] ASC;";

            // Per id the query returns up to @Bars − 1 of the newest DailyPrice_History rows,
            // sorted oldest first, then the single live DailyPrice row stamped with the server
            // time; ord 1 keeps the live row last. E.g. with @Bars 60 an id gets at most 59
            // history rows plus one live row.
            await using var conn = Database.GetConnection();
            await using var cmd = new SqlCommand(sql, conn);
            foreach (var p in pars) cmd.Parameters.Add(p);
            cmd.Parameters.Add(new SqlParameter("@Bars", SqlDbType.Int) { Value = bars });

            // From here the method may continue on a pool thread; it only touches local data and
            // _histCacheById, never controls.
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await using var rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            var map = new Dictionary<int, Hist>();
            while (await rd.ReadAsync(ct).ConfigureAwait(false))
            {
                // Rows arrive grouped by id and in time order, so appending in read order gives
                // oldest-first lists ending with the live row.
                int id = Convert.ToInt32(rd["ID"]);
                if (!map.TryGetValue(id, out var h))
                    map[id] = h = new Hist();

                // A null or unparseable price is stored as NaN rather than skipped, keeping the
                // four lists the same length.
                h.O.Add(GetDouble(rd["OpenPrice"], double.NaN));
                h.H.Add(GetDouble(rd["HIGH"], double.NaN));
                h.L.Add(GetDouble(rd["LOW"], double.NaN));
                h.C.Add(GetDouble(rd["ClosePrice"], double.NaN));
            }

            // Only ids that returned rows are cached and returned; ids with no rows are simply
            // absent from the result.
            foreach (var kv in map)
            {
                _histCacheById[kv.Key] = (DateTime.UtcNow, kv.Value);
                result[kv.Key] = kv.Value;
            }

            return result;
        }

        /// <summary>
        /// Runs the scan procedure with a 120-second timeout, loads the result into a new
        /// DataTable, then normalises it: alias columns copy values under the fixed names the rest
        /// of the form reads, and missing derived columns are added empty. A null factor sends no
        /// parameter at all.
        /// </summary>
        private async Task<DataTable> LoadBreakoutsAsync(decimal? volSurgeFactor, decimal? prevHighFactor, CancellationToken token)
        {
            var dt = new DataTable();

            await using var conn = Database.GetConnection();
            await using var cmd = new SqlCommand("dbo.sp_ScanBreakouts", conn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 120
            };

            // معاملات الفحص المشدد مرتبطة بتعريف الإجراء في قاعدة البيانات،
            // لذلك يفترض الكود وجودها ولا يختبر DataParameters.
            if (volSurgeFactor.HasValue)
                cmd.Parameters.Add(new SqlParameter("@VolSurgeFactor", SqlDbType.Decimal) { Precision = 10, Scale = 4, Value = volSurgeFactor.Value });
            // Precision 10 and scale 4 carry values such as 1.0100 through without rounding.
            if (prevHighFactor.HasValue)
                cmd.Parameters.Add(new SqlParameter("@PrevHighFactor", SqlDbType.Decimal) { Precision = 10, Scale = 4, Value = prevHighFactor.Value });

            await conn.OpenAsync(token).ConfigureAwait(false);
            await using (var reader = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false))
            {
                // BeginLoadData suspends notifications, index maintenance and constraints while
                // Load copies the reader.
                dt.BeginLoadData();
                dt.Load(reader);
                dt.EndLoadData();
            }

            // Each fixed-name column is added only if absent, copying and converting from the
            // first alias found; if no alias exists the column is not created, so code reading it
            // by that name needs it to be present.
            EnsureAliasColumn(dt, target: "Symbol", candidates: SYMBOL_ALIASES, type: typeof(string));
            EnsureAliasColumn(dt, target: "الإغلاق", candidates: CLOSE_ALIASES, type: typeof(double));
            EnsureAliasColumn(dt, target: "سعر الدخول", candidates: ENTRY_ALIASES, type: typeof(double));
            EnsureAliasColumn(dt, target: "إيقاف الخسارة", candidates: STOP_ALIASES, type: typeof(double));

            // Indicator columns start empty; EnrichAsync fills them.
            AddIfMissing(dt, "ATR_14", typeof(double));
            AddIfMissing(dt, "RSI_14", typeof(double));
            AddIfMissing(dt, "MACD_Hist", typeof(double));
            AddIfMissing(dt, "WilliamsR", typeof(double));
            AddIfMissing(dt, "الردار", typeof(string));

            // The exit-price column is copied from an alias when one exists, otherwise the next
            // line adds it empty, so it always exists afterwards.
            EnsureAliasColumn(dt, target: "سعرالخروج", candidates: new[] { "سعرالخروج", "سعر الخروج", "Target", "TargetPrice", "TakeProfit" }, type: typeof(double));
            AddIfMissing(dt, "سعرالخروج", typeof(double));
            AddIfMissing(dt, "التغير%", typeof(double));
            AddIfMissing(dt, "Signal", typeof(string));
            AddIfMissing(dt, "قرب الدخول", typeof(string));
            AddIfMissing(dt, "قوة السيولة", typeof(double));
            AddIfMissing(dt, "نسبة الاختراق%", typeof(double));
            AddIfMissing(dt, "جودة الإغلاق%", typeof(double));
            AddIfMissing(dt, "البعد عن الدخول%", typeof(double));
            AddIfMissing(dt, "المخاطرة%", typeof(double));
            AddIfMissing(dt, "العائد المتوقع%", typeof(double));
            AddIfMissing(dt, "RR", typeof(double));
            AddIfMissing(dt, "حالة الاختراق", typeof(string));
            // Typed int so the score sorts numerically and can be compared in RowFilter
            // expressions.
            AddIfMissing(dt, "درجة الثقة", typeof(int));
            AddIfMissing(dt, "سبب الترشيح", typeof(string));
            AddIfMissing(dt, "تحذير", typeof(string));
            // Runs last because it writes the near-entry column added above.
            ComputeRiskProximityStatic(dt);
            return dt;
        }
        #endregion

        #region Columns / Coloring ثابت
        /// <summary>
        /// Rebuilds the grid's column set from a fixed list of fifteen bound columns, whatever else
        /// the table holds; called once thanks to the _columnsDefined guard.
        /// </summary>
        private void DefineArabicColumnsOnce(DataTable source)
        {
            if (_columnsDefined || source == null) return;
            dgvWatchlist.AutoGenerateColumns = false;
            dgvWatchlist.Columns.Clear();

            // الأعمدة العربية
            AddTextCol("رقم الشركة", "رقم الشركة");
            AddTextCol("اسم الشركة", "اسم الشركة");
            // The Visuals formatting handler finds the close and change columns by these header
            // texts, so renaming these headers turns off their arrows and colours.
            AddTextCol("الإغلاق", "الإغلاق", "N2");
            AddTextCol("التغير%", "التغير%", "+0.00;-0.00;0.00");
            AddTextCol("سعر الدخول", "سعر الدخول", "N2");
            // Header and data name differ here; AddTextCol names each column after its data
            // property, so lookups by column name use the data name.
            AddTextCol("هدف الخروج", "سعرالخروج", "N2");
            AddTextCol("أعلى الجلسة", "أعلى الجلسة", "N2");
            // The header carries a space before %; the bound data name does not.
            AddTextCol("أداء من الدخول %", "أداء من الدخول%", "+0.00;-0.00;0.00");
            AddTextCol("حالة الهدف", "حالة الهدف");
            AddTextCol("جودة الإغلاق %", "جودة الإغلاق%", "N0");
            AddTextCol("الردار", "الردار");
            AddTextCol("درجة الثقة", "درجة الثقة", "N0");
            AddTextCol("حالة الاختراق", "حالة الاختراق");
            AddTextCol("سبب الترشيح", "سبب الترشيح");
            AddTextCol("تحذير", "تحذير");
            // Set before styling, so later refreshes skip this whole method.
            _columnsDefined = true;

            // مظهر الشبكة
            dgvWatchlist.RowHeadersVisible = false;
            dgvWatchlist.AllowUserToAddRows = false;
            dgvWatchlist.ReadOnly = true;
            dgvWatchlist.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvWatchlist.MultiSelect = false;
            dgvWatchlist.BackgroundColor = Color.FromArgb(241, 245, 249);
            dgvWatchlist.BorderStyle = BorderStyle.None;
            dgvWatchlist.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            dgvWatchlist.GridColor = Color.FromArgb(226, 232, 240);
            dgvWatchlist.EnableHeadersVisualStyles = false;
            dgvWatchlist.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgvWatchlist.ColumnHeadersHeight = 52;
            dgvWatchlist.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(232, 241, 250);
            dgvWatchlist.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(30, 50, 70);
            dgvWatchlist.ColumnHeadersDefaultCellStyle.Font = _gridBoldFont;
            dgvWatchlist.ColumnHeadersVisible = true;
            dgvWatchlist.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(232, 241, 250);
            dgvWatchlist.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.FromArgb(30, 50, 70);
            dgvWatchlist.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgvWatchlist.Font = Font;
            dgvWatchlist.DefaultCellStyle.Font = _gridBoldFont;
            dgvWatchlist.RowsDefaultCellStyle.Font = _gridBoldFont;
            dgvWatchlist.AlternatingRowsDefaultCellStyle.Font = _gridBoldFont;
            dgvWatchlist.DefaultCellStyle.Padding = new Padding(6, 7, 6, 7);
            dgvWatchlist.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // DBNull cells display as a dash.
            dgvWatchlist.DefaultCellStyle.NullValue = "—";
            // With wrapping on, displayed rows grow to fit long reason and warning texts.
            dgvWatchlist.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells;
            dgvWatchlist.RowTemplate.Height = 48;
            dgvWatchlist.DefaultCellStyle.BackColor = Color.White;
            dgvWatchlist.DefaultCellStyle.ForeColor = Color.FromArgb(15, 23, 42);
            dgvWatchlist.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 237, 252);
            dgvWatchlist.DefaultCellStyle.SelectionForeColor = Color.FromArgb(20, 45, 70);
            dgvWatchlist.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgvWatchlist.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
            if (dgvWatchlist.Columns.Contains("سبب الترشيح"))
            {
                dgvWatchlist.Columns["سبب الترشيح"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                dgvWatchlist.Columns["سبب الترشيح"].MinimumWidth = 300;
                dgvWatchlist.Columns["سبب الترشيح"].Width = 370;
            }
            if (dgvWatchlist.Columns.Contains("تحذير"))
            {
                dgvWatchlist.Columns["تحذير"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                dgvWatchlist.Columns["تحذير"].MinimumWidth = 260;
                dgvWatchlist.Columns["تحذير"].Width = 310;
            }
            // Freezing the name column also freezes every column before it in display order, here
            // the company-number column.
            if (dgvWatchlist.Columns.Contains("اسم الشركة"))
                dgvWatchlist.Columns["اسم الشركة"].Frozen = true;

            // Subscribed with +=, so running this twice would colour twice; the _columnsDefined
            // guard keeps it to one subscription.
            dgvWatchlist.CellFormatting += dgvWatchlist_CellFormatting_ColoringExtra;
        }

        /// <summary>
        /// E.g. close 10.04 against entry 10.00 gives |0.04 / 10| = 0.004, within 0.005, so the
        /// flag is yes; 10.06 gives 0.006, so no. A missing column, unparseable value or
        /// non-positive entry gives the not-available text.
        /// </summary>
        private void ComputeRiskProximityStatic(DataTable dt)
        {
            string priceCol = FindExistingColumn(dt, "الإغلاق", "الاغلاق", "Close", "LAST");
            string entryCol = FindExistingColumn(dt, "سعر الدخول", "EntryPrice", "ENTRY_PRICE", "rate_under");

            foreach (DataRow row in dt.Rows)
            {
                double price = GetDouble(priceCol != null ? row[priceCol] : null);
                double entry = GetDouble(entryCol != null ? row[entryCol] : null);

                if (!double.IsNaN(price) && !double.IsNaN(entry) && entry > 0)
                {
                    double diff = Math.Abs((price - entry) / entry);
                    row["قرب الدخول"] = (diff <= (double)_nearEntryThresholdDec) ? "نعم" : "لا";
                }
                else
                {
                    row["قرب الدخول"] = "غير متاح";
                }
            }
        }

        /// <summary>
        /// Programmatic sort mode stops the grid sorting on its own; header clicks go through
        /// dgvWatchlist_ColumnHeaderMouseClick, which sorts the DataView. Widths are 170 for the
        /// name, 220 for radar and the two state columns, 115 otherwise.
        /// </summary>
        private void AddTextCol(string header, string dataProp, string? fmt = null)
        {
            var col = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                DataPropertyName = dataProp,
                Name = dataProp,
                SortMode = DataGridViewColumnSortMode.Programmatic,
                Width = dataProp == "اسم الشركة" ? 170 :
                        (dataProp == "الردار" || dataProp == "حالة الاختراق" || dataProp == "حالة الهدف")
                        ? 220 : 115,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            };
            if (!string.IsNullOrEmpty(fmt)) col.DefaultCellStyle.Format = fmt;
            dgvWatchlist.Columns.Add(col);
        }

        /// <summary>
        /// Called after binding; the selection colours repeat those set in DefineArabicColumnsOnce.
        /// </summary>
        private void SetupColoringRules()
        {
            _adviceBuyBack = Color.FromArgb(232, 248, 239);
            _adviceSellBack = Color.FromArgb(253, 236, 234);
            _adviceCautionBack = Color.FromArgb(255, 249, 235);
            _nearEntryBack = Color.FromArgb(255, 249, 230);
            _hitTargetBack = Color.FromArgb(230, 255, 230);
            _invalidBack = Color.FromArgb(255, 230, 230);

            // ألوان التحديد الخفيفة
            dgvWatchlist.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 237, 252);
            dgvWatchlist.DefaultCellStyle.SelectionForeColor = Color.FromArgb(20, 45, 70);
        }

        /// <summary>
        /// Chooses styles by the column's bound data name and reads values from the underlying
        /// DataRow, not from the formatted cell text.
        /// </summary>
        private void dgvWatchlist_CellFormatting_ColoringExtra(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var colName = dgvWatchlist.Columns[e.ColumnIndex]?.DataPropertyName ?? "";
            var row = dgvWatchlist.Rows[e.RowIndex];
            var drv = row?.DataBoundItem as DataRowView;
            if (drv == null) return;
            var dr = drv.Row;

            if (colName.Equals("Symbol", StringComparison.OrdinalIgnoreCase) || colName == "اسم الشركة" || colName == "Name")
                e.CellStyle.Font = _gridBoldFont;

            // RSI
            if (colName == "RSI_14" && dr["RSI_14"] != DBNull.Value)
            {
                double rsi = GetDouble(dr["RSI_14"]);
                if (!double.IsNaN(rsi))
                {
                    // RSI at or below 30 is shaded blue, at or above 70 orange; values in between
                    // keep the default style.
                    if (rsi <= 30) { e.CellStyle.BackColor = Color.FromArgb(230, 240, 255); e.CellStyle.ForeColor = Color.RoyalBlue; e.CellStyle.Font = _gridBoldFont; }
                    else if (rsi >= 70) { e.CellStyle.BackColor = Color.FromArgb(255, 240, 230); e.CellStyle.ForeColor = Color.FromArgb(155, 65, 30); e.CellStyle.Font = _gridBoldFont; }
                }
            }

            // MACD_Hist
            if (colName == "MACD_Hist" && dr["MACD_Hist"] != DBNull.Value)
            {
                double macd = GetDouble(dr["MACD_Hist"]);
                if (!double.IsNaN(macd))
                {
                    e.CellStyle.ForeColor = macd >= 0 ? Color.SeaGreen : Color.Firebrick;
                    // Bold only when the histogram is clearly away from zero, above 0.001 in size.
                    if (Math.Abs(macd) > 0.001) e.CellStyle.Font = _gridBoldFont;
                }
            }


            // الردار
            if (colName == "الردار")
            {
                string radar = dr["الردار"]?.ToString() ?? "";
                // Checked in this order, so a radar text with both a weakness keyword and a
                // strength keyword is shown red.
                if (radar.Contains("ضعف") || radar.Contains("خروج"))
                {
                    e.CellStyle.BackColor = Color.MistyRose; e.CellStyle.ForeColor = Color.DarkRed; e.CellStyle.Font = _gridBoldFont;
                }
                else if (radar.Contains("اندفاع") || radar.Contains("تأكيد"))
                {
                    e.CellStyle.BackColor = Color.Honeydew; e.CellStyle.ForeColor = Color.DarkGreen; e.CellStyle.Font = _gridBoldFont;
                }
                else if (radar.Contains("مراقبة") || radar.Contains("تطارد"))
                {
                    e.CellStyle.BackColor = Color.FromArgb(233, 239, 247); e.CellStyle.ForeColor = Color.FromArgb(65, 83, 110); e.CellStyle.Font = _gridBoldFont;
                }
            }

            // درجة الثقة
            if (colName == "درجة الثقة" && dr[colName] != DBNull.Value)
            {
                // Bands: 80 and above deep green, 65–79 light green, 50–64 blue-grey, below 50
                // red; e.g. 72 gets the light green back colour and dark green text.
                int score = Convert.ToInt32(dr[colName]);
                e.CellStyle.BackColor = score >= 80 ? Color.FromArgb(229, 246, 236) : score >= 65 ? Color.FromArgb(238, 248, 241) : score >= 50 ? Color.FromArgb(225, 234, 246) : Color.FromArgb(253, 237, 239);
                e.CellStyle.ForeColor = score >= 65 ? Color.DarkGreen : score >= 50 ? Color.FromArgb(65, 83, 110) : Color.DarkRed;
                e.CellStyle.Font = _gridBoldFont;
            }

            // حالة الاختراق
            if (colName == "حالة الاختراق" || colName == "حالة الهدف")
            {
                string state = S(dr[colName]);
                e.CellStyle.Font = _gridBoldFont;
                // A text with the retreat word is never green even when it starts with the
                // achieved word, so the hit-then-retreated state falls to the red branch.
                if (!state.Contains("تراجع") && (state.Contains("قوي") || state.Contains("مؤكد") || state.StartsWith("تحقق")))
                {
                    e.CellStyle.BackColor = Color.Honeydew; e.CellStyle.ForeColor = Color.DarkGreen;
                }
                else if (state.Contains("فاشل") || state.Contains("خطر") || state.Contains("تراجع"))
                {
                    e.CellStyle.BackColor = Color.MistyRose; e.CellStyle.ForeColor = Color.DarkRed;
                }
                else
                {
                    e.CellStyle.BackColor = Color.FromArgb(233, 239, 247); e.CellStyle.ForeColor = Color.FromArgb(65, 83, 110);
                }
            }

            // Any warning other than the exact none text is red, including an empty cell, because
            // S returns an empty string for DBNull.
            if (colName == "تحذير" && !string.Equals(S(dr[colName]), "لا يوجد", StringComparison.OrdinalIgnoreCase))
            {
                e.CellStyle.BackColor = Color.MistyRose;
                e.CellStyle.ForeColor = Color.DarkRed;
            }
        }
        #endregion

        #region Header sort logic (Minimal & Robust)
        // الترتيب الآمن بدون تداخل مع فلتر النص
        private void dgvWatchlist_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Clicking the remembered column flips its direction; a different column starts
            // ascending. The row filter is left as it is.
            if (e.ColumnIndex < 0) return;

            var col = dgvWatchlist.Columns[e.ColumnIndex];
            var prop = col.DataPropertyName;
            if (string.IsNullOrEmpty(prop)) return;

            // عدّل اتجاه آخر ترتيب فقط (لا تضع RowFilter)
            if (_lastSortColumn == prop)
                _lastSortDirection = _lastSortDirection == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;
            else
            {
                _lastSortColumn = prop;
                _lastSortDirection = ListSortDirection.Ascending;
            }

            // The new sort is applied at once through the same routine used after every rebind.
            ApplyDefaultSortIfNone();
        }

        /// <summary>
        /// Re-applies the remembered column and direction to the table's DefaultView on every call,
        /// which also sorts _bs; a default is chosen first only when none is remembered: score
        /// descending, else name ascending, else the first column.
        /// </summary>
        private void ApplyDefaultSortIfNone()
        {
            var dt = _bs.DataSource as DataTable;
            if (dt == null) return;

            bool hasColumn = string.IsNullOrEmpty(_lastSortColumn);
            if (hasColumn)
            {
                _lastSortColumn = dt.Columns.Contains("درجة الثقة") ? "درجة الثقة" : dt.Columns.Contains("اسم الشركة") ? "اسم الشركة" : dt.Columns.Contains("Name") ? "Name" : dt.Columns[0].ColumnName;
                _lastSortDirection = _lastSortColumn == "درجة الثقة" ? ListSortDirection.Descending : ListSortDirection.Ascending;
            }

            string dir = _lastSortDirection == ListSortDirection.Descending ? "DESC" : "ASC";
            // If the remembered column is missing from the new table, no sort is set and the
            // header glyphs keep their previous state.
            if (dt.Columns.Contains(_lastSortColumn))
            {
                // Brackets let column names with spaces or % be used in the Sort expression.
                dt.DefaultView.Sort = "[" + _lastSortColumn + "] " + dir;

                // HeaderCell الآمن
                foreach (DataGridViewColumn c in dgvWatchlist.Columns)
                    c.HeaderCell.SortGlyphDirection =
                        c.DataPropertyName == _lastSortColumn
                            ? (_lastSortDirection == ListSortDirection.Ascending
                                ? System.Windows.Forms.SortOrder.Ascending
                                : System.Windows.Forms.SortOrder.Descending)
                            : System.Windows.Forms.SortOrder.None;
            }
        }
        #endregion

        #region State helpers
        /// <summary>
        /// Resets every saved field first, so a capture on an empty grid or without a key column
        /// leaves nothing for RestoreGridState to restore.
        /// </summary>
        private void CaptureGridState()
        {
            _savedSelectedKeys.Clear();
            _savedCurrentKey = null;
            _savedCurrentColIndex = -1;
            _savedFirstDisplayedRow = -1;
            _savedFirstDisplayedKey = null;
            _savedHorizontalOffset = dgvWatchlist.HorizontalScrollingOffset;

            if (dgvWatchlist.Rows.Count == 0) return;

            if (string.IsNullOrEmpty(_keyColumnResolved))
                return;

            // MultiSelect is off, so this normally saves at most one key.
            foreach (DataGridViewRow r in dgvWatchlist.SelectedRows)
            {
                string key = GetRowKey(r);
                if (!string.IsNullOrEmpty(key))
                    _savedSelectedKeys.Add(key);
            }

            if (dgvWatchlist.CurrentRow != null)
            {
                _savedCurrentColIndex = dgvWatchlist.CurrentCell?.ColumnIndex ?? -1;
                _savedCurrentKey = GetRowKey(dgvWatchlist.CurrentRow);
            }

            if (dgvWatchlist.FirstDisplayedScrollingRowIndex >= 0)
            {
                _savedFirstDisplayedRow = dgvWatchlist.FirstDisplayedScrollingRowIndex;
                _savedFirstDisplayedKey = GetRowKey(dgvWatchlist.Rows[_savedFirstDisplayedRow]);
            }
        }

        /// <summary>
        /// Rows are matched by key, not index, because the rebound table may have rows added,
        /// removed or reordered; keys that vanished are simply not reselected. Exceptions, such as
        /// setting CurrentCell to a hidden cell, are swallowed so a restore problem never breaks a
        /// refresh.
        /// </summary>
        private void RestoreGridState()
        {
            if (dgvWatchlist.Rows.Count == 0) return;

            if (string.IsNullOrEmpty(_keyColumnResolved))
                return;

            try
            {
                // Sorting first makes the row indexes final before the scroll position is set from
                // them.
                ApplyDefaultSortIfNone();

                dgvWatchlist.ClearSelection();
                if (_savedSelectedKeys.Count > 0)
                {
                    foreach (DataGridViewRow r in dgvWatchlist.Rows)
                    {
                        string key = GetRowKey(r);
                        if (!string.IsNullOrEmpty(key) && _savedSelectedKeys.Contains(key))
                            r.Selected = true;
                    }
                }

                if (!string.IsNullOrEmpty(_savedCurrentKey))
                {
                    foreach (DataGridViewRow r in dgvWatchlist.Rows)
                    {
                        string key = GetRowKey(r);
                        if (key == _savedCurrentKey)
                        {
                            // A saved column index that is out of range falls back to the first
                            // column.
                            int ci = (_savedCurrentColIndex >= 0 && _savedCurrentColIndex < dgvWatchlist.Columns.Count)
                                ? _savedCurrentColIndex : 0;
                            dgvWatchlist.CurrentCell = r.Cells[ci];
                            break;
                        }
                    }
                }

                // The non-null check stops rows with a null key from matching when no top-row key
                // was saved.
                int firstRow = dgvWatchlist.Rows.Cast<DataGridViewRow>()
                    .FirstOrDefault(r => GetRowKey(r) == _savedFirstDisplayedKey && _savedFirstDisplayedKey != null)?.Index ?? -1;
                if (firstRow >= 0)
                    _savedFirstDisplayedRow = firstRow;

                if (_savedFirstDisplayedRow >= 0 && _savedFirstDisplayedRow < dgvWatchlist.Rows.Count)
                    dgvWatchlist.FirstDisplayedScrollingRowIndex = _savedFirstDisplayedRow;

                dgvWatchlist.HorizontalScrollingOffset = _savedHorizontalOffset;
            }
            catch { }
        }

        /// <summary>
        /// Returns the key cell's text, an empty string for DBNull, or null for unbound rows and
        /// when no key column is resolved.
        /// </summary>
        private string GetRowKey(DataGridViewRow r)
        {
            if (r?.DataBoundItem is DataRowView drv &&
                !string.IsNullOrEmpty(_keyColumnResolved) &&
                drv.Row.Table.Columns.Contains(_keyColumnResolved))
            {
                return drv.Row[_keyColumnResolved]?.ToString();
            }
            return null;
        }

        /// <summary>
        /// Alias order sets priority, so the company-number column is preferred over ID, Symbol and
        /// the rest; the first successful match is kept for the life of the form.
        /// </summary>
        private void ResolveKeyColumn(DataTable dt)
        {
            if (dt == null) return;
            if (_keyColumnResolved != null) return;
            foreach (var cand in _keyColumnAliases)
                if (dt.Columns.Contains(cand)) { _keyColumnResolved = cand; break; }
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Only the scan and export buttons are toggled; search, filter, help and the top-picks
        /// button stay usable during a refresh.
        /// </summary>
        private void ToggleUi(bool enabled)
        {
            btnScanDefault.Enabled = enabled;
            btnScanWithParams.Enabled = enabled;
            btnExportCsv.Enabled = enabled;
        }

        /// <summary>
        /// Adds any derived name still missing as an object column; LoadBreakoutsAsync already adds
        /// most with typed columns, so this mainly creates the target-state, session-high and
        /// performance-from-entry columns unless the procedure returns them.
        /// </summary>
        private void EnsureDerivedColumns(DataTable dt)
        {
            foreach (var c in _derivedCols)
            {
                if (!dt.Columns.Contains(c))
                    dt.Columns.Add(c, typeof(object));
            }
        }

        /// <summary>
        /// Copies cached values onto rows whose key has a slot, turning null back into DBNull;
        /// columns missing from the table and names missing from the slot are left as they are.
        /// </summary>
        private void RestoreDerivedFromCache(DataTable dt, string keyCol)
        {
            if (string.IsNullOrEmpty(keyCol)) return;
            if (!dt.Columns.Contains(keyCol)) return;

            foreach (DataRow row in dt.Rows)
            {
                string key = row[keyCol]?.ToString();
                if (string.IsNullOrEmpty(key))
                    continue;
                if (_derivedCache.TryGetValue(key, out var slot))
                {
                    foreach (var c in _derivedCols)
                    {
                        if (dt.Columns.Contains(c) && slot.TryGetValue(c, out var v))
                            row[c] = v ?? DBNull.Value;
                    }
                }
            }
        }

        /// <summary>
        /// DoubleBuffered is a protected property of Control, so it is set through reflection; if
        /// that fails the grid simply runs without double buffering.
        /// </summary>
        private void EnableDoubleBuffering(DataGridView grid)
        {
            try
            {
                typeof(DataGridView).InvokeMember(
                    "DoubleBuffered",
                    BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.NonPublic,
                    null, grid, new object[] { true });
            }
            catch { }
        }

        /// <summary>
        /// The mode text follows _activeVolumeFactor, so a scan with a null volume factor reads as
        /// default even if the high factor differs.
        /// </summary>
        private void Heartbeat(string where)
        {
            Text = "خبير الاختراقات الذهبية";
            lblLastRefresh.Text = $"آخر تحديث: {DateTime.Now:HH:mm:ss} | تلقائي: 25 ثانية | {(_activeVolumeFactor.HasValue ? "فحص مشدد" : "فحص افتراضي")}";
            UpdateStockDetails();
        }
        #endregion

        #region Search/Filter
        private void txtSearch_TextChanged(object sender, EventArgs e)
        {
            ApplyGridFilter();
        }

        /// <summary>
        /// Builds a DataView RowFilter. Each search character is escaped for the filter language:
        /// single quotes doubled, and [, ], % and * wrapped in brackets so LIKE treats them
        /// literally; e.g. 50% becomes 50[%]. An empty search gives LIKE '%%', which puts no limit
        /// on non-null values.
        /// </summary>
        private void ApplyGridFilter()
        {
            string search = string.Concat((txtSearch?.Text ?? string.Empty)
                .Select(c => c switch { '\'' => "''", '[' => "[[]", ']' => "[]]", '%' => "[%]", '*' => "[*]", _ => c.ToString() }));
            var dt = _bs.DataSource as DataTable;
            if (dt == null)
                return;

            // Symbol is preferred for the first term, Name over the company-name column for the
            // second, and the two terms are joined with OR.
            string symbolCol = dt.Columns.Contains("Symbol") ? "Symbol" : null;
            string nameCol = dt.Columns.Contains("Name") ? "Name"
                : (dt.Columns.Contains("اسم الشركة") ? "اسم الشركة" : null);

            // With neither column the filter is left untouched, so the opportunity choice is not
            // applied either.
            if (symbolCol == null && nameCol == null)
                return;

            string searchFilter = "";
            if (symbolCol != null)
                searchFilter += $"Convert({symbolCol}, 'System.String') LIKE '%{search}%'";
            if (nameCol != null)
            {
                if (searchFilter.Length > 0) searchFilter += " OR ";
                searchFilter += $"Convert([{nameCol}], 'System.String') LIKE '%{search}%'";
            }

            string opportunityFilter = cmbOpportunityFilter?.SelectedItem?.ToString() ?? "كل الفرص";
            // These are the exact state texts AnalyzeBreakout writes; a state text changed there
            // must be changed here too. The high-risk option also takes any row whose risk
            // percentage is above 4.
            string statusFilter = opportunityFilter switch
            {
                "ممتازة 80+" => "[درجة الثقة] >= 80 AND [حالة الاختراق] IN ('اختراق مؤكد', 'اختراق قوي')",
                "قوية 65+" => "[درجة الثقة] >= 65 AND [حالة الاختراق] IN ('اختراق مؤكد', 'اختراق قوي')",
                "قبل الاختراق" => "[حالة الاختراق] = 'يقترب من الاختراق'",
                "اختراق مؤكد" => "[حالة الاختراق] IN ('اختراق مؤكد', 'اختراق قوي')",
                "حقق الهدف" => "[حالة الاختراق] IN ('تحقق هدف الخروج', 'تحقق الهدف ثم تراجع')",
                "عالية المخاطرة" => "[حالة الاختراق] IN ('اختراق ممتد وخطر', 'اختراق فاشل') OR [المخاطرة%] > 4",
                _ => ""
            };
            // Search and status are ANDed when both exist; otherwise whichever one is non-empty
            // becomes the filter, or none.
            if (!string.IsNullOrWhiteSpace(searchFilter) && !string.IsNullOrWhiteSpace(statusFilter))
                _bs.Filter = $"({searchFilter}) AND ({statusFilter})";
            else
                _bs.Filter = string.IsNullOrWhiteSpace(searchFilter) ? statusFilter : searchFilter;
        }
        #endregion

        #region Cancel previous refresh
        /// <summary>
        /// Safe to call repeatedly; an already cancelled source is not cancelled again.
        /// </summary>
        private void CancelRunning()
        {
            if (_cts != null && !_cts.IsCancellationRequested)
                _cts.Cancel();
        }
        #endregion

        #region Hard rebind
        /// <summary>
        /// TrackPriceChanges runs first so new closes are compared with the previous table's. The
        /// grid is detached and reattached with redraw suspended so the new table appears in one
        /// repaint, and the saved filter is re-applied so search and opportunity choice survive the
        /// swap.
        /// </summary>
        private void HardRebind(DataTable dt)
        {
            TrackPriceChanges(dt);
            string savedFilter = _bs.Filter;
            using (new WolfeWatchlistForm.RedrawScope(dgvWatchlist))
            {
                dgvWatchlist.DataSource = null;
                _bs.DataSource = null;
                _bs.DataSource = dt;
                if (!string.IsNullOrEmpty(savedFilter)) _bs.Filter = savedFilter;
                dgvWatchlist.DataSource = _bs;
                // ResetBindings(false) plus the CurrencyManager refresh make the grid pick up the
                // new list immediately, without waiting for the next layout pass.
                _bs.ResetBindings(false);
                var cm = BindingContext[_bs] as CurrencyManager;
                cm?.Refresh();
                dgvWatchlist.Invalidate(true);
                dgvWatchlist.Update();
            }
        }

        // إيقاف الرسم مؤقتا أثناء إعادة الربط
        private sealed class RedrawScope : IDisposable
        {
            private readonly Control _c;
            /// <summary>
            /// Win32 WM_SETREDRAW: a wParam of 0 stops the control repainting and 1 lets it repaint
            /// again.
            /// </summary>
            private const int WM_SETREDRAW = 11;

            [DllImport("user32.dll", EntryPoint = "SendMessage")]
            private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

            /// <summary>
            /// Only sends the message when the handle exists; otherwise nothing is suspended and
            /// Dispose also does nothing while there is still no handle.
            /// </summary>
            public RedrawScope(Control c)
            {
                _c = c;
                if (c.IsHandleCreated)
                    SendMessage(c.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            }

            public void Dispose()
            {
                if (_c.IsHandleCreated)
                {
                    // Turning redraw back on does not repaint by itself, so the control and its
                    // children are invalidated right after.
                    SendMessage(_c.Handle, WM_SETREDRAW, 1, IntPtr.Zero);
                    _c.Invalidate(true);
                }
            }
        }
        #endregion

        // الدالة btnAutoBuy_Click
        private void btnAutoBuy_Click(object sender, EventArgs e)
        {
            // Reads the whole table, not the filtered view, so search and opportunity filter do
            // not change the picks; rows with an empty score are left out, and equal scores keep
            // table order because OrderByDescending is stable.
            var dt = _bs.DataSource as DataTable;
            if (dt == null || dt.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات.", "فرص الشراء", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 🎯 ترتيب حسب درجة الثقة تنازلياً
            var topPicks = dt.AsEnumerable()
                .Where(r => r.Table.Columns.Contains("درجة الثقة") && r["درجة الثقة"] != DBNull.Value)
                .OrderByDescending(r => Convert.ToInt32(r["درجة الثقة"]))
                .Take(3)
                .ToList();

            if (topPicks.Count == 0)
            {
                MessageBox.Show("لا توجد فرص حالياً.", "فرص الشراء", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var msg = new System.Text.StringBuilder("📌 أفضل الأسهم للدخول:\n\n");

            foreach (var r in topPicks)
            {
                string name = r.Table.Columns.Contains("اسم الشركة") ? r["اسم الشركة"]?.ToString() ?? "-" :
                              r.Table.Columns.Contains("Name") ? r["Name"]?.ToString() ?? "-" : "-";
                // The close column is read by its fixed name; GetDouble returns NaN for DBNull,
                // which F2 formats as NaN.
                double price = GetDouble(r["الإغلاق"]);
                int conf = Convert.ToInt32(r["درجة الثقة"]);

                msg.AppendLine($"✅ {name} بسعر {price:F2} (درجة الثقة: {conf}%)");
            }

            MessageBox.Show(msg.ToString(), "فرص الشراء", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        #region A) قائمة السهم

        /// <summary>
        /// Built once; the null check keeps repeated calls from stacking the mouse, key and opening
        /// handlers.
        /// </summary>
        private void InitializeContextMenu()
        {
            if (_stockMenu != null) return;
            _stockMenu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
            _stockMenu.Items.AddRange(new ToolStripItem[]
            {
                new ToolStripMenuItem("🧠 المحلل الذكي", null, OpenStockVisualAnalysisForm),
                new ToolStripMenuItem("📈 مراقب المضاربة", null, OpenSpeculationMonitor),
                new ToolStripMenuItem("🔢 المحلل الرقمي", null, OpenDigitalStockAnalysisForm),
                new ToolStripMenuItem("📊 عرض الشارت", null, ShowStockChart),
                new ToolStripMenuItem("🎯 عرض أهداف السهم", null, OpenEnterDayForm),
                new ToolStripMenuItem("📥 حفظ في المحفظة", null, SaveToPortfolio),
            });
            dgvWatchlist.ContextMenuStrip = _stockMenu;
            dgvWatchlist.MouseDown += (sender, e) =>
            {
                // A right click on the header or blank space (RowIndex < 0) marks the next menu
                // opening to be cancelled.
                _contextClickOnEmptyArea = e.Button == MouseButtons.Right && dgvWatchlist.HitTest(e.X, e.Y).RowIndex < 0;
            };
            // A keyboard-opened menu always clears the flag, so it is never cancelled by an
            // earlier mouse click.
            dgvWatchlist.KeyDown += (sender, e) => _contextClickOnEmptyArea = false;
            // A right click first makes the clicked row current, so the menu acts on the row under
            // the pointer instead of the one selected before; if the clicked column is hidden, the
            // first visible cell is used.
            dgvWatchlist.CellMouseDown += (sender, e) =>
            {
                if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
                var row = dgvWatchlist.Rows[e.RowIndex];
                dgvWatchlist.ClearSelection();
                row.Selected = true;
                var cell = row.Cells.Cast<DataGridViewCell>().FirstOrDefault(c => c.Visible);
                if (e.ColumnIndex >= 0 && dgvWatchlist.Columns[e.ColumnIndex].Visible) cell = row.Cells[e.ColumnIndex];
                if (cell != null) dgvWatchlist.CurrentCell = cell;
            };
            _stockMenu.Opening += (sender, e) =>
            {
                if (_contextClickOnEmptyArea) { _contextClickOnEmptyArea = false; e.Cancel = true; return; }
                var row = dgvWatchlist.CurrentRow;
                // The captured value is the resolved key column, which is the company-number
                // column when present, not necessarily a ticker text.
                _menuSymbol = (row == null ? "" : GetRowKey(row))?.Trim();
                _menuName = row?.DataBoundItem is DataRowView drv && drv.Row.Table.Columns.Contains("اسم الشركة") ? S(drv["اسم الشركة"]) : "";
                // The menu does not open for a row with a blank key.
                e.Cancel = string.IsNullOrWhiteSpace(_menuSymbol);
            };
        }

        private void OpenSpeculationMonitor(object? sender, EventArgs e)
        {
            RunStockAction(() => new Speculation_Monitor(_menuSymbol) { StartPosition = FormStartPosition.CenterScreen }.Show(this));
        }
        private void OpenDigitalStockAnalysisForm(object? sender, EventArgs e)
        {
            RunStockAction(() => new DigitalStockAnalysisForm(_menuSymbol) { StartPosition = FormStartPosition.CenterScreen }.Show(this));
        }

        private void OpenEnterDayForm(object sender, EventArgs e)
        {
            RunStockAction(() => new Enter_Day(_menuSymbol, _menuName) { StartPosition = FormStartPosition.CenterScreen }.Show(this));
        }

        /// <summary>
        /// Common guard and error message for menu actions; each form is shown modeless with this
        /// form as its owner.
        /// </summary>
        private void RunStockAction(Action action)
        {
            if (string.IsNullOrWhiteSpace(_menuSymbol) || _isShuttingDown) return;
            try { action(); }
            catch (Exception ex) { MessageBox.Show(this, "تعذر تنفيذ العملية: " + ex.Message, "مستكشف السوق", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void SaveToPortfolio(object? sender, EventArgs e)
        {
            RunStockAction(() =>
            {
                // The check compares symbols case-insensitively, so the same key is never stored
                // twice for one user.
                bool exists = FavoriteStockService.GetFavorites(Session.CurrentUserId)
                    .Any(f => string.Equals(f.Symbol, _menuSymbol, StringComparison.OrdinalIgnoreCase));
                if (exists)
                {
                    MessageBox.Show(this, "السهم محفوظ مسبقا في المحفظة.", "المحفظة");
                    return;
                }
                FavoriteStockService.AddFavorite(Session.CurrentUserId, _menuSymbol, _menuName);
                MessageBox.Show(this, "تم حفظ السهم في المحفظة.", "المحفظة");
            });
        }

        private async void ShowStockChart(object? sender, EventArgs e)
        {
            if (_openingChart || string.IsNullOrWhiteSpace(_menuSymbol)) return;
            var symbol = _menuSymbol;
            var name = _menuName;
            _openingChart = true;
            try
            {
                var history = new DataTable();
                await using (var conn = Database.GetConnection())
                await using (var cmd = new SqlCommand(@"
SELECT [History_date] AS [Date], [OPEN_Price] AS [Open],
       [HIGH] AS [High], [LOW] AS [Low], [LAST] AS [Close], [VOLUME] AS [Volume]
FROM [DailyPrice_History] WHERE [ID] = @symbol ORDER BY [History_date]", conn))
                {
                    cmd.Parameters.AddWithValue("@symbol", symbol);
                    cmd.CommandTimeout = 60;
                    await conn.OpenAsync();
                    await using var reader = await cmd.ExecuteReaderAsync();
                    history.Load(reader);
                }
                // The query may finish after the form closed; no chart is created then.
                if (_isShuttingDown || IsDisposed) return;
                var chart = new StockChartUI { StartPosition = FormStartPosition.CenterScreen };
                // If loading or showing the chart fails, the unshown form is disposed before the
                // error reaches the outer catch.
                try
                {
                    chart.LoadChartForSymbol(name, symbol, history);
                    chart.Show(this);
                }
                catch
                {
                    chart.Dispose();
                    throw;
                }
            }
            catch (Exception ex)
            {
                if (!_isShuttingDown && !IsDisposed)
                    MessageBox.Show(this, "تعذر عرض الشارت: " + ex.Message, "الشارت", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { _openingChart = false; }
        }

        /// <summary>
        /// Compares each row's close, rounded to two decimals, with the value stored at the
        /// previous rebind; a difference records a flash and its direction. E.g. 12.341 then 12.349
        /// round to 12.34 and 12.35, a rise, so an up flash starts.
        /// </summary>
        private void TrackPriceChanges(DataTable table)
        {
            string symbolCol = FindExistingColumn(table, _keyColumnAliases);
            string closeCol = FindExistingColumn(table, CLOSE_ALIASES);
            if (symbolCol == null || closeCol == null) return;
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long now = Environment.TickCount64;
            foreach (DataRow row in table.Rows)
            {
                string symbol = S(row[symbolCol]).Trim();
                if (symbol.Length == 0) continue;
                present.Add(symbol);
                // Rejects non-numeric, infinite and non-positive values, and values beyond
                // decimal's range, before the cast, which would otherwise throw OverflowException.
                if (!TryGetDouble(row[closeCol], out double d) || double.IsNaN(d) || double.IsInfinity(d) || d <= 0 || d > (double)decimal.MaxValue) continue;
                decimal price = Math.Round((decimal)d, 2);
                // A key seen for the first time only stores its price; a flash needs a previous
                // value to compare with.
                if (_lastPrices.TryGetValue(symbol, out decimal previous) && previous != price) _priceFlashes[symbol] = (now, price > previous);
                _lastPrices[symbol] = price;
            }
            // Keys missing from the new table are dropped from both maps, so a stock that returns
            // later starts without a flash.
            foreach (string stale in _lastPrices.Keys.Where(k => !present.Contains(k)).ToList()) { _lastPrices.Remove(stale); _priceFlashes.Remove(stale); }
        }
        /// <summary>
        /// Created once; each tick removes flashes at least 1800 ms old and invalidates the close
        /// columns so formatting runs again.
        /// </summary>
        private void StartPriceFlashTimer()
        {
            if (_priceFlashTimer != null) return;
            _priceFlashTimer = new Timer { Interval = 150 };
            _priceFlashTimer.Tick += (sender, e) =>
            {
                if (_isShuttingDown || dgvWatchlist.IsDisposed || _priceFlashes.Count == 0) return;
                long now = Environment.TickCount64;
                foreach (string expired in _priceFlashes.Where(p => now - p.Value.Ticks >= PriceFlashDurationMs).Select(p => p.Key).ToList()) _priceFlashes.Remove(expired);
                foreach (DataGridViewColumn column in dgvWatchlist.Columns)
                    if (CLOSE_ALIASES.Contains(column.DataPropertyName, StringComparer.OrdinalIgnoreCase)) dgvWatchlist.InvalidateColumn(column.Index);
            };
            _priceFlashTimer.Start();
        }

        /// <summary>
        /// Lit while (age / 300) is even: ages 0–299, 600–899 and 1200–1499 ms. E.g. at 750 ms, 750
        /// / 300 = 2, even, so the cell is coloured; at 450 ms the quotient 1 is odd, so the normal
        /// style stays. Selection colours are set too so the blink shows on the selected row.
        /// </summary>
        private void ApplyPriceFlash(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (!CLOSE_ALIASES.Contains(dgvWatchlist.Columns[e.ColumnIndex].DataPropertyName, StringComparer.OrdinalIgnoreCase)) return;
            string symbol = GetRowKey(dgvWatchlist.Rows[e.RowIndex])?.Trim();
            if (string.IsNullOrEmpty(symbol) || !_priceFlashes.TryGetValue(symbol, out var flash)) return;
            long age = Environment.TickCount64 - flash.Ticks;
            if (age >= PriceFlashDurationMs || (age / 300) % 2 != 0) return;
            var bg = flash.Up ? Color.FromArgb(166, 238, 188) : Color.FromArgb(255, 184, 184);
            var fg = flash.Up ? Color.FromArgb(0, 75, 35) : Color.FromArgb(135, 0, 0);
            e.CellStyle.BackColor = bg; e.CellStyle.ForeColor = fg; e.CellStyle.SelectionBackColor = bg; e.CellStyle.SelectionForeColor = fg;
        }

        private void OpenStockVisualAnalysisForm(object? sender, EventArgs e)
        {
            RunStockAction(() => new StockVisualAnalysisForm(_menuSymbol) { StartPosition = FormStartPosition.CenterScreen }.Show(this));
        }
        #endregion

        #region Helper functions

        /// <summary>
        /// For each candidate in order, tries the exact name and then a case-insensitive scan,
        /// returning the table's own spelling; candidate order, not column order, sets priority,
        /// and null means no match.
        /// </summary>
        private static string FindExistingColumn(DataTable dt, params string[] candidates)
        {
            foreach (var cand in candidates)
            {
                if (dt.Columns.Contains(cand))
                    return cand;
                var dcMatch = dt.Columns.Cast<DataColumn>()
                    .FirstOrDefault(c => string.Equals(c.ColumnName, cand, StringComparison.OrdinalIgnoreCase));
                if (dcMatch != null)
                    return dcMatch.ColumnName;
            }
            return null;
        }

        /// <summary>
        /// Values are converted with Convert.ChangeType in the current culture; a value that fails
        /// to convert becomes DBNull instead of aborting the load.
        /// </summary>
        private static void EnsureAliasColumn(DataTable dt, string target, string[] candidates, Type type)
        {
            if (dt.Columns.Contains(target)) return;
            var existing = FindExistingColumn(dt, candidates);
            if (existing == null) return;

            dt.Columns.Add(target, type);
            foreach (DataRow row in dt.Rows)
            {
                var v = row[existing];
                if (v == null || v == DBNull.Value)
                {
                    row[target] = DBNull.Value;
                    continue;
                }
                try { row[target] = Convert.ChangeType(v, type); }
                catch { row[target] = DBNull.Value; }
            }
        }

        private static void AddIfMissing(DataTable dt, string col, Type t)
        {
            if (!dt.Columns.Contains(col))
                dt.Columns.Add(col, t);
        }

        /// <summary>
        /// E.g. high 11, low 10, previous close 12: max(1, 1, 2) = 2, so a gap below the prior
        /// close widens the range.
        /// </summary>
        private static double TrueRange(double high, double low, double prevClose)
        {
            double a = high - low;
            double b = Math.Abs(high - prevClose);
            double c = Math.Abs(low - prevClose);
            return Math.Max(a, Math.Max(b, c));
        }

        /// <summary>
        /// Needs period + 1 bars because each true range uses the prior close. Seeds with the
        /// simple average of the first period true ranges, then smooths the rest with factor 2 /
        /// (period + 1), about 0.1333 for 14.
        /// </summary>
        private static double ComputeAtrLocal(List<double> highs, List<double> lows, List<double> closes, int period)
        {
            if (highs.Count != lows.Count || highs.Count != closes.Count || highs.Count < period + 1)
                return double.NaN;

            var tr = new List<double>();
            for (int i = 1; i < highs.Count; i++)
                tr.Add(TrueRange(highs[i], lows[i], closes[i - 1]));

            double k = 2.0 / (period + 1.0);
            double sma = tr.Take(period).Average();
            double ema = sma;
            for (int i = period; i < tr.Count; i++)
                ema = tr[i] * k + ema * (1.0 - k);
            return ema;
        }

        /// <summary>
        /// Output has the input's length: entries before index period − 1 are NaN and the seed
        /// there is the simple mean of the first period values. E.g. period 3 on [1, 2, 3, 4]: seed
        /// 2 at index 2, k = 0.5, then 4·0.5 + 2·0.5 = 3 at index 3.
        /// </summary>
        private static List<double> ComputeEma(List<double> vals, int period)
        {
            var res = Enumerable.Repeat(double.NaN, vals.Count).ToList();
            if (vals.Count < period) return res;

            double k = 2.0 / (period + 1.0);
            double sum = 0;
            for (int i = 0; i < period; i++) sum += vals[i];

            double ema = sum / period;
            res[period - 1] = ema;

            for (int i = period; i < vals.Count; i++)
            {
                ema = (vals[i] * k) + (ema * (1.0 - k));
                res[i] = ema;
            }
            for (int i = 0; i < (period - 1); i++) res[i] = double.NaN;
            return res;
        }

        /// <summary>
        /// Seeds average gain and loss from the first period changes, then smooths each as
        /// (avg·(period−1) + current) / period; a zero average loss gives 100. E.g. average gain 1
        /// and loss 0.5 give RS 2 and RSI 100 − 100/3 ≈ 66.67. The first value sits at index
        /// period.
        /// </summary>
        private static List<double> ComputeRsiLocal(List<double> closes, int period)
        {
            var res = Enumerable.Repeat(double.NaN, closes.Count).ToList();
            if (closes.Count < period + 1) return res;

            double gain = 0.0, loss = 0.0;

            for (int i = 1; i <= period; i++)
            {
                double ch = closes[i] - closes[i - 1];
                if (ch >= 0) gain += ch; else loss -= ch;
            }

            double avgGain = gain / period;
            double avgLoss = loss / period;
            res[period] = (avgLoss == 0) ? 100.0 : 100.0 - (100.0 / (1.0 + (avgGain / avgLoss)));

            for (int i = period + 1; i < closes.Count; i++)
            {
                double ch = closes[i] - closes[i - 1];
                double g = ch > 0 ? ch : 0;
                double l = ch < 0 ? -ch : 0;
                avgGain = ((avgGain * (period - 1)) + g) / period;
                avgLoss = ((avgLoss * (period - 1)) + l) / period;
                res[i] = (avgLoss == 0) ? 100.0 : 100.0 - (100.0 / (1.0 + (avgGain / avgLoss)));
            }

            for (int i = 0; i < period; i++) res[i] = double.NaN;
            return res;
        }

        /// <summary>
        /// MACD is fast EMA minus slow EMA where both exist; the signal EMA runs over the valid
        /// MACD values only and each histogram value is mapped back to its original index. E.g. 60
        /// closes with 12/26/9: MACD starts at index 25, the signal's first value belongs to the
        /// ninth valid MACD (index 33), so histogram indexes 33 to 59 are filled.
        /// </summary>
        private static List<double> ComputeMacdHistLocal(List<double> closes, int fast, int slow, int signal)
        {
            var emaFast = ComputeEma(closes, fast);
            var emaSlow = ComputeEma(closes, slow);
            var macdLine = Enumerable.Repeat(double.NaN, closes.Count).ToList();

            for (int i = 0; i < closes.Count; i++)
            {
                if (double.IsNaN(emaFast[i]) || double.IsNaN(emaSlow[i]))
                    macdLine[i] = double.NaN;
                else
                    macdLine[i] = emaFast[i] - emaSlow[i];
            }

            var nonNaNidx = Enumerable.Range(0, macdLine.Count).Where(i => !double.IsNaN(macdLine[i])).ToList();
            var macdHist = Enumerable.Repeat(double.NaN, closes.Count).ToList();

            if (nonNaNidx.Count < signal) return macdHist;

            var macdNN = nonNaNidx.Select(i => macdLine[i]).ToList();
            var signalEma = ComputeEma(macdNN, signal);

            for (int j = 0; j < nonNaNidx.Count; j++)
            {
                int i = nonNaNidx[j];
                if (!double.IsNaN(signalEma[j]))
                    macdHist[i] = macdLine[i] - signalEma[j];
            }

            return macdHist;
        }

        /// <summary>
        /// Over the last period bars: −100 × (highest high − last close) / (highest high − lowest
        /// low); e.g. high 12, low 10, close 11.5 gives −25. A flat or inverted range returns NaN.
        /// </summary>
        private static double ComputeWilliamsR(List<double> highs, List<double> lows, List<double> closes, int period)
        {
            if (highs == null || lows == null || closes == null) return double.NaN;
            if (highs.Count < period || lows.Count < period || closes.Count < period) return double.NaN;

            int last = highs.Count - 1; // ← محايد للسهم، مو لأي يوم محدد
            int start = Math.Max(0, last - period + 1);

            double maxH = highs.Skip(start).Take(period).Max();
            double minL = lows.Skip(start).Take(period).Min();
            double lastC = closes[last];

            double range = maxH - minL;
            if (range <= 0) return double.NaN;

            return -100.0 * (maxH - lastC) / range;
        }

        /// <summary>
        /// NaN or infinity become DBNull, anything else is rounded to two decimals for storage.
        /// </summary>
        private static object Db(double value) => double.IsNaN(value) || double.IsInfinity(value) ? DBNull.Value : Math.Round(value, 2);

        /// <summary>
        /// Tries each alias in turn and returns the first finite number, so an alias column holding
        /// DBNull or text falls through to the next alias.
        /// </summary>
        private static double GetByAliases(DataRow row, params string[] aliases)
        {
            foreach (var alias in aliases)
            {
                var col = FindExistingColumn(row.Table, alias);
                if (col == null) continue;
                var v = GetDouble(row[col]);
                if (!double.IsNaN(v) && !double.IsInfinity(v)) return v;
            }
            return double.NaN;
        }

        /// <summary>
        /// Result of one row's analysis; NaN marks a value that could not be computed and is stored
        /// as DBNull through Db.
        /// </summary>
        private sealed class BreakoutAnalysis
        {
            public int Score;
            public double VolumeRatio = double.NaN;
            public double BreakoutPct = double.NaN;
            public double CloseLocationPct = double.NaN;
            public double ExtensionPct = double.NaN;
            public double RiskPct = double.NaN;
            public double RewardPct = double.NaN;
            public double Rr = double.NaN;
            public double SessionHigh = double.NaN;
            public string TargetState = "الهدف غير متاح";
            public string Radar = "بانتظار التحليل";
            public string State = "للمراقبة";
            public string Reason = "";
            public string Warning = "";
        }

        /// <summary>
        /// Each available component adds its weight to possible and the points earned to raw
        /// (breakout 25, liquidity 20, close quality 15, trend 20, momentum 10, reward/risk 10);
        /// score = raw / possible × 100, then penalties and caps. Missing data shrinks possible
        /// instead of scoring zero.
        /// </summary>
        private BreakoutAnalysis AnalyzeBreakout(DataRow row, Hist h, double rsi, double macd, double macdPrev, double williams)
        {
            var analysis = new BreakoutAnalysis();
            var positives = new List<string>();
            var warnings = new List<string>();

            double close = GetByAliases(row, CLOSE_ALIASES);
            // Without a usable close column the live candle's close is used.
            if (double.IsNaN(close) && h.C.Count > 0) close = h.C[^1];
            double entry = GetByAliases(row, ENTRY_ALIASES);
            double stop = GetByAliases(row, STOP_ALIASES);
            double target = GetByAliases(row, "سعرالخروج", "سعر الخروج", "Target", "TargetPrice", "TakeProfit");
            analysis.SessionHigh = GetByAliases(row, "HIGH", "High", "الأعلى", "الاعلى", "أعلى");
            // The session high comes from a row column, else the live candle's high, and is raised
            // to the close when the close is higher; !(x > 0) also catches NaN.
            if (!(analysis.SessionHigh > 0) && h.H.Count > 0) analysis.SessionHigh = h.H[^1];
            if (close > 0) analysis.SessionHigh = analysis.SessionHigh > 0 ? Math.Max(analysis.SessionHigh, close) : close;
            // A target counts when positive and above the entry; an entry of zero or below skips
            // that comparison, while a NaN entry fails it. E.g. entry 10, target 10.5, session
            // high 10.6, close 10.3: touched but not hit now.
            bool targetValid = target > 0 && (entry <= 0 || target > entry);
            bool hitNow = targetValid && close >= target;
            bool touchedTarget = targetValid && analysis.SessionHigh >= target;
            analysis.TargetState = !targetValid ? "الهدف غير متاح أو غير صالح" :
                hitNow ? "تحقق الهدف - السعر عنده أو فوقه" :
                touchedTarget ? "لامس الهدف خلال الجلسة ثم تراجع" :
                analysis.SessionHigh > 0 ? "لم يتحقق الهدف" : "بيانات السعر غير متاحة";
            double volume = GetByAliases(row, VOLUME_ALIASES);
            double avgVolume = GetByAliases(row, AVG_VOLUME_ALIASES);
            // E.g. volume 300,000 against an average of 200,000 gives a ratio of 1.5.
            if (avgVolume > 0 && volume >= 0) analysis.VolumeRatio = volume / avgVolume;
            // The second-to-last high is the newest stored day when a live row follows it; e.g.
            // close 10.2 against a previous high of 10 gives a breakout of 2%.
            double prevDayHigh = h.H.Count > 1 ? h.H[^2] : double.NaN;
            if (!double.IsNaN(close) && prevDayHigh > 0) analysis.BreakoutPct = (close - prevDayHigh) / prevDayHigh * 100;
            if (h.H.Count > 0 && h.L.Count > 0)
            {
                double dayHigh = h.H[^1], dayLow = h.L[^1];
                // E.g. high 11, low 10, close 10.9 gives 90%; clamped to 0–100 because the close
                // may come from the row and lie outside the candle's range.
                if (dayHigh > dayLow && !double.IsNaN(close)) analysis.CloseLocationPct = Math.Max(0, Math.Min(100, (close - dayLow) / (dayHigh - dayLow) * 100));
            }
            if (entry > 0 && !double.IsNaN(close)) analysis.ExtensionPct = (close - entry) / entry * 100;
            // E.g. close 10 and stop 9.6 give 4% risk; a target of 10.9 then gives 9% reward and a
            // reward/risk ratio of 2.25.
            if (!double.IsNaN(close) && close > 0 && stop > 0 && stop < close) analysis.RiskPct = (close - stop) / close * 100;
            if (close > 0 && targetValid) analysis.RewardPct = Math.Max(0, (target - close) / close * 100);
            if (analysis.RiskPct > 0 && analysis.RewardPct > 0) analysis.Rr = analysis.RewardPct / analysis.RiskPct;

            double raw = 0;
            double possible = 0;
            int extensionPenalty = 0;

            // جودة الاختراق
            if (!double.IsNaN(analysis.BreakoutPct))
            {
                possible += 25;
                // 0.15–2% earns the full 25; other values from 0 to 3% earn 17 (e.g. 0.1 or 2.5);
                // down to −0.35% earns 9; anything lower earns nothing and adds a warning.
                if (analysis.BreakoutPct >= 0.15 && analysis.BreakoutPct <= 2)
                {
                    raw += 25;
                    positives.Add("اختراق سعري متزن");
                }
                else if (analysis.BreakoutPct >= 0 && analysis.BreakoutPct <= 3)
                {
                    raw += 17;
                    positives.Add("اختراق أولي");
                }
                else if (analysis.BreakoutPct >= -0.35)
                {
                    raw += 9;
                    positives.Add("قريب من الاختراق");
                }
                else warnings.Add("السعر دون مستوى الاختراق");
            }

            // السيولة
            if (!double.IsNaN(analysis.VolumeRatio))
            {
                possible += 20;
                // Ratio 2.5 or more earns 20, 1.5 or more 17, 1.0 or more 11, and below 1.0 only 3
                // with a warning.
                if (analysis.VolumeRatio >= 2.5) { raw += 20; positives.Add($"سيولة استثنائية {analysis.VolumeRatio:F1}×"); }
                else if (analysis.VolumeRatio >= 1.5) { raw += 17; positives.Add($"سيولة قوية {analysis.VolumeRatio:F1}×"); }
                else if (analysis.VolumeRatio >= 1.0) raw += 11;
                else { raw += 3; warnings.Add("السيولة دون المتوسط"); }
            }

            // قوة الإغلاق
            if (!double.IsNaN(analysis.CloseLocationPct))
            {
                possible += 15;
                // 85% or higher earns 15, 70% earns 11, 55% earns 6; below that a weak-close
                // warning.
                if (analysis.CloseLocationPct >= 85) { raw += 15; positives.Add("إغلاق قوي قرب الأعلى"); }
                else if (analysis.CloseLocationPct >= 70) raw += 11;
                else if (analysis.CloseLocationPct >= 55) raw += 6;
                else warnings.Add("إغلاق ضعيف داخل الجلسة");
            }

            // الاتجاه
            if (h.C.Count >= 50)
            {
                var ema20 = ComputeEma(h.C, 20);
                var ema20Now = ema20[^1];
                // The EMA five bars back shows whether the 20-period average is rising.
                var ema20Prev5 = ema20.Count > 5 ? ema20[^6] : double.NaN;
                var ema50 = ComputeEma(h.C, 50);
                var ema50Now = ema50[^1];
                if (!double.IsNaN(ema20Now) && !double.IsNaN(ema50Now))
                {
                    possible += 20;
                    bool emaRising = !double.IsNaN(ema20Prev5) && ema20Now > ema20Prev5;
                    if (close > ema20Now && ema20Now > ema50Now && emaRising) { raw += 20; positives.Add("اتجاه صاعد متماسك"); }
                    else if (close > ema20Now && ema20Now > ema50Now) raw += 14;
                    else if (close > ema20Now) raw += 8;
                    else warnings.Add("السعر دون متوسط 20");
                }
            }

            // الزخم
            if (!double.IsNaN(macd) || !double.IsNaN(rsi))
            {
                // MACD gives up to 6 and RSI up to 4, capped at 10; a missing previous histogram
                // counts as strengthening. E.g. a positive rising MACD with RSI 60 earns 6 + 4 =
                // 10.
                possible += 10;
                double m = 0;
                if (!double.IsNaN(macd))
                {
                    bool strengthening = double.IsNaN(macdPrev) || macd > macdPrev;
                    if (macd > 0 && strengthening) { m += 6; positives.Add("MACD موجب ومتسارع"); }
                    else if (macd > 0) m += 4;
                    else if (strengthening) m += 2;
                    else warnings.Add("MACD سلبي ومتراجع");
                }
                if (!double.IsNaN(rsi))
                {
                    if (rsi >= 52 && rsi <= 68) m += 4;
                    else if (rsi >= 45 && rsi < 75) m += 2;
                    else if (rsi >= 75) warnings.Add("RSI مرتفع");
                }
                raw += Math.Min(10, m);
            }

            // العائد مقابل المخاطرة
            if (!double.IsNaN(analysis.Rr))
            {
                possible += 10;
                // Ratio 2 or more earns 10, 1.5 earns 7, 1 earns 3; below 1 gives a warning.
                if (analysis.Rr >= 2) { raw += 10; positives.Add($"عائد/مخاطرة {analysis.Rr:F1}"); }
                else if (analysis.Rr >= 1.5) raw += 7;
                else if (analysis.Rr >= 1) raw += 3;
                else warnings.Add("العائد أقل من المخاطرة");
            }

            // More than 4% above entry costs 20 points, more than 2.5% costs 10, and risk above 4%
            // costs a further 8.
            if (analysis.ExtensionPct > 4)
            {
                extensionPenalty += 20;
                warnings.Add($"مطاردة سعرية: بعيد {analysis.ExtensionPct:F1}% عن الدخول");
            }
            else if (analysis.ExtensionPct > 2.5)
            {
                extensionPenalty += 10;
                warnings.Add("الدخول متأخر نسبيًا");
            }
            if (analysis.RiskPct > 4)
            {
                extensionPenalty += 8;
                warnings.Add($"وقف بعيد: مخاطرة {analysis.RiskPct:F1}%");
            }
            // Only a warning: Williams %R near its top together with more than 2.5% extension
            // changes no points.
            if (!double.IsNaN(williams) && williams >= -5 && analysis.ExtensionPct > 2.5)
                warnings.Add("زخم متضخم مع امتداد سعري");

            // E.g. raw 70 of possible 85 rounds to 82; a 3% extension subtracts 10, leaving 72,
            // and possible 85 is not below 80, so no cap applies.
            int score = possible > 0 ? (int)Math.Round(raw / possible * 100) : 0;
            score = Math.Max(0, Math.Min(100, score - extensionPenalty));
            // Below 60 possible points (e.g. only breakout 25 + close quality 15 = 40) the score
            // is capped at 49; below 80 at 64, which keeps it under the 65 needed for a confirmed
            // state.
            if (possible < 60)
            {
                score = Math.Min(score, 49);
                warnings.Add("بيانات التأكيد غير مكتملة");
            }
            else if (possible < 80)
            {
                score = Math.Min(score, 64);
                warnings.Add("يلزم تأكيد السيولة أو العائد/المخاطرة");
            }

            analysis.State = "للمراقبة";
            analysis.Radar = "🟡 تحت المراقبة";
            // Failure means more than 0.35% below the previous high, a weak close is below 45% of
            // the day's range, and liquidity is confirmed at a ratio of 1.25 or more.
            bool failed = !double.IsNaN(analysis.BreakoutPct) && analysis.BreakoutPct < -0.35;
            bool weakClose = !double.IsNaN(analysis.CloseLocationPct) && analysis.CloseLocationPct < 45;
            bool volumeConfirmed = !double.IsNaN(analysis.VolumeRatio) && analysis.VolumeRatio >= 1.25;
            // The caps apply after the data caps, so a failed breakout never shows more than 35.
            if (failed) score = Math.Min(score, 35);
            if (analysis.ExtensionPct > 4) score = Math.Min(score, 55);
            if (weakClose) score = Math.Min(score, 59);

            // Checked in order: failed, extended, strong (≥ 0.15%, score ≥ 80, no weak close,
            // liquidity confirmed), confirmed (≥ 0%, score ≥ 65, same conditions), then needs
            // confirmation, then approaching. With BreakoutPct NaN every comparison is false, so
            // the state stays at the watch default.
            if (failed) analysis.State = "اختراق فاشل";
            else if (analysis.ExtensionPct > 4) analysis.State = "اختراق ممتد وخطر";
            else if (analysis.BreakoutPct >= 0.15 && score >= 80 && !weakClose && volumeConfirmed) analysis.State = "اختراق قوي";
            else if (analysis.BreakoutPct >= 0 && score >= 65 && !weakClose && volumeConfirmed) analysis.State = "اختراق مؤكد";
            else if (analysis.BreakoutPct >= 0) analysis.State = "اختراق يحتاج تأكيد";
            else if (analysis.BreakoutPct >= -0.35) analysis.State = "يقترب من الاختراق";

            // A negative MACD changes the radar only for states not named above.
            if (analysis.State == "اختراق فاشل") analysis.Radar = "🔴 خروج من الاختراق";
            else if (analysis.State == "اختراق ممتد وخطر") analysis.Radar = "🟠 لا تطارد السعر";
            else if (analysis.State == "اختراق قوي") analysis.Radar = "🟢 اندفاع قوي";
            else if (analysis.State == "اختراق مؤكد") analysis.Radar = "🟢 تأكيد صاعد";
            else if (macd < 0 && !double.IsNaN(macd)) analysis.Radar = "🔴 زخم ضعيف";

            // Runs last, so a touched target replaces any state and radar set above, including
            // failed or extended.
            if (touchedTarget)
            {
                analysis.State = hitNow ? "تحقق هدف الخروج" : "تحقق الهدف ثم تراجع";
                analysis.Radar = hitNow ? "🟢 الهدف متحقق" : "🟠 تراجع بعد الهدف";
                positives.Insert(0, $"بلغ السعر هدف الخروج {target:F2}؛ أعلى الجلسة {analysis.SessionHigh:F2}");
                warnings.Add("ملامسة الهدف خلال الجلسة لا تثبت توقيتها بعد إشارة الدخول");
                if (failed) warnings.Add("السعر الآن دون مستوى الاختراق السابق");
                if (stop > 0 && close <= stop) warnings.Add("السعر الحالي عند وقف الخسارة أو دونه");
            }
            else if (entry > 0 && close >= entry && analysis.State == "اختراق يحتاج تأكيد")
            {
                analysis.State = "تجاوز الدخول - تأكيد فني ناقص";
                analysis.Radar = "🟡 فوق الدخول";
            }
            // Inserted at index 0 after the target line, so the performance text ends up first in
            // the reason.
            if (entry > 0 && close > 0) positives.Insert(0, $"الأداء من الدخول {analysis.ExtensionPct:+0.00;-0.00;0.00}%؛ حالة الهدف: {analysis.TargetState}");

            analysis.Score = score;
            // Distinct drops repeated texts before joining; empty lists get fixed texts instead.
            analysis.Reason = positives.Count == 0 ? "بانتظار اكتمال شروط التأكيد" : string.Join(" + ", positives.Distinct());
            analysis.Warning = warnings.Count == 0 ? "لا يوجد" : string.Join(" - ", warnings.Distinct());
            return analysis;
        }

        /// <summary>
        /// Compares trimmed header text case-insensitively and returns the first column matching
        /// any name, or −1.
        /// </summary>
        private static int FindColumnIndexByHeader(DataGridView dgv, params string[] names)
        {
            for (int i = 0; i < dgv.Columns.Count; i++)
            {
                var hdr = dgv.Columns[i].HeaderText?.Trim();
                if (string.IsNullOrEmpty(hdr)) continue;
                foreach (var n in names)
                    if (hdr.Equals(n, StringComparison.OrdinalIgnoreCase))
                        return i;
            }
            return -1;
        }

        /// <summary>
        /// Header-text aliases used only by the Visuals handler, which matches columns by
        /// HeaderText rather than by data name.
        /// </summary>
        private static readonly string[] CHANGE_ALIASES = new[] { "التغير%", "التغير", "Change", "CHG" };
        private static readonly string[] CLOSE_HDR_ALIASES = new[] { "الإغلاق", "الاغلاق", "Close", "LAST" };
        private static readonly string[] HIGH_HDR_ALIASES = new[] { "أعلى", "الاعلى", "HIGH" };

        /// <summary>
        /// Like GetDouble, but reports success, leaves ordinary spaces in place and returns NaN in
        /// d on failure.
        /// </summary>
        private static bool TryGetDouble(object value, out double d)
        {
            d = double.NaN;
            if (value == null || value == DBNull.Value) return false;
            var s = value.ToString()?.Trim();
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Replace("٬", "").Replace(",", "").Replace("\u00A0", "");
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d)
                || double.TryParse(s, NumberStyles.Any, new CultureInfo("ar-SA"), out d)
                || double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out d);
        }

        /// <summary>
        /// Replaces e.Value with text such as "-0.50 🔻" and sets FormattingApplied, so the column's
        /// own Format string is bypassed for the change and close cells.
        /// </summary>
        private void dgvWatchlist_CellFormatting_Visuals(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var dgv = dgvWatchlist;
            string header = dgv.Columns[e.ColumnIndex].HeaderText?.Trim() ?? "";
            var row = dgv.Rows[e.RowIndex];

            // --- التغير% ---
            if (CHANGE_ALIASES.Any(a => header.Equals(a, StringComparison.OrdinalIgnoreCase)))
            {
                if (TryGetDouble(e.Value, out double ch))
                {
                    string bullet = ch > 0 ? " 🔺" : (ch < 0 ? " 🔻" : "");
                    e.Value = Math.Round(ch, 2).ToString("0.00") + bullet;
                    if (ch < 0) { e.CellStyle.BackColor = Color.MistyRose; e.CellStyle.ForeColor = Color.DarkRed; }
                    else if (ch > 0) { e.CellStyle.BackColor = Color.Honeydew; e.CellStyle.ForeColor = Color.DarkGreen; }
                    else { e.CellStyle.BackColor = Color.White; e.CellStyle.ForeColor = Color.Black; }
                    e.CellStyle.Font = _gridBoldFont; e.FormattingApplied = true; return;
                }
            }

            // --- الإغلاق ---
            if (CLOSE_HDR_ALIASES.Any(a => header.Equals(a, StringComparison.OrdinalIgnoreCase)))
            {
                // The close cell's arrow and colour follow the change value in the same row, found
                // by header on every call.
                int idxCh = FindColumnIndexByHeader(dgv, CHANGE_ALIASES);
                double chVal = 0; bool hasCh = false;
                if (idxCh >= 0) hasCh = TryGetDouble(row.Cells[idxCh]?.Value, out chVal);

                if (TryGetDouble(e.Value, out double px))
                {
                    string bullet = hasCh ? (chVal > 0 ? " 🔺" : (chVal < 0 ? " 🔻" : "")) : "";
                    e.Value = Math.Round(px, 2).ToString("0.00") + bullet;
                    if (hasCh && chVal < 0) { e.CellStyle.BackColor = Color.MistyRose; e.CellStyle.ForeColor = Color.DarkRed; }
                    else if (hasCh && chVal > 0) { e.CellStyle.BackColor = Color.FromArgb(231, 242, 237); e.CellStyle.ForeColor = Color.FromArgb(25, 105, 75); }
                    else { e.CellStyle.BackColor = Color.White; e.CellStyle.ForeColor = Color.Black; }
                    e.CellStyle.Font = _gridBoldFont; e.FormattingApplied = true; return;
                }
            }

            // --- أعلى ---
            if (HIGH_HDR_ALIASES.Any(a => header.Equals(a, StringComparison.OrdinalIgnoreCase)))
            {
                // FormattingApplied false leaves the value to the grid's normal formatting; only
                // the colours change.
                if (TryGetDouble(e.Value, out _))
                {
                    e.CellStyle.BackColor = Color.FromArgb(255, 249, 230); e.CellStyle.ForeColor = Color.Black;
                    e.FormattingApplied = false;
                }
            }
        }
        #endregion
        #region Dispose / Designer boilerplate
        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components holds only what InitializeComponent registers; the timers, menu and font
            // are released in OnFormClosing and OnFormClosed.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-generated layout: a slate top panel holding a title label and two buttons, a
        /// docked grid, and timer1 with a 60-second interval.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WolfeWatchlistForm));
            panel1 = new Panel();
            btnExport = new Button();
            btnAutoBuy = new Button();
            label1 = new Label();
            dgvWatchlist = new DataGridView();
            timer1 = new System.Windows.Forms.Timer(components);
            panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dgvWatchlist).BeginInit();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.BackColor = Color.SlateGray;
            panel1.Controls.Add(btnExport);
            panel1.Controls.Add(btnAutoBuy);
            panel1.Controls.Add(label1);
            panel1.Dock = DockStyle.Top;
            panel1.Location = new Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new Size(800, 53);
            panel1.TabIndex = 0;
            // 
            // btnExport
            // 
            btnExport.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnExport.Location = new Point(654, 28);
            btnExport.Name = "btnExport";
            btnExport.Size = new Size(135, 23);
            btnExport.TabIndex = 2;
            btnExport.Text = "📤 تصدير التوصيات";
            btnExport.UseVisualStyleBackColor = true;
            btnExport.Click += btnExport_Click;
            // 
            // btnAutoBuy
            // 
            btnAutoBuy.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnAutoBuy.Location = new Point(653, 3);
            btnAutoBuy.Name = "btnAutoBuy";
            btnAutoBuy.Size = new Size(135, 23);
            btnAutoBuy.TabIndex = 1;
            btnAutoBuy.Text = "📥 شراء أفضل الأسهم";
            btnAutoBuy.UseVisualStyleBackColor = true;
            btnAutoBuy.Click += btnAutoBuy_Click;
            // 
            // label1
            // 
            label1.Dock = DockStyle.Fill;
            label1.Font = new Font("Segoe UI", 11.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            label1.ForeColor = Color.White;
            label1.Location = new Point(0, 0);
            label1.Name = "label1";
            label1.Size = new Size(800, 53);
            label1.TabIndex = 0;
            label1.Text = "✅ خبير الاختراقات الذهبية";
            label1.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // dgvWatchlist
            // 
            dgvWatchlist.AllowUserToAddRows = false;
            dgvWatchlist.AllowUserToDeleteRows = false;
            dgvWatchlist.BackgroundColor = SystemColors.ControlLight;
            dgvWatchlist.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvWatchlist.Dock = DockStyle.Fill;
            dgvWatchlist.Location = new Point(0, 53);
            dgvWatchlist.Name = "dgvWatchlist";
            dgvWatchlist.ReadOnly = true;
            dgvWatchlist.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvWatchlist.Size = new Size(800, 397);
            dgvWatchlist.TabIndex = 1;
            // 
            // timer1
            // 
            timer1.Enabled = true;
            timer1.Interval = 60000;

            // 
            // WolfeWatchlistForm
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Controls.Add(dgvWatchlist);
            Controls.Add(panel1);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "WolfeWatchlistForm";
            RightToLeft = RightToLeft.Yes;
            Text = "✅ خبير الاختراقات الذهبية";
            panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)dgvWatchlist).EndInit();
            ResumeLayout(false);
        }

        #endregion
    }
}
