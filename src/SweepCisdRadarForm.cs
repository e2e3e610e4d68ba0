/*
 * Pulls intraday candles from a market-data service, scans each symbol for a liquidity sweep that
 * a later candle close confirms, and lists the results in a grid beside a candle chart.
 * LoadRadarAsync drives each refresh: it reads candles, runs Scan off the UI thread, merges extra
 * signal routes in robot mode, then reads live quotes. RenderRows then filters, orders and writes
 * the grid rows, and ShowSelected updates the chart and detail label. The robotMode flag, fixed at
 * construction, chooses between Radar* scoring of sweep signals and Robot* ranking of long-only
 * plans merged from several sources. Each load replaces the shared fields wholesale
 * (opportunities, robotRows, quotes, readerMatches), and a loading flag stops timer, button and
 * timeframe loads from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms;

public sealed class SweepCisdRadarForm : Form
{
    public const string Caption = "رادار سحب السيولة 15 دقيقة";
    /// <summary>
    /// Candle rows from this route are parsed by Scan, which reads the Symbol, NAME, CandleStart,
    /// Open, High, Low and Close columns by name.
    /// </summary>
    private const string Route = "api/chart/swing-intraday";
    /// <summary>
    /// Cancelled in Dispose. Every load passes its token, so reads still in flight stop, and UI
    /// updates are skipped once the form is closing.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly DataGridView grid;
    private readonly Button refresh = new() { Text = "تحديث", AutoSize = true };
    private readonly Label status = new() { AutoSize = true, Margin = new(12, 9, 8, 0) };
    private readonly CandleChart chart = new() { Dock = DockStyle.Fill, BackColor = Background };
    /// <summary>
    /// Quotes are re-read on every load, whether or not candles are re-read. ReadQuotes needs a
    /// symbol column here or the whole quote read counts as failed.
    /// </summary>
    private const string QuotesRoute = "api/market/watch";
    /// <summary>
    /// Ticks every five seconds. A tick refreshes quotes each time but re-reads candles only after
    /// nextScan has passed.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 5000 };
    private readonly ComboBox timeframe = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 105, AccessibleName = "الفاصل الزمني" };
    private readonly ComboBox sort = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 215 };
    private readonly CheckBox showAll = new() { Text = "عرض كل الأسهم", AutoSize = true, Margin = new(8, 8, 8, 0) };
    private readonly TextBox search = new() { PlaceholderText = "بحث بالرمز أو اسم السهم", Width = 190 };
    /// <summary>
    /// Holds one entry per scanned symbol, including placeholder entries with Direction 0 for
    /// symbols that have no signal.
    /// </summary>
    private List<Opportunity> opportunities = [];
    private Dictionary<string, Quote> quotes = [];
    /// <summary>
    /// End time of the newest bar across all symbols in the last successful scan, or null when that
    /// scan produced no bars.
    /// </summary>
    private DateTime? latest;
    /// <summary>
    /// Earliest local time at which a non-forced load re-reads candles. LoadRadarAsync moves it
    /// forward after each candle read.
    /// </summary>
    private DateTime nextScan;
    private static readonly Color Background = Color.FromArgb(20, 27, 38);
    private static readonly Color Surface = Color.FromArgb(31, 41, 56);
    private static readonly Color Up = Color.MediumAquamarine;
    private static readonly Color Down = Color.Salmon;
    public SweepCisdRadarForm() : this(false)
    {
    }
    /// <summary>
    /// The robotMode flag decides the extra columns, the sort list, the scoring and the state text.
    /// It is never changed after construction.
    /// </summary>
    internal SweepCisdRadarForm(bool robotMode)
    {
        this.robotMode = robotMode;
        chart.RadarMode = !robotMode;
        Name = robotMode ? "ScalpingOpportunityRobot" : nameof(SweepCisdRadarForm);
        Text = robotMode ? RobotCaption + " — V2.2" : Caption + " — CISD PRO V3.0";
        BackColor = Background; ForeColor = Color.WhiteSmoke;
        Font = new Font("Tahoma", 10, FontStyle.Bold); RightToLeft = RightToLeft.Yes;
        WindowState = FormWindowState.Maximized; MinimumSize = new Size(850, 480);
        grid = new() { Dock = DockStyle.Fill, ReadOnly = true, MultiSelect = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells, BackgroundColor = Background, BorderStyle = BorderStyle.None, EnableHeadersVisualStyles = false };
        grid.DefaultCellStyle.BackColor = Surface; grid.DefaultCellStyle.ForeColor = ForeColor;
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(46, 75, 109);
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(42, 54, 73); grid.ColumnHeadersDefaultCellStyle.ForeColor = ForeColor; grid.GridColor = Background;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(26, 35, 49);
        grid.ColumnHeadersHeight = 36; grid.DefaultCellStyle.Padding = new(5, 0, 5, 0); grid.RowTemplate.Height = 30;
        // These 14 shared columns are later addressed by position: 3 is direction, 4 is price, 10
        // to 12 are liquidity and 13 is state. Inserting a column here would shift all of those
        // indexes.
        foreach (var name in new[] { "الرمز", "السهم", "وقت التأكيد", "الاتجاه", "آخر سعر متاح", "الدخول", "مستوى الوقف", "هدف 1", "هدف 2", "هدف 3", "سيولة يومية", "سيولة أسبوعية", "سيولة شهرية", "الحالة" })
        {
            var index = grid.Columns.Add("column" + grid.Columns.Count, name);
            grid.Columns[index].SortMode = DataGridViewColumnSortMode.NotSortable;
        }
        // Robot mode appends five columns at indexes 14 to 18. Cell 14 (Source) later carries the
        // plan-source tooltip even though it is hidden. Widths are fixed because auto-sizing is
        // turned off.
        if (robotMode)
        {
            grid.Columns.Add("Source", "مصادر الترشيح");
            grid.Columns.Add("RankReason", "سبب الترتيب");
            grid.Columns.Add("Score", "القوة /100");
            grid.Columns.Add("Agreement", "المصادر");
            grid.Columns.Add("Distance", "من الدخول");
            grid.Columns["Source"].Visible = false;
            grid.Columns["RankReason"].Visible = false;
            grid.Columns["Score"].DisplayIndex = 2;
            grid.DefaultCellStyle.SelectionBackColor = Surface;
            grid.DefaultCellStyle.SelectionForeColor = ForeColor;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = grid.ColumnHeadersDefaultCellStyle.BackColor;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            foreach (DataGridViewColumn column in grid.Columns) column.Width = 92;
            grid.Columns[0].Width = 65;
            grid.Columns[1].Width = 135;
            grid.Columns[2].Width = 130;
            grid.Columns[13].Width = 195;
            grid.Columns["Source"].DisplayIndex = 2;
            grid.Columns[13].DisplayIndex = 3;
        }
        grid.DefaultCellStyle.SelectionBackColor = Surface;
        grid.DefaultCellStyle.SelectionForeColor = ForeColor;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = grid.ColumnHeadersDefaultCellStyle.BackColor;
        // Radar mode adds score, best-price and progress columns. The progress cell receives a 0–1
        // fraction, or a dash when there is no value.
        if (!robotMode)
        {
            grid.Columns.Add("RadarScore", "القوة /100");
            grid.Columns.Add("Best", "أفضل سعر بعد التأكيد");
            grid.Columns.Add(new DataGridViewProgressBarColumn { Name = "Progress", HeaderText = "تقدم الهدف 1" });
            grid.Columns[13].DisplayIndex = 2; grid.Columns["RadarScore"].DisplayIndex = 3;
            grid.ColumnHeadersHeight = 48;
            grid.Columns[1].MinimumWidth = 125; grid.Columns[13].MinimumWidth = 170;
            // The pause, sound and robotDetail fields are set by field initializers before this
            // constructor body runs, so they already exist here even though they are declared
            // further down.
            showAll.ForeColor = pause.ForeColor = sound.ForeColor = ForeColor;
            robotDetail.RightToLeft = RightToLeft.Yes;
        }
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
        panel.Controls.Add(refresh);
        // The position of each entry is the SelectedIndex tested by the switch in SelectRobotRows
        // (robot) or RenderRows (radar), so reordering this list changes which filter applies.
        // Radar index 8 has no case and falls through to show every row.
        sort.Items.AddRange(robotMode ? new object[] { "أفضل فرص المضاربة", "مؤكدة وقريبة من الدخول", "اتفاق 3 مصادر فأكثر", "سيولة يومية موجبة", "يومية وأسبوعية موجبة", "تحت المراقبة", "عرض الكل" } : ["الاختراق الحديث", "أفضل الفرص", "كسر صاعد مؤكد", "كسر هابط مؤكد", "بانتظار التأكيد", "قريبة من الدخول", "بلغ هدفاً", "بلغ الوقف أو التعادل", "عرض الكل", "سيولة يومية داعمة", "يومية وأسبوعية داعمة", "إعادة اختبار ناجحة", "فوق الدخول قبل الهدف", "عاد خلف CISD"]);
        sort.SelectedIndex = 0; sort.AccessibleName = "فرز الفرص"; panel.Controls.Add(sort);
        // LoadRadarAsync maps the selected index to candle minutes: 0 to 15, 1 to 30 and 2 to 60.
        timeframe.Items.AddRange(["15 دقيقة", "30 دقيقة", "ساعة"]); timeframe.SelectedIndex = 0;
        panel.Controls.Add(timeframe);
        if (!robotMode) panel.Controls.Add(showAll);
        panel.Controls.Add(search); panel.Controls.Add(pause); panel.Controls.Add(sound);
        var help = new Button { Text = robotMode ? "شرح الروبوت" : "شرح الرادار", AutoSize = true };
        help.Click += (_, _) => MessageBox.Show(this, robotMode ? "القوة درجة شروط تجريبية وليست احتمال نجاح. المصادر المتعددة قد تتداخل. الدخول والأهداف من المصدر المختار، والسعر البديل إغلاق آخر شمعة عند غياب السعر. لا ينفذ الروبوت صفقات." : "يرصد سحب القمم والقيعان ثم يؤكد تغير التسليم السعري بإغلاق شمعة. الأهداف 1 و2 و3 أضعاف المخاطرة من سعر التأكيد. النتائج رصد نظري وليست صفقات منفذة. عند غياب السعر يظهر آخر إغلاق متاح.", robotMode ? "شرح الروبوت" : "شرح الرادار");
        panel.Controls.Add(help); refresh.ForeColor = Color.Black;
        // Layout: row 0 holds the toolbar across both columns, row 1 splits the grid (55%) and the
        // chart (45%), row 2 holds the status line and row 3 holds the 112-pixel detail label.
        var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4 };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.Controls.Add(panel, 0, 0); page.SetColumnSpan(panel, 2);
        page.Controls.Add(grid, 0, 1); page.Controls.Add(chart, 1, 1);
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
        status.Dock = DockStyle.Fill; status.AutoSize = false;
        page.Controls.Add(status, 0, 2); page.SetColumnSpan(status, 2);
        page.Controls.Add(robotDetail, 0, 3); page.SetColumnSpan(robotDetail, 2);
        Controls.Add(page);
        // The timer starts only once the form is shown, and the first load is forced so candles
        // are read at once.
        Shown += async (_, _) => { timer.Start(); await LoadRadarAsync(true); };
        // Old results are cleared before the reload so rows scanned at the previous timeframe are
        // not shown under the new one while it loads.
        timeframe.SelectedIndexChanged += async (_, _) => { opportunities.Clear(); robotRows.Clear(); latest = null; RenderRows(); status.Text = "جارٍ تحميل الفاصل المختار…"; await LoadRadarAsync(true); };
        refresh.Click += async (_, _) => await LoadRadarAsync(true);
        // Pause stops only timer-driven loads. The refresh button and timeframe changes still
        // load.
        timer.Tick += async (_, _) => { if (!pause.Checked) await LoadRadarAsync(false); };
        showAll.Enabled = false;
        // The show-all checkbox only affects radar sort index 1, so it is enabled only while that
        // sort is chosen.
        sort.SelectedIndexChanged += (_, _) => { showAll.Enabled = sort.SelectedIndex == 1; RenderRows(); };
        showAll.CheckedChanged += (_, _) => RenderRows(); search.TextChanged += (_, _) => { RenderRows(); if (robotMode) status.Text = $"المعروض: {grid.Rows.Count} | آخر شمعة: {latest:dd/MM HH:mm}" + (search.Text.Trim().Length > 0 ? " | بحث شامل" : ""); };
        // RenderRows clears rows and sets CurrentCell, and both raise SelectionChanged. The
        // updatingRows guard suppresses those events, and RenderRows calls ShowSelected once at
        // its end instead.
        grid.SelectionChanged += (_, _) => { if (!updatingRows) ShowSelected(); };
    }
    /// <summary>
    /// Cancelling lifetime here makes pending awaits in LoadRadarAsync end through cancellation
    /// instead of touching disposed controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !IsDisposed)
        {
            timer.Dispose(); lifetime.Cancel(); lifetime.Dispose();
        }
        base.Dispose(disposing);
    }
    private readonly bool robotMode;
    /// <summary>
    /// Symbols that the filter reader marks as matching. SelectRobotRows counts a match as one
    /// extra source of agreement.
    /// </summary>
    private HashSet<string> readerMatches = new(StringComparer.Ordinal);
    public const string RobotCaption = "روبوت اقتناص المضاربات";
    /// <summary>
    /// Long candidates from the scan plus plans imported from other routes. A symbol can appear
    /// several times here until SelectRobotRows groups the entries.
    /// </summary>
    private List<Opportunity> robotRows = [];
    private string sourceIssues = "";
    private bool loading;
    private bool updatingRows;
    private readonly Label robotDetail = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.MediumAquamarine, Padding = new(8) };
    private readonly CheckBox pause = new() { Text = "إيقاف التحديث", AutoSize = true };
    private readonly CheckBox sound = new() { Text = "صوت التنبيه", AutoSize = true };
    /// <summary>
    /// Keys in the form Symbol|Source|Confirmed from the previous load. The alert sound plays only
    /// when a key appears that was not in this set.
    /// </summary>
    private HashSet<string> previousAlerts = [];
    /// <summary>
    /// Stays false through the first load, so signals that already exist at startup do not trigger
    /// the sound.
    /// </summary>
    private bool alertsReady;
    /// <summary>
    /// Suffix of counts built by RenderRows in radar mode and appended to the status line by
    /// LoadRadarAsync.
    /// </summary>
    private string radarStats = "";
    /// <summary>
    /// Refreshes candles (throttled by nextScan unless force is set), then quotes, then redraws
    /// rows, plays the alert sound and writes the status line. A candle failure keeps the previous
    /// signals; a quote failure clears prices.
    /// </summary>
    private async Task LoadRadarAsync(bool force)
    {
        // A call that arrives during a running load returns at once instead of queueing, so a
        // timer tick during a slow load is simply dropped.
        if (loading) return;
        loading = true;
        refresh.Enabled = false; timeframe.Enabled = false;
        var minutes = timeframe.SelectedIndex == 2 ? 60 : timeframe.SelectedIndex == 1 ? 30 : 15;
        var token = lifetime.Token; var issue = "";
        try
        {
            // The local market clock is UTC shifted by three hours. The other "today" checks in
            // this class use the same offset.
            var utc = DateTime.UtcNow; var now = utc.AddHours(3);
            // Without force, candles are re-read at most every 30 seconds, while quotes below are
            // read on every call.
            if (force || now >= nextScan)
            {
                nextScan = now.AddSeconds(30);
                try
                {
                    using var table = await MarketDataApi.ReadTableAsync(Route, token);
                    // Scan only reads the table and returns new lists, so it can run on the thread
                    // pool. The fields are assigned after the await, back on the UI context.
                    var (rows, session, scanned) = await Task.Run(() => Scan(table, now, minutes, token), token);
                    token.ThrowIfCancellationRequested();
                    opportunities = rows; latest = session;
                    if (robotMode && latest is { } latestSession) await RefreshRobotSourcesAsync(latestSession.Date, token);
                    // Start of the current 15-minute slot. For example, 11:07 gives 11:00. When
                    // the scan already covers that slot, or the time is outside 10:00–15:00, or it
                    // is Friday or Saturday, the next read waits until 11:15:05. The slot is 15
                    // minutes whatever timeframe is selected.
                    var boundary = now.Date.AddMinutes((int)now.TimeOfDay.TotalMinutes / 15 * 15);
                    if ((latest is not null && scanned is { } value && value >= boundary) || now.Hour < 10 || now.Hour >= 15 || now.DayOfWeek is DayOfWeek.Friday or DayOfWeek.Saturday) nextScan = boundary.AddMinutes(15).AddSeconds(5);
                }
                catch (Exception) when (!token.IsCancellationRequested) { issue = "تعذر تحديث الشموع"; }
            }
            try
            {
                using var table = await MarketDataApi.ReadTableAsync(QuotesRoute, token);
                token.ThrowIfCancellationRequested();
                quotes = ReadQuotes(table);
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                // Clearing quotes makes every price fall back to the last candle close and every
                // liquidity cell show a dash, instead of showing stale values.
                quotes.Clear();
                issue += (issue.Length == 0 ? "" : " | ") + "تعذر تحميل السعر والسيولة";
            }
            RenderRows();
            // Robot alerts are actionable rows scoring at least 65. Radar alerts are confirmed
            // signals whose confirmation date is today. In both cases the key includes Source and
            // the confirmation time, so a newer signal on the same symbol counts as new.
            var active = (robotMode ? SelectRobotRows("").Where(IsActionable).Where(x => RobotScore(x) >= 65) : opportunities.Where(x => x.Strength > 0 && x.Confirmed.Date == DateTime.UtcNow.AddHours(3).Date)).Select(x => $"{x.Symbol}|{x.Source}|{x.Confirmed:O}").ToHashSet(StringComparer.Ordinal);
            if (alertsReady && sound.Checked && active.Except(previousAlerts).Any()) System.Media.SystemSounds.Asterisk.Play();
            previousAlerts = active; alertsReady = true;
            status.Text = latest is null ? "لا توجد شموع مغلقة للفاصل المختار." : $"المؤكدة: {opportunities.Count(x => x.Strength > 0)}  |  آخر شمعة: {latest:dd/MM HH:mm}  |  تحديث: {DateTime.UtcNow.AddHours(3):HH:mm:ss}";
            if (!robotMode) status.Text += radarStats;
            if (issue.Length > 0) status.Text += "  |  " + issue;
            // Robot mode replaces the radar-style status text with the displayed row count, then
            // appends candle and source issues.
            if (robotMode) { status.Text = $"المعروض: {grid.Rows.Count}  |  آخر شمعة: {latest:dd/MM HH:mm}"; if (issue.Length > 0) status.Text += "  |  " + issue; if (sourceIssues.Length > 0) status.Text += "  |  " + sourceIssues; }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally
        {
            loading = false;
            // The buttons are re-enabled only while the form is alive, because cancellation here
            // means Dispose has run.
            if (!token.IsCancellationRequested) { refresh.Enabled = true; timeframe.Enabled = true; }
        }
    }
    /// <summary>
    /// Builds a symbol-to-quote map. A missing symbol column throws, and LoadRadarAsync reports
    /// that as a quote failure. Blank symbols are skipped, and when a symbol repeats the last row
    /// wins.
    /// </summary>
    private static Dictionary<string, Quote> ReadQuotes(DataTable table)
    {
        if (!table.Columns.Contains("📌 الرمز")) throw new FormatException("عمود الرمز غير موجود في بيانات السوق.");
        var result = new Dictionary<string, Quote>();
        foreach (DataRow row in table.Rows)
        {
            var symbol = Convert.ToString(row["📌 الرمز"]).Trim();
            if (symbol.Length == 0) continue;
            result[symbol] = new(Value(row, "الإغلاق"), Value(row, "سيولة يومية"), Value(row, "سيولة أسبوعية"), Value(row, "سيولة شهرية"));
        }
        return result;
    }
    /// <summary>
    /// Returns null for a missing column, a database null, text that does not parse, or NaN or
    /// infinity. Parsing uses the invariant culture with NumberStyles.Float, so text that contains
    /// thousands separators does not parse and also gives null.
    /// </summary>
    private static double? Value(DataRow row, string column) => !row.Table.Columns.Contains(column) || row.IsNull(column) ? null : double.TryParse(Convert.ToString(row[column], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : null;
    /// <summary>
    /// Builds robotRows from the long scan rows plus plans from two signal routes, and refreshes
    /// readerMatches. Each source fails on its own: its name goes into sourceIssues and the other
    /// sources still load.
    /// </summary>
    private async Task RefreshRobotSourcesAsync(DateTime session, CancellationToken token)
    {
        // Scan produces one entry per symbol, so the keys are unique. Imported signals for symbols
        // missing from the scan are skipped because there are no candles to attach to them.
        var barsBySymbol = opportunities.ToDictionary(x => x.Symbol);
        // Only upward scan rows (confirmed or pending) are kept, so downward sweeps never reach
        // robot rows.
        var combined = opportunities.Where(x => x.Direction > 0).ToList();
        var unavailable = new List<string>();
        (string Source, string Route, bool Early)[] sources = [("الاختراق اللحظي", "api/candle-control/results?includeLive=false", false), ("رادار الانطلاقة", "api/radars/early-launch/results?session=" + session.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), true)];
        foreach (var (source, route, early) in sources) try
        {
            using var table = await MarketDataApi.ReadTableAsync(route, token);
            var code = early ? "الرمز" : "Symbol"; var entryField = early ? "سعر بداية العبور" : "EntryPrice"; var dateField = early ? "تاريخ بداية العبور" : "LastSignalDate";
            // A missing column throws before any row is read, so that source contributes nothing.
            // An exception later in the loop leaves the rows already added in combined.
            if (!table.Columns.Contains(code) || !table.Columns.Contains(entryField) || !table.Columns.Contains(dateField) || (!early && !table.Columns.Contains("Signal"))) throw new FormatException("أعمدة نتائج الفلتر غير متاحة.");
            foreach (DataRow row in table.Rows)
            {
                token.ThrowIfCancellationRequested();
                if ((!early && Value(row, "Signal") != 1)) continue;
                if (!barsBySymbol.TryGetValue(Convert.ToString(row[code]).Trim(), out var stock)) continue;
                if (row.IsNull(dateField)) continue;
                var confirmed = Convert.ToDateTime(row[dateField], CultureInfo.InvariantCulture);
                // Only signals dated on the scan's session day are imported.
                if (confirmed.Date != session) continue;
                var entry = Value(row, entryField) ?? 0;
                if (entry <= 0) continue;
                var stop = Value(row, early ? "الوقف" : "StopPrice") ?? 0;
                // A stop at or above entry is zeroed, and RobotState then reports the plan as
                // incomplete.
                if (stop <= 0 || stop >= entry) stop = 0;
                // Targets not above entry become 0. Because ExplicitTargets is then non-null,
                // Target(n) returns that 0 instead of a risk multiple.
                var targets = Enumerable.Range(1, 3).Select(n => Value(row, early ? $"الهدف {n}" : $"Target{n}") ?? 0).Select(target => target > entry ? target : 0).ToArray();
                var state = early ? "عبور مسجل" : Convert.ToString(row.Table.Columns.Contains("PlanState") ? row["PlanState"] : null);
                // Imported plans are long-only with strength 1. Swept and Cisd are 0, and the plan
                // reuses the scanned candles of the same symbol, so the chart and ReadState can
                // work with it.
                var imported = new Opportunity(stock.Symbol, stock.Name, 1, confirmed, 0, 0, entry, stop, 1, string.IsNullOrWhiteSpace(state) ? "إشارة مؤكدة" : state, stock.Candles) { Source = source, ExplicitTargets = targets };
                // ReadState runs only for a complete plan, so it walks candles after the
                // confirmation against a real stop and first target.
                if (stop > 0 && targets[0] > entry) imported = imported with { State = ReadState(imported) };
                combined.Add(imported);
            }
        }
        catch (Exception) when (!token.IsCancellationRequested) { unavailable.Add(source); }
        try
        {
            using var reader = await MarketDataApi.ReadTableAsync("api/market/filter-tools/filter-reader?keyword=", token);
            // Replaced wholesale on each load. A missing column throws, which clears the set and
            // records the reader as unavailable.
            readerMatches = reader.AsEnumerable().Where(row => Convert.ToString(row["شراء فوري"]) == "مطابق").Select(row => Convert.ToString(row["الرقم"]).Trim()).ToHashSet(StringComparer.Ordinal);
        }
        catch (Exception) when (!token.IsCancellationRequested) { readerMatches.Clear(); unavailable.Add("قارئ الفلاتر"); }
        token.ThrowIfCancellationRequested();
        // Assigned only after every source has been tried, so rendering never sees a half-built
        // list.
        robotRows = combined;
        sourceIssues = unavailable.Count == 0 ? "" : "تعذر تحميل " + string.Join("، ", unavailable);
    }
    /// <summary>
    /// Fractional distance of the current price from entry. For example, entry 10 and price 10.05
    /// give 0.005. It uses the live quote when positive and the last candle close otherwise, and
    /// returns positive infinity when there is no entry, which sorts such rows last.
    /// </summary>
    private double RobotDistance(Opportunity x) => x.Entry > 0 ? ((quotes.TryGetValue(x.Symbol, out var quote) && quote.Price is { } price && price > 0 ? price : x.Candles[^1].Close) - x.Entry) / x.Entry : double.PositiveInfinity;
    /// <summary>
    /// A plan is actionable only with a live positive quote, a confirmation dated today, the price
    /// strictly between stop and first target, the price at or up to 1% above entry, and a state
    /// text free of the stop, breakeven, support, target and unsettled markers.
    /// </summary>
    private bool IsActionable(Opportunity x)
    {
        if (x.Direction <= 0 || x.Entry <= 0) return false;
        var distance = RobotDistance(x);
        if (!quotes.TryGetValue(x.Symbol, out var quote) || quote.Price is not { } current || current <= 0 || x.Confirmed.Date != DateTime.UtcNow.AddHours(3).Date || current <= x.Stop || current >= x.Target(1)) return false;
        // Entry times (1 + distance) rebuilds the same price that RobotDistance measured, so the
        // target check uses the quote or close fallback consistently.
        return x.Strength > 0 && x.Stop > 0 && x.Target(1) > x.Entry && distance >= 0 && distance <= 0.01 && x.Entry * (1 + distance) < x.Target(1) && !x.State.Contains("غير محسومة") && !x.State.Contains("لمس الدعم") && !x.State.Contains("الوقف") && !x.State.Contains("التعادل") && !x.State.Contains("بلغ الهدف");
    }
    /// <summary>
    /// Checks in order: actionable; then no signal (keeps the given state); then incomplete plan;
    /// then stop, breakeven or target states; and otherwise below or away from entry by the sign of
    /// the distance.
    /// </summary>
    private string RobotState(Opportunity opportunity, string state)
    {
        if (IsActionable(opportunity)) return "مؤكدة وقريبة من الدخول";
        if (opportunity.Strength <= 0) return state;
        if (opportunity.Stop <= 0 || opportunity.Target(1) <= opportunity.Entry) return "خطة الفلتر غير مكتملة";
        var distance = RobotDistance(opportunity);
        if (state.Contains("الوقف") || state.Contains("التعادل") || state.Contains("بلغ الهدف")) return state;
        return distance < 0 ? "دون سعر الدخول" : "ابتعد عن سعر الدخول";
    }
    /// <summary>
    /// Adds up to 25 for agreement (8 per source), 12 for positive daily flow, 8 for positive
    /// weekly flow, up to 20 for closeness to entry when actionable, 10 for a scan sweep and up to
    /// 10 for remaining reward/risk. The largest possible total is 85. For example, 2 sources (16)
    /// + daily (12) + 0.25% above entry (15) + reward 1.5 (7) gives 50.
    /// </summary>
    private int RobotScore(Opportunity x)
    {
        if (x.Direction <= 0 || x.Entry <= 0) return 0;
        double score = Math.Min(25, x.Agreement * 8);
        quotes.TryGetValue(x.Symbol, out var quote);
        if (quote?.Daily is > 0) score += 12;
        if (quote?.Weekly is > 0) score += 8;
        // Closeness bonus: distance 0 gives 20, 0.005 gives 10, and 0.01 gives 0. Actionable rows
        // never exceed 1%.
        if (quote?.Price is > 0 && x.Entry > 0 && IsActionable(x)) score += Math.Max(0, (int)Math.Round(20 * (1 - Math.Abs(RobotDistance(x)) / .01)));
        // Scan rows carry a Source that starts with this prefix (set in Scan), while imported
        // plans use their route names.
        if (x.Strength > 0 && x.Source.StartsWith("سحب السيولة")) score += 10;
        var reward = RemainingRewardRisk(x);
        if (quote is { Price: > 0 } && reward is { }) score += (int)Math.Min(10, Math.Max(0, reward.Value * 5));
        return Math.Clamp((int)score, 0, 100);
    }
    /// <summary>
    /// Uses the live quote only when the symbol's last candle is from today. Otherwise it returns
    /// null, so older sessions are not judged against a price from a different day.
    /// </summary>
    private double? RadarPrice(Opportunity x)
    {
        if (x.Candles[^1].Start.Date == DateTime.UtcNow.AddHours(3).Date && quotes.TryGetValue(x.Symbol, out var quote) && quote.Price is { } price && price > 0) return price;
        return null;
    }
    /// <summary>
    /// A signal counts as active only while its state is still the plain confirmed text, meaning
    /// ReadState found neither a stop touch nor a target.
    /// </summary>
    private bool RadarActive(Opportunity x) => x.Direction != 0 && x.Strength > 0 && x.State == "إشارة مؤكدة" && x.Entry > 0 && x.Stop > 0;
    /// <summary>
    /// Walks bars after confirmation. Any close back through the stop fails at once. A bar whose
    /// low (for a long) or high (for a short) reaches Cisd marks a touch, and a close beyond entry
    /// at or after that touch succeeds. For example, a long with stop 10.00, Cisd 10.20 and entry
    /// 10.40: a bar with low 10.18 touches, and a later close at 10.45 returns true.
    /// </summary>
    private bool RadarRetest(Opportunity x)
    {
        if (!RadarActive(x) || x.Cisd <= 0) return false;
        var touched = false;
        foreach (var bar in x.Candles.Where(b => b.Start >= x.Confirmed))
        {
            if (x.Direction * (bar.Close - x.Stop) <= 0) return false;
            if (x.Direction * ((x.Direction > 0 ? bar.Low : bar.High) - x.Cisd) <= 0) touched = true;
            if (touched && x.Direction * (bar.Close - x.Entry) > 0) return true;
        }
        return false;
    }
    /// <summary>
    /// Highest high for a long, or lowest low for a short, over the bars after confirmation. It
    /// returns null for unconfirmed signals or when no bar follows the confirmation.
    /// </summary>
    private double? RadarBest(Opportunity x) => x.Strength <= 0 || x.Direction == 0 ? null : x.Candles.Where(b => b.Start >= x.Confirmed).Select(c => x.Direction > 0 ? c.High : c.Low).ToArray() is { Length: > 0 } values ? x.Direction > 0 ? values.Max() : values.Min() : null;
    /// <summary>
    /// Daily flow must share the signal's sign, and also weekly flow when weekly is set. It
    /// requires a usable live price for today.
    /// </summary>
    private bool RadarFlow(Opportunity x, bool weekly = false) => RadarPrice(x) is { } && quotes.TryGetValue(x.Symbol, out var quote) && x.Direction * quote.Daily is > 0 && (!weekly || x.Direction * quote.Weekly is > 0);
    private bool RadarBeforeTarget(Opportunity x) => RadarActive(x) && RadarPrice(x) is { } p && x.Direction * (p - x.Entry) >= 0 && x.Direction * (x.Target(1) - p) > 0;
    /// <summary>
    /// Adds strength × 25 (at most 25), 20 when entry lies beyond both the swept level and Cisd, 12
    /// and 8 for daily and weekly flow, up to 15 for price near entry, up to 10 for reward/risk,
    /// and 10 for a retest. The components can sum to 100.
    /// </summary>
    private int RadarScore(Opportunity x)
    {
        if (!RadarActive(x)) return 0;
        double score = Math.Min(25, x.Strength * 25);
        // For signals built by FindOpportunity this holds by construction, because Confirms
        // requires the confirming close, which becomes Entry, to be beyond both levels.
        if (x.Direction * (x.Entry - x.Swept) > 0 && x.Direction * (x.Entry - x.Cisd) > 0) score += 20;
        if (RadarFlow(x)) score += 12;
        if (RadarFlow(x, true)) score += 8;
        if (RadarBeforeTarget(x) is true && RadarPrice(x) is { } p)
        {
            // Price at entry gives 15, a price 0.5% away gives 7.5, and a price 1% or more away
            // gives 0.
            score += 15 * Math.Max(0, 1 - Math.Abs(p - x.Entry) / (x.Entry * .01));
            var risk = x.Direction * (p - x.Stop);
            // Remaining reward over risk times 10, capped at 10. For a long at 10.5 with stop 10
            // and target 11.5, the ratio is 1.0 / 0.5 = 2, which gives 20, capped to 10.
            if (risk > 0) score += Math.Min(10, 10 * x.Direction * (x.Target(1) - p) / risk);
        }
        if (RadarRetest(x)) score += 10;
        return (int)Math.Round(Math.Clamp(score, 0, 100));
    }
    /// <summary>
    /// Order matters: stop, then price back behind Cisd, then target, retest, near entry, and
    /// finally below or away from entry. A price beyond the stop therefore reports the stop even
    /// though it is also behind Cisd.
    /// </summary>
    private string RadarState(Opportunity x)
    {
        if (!RadarActive(x)) return x.State;
        if (RadarPrice(x) is not { } p) return "مؤكدة · السعر غير متاح";
        if (x.Direction * (p - x.Stop) <= 0) return "بلغ الوقف لحظياً";
        if (x.Direction * (p - x.Cisd) < 0) return "عاد خلف CISD";
        if (x.Direction * (p - x.Target(1)) >= 0) return "بلغ مستوى هدف لحظياً";
        if (RadarRetest(x) && x.Direction * (p - x.Entry) >= 0) return "إعادة اختبار ناجحة";
        if (RadarNear(x)) return "مؤكدة وقريبة من الدخول";
        return x.Direction * (p - x.Entry) < 0 ? "دون الدخول في اتجاه الخطة" : "ابتعد عن الدخول";
    }
    private string RadarProgress(Opportunity x) => RadarProgressValue(x)?.ToString("0%") ?? "—";
    /// <summary>
    /// The fraction of the way from entry to the first target works for both directions because the
    /// numerator and denominator flip sign together. For example, entry 10, target 11 and price
    /// 10.3 give 0.3. It is clamped to 0–1 and is null when the target equals entry.
    /// </summary>
    private double? RadarProgressValue(Opportunity x)
    {
        if (!RadarActive(x) || RadarPrice(x) is not { } price || x.Target(1) == x.Entry) return null;
        return Math.Clamp((price - x.Entry) / (x.Target(1) - x.Entry), 0, 1);
    }
    /// <summary>
    /// Sends the current row's opportunity and live price to the chart and fills the detail label.
    /// Radar mode shows levels and score, while robot mode shows sources, plan and rank reason, or
    /// a watch-only note for placeholders.
    /// </summary>
    private void ShowSelected()
    {
        var opportunity = grid.CurrentRow?.Tag as Opportunity;
        if (!robotMode)
        {
            quotes.TryGetValue(opportunity?.Symbol ?? "", out var radarQuote);
            chart.ShowOpportunity(opportunity, radarQuote?.Price);
            robotDetail.Text = opportunity is null ? "اختر سهماً من الجدول" : $"{opportunity.Name} ({opportunity.Symbol}) | {RadarState(opportunity)} | القوة {RadarScore(opportunity)}/100 | آخر سعر {(radarQuote?.Price is { } rp && rp > 0 ? Price(rp) : "غير متاح")}\nسحب السيولة {(opportunity.Swept > 0 ? Price(opportunity.Swept) : "—")} | CISD {(opportunity.Cisd > 0 ? Price(opportunity.Cisd) : "—")} | الدخول {(opportunity.Entry > 0 ? Price(opportunity.Entry) : "—")} | الوقف {(opportunity.Stop > 0 ? Price(opportunity.Stop) : "—")}\nالأهداف {PlanTarget(opportunity, 1)} / {PlanTarget(opportunity, 2)} / {PlanTarget(opportunity, 3)} | اليومية {Liquidity(radarQuote?.Daily)} | الأسبوعية {Liquidity(radarQuote?.Weekly)}\nأفضل سعر بعد التأكيد {(RadarBest(opportunity) is { } best ? Price(best) : "—")} | تقدم الهدف 1 {RadarProgress(opportunity)} | تقييم شروط وليس احتمال نجاح.";
            return;
        }
        quotes.TryGetValue(opportunity?.Symbol ?? "", out var quote);
        chart.ShowOpportunity(opportunity, quote?.Price);
        robotDetail.Text = opportunity is null ? "اختر فرصة من الجدول" : opportunity.Direction == 0 ? $"{opportunity.Name} ({opportunity.Symbol}) | لا توجد إشارة صاعدة للروبوت في البيانات المتاحة.\nالسعر: {(quote?.Price is { } price && price > 0 ? Price(price) : Price(opportunity.Candles[^1].Close))} | اليومية {Liquidity(quote?.Daily)} | الأسبوعية {Liquidity(quote?.Weekly)}\nعرض الشارت للمراقبة فقط؛ لا توجد خطة دخول أو أهداف معتمدة." : $"{opportunity.Name} ({opportunity.Symbol}) | القوة {RobotScore(opportunity)}/100 | {RobotState(opportunity, opportunity.State)}\nالمصادر: {opportunity.Sources} | مصدر الخطة: {opportunity.Source}\nالدخول {Price(opportunity.Entry)} | الوقف {Price(opportunity.Stop)} | الأهداف {PlanTarget(opportunity, 1)} / {PlanTarget(opportunity, 2)} / {PlanTarget(opportunity, 3)} | {RankReason(opportunity)}\nاليومية {Liquidity(quote?.Daily)} | الأسبوعية {Liquidity(quote?.Weekly)} | السعر {(quote?.Price is { } value && value > 0 ? Price(value) : "غير متاح")} | التقييم لا يمثل احتمال نجاح";
    }
    /// <summary>
    /// Groups robot candidates per symbol, applies the sort-list filter unless a search term is
    /// present, and orders rows by score, agreement, remaining reward, closeness to entry, daily
    /// flow, confirmation time and symbol.
    /// </summary>
    private Opportunity[] SelectRobotRows(string term)
    {
        IEnumerable<Opportunity> source = robotRows;
        // A search term or the "show all" entry (index 6) adds scanned symbols that have no robot
        // plan, so every stock can be found and charted.
        if (term.Length > 0 || sort.SelectedIndex == 6)
        {
            var existing = robotRows.Select(x => x.Symbol).ToHashSet(StringComparer.Ordinal);
            // Placeholders clear every plan field, and ExplicitTargets is null, so Target(n)
            // evaluates to Entry, which is 0, and each target cell shows a dash.
            source = source.Concat(opportunities.Where(x => !existing.Contains(x.Symbol)).Select(x => x with { Direction = 0, Confirmed = DateTime.MinValue, Swept = 0, Cisd = 0, Entry = 0, Stop = 0, Strength = 0, State = "لا توجد إشارة صاعدة للروبوت", Source = "", ExplicitTargets = null }));
        }
        var visible = source.Where(x => term.Length == 0 || x.Symbol.Contains(term, StringComparison.OrdinalIgnoreCase) || x.Name.Contains(term, StringComparison.OrdinalIgnoreCase));
        return visible.GroupBy(x => x.Symbol).Select(group =>
        {
            // Keeps one plan per symbol: actionable first, then a complete plan, then the one
            // closest to entry, then the newest confirmation.
            var best = group.OrderByDescending(IsActionable).ThenByDescending(x => x.Stop > 0 && x.Target(1) > x.Entry).ThenBy(x => Math.Abs(RobotDistance(x)))
                .ThenByDescending(x => x.Confirmed).First();
            var sources = group.Select(x => x.Source).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray();
            var hasReader = readerMatches.Contains(best.Symbol);
            // Agreement counts the distinct non-blank sources of the symbol plus one for a reader
            // match. For example, two routes and a reader match give 3.
            return best with { Sources = string.Join("، ", hasReader ? sources.Append("قارئ الفلاتر") : sources), Agreement = sources.Length + (hasReader ? 1 : 0) };
        })
            .Where(x => term.Length > 0 || sort.SelectedIndex switch { 0 => IsActionable(x), 1 => IsActionable(x), 2 => x.Agreement >= 3, 3 => quotes.TryGetValue(x.Symbol, out var quoteValue) && quoteValue.Daily is > 0, 4 => quotes.TryGetValue(x.Symbol, out var quoteBoth) && quoteBoth.Daily is > 0 && quoteBoth.Weekly is > 0, 5 => !IsActionable(x), _ => true })
            .OrderByDescending(RobotScore).ThenByDescending(x => x.Agreement).ThenByDescending(RemainingRewardRisk)
            .ThenBy(x => Math.Abs(RobotDistance(x))).ThenByDescending(x => quotes.TryGetValue(x.Symbol, out var value) ? value.Daily : null)
            .ThenByDescending(x => x.Confirmed).ThenBy(x => x.Symbol).ToArray();
    }
    /// <summary>
    /// Remaining reward per unit of remaining risk at the current price. For example, entry 10,
    /// stop 9.6, target 10.8 and price 10.2 give 0.6 / 0.6 = 1.0. It returns null when the plan is
    /// incomplete or the price is not strictly between stop and target. The formula assumes a long
    /// plan.
    /// </summary>
    private double? RemainingRewardRisk(Opportunity opportunity)
    {
        if (opportunity.Stop <= 0 || opportunity.Target(1) <= opportunity.Entry) return null;
        var current = opportunity.Entry * (1 + RobotDistance(opportunity));
        return current > opportunity.Stop && current < opportunity.Target(1) ? (opportunity.Target(1) - current) / (current - opportunity.Stop) : null;
    }
    private string RankReason(Opportunity opportunity)
    {
        if (opportunity.Entry <= 0) return "لا توجد خطة دخول معتمدة";
        var reward = RemainingRewardRisk(opportunity);
        var rewardText = reward is { } value ? $" · المتبقي للهدف/الوقف {value:0.00}" : "";
        // The signed percent format renders a distance of 0.005 as "+0.50%" and a distance of
        // exactly zero as "0.00%".
        return $"مصادر: {opportunity.Agreement} · من الدخول {RobotDistance(opportunity):+0.00%;-0.00%;0.00%}{rewardText}";
    }
    /// <summary>
    /// Radar version of nearness, aware of direction: a confirmed signal from today whose live
    /// price is 0–1% beyond entry in its own direction and has not yet reached the first target.
    /// </summary>
    private bool RadarNear(Opportunity x)
    {
        if (x.Strength <= 0 || x.Entry <= 0 || x.Stop <= 0 || x.State != "إشارة مؤكدة" || x.Confirmed.Date != DateTime.UtcNow.AddHours(3).Date || !quotes.TryGetValue(x.Symbol, out var quote) || quote.Price is not { } price || price <= 0) return false;
        // For a short with entry 20 and price 19.9: (−1)(−0.1) / 20 = 0.005, which counts as near.
        var distance = x.Direction * (price - x.Entry) / x.Entry;
        return distance >= 0 && distance <= .01 && x.Direction * (x.Target(1) - price) > 0;
    }
    /// <summary>
    /// Rebuilds or updates grid rows from the current data. It keeps the selected symbol and the
    /// scroll position across a rebuild, and calls ShowSelected once at the end.
    /// </summary>
    private void RenderRows()
    {
        // The selection and scroll position are saved before any row changes so they can be
        // restored after a full rebuild.
        var selected = (grid.CurrentRow?.Tag as Opportunity)?.Symbol;
        var firstRow = grid.FirstDisplayedScrollingRowIndex; var horizontal = grid.HorizontalScrollingOffset;
        var term = search.Text.Trim();
        // Robot mode skips this filter because SelectRobotRows does its own, and any search term
        // overrides the sort filter entirely.
        var visible = opportunities.Where(x => ((robotMode || term.Length > 0) || sort.SelectedIndex switch
        {
            0 => x.Direction > 0 && x.Strength > 0, 1 => showAll.Checked || x.Direction != 0, 2 => x.Direction > 0 && x.Strength > 0,
            3 => x.Direction < 0 && x.Strength > 0, 4 => x.Direction != 0 && x.Strength <= 0, 5 => RadarNear(x),
            6 => x.State.Contains("بلغ الهدف"), 7 => x.State.Contains("الوقف") || x.State.Contains("التعادل"),
            9 => RadarActive(x) && RadarFlow(x),
            10 => RadarActive(x) && RadarFlow(x, true),
            11 => RadarRetest(x),
            12 => RadarBeforeTarget(x),
            13 => RadarActive(x) && RadarPrice(x) is { } p && x.Direction * (p - x.Cisd) < 0,
            _ => true
        })
            && (term.Length == 0 || x.Symbol.Contains(term, StringComparison.OrdinalIgnoreCase) || x.Name.Contains(term, StringComparison.OrdinalIgnoreCase)));
        // The "best opportunities" sort (index 1) orders by RadarScore; every other sort puts the
        // newest confirmations first.
        var ordered = sort.SelectedIndex == 1
            ? visible.OrderByDescending(x => RadarScore(x)).ThenByDescending(x => x.Strength).ThenByDescending(x => x.Direction != 0)
            : visible.OrderByDescending(x => x.Confirmed).ThenByDescending(x => x.Direction != 0);
        var rows = robotMode ? SelectRobotRows(term) : ordered.ThenByDescending(x => x.Confirmed).ThenBy(x => x.Symbol).ToArray();
        updatingRows = true; grid.SuspendLayout();
        try
        {
            // When the same symbols appear in the same order, rows are updated in place with
            // SetValues, so selection and scroll are not lost. Every existing row has its Tag set
            // by this loop, which the cast relies on.
            var reusable = grid.Rows.Count == rows.Length && grid.Rows.Cast<DataGridViewRow>().Select(row => ((Opportunity)row.Tag!).Symbol).SequenceEqual(rows.Select(x => x.Symbol));
            if (!reusable) grid.Rows.Clear();
            for (var rowIndex = 0; rowIndex < rows.Length; rowIndex++)
        {
            var opportunity = rows[rowIndex];
            quotes.TryGetValue(opportunity.Symbol, out var quote);
            double? value = quote?.Price is { } price && price > 0 ? price : null;
            // With no usable quote, the price column falls back to the last candle close, and its
            // tooltip says so.
            double price0 = value ?? opportunity.Candles[^1].Close;
            // DisplayState gets the live price only when the symbol's last candle is from today.
            var currentSession = opportunity.Candles[^1].Start.Date == DateTime.UtcNow.AddHours(3).Date;
            var state = DisplayState(opportunity, currentSession ? value : null);
            var values = (new object[]
            {
                opportunity.Symbol, opportunity.Name,
                opportunity.Confirmed == default ? "—" : opportunity.Confirmed.ToString("dd/MM HH:mm"),
                opportunity.Direction == 0 ? "—" : opportunity.Direction > 0 ? "صاعد" : "هابط",
                Price(price0), opportunity.Direction == 0 ? "—" : Price(opportunity.Entry), opportunity.Stop <= 0 ? "—" : Price(opportunity.Stop), PlanTarget(opportunity, 1), PlanTarget(opportunity, 2), PlanTarget(opportunity, 3),
                Liquidity(quote?.Daily), Liquidity(quote?.Weekly), Liquidity(quote?.Monthly), state
            });
            if (robotMode)
            {
                // Robot mode overwrites the state column with RobotState, and appends its five
                // extra columns in column order.
                values[13] = RobotState(opportunity, state);
                values = values.Concat(new object[] { opportunity.Sources, RankReason(opportunity), opportunity.Direction == 0 ? "—" : (object)RobotScore(opportunity), opportunity.Agreement, opportunity.Entry > 0 ? RobotDistance(opportunity).ToString("+0.00%;-0.00%;0.00%") : "—" }).ToArray();
            }
            if (!robotMode)
            {
                // Radar mode replaces the state, and the colouring below uses this replaced value.
                state = RadarState(opportunity);
                values[13] = state;
                // The progress column receives the raw fraction so it can draw a bar, or a dash
                // otherwise.
                values = values.Concat(new object[] { RadarActive(opportunity) ? (object)RadarScore(opportunity) : "—", RadarBest(opportunity) is { } best ? Price(best) : "—", RadarProgressValue(opportunity) is { } progress ? progress : "—" }).ToArray();
            }
            var row = reusable ? grid.Rows[rowIndex] : grid.Rows[grid.Rows.Add(values)];
            if (reusable) row.SetValues(values);
            row.Tag = opportunity;
            row.Cells[1].ToolTipText = opportunity.Name; row.Cells[13].ToolTipText = Convert.ToString(values[13])!;
            // The selection background is set to each row's normal background, so a selected row
            // keeps its stripe colour instead of being highlighted.
            foreach (DataGridViewCell cell in row.Cells) cell.Style.SelectionBackColor = row.Index % 2 == 0 ? Surface : grid.AlternatingRowsDefaultCellStyle.BackColor;
            if (robotMode) row.Cells[14].ToolTipText = "خطة الدخول والوقف والأهداف من " + opportunity.Source + ".";
            row.Cells[4].ToolTipText = value is not null ? "آخر سعر متاح من شاشة السوق، وقد يكون إغلاق آخر جلسة." : $"إغلاق آخر شمعة متاحة: {opportunity.Candles[^1].End:dd/MM/yyyy HH:mm} بتوقيت الرياض.";
            row.Cells[3].Style.ForeColor = opportunity.Direction == 0 ? Color.Gainsboro : opportunity.Direction > 0 ? Up : Down;
            SetLiquidityColor(row.Cells[10], quote?.Daily);
            SetLiquidityColor(row.Cells[11], quote?.Weekly); SetLiquidityColor(row.Cells[12], quote?.Monthly);
            // Placeholders are grey. Stop, support and resistance states are red, nearing states
            // are gold, and all other states are green. Radar mode recolours this cell below.
            row.Cells[13].Style.ForeColor = opportunity.Direction == 0 ? Color.Gainsboro : state.Contains("الوقف") || state.Contains("الدعم") || state.Contains("المقاومة") ? Down : state.Contains("اقترب") ? Color.Gold : Up;
            if (!robotMode)
            {
                row.Cells["RadarScore"].Style.ForeColor = RadarScore(opportunity) >= 70 ? Up : Color.Gold;
                row.Cells[13].Style.ForeColor = state.Contains("الوقف") || state.Contains("خلف") ? Down : state.Contains("دون") || state.Contains("ابتعد") ? Color.Gold : Up;
            }
            // Matching the selection foreground to the normal colour keeps coloured text unchanged
            // on the selected row.
            foreach (DataGridViewCell cell in row.Cells) cell.Style.SelectionForeColor = cell.InheritedStyle.ForeColor;
        }
            // After a full rebuild, the previous symbol is reselected if still present, otherwise
            // the first row, and the earlier scroll position is restored when it is still in
            // range.
            if (!reusable && rows.Length > 0)
            {
                var index = Array.FindIndex(rows, x => x.Symbol == selected);
                if (index < 0) index = 0;
                grid.CurrentCell = grid.Rows[index].Cells[0];
                if (firstRow >= 0 && firstRow < rows.Length) grid.FirstDisplayedScrollingRowIndex = firstRow; grid.HorizontalScrollingOffset = horizontal;
            }
        }
        finally { grid.ResumeLayout(); updatingRows = false; }
        // Called once here because SelectionChanged was suppressed during the update.
        ShowSelected();
        // These counts cover the displayed rows. LoadRadarAsync appends them to the status line
        // when it writes the status.
        if (!robotMode) radarStats = $" | أهداف مرصودة: {rows.Count(x => x.State.Contains("بلغ الهدف"))} | وقف/تعادل: {rows.Count(x => x.State.Contains("الوقف") || x.State.Contains("التعادل"))} | إعادة اختبار: {rows.Count(RadarRetest)}";
    }
    /// <summary>
    /// Target cells show a dash for unconfirmed signals or zero targets.
    /// </summary>
    private static string PlanTarget(Opportunity opportunity, int n) => opportunity.Strength > 0 && opportunity.Target(n) > 0 ? Price(opportunity.Target(n)) : "—";
    /// <summary>
    /// Examples: 1234.5 gives "+1,234.5", −2000 gives "-2,000", 0 gives "0" and null gives a dash.
    /// </summary>
    private static string Liquidity(double? value) => value is { } amount ? amount.ToString("+#,##0.##;-#,##0.##;0", CultureInfo.InvariantCulture) : "—";
    /// <summary>
    /// A null value fails both comparisons and is shown grey.
    /// </summary>
    private static void SetLiquidityColor(DataGridViewCell cell, double? value) => cell.Style.ForeColor = value > 0 ? Up : value < 0 ? Down : Color.Gainsboro;
    /// <summary>
    /// Non-confirmed states pass through unchanged. A confirmed state with no live price becomes
    /// the "reached entry by close" text. With a price, for a long with entry 10 and stop 9.6: 9.55
    /// touches support, 9.95 is within 25% of the 0.4 risk and so is "nearing recovery", 9.85 is
    /// below entry after confirmation, and 10.1 has reached entry.
    /// </summary>
    private static string DisplayState(Opportunity opportunity, double? price) => opportunity.State != "إشارة مؤكدة" || price is not { } value || value <= 0 ? opportunity.State == "إشارة مؤكدة" ? "حقق الدخول بالإغلاق" : opportunity.State : Math.Sign(opportunity.Direction * (value - opportunity.Entry)) switch
    {
        _ when opportunity.Direction * (value - opportunity.Stop) <= 0 => opportunity.Direction > 0 ? "لمس الدعم · لحظي" : "لمس المقاومة · لحظي",
        < 0 when -(opportunity.Direction * (value - opportunity.Entry)) <= Math.Abs(opportunity.Entry - opportunity.Stop) * .25 => "اقترب من استعادة الاختراق",
        >= 0 => "حقق الدخول",
        _ => "دون الدخول بعد التأكيد"
    };
    private static string Price(double value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Groups valid closed bars by symbol over roughly the last 22 days, aggregates them to the
    /// chosen timeframe, and runs FindOpportunity per symbol. It returns the rows, the newest bar
    /// end across loaded symbols (the session), and the newest closed bar end seen before the day
    /// cut (scanned).
    /// </summary>
    private static (List<Opportunity>, DateTime?, DateTime?) Scan(DataTable table, DateTime now, int minutes, CancellationToken token)
    {
        var grouped = new Dictionary<string, (string Name, List<Candle> Bars)>();
        DateTime? scanned = null;
        foreach (DataRow row in table.Rows)
        {
            token.ThrowIfCancellationRequested();
            var symbol = Convert.ToString(row["Symbol"])!.Trim();
            if (symbol.Length == 0 || symbol == "9999" || row.IsNull("CandleStart") || row.IsNull("Open") || row.IsNull("High") || row.IsNull("Low") || row.IsNull("Close")) continue;
            var bar = new Candle(Convert.ToDateTime(row["CandleStart"]), Convert.ToDouble(row["Open"]), Convert.ToDouble(row["High"]), Convert.ToDouble(row["Low"]), Convert.ToDouble(row["Close"]));
            if (symbol == "3008" && bar.Start.Date < new DateTime(2026, 11, 19)) continue;
            // Bars that have not closed yet, or whose high and low do not enclose open and close,
            // are dropped.
            if (bar.End > now || bar.Low <= 0 || bar.High < Math.Max(bar.Open, bar.Close) || bar.Low > Math.Min(bar.Open, bar.Close)) continue;
            // The scanned time is taken before the 22-day cut, and LoadRadarAsync uses it to
            // decide whether the current slot has arrived.
            if (scanned is null || bar.End > scanned) scanned = bar.End;
            if (bar.Start < now.Date.AddDays(-22)) continue;
            // The name comes from the first kept row of each symbol.
            if (!grouped.TryGetValue(symbol, out var stock)) grouped[symbol] = stock = (Convert.ToString(row["NAME"])!, []);
            stock.Bars.Add(bar);
        }
        var rows = new List<Opportunity>();
        var loaded = grouped.Select(item =>
        {
            token.ThrowIfCancellationRequested();
            // Duplicate start times keep their first bar, and bars are sorted before aggregation,
            // which needs ascending order.
            var bars = item.Value.Bars.GroupBy(bar => bar.Start).Select(group => group.First()).OrderBy(bar => bar.Start).ToArray();
            return (item.Key, item.Value.Name, Bars: minutes == 15 ? bars : Aggregate(bars, minutes));
        }).Where(stock => stock.Bars.Length > 0).ToArray();
        if (loaded.Length == 0) return (rows, null, scanned);
        // The session date is the day of the newest bar anywhere. Signals are evaluated only on
        // bars from that day.
        var session = loaded.Max(stock => stock.Bars[^1].End);
        foreach (var stock in loaded)
        {
            token.ThrowIfCancellationRequested();
            var opportunity = FindOpportunity(stock.Key, stock.Name, stock.Bars, session.Date);
            // Symbols without a signal still get a row, with Direction 0, so they can be searched
            // and charted.
            rows.Add(opportunity is not null ? opportunity with { Source = $"سحب السيولة {minutes} دقيقة" } : new Opportunity(stock.Key, stock.Name, 0, default, 0, 0, 0, 0, 0, "لا توجد إشارة", stock.Bars));
        }
        // Newest confirmations come first. Placeholders have the default Confirmed value and so
        // sort last.
        return (rows.OrderByDescending(x => x.Confirmed).ThenBy(x => x.Symbol).ToList(), session, scanned);
    }
    /// <summary>
    /// Merges bars into the given interval, keeping only complete buckets with contiguous bars. For
    /// 15 to 60 minutes, the 10:00 bucket needs bars at 10:00, 10:15, 10:30 and 10:45; if the 10:30
    /// bar is missing, the whole hour is dropped.
    /// </summary>
    private static Candle[] Aggregate(Candle[] bars, int minutes)
    {
        var sourceMinutes = bars.Length == 0 ? 15 : bars[0].Minutes;
        return bars
            .GroupBy(bar => Bucket(bar.Start, minutes))
            .Where(group => group.Count() == minutes / sourceMinutes
                && group.Select((bar, i) => bar.Start == group.Key.AddMinutes(i * sourceMinutes)).All(x => x))
            .Select(group => new Candle(
                group.Key,
                group.First().Open,
                group.Max(bar => bar.High),
                group.Min(bar => bar.Low),
                group.Last().Close, minutes))
            .ToArray();
    }
    /// <summary>
    /// Floors the time of day to a multiple of minutes: 10:47 gives 10:00 for 60 and 10:30 for 30.
    /// </summary>
    private static DateTime Bucket(DateTime time, int minutes) => time.Date.AddMinutes((int)time.TimeOfDay.TotalMinutes / minutes * minutes);
    /// <summary>
    /// Walks bars with a running ATR, starting sweeps when a bar breaks the previous
    /// higher-timeframe bar's high or low, and confirming them on a strong close back through. The
    /// last confirmation of the session wins; if there is none, a still-open sweep whose level is
    /// near the last close is returned as pending.
    /// </summary>
    private static Opportunity? FindOpportunity(string symbol, string name, Candle[] bars, DateTime session)
    {
        // The reference timeframe is 60 minutes for 15- and 30-minute bars and 120 minutes for
        // hourly bars.
        var secondMinutes = bars[0].Minutes == 60 ? 120 : 60;
        var second = Aggregate(bars, secondMinutes).ToDictionary(bar => bar.Start);
        Sweep? high = null, low = null;
        Opportunity? confirmed = null;
        var atr = 0d;
        for (var i = 0; i < bars.Length; i++)
        {
            var bar = bars[i];
            var current = bar.High - bar.Low;
            if (i > 0) current = Math.Max(current, Math.Max(Math.Abs(bar.High - bars[i - 1].Close), Math.Abs(bar.Low - bars[i - 1].Close)));
            // The first 14 bars use a plain average of true range, then Wilder smoothing: new ATR
            // = (13 × old + current) / 14. For example, an ATR of 0.40 and a current range of 0.54
            // give 0.41.
            atr = i < 14 ? (atr * i + current) / (i + 1) : (atr * 13 + current) / 14;
            // Only bars from the session day with at least 13 earlier bars are evaluated, but the
            // ATR keeps updating on every bar.
            if (bar.Start.Date != session || i < 13 || atr <= 0) continue;
            var bucket = Bucket(bar.Start, secondMinutes);
            // The sweep reference is the previous complete higher-timeframe bar.
            if (second.TryGetValue(bucket.AddMinutes(-secondMinutes), out var path))
            {
                // A low sweep (Direction 1, expecting a rise) starts on the first bar of a bucket
                // to trade below the reference low, or restarts when a bar extends below the
                // current extreme. The high branch below mirrors it with Direction −1.
                if (bar.Low < path.Low && (low is null ? i == 0 || Bucket(bars[i - 1].Start, secondMinutes) != bucket || bars[i - 1].Low >= path.Low : bar.Low < low.Extreme)) low = StartSweep(bars, i, 1, path.Low, bar.Low);
                if (bar.High > path.High && (high is null ? i == 0 || Bucket(bars[i - 1].Start, secondMinutes) != bucket || bars[i - 1].High <= path.High : bar.High > high.Extreme)) high = StartSweep(bars, i, -1, path.High, bar.High);
            }
            // Expires sweeps after 36 bars and follows new extremes.
            high = UpdateSweep(high, bars, i); low = UpdateSweep(low, bars, i);
            var isHigh = Confirms(high, bar, atr);
            var isLow = Confirms(low, bar, atr);
            // Both or neither sweep confirming on the same bar is treated as ambiguous and
            // skipped.
            if (isHigh == isLow) continue;
            var sweep = isHigh ? high! : low!;
            var distance = sweep.Direction * (bar.Close - sweep.Extreme);
            // The close must be 0.25 to 3 ATR beyond the extreme. With an ATR of 0.4, that range
            // is 0.1 to 1.2.
            if (distance < .25 * atr || distance > 3 * atr) continue;
            // Swept takes Level, Cisd takes Threshold, Entry is the confirming close, Stop is the
            // sweep extreme, and Strength is the body divided by ATR.
            confirmed = new(symbol, name, sweep.Direction, bar.End, sweep.Level, sweep.Threshold, bar.Close, sweep.Extreme, Math.Abs(bar.Close - bar.Open) / atr, "إشارة مؤكدة", bars);
            // The consumed sweep is cleared, so a fresh sweep is needed to confirm again, and a
            // later confirmation replaces this one.
            if (isHigh) high = null; else low = null;
        }
        if (confirmed is not null) return confirmed with { State = ReadState(confirmed) };
        var last = bars[^1];
        if (last.Start.Date != session || atr <= 0) return null;
        // The pending level is whichever of threshold and swept level lies further in the trade
        // direction. It must be on the right side of the extreme and within 0.25 ATR of the last
        // close, and the closest candidate wins.
        var nearby = new[] { high, low }.Where(sweep => sweep is not null).Select(sweep => (sweep: sweep!, level: sweep!.Direction > 0 ? Math.Max(sweep.Threshold, sweep.Level) : Math.Min(sweep.Threshold, sweep.Level)))
            .Where(x => x.sweep.Direction * (x.level - x.sweep.Extreme) > 0 && Math.Abs(x.level - last.Close) <= .25 * atr)
            .OrderBy(x => Math.Abs(x.level - last.Close)).FirstOrDefault();
        // A pending row stores that level in Entry, with a default Confirmed time and strength 0,
        // so the Radar* checks treat it as inactive.
        return nearby.sweep is null ? null : new(symbol, name, nearby.sweep.Direction, default, nearby.sweep.Level, nearby.sweep.Threshold, nearby.level, nearby.sweep.Extreme, 0, "اقترب من الاختراق · ينتظر التأكيد", bars);
    }
    /// <summary>
    /// Finds the run of candles moving against the expected direction at the sweep: bearish candles
    /// for Direction 1. If the sweep bar itself is not such a candle, it starts from the bar
    /// before. Threshold is the open of the earliest contiguous candle in that run. It returns null
    /// when no such candle exists on the same day.
    /// </summary>
    private static Sweep? StartSweep(Candle[] bars, int index, int direction, double level, double extreme)
    {
        var start = index;
        if (direction * (bars[start].Close - bars[start].Open) >= 0) start--;
        if (start < 0 || bars[start].Start.Date != bars[index].Start.Date || direction * (bars[start].Close - bars[start].Open) >= 0) return null;
        while (start > 0 && bars[start - 1].End == bars[start].Start && direction * (bars[start - 1].Close - bars[start - 1].Open) < 0) start--;
        return new(direction, index, level, extreme, bars[start].Open);
    }
    /// <summary>
    /// Drops a sweep more than 36 bars after it started. A bar making a new extreme rebuilds the
    /// sweep from that bar but keeps the original Index, so the expiry clock does not reset.
    /// </summary>
    private static Sweep? UpdateSweep(Sweep? sweep, Candle[] bars, int index)
    {
        if (sweep is null || index - sweep.Index > 36) return null;
        var value = bars[index];
        var target = sweep.Direction > 0 ? value.Low : value.High;
        if (sweep.Direction * (target - sweep.Extreme) >= 0) return sweep;
        return StartSweep(bars, index, sweep.Direction, sweep.Level, target) is { } next ? next with { Index = sweep.Index } : null;
    }
    /// <summary>
    /// A confirmation needs a close beyond both the threshold and the swept level, and a body in
    /// the trade direction of at least half an ATR.
    /// </summary>
    private static bool Confirms(Sweep? sweep, Candle bar, double atr) => sweep is not null && sweep.Direction * (bar.Close - sweep.Threshold) > 0 && sweep.Direction * (bar.Close - sweep.Level) > 0 && sweep.Direction * (bar.Close - bar.Open) >= .5 * atr;
    /// <summary>
    /// Replays bars after the confirmation bar. Before any target, a touch of the stop gives a stop
    /// state; after a target, the floor moves to entry and a touch means breakeven. Several targets
    /// can be counted in one bar, but the adverse side of a bar is checked first.
    /// </summary>
    private static string ReadState(Opportunity opportunity)
    {
        var target = 0; var direction = opportunity.Direction;
        foreach (var bar in opportunity.Candles.Where(x => x.Start >= opportunity.Confirmed))
        {
            var adverse = direction > 0 ? bar.Low : bar.High;
            var favorable = direction > 0 ? bar.High : bar.Low;
            var floor = target > 0 ? opportunity.Entry : opportunity.Stop;
            if (direction * (adverse - floor) <= 0) return target == 0 ? direction > 0 ? "لمس الدعم / الوقف" : "لمس المقاومة / الوقف" : "عاد إلى التعادل";
            while (target < 3 && opportunity.Target(target + 1) > 0 && direction * (favorable - opportunity.Target(target + 1)) >= 0) target++;
            if (target == 3) break;
        }
        return target == 0 ? "إشارة مؤكدة" : $"بلغ الهدف {target}";
    }
    /// <summary>
    /// Null members mean the value was missing or unparsable in the quote table.
    /// </summary>
    private sealed record Quote(double? Price, double? Daily, double? Weekly, double? Monthly);
    /// <summary>
    /// End is derived from Start plus the bar length, so aggregated bars built with a larger
    /// Minutes value report the correct end.
    /// </summary>
    private sealed record Candle(DateTime Start, double Open, double High, double Low, double Close, int Minutes = 15) { public DateTime End => Start.AddMinutes(Minutes); }
    /// <summary>
    /// Direction is +1 for long, −1 for short and 0 for no signal. Confirmed is the end of the
    /// confirming bar, or the default value when there is none.
    /// </summary>
    private sealed record Opportunity(string Symbol, string Name, int Direction, DateTime Confirmed, double Swept, double Cisd, double Entry, double Stop, double Strength, string State, Candle[] Candles)
    {
        public string Source { get; init; } = "سحب السيولة 15 دقيقة";
        public string Sources { get; init; } = "";
        public int Agreement { get; init; }
        public double[]? ExplicitTargets { get; init; }
        /// <summary>
        /// Without explicit targets, target n is entry plus n times the risk in the signal's
        /// direction. For example, entry 10, stop 9.6 and n = 2 give 10.8. Explicit targets are
        /// read by position, so n must be 1 to 3.
        /// </summary>
        public double Target(int multiple) => ExplicitTargets is null ? Entry + Direction * Math.Abs(Entry - Stop) * multiple : ExplicitTargets[multiple - 1];
    }
    /// <summary>
    /// Index is the bar where the sweep began, and UpdateSweep measures expiry from it. Level is
    /// the swept reference price, Extreme is the furthest price reached, and Threshold is the open
    /// of the opposing run.
    /// </summary>
    private sealed record Sweep(int Direction, int Index, double Level, double Extreme, double Threshold);
    /// <summary>
    /// Draws the candles of the selected opportunity around its confirmation, with dashed level
    /// lines, labels, a hover tooltip and mouse-wheel zoom.
    /// </summary>
    private sealed class CandleChart : Control
    {
        public bool RadarMode { get; set; }
        private readonly ToolTip tooltip = new();
        private Opportunity? selected;
        private Candle[] visible = [];
        private double? livePrice;
        private RectangleF chartPlot;
        /// <summary>
        /// Zoom is the number of bars shown, kept between 12 and 120. A hovered value of −1 means
        /// no bar is under the mouse.
        /// </summary>
        private int zoom = 56; private int hovered = -1;
        public CandleChart()
        {
            DoubleBuffered = true; ResizeRedraw = true; TabStop = true;
            MouseEnter += (_, _) => Focus();
            MouseLeave += (_, _) => ClearHover();
        }
        public void ShowOpportunity(Opportunity? opportunity, double? price = null)
        {
            // Record equality compares members, with Candles compared by reference, so an
            // unchanged selection and price skip the repaint.
            if (Equals(selected, opportunity) && livePrice == price) return;
            livePrice = price;
            // The zoom resets only when the symbol changes, so a price refresh keeps the user's
            // zoom.
            if (selected?.Symbol != opportunity?.Symbol) zoom = 56;
            selected = opportunity; ClearHover(); Invalidate();
        }
        private void ClearHover() { hovered = -1; tooltip.Hide(this); Invalidate(); }
        protected override void Dispose(bool disposing) { if (disposing) tooltip.Dispose(); base.Dispose(disposing); }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (selected is null || e.Delta == 0) return;
            // Scrolling up shows 8 fewer bars and scrolling down shows 8 more.
            zoom = Math.Max(12, Math.Min(120, zoom + (e.Delta > 0 ? -8 : 8))); ClearHover();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (visible.Length == 0 || !chartPlot.Contains(e.X, e.Y)) { if (hovered >= 0) ClearHover(); return; }
            // Maps the mouse x position to a bar. With a 560-pixel plot and 56 bars, each bar
            // spans 10 pixels, so x = 105 from the left gives index 10.
            var index = Math.Min(visible.Length - 1, (int)((e.X - chartPlot.Left) / chartPlot.Width * visible.Length));
            if (index == hovered) return;
            hovered = index;
            var bar = visible[index];
            tooltip.Show($"{bar.Start:dd/MM/yyyy HH:mm} – {bar.End:HH:mm} | الرياض\n" +
                $"الافتتاح {Price(bar.Open)}  |  الأعلى {Price(bar.High)}\n" +
                $"الأدنى {Price(bar.Low)}  |  الإغلاق {Price(bar.Close)}", this, e.X + 14, e.Y + 18, 4500);
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var brush = new SolidBrush(Color.WhiteSmoke))
            {
                // Clearing visible makes OnMouseMove ignore the mouse while nothing is drawn.
                if (selected is null) { visible = []; e.Graphics.DrawString("اختر فرصة لعرض الشارت", Font, brush, 16, 14); return; }
                e.Graphics.DrawString($"{selected.Symbol}  |  {selected.Name}  |  {selected.Candles[0].Minutes} دقيقة  ·  عجلة الماوس للتكبير", Font, brush, 16, 10);
                if (RadarMode)
                {
                    using var titleFont = new Font(Font.FontFamily, 20, FontStyle.Bold);
                    using var titleBrush = new SolidBrush(Color.DeepSkyBlue);
                    e.Graphics.DrawString($"{selected.Name} ({selected.Symbol})", titleFont, titleBrush, 16, 28);
                    e.Graphics.DrawString($"آخر سعر {(livePrice is { } radarPrice ? Price(radarPrice) : "—")} | دخول {(selected.Entry > 0 ? Price(selected.Entry) : "—")} | وقف {(selected.Stop > 0 ? Price(selected.Stop) : "—")}", Font, brush, 16, 65);
                }
                // Only robot rows grouped by SelectRobotRows carry Sources, and for those a
                // plan-source line is drawn and the plot moves down.
                var offset = selected.Sources.Length > 0;
                if (offset) e.Graphics.DrawString("مصدر الخطة: " + selected.Source, Font, brush, 16, 34);
                // The right 152 pixels are kept free for level labels.
                var plot = RectangleF.FromLTRB(16, RadarMode ? 94 : offset ? 60 : 38, Width - 152, Height - 34);
                if (plot.Width <= 0 || plot.Height <= 0) { visible = []; return; }
                var match = Array.FindIndex(selected.Candles, bar => bar.End == selected.Confirmed);
                // The window centres on the confirmation bar. With 200 candles, zoom 56 and a
                // match at 150, first = min(122, 144) = 122. Without a match, the last 56 bars are
                // shown.
                var first = match < 0 ? Math.Max(0, selected.Candles.Length - zoom) : Math.Max(0, Math.Min(match - zoom / 2, selected.Candles.Length - zoom));
                var bars = selected.Candles.Skip(first).Take(zoom).ToArray();
                visible = bars; chartPlot = plot;
                var levels = new[] { ("سيولة", selected.Swept, Color.SlateGray), ("CISD", selected.Cisd, Color.Gold),
                    (selected.Strength > 0 ? "دخول" : "مستوى التأكيد", selected.Entry, Color.DeepSkyBlue), ("وقف", selected.Stop, Down),
                    ("هدف 1", selected.Target(1), Up), ("هدف 2", selected.Target(2), Up), ("هدف 3", selected.Target(3), Up) };
                // Placeholders draw no levels, and unconfirmed signals keep only the first four,
                // so no targets are drawn.
                levels = selected.Direction == 0 ? [] : selected.Strength <= 0 ? [.. levels.Take(4)] : levels;
                levels = [.. levels.Where(x => x.Item2 > 0)];
                if (livePrice is > 0 and var current) levels = [.. levels, ("الحالي", current, Color.DeepSkyBlue)];
                // Levels are included in the range so that every line stays inside the plot.
                double low = bars.Select(x => x.Low).Concat(levels.Select(x => x.Item2)).Min();
                double high = bars.Select(x => x.High).Concat(levels.Select(x => x.Item2)).Max();
                // A 6% margin on each side, with a floor of 0.001, keeps the range from being zero
                // when all prices are equal.
                var margin = Math.Max((high - low) * .06, .001); low -= margin; high += margin;
                var width = plot.Width / bars.Length;
                // Higher prices map to smaller y values, so they appear nearer the top.
                float Y(double value) => plot.Bottom - (float)((value - low) / (high - low)) * plot.Height;
                using (var grid = new Pen(Color.FromArgb(45, Color.White)))
                    for (var i = 0; i <= 4; i++)
                    {
                        var value = low + (high - low) * i / 4; var y = Y(value);
                        e.Graphics.DrawLine(grid, plot.Left, y, plot.Right, y);
                        e.Graphics.DrawString(Price(value), Font, brush, plot.Left + 2, y - 2);
                    }
                using var sweep = new SolidBrush(Color.FromArgb(65, Color.Gold));
                // Shades the confirmation bar's column when that bar is in view.
                if (match >= first && match < first + bars.Length) e.Graphics.FillRectangle(sweep, plot.Left + (match - first) * width, plot.Top, width, plot.Height);
                using var up = new SolidBrush(Up); using var down = new SolidBrush(Down);
                using var upPen = new Pen(Up); using var downPen = new Pen(Down);
                for (var i = 0; i < bars.Length; i++)
                {
                    var bar = bars[i]; var x = plot.Left + (i + .5f) * width; var green = bar.Close >= bar.Open;
                    e.Graphics.DrawLine(green ? upPen : downPen, x, Y(bar.High), x, Y(bar.Low));
                    var candle = Math.Max(1f, width * .56f);
                    e.Graphics.FillRectangle(green ? up : down, x - candle / 2, Math.Min(Y(bar.Open), Y(bar.Close)), candle, Math.Max(1f, Math.Abs(Y(bar.Open) - Y(bar.Close))));
                }
                // Labels are drawn from the highest level down. Each is pushed below the previous
                // one so they do not overlap, and a leader line joins each label to its level.
                var lastLabelBottom = plot.Top;
                foreach (var (label, value, color) in levels.OrderByDescending(x => x.Item2))
                {
                    using var pen = new Pen(color) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                    using var text = new SolidBrush(color);
                    var y = Y(value); var labelY = Math.Max(y - 8, lastLabelBottom);
                    e.Graphics.DrawLine(pen, plot.Left, y, plot.Right, y);
                    e.Graphics.DrawLine(pen, plot.Right, y, plot.Right + 8, labelY + 8);
                    e.Graphics.DrawString(label + "  " + Price(value), Font, text, plot.Right + 10, labelY);
                    lastLabelBottom = labelY + Font.Height;
                }
                if (hovered >= 0 && hovered < bars.Length)
                    using (var crosshair = new Pen(Color.FromArgb(130, Color.White)))
                        e.Graphics.DrawLine(crosshair, plot.Left + (hovered + .5f) * width, plot.Top, plot.Left + (hovered + .5f) * width, plot.Bottom);
                e.Graphics.DrawString(bars[0].Start.ToString("dd/MM HH:mm"), Font, brush, plot.Left, plot.Bottom + 8);
                e.Graphics.DrawString(bars[^1].End.ToString("dd/MM HH:mm"), Font, brush, Math.Max(plot.Left + 125, plot.Right - 110), plot.Bottom + 8);
            }
        }
    }
}
