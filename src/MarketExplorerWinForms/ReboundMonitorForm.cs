/*
 * Polls the market data API every ten seconds for current quotes and daily history. It rebuilds
 * each stock's daily bars with today's live candle and tests three support models for a rebound
 * sitting less than 1% above support with positive daily flow: Keltner, anchored VWAP and
 * Fibonacci retracement. Evaluate produces a fresh candidate per stock. TrackSignal merges it with
 * the session's first sighting held in the tracked dictionary, and AddSignal writes the merged
 * signal into a new DataTable that ApplyView filters, sorts and binds to the grid. A separate
 * market guard turns the index row and market breadth into a coloured warning. The session record
 * is saved per user and day as XML, so a reopened window can restore it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Net.Http;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using MarketExplorerWinForms.Services;

// هذا النموذج مراقب ثابت ومستقل لحالة الارتداد.
// لا يضيف مؤشرات جديدة، ولا يعدل النظام، ولا يستنتج بيانات غير متوفرة.
namespace MarketExplorerWinForms
{
    /// <summary>مراقب مستقل لحالات الارتداد القريبة من الدعم.</summary>
    public class ReboundMonitorForm : Form
    {
        /// <summary>
        /// Thresholds, in percent, that UpdateMarketGuard compares against: index change versus the
        /// previous daily close, change from today's open, change over about three minutes of
        /// window samples, and the share of stocks below their open. The first three fire at or
        /// below the value and breadth fires at or above it. For example, an index at 9,900 against
        /// a 10,000 close gives -1.00% and trips the daily warning.
        /// </summary>
        private const double MarketDailyDanger = -1.0;
        private const double MarketOpenDanger = -0.8;
        private const double MarketFastDanger = -0.4;
        private const double MarketBreadthDanger = 75.0;
        /// <summary>
        /// The calendar day the samples belong to; when RiyadhNow moves to a new day,
        /// UpdateMarketGuard clears the samples and blocks again.
        /// </summary>
        private DateTime marketSampleDate;
        /// <summary>
        /// Start of the current warning-free stretch, or MinValue when none is running; the guard
        /// unblocks only after sixty seconds from this moment.
        /// </summary>
        private DateTime marketRecoverySince;
        /// <summary>
        /// Colour code read by ShowMarketGuard: 0 data unavailable (grey), 1 blocked or index below
        /// the previous close (orange), 2 active warning (red), 3 index up on the day (green), 4
        /// unchanged (blue). RefreshRadar also flags every signal as risky while the value is 2.
        /// </summary>
        private int marketVisualState;
        private TableLayoutPanel rootPanel;
        private FlowLayoutPanel headerPanel, toolbarPanel;
        private Label titleLabel;

        /// <summary>
        /// Double buffering limits flicker, because the price-flash timer invalidates the whole
        /// grid every 80 ms while a flash is running.
        /// </summary>
        private sealed class RadarGrid : DataGridView { public RadarGrid() { DoubleBuffered = true; } }
        /// <summary>
        /// One daily candle. ToBar guarantees positive, consistent OHLC values, but Volume is not
        /// validated and may be NaN.
        /// </summary>
        private sealed class Bar { public DateTime Date; public double Open, High, Low, Close, Volume; }
        /// <summary>
        /// Per-symbol record of the last displayed signature, when it last changed, and the newest
        /// data time seen; AddSignal uses it to fill the last-change column.
        /// </summary>
        private sealed class SeenState { public string Signature; public DateTime Changed, DataDate; }
        private sealed class Snapshot { public DataTable Current, History; }
        /// <summary>
        /// One row of the central flow feed: latest and baseline readings with their times, plus
        /// the price at the latest reading. TrackSignal uses that price to vouch for a
        /// midnight-stamped bar.
        /// </summary>
        private sealed class FlowReading { public DateTime LatestAt, BaselineAt; public double Latest, Baseline, Price; }
        /// <summary>
        /// Session record for one symbol. First is frozen at the first accepted sighting and
        /// supplies the support, invalidation and resistance levels. Last is the most recent merged
        /// signal. Invalidated stays true once set.
        /// </summary>
        private sealed class TrackedRebound
        {
            public Signal First, Last;
            public DateTime FirstSeen;
            public bool Invalidated;
        }
        /// <summary>
        /// Flat signal record. WriteSignal and ReadSignal serialise it by reflecting over its
        /// public fields, so any field added here is saved and restored automatically and must be a
        /// type that Convert.ChangeType can parse. Copy is a memberwise copy; all fields are value
        /// types or strings.
        /// </summary>
        private sealed class Signal
        {
            public string Symbol, Name, Kind, State, Ready, Reason, Warning, Detail;
            public int Score, MatchCount, TouchAge;
            public DateTime FirstSeen;
            public double FirstPrice, SinceFirst;
            public bool Opportunity, Rebound, Risk, Profit;
            public double Price, Change, Support, Resistance, Confirm, Invalid, ReboundClose, Distance;
            /// <summary>
            /// NaN marks a value that is not available. PriceText and the grid's DBNull handling
            /// turn it into a "not available" text.
            /// </summary>
            public double Target2 = double.NaN;
            public double FlowDelta = double.NaN;
            public string FlowState = "غير متاحة";
            public DateTime Date, ReboundDate;
            public Signal Copy() { return (Signal)MemberwiseClone(); }
        }
        /// <summary>
        /// Indicator state for one bar list. Every array is indexed like Bars, and each touch index
        /// stays -1 until its Calculate method finds a touching bar.
        /// </summary>
        private sealed class Analysis
        {
            public List<Bar> Bars;
            public double[] Ema = Array.Empty<double>();
            public double[] Atr = Array.Empty<double>();
            public double[] KUpper = Array.Empty<double>();
            public double[] KLower = Array.Empty<double>();
            public double[] Vwap = Array.Empty<double>();
            public int VwapAnchorIndex = -1;
            public double FibLow, FibHigh, Fib382, Fib500, Fib618;
            public int FibLowIndex = -1, FibHighIndex = -1;
            public bool KeltnerMatch, VwapMatch, FibonacciMatch;
            public int KeltnerTouch = -1, VwapTouch = -1, FibTouch = -1;
            public double FibSupport;
            public string FibPercent = "";
            public double NearestSupport = double.NaN;
            public double SupportDistancePercent = double.NaN;
            public string SupportSource = "";
            public string BollingerText = "";
            public string KeltnerText = "";
            public string VwapText = "";
            public string FibonacciText = "فيبو: لا تتوفر موجة صالحة للحساب";
        }

        private readonly RadarGrid grid = new RadarGrid();
        private readonly BindingSource binding = new BindingSource();
        private readonly TextBox search = new TextBox();
        private readonly ComboBox readyFilter = new ComboBox();
        private readonly ComboBox viewMode = new ComboBox();
        private readonly ComboBox sortSelector = new ComboBox();
        private readonly NumericUpDown minimum = new NumericUpDown();
        private readonly CheckBox automatic = new CheckBox();
        private readonly CheckBox bestOnly = new CheckBox();
        private readonly Label status = new Label(), marketStatus = new Label();
        /// <summary>
        /// Index samples as (RiyadhNow time, index value), one per successful guard update.
        /// UpdateMarketGuard keeps only the last four minutes.
        /// </summary>
        private readonly List<Tuple<DateTime, double>> marketSamples = new List<Tuple<DateTime, double>>();
        /// <summary>
        /// Starts blocked, so the guard reads as waiting until a three-minute baseline exists and
        /// one warning-free minute has passed.
        /// </summary>
        private bool marketBlocked = true;
        private string marketMessage = "حالة السوق غير متاحة — تنبيه للمستخدم";
        private readonly TextBox details = new TextBox();
        private readonly Button refresh = new Button();
        private readonly ComboBox theme = new ComboBox();
        private bool darkTheme = true;
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer priceFlashTimer = new System.Windows.Forms.Timer();
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Keyed by symbol and kept across refreshes. seen drives the last-change column,
        /// previousPrices drives flash direction, and the two flash dictionaries hold the colour
        /// and the Stopwatch start tick of each running flash.
        /// </summary>
        private readonly Dictionary<string, SeenState> seen = new Dictionary<string, SeenState>();
        private readonly Dictionary<string, double> previousPrices = new Dictionary<string, double>();
        private readonly Dictionary<string, Color> flashingPrices = new Dictionary<string, Color>();
        private readonly Dictionary<string, long> priceFlashStarted = new Dictionary<string, long>();
        private const int PriceFlashDurationMs = 1800;
        /// <summary>
        /// The latest full result table. ApplyView never binds it directly; it copies the filtered
        /// rows into a clone.
        /// </summary>
        private DataTable results;
        private bool busy, closing;
        /// <summary>
        /// Bars per symbol from the last successful refresh, including today's live bar. The chart
        /// windows read it on every update.
        /// </summary>
        private readonly Dictionary<string, List<Bar>> chartBars = new Dictionary<string, List<Bar>>();
        /// <summary>
        /// One card per entry in Categories. Colors holds more entries because it is also used for
        /// the toolbar buttons and for error text.
        /// </summary>
        private readonly Button[] cards = new Button[1];
        private readonly Font normalFont = new Font("Segoe UI", 11F, FontStyle.Bold);
        private readonly Font titleFont = new Font("Segoe UI", 18F, FontStyle.Bold);
        private int category;
        /// <summary>
        /// DataView sort expression with bracketed column names. Every preset and every header
        /// click ends with the symbol column as a tie-breaker, which keeps row order stable.
        /// </summary>
        private string sort = "[قوة الإشارة] DESC, [الرقم] ASC";
        private static readonly string[] Categories = { "ارتدادات الجلسة" };
        private static readonly Color[] Colors = { Color.FromArgb(43, 67, 93), Color.FromArgb(19, 116, 89), Color.FromArgb(38, 103, 168), Color.FromArgb(146, 39, 65), Color.FromArgb(147, 86, 24) };
        /// <summary>
        /// Session tracking keyed by symbol. It is cleared on day rollover and refilled from disk
        /// by RestoreTracking.
        /// </summary>
        private readonly Dictionary<string, TrackedRebound> tracked = new Dictionary<string, TrackedRebound>();
        private Dictionary<string, FlowReading> flowReadings = new Dictionary<string, FlowReading>();
        private DateTime flowReadAt;
        private string flowNote = "لم تقرأ السيولة المركزية بعد";
        private string trackingStorageNote = "";
        private bool trackingStorageBlocked;
        private DateTime trackingDate;
        private string smartTradeSymbol;
        private bool openingSmartTrade;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Builds the path as LocalApplicationData/MarketExplorer/TripleRebound/&lt;user
        /// id&gt;/&lt;trackingDate as yyyy-MM-dd&gt;.xml. Any character that is invalid in a file
        /// name is replaced with '_', so one file exists per user per session day.
        /// </summary>
        private string TrackingPath
        {
            get
            {
                string user = Convert.ToString(Helpers.Session.CurrentUserId, CultureInfo.InvariantCulture);
                foreach (char invalid in Path.GetInvalidFileNameChars()) user = user.Replace(invalid, '_');
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MarketExplorer", "TripleRebound", user, trackingDate.ToString("yyyy-MM-dd") + ".xml");
            }
        }
        /// <summary>
        /// Writes one child element per public Signal field and skips nulls. DateTime values keep
        /// their kind through RoundtripKind, and all other values use the invariant culture, so
        /// decimals always use '.' whatever the machine locale.
        /// </summary>
        private static System.Xml.Linq.XElement WriteSignal(string name, Signal signal)
        {
            var node = new System.Xml.Linq.XElement(name);
            foreach (var field in typeof(Signal).GetFields())
            {
                object value = field.GetValue(signal);
                if (value == null) continue;
                string text = value is DateTime d ? System.Xml.XmlConvert.ToString(d, System.Xml.XmlDateTimeSerializationMode.RoundtripKind) : Convert.ToString(value, CultureInfo.InvariantCulture);
                node.Add(new System.Xml.Linq.XElement(field.Name, text));
            }
            return node;
        }
        /// <summary>
        /// Reverses WriteSignal. A missing element leaves the field at its initializer, so NaN
        /// defaults survive older files. Any parse failure or an empty symbol or non-positive price
        /// throws, and RestoreTracking treats that as a bad file.
        /// </summary>
        private static Signal ReadSignal(System.Xml.Linq.XElement node)
        {
            if (node == null) throw new InvalidDataException("سجل رصد ناقص");
            var signal = new Signal();
            foreach (var field in typeof(Signal).GetFields())
            {
                var item = node.Element(field.Name);
                if (item == null) continue;
                object value = field.FieldType == typeof(DateTime)
                    ? System.Xml.XmlConvert.ToDateTime(item.Value, System.Xml.XmlDateTimeSerializationMode.RoundtripKind)
                    : Convert.ChangeType(item.Value, field.FieldType, CultureInfo.InvariantCulture);
                field.SetValue(signal, value);
            }
            if (string.IsNullOrWhiteSpace(signal.Symbol) || !Positive(signal.Price)) throw new InvalidDataException("سجل سهم غير صالح");
            return signal;
        }
        /// <summary>
        /// Tries the main file first and then the .bak copy left by SaveTracking; the first one
        /// that parses completely wins. If neither parses, saving is blocked for the session so the
        /// unreadable file is not overwritten. When neither file exists, it returns without
        /// blocking.
        /// </summary>
        private void RestoreTracking()
        {
            trackingStorageBlocked = false;
            string path = TrackingPath; if (!File.Exists(path) && !File.Exists(path + ".bak")) return; Exception restoreError = null;
            foreach (string candidate in new[] { path, path + ".bak" })
            {
                if (!File.Exists(candidate)) continue;
                try
                {
                    // With DTD processing prohibited and no resolver set, the reader rejects
                    // DOCTYPE declarations and resolves no external resources.
                    System.Xml.XmlReaderSettings safeSettings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null };
                    // The root date attribute must equal trackingDate, so a file that does not
                    // belong to the current session day is rejected as if it were corrupt.
                    System.Xml.Linq.XDocument document; using (var reader = System.Xml.XmlReader.Create(candidate, safeSettings)) document = System.Xml.Linq.XDocument.Load(reader); if ((string)document.Root.Attribute("date") != trackingDate.ToString("yyyy-MM-dd")) throw new InvalidDataException("تاريخ السجل مختلف");
                    var restored = new Dictionary<string, TrackedRebound>();
                    foreach (var stock in document.Root.Elements("Stock"))
                {
                    var first = ReadSignal(stock.Element("First"));
                    var last = ReadSignal(stock.Element("Last"));
                    DateTime firstSeen = System.Xml.XmlConvert.ToDateTime((string)stock.Attribute("firstSeen"), System.Xml.XmlDateTimeSerializationMode.RoundtripKind);
                    // One bad stock record throws out to the catch, which rejects the whole
                    // candidate file instead of restoring part of it.
                    if (firstSeen.Date != trackingDate || first.Symbol != last.Symbol) throw new InvalidDataException("تعارض في سجل الرصد");
                        restored[first.Symbol] = new TrackedRebound { First = first, Last = last, FirstSeen = firstSeen, Invalidated = (bool)stock.Attribute("invalidated") };
                    }
                    // Merges only after every record parsed, so a failing file never leaves
                    // tracked half-filled.
                    foreach (var pair in restored) tracked[pair.Key] = pair.Value;
                    trackingStorageNote = "استعيد " + restored.Count + " رصدًا محفوظًا للجلسة";
                }
                catch (Exception ex) { restoreError = ex; continue; }
                return;
            }
            trackingStorageBlocked = true;
            trackingStorageNote = "تعذرت استعادة سجل الرصد؛ أوقف الحفظ لحماية الملف الأصلي";
            System.Diagnostics.Debug.WriteLine(restoreError);
        }
        /// <summary>
        /// Returns early when saving is blocked, when no session day is set yet, or when nothing is
        /// tracked, so an empty session never replaces an existing file. The document goes to a
        /// uniquely named temp file first and is then swapped into place.
        /// </summary>
        private void SaveTracking()
        {
            if (trackingStorageBlocked || trackingDate == DateTime.MinValue || tracked.Count == 0) return;
            string path = TrackingPath;
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var root = new System.Xml.Linq.XElement("ReboundSession", new System.Xml.Linq.XAttribute("date", trackingDate.ToString("yyyy-MM-dd")), new System.Xml.Linq.XAttribute("version", 1));
                foreach (var group in tracked.Values)
                    root.Add(new System.Xml.Linq.XElement("Stock", new System.Xml.Linq.XAttribute("firstSeen", System.Xml.XmlConvert.ToString(group.FirstSeen, System.Xml.XmlDateTimeSerializationMode.RoundtripKind)), new System.Xml.Linq.XAttribute("invalidated", group.Invalidated), WriteSignal("First", group.First), WriteSignal("Last", group.Last ?? group.First)));
                new System.Xml.Linq.XDocument(root).Save(temp);
                // File.Replace keeps the previous file as .bak, which is the fallback
                // RestoreTracking reads when the main file cannot be parsed.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
                trackingStorageNote = "رصد الجلسة محفوظ على هذا الجهاز";
            }
            catch (Exception ex)
            {
                // A save failure only changes the status note; tracking stays in memory and the
                // next refresh tries to save again.
                trackingStorageNote = "تعذر حفظ الرصد؛ لا تغلق النافذة قبل معالجة الحفظ";
                System.Diagnostics.Debug.WriteLine(ex);
            }
            finally
            {
                // Removes the temp file if Replace or Move failed after it was written; a failed
                // delete is ignored.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException) { }
            }
        }
        /// <summary>
        /// BuildInterface must run before ApplyTheme, because ApplyTheme does nothing while
        /// rootPanel is null. The first refresh runs on Shown, and the ten-second timer starts only
        /// after it finishes, so the first tick never overlaps the initial load.
        /// </summary>
        public ReboundMonitorForm()
        {
            Text = "ارتداد ثلاثي - مستكشف السوق";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1050, 700);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = normalFont;
            BackColor = Color.FromArgb(14, 22, 32);
            BuildInterface();
            ApplyTheme();
            timer.Interval = 10000;
            timer.Tick += async (s, e) => await RefreshRadar();
            priceFlashTimer.Interval = 80;
            // Each 80 ms tick repaints the grid so CellFormatting recomputes the fade, then drops
            // finished flashes. RemoveExpiredPriceFlashes stops the timer when none remain.
            priceFlashTimer.Tick += (s, e) => { if (closing || IsDisposed) return; grid.Invalidate(); RemoveExpiredPriceFlashes(); };
            Shown += async (s, e) => { await RefreshRadar(); if (!closing) timer.Start(); };
            // SaveTracking runs before closing is set and the token is cancelled, so the session
            // is written while state is still intact.
            FormClosed += (s, e) => { SaveTracking(); closing = true; lifetime.Cancel(); timer.Stop(); timer.Dispose(); priceFlashTimer.Stop(); priceFlashTimer.Dispose(); };
            // Cancels the token again in case the form is disposed without FormClosed having run,
            // and releases the bound tables and fonts.
            Disposed += (s, e) => { closing = true; if (!lifetime.IsCancellationRequested) lifetime.Cancel(); timer.Dispose(); binding.Dispose(); if (results != null) results.Dispose(); normalFont.Dispose(); titleFont.Dispose(); };
        }
        private void BuildInterface()
        {
            // Rows from top to bottom: header (58 px), cards and market status, toolbar, grid
            // (takes the remaining height), details box (165 px), status line (46 px).
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(16) };
            rootPanel = root;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 165));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            var header = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            headerPanel = header;
            titleLabel = new Label { Text = "ارتداد ثلاثي | ارتداد قريب من الدعم | مستكشف السوق", AutoSize = true, Font = titleFont, Margin = new Padding(12, 6, 28, 0) };
            theme.DropDownStyle = ComboBoxStyle.DropDownList; theme.Width = 110; theme.Items.AddRange(new object[] { "داكن", "فاتح" }); theme.SelectedIndex = 0;
            theme.SelectedIndexChanged += (s, e) => { darkTheme = theme.SelectedIndex == 0; ApplyTheme(); };
            header.Controls.Add(titleLabel); header.Controls.Add(new Label { Text = "المظهر", AutoSize = true, Margin = new Padding(15, 13, 3, 0) }); header.Controls.Add(theme);
            root.Controls.Add(header, 0, 0);

            var cardsPanel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            // index is a per-iteration copy, so each card's click handler sets its own category
            // rather than the loop's final value.
            for (int i = 0; i < cards.Length; i++) { int index = i; cards[i] = MakeButton(Categories[i] + "\n0", Colors[i], 180, 64); cards[i].Click += (s, e) => { category = index; ApplyView(); }; cardsPanel.Controls.Add(cards[i]); }
            marketStatus.AutoSize = true; marketStatus.Font = new Font("Tahoma", 11, FontStyle.Bold); marketStatus.MaximumSize = new Size(850, 0); marketStatus.Margin = new Padding(12); marketStatus.Text = marketMessage; cardsPanel.Controls.Add(marketStatus);
            root.Controls.Add(cardsPanel, 0, 1);

            var toolbar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Padding = new Padding(0, 6, 0, 8) };
            toolbarPanel = toolbar;
            search.Width = 200; search.PlaceholderText = "رقم السهم أو اسم الشركة"; search.TextChanged += (s, e) => ApplyView();
            readyFilter.DropDownStyle = ComboBoxStyle.DropDownList; readyFilter.Width = 180;
            readyFilter.Items.AddRange(new object[] { "كل الارتدادات", "كيلتنر", "فيبوناتشي", "VWAP", "مؤشران فأكثر", "المؤشرات الثلاثة", "قريب جداً من الدعم — أقل من 0.5%" }); readyFilter.SelectedIndex = 0; readyFilter.SelectedIndexChanged += (s, e) => ApplyView(); readyFilter.Width = 240;
            sortSelector.DropDownStyle = ComboBoxStyle.DropDownList; sortSelector.Width = 165;
            sortSelector.Items.AddRange(new object[] { "الأقوى أولاً", "الأقرب للدعم", "الأكثر توافقاً", "الأعلى تغيراً", "الأقل تغيراً", "ترتيب رأس العمود" }); sortSelector.SelectedIndex = 0;
            // Selector positions map to preset sort strings. Position 5 has no preset, so choosing
            // it, or setting it from a header click, keeps the current sort.
            sortSelector.SelectedIndexChanged += (s, e) => { string[] sorts = { "[قوة الإشارة] DESC, [الرقم] ASC", "[عن الدعم %] ASC, [قوة الإشارة] DESC, [الرقم] ASC", "[عدد المؤشرات] DESC, [قوة الإشارة] DESC, [الرقم] ASC", "[التغير %] DESC, [الرقم] ASC", "[التغير %] ASC, [الرقم] ASC" }; if (sortSelector.SelectedIndex >= 0 && sortSelector.SelectedIndex < sorts.Length) { sort = sorts[sortSelector.SelectedIndex]; ApplyView(); } };
            minimum.Minimum = 0; minimum.Maximum = 100; minimum.Width = 65; minimum.ValueChanged += (s, e) => ApplyView();
            bestOnly.Text = "أفضل 10 ارتدادات"; bestOnly.AutoSize = true; bestOnly.Checked = false; bestOnly.CheckedChanged += (s, e) => ApplyView();
            // Unticking only stops the ten-second timer; the refresh button still triggers
            // RefreshRadar by hand.
            automatic.Text = "تحديث كل 10 ثواني"; automatic.Checked = true; automatic.AutoSize = true; automatic.CheckedChanged += (s, e) => timer.Enabled = automatic.Checked; StyleButton(refresh, "تحديث الآن", Colors[1], 120, 36); refresh.Click += async (s, e) => await RefreshRadar();
            var help = MakeButton("شرح الاستخدام", Colors[0], 140, 36); help.Click += (s, e) => MessageBox.Show(this, "يكفي مؤشر ارتداد واحد مع سيولة يومية موجبة وابتعاد أقل من 1% عن الدعم.\nيظهر تاريخ آخر لمس فعلي وعمره؛ اللمس اليوم أو الجلسة السابقة يعد حديثا.\nالسيولة المركزية تقارن آخر قراءة بقراءة قبلها بنحو 5 دقائق؛ نقص البيانات لا يعد تحسنا.\nتحسن السيولة وتوافق المؤشرات يرفعان الترتيب ولا يشترطان للعرض.\nتثبت مستويات الرصد الأول. يبقى السهم في المتابعة بعد التحرك أو فقد الشروط.\nلا يبدأ رصد جديد إذا كان وقت السعر غير معروف أو أقدم من 3 دقائق.\nالمتابعة محفوظة أثناء فتح النافذة فقط وتبدأ من جديد عند إعادة فتحها أو تغير اليوم.\nالأهداف مقاومات مرجعية، والقوة نقاط مقارنة وليست نسبة نجاح. حالة السوق تحذير فقط.", "شرح مراقب الارتداد", MessageBoxButtons.OK, MessageBoxIcon.Information);
            viewMode.DropDownStyle = ComboBoxStyle.DropDownList; viewMode.Width = 180;
            viewMode.Items.AddRange(new object[] { "جميع المرصودة اليوم", "فرص حالية", "تحسنت سيولتها", "تحركت بعد الرصد", "فقدت شروطها / ألغيت" }); viewMode.SelectedIndex = 0; viewMode.SelectedIndexChanged += (s, e) => ApplyView();
            toolbar.Controls.AddRange(new Control[] { search, viewMode, readyFilter, sortSelector, new Label { Text = "أقل قوة للارتداد", AutoSize = true, Padding = new Padding(0, 5, 0, 0) }, minimum, bestOnly, automatic, refresh, help });
            root.Controls.Add(toolbar, 0, 2);

            grid.Dock = DockStyle.Fill; grid.AutoGenerateColumns = false; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false; grid.RowHeadersVisible = false; grid.MultiSelect = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.ScrollBars = ScrollBars.Both; grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.None; grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeight = 54; grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(220, 230, 240);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Colors[0];
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter; grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(204, 226, 244);
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(20, 42, 65);
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(246, 249, 252);
            grid.RowTemplate.Height = 43;
            // Each column's name is also its DataPropertyName and must match a MakeTable column
            // exactly. The format strings are numeric or date patterns, and NullValue shows "—"
            // for DBNull cells.
            AddColumn("الرقم", 65); AddColumn("اسم الشركة", 135); AddColumn("السعر", 80, "0.00"); AddColumn("التغير %", 75, "0.00"); AddColumn("نوع الإشارة", 145);
            AddColumn("Support", 80, "0.00"); grid.Columns["Support"].HeaderText = "الدعم"; AddColumn("عن الدعم %", 90, "0.000"); AddColumn("الإلغاء", 80, "0.00"); AddColumn("Resistance", 85, "0.00"); grid.Columns["Resistance"].HeaderText = "مقاومة أولى";
            AddColumn("قوة الإشارة", 75); AddColumn("شمعة الارتداد", 100, "yyyy-MM-dd");
            grid.Columns["شمعة الارتداد"].HeaderText = "آخر لمس";
            AddColumn("حالة الفرصة", 155); AddColumn("تدفق السيولة", 110); AddColumn("أول رصد", 90, "HH:mm:ss"); AddColumn("سعر الرصد", 85, "0.00"); AddColumn("من الرصد %", 90, "0.00"); AddColumn("عدد المؤشرات", 65); AddColumn("عمر اللمس", 70); AddColumn("مقاومة ثانية", 85, "0.00");
            grid.Columns["الرقم"].Frozen = true; grid.Columns["اسم الشركة"].Frozen = true;
            // These settings replace the row height and header height set earlier in this method,
            // so the values on this line are the ones in effect.
            grid.AllowUserToResizeRows = false; grid.RowTemplate.Height = 36; grid.ColumnHeadersHeight = 46; grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True; grid.DefaultCellStyle.Padding = new Padding(3, 0, 3, 0); grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            // FillWeight takes each column's requested width, so Fill mode shares the grid width
            // in proportion to the widths given to AddColumn.
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                column.FillWeight = column.Width;
                column.MinimumWidth = column.Name == "اسم الشركة" ? 110 : 65;
            }
            grid.Columns["الرقم"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; grid.Columns["اسم الشركة"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.DataSource = binding; grid.SelectionChanged += (s, e) => ShowDetails();
            // Clicking the header currently sorted ascending switches it to descending; any other
            // click starts ascending. The symbol column is appended as a tie-breaker unless it is
            // the sorted column. For example, clicking the price header twice gives "[السعر] ASC,
            // [الرقم] ASC" and then "[السعر] DESC, [الرقم] ASC".
            grid.ColumnHeaderMouseClick += (s, e) => { string column = "[" + grid.Columns[e.ColumnIndex].DataPropertyName + "]"; sort = column + (sort.StartsWith(column + " ASC", StringComparison.Ordinal) ? " DESC" : " ASC") + (column == "[الرقم]" ? "" : ", [الرقم] ASC"); sortSelector.SelectedIndex = 5; ApplyView(); };
            // Colours the price cell for flashes, then the text columns: the signal type always
            // gets the normal colour, while the other text columns get the warning colour when
            // Risk is set, otherwise the good colour when Profit is set. Risk wins when both flags
            // are true.
            grid.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0) return; var row = grid.Rows[e.RowIndex].DataBoundItem as DataRowView; if (row == null) return;
                string column = grid.Columns[e.ColumnIndex].DataPropertyName;
                ApplyPriceFlash(e, row, column);
                if (column == "نوع الإشارة" || column == "التحذير" || column == "جاهزية الدخول" || column == "حالة الفرصة")
                {
                    Color normal = darkTheme ? Color.FromArgb(125, 220, 240) : Color.FromArgb(20, 91, 120), warning = darkTheme ? Color.FromArgb(255, 205, 112) : Color.FromArgb(135, 65, 0), good = darkTheme ? Color.FromArgb(120, 235, 170) : Color.FromArgb(15, 110, 65);
                    e.CellStyle.ForeColor = column == "نوع الإشارة" ? normal : (bool)row["Risk"] ? warning : (bool)row["Profit"] ? good : normal; e.CellStyle.SelectionForeColor = Color.White;
                }
            };
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) { grid.CurrentCell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex >= 0 ? e.ColumnIndex : 0]; OpenReboundCharts(); } };
            BuildMenu(); root.Controls.Add(grid, 0, 3);
            details.Dock = DockStyle.Fill;
            details.Multiline = true;
            details.ReadOnly = true;
            details.ScrollBars = ScrollBars.Vertical;
            details.BackColor = Color.White; details.BorderStyle = BorderStyle.FixedSingle; details.Text = "اختر سهما لعرض سبب الإشارة ومستويات التأكيد والإلغاء.";
            root.Controls.Add(details, 0, 4);
            status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleRight; status.ForeColor = Colors[0]; status.Text = "جاهز لقراءة البيانات"; root.Controls.Add(status, 0, 5);
            Controls.Add(root);
        }
        private static void StyleButton(Button b, string text, Color color, int width, int height)
        {
            b.Text = text; b.Width = width; b.Height = height; b.BackColor = color; b.ForeColor = Color.White; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.Margin = new Padding(5); b.Cursor = Cursors.Hand;
        }
        private static Button MakeButton(string text, Color color, int width, int height)
        { var b = new Button(); StyleButton(b, text, color, width, height); return b; }
        /// <summary>
        /// Recolours every control for the current darkTheme and refreshes the market status
        /// colour. Cells coloured in CellFormatting pick up the change through the Invalidate at
        /// the end.
        /// </summary>
        private void ApplyTheme()
        {
            if (rootPanel == null) return;
            Color pageBack = darkTheme ? Color.FromArgb(14, 22, 32) : Color.FromArgb(239, 244, 249);
            Color panelBack = darkTheme ? Color.FromArgb(22, 35, 48) : Color.White;
            Color text = darkTheme ? Color.FromArgb(230, 240, 245) : Color.FromArgb(29, 49, 65);
            Color muted = darkTheme ? Color.FromArgb(156, 181, 195) : Color.FromArgb(70, 92, 110);
            rootPanel.BackColor = BackColor = pageBack;
            headerPanel.BackColor = toolbarPanel.BackColor = pageBack;
            foreach (Control c in headerPanel.Controls)
                if (c is Label)
                {
                    c.ForeColor = text;
                    c.BackColor = pageBack;
                }
            foreach (Control c in toolbarPanel.Controls)
                if (c is Label || c is CheckBox) { c.ForeColor = text; c.BackColor = pageBack; }
            titleLabel.ForeColor = darkTheme ? Color.FromArgb(83, 222, 177) : Color.FromArgb(17, 110, 89);
            foreach (Control input in new Control[] { theme, search, readyFilter, sortSelector, minimum }) { input.BackColor = panelBack; input.ForeColor = text; }
            grid.BackColor = grid.BackgroundColor = panelBack; grid.GridColor = darkTheme ? Color.FromArgb(48, 69, 82) : Color.FromArgb(215, 226, 235);
            grid.ColumnHeadersDefaultCellStyle.BackColor = darkTheme ? Color.FromArgb(30, 49, 63) : Color.FromArgb(218, 234, 238);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = text; grid.DefaultCellStyle.BackColor = panelBack; grid.DefaultCellStyle.ForeColor = text;
            grid.AlternatingRowsDefaultCellStyle.BackColor = darkTheme ? Color.FromArgb(27, 43, 56) : Color.FromArgb(245, 249, 252); grid.AlternatingRowsDefaultCellStyle.ForeColor = text;
            Color selected = darkTheme ? Color.FromArgb(24, 101, 91) : Color.FromArgb(199, 230, 221);
            grid.DefaultCellStyle.SelectionBackColor = selected;
            grid.DefaultCellStyle.SelectionForeColor = text;
            grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = selected;
            grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = text;
            details.BackColor = panelBack; details.ForeColor = text; status.ForeColor = muted; status.BackColor = pageBack; ShowMarketGuard(); grid.Invalidate();
        }
        private void AddColumn(string name, int width, string format = "")
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = name, DataPropertyName = name, Width = width, SortMode = DataGridViewColumnSortMode.Programmatic, DefaultCellStyle = new DataGridViewCellStyle { Format = format, NullValue = "—" } });
        }

        /// <summary>
        /// "Now" as a fixed three-hour offset from UTC. Every "today" comparison in the form,
        /// including bar dates, tracking days and data ages, uses this clock.
        /// </summary>
        private static DateTime RiyadhNow()
        {
            return DateTime.UtcNow.AddHours(3);
        }
        /// <summary>
        /// Reads current quotes, then history. If the history read fails, the already-read current
        /// table is disposed before rethrowing. On success the caller owns and disposes both
        /// tables.
        /// </summary>
        private async Task<Snapshot> ReadSnapshot(CancellationToken token)
        {
            var current = await MarketDataApi.ReadTableAsync("api/monitors/triple/current", token).ConfigureAwait(false);
            try
            {
                var history = await MarketDataApi.ReadTableAsync("api/monitors/triple/history", token).ConfigureAwait(false);
                return new Snapshot { Current = current, History = history };
            }
            catch { current.Dispose(); throw; }
        }
        private async Task RefreshRadar()
        {
            // Skips the run while a refresh is in progress, while closing, or while the grid's
            // context menu is open, so rebinding never changes the row under an open menu.
            if (busy || closing || IsDisposed || (grid.ContextMenuStrip?.Visible ?? false)) return; busy = true; refresh.Enabled = false; status.Text = "جار فحص السعر والسيولة والشموع...";
            try
            {
                // Both API reads run on the thread pool; the code after this await resumes on the
                // form's context and touches controls and dictionaries.
                var snapshot = await Task.Run(() => ReadSnapshot(lifetime.Token), lifetime.Token);
                using (var current = snapshot.Current)
                using (var eodTable = snapshot.History)
                {
                // Symbols that produced a signal this round; tracked symbols missing from it are
                // listed afterwards with stale data.
                var processed = new HashSet<string>();
                if (closing || IsDisposed) return;
                // On a new session day, the old day's tracking is saved first while trackingDate
                // still points at the old file. All per-day state is then cleared, the new date
                // set, and any file for the new day restored.
                if (trackingDate != RiyadhNow().Date) { SaveTracking(); tracked.Clear(); seen.Clear(); flowReadings.Clear(); trackingDate = RiyadhNow().Date; flowReadAt = DateTime.MinValue; RestoreTracking(); }
                await RefreshFlowAsync(lifetime.Token);
                if (closing || IsDisposed) return;
                var history = BuildHistory(eodTable);
                UpdateMarketGuard(current, history);
                var table = MakeTable(); int count = 0, eodMissing = 0, stale = 0, signals = 0, notReady = 0, weakFlow = 0;
                // Keeps one row per ID, the one with the latest go1m_1 time, so duplicate feed
                // rows do not produce duplicate signals.
                foreach (DataRow row in current.AsEnumerable().GroupBy(r => TextOf(r, "ID")).Select(g => g.OrderByDescending(r => DateOf(r, "go1m_1") ?? DateTime.MinValue).First()))
                {
                    count++;
                    var symbol = TextOf(row, "ID");
                    // The row with ID "9999" feeds UpdateMarketGuard as the index and is never
                    // scanned as a stock.
                    if (symbol == "9999") continue;
                    if (symbol.Length == 0) { eodMissing++; continue; }
                    if (!history.TryGetValue(symbol, out var bars)) bars = new List<Bar>();
                    var rowDate = DateOf(row, "go1m_1");
                    var rowBar = ToBar(row, "go1m_1");
                    // Rows without a time, without a valid candle, or dated after today count as
                    // missing data and are skipped.
                    if (!rowDate.HasValue || rowBar == null || rowDate.Value.Date > RiyadhNow().Date) { eodMissing++; continue; }
                    // وقت السعر الحالي هو مرجع الارتداد؛ تاريخ EOD Ultimate قد يتأخر عن شمعة الجلسة.
                    // لا يستبدل المصدر المتأخر شمعة جديدة إذا كان له صف مكرر لنفس الجلسة.
                    bars = bars.Where(b => b.Date.Date < rowDate.Value.Date).ToList();
                    bars.Add(rowBar);
                    history[symbol] = bars;
                    // Evaluate's 50-close average and previous-bar lookups need at least 52 bars;
                    // shorter histories count as missing data.
                    if (bars.Count < 52) { eodMissing++; continue; }
                    // A live bar dated before today still goes through Evaluate and TrackSignal.
                    // Both return nothing for that bar, so only already-tracked symbols reappear,
                    // through the stale-data pass below.
                    if (rowDate.Value.Date < RiyadhNow().Date) stale++;
                    if (!Positive(Number(row, "expert"))) weakFlow++;
                    var evaluated = Evaluate(row, bars);
                    if (evaluated != null) signals++;
                    var signal = TrackSignal(row, bars, evaluated);
                    if (signal != null && signal.State == "توقيت غير متحقق") notReady++;
                    if (signal != null)
                    {
                        processed.Add(symbol);
                        // While the market guard shows an active warning, every signal this round
                        // is marked risky and its warning gets a market prefix. The tracked copy
                        // in TrackSignal keeps its own flags.
                        if (marketVisualState == 2)
                        {
                            signal.Risk = true;
                            signal.Warning = "تنبيه السوق — القرار للمستخدم | " + signal.Warning;
                        }
                        AddSignal(table, signal);
                    }
                }
                // Tracked symbols with no usable row this round stay listed with their last known
                // values, a zero score and a stale-data state, so a stock never silently drops out
                // of the session.
                foreach (var pair in tracked.Where(x => !processed.Contains(x.Key)))
                {
                    var last = pair.Value.Last.Copy(); last.Opportunity = false; last.Risk = true; last.Score = 0; last.State = "بيانات غير محدثة"; last.Warning = "تعذر الحصول على قراءة صالحة؛ السعر المعروض آخر سعر معروف"; last.Detail += "\r\nآخر بيانات: " + last.Date.ToString("yyyy-MM-dd HH:mm:ss"); AddSignal(table, last);
                }
                // Saved after every successful round, so a crash loses at most one refresh of
                // tracking.
                SaveTracking(); chartBars.Clear(); foreach (var pair in history) chartBars[pair.Key] = pair.Value;
                // The new table is bound before the old one is disposed, so the grid never points
                // at a disposed table.
                var old = results; results = table; ApplyView(); old?.Dispose();
                status.ForeColor = darkTheme ? Color.FromArgb(190, 210, 222) : Colors[0]; status.Text = "تم الفحص: " + count + " | ارتدادات مرصودة: " + table.Rows.Count + " | بيانات ناقصة/تاريخ غير صالح: " + eodMissing + " | مطابق للشروط: " + signals + " | توقيت غير متحقق: " + notReady + " | سيولة يومية غير موجبة/مفقودة: " + weakFlow + " | بيانات أقدم من اليوم: " + stale + " | آخر قراءة: " + RiyadhNow().ToString("HH:mm:ss") + " (الرياض) | " + flowNote + " | " + trackingStorageNote + "؛ تظهر المطابقات ذات الوقت غير المتحقق للمراجعة فقط؛ اعتماد الفرصة يتطلب مصدرًا حديثًا خلال 3 دقائق";
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) {
                if (!closing && !IsDisposed)
                {
                    // لا تُبقِ جدولًا عرضيًا سليمًا بينما بيانات القرار القديمة تظهر سليمة تشغيليًا.
                    marketBlocked = true; marketRecoverySince = DateTime.MinValue; marketSamples.Clear(); marketVisualState = 0; marketMessage = "تعذر تحديث السوق — بيانات العرض السابقة قديمة وتنبيه للمستخدم"; ShowMarketGuard();
                    // On failure the existing rows are downgraded in place (risky, not an
                    // opportunity, score zero, market message as warning), so old figures are not
                    // shown as current.
                    if (results != null) { foreach (DataRow row in results.Rows) { row["Risk"] = true; row["جاهزية الدخول"] = "بيانات غير محدثة"; row["Opportunity"] = false; row["حالة الفرصة"] = "بيانات غير محدثة"; row["قوة الإشارة"] = 0; row["التحذير"] = marketMessage; } ApplyView(); }
                    status.Text = "تعذر التحديث — النتائج السابقة لم تحدث. " + ex.Message; status.ForeColor = darkTheme ? Color.FromArgb(255, 160, 170) : Colors[3];
                }
            }
            finally { busy = false; if (!closing && !IsDisposed) refresh.Enabled = true; }
        }
        private void ShowMarketGuard()
        {
            marketStatus.Text = marketMessage;
            marketStatus.ForeColor = marketVisualState == 2 ? (darkTheme ? Color.Salmon : Color.Firebrick) : marketVisualState == 1 ? (darkTheme ? Color.Orange : Color.DarkOrange) : marketVisualState == 3 ? (darkTheme ? Color.LightGreen : Color.DarkGreen) : marketVisualState == 4 ? (darkTheme ? Color.LightSkyBlue : Color.SteelBlue) : (darkTheme ? Color.Silver : Color.DimGray);
        }
        /// <summary>
        /// Updates the market message and colour from the index row, yesterday's index close from
        /// history, and breadth across the stocks. It keeps a short sample list to measure the
        /// roughly three-minute move. Any missing input sets state 0 and blocks.
        /// </summary>
        private void UpdateMarketGuard(DataTable current, Dictionary<string, List<Bar>> history)
        {
            var now = RiyadhNow();
            if (marketSampleDate != now.Date) { marketSamples.Clear(); marketSampleDate = now.Date; marketBlocked = true; marketRecoverySince = DateTime.MinValue; }
            var symbolRow = current.AsEnumerable().Where(r => TextOf(r, "ID") == "9999").OrderByDescending(r => DateOf(r, "go1m_1") ?? DateTime.MinValue).FirstOrDefault();
            List<Bar> indexBars;
            // The previous close is the latest index bar dated before today, so an intraday bar
            // already in history is ignored.
            var sourceDailyClose = history.TryGetValue("9999", out indexBars) ? indexBars.Where(b => b.Date.Date < now.Date).OrderByDescending(b => b.Date).FirstOrDefault() : null;
            double currentIndex = symbolRow == null ? double.NaN : Number(symbolRow, "LAST");
            double openIndex = symbolRow == null ? double.NaN : Number(symbolRow, "OPEN_Price");
            if (symbolRow == null || DateOf(symbolRow, "go1m_1")?.Date != now.Date || !Positive(currentIndex) || !Positive(openIndex) || sourceDailyClose == null || !Positive(sourceDailyClose.Close))
            {
                // عطل المصدر أولى بالتنبيه من عمر الانتظار السابق.
                marketBlocked = true; marketRecoverySince = DateTime.MinValue; marketSamples.Clear(); marketVisualState = 0;
                marketMessage = "تاسي : بيانات اليوم أو الإغلاق السابق غير متاحة — تنبيه للمستخدم"; ShowMarketGuard(); return;
            }
            // A gap of more than 45 seconds since the last sample clears the list, so the
            // three-minute baseline is rebuilt from continuous samples and the guard blocks again.
            if (marketSamples.Count > 0 && (now - marketSamples.Last().Item1).TotalSeconds > 45) { marketSamples.Clear(); marketBlocked = true; marketRecoverySince = DateTime.MinValue; }
            marketSamples.Add(Tuple.Create(now, currentIndex));
            marketSamples.RemoveAll(x => x.Item1 < now.AddMinutes(-4));
            // The baseline is the newest sample at least three minutes old. For example, with the
            // index at 10,000 three minutes ago and 9,950 now, fast is -0.50%, which is below -0.4
            // and raises the fast-drop warning.
            var threeBefore = marketSamples.LastOrDefault(x => x.Item1 <= now.AddMinutes(-3));
            double daily = (currentIndex / sourceDailyClose.Close - 1) * 100, open = (currentIndex / openIndex - 1) * 100;
            double fast = threeBefore == null ? double.NaN : (currentIndex / threeBefore.Item2 - 1) * 100;
            // اتساع السوق يستخدم صفوف المصدر المتاحة فقط دون استكمال الفحص الكامل للأسهم.
            var breadthRows = current.AsEnumerable().Where(r => TextOf(r, "ID") != "9999").GroupBy(r => TextOf(r, "ID")).Select(g => g.OrderByDescending(r => DateOf(r, "go1m_1") ?? DateTime.MinValue).First()).Where(r => TextOf(r, "ID").Length > 0 && DateOf(r, "go1m_1")?.Date == now.Date && Positive(Number(r, "LAST")) && Positive(Number(r, "OPEN_Price"))).ToList();
            // Percentage of today's valid stock rows whose last price is under their open. It is
            // NaN when no row qualifies.
            double belowOpen = breadthRows.Count == 0 ? double.NaN : 100.0 * breadthRows.Count(r => Number(r, "LAST") < Number(r, "OPEN_Price")) / breadthRows.Count;
            var warnings = new List<string>();
            // حدود التحذير مفصولة عن اشتراطات القراءة: الهبوط الخفيف غطاء، لا يصبح إنذارًا إلا عند تفاقمه.
            if (daily <= MarketDailyDanger) warnings.Add("هبوط يومي للمؤشر");
            if (open <= MarketOpenDanger) warnings.Add("هبوط من الافتتاح");
            if (!double.IsNaN(fast) && fast <= MarketFastDanger) warnings.Add("هبوط سريع خلال 3 دقائق رصد");
            // The breadth warning needs at least 50 usable stocks, at least 75% of them below
            // their open, and the index itself at least 0.3% below its own open.
            if (breadthRows.Count >= 50 && belowOpen >= MarketBreadthDanger && open <= -0.3) warnings.Add("هبوط واسع بين الأسهم تحت افتتاحها");
            bool needsBaseline = threeBefore == null;
            // Any warning, or a missing baseline, blocks and restarts the wait. Otherwise a
            // blocked guard opens only after sixty continuous seconds without warnings.
            if (warnings.Count > 0 || needsBaseline) { marketBlocked = true; marketRecoverySince = DateTime.MinValue; }
            else if (marketBlocked)
            {
                if (marketRecoverySince == DateTime.MinValue) marketRecoverySince = now;
                // الدقيقة تمنع الومضة، لكنها لا تُعطل التجهيز إذا كانت شروط المؤشر سالمة.
                if ((now - marketRecoverySince).TotalSeconds >= 60) marketBlocked = false;
            }
            string directionText = daily > 0 ? "السوق إيجابي" : daily < 0 ? "السوق دون الإغلاق السابق" : "السوق دون تغير يومي";
            // الإلغاء يخص السهم/مؤشر المضاربة؛ هنا تحذير سوق مستقل وقابل للتجاوز من المستخدم.
            marketVisualState = warnings.Count > 0 ? 2 : marketBlocked ? 1 : daily > 0 ? 3 : daily < 0 ? 1 : 4;
            string suffix = warnings.Count > 0 ? directionText + " — تحذير: " + string.Join("؛ ", warnings) : needsBaseline ? directionText + " — جارٍ استكمال قياس الحركة اللحظية (3 دقائق)" : marketBlocked ? directionText + " — انتظار استقرار دقيقة" : directionText + " — لا توجد شروط تحذير حالية";
            marketMessage = "تاسي: " + currentIndex.ToString("N2") + " | تغير يومي: " + daily.ToString("0.00") + "% | من الافتتاح: " + open.ToString("0.00") + "% | 3 دقائق: " + (double.IsNaN(fast) ? "غير متاح" : fast.ToString("0.00") + "%") + " | تحت الافتتاح: " + (double.IsNaN(belowOpen) ? "غير متاح" : belowOpen.ToString("0") + "%") + " (" + breadthRows.Count.ToString() + " سهم) | " + suffix + "\r\nقراءة إرشادية للمؤشر؛ حركة 3 دقائق من رصد النافذة. حداثة المصدر اللحظية غير مثبتة عند توفر التاريخ فقط.";
            ShowMarketGuard();
        }
        /// <summary>
        /// Groups history rows by ID into date-ordered bars. Rows with an empty ID or an invalid
        /// candle are dropped. Because the bars are sorted by full timestamp before grouping by
        /// calendar day, the last bar of each day is the one with the latest time.
        /// </summary>
        private static Dictionary<string, List<Bar>> BuildHistory(DataTable table)
        {
            var result = new Dictionary<string, List<Bar>>();
            foreach (DataRow row in table.Rows)
            {
                var id = TextOf(row, "ID"); var bar = ToBar(row, "History_date"); if (id.Length == 0 || bar == null) continue;
                if (!result.ContainsKey(id)) result[id] = new List<Bar>(); result[id].Add(bar);
            }
            foreach (var key in result.Keys.ToList()) result[key] = result[key].OrderBy(b => b.Date).GroupBy(b => b.Date.Date).Select(g => g.Last()).OrderBy(b => b.Date).ToList();
            return result;
        }
        /// <summary>
        /// Returns null unless all four prices are positive and consistent: high at or above open
        /// and close, low at or below both, and high at or above low.
        /// </summary>
        private static Bar ToBar(DataRow row, string dateColumn)
        {
            var date = DateOf(row, dateColumn); double open = Number(row, "OPEN_Price"), high = Number(row, "HIGH"), low = Number(row, "LOW"), close = Number(row, "LAST"), volume = Number(row, "VOLUME");
            if (!date.HasValue || !Positive(open) || !Positive(high) || !Positive(low) || !Positive(close) || high < Math.Max(open, close) || low > Math.Min(open, close) || high < low) return null;
            return new Bar { Date = date.Value, Open = open, High = high, Low = low, Close = close, Volume = volume };
        }
        private static bool Positive(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0; }
        /// <summary>
        /// Returns an empty string for a missing column or DBNull, so callers check Length rather
        /// than null.
        /// </summary>
        private static string TextOf(DataRow row, string column) { return row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? Convert.ToString(row[column], CultureInfo.InvariantCulture).Trim() : ""; }
        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Any. Unparsable, empty or infinite
        /// values become NaN, which Positive and Finite then reject.
        /// </summary>
        private static double Number(DataRow row, string column)
        {
            double value; string text = TextOf(row, column);
            return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value) && !double.IsInfinity(value) ? value : double.NaN;
        }
        /// <summary>
        /// Accepts a DateTime cell as it is, or parses the cell's text with the invariant culture;
        /// anything else yields null.
        /// </summary>
        private static DateTime? DateOf(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return null;
            if (row[column] is DateTime dt) return dt;
            DateTime parsed;
            return DateTime.TryParse(TextOf(row, column), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed : (DateTime?)null;
        }
        private static bool Contains(DataRow row, string column, string word) { return TextOf(row, column).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0; }
        private static double Mean(IEnumerable<double> values) { return values.Average(); }
        /// <summary>
        /// RSI from plain sums of the last 14 close-to-close gains and losses, with no smoothing.
        /// No movement at all gives 50 and no losses gives 100. last must be at least 14.
        /// </summary>
        private static double Rsi(List<Bar> bars, int last)
        {
            double gains = 0, losses = 0;
            for (int i = last - 13; i <= last; i++) { double diff = bars[i].Close - bars[i - 1].Close; gains += Math.Max(diff, 0); losses += Math.Max(-diff, 0); }
            return losses == 0 ? (gains == 0 ? 50 : 100) : 100 - (100 / (1 + gains / losses));
        }

        /// <summary>
        /// Fills a 20-period EMA of closes (weight 2/21), a true-range average, and bands two
        /// averages above and below the EMA. It then looks for a touch in the last six bars and
        /// confirms it on today's bar. The bands at index 0 stay zero, because the band loop starts
        /// at 1.
        /// </summary>
        private static void CalculateKeltner(Analysis analysis)
        {
            int count = analysis.Bars.Count;
            analysis.Ema = new double[count]; analysis.Atr = new double[count]; analysis.KUpper = new double[count]; analysis.KLower = new double[count];
            double multiplier = 2.0 / 21.0; analysis.Ema[0] = analysis.Bars[0].Close;
            double[] trueRanges = new double[count]; trueRanges[0] = analysis.Bars[0].High - analysis.Bars[0].Low;
            for (int i = 1; i < count; i++)
            {
                analysis.Ema[i] = multiplier * analysis.Bars[i].Close + (1 - multiplier) * analysis.Ema[i - 1];
                // True range is the largest of the bar's own range and its distances from the
                // previous close, so gaps count as range.
                double highLow = analysis.Bars[i].High - analysis.Bars[i].Low, highClose = Math.Abs(analysis.Bars[i].High - analysis.Bars[i - 1].Close), lowClose = Math.Abs(analysis.Bars[i].Low - analysis.Bars[i - 1].Close);
                trueRanges[i] = Math.Max(highLow, Math.Max(highClose, lowClose));
            }
            // The average is seeded with the mean of the first twenty true ranges, or fewer on a
            // short list, then smoothed as (19 × previous + current) / 20.
            double seedAtr = trueRanges.Take(Math.Min(20, count)).Average(); analysis.Atr[0] = seedAtr;
            for (int i = 1; i < count; i++)
            {
                analysis.Atr[i] = (analysis.Atr[i - 1] * 19 + trueRanges[i]) / 20; analysis.KUpper[i] = analysis.Ema[i] + 2 * analysis.Atr[i]; analysis.KLower[i] = analysis.Ema[i] - 2 * analysis.Atr[i];
            }
            // الاكتمال اختياري: شمعة اليوم قيد التكوين قد تغير الإغلاق قبل نهاية الجلسة.
            int index = count - 1; var bar = analysis.Bars[index];
            // For example, with a close of 50 and an average range of 0.8, tolerance is max(0.8,
            // 0.1) = 0.8. The close then has to stay at or above the lower band minus 0.12 to
            // count as supported.
            double tolerance = Math.Max(analysis.Atr[index], bar.Close * 0.002);
            bool risingTrend = index >= 5 && analysis.Ema[index] > analysis.Ema[index - 5];
            // Scans the last six bars but never below index 20. Each touching bar overwrites
            // KeltnerTouch, so it ends as the most recent touch.
            bool touched = false; int start = Math.Max(20, index - 5);
            for (int i = start; i <= index; i++)
            {
                bool touchedEma = analysis.Bars[i].Low <= analysis.Ema[i] + analysis.Atr[i] * 0.2 && analysis.Bars[i].High >= analysis.Ema[i] - analysis.Atr[i] * 0.2;
                bool touchedLower = analysis.Bars[i].Low <= analysis.KLower[i] + analysis.Atr[i] * 0.25;
                if (touchedEma || touchedLower) { touched = true; analysis.KeltnerTouch = i; }
            }
            bool priceSupported = bar.Close >= analysis.KLower[index] - tolerance * 0.15;
            bool confirmation = bar.Close > bar.Open || (index > 0 && bar.Close > analysis.Bars[index - 1].Close);
            // A match needs the EMA above its value five bars back, a touch, a close not far under
            // the lower band, and a confirming bar: it closes above its open or above the previous
            // close.
            analysis.KeltnerMatch = risingTrend && touched && priceSupported && confirmation;
            analysis.KeltnerText = analysis.KeltnerMatch ? $"ارتداد متوافق مع كيلتنر | الوسط {analysis.Ema[index]:N2} | الحد السفلي {analysis.KLower[index]:N2}\nلمس {analysis.Bars[analysis.KeltnerTouch].Date:yyyy/MM/dd} | تحقق سعري {bar.Date:yyyy/MM/dd} (شمعة اليوم قيد التكوين)" : $"كيلتنر: تأكيد غير مكتمل | الوسط {analysis.Ema[index]:N2} | الحد السفلي {analysis.KLower[index]:N2}";

            // Bollinger lower band from the last twenty closes using the population standard
            // deviation. It only feeds the description text and never becomes a support or a
            // match.
            var closes = analysis.Bars.Skip(Math.Max(0, count - 20)).Select(x => x.Close).ToArray(); double mean = closes.Average();
            double standardDeviation = Math.Sqrt(closes.Average(x => (x - mean) * (x - mean))), lower = mean - 2 * standardDeviation;
            bool bollingerTouch = bar.Low <= lower + tolerance * 0.2 && bar.High >= lower - tolerance * 0.2;
            analysis.BollingerText = $"بولنجر (20، 2): الحد السفلي {lower:N2} | " + (bollingerTouch && confirmation && bar.Close >= lower ? "لمس مع تأكيد سعري اليوم" : bollingerTouch ? "لمس اليوم دون تأكيد مكتمل" : bar.Close < lower ? "السعر أسفل الحد" : "لا يوجد لمس اليوم");
        }

        /// <summary>
        /// Anchors a volume-weighted average price at the most recent swing low, or sixty bars back
        /// when none is found. Accumulation uses the typical price (high + low + close) / 3, and
        /// bars with zero, negative or non-finite volume add nothing, so the prior value carries
        /// forward.
        /// </summary>
        private static void CalculateAnchoredVwap(Analysis analysis)
        {
            int count = analysis.Bars.Count;
            analysis.Vwap = Enumerable.Repeat(double.NaN, count).ToArray();
            int anchor = FindRecentSwingLow(analysis.Bars);
            if (anchor < 0) anchor = Math.Max(0, count - 60);
            analysis.VwapAnchorIndex = anchor;
            double cumulativeVolume = 0, cumulativePriceVolume = 0;
            for (int i = anchor; i < count; i++)
            {
                double volume = Finite(analysis.Bars[i].Volume) ? Math.Max(0, analysis.Bars[i].Volume) : 0;
                double typicalPrice = (analysis.Bars[i].High + analysis.Bars[i].Low + analysis.Bars[i].Close) / 3.0;
                if (volume > 0) { cumulativePriceVolume += typicalPrice * volume; cumulativeVolume += volume; }
                analysis.Vwap[i] = cumulativeVolume > 0 ? cumulativePriceVolume / cumulativeVolume : double.NaN;
            }
            int index = count - 1;
            // If no volume has accumulated by the last bar, VWAP is NaN and the match is refused
            // with an explanation.
            if (!Finite(analysis.Vwap[index])) { analysis.VwapMatch = false; analysis.VwapText = "حجم التداول غير كافٍ لحساب VWAP"; return; }
            var bar = analysis.Bars[index];
            // Tolerance is the larger of 1.2% of the close and 35% of the 14-bar average range.
            // For example, a close of 40 with an average range of 1.0 gives max(0.48, 0.35) =
            // 0.48.
            double tolerance = Math.Max(bar.Close * 0.012, AverageRange(analysis.Bars, 14) * 0.35);
            bool touched = false;
            // Only bars after the anchor and within the last six are tested; the latest touching
            // bar is kept.
            for (int i = Math.Max(anchor + 1, index - 5); i <= index; i++)
            {
                if (!Finite(analysis.Vwap[i])) continue;
                if (analysis.Bars[i].Low <= analysis.Vwap[i] + tolerance && analysis.Bars[i].High >= analysis.Vwap[i] - tolerance) { touched = true; analysis.VwapTouch = i; }
            }
            bool priceSupported = bar.Close >= analysis.Vwap[index] - tolerance * 0.2;
            bool confirmation = bar.Close > bar.Open || (index > 0 && bar.Close > analysis.Bars[index - 1].Close);
            analysis.VwapMatch = touched && priceSupported && confirmation;
            analysis.VwapText = analysis.VwapMatch ? $"ارتداد VWAP | الدعم {analysis.Vwap[index]:N2} | السعر {bar.Close:N2}\nلمس {analysis.Bars[analysis.VwapTouch].Date:yyyy/MM/dd} | تحقق سعري {bar.Date:yyyy/MM/dd} (شمعة اليوم قيد التكوين)" : $"VWAP: تأكيد غير مكتمل | المستوى {analysis.Vwap[index]:N2}";
        }

        /// <summary>
        /// Measures the swing from the lowest low in up to 90 bars before the recent swing high to
        /// that high, and derives the 38.2%, 50% and 61.8% retracement levels below the high. For
        /// example, a low of 80 and a high of 100 give 92.36, 90 and 87.64.
        /// </summary>
        private static void CalculateFibonacci(Analysis analysis)
        {
            int count = analysis.Bars.Count;
            int high = FindRecentSwingHigh(analysis.Bars);
            if (high <= 5) return;
            int start = Math.Max(0, high - 90), low = start; double lowPrice = double.MaxValue;
            for (int i = start; i < high; i++) if (analysis.Bars[i].Low < lowPrice) { lowPrice = analysis.Bars[i].Low; low = i; }
            double highPrice = analysis.Bars[high].High;
            if (lowPrice <= 0 || highPrice <= lowPrice) return;
            double range = highPrice - lowPrice; analysis.FibLowIndex = low; analysis.FibHighIndex = high; analysis.FibLow = lowPrice; analysis.FibHigh = highPrice;
            analysis.Fib382 = highPrice - range * 0.382; analysis.Fib500 = highPrice - range * 0.500; analysis.Fib618 = highPrice - range * 0.618;
            var bar = analysis.Bars[count - 1]; double tolerance = Math.Max(bar.Close * 0.012, AverageRange(analysis.Bars, 14) * 0.35);
            var levels = new[] { analysis.Fib382, analysis.Fib500, analysis.Fib618 }; bool touched = false;
            // For each recent bar after the swing high, the break takes the first level, in the
            // order 38.2, 50, 61.8, that lies within tolerance. Later bars overwrite the choice,
            // so the most recent touching bar decides FibSupport.
            for (int i = Math.Max(high + 1, count - 6); i < count; i++)
                foreach (double level in levels)
                    if (analysis.Bars[i].Low <= level + tolerance && analysis.Bars[i].High >= level - tolerance) { touched = true; analysis.FibTouch = i; analysis.FibSupport = level; analysis.FibPercent = level == analysis.Fib382 ? "38.2%" : level == analysis.Fib500 ? "50%" : "61.8%"; break; }
            bool confirmation = bar.Close > bar.Open || (count > 1 && bar.Close > analysis.Bars[count - 2].Close);
            // The close must stay at or above the 61.8% level minus 30% of the tolerance; a deeper
            // drop means no match even after a touch.
            bool supported = bar.Close >= analysis.Fib618 - tolerance * 0.3;
            analysis.FibonacciMatch = high < count - 1 && touched && confirmation && supported;
            analysis.FibonacciText = analysis.FibonacciMatch ? $"ارتداد فيبو {analysis.FibPercent} عند {analysis.FibSupport:N2} | السعر {bar.Close:N2}\nلمس {analysis.Bars[analysis.FibTouch].Date:yyyy/MM/dd} | تحقق سعري {bar.Date:yyyy/MM/dd} (شمعة اليوم قيد التكوين)" : touched ? $"اقتراب فيبو {analysis.FibPercent} عند {analysis.FibSupport:N2} | التأكيد غير مكتمل" : "فيبو: لا يوجد لمس حديث لمستويات التصحيح";
        }

        /// <summary>
        /// Walks back from five bars before the end, over at most 100 bars, to the newest bar whose
        /// low is strictly below the three lows on each side. If none qualifies, it falls back to
        /// the lowest low of the last 80 bars, excluding the final three.
        /// </summary>
        private static int FindRecentSwingLow(List<Bar> bars)
        {
            int left = 3, right = 3;
            for (int candidate = bars.Count - (right + 2); candidate >= Math.Max(left, bars.Count - 100); candidate--)
            {
                bool valid = true;
                for (int j = candidate - left; j <= candidate + right; j++) { if (j == candidate) continue; if (bars[j].Low <= bars[candidate].Low) { valid = false; break; } }
                if (valid) return candidate;
            }
            int start = Math.Max(0, bars.Count - 80); double low = double.MaxValue; int index = -1;
            for (int i = start; i < bars.Count - right; i++) if (bars[i].Low < low) { low = bars[i].Low; index = i; }
            return index;
        }
        /// <summary>
        /// Same walk as FindRecentSwingLow using highs that are strictly above their neighbours. It
        /// has no fallback and returns -1 when no swing high exists.
        /// </summary>
        private static int FindRecentSwingHigh(List<Bar> bars)
        {
            int left = 3, right = 3;
            for (int candidate = bars.Count - (right + 2); candidate >= Math.Max(left, bars.Count - 100); candidate--)
            {
                bool valid = true;
                for (int j = candidate - left; j <= candidate + right; j++) { if (j == candidate) continue; if (bars[j].High >= bars[candidate].High) { valid = false; break; } }
                if (valid) return candidate;
            }
            return -1;
        }
        private static double AverageRange(List<Bar> bars, int period) { return bars.Count == 0 ? 0 : bars.Skip(Math.Max(0, bars.Count - period)).Average(x => x.High - x.Low); }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Builds a candidate signal for the last bar. Returns null unless the bar is today's and
        /// the previous bar is from an earlier day, one of the three models matches with a support
        /// less than 1% below the close, and the daily flow column is positive.
        /// </summary>
        private static Signal Evaluate(DataRow row, List<Bar> bars)
        {
            if (bars.Count < 52) return null;
            int index = bars.Count - 1;
            var bar = bars[index];
            var previous = bars[index - 1]; if (bar.Date.Date != RiyadhNow().Date || previous.Date.Date >= bar.Date.Date) return null;
            var window = bars.Skip(index - 20).Take(20).ToList();
            double low = window.Min(x => x.Low), high = window.Max(x => x.High);
            double ma20 = Mean(bars.Skip(index - 20).Take(20).Select(x => x.Close));
            double ma50 = Mean(bars.Skip(index - 50).Take(50).Select(x => x.Close));
            double close20 = Mean(bars.Skip(index - 21).Take(20).Select(x => x.Close));
            // Position is where the close sits within today's range, from 0 at the low to 1 at the
            // high; a zero-range bar counts as 0.
            double rsi = Rsi(bars, index); double range = bar.High - bar.Low; double position = range > 0 ? (bar.Close - bar.Low) / range : 0;
            double expert = Number(row, "expert"), weekly = Number(row, "trgg2"), monthly = Number(row, "zon4yster");
            bool hasFlow = Positive(expert);
            // المتوسطَان يصفان الاتجاه الأوسع؛ متوسط 50 نفسه لا يُستخدم كدعم الارتداد.
            bool risingTrend = bar.Close > ma20 && ma20 >= ma50 && ma20 > close20;
            // These flags come from substring checks on text columns named as they stand in the
            // feed; each adds to the score only.
            bool signalBuy = Contains(row, "Advice", "شراء فوري"), signalEntry = Contains(row, "zon6yster", "إشارة قوية") || Contains(row, "zon6yster", "اشارة قوية"), signalTurn = Contains(row, "trand2", "شراء"), signalBottom = Contains(row, "TUESDAY4", "شراء");
            var analysis = new Analysis { Bars = bars };
            CalculateKeltner(analysis);
            CalculateAnchoredVwap(analysis);
            CalculateFibonacci(analysis);
            // فعليًا: مؤشر كيلتنر السفلي + فيبوناتشي + مؤشر VWAP.
            // أقرب مستوى أدنى من السعر يُقبل إذا كان السعر فوقه بأقل من 1%.
            var supports = new List<Tuple<double, string>>();
            // Keltner offers two supports, the middle line and the lower band. The nearest one
            // under the price wins below.
            if (analysis.KeltnerMatch) { supports.Add(Tuple.Create(analysis.Ema[index], "وسط كيلتنر")); supports.Add(Tuple.Create(analysis.KLower[index], "حد كيلتنر السفلي")); }
            if (analysis.VwapMatch) supports.Add(Tuple.Create(analysis.Vwap[index], "VWAP"));
            if (analysis.FibonacciMatch) supports.Add(Tuple.Create(analysis.FibSupport, "فيبو " + analysis.FibPercent));
            // Keeps supports strictly under the close and strictly less than 1% below it, and
            // takes the highest. The decimal comparison avoids binary rounding at the 1% edge. For
            // example, a close of 10.05 against a support of 10.00 passes (10.05 < 10.10), with a
            // distance of 0.50%.
            Tuple<double, string> nearestSupport = supports.Where(x => Positive(x.Item1) && Positive(bar.Close) && (decimal)bar.Close > (decimal)x.Item1 && (decimal)bar.Close < (decimal)x.Item1 * 1.01m).OrderByDescending(x => x.Item1).FirstOrDefault();
            if (nearestSupport == null || !hasFlow) return null;
            low = nearestSupport.Item1; string source = nearestSupport.Item2;
            double distance = (double)(((decimal)bar.Close - (decimal)low) / (decimal)low * 100);
            // Invalidation sits 0.3% under support; for example, a support of 10.00 gives 9.97.
            double invalid = low * 0.997;
            // The touch date comes from the model that supplied the chosen support; both Keltner
            // supports use the Keltner touch.
            int touchIndex = source.Contains("كيلتنر") ? analysis.KeltnerTouch : source == "VWAP" ? analysis.VwapTouch : analysis.FibTouch;
            if (touchIndex < 0 || touchIndex > index) return null;
            var reboundBar = bars[touchIndex];
            var resistances = FindResistanceLevels(bars, bar.Close);
            high = resistances.Count > 0 ? resistances[0] : double.NaN;
            bool opportunity = true;
            var matches = new List<string>();
            if (analysis.KeltnerMatch) matches.Add("كيلتنر");
            if (analysis.VwapMatch) matches.Add("VWAP");
            if (analysis.FibonacciMatch) matches.Add("فيبوناتشي");
            int score = 0;
            // Base score components add up to at most 100. Because a signal is only returned with
            // positive flow, the 15 flow points are always included.
            if (bar.Close > ma20) score += 10; if (ma20 > ma50) score += 10; if (ma20 > close20) score += 5;
            if (hasFlow) score += 15;
            if (weekly > 0) score += 8; if (monthly > 0) score += 7;
            if (rsi >= 50 && rsi <= 68) score += 10;
            if (position >= 0.65) score += 10; if (signalBuy) score += 10; if (signalEntry) score += 5; if (signalTurn) score += 5; if (signalBottom) score += 5;
            bool rebound = true, risk = false, profit = false;
            // Confirmation level is 0.1% above yesterday's high. TrackSignal reports whether the
            // price has passed it, but it never gates the signal.
            double confirm = previous.High * 1.001;
            string ready = "بداية ارتداد";
            var reason = new List<string>();
            if (risingTrend) reason.Add("اتجاه صاعد فوق متوسطَي 20 و50");
            if (hasFlow) reason.Add("سيولة يومية موجبة");
            // The reason list always has at least two entries, so the warnings list is shown
            // through Warning rather than Reason.
            reason.Add("ارتداد وفق معادلة الرادار؛ ابتعاد أقل من 1% وسيولة يومية موجبة");
            reason.Add("الدعم المعتمد: " + source);
            var warnings = new List<string>(); if (double.IsNaN(expert) || double.IsNaN(weekly) || double.IsNaN(monthly)) warnings.Add("بعض بيانات السيولة غير متاحة");
            string kind = string.Join(" + ", matches);
            return new Signal
            {
                Symbol = TextOf(row, "ID"), Name = TextOf(row, "NAME"), Kind = kind,
                State = touchIndex == index ? "ارتداد لحظي قيد التكوين" : index - touchIndex <= 1 ? "ارتداد حديث" : "ارتداد ممتد", Ready = ready,
                Reason = reason.Count > 0 ? string.Join("؛ ", reason) : string.Join("؛ ", warnings), Warning = warnings.Count > 0 ? string.Join("؛ ", warnings) : "الإلغاء أسفل الدعم المعتمد بـ0.3%",
                Detail = analysis.KeltnerText + "\r\n" + analysis.VwapText + "\r\n" + analysis.FibonacciText + "\r\nمتوسط 20: " + ma20.ToString("0.00") + " | متوسط 50: " + ma50.ToString("0.00") + " | RSI(14): " + rsi.ToString("0.0") + "\r\nالسيولة: يومية " + DisplayNumber(expert) + " | أسبوعية " + DisplayNumber(weekly) + " | شهرية " + DisplayNumber(monthly) + "\r\nآخر شمعة لمس: " + reboundBar.Date.ToString("yyyy-MM-dd") + "، إغلاق " + reboundBar.Close.ToString("0.00") + " | جلسة الرصد: " + bar.Date.ToString("yyyy-MM-dd") + "، ابتعاد عن الدعم " + distance.ToString("0.00") + "%\r\nالإلغاء أسفل الدعم المعتمد بـ0.3%. تجاوز قمة أمس تأكيد إضافي وليس شرط ظهور. إشارات شمعة اليوم لحظية وقد تتغير قبل الإغلاق.",
                Score = score, MatchCount = matches.Count, TouchAge = index - touchIndex,
                Opportunity = opportunity, Rebound = rebound, Risk = risk, Profit = profit,
                Price = bar.Close, Change = (bar.Close / previous.Close - 1) * 100,
                Support = low, Confirm = confirm, Invalid = invalid,
                Resistance = high, Target2 = resistances.Count > 1 ? resistances[1] : double.NaN, ReboundClose = reboundBar.Close, Distance = distance, Date = bar.Date, ReboundDate = reboundBar.Date
            };
        }

        /// <summary>
        /// Collects resistances above the price: pivot highs in up to the last 90 bars that are at
        /// or above the two highs before them and strictly above the two after, yesterday's high,
        /// and the highest high of the twenty bars before today. Levels within 0.1% of the previous
        /// kept level are dropped; for example, 10.50, 10.505 and 11 become 10.50 and 11.
        /// </summary>
        private static List<double> FindResistanceLevels(List<Bar> bars, double price)
        {
            var candidates = new List<double>(); int right = bars.Count - 2;
            for (int i = Math.Max(2, bars.Count - 90); i <= right - 2; i++)
                if (bars[i].High >= bars[i - 1].High && bars[i].High >= bars[i - 2].High && bars[i].High > bars[i + 1].High && bars[i].High > bars[i + 2].High) candidates.Add(bars[i].High);
            candidates.Add(bars[right].High);
            candidates.Add(bars.Skip(Math.Max(0, bars.Count - 21)).Take(20).Max(x => x.High));
            var result = new List<double>();
            foreach (double value in candidates.Where(x => Positive(x) && x > price).OrderBy(x => x))
                if (result.Count == 0 || value > result.Last() * 1.001) result.Add(value);
            return result;
        }
        private async Task RefreshFlowAsync(CancellationToken token)
        {
            // Reads at most once every ten seconds. The time is stamped before the request, so a
            // failed read also waits ten seconds.
            if ((RiyadhNow() - flowReadAt).TotalSeconds < 10) return; flowReadAt = RiyadhNow();
            var next = new Dictionary<string, FlowReading>();
            try
            {
                using (var table = await MarketDataApi.ReadTableAsync("api/monitors/triple/flow", token).ConfigureAwait(false))
                using (var reader = table.CreateDataReader())
                    while (reader.Read()) next[Convert.ToString(reader[0]).Trim()] = new FlowReading { LatestAt = Convert.ToDateTime(reader[1]), Latest = Convert.ToDouble(reader[2]), BaselineAt = reader.IsDBNull(3) ? DateTime.MinValue : Convert.ToDateTime(reader[3]), Baseline = reader.IsDBNull(4) ? double.NaN : Convert.ToDouble(reader[4]), Price = reader.IsDBNull(5) ? double.NaN : Convert.ToDouble(reader[5]) };
                flowReadings = next; flowNote = "قراءات مركزية: " + next.Count + " | مقارنة سيولة متاحة: " + next.Values.Count(x => Finite(x.Baseline));
            }
            catch (OperationCanceledException) { throw; }
            catch (HttpRequestException ex) { flowReadings.Clear(); flowNote = "تعذرت مقارنة السيولة المركزية (" + ex.Message + ")؛ يستمر فحص الارتداد"; }
        }
        /// <summary>
        /// Sets the flow state from the central readings. A reading more than 180 s old or more
        /// than 30 s in the future is reported as old. Without a baseline the state is waiting.
        /// Otherwise the sign of latest minus baseline decides, and only a positive delta later
        /// adds score.
        /// </summary>
        private void ApplyFlow(Signal signal)
        {
            signal.FlowState = "غير متاحة"; signal.FlowDelta = double.NaN;
            FlowReading reading;
            if (!flowReadings.TryGetValue(signal.Symbol, out reading)) return;
            double age = (RiyadhNow() - reading.LatestAt).TotalSeconds;
            if (age < -30 || age > 180) { signal.FlowState = "قراءات قديمة"; return; }
            if (!Finite(reading.Baseline) || reading.BaselineAt == DateTime.MinValue) { signal.FlowState = "انتظار مقارنة"; return; }
            signal.FlowDelta = reading.Latest - reading.Baseline;
            signal.FlowState = signal.FlowDelta > 0 ? "تتحسن" : signal.FlowDelta < 0 ? "تتراجع" : "ثابتة";
            signal.Detail += "\r\nمقارنة السيولة المركزية: " + reading.BaselineAt.ToString("HH:mm:ss") + " ← " + reading.LatestAt.ToString("HH:mm:ss") + " | فرق السيولة: " + signal.FlowDelta.ToString("N0") + " (تغير قراءة السيولة، وليس حجم صفقات شراء منفذة)";
        }
        /// <summary>
        /// Merges today's candidate with the session record. A first sighting fixes the levels.
        /// Later rounds keep those levels, update price and time, track invalidation, and recompute
        /// state and score. Returns null for an untracked symbol with no candidate, or when the
        /// last bar is not today's.
        /// </summary>
        private Signal TrackSignal(DataRow row, List<Bar> bars, Signal candidate)
        {
            string symbol = TextOf(row, "ID");
            var latestBar = bars.Last();
            if (latestBar.Date.Date != RiyadhNow().Date) return null;
            TrackedRebound group; bool known = this.tracked.TryGetValue(symbol, out group);
            // الشمعة اليومية بتوقيت 00:00 لا تحمل وقت السعر الفعلي؛ تجنبها يمنع رصد سعر غير محدث كفرصة.
            DateTime sourceTime = latestBar.Date;
            // A bar stamped exactly at midnight carries only a date. Its time is trusted only when
            // the flow reading for the symbol is from the same day and shows the same price within
            // 0.000001.
            bool midnightBar = latestBar.Date.TimeOfDay == TimeSpan.Zero;
            bool usableIntradayTime = false;
            if (midnightBar)
            {
                FlowReading stockFlow;
                // إذا طابقت القراءة المشتركة تاريخ الشمعة وسعرها، يقوم وقتها مقام وقت المصدر.
                usableIntradayTime = flowReadings.TryGetValue(symbol, out stockFlow) && stockFlow.LatestAt.Date == latestBar.Date.Date && Positive(stockFlow.Price) && Math.Abs(stockFlow.Price - latestBar.Close) <= 0.000001;
                if (usableIntradayTime) sourceTime = stockFlow.LatestAt;
            }
            double sourceAge = (RiyadhNow() - sourceTime).TotalSeconds;
            // توقيت قديم أو غير مؤكد: لا رصد جديد ولا اعتبار فرصة؛ المعروض الأخير أو التحذير الحالي فقط.
            bool timingInvalid = (midnightBar && !usableIntradayTime) || sourceAge > 180 || sourceAge < -30;
            if (!known && candidate == null) return null;
            if (!known && timingInvalid)
            {
                // لا تثبت الفرصة الأولى من قراءة مصدر غير محدثة، لكن لا تُسقط الحالة السليمة من نتائج الجدول.
                var staleInitial = candidate.Copy(); staleInitial.Date = sourceTime; staleInitial.FirstSeen = DateTime.MinValue; staleInitial.FirstPrice = double.NaN; staleInitial.SinceFirst = double.NaN; staleInitial.Opportunity = false; staleInitial.Risk = true; staleInitial.Profit = false; staleInitial.Score = 0; staleInitial.State = staleInitial.Ready = "توقيت غير متحقق"; staleInitial.Warning = "شروط الارتداد السعرية والسيولة اليومية متحققة، لكن حداثة السعر غير مؤكدة؛ للمراجعة فقط."; staleInitial.Detail += "\r\n" + staleInitial.Warning + "\r\nتاريخ المصدر: " + sourceTime.ToString("yyyy-MM-dd HH:mm:ss") + "\r\nلم يُحفظ أول رصد أو تُثبت مستويات متابعة حتى وصول توقيت حديث."; ApplyFlow(staleInitial); return staleInitial;
            }
            // The first accepted candidate is copied into First and is never rewritten afterwards.
            if (!known) { group = new TrackedRebound { First = candidate.Copy(), FirstSeen = RiyadhNow() }; this.tracked[symbol] = group; }
            // A reading older than the last accepted one returns the previous Last, flagged and
            // scored zero, without changing the record.
            if (group.Last != null && sourceTime < group.Last.Date)
            {
                var old = group.Last.Copy(); old.Opportunity = false; old.Risk = true; old.State = "بيانات غير محدثة"; old.Score = 0; old.Warning = "وصلت قراءة أقدم من آخر قراءة مقبولة"; return old;
            }
            // Without a candidate, the last merged signal is reused, so kind, touch age and reason
            // carry over from the previous round.
            var tracked = candidate != null ? candidate.Copy() : (group.Last ?? group.First).Copy();
            tracked.Detail = candidate != null ? "حساب المؤشرات الحالي (مستويات الجدول مثبتة من أول رصد):\r\n" + candidate.Detail : "لم تعد شروط الارتداد الحالية مكتملة؛ المستويات التالية من أول رصد.";
            tracked.Price = bars.Last().Close; tracked.Date = sourceTime; tracked.Change = (bars.Last().Close / bars[bars.Count - 2].Close - 1) * 100;
            tracked.FirstSeen = group.FirstSeen; tracked.FirstPrice = group.First.Price; tracked.SinceFirst = (tracked.Price / tracked.FirstPrice - 1) * 100;
            // المستويات الأولى فقط تثبت؛ لا تعاد كتابتها من المقاومات المتغيرة.
            tracked.Support = group.First.Support; tracked.Invalid = group.First.Invalid; tracked.Resistance = group.First.Resistance; tracked.Target2 = group.First.Target2;
            // Distance is measured from the frozen first support. For example, a first support of
            // 10.00 and a price of 10.12 give 1.2%, which reads as "moved after detection" and is
            // no longer an opportunity.
            tracked.Distance = (tracked.Price / tracked.Support - 1) * 100; tracked.MatchCount = candidate == null ? 0 : candidate.MatchCount;
            tracked.FlowState = "غير متاحة"; tracked.FlowDelta = double.NaN;
            tracked.Warning = (timingInvalid ? "وقت السعر قديم أو غير متحقق؛ لا تعد فرصة حالية. " : usableIntradayTime ? "قراءة مشتركة حديثة ومطابقة للسعر — " + sourceTime.ToString("HH:mm:ss") + ". " : "توقيت مصدر حديث — " + sourceTime.ToString("HH:mm:ss") + ". ") + "الإلغاء والدعم والمقاومات مثبتة من أول رصد محفوظ للجلسة.";
            // الكسر صفة تاريخية للرصد: إعادة ظهور الشروط أثناء الجلسة لا تمحو الإلغاء الحاصل.
            if (!timingInvalid && tracked.Price <= tracked.Invalid) group.Invalidated = true;
            // Still an opportunity only with a current candidate, valid timing, no invalidation, a
            // price above the frozen support by less than 1%, and less than a 1% rise since first
            // detection.
            tracked.Opportunity = candidate != null && !timingInvalid && !group.Invalidated && tracked.Distance > 0 && tracked.Distance < 1 && tracked.SinceFirst < 1;
            tracked.Risk = timingInvalid || group.Invalidated || candidate == null || tracked.Price <= tracked.Support;
            tracked.Profit = !timingInvalid && Positive(tracked.Resistance) && tracked.Price >= tracked.Resistance;
            // States are checked in priority order: stale timing, invalidated, second resistance,
            // first resistance, support lost without a candidate, moved by 1% or more, conditions
            // lost, then the age of the touch.
            tracked.State = timingInvalid ? "بيانات غير محدثة" : group.Invalidated ? "ألغيت — كسر الإلغاء" : Positive(tracked.Target2) && tracked.Price >= tracked.Target2 ? "بلغ المقاومة الثانية" : tracked.Profit ? "بلغ المقاومة الأولى" : candidate == null && tracked.Price <= tracked.Support ? "فقد الدعم" : tracked.Distance >= 1 || tracked.SinceFirst >= 1 ? "تحرك بعد الرصد" : candidate == null ? "فقد شروط الارتداد" : tracked.TouchAge == 0 ? "ارتداد لحظي قيد التكوين" : tracked.TouchAge <= 1 ? "ارتداد حديث" : "ارتداد ممتد";
            tracked.Ready = tracked.State;
            ApplyFlow(tracked);
            // Score is 60% of the base score, plus 20 for three matching models or 10 for two, 15
            // when flow improves, and 5 for a touch today or yesterday. For example, a base of 80,
            // three models, rising flow and age 0 give 48 + 20 + 15 + 5 = 88.
            tracked.Score = timingInvalid || candidate == null || group.Invalidated ? 0 : (int)Math.Round(candidate.Score * 0.6) + (candidate.MatchCount >= 3 ? 20 : candidate.MatchCount == 2 ? 10 : 0) + (tracked.FlowDelta > 0 ? 15 : 0) + (candidate.TouchAge <= 1 ? 5 : 0);
            tracked.Detail += "\r\nآخر وقت للسعر: " + sourceTime.ToString("yyyy-MM-dd HH:mm:ss") + (usableIntradayTime ? " (وقت رصد مشترك مطابق للسعر؛ المصدر يوفر تاريخًا فقط)" : " (توقيت المصدر)") + "\r\nأول رصد: " + group.FirstSeen.ToString("HH:mm:ss") + " | سعر الرصد: " + tracked.FirstPrice.ToString("0.00") + " | التغير منذ الرصد: " + tracked.SinceFirst.ToString("0.00") + "%\r\nالمقاومة الأولى: " + PriceText(tracked.Resistance) + " | الثانية: " + PriceText(tracked.Target2) + " | " + (timingInvalid ? "مستوى التأكيد الإضافي (القراءة غير حديثة): " : tracked.Price > tracked.Confirm ? "تم تجاوز مستوى التأكيد الإضافي: " : tracked.Price == tracked.Confirm ? "السعر عند مستوى التأكيد الإضافي: " : "لم يتجاوز مستوى التأكيد الإضافي: ") + PriceText(tracked.Confirm) + " (ليس شرط ظهور)\r\nالقوة: 60 نقطة للتقييم الأساسي + 20 لتوافق المؤشرات + 15 لتحسن السيولة + 5 لحداثة اللمس؛ ليست نسبة نجاح.";
            // Last stores a copy, so the market-warning flags RefreshRadar adds to the returned
            // signal never reach the saved record.
            group.Last = tracked.Copy(); return tracked;
        }
        private static string PriceText(double value) { return Positive(value) ? value.ToString("0.00") : "غير متاحة"; }

        private static string DisplayNumber(double value) { return double.IsNaN(value) ? "غير متاحة" : value.ToString("N0"); }
        /// <summary>
        /// Column types must match the Field&lt;T&gt; calls in ApplyView and the casts in
        /// ShowDetails; a mismatch throws at filter or display time.
        /// </summary>
        private static DataTable MakeTable()
        {
            var table = new DataTable();
            string[] text = { "الرقم", "اسم الشركة", "نوع الإشارة", "حالة الفرصة", "جاهزية الدخول", "سبب الإشارة", "التحذير", "آخر تغير", "Detail" };
            string[] decimals = { "السعر", "التغير %", "سعر شمعة اليوم", "عن الدعم %", "التأكيد", "الإلغاء", "Support", "Resistance" };
            foreach (string name in text) table.Columns.Add(name, typeof(string));
            foreach (string name in decimals) table.Columns.Add(name, typeof(double));
            table.Columns.Add("تدفق السيولة", typeof(string));
            table.Columns.Add("أول رصد", typeof(DateTime));
            table.Columns.Add("سعر الرصد", typeof(double));
            table.Columns.Add("من الرصد %", typeof(double));
            table.Columns.Add("مقاومة ثانية", typeof(double));
            table.Columns.Add("عمر اللمس", typeof(int));
            table.Columns.Add("عدد المؤشرات", typeof(int));
            table.Columns.Add("قوة الإشارة", typeof(int));
            table.Columns.Add("تاريخ البيانات", typeof(DateTime));
            table.Columns.Add("شمعة الارتداد", typeof(DateTime));
            foreach (string name in new[] { "Opportunity", "Rebound", "Risk", "Profit" }) table.Columns.Add(name, typeof(bool));
            return table;
        }
        private void AddSignal(DataTable table, Signal s)
        {
            MarkPriceChange(s.Symbol, s.Price);
            // The signature covers the fields whose change counts as news; a price change alone
            // does not change it.
            string signature = s.Kind + "|" + s.State + "|" + s.Ready + "|" + s.Risk + "|" + s.Profit;
            SeenState seenState; string changedText;
            if (!seen.TryGetValue(s.Symbol, out seenState)) { seenState = new SeenState { Signature = signature, DataDate = s.Date, Changed = DateTime.MinValue }; seen[s.Symbol] = seenState; changedText = "رصد أولي"; }
            else
            {
                // Only data at least as new as the last seen data can record a change, so an older
                // reading arriving late does not reset the last-change time.
                if (s.Date >= seenState.DataDate && signature != seenState.Signature) { seenState.Changed = RiyadhNow(); seenState.Signature = signature; }
                if (s.Date >= seenState.DataDate) seenState.DataDate = s.Date;
                changedText = seenState.Changed == DateTime.MinValue ? "رصد أولي" : seenState.Changed.ToString("MM-dd HH:mm:ss");
            }
            var row = table.NewRow();
            // A MinValue first-seen time, used for unverified first sightings, becomes DBNull so
            // the grid shows "—" instead of year one.
            row["الرقم"] = s.Symbol; row["اسم الشركة"] = s.Name; row["السعر"] = s.Price; row["التغير %"] = s.Change; row["شمعة الارتداد"] = s.ReboundDate; row["سعر شمعة اليوم"] = s.ReboundClose; row["عن الدعم %"] = s.Distance; row["عدد المؤشرات"] = s.MatchCount; row["تدفق السيولة"] = s.FlowState; row["أول رصد"] = s.FirstSeen == DateTime.MinValue ? DBNull.Value : (object)s.FirstSeen; row["سعر الرصد"] = s.FirstPrice; row["من الرصد %"] = s.SinceFirst; row["مقاومة ثانية"] = Positive(s.Target2) ? (object)s.Target2 : DBNull.Value; row["عمر اللمس"] = s.TouchAge;
            row["نوع الإشارة"] = s.Kind; row["قوة الإشارة"] = s.Score; row["حالة الفرصة"] = s.State; row["جاهزية الدخول"] = s.Ready; row["سبب الإشارة"] = s.Reason; row["التحذير"] = s.Warning; row["التأكيد"] = s.Confirm; row["الإلغاء"] = s.Invalid; row["Support"] = s.Support; row["Resistance"] = Positive(s.Resistance) ? (object)s.Resistance : DBNull.Value; row["تاريخ البيانات"] = s.Date; row["آخر تغير"] = changedText; row["Detail"] = s.Detail; row["Opportunity"] = s.Opportunity; row["Rebound"] = s.Rebound; row["Risk"] = s.Risk; row["Profit"] = s.Profit;
            table.Rows.Add(row);
        }
        /// <summary>
        /// The first price seen for a symbol only records it. Later, a move larger than 0.0000001
        /// starts a green flash for a rise or a red one for a fall, and restarts the flash timer if
        /// it was idle.
        /// </summary>
        private void MarkPriceChange(string symbol, double price)
        {
            if (string.IsNullOrWhiteSpace(symbol) || double.IsNaN(price) || double.IsInfinity(price)) return;
            double previous;
            if (previousPrices.TryGetValue(symbol, out previous) && Math.Abs(previous - price) > 0.0000001)
            {
                flashingPrices[symbol] = price > previous ? Color.FromArgb(25, 150, 95) : Color.FromArgb(210, 65, 65);
                priceFlashStarted[symbol] = System.Diagnostics.Stopwatch.GetTimestamp();
                if (!priceFlashTimer.Enabled) priceFlashTimer.Start();
            }
            previousPrices[symbol] = price;
        }
        private void ApplyPriceFlash(DataGridViewCellFormattingEventArgs e, DataRowView row, string column)
        {
            if (column != "السعر") return;
            string symbol = Convert.ToString(row["الرقم"])?.Trim(); Color highlight; long started;
            if (string.IsNullOrEmpty(symbol) || !flashingPrices.TryGetValue(symbol, out highlight) || !priceFlashStarted.TryGetValue(symbol, out started)) return;
            double elapsed = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            if (elapsed >= PriceFlashDurationMs) return;
            // Full strength for the first 650 ms, then a linear fade to zero at 1800 ms. For
            // example, at 1225 ms strength is (1800 - 1225) / 1150 = 0.5.
            double strength = elapsed < 650 ? 1.0 : Math.Max(0, (PriceFlashDurationMs - elapsed) / (PriceFlashDurationMs - 650));
            e.CellStyle.BackColor = BlendPriceFlash(e.CellStyle.BackColor, highlight, strength);
            e.CellStyle.ForeColor = BlendPriceFlash(e.CellStyle.ForeColor, Color.White, strength);
            e.CellStyle.SelectionBackColor = BlendPriceFlash(e.CellStyle.SelectionBackColor, highlight, strength);
            e.CellStyle.SelectionForeColor = BlendPriceFlash(e.CellStyle.SelectionForeColor, Color.White, strength);
        }
        private void RemoveExpiredPriceFlashes()
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Elapsed time is taken from Stopwatch ticks, so changes to the wall clock do not
            // stretch or cut a flash.
            var expired = priceFlashStarted.Where(x => (now - x.Value) * 1000.0 / System.Diagnostics.Stopwatch.Frequency >= PriceFlashDurationMs).Select(x => x.Key).ToList();
            foreach (string symbol in expired) { priceFlashStarted.Remove(symbol); flashingPrices.Remove(symbol); }
            if (priceFlashStarted.Count == 0) priceFlashTimer.Stop();
        }
        /// <summary>
        /// Linear per-channel mix from the normal colour toward the flash colour; the result is
        /// fully opaque.
        /// </summary>
        private static Color BlendPriceFlash(Color normal, Color flash, double strength) { return Color.FromArgb((int)(normal.R + (flash.R - normal.R) * strength), (int)(normal.G + (flash.G - normal.G) * strength), (int)(normal.B + (flash.B - normal.B) * strength)); }
        private DataRowView Selected() { return grid.CurrentRow?.DataBoundItem as DataRowView; }
        private string RowKey(int index)
        {
            if (index < 0 || index >= grid.Rows.Count) return null; var row = grid.Rows[index].DataBoundItem as DataRowView;
            return row?["الرقم"].ToString();
        }
        /// <summary>
        /// Rebuilds the grid from results using the current filters and sort. The selected symbol
        /// and column, the top visible row and the horizontal scroll are captured before rebinding
        /// and restored afterwards, so a ten-second refresh does not move the user's place.
        /// </summary>
        private void ApplyView()
        {
            if (results == null || closing) return;
            string selectedKey = Selected()?["الرقم"].ToString();
            string selectedColumn = grid.CurrentCell?.OwningColumn.Name;
            string topKey = RowKey(grid.FirstDisplayedScrollingRowIndex);
            int horizontalScroll = grid.HorizontalScrollingOffset;
            var view = results.AsEnumerable();
            // View modes: 1 current opportunities, 2 opportunities with improving flow, 3 states
            // starting with moved or reached, 4 lost, cancelled, stale or unverified states; 0
            // shows everything.
            if (viewMode.SelectedIndex == 1) view = view.Where(r => r.Field<bool>("Opportunity"));
            if (viewMode.SelectedIndex == 2) view = view.Where(r => r.Field<bool>("Opportunity") && r.Field<string>("تدفق السيولة") == "تتحسن");
            if (viewMode.SelectedIndex == 3) view = view.Where(r => r.Field<string>("حالة الفرصة").StartsWith("تحرك") || r.Field<string>("حالة الفرصة").StartsWith("بلغ"));
            if (viewMode.SelectedIndex == 4) view = view.Where(r => r.Field<string>("حالة الفرصة").StartsWith("فقد") || r.Field<string>("حالة الفرصة").StartsWith("ألغيت") || r.Field<string>("حالة الفرصة") == "بيانات غير محدثة" || r.Field<string>("حالة الفرصة") == "توقيت غير متحقق");
            string needle = search.Text.Trim();
            view = view.Where(r => needle.Length == 0 || r.Field<string>("الرقم").IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0 || r.Field<string>("اسم الشركة").IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0);
            if (category > 0)
            {
                string flag = "Rebound";
                view = view.Where(r => r.Field<bool>(flag));
            }
            // Model filters need at least one current match, since the kind text is carried over
            // from earlier rounds.
            if (readyFilter.SelectedIndex == 1) view = view.Where(r => r.Field<int>("عدد المؤشرات") > 0 && r.Field<string>("نوع الإشارة").Contains("كيلتنر"));
            else if (readyFilter.SelectedIndex == 2) view = view.Where(r => r.Field<int>("عدد المؤشرات") > 0 && r.Field<string>("نوع الإشارة").Contains("فيبوناتشي"));
            else if (readyFilter.SelectedIndex == 3) view = view.Where(r => r.Field<int>("عدد المؤشرات") > 0 && r.Field<string>("نوع الإشارة").Contains("VWAP"));
            else if (readyFilter.SelectedIndex == 4) view = view.Where(r => r.Field<int>("عدد المؤشرات") >= 2);
            else if (readyFilter.SelectedIndex == 5) view = view.Where(r => r.Field<int>("عدد المؤشرات") == 3);
            else if (readyFilter.SelectedIndex == 6) view = view.Where(r => r.Field<double>("عن الدعم %") > 0 && r.Field<double>("عن الدعم %") < 0.5);
            view = view.Where(r => r.Field<int>("قوة الإشارة") >= (int)minimum.Value);
            var selectedRows = view.ToList();
            // Best-only keeps the ten highest scores, breaking ties by smaller distance and then
            // symbol; the chosen sort is applied to those ten afterwards.
            if (bestOnly.Checked) selectedRows = selectedRows.OrderByDescending(r => r.Field<int>("قوة الإشارة")).ThenBy(r => r.Field<double>("عن الدعم %")).ThenBy(r => r.Field<string>("الرقم")).Take(10).ToList();
            // Rows are imported into a clone, so sorting and binding never alter results itself.
            var ordered = results.Clone(); foreach (var r in selectedRows) ordered.ImportRow(r); ordered.DefaultView.Sort = sort;
            // The table behind the previous view is disposed only after the grid has been rebound
            // to the new one.
            var previousView = binding.DataSource as DataView; binding.DataSource = ordered.DefaultView; grid.DataSource = null; grid.DataSource = binding; previousView?.Table.Dispose();
            foreach (DataGridViewColumn c in grid.Columns) c.HeaderCell.SortGlyphDirection = sort.StartsWith("[" + c.DataPropertyName + "] ASC", StringComparison.Ordinal) ? SortOrder.Ascending : sort.StartsWith("[" + c.DataPropertyName + "] DESC", StringComparison.Ordinal) ? SortOrder.Descending : SortOrder.None;
            for (int i = 0; i < grid.Rows.Count; i++) if (RowKey(i) == selectedKey) { grid.CurrentCell = grid.Rows[i].Cells[selectedColumn != null && grid.Columns.Contains(selectedColumn) ? selectedColumn : "الرقم"]; break; }
            for (int i = 0; i < grid.Rows.Count; i++) if (RowKey(i) == topKey) { grid.FirstDisplayedScrollingRowIndex = i; break; }
            grid.HorizontalScrollingOffset = horizontalScroll;
            // The card shows the total row count of results, not the filtered view, with a dot on
            // the selected category.
            for (int i = 0; i < cards.Length; i++) { string flag = "Rebound"; int c = i == 0 ? results.Rows.Count : results.AsEnumerable().Count(r => r.Field<bool>(flag)); cards[i].Text = (category == i ? "● " : "") + Categories[i] + "\n" + c; }
            ShowDetails();
        }
        private void ShowDetails()
        {
            // Support, confirmation and invalidation are always filled by AddSignal, so they are
            // cast directly; resistance may be DBNull and is checked.
            var r = Selected(); if (r == null) { details.Text = "لا توجد حالات مطابقة للعرض الحالي. يمكنك تغيير البحث أو الفلاتر."; return; }
            details.Text = r["اسم الشركة"] + " (" + r["الرقم"] + ") — " + r["نوع الإشارة"] + " | " + r["جاهزية الدخول"] + "\r\n" + r["سبب الإشارة"] + "\r\nالدعم: " + ((double)r["Support"]).ToString("0.00") + " | المقاومة: " + (r.Row.IsNull("Resistance") ? "غير متاحة" : ((double)r["Resistance"]).ToString("0.00")) + " | التأكيد: " + ((double)r["التأكيد"]).ToString("0.00") + " | إلغاء الحالة: " + ((double)r["الإلغاء"]).ToString("0.00") + "\r\nالتحذير: " + r["التحذير"] + "\r\n" + r["Detail"];
        }
        private void BuildMenu()
        {
            var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
            menu.Items.Add(new ToolStripMenuItem("شراء — المحفظة الذكية", null, async (s, e) => await OpenSmartPortfolioTradeAsync(false)));
            menu.Items.Add(new ToolStripMenuItem("بيع — المحفظة الذكية", null, async (s, e) => await OpenSmartPortfolioTradeAsync(true)));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("المحلل الذكي", null, (s, e) => OpenRelated(0));
            menu.Items.Add("المحلل الرقمي", null, (s, e) => OpenRelated(3));
            menu.Items.Add("مراقب المضاربة", null, (s, e) => OpenRelated(1));
            menu.Items.Add("عرض أهداف السهم", null, (s, e) => OpenRelated(2));
            menu.Items.Add("شارتات الارتداد الثلاثة", null, (s, e) => OpenReboundCharts());
            menu.Items.Add("عرض الشارت", null, (s, e) => OpenChart());
            // The symbol is captured when the menu opens, so the trade items act on the row that
            // was right-clicked. Opening is cancelled when no row is selected.
            menu.Opening += (s, e) => { var selected = Selected(); smartTradeSymbol = selected == null || grid.SelectedRows.Count == 0 ? null : Convert.ToString(selected["الرقم"])?.Trim(); e.Cancel = string.IsNullOrWhiteSpace(smartTradeSymbol); };
            // A right click selects the row under the cursor, or clears the selection on empty
            // space, and restores the horizontal scroll that setting CurrentCell can shift.
            grid.MouseDown += (s, e) => { if (e.Button != MouseButtons.Right) return; smartTradeSymbol = null; var hit = grid.HitTest(e.X, e.Y); grid.ClearSelection(); if (hit.RowIndex >= 0 && !grid.Rows[hit.RowIndex].IsNewRow) { var c = hit.ColumnIndex >= 0 ? grid.Columns[hit.ColumnIndex] : grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(x => x.Visible); if (c == null) { grid.CurrentCell = null; return; } int oldScroll = grid.HorizontalScrollingOffset; var row = grid.Rows[hit.RowIndex]; grid.CurrentCell = row.Cells[c.Index]; row.Selected = true; grid.HorizontalScrollingOffset = oldScroll; } else grid.CurrentCell = null; }; grid.ContextMenuStrip = menu; grid.Disposed += (s, e) => menu.Dispose();
        }
        private async Task OpenSmartPortfolioTradeAsync(bool sell)
        {
            string symbol = smartTradeSymbol;
            // openingSmartTrade stops a second trade dialog while one is still opening.
            if (string.IsNullOrWhiteSpace(symbol) || openingSmartTrade) return;
            openingSmartTrade = true;
            try { await SmartPortfolioForm.OpenTradeForStockAsync(this, Helpers.Session.CurrentUserId, symbol, sell); }
            catch (Exception ex) { MessageBox.Show(this, "تعذر فتح المحفظة الذكية:\n" + ex.Message, "المحفظة الذكية", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { openingSmartTrade = false; }
        }
        private void OpenRelated(int kind)
        {
            var r = Selected();
            if (r == null) return;
            try
            {
                string symbol = r["الرقم"].ToString();
                string name = r["اسم الشركة"].ToString();
                Form window;
                // Kind 0, 1 and 3 open their named forms; any other value, as used by the targets
                // item with 2, opens Enter_Day with the name as well.
                if (kind == 0) window = new StockVisualAnalysisForm(symbol);
                else if (kind == 1) window = new Speculation_Monitor(symbol);
                else if (kind == 3) window = new DigitalStockAnalysisForm(symbol);
                else window = new Enter_Day(symbol, name);
                window.Show();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "تعذر فتح التحليل"); }
        }

        /// <summary>
        /// One chart window per symbol; entries are removed when their window closes.
        /// </summary>
        private Dictionary<string, Form> reboundWindows = new Dictionary<string, Form>();
        /// <summary>
        /// Draws one model over the bars: kind 0 Keltner, 1 Fibonacci, 2 VWAP. offset hides bars
        /// from the right end while dragging, and visibleBars, from 15 to 180, sets the zoom.
        /// </summary>
        private sealed class ReboundChartPanel : Panel
        {
            private readonly int kind; private readonly bool dark; private int offset; private System.Drawing.RectangleF plot;
            private int start, count; private readonly ToolTip tip = new ToolTip(); private int hover = -1;
            private int visibleBars = 60, dragX, dragOffset; private bool dragging;
            public Analysis Data { get; private set; }
            public ReboundChartPanel(int chartKind, bool darkMode) { kind = chartKind; dark = darkMode; DoubleBuffered = true; BackColor = dark ? Color.FromArgb(22, 35, 48) : Color.White; ForeColor = dark ? Color.FromArgb(230, 240, 245) : Color.FromArgb(25, 45, 60); ResizeRedraw = true; TabStop = true; }
            public void SetData(Analysis analysis) { Data = analysis; Invalidate(); }
            protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }
            // عجلة الفأرة تفتح مساحة عرض أكبر/أقل، والسحب يحرك المشهد يمينًا أو يسارًا.
            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Focus(); }
            /// <summary>
            /// Each wheel notch toward the user shows ten more bars, each notch away ten fewer,
            /// within 15 to 180.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); visibleBars = Math.Max(15, Math.Min(180, visibleBars + (e.Delta > 0 ? -10 : 10))); Invalidate(); }
            protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { dragging = true; dragX = e.X; dragOffset = offset; Capture = true; } }
            protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Capture = false; }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = -1; tip.Hide(this); Invalidate(); }
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e); if (Data == null || count == 0 || plot.Width <= 0) return;
                // The drag distance in pixels is divided by the bar width to get whole bars;
                // dragging right raises the offset and shows older bars, clamped to the data.
                if (dragging) { offset = Math.Max(0, Math.Min(Math.Max(0, Data.Bars.Count - visibleBars), dragOffset + (int)((e.X - dragX) / (plot.Width / count)))); Invalidate(); return; }
                // Converts the mouse x position into a bar index within the visible range; outside
                // the plot it is -1 and the tooltip is hidden.
                int item = plot.Contains(e.Location) ? Math.Min(start + count - 1, start + (int)((e.X - plot.Left) / (plot.Width / count))) : -1;
                if (item == hover) return;
                hover = item;
                if (item < 0) tip.Hide(this);
                else
                {
                    var bar = Data.Bars[item];
                    string value = kind == 0 ? "وسط كيلتنر: " + Data.Ema[item].ToString("0.00") + " | الحد السفلي: " + Data.KLower[item].ToString("0.00") : kind == 2 ? "VWAP: " + Data.Vwap[item].ToString("0.00") : "دعم فيبو: " + Data.FibSupport.ToString("0.00");
                    tip.SetToolTip(this, bar.Date.ToString("yyyy-MM-dd") + "\nافتتاح: " + bar.Open.ToString("0.00") + " | أعلى: " + bar.High.ToString("0.00") + "\nأدنى: " + bar.Low.ToString("0.00") + " | السعر: " + bar.Close.ToString("0.00") + "\n" + value);
                }
                Invalidate();
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e); var a = Data; if (a == null || a.Bars.Count == 0) return;
                var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                string title = kind == 0 ? "كيلتنر — الوسط والسفلي والعلوي" : kind == 1 ? "فيبوناتشي — 38.2% • 50% • 61.8%" : "VWAP — المتوسط المرجح بالحجم";
                bool complete = kind == 0 ? a.KeltnerMatch : kind == 1 ? a.FibonacciMatch : a.VwapMatch;
                TextRenderer.DrawText(g, title + (complete ? " | ارتداد" : " | مراقبة"), Font, new Rectangle(8, 5, Width - 16, 25), ForeColor, TextFormatFlags.Right | TextFormatFlags.EndEllipsis);
                plot = new System.Drawing.RectangleF(12, 34, Math.Max(1, Width - 92), Math.Max(1, Height - 64));
                // For example, 200 bars with an offset of 20 and 60 visible bars give size 180,
                // start 120 and count 60, so bars 120 to 179 are drawn.
                int size = Math.Max(1, a.Bars.Count - offset);
                start = Math.Max(0, size - visibleBars);
                count = size - start;
                double low = a.Bars.Skip(start).Take(count).Min(b => b.Low), high = a.Bars.Skip(start).Take(count).Max(b => b.High);
                var lines = new List<Tuple<double[], Color>>();
                if (kind == 0) { lines.Add(Tuple.Create(a.Ema, Color.Goldenrod)); lines.Add(Tuple.Create(a.KLower, Color.MediumTurquoise)); lines.Add(Tuple.Create(a.KUpper, Color.CornflowerBlue)); }
                if (kind == 2) lines.Add(Tuple.Create(a.Vwap, dark ? Color.Gold : Color.DarkOrange));
                foreach (var line in lines)
                    for (int i = start; i < size; i++)
                        if (Finite(line.Item1[i]) && line.Item1[i] > 0) { low = Math.Min(low, line.Item1[i]); high = Math.Max(high, line.Item1[i]); }
                double[] fibLevels = { a.Fib382, a.Fib500, a.Fib618 };
                if (kind == 1 && a.FibHighIndex >= 0) foreach (double level in fibLevels) { low = Math.Min(low, level); high = Math.Max(high, level); }
                // هامش رأسي يمنع التصاق الشموع والمستويات بحواف الرسم.
                double margin = Math.Max((high - low) * 0.08, high * 0.001); low -= margin; high += margin;
                // Maps a price to a y position so that low sits at the plot bottom and high at the
                // top.
                Func<double, float> y = value => plot.Bottom - (float)((value - low) / (high - low) * plot.Height);
                // Each bar gets an equal slot, and x returns the centre of bar index's slot.
                float step = (float)plot.Width / count; Func<int, float> x = index => plot.Left + (index - start + 0.5f) * step;
                using (var gridPen = new Pen(dark ? Color.FromArgb(55, 73, 87) : Color.FromArgb(220, 228, 235))) using (var textBrush = new SolidBrush(ForeColor))
                {
                    for (int i = 0; i <= 4; i++) { double value = low + (high - low) * i / 4; g.DrawLine(gridPen, plot.Left, y(value), plot.Right, y(value)); g.DrawString(value.ToString("0.00"), Font, textBrush, plot.Right + 4, y(value) - 8); }
                    for (int i = start; i < size; i++)
                    {
                        var b = a.Bars[i];
                        Color candle = b.Close >= b.Open ? Color.MediumSeaGreen : dark ? Color.Salmon : Color.Firebrick;
                        using (var pen = new Pen(candle)) using (var brush = new SolidBrush(candle))
                        {
                            g.DrawLine(pen, x(i), y(b.High), x(i), y(b.Low));
                            g.FillRectangle(brush, x(i) - step * 0.3f, Math.Min(y(b.Open), y(b.Close)), Math.Max(1, step * 0.6f), Math.Max(1.5f, Math.Abs(y(b.Open) - y(b.Close))));
                        }
                    }
                    foreach (var line in lines)
                        using (var pen = new Pen(line.Item2, 1.6f))
                            for (int i = start + 1; i < size; i++) if (Positive(line.Item1[i - 1]) && Positive(line.Item1[i])) g.DrawLine(pen, x(i - 1), y(line.Item1[i - 1]), x(i), y(line.Item1[i]));
                    if (kind == 1 && a.FibHighIndex >= 0)
                        for (int i = 0; i < 3; i++)
                            using (var pen = new Pen(dark ? Color.Gold : Color.DarkGoldenrod, 1.4f)) { g.DrawLine(pen, plot.Left, y(fibLevels[i]), plot.Right, y(fibLevels[i])); string[] fibText = { "38.2%", "50%", "61.8%" }; g.DrawString(fibText[i] + "  " + fibLevels[i].ToString("0.00"), Font, textBrush, plot.Left + 4, y(fibLevels[i]) - 17); }
                    else if (kind == 1) g.DrawString("لا تتوفر موجة صالحة لحساب فيبوناتشي", Font, textBrush, plot.Left + 8, plot.Top + 8);
                    int touch = kind == 0 ? a.KeltnerTouch : kind == 1 ? a.FibTouch : a.VwapTouch;
                    // Outlines the touch bar that the model used, when it is inside the visible
                    // range.
                    if (touch >= start && touch < size) using (var pen = new Pen(Color.Goldenrod, 2)) g.DrawRectangle(pen, x(touch) - step * 0.45f, plot.Top, step * 0.9f, plot.Height);
                    if (hover >= start && hover < size) using (var pen = new Pen(ForeColor) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot }) g.DrawLine(pen, x(hover), plot.Top, x(hover), plot.Bottom);
                    g.DrawString(a.Bars[start].Date.ToString("yyyy-MM-dd"), Font, textBrush, plot.Left, plot.Bottom + 3);
                    string last = a.Bars[size - 1].Date.ToString("yyyy-MM-dd"); g.DrawString(last, Font, textBrush, plot.Right - g.MeasureString(last, Font).Width, plot.Bottom + 3);
                }
            }
        }
        /// <summary>
        /// Opens or reactivates the three-chart window for the selected symbol. It needs at least
        /// 30 bars in chartBars, and every ten seconds it recomputes the indicators from the latest
        /// chartBars, so the charts follow RefreshRadar.
        /// </summary>
        private void OpenReboundCharts()
        {
            var r = Selected(); if (r == null) return;
            string symbol = r["الرقم"].ToString();
            Form existing;
            if (reboundWindows.TryGetValue(symbol, out existing) && !existing.IsDisposed) { if (existing.WindowState == FormWindowState.Minimized) existing.WindowState = FormWindowState.Normal; existing.Activate(); return; }
            List<Bar> bars; if (!chartBars.TryGetValue(symbol, out bars) || bars.Count < 30) { MessageBox.Show(this, "البيانات غير كافية لرسم المؤشرات."); return; }
            bool chartDark = darkTheme;
            Color back = chartDark ? Color.FromArgb(14, 22, 32) : Color.FromArgb(242, 246, 250), textColor = chartDark ? Color.FromArgb(230, 240, 245) : Color.FromArgb(25, 45, 60);
            var window = new Form { Text = "شارتات الارتداد | " + symbol + " — " + r["اسم الشركة"], Size = new Size(1200, 900), MinimumSize = new Size(760, 600), StartPosition = FormStartPosition.CenterScreen, BackColor = back, RightToLeft = RightToLeft.Yes, RightToLeftLayout = true };
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(8), BackColor = back };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); for (int i = 0; i < 3; i++) root.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333F));
            var help = new Label { Dock = DockStyle.Fill, ForeColor = textColor, TextAlign = ContentAlignment.MiddleCenter, Text = "كيلتنر • فيبوناتشي • VWAP | عجلة الفأرة للتكبير، السحب للتنقل، دبل كلك لتكبير شارت | تحديث مع ارتداد ثلاثي" };
            root.Controls.Add(help, 0, 0);
            var charts = new ReboundChartPanel[3];
            for (int i = 0; i < 3; i++)
            {
                int graphIndex = i;
                var chart = new ReboundChartPanel(i, chartDark) { Dock = DockStyle.Fill, Margin = new Padding(2, 4, 2, 4) }; charts[i] = chart; root.Controls.Add(chart, 0, i + 1);
                // Double-clicking opens a larger modal copy of that chart, showing the panel's
                // Analysis at that moment; it does not refresh while open.
                chart.DoubleClick += (s, ev) => { var bigWindow = new Form { Text = window.Text, Size = new Size(1200, 700), StartPosition = FormStartPosition.CenterParent, BackColor = back }; var bigChart = new ReboundChartPanel(graphIndex, chartDark) { Dock = DockStyle.Fill }; bigChart.SetData(chart.Data); bigWindow.Controls.Add(bigChart); bigWindow.ShowDialog(window); bigWindow.Dispose(); };
            }
            Action update = () => {
                List<Bar> values; if (!chartBars.TryGetValue(symbol, out values) || values.Count < 30) return;
                // The bars are copied, so the chart analysis never shares a list with chartBars
                // when RefreshRadar replaces it.
                var analysis = new Analysis { Bars = values.ToList() };
                CalculateKeltner(analysis);
                CalculateAnchoredVwap(analysis);
                CalculateFibonacci(analysis);
                foreach (var chart in charts) chart.SetData(analysis);
            };
            var refreshCharts = new System.Windows.Forms.Timer { Interval = 10000 }; refreshCharts.Tick += (s, ev) => update();
            // Closing the window stops its timer and frees the slot, so the next open builds a
            // fresh window.
            window.FormClosed += (s, ev) => { refreshCharts.Dispose(); reboundWindows.Remove(symbol); };
            window.Controls.Add(root); reboundWindows[symbol] = window; update(); window.Show(this); refreshCharts.Start();
        }
        private void OpenChart()
        {
            var r = Selected(); if (r == null) return;
            // Converts the bars into the Date/Open/High/Low/Close/Volume table the chart form
            // loads. NaN volume becomes 0, and the table is disposed when the chart closes.
            try { List<Bar> bars; if (!chartBars.TryGetValue(r["الرقم"].ToString(), out bars)) return; var table = new DataTable(); table.Columns.Add("Date", typeof(DateTime)); foreach (string n in new[] { "Open", "High", "Low", "Close", "Volume" }) table.Columns.Add(n, typeof(double)); foreach (var b in bars) table.Rows.Add(b.Date, b.Open, b.High, b.Low, b.Close, double.IsNaN(b.Volume) ? 0 : b.Volume); var chart = new StockChartUI(); chart.LoadChartForSymbol(r["اسم الشركة"].ToString(), r["الرقم"].ToString(), table); chart.FormClosed += (s, e) => table.Dispose(); chart.Show(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "تعذر فتح الشارت"); }
        }
        /// <summary>يحسب إشارة الارتداد الثلاثي لدليل السهم من اللقطة الحالية دون سجل الرصد المحفوظ.</summary>
        public static StockGuideSignal ReadForStockGuide(DataRow quote, MarketHistoricalAnalysisEngine.Result analysis)
        {
            // Runs Evaluate on a single quote without touching the session record, the tracking
            // file or the market guard. It needs 52 candles with the last one dated today. With
            // Evaluate's flags, a returned signal carries Tone 1, and Level is the previous-high
            // confirmation price.
            if (analysis.Candles.Count < 52) return StockGuideSignal.Missing("الارتداد الثلاثي", "التاريخ غير كافٍ؛ يلزم 52 جلسة على الأقل.");
            var bars = analysis.Candles.Select(b => new Bar { Date = b.Date, Open = (double)b.Open, High = (double)b.High, Low = (double)b.Low, Close = (double)b.Close, Volume = (double)b.Volume }).ToList();
            if (bars[bars.Count - 1].Date.Date != RiyadhNow().Date) return StockGuideSignal.Missing("الارتداد الثلاثي", "المصدر مخصص للجلسة الحالية؛ المعروض جلسة سابقة.");
            var signal = Evaluate(quote, bars);
            if (signal == null) return new StockGuideSignal { Source = "الارتداد الثلاثي", State = "الشروط غير مكتملة", Reason = "تم حساب شروط المصدر على اللقطة الحالية؛ لا توجد مطابقة جديدة. لا يشمل سجل الرصد المحفوظ.", Tone = 0, Session = bars[bars.Count - 1].Date };
            return new StockGuideSignal { Source = "الارتداد الثلاثي", State = signal.Kind + " | " + signal.State, Reason = signal.Reason + " | " + signal.Warning + " | " + signal.Detail, Tone = signal.Risk || signal.Profit ? -1 : signal.Opportunity || signal.Rebound ? 1 : 0, Level = StockGuideBridge.Price(signal.Confirm), Session = signal.Date };
        }
        private void InitializeComponent() { components = new System.ComponentModel.Container(); this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font; this.ClientSize = new System.Drawing.Size(800, 450); this.Text = "ReboundMonitorForm"; }
    }
}
