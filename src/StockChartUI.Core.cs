/*
 * Builds the chart window and loads the price bars it shows. It also holds the indicator math and
 * a static breakout scan that the other parts of the class reuse. The constructor lays out a
 * toolbar, an indicator row, a quote line, a hidden status host, the drawing surface, a scrollbar
 * and a status line, and wires every control to Redraw, to a swing recalculation or to a reload.
 * LoadChartForSymbol either takes a supplied daily table or starts ReloadAsync, which fetches
 * through LoadBarsAsync, normalizes the rows and hands them to ShowBars. A one-minute timer
 * repeats that reload, guarded by the loading flag and a superseded check. The static dictionaries
 * and helper classes are shared by every chart instance in the process.
 */
using System.Data;
using System.Globalization;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms;

// The core of the advanced chart: fields, constructors, layout, loading and the liquidity breakout scan.
public partial class StockChartUI : Form
{
    /// <summary>
    /// These strings are the button captions, the keys of toolButtons and the Kind that CheckAlerts
    /// matches, so changing one changes all three.
    /// </summary>
    private const string PanTool = "تحديد وتحريك", LineTool = "خط اتجاه", LevelTool = "مستوى أفقي", FibTool = "فيبوناتشي", MeasureTool = "قياس", AlertTool = "تنبيه سعري", VwapTool = "بداية AVWAP";
    private const int PlotLeftPaddingSlots = 1, PlotRightPaddingSlots = 4;
    private static readonly Dictionary<string, List<Mark>> drawings = new();
    /// <summary>
    /// The anchors are keyed by symbol and are static, so they outlive a closed window.
    /// LoadChartForSymbol restores the anchor for the symbol it opens, and the clear button removes
    /// it.
    /// </summary>
    private static readonly Dictionary<string, DateTime> vwapAnchors = new();

    private readonly bool advancedMode;
    private readonly bool darkTheme = true;
    private readonly Color chartBackground = Color.FromArgb(19, 27, 38), paper = Color.FromArgb(28, 38, 52), ink = Color.FromArgb(214, 224, 236), grid = Color.FromArgb(48, 62, 80);
    private readonly Color blue = Color.FromArgb(35, 133, 248), up = Color.FromArgb(35, 186, 105), down = Color.FromArgb(235, 71, 81), amber = Color.FromArgb(231, 175, 35);
    private readonly Font chartFont = new("Tahoma", 8.5f), chartBold = new("Tahoma", 9f, FontStyle.Bold);

    /// <summary>
    /// rawChartBars holds the normalized bars as loaded, and bars is the list derived from them for
    /// display. The indicator arrays below are read with bars' indexes.
    /// </summary>
    private List<Bar> bars = new(), rawChartBars = new();
    private List<Mark> marks = new();
    private Mark? pending;
    private string currentSymbol = "", currentName = "", activeTool = PanTool;
    private DataTable? dailyData;
    /// <summary>
    /// A timeframeMinutes value of 1440 means daily; the other frames are 60, 30, 15 and 5. A
    /// hovered value of -1 means no candle is under the cursor.
    /// </summary>
    private int timeframeMinutes = 1440, count = 120, start, end, hovered = -1, panStart;
    private float spacing = 1, panOrigin;
    /// <summary>
    /// loading keeps two ReloadAsync calls from running at once. syncingScroll makes the scrollbar
    /// handler ignore value changes while it is set.
    /// </summary>
    private bool closed, panning, syncingScroll, loading;
    private double minPrice, maxPrice, swingMinPrice, swingMaxPrice;
    private RectangleF pricePlot, swingPricePlot;
    private readonly List<RectangleF> panes = new();
    private Point cursorPoint;
    private DateTime? vwapAnchor, focusDate;
    /// <summary>
    /// The arrays start empty, so every reader checks the index against the length before using a
    /// value.
    /// </summary>
    private double[] ema20 = new double[0], ema50 = new double[0], ema200 = new double[0], rsi = new double[0], bbTop = new double[0], bbMid = new double[0], bbBottom = new double[0], obv = new double[0],
        macd = new double[0], signal = new double[0], histogram = new double[0], stochasticK = new double[0], stochasticD = new double[0], supertrend = new double[0], sar = new double[0], avwap = new double[0];
    private readonly List<SwingPoint> swingPoints = new();
    private readonly List<StructureLevel> structureLevels = new();
    private readonly List<StructureBreak> structureBreaks = new();

    private readonly Canvas surface = new() { Dock = DockStyle.Fill };
    private readonly HScrollBar scroll = new() { Dock = DockStyle.Fill };
    private readonly Label quote = new() { Name = "quote", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Font = new Font("Tahoma", 9.5f, FontStyle.Bold), Padding = new Padding(6, 0, 6, 0) };
    private readonly Label status = new() { Name = "status", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(6, 0, 6, 0) };
    private readonly ComboBox chartType, timeframeSelector, swingSensitivity, symbolBox;
    private readonly Dictionary<string, Button> toolButtons = new();
    /// <summary>
    /// 60000 ms, so the latest bars are refetched once a minute while the timer runs.
    /// </summary>
    private readonly System.Windows.Forms.Timer refreshTimer = new() { Interval = 60000 };
    private readonly ToolTip smartVwapTooltip = new() { AutoPopDelay = 20000 };
    private readonly Dictionary<SmartVwapPeriod, Label> smartTrendLabels = new();
    private CheckBox ema20Box = null!, ema50Box = null!, ema200Box = null!, bandsBox = null!, vwapBox = null!, superBox = null!, sarBox = null!, srBox = null!, rsiBox = null!, macdBox = null!, stochasticBox = null!, volumeBox = null!, obvBox = null!;
    private CheckBox swingBox = null!, swingPaneBox = null!, enlargeSwingBox = null!, structureBox = null!, followBox = null!, smartVwapBox = null!;
    private ComboBox smartVwapPeriodBox = null!, smartVwapColorBox = null!;
    private Panel smartVwapStatusHost = null!;
    private FlowLayoutPanel smartVwapPanel = null!;
    private TableLayoutPanel smartVwapRoot = null!;
    private SmartVwapResult? smartVwapChart;
    private Form? picksWindow;

    public StockChartUI() : this(false) { }

    public StockChartUI(bool useAdvancedEngine)
    {
        advancedMode = useAdvancedEngine;
        Text = advancedMode ? "الشارت المتقدم" : "الشارت";
        Size = new Size(1400, 860); MinimumSize = new Size(900, 600); StartPosition = FormStartPosition.CenterScreen;
        RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; BackColor = chartBackground; ForeColor = ink; Font = new Font("Tahoma", 9f, FontStyle.Bold); KeyPreview = true;
        chartType = NewCombo(new[] { "شموع", "خط", "أعمدة OHLC", "مساحة" }, 105);
        timeframeSelector = NewCombo(new[] { "يومي", "60 دقيقة", "30 دقيقة", "15 دقيقة", "5 دقائق" }, 95);
        swingSensitivity = NewCombo(new[] { "تأكيد شمعتين", "تأكيد شمعة", "تأكيد 3 شموع" }, 115);
        symbolBox = NewCombo(new string[0], 210); symbolBox.DropDownStyle = ComboBoxStyle.DropDown;

        var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = paper, Padding = new Padding(4, 3, 4, 0) };
        tools.Controls.Add(symbolBox); tools.Controls.Add(timeframeSelector); tools.Controls.Add(chartType);
        // A tool click drops any half-placed mark (pending) before switching, so a two-click
        // drawing never spans two tools.
        foreach (var tool in new[] { PanTool, LineTool, LevelTool, FibTool, MeasureTool, AlertTool, VwapTool })
        {
            var button = new Button { Text = tool, AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = paper };
            button.Click += (_, _) => { pending = null; SelectTool(tool); surface.Invalidate(); };
            toolButtons[tool] = button; tools.Controls.Add(button);
        }
        var clear = new Button { Text = "مسح الأدوات", AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = paper };
        // Clearing removes this chart's marks and the stored anchor for the symbol, then
        // recomputes the anchored VWAP so its line disappears too.
        clear.Click += (_, _) => { marks.Clear(); pending = null; vwapAnchor = null; vwapAnchors.Remove(currentSymbol); CalculateAnchoredVwap(); ShowStatus("تم مسح أدوات الرسم"); Redraw(); };
        var latest = new Button { Text = "آخر شمعة", AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = paper };
        latest.Click += (_, _) => { followBox.Checked = true; GoLatest(); };
        tools.Controls.Add(clear); tools.Controls.Add(latest);

        var indicators = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, BackColor = paper, Padding = new Padding(4, 0, 4, 0) };
        ema20Box = AddCheck(indicators, "EMA20", true); ema50Box = AddCheck(indicators, "EMA50", true); ema200Box = AddCheck(indicators, "EMA200", false);
        bandsBox = AddCheck(indicators, "Bollinger", false); vwapBox = AddCheck(indicators, "VWAP", false); superBox = AddCheck(indicators, "SuperTrend", false);
        sarBox = AddCheck(indicators, "SAR", false); srBox = AddCheck(indicators, "دعم/مقاومة 20", false); volumeBox = AddCheck(indicators, "الحجم", true);
        rsiBox = AddCheck(indicators, "RSI", true); macdBox = AddCheck(indicators, "MACD", false); stochasticBox = AddCheck(indicators, "Stochastic", false); obvBox = AddCheck(indicators, "OBV", false);
        swingBox = AddCheck(indicators, "القمم والقيعان", advancedMode); structureBox = AddCheck(indicators, "البنية", false);
        swingPaneBox = AddCheck(indicators, "لوحة مستكشف السوق", false); enlargeSwingBox = AddCheck(indicators, "تكبير اللوحة", false);
        // The swing and structure switches exist in both modes but are shown only in advanced
        // mode.
        foreach (var box in new[] { swingBox, structureBox, swingPaneBox, enlargeSwingBox }) box.Visible = advancedMode;
        swingSensitivity.Visible = advancedMode; indicators.Controls.Add(swingSensitivity);
        InitializeSmartVwapControls(indicators);
        followBox = new CheckBox { Text = "متابعة آخر شمعة", Checked = true, AutoSize = true, ForeColor = ink, Margin = new Padding(8, 6, 3, 0) };
        followBox.CheckedChanged += (_, _) => { if (followBox.Checked) GoLatest(); };
        indicators.Controls.Add(followBox);
        // The initial index is set before the handler is attached, so startup does not run
        // CalculateSwings. Index 1 is the one-candle setting in SetSwingConfirmation's mapping.
        swingSensitivity.SelectedIndex = 1;
        swingSensitivity.SelectedIndexChanged += (_, _) => { CalculateSwings(); Redraw(); };
        // Outside advanced mode these boxes are hidden, and toggling them does not recompute
        // swings.
        foreach (var box in new[] { swingBox, structureBox }) box.CheckedChanged += (_, _) => { if (advancedMode) { CalculateSwings(); Redraw(); } };
        chartType.SelectedIndex = 0; chartType.SelectedIndexChanged += (_, _) => Redraw();
        // Index 0 is the daily frame. It is set before ChangeTimeframeAsync is attached, so no
        // load starts here.
        timeframeSelector.SelectedIndex = 0;
        timeframeSelector.SelectedIndexChanged += async (_, _) => await ChangeTimeframeAsync();
        symbolBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OpenChosenSymbol(); } };
        // BeginInvoke queues the open to run after the selection-change event has returned, rather
        // than inside it.
        symbolBox.SelectionChangeCommitted += (_, _) => BeginInvoke(new Action(OpenChosenSymbol));
        // The list is filled on the first drop-down only; FillSymbolsAsync returns at once when
        // items already exist.
        symbolBox.DropDown += async (_, _) => await FillSymbolsAsync();

        smartVwapRoot = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, BackColor = chartBackground, RightToLeft = RightToLeft.No };
        // The heights match rows 0–6 as added below: toolbar 38, indicators 62, quote 30, a
        // zero-height row for the hidden status host, the surface in the one percent row that
        // takes the remaining space, scrollbar 18 and status 26.
        foreach (var height in new float[] { 38, 62, 30, 0, -1, 18, 26 })
            smartVwapRoot.RowStyles.Add(height < 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, height));
        smartVwapStatusHost = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = chartBackground };
        InitializeSmartVwapStatus(smartVwapStatusHost);
        quote.ForeColor = ink; quote.BackColor = chartBackground; status.ForeColor = Color.FromArgb(158, 182, 207); status.BackColor = paper;
        smartVwapRoot.Controls.Add(tools, 0, 0); smartVwapRoot.Controls.Add(indicators, 0, 1); smartVwapRoot.Controls.Add(quote, 0, 2);
        smartVwapRoot.Controls.Add(smartVwapStatusHost, 0, 3); smartVwapRoot.Controls.Add(surface, 0, 4); smartVwapRoot.Controls.Add(scroll, 0, 5); smartVwapRoot.Controls.Add(status, 0, 6);
        Controls.Add(smartVwapRoot);

        surface.Paint += (_, e) => PaintChart(e.Graphics);
        surface.MouseDown += MouseDownChart;
        surface.MouseMove += MouseMoveChart;
        surface.MouseUp += (_, _) => { if (panning) { panning = false; surface.Capture = false; } };
        surface.MouseLeave += (_, _) => { hovered = -1; UpdateQuote(); surface.Invalidate(); };
        // Wheel up passes 0.8 and wheel down 1.25, with the cursor's clamped fraction across the
        // plot as the anchor. For example, a plot from x=100 that is 800 wide, with the cursor at
        // x=300, gives 0.25. The width check avoids dividing by zero before the first paint has
        // set pricePlot.
        surface.MouseWheel += (_, e) => { if (pricePlot.Width > 0) Zoom(e.Delta > 0 ? .8 : 1.25, Math.Max(0, Math.Min(1, (e.X - pricePlot.Left) / pricePlot.Width))); };
        surface.MouseEnter += (_, _) => surface.Focus();
        // Moving the bar by hand sets start and turns off following the last candle. Changes made
        // while syncingScroll is set are ignored.
        scroll.ValueChanged += (_, _) => { if (syncingScroll) return; start = scroll.Value; followBox.Checked = false; Redraw(); };
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape && pending != null) { pending = null; ShowStatus("أُلغيت الأداة"); surface.Invalidate(); } };
        refreshTimer.Tick += async (_, _) => await RefreshLatestAsync();
        // closed tells ReloadAsync and RefreshLatestAsync to drop results that arrive after the
        // window has gone.
        FormClosed += (_, _) => { closed = true; refreshTimer.Stop(); picksWindow?.Close(); };
        Disposed += (_, _) => { closed = true; refreshTimer.Dispose(); };
        SelectTool(PanTool);
        ShowStatus("جاهز");
    }

    /// <summary>Loads the chart; a null table means the chart reads the stock's daily history itself.</summary>
    public void LoadChartForSymbol(string name, string symbol, DataTable? table)
    {
        // The symbol is trimmed, and a blank name falls back to the symbol.
        currentSymbol = (symbol ?? "").Trim(); currentName = string.IsNullOrWhiteSpace(name) ? currentSymbol : name.Trim();
        Text = (advancedMode ? "الشارت المتقدم | " : "الشارت | ") + currentName + " (" + currentSymbol + ")";
        symbolBox.Text = currentSymbol + " — " + currentName;
        // An anchor stored earlier for this symbol, possibly by another chart instance, is
        // restored. Otherwise the anchor is cleared.
        vwapAnchor = vwapAnchors.TryGetValue(currentSymbol, out var anchor) ? anchor : null;
        // Every load starts on the daily frame, whichever frame was shown before.
        if (timeframeSelector.SelectedIndex != 0) { timeframeSelector.SelectedIndex = 0; }
        timeframeMinutes = 1440;
        // A supplied table is kept as dailyData, so switching back to daily later needs no
        // request. The status line reports how many rows Normalize rejected.
        if (table != null) { dailyData = table; ShowBars(Normalize(table, out int skipped), skipped == 0 ? "" : "تم استبعاد " + skipped + " شمعة غير صالحة"); }
        else { dailyData = null; _ = ReloadAsync(); }
        refreshTimer.Start();
    }

    public void SetSwingConfirmation(int confirmation)
    {
        // A confirmation of 1 or less maps to index 1 and 3 or more maps to index 2. Exactly 2
        // maps to index 0, following the combo's item order.
        swingSensitivity.SelectedIndex = confirmation <= 1 ? 1 : confirmation >= 3 ? 2 : 0;
    }

    /// <summary>The view the liquidity monitor opens: breakout swing lows, EMA20, SuperTrend, Stochastic and volume.</summary>
    public void ConfigureLiquidityChart()
    {
        // Seen after the Stochastic note, unchecking and checking boxes fires their handlers, so
        // each change triggers a redraw.
        SetSwingConfirmation(1);
        foreach (var box in new[] { ema50Box, ema200Box, bandsBox, vwapBox, sarBox, rsiBox, macdBox, obvBox }) box.Checked = false;
        foreach (var box in new[] { ema20Box, superBox, stochasticBox, volumeBox, swingBox }) box.Checked = true;
        // count is changed from its default of 120 to 90.
        count = 90;
    }

    private void ShowBars(List<Bar> loaded, string note)
    {
        rawChartBars = loaded;
        ApplySmartFrame();
        // An empty load still goes through ApplySmartFrame, and the note is appended after a
        // separator only when it is non-empty.
        if (loaded.Count == 0) ShowStatus("لا توجد بيانات للعرض" + (note.Length > 0 ? " | " + note : ""));
        else ShowStatus(loaded.Count + " شمعة حتى " + CandleDate(loaded[loaded.Count - 1].Date) + (note.Length > 0 ? " | " + note : ""));
    }

    private async Task ReloadAsync()
    {
        // A call made while a load runs returns at once. The finally block of the running load
        // starts a new one if the request changed meanwhile.
        if (loading || currentSymbol.Length == 0) return;
        loading = true; ShowStatus("جارٍ تحميل بيانات " + currentSymbol + " …");
        // The symbol and frame are copied before the await so Superseded can tell whether the user
        // switched either one while the request was in flight.
        string symbol = currentSymbol; int minutes = timeframeMinutes;
        bool Superseded() => symbol != currentSymbol || minutes != timeframeMinutes;
        try
        {
            var result = await LoadBarsAsync(symbol, minutes);
            if (closed || Superseded()) return;
            // Only a daily result is cached as dailyData; intraday results never replace it.
            if (timeframeMinutes == 1440) dailyData = result.Data;
            int previous = rawChartBars.Count;
            var loaded = Normalize(result.Data, out int skipped);
            // A refresh of the same series, with an unchanged first date and following turned off,
            // swaps in the new bars and recomputes without calling ShowBars. A first load, a
            // changed series or following turned on goes through ShowBars instead.
            if (previous > 0 && loaded.Count > 0 && rawChartBars.Count > 0 && loaded[0].Date == rawChartBars[0].Date && !followBox.Checked)
            { rawChartBars = loaded; bars = SmartDisplayBars(); Recalculate(); Redraw(); }
            else ShowBars(loaded, result.Note + (skipped == 0 ? "" : " | تم استبعاد " + skipped + " شمعة غير صالحة"));
            // Alerts are evaluated after each successful load, against the bars just computed.
            CheckAlerts();
        }
        catch (Exception ex) { if (!closed && !Superseded()) ShowStatus("تعذر تحميل البيانات: " + ex.Message); }
        finally
        {
            loading = false;
            // If the symbol or frame changed during this load, another load starts for the new
            // state. This also covers requests rejected earlier by the loading guard.
            if (!closed && currentSymbol.Length > 0 && Superseded()) _ = ReloadAsync();
        }
    }

    /// <summary>Daily history from api/chart/history; intraday candles from the 15- or 5-minute routes, grouped into the chosen frame.</summary>
    private static async Task<Loaded> LoadBarsAsync(string symbol, int minutes)
    {
        if (minutes == 1440)
            return new Loaded { Data = await MarketDataApi.ReadTableAsync("api/chart/history?symbol=" + Uri.EscapeDataString(symbol)), Note = "" };
        // The 60-, 30- and 15-minute frames are built from 15-minute candles, and the 5-minute
        // frame is built from 5-minute candles.
        int source = minutes == 5 ? 5 : 15;
        // The intraday table holds candles for many symbols, so rows are filtered by trimmed
        // Symbol below.
        using var candles = await MarketDataApi.ReadTableAsync(source == 5 ? "api/chart/msb-intraday-5m" : "api/chart/swing-intraday");
        var table = new DataTable();
        table.Columns.Add("Date", typeof(DateTime));
        foreach (var c in new[] { "Open", "High", "Low", "Close", "Volume" }) table.Columns.Add(c, typeof(double));
        // Each candle goes to the bucket that starts at floor(minutes since midnight / frame) ×
        // frame. For example, 10:45 (645 minutes) falls in 10:00 for 60-minute bars and in 10:30
        // for 30-minute bars. Sorting before grouping keeps each group in time order.
        var rows = candles.AsEnumerable().Where(r => Convert.ToString(r["Symbol"])?.Trim() == symbol && !r.IsNull("CandleStart"))
            .Select(r => (At: Convert.ToDateTime(r["CandleStart"]), Row: r)).OrderBy(x => x.At)
            .GroupBy(x => x.At.Date.AddMinutes(Math.Floor(x.At.TimeOfDay.TotalMinutes / minutes) * minutes));
        foreach (var g in rows)
            table.Rows.Add(g.Key, Number(g.First().Row["Open"]), g.Max(x => Number(x.Row["High"])), g.Min(x => Number(x.Row["Low"])), Number(g.Last().Row["Close"]), g.Sum(x => Number(x.Row["Volume"])));
        return new Loaded { Data = table, Note = "شموع " + minutes + " دقيقة" };
    }

    private async Task ChangeTimeframeAsync()
    {
        // This array follows the timeframeSelector item order. Math.Max maps a -1 selection to
        // daily.
        int[] minutes = { 1440, 60, 30, 15, 5 };
        int next = minutes[Math.Max(0, timeframeSelector.SelectedIndex)];
        if (next == timeframeMinutes || currentSymbol.Length == 0) return;
        timeframeMinutes = next;
        // Returning to daily reuses the cached table without a request.
        if (next == 1440 && dailyData != null) { ShowBars(Normalize(dailyData, out _), ""); return; }
        // Emptying rawChartBars makes ReloadAsync's previous count 0, so the new frame always goes
        // through ShowBars.
        rawChartBars = new List<Bar>(); await ReloadAsync();
    }

    private async Task RefreshLatestAsync()
    {
        // Hidden daily charts with cached data skip the timer refresh. Intraday charts refresh
        // even when hidden.
        if (closed || loading || currentSymbol.Length == 0 || (dailyData != null && timeframeMinutes == 1440 && !Visible)) return;
        await ReloadAsync();
    }

    /// <summary>An alert fires when the last close crossed its level since the previous reading.</summary>
    private void CheckAlerts()
    {
        // A crossing needs two closes.
        if (bars.Count < 2) return;
        double last = bars[bars.Count - 1].Close, previous = bars[bars.Count - 2].Close;
        foreach (var m in marks.Where(m => m.Kind == AlertTool && !m.Fired))
            if ((previous < m.P && last >= m.P) || (previous > m.P && last <= m.P))
            {
                m.Fired = true; System.Media.SystemSounds.Exclamation.Play();
                ShowStatus("تحقق التنبيه عند " + F(m.P) + " | آخر سعر " + F(last));
            }
        surface.Invalidate();
    }

    private async Task FillSymbolsAsync()
    {
        // A failed load leaves the list empty, so the next drop-down tries again.
        if (symbolBox.Items.Count > 0) return;
        try
        {
            using var table = await MarketDataApi.ReadTableAsync("api/chart/swing-live");
            foreach (DataRow r in table.Rows)
                symbolBox.Items.Add(new SymbolChoice { Symbol = Convert.ToString(r["ID"])!.Trim(), Name = Convert.ToString(r["NAME"]) ?? "" });
        }
        catch (Exception ex) { ShowStatus("تعذر تحميل قائمة الأسهم: " + ex.Message); }
    }

    private void OpenChosenSymbol()
    {
        if (symbolBox.SelectedItem is SymbolChoice choice) { LoadChartForSymbol(choice.Name, choice.Symbol, null); return; }
        // The box shows "symbol — name", so the text before the dash is taken. The value typed is
        // then matched against both symbol and name.
        string typed = symbolBox.Text.Split('—')[0].Trim();
        var match = symbolBox.Items.OfType<SymbolChoice>().FirstOrDefault(c => c.Symbol == typed || c.Name == typed);
        // Typing the symbol that is already open does nothing.
        if (typed.Length > 0 && typed != currentSymbol) LoadChartForSymbol(match?.Name ?? typed, match?.Symbol ?? typed, null);
    }

    private bool SmartActive => smartVwapBox != null && smartVwapBox.Checked;
    /// <summary>
    /// When smart VWAP is on, the suffix carries the selected period's numeric value.
    /// </summary>
    private string SmartDrawingSuffix() => SmartActive ? ":smart" + (int)SelectedSmartPeriod : "";

    private void SelectTool(string tool)
    {
        activeTool = tool;
        foreach (var pair in toolButtons) pair.Value.BackColor = pair.Key == tool ? Color.FromArgb(22, 107, 101) : paper;
        surface.Cursor = tool == PanTool ? Cursors.Hand : Cursors.Cross;
        // Level, alert and VWAP anchor tools take one click; the others take two.
        if (tool != PanTool) ShowStatus("الأداة: " + tool + (tool == LevelTool || tool == AlertTool || tool == VwapTool ? " — انقر على الشارت" : " — انقر نقطتين على الشارت"));
    }

    private void ShowStatus(string text)
    {
        if (IsDisposed) return;
        // Calls from other threads are re-posted to the UI thread.
        if (InvokeRequired) { BeginInvoke(new Action(() => ShowStatus(text))); return; }
        status.Text = text;
    }

    /// <summary>The quote line: the hovered (or last) candle and the readings of the indicators shown.</summary>
    private void UpdateQuote()
    {
        if (bars.Count == 0) { quote.Text = currentName.Length == 0 ? "" : currentName + " (" + currentSymbol + ") | لا توجد بيانات"; return; }
        // The quote shows the hovered candle, or the last candle when none is hovered or the index
        // is out of range.
        int i = hovered >= 0 && hovered < bars.Count ? hovered : bars.Count - 1;
        // The change is measured against the previous close; 10 to 10.5 gives 5. The first bar has
        // no previous close and shows NaN.
        var b = bars[i]; double change = i > 0 ? (b.Close / bars[i - 1].Close - 1) * 100 : double.NaN;
        var parts = new List<string> { currentName + " (" + currentSymbol + ")", CandleDate(b.Date), "الإغلاق " + F(b.Close), "التغير " + F(change) + "%", "الحجم " + Compact(b.Volume) };
        // The length check keeps a reading off the line when its array is shorter than bars or
        // still empty.
        void Add(CheckBox box, string label, double[] values) { if (box.Checked && i < values.Length) parts.Add(label + " " + F(values[i])); }
        Add(ema20Box, "EMA20", ema20); Add(ema50Box, "EMA50", ema50); Add(ema200Box, "EMA200", ema200); Add(bandsBox, "Bollinger", bbMid); Add(vwapBox, "VWAP", avwap);
        Add(superBox, "SuperTrend", supertrend); Add(sarBox, "SAR", sar); Add(rsiBox, "RSI", rsi); Add(macdBox, "MACD", macd); Add(stochasticBox, "%K", stochasticK); Add(stochasticBox, "%D", stochasticD);
        if (obvBox.Checked && i < obv.Length) parts.Add("OBV " + Compact(obv[i]));
        quote.Text = string.Join("  |  ", parts);
    }

    /// <summary>
    /// Daily bars show the date only, and intraday bars add the time.
    /// </summary>
    private string CandleDate(DateTime date) => timeframeMinutes == 1440 ? date.ToString("yyyy-MM-dd") : date.ToString("yyyy-MM-dd HH:mm");

    private CheckBox AddCheck(FlowLayoutPanel parent, string text, bool isChecked)
    {
        var box = new CheckBox { Text = text, Checked = isChecked, AutoSize = true, ForeColor = ink, Margin = new Padding(6, 6, 3, 0) };
        // Every indicator box redraws on change, in addition to any handler attached later.
        box.CheckedChanged += (_, _) => Redraw();
        parent.Controls.Add(box);
        return box;
    }

    private ComboBox NewCombo(string[] items, int width)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = width, BackColor = paper, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(4, 4, 4, 0) };
        box.Items.AddRange(items);
        return box;
    }

    private void CalculateStochastic() => Stochastic(bars, out stochasticK, out stochasticD);

    /// <summary>Stochastic (14,3,3): %K is the 3-bar mean of the raw 14-bar reading, %D the 3-bar mean of %K.</summary>
    private static void Stochastic(List<Bar> source, out double[] k, out double[] d)
    {
        // Raw needs 14 bars, so it starts at index 13. %K averages three raws from index 15, and
        // %D averages three %K values from index 17; earlier entries keep what Empty returns. A
        // flat range gives 50. High 12, low 10 and close 11.5 give 75.
        int n = source.Count; var raw = Empty(n); k = Empty(n); d = Empty(n);
        for (int i = 13; i < n; i++)
        {
            double high = double.MinValue, low = double.MaxValue;
            for (int j = i - 13; j <= i; j++) { high = Math.Max(high, source[j].High); low = Math.Min(low, source[j].Low); }
            raw[i] = high == low ? 50 : (source[i].Close - low) / (high - low) * 100;
        }
        for (int i = 15; i < n; i++) k[i] = (raw[i] + raw[i - 1] + raw[i - 2]) / 3;
        for (int i = 17; i < n; i++) d[i] = (k[i] + k[i - 1] + k[i - 2]) / 3;
    }

    /// <summary>The chart's SuperTrend (ATR 10, factor 3) and whether each bar stands in its rising phase.</summary>
    private static double[] SuperTrendOf(List<Bar> source, out bool[] rising)
    {
        // The first nine bars are skipped, leaving rising false. At index 9, ATR is the plain mean
        // of the first ten true ranges; after that it is smoothed as (atr×9 + tr)/10.
        int n = source.Count; var line = Empty(n); rising = new bool[n]; double atr = 0, upper = 0, lower = 0; bool trend = false;
        for (int i = 0; i < n; i++)
        {
            var b = source[i]; double tr = b.High - b.Low; if (i > 0) tr = Math.Max(tr, Math.Max(Math.Abs(b.High - source[i - 1].Close), Math.Abs(b.Low - source[i - 1].Close)));
            if (i < 10) atr += tr; if (i < 9) continue; if (i == 9) atr /= 10; else atr = (atr * 9 + tr) / 10;
            // For high 11, low 9 and ATR 1, the mid is 10 and the bands are 13 and 7.
            double basic = (b.High + b.Low) / 2, top = basic + 3 * atr, bottom = basic - 3 * atr;
            // The upper band only moves down unless the previous close broke above it, and the
            // lower band only moves up unless the previous close broke below it. The trend turns
            // down when a close falls below the lower band and turns up when a close rises above
            // the upper band.
            if (i == 9) { upper = top; lower = bottom; trend = b.Close >= basic; } else { upper = top < upper || source[i - 1].Close > upper ? top : upper; lower = bottom > lower || source[i - 1].Close < lower ? bottom : lower; if (trend && b.Close < lower) trend = false; else if (!trend && b.Close > upper) trend = true; }
            // In a rising phase the line follows the lower band, and in a falling phase it follows
            // the upper band.
            line[i] = trend ? lower : upper; rising[i] = trend;
        }
        return line;
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    private static double Number(object? value)
    {
        if (value == null || value == DBNull.Value) return double.NaN;
        // Strings are parsed with the invariant culture and allow thousands separators, so
        // "1,234.5" reads as 1234.5. Only format and cast failures become NaN; null and DBNull are
        // already NaN above.
        try { return value is string text ? double.Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture) : Convert.ToDouble(value, CultureInfo.InvariantCulture); }
        catch (FormatException) { return double.NaN; }
        catch (InvalidCastException) { return double.NaN; }
    }

    private static void TryInvoke(Control control, Action action)
    {
        if (control.IsDisposed || control.Disposing) return;
        // An InvalidOperationException from BeginInvoke is swallowed, so the action is dropped.
        if (control.InvokeRequired) { try { control.BeginInvoke(action); } catch (InvalidOperationException) { } }
        else action();
    }

    /// <summary>
    /// Text longer than 140 characters is cut to 140 and ends with an ellipsis.
    /// </summary>
    private static string ShortArchiveText(string text) => text.Length <= 140 ? text : text.Substring(0, 140) + "…";

    /// <summary>
    /// The liquidity-backed breakout scan over every stock: a confirmed swing low (one-bar confirmation) whose
    /// trigger (the highest high from the low to its confirmation) the price now clears, with positive daily flow,
    /// a rising EMA20, a rising SuperTrend and %K above %D. Columns in the order LiquidityMonitorForm saves them;
    /// ExtendedProperties["Quotes"] holds {last, flow, session} of the stocks that do not match.
    /// </summary>
    public static DataTable ScanLiquidityBreakouts(System.Threading.CancellationToken token, bool allowUnconfirmed)
    {
        var output = new DataTable("LiquidityBreakouts");
        output.Columns.Add("Symbol", typeof(string)); output.Columns.Add("Name", typeof(string)); output.Columns.Add("EntryStatus", typeof(string)); output.Columns.Add("Trend", typeof(string));
        foreach (var c in new[] { "Last", "Flow", "EntryLevel", "Ema20", "Supertrend", "K", "D", "Distance" }) output.Columns.Add(c, typeof(double));
        foreach (var c in new[] { "SessionDate", "BreakDate", "SuperDate", "EmaDate" }) output.Columns.Add(c, typeof(DateTime));
        // The dictionary starts with every symbol that has bars. Symbols that end up matching are
        // removed, so it holds only the ones that do not match.
        var quotes = new Dictionary<string, object[]>();
        output.ExtendedProperties["Quotes"] = quotes;
        // Both requests are waited on synchronously, so the calling thread blocks until they
        // finish or the token cancels them.
        using var live = MarketDataApi.ReadTableAsync("api/scanners/smart-vwap/live", token).GetAwaiter().GetResult();
        using var history = MarketDataApi.ReadTableAsync("api/chart/swing-history", token).GetAwaiter().GetResult();
        var lookup = history.AsEnumerable().ToLookup(r => Convert.ToString(r["ID"])!.Trim());
        // today is the UTC date shifted by three hours. It separates closed sessions from the
        // current one. done drops repeated live rows for a symbol.
        DateTime today = DateTime.UtcNow.AddHours(3).Date; var done = new HashSet<string>();
        foreach (DataRow row in live.Rows)
        {
            token.ThrowIfCancellationRequested();
            string symbol = Convert.ToString(row["ID"])!.Trim();
            // The symbol "9999" and any repeated rows are skipped.
            if (symbol == "9999" || !done.Add(symbol)) continue;
            // Clone copies only the columns, so data holds just this symbol's history rows
            // imported next.
            using var data = history.Clone();
            foreach (var old in lookup[symbol]) data.ImportRow(old);
            DateTime session = Convert.ToDateTime(row["Date"]).Date;
            // History rows on the live session's date are removed so the live candle is the only
            // row for that day.
            foreach (var same in data.AsEnumerable().Where(r => Convert.ToDateTime(r["Date"]).Date == session).ToList()) data.Rows.Remove(same);
            var added = data.NewRow(); added["ID"] = symbol; added["Date"] = session;
            foreach (var c in new[] { "Open", "High", "Low", "Close", "Volume" }) added[c] = row[c];
            data.Rows.Add(added);
            var b = Normalize(data, out _);
            double flow = Number(row["expert"]);
            if (b.Count == 0) continue;
            int n = b.Count; var last = b[n - 1];
            quotes[symbol] = new object[] { last.Close, flow, last.Date };
            // A stock needs at least 21 bars and strictly positive flow; a NaN flow fails the
            // check.
            if (n < 21 || !(flow > 0)) continue;
            // The scan takes the most recently confirmed swing low found with one-bar
            // confirmation, ignoring early ones.
            var low = FindSwings(b, 1, false).Where(p => p.IsLow && !p.IsEarly).OrderByDescending(p => p.Confirmation).FirstOrDefault();
            // The low is rejected if any later bar, after its confirmation, traded under it.
            if (low == null || b.Skip(low.Confirmation + 1).Any(x => x.Low < b[low.Pivot].Low)) continue;
            // The trigger is the highest high from the pivot through the confirmation bar, both
            // inclusive. Highs of 10.2 and 10.5 give 10.5, so a close of 10.6 passes.
            double trigger = b.Skip(low.Pivot).Take(low.Confirmation - low.Pivot + 1).Max(x => x.High);
            if (last.Close <= trigger) continue;
            var ema = Ema(b.Select(x => x.Close).ToArray(), 20);
            var st = SuperTrendOf(b, out var rising);
            Stochastic(b, out var k, out var d);
            // The negated comparisons also reject NaN readings. EMA20 must be above its previous
            // value, and that previous value must be finite.
            if (!rising[n - 1] || !(k[n - 1] > d[n - 1]) || !(last.Close > ema[n - 1]) || !(last.Close > st[n - 1]) || !Finite(ema[n - 2]) || ema[n - 1] <= ema[n - 2]) continue;
            int emaCross = -1, superCross = -1;
            // Each cross index is reset to -1 on any close at or below the line and set on a close
            // that moves from at-or-below to above. It ends as the first bar of the current run
            // above the line. A run that began before the line had values leaves -1, and the stock
            // is skipped.
            for (int i = 1; i < n; i++)
            {
                if (Finite(st[i]) && b[i].Close <= st[i]) superCross = -1;
                else if (Finite(st[i - 1]) && b[i - 1].Close <= st[i - 1] && b[i].Close > st[i]) superCross = i;
                if (Finite(ema[i]) && b[i].Close <= ema[i]) emaCross = -1;
                else if (Finite(ema[i - 1]) && b[i - 1].Close <= ema[i - 1] && b[i].Close > ema[i]) emaCross = i;
            }
            if (emaCross < 0 || superCross < 0) continue;
            // confirmed: the last closed session (before today) closed above the trigger; BreakDate starts that run of closes
            int closedLast = b.FindLastIndex(x => x.Date.Date < today), breakAt = -1;
            for (int i = closedLast; i > low.Confirmation && b[i].Close > trigger; i--) breakAt = i;
            bool confirmed = breakAt >= 0;
            if (!confirmed && !allowUnconfirmed) continue;
            quotes.Remove(symbol);
            // Values follow the column order set above. BreakDate is DBNull for an unconfirmed
            // break. Distance is the percent above the trigger; 10.6 over 10.5 is about 0.95.
            output.Rows.Add(symbol, Convert.ToString(row["NAME"]), confirmed ? "اختراق مؤكد بالإغلاق" : "اختراق لحظي — غير مؤكد بالإغلاق", "صاعد",
                last.Close, flow, trigger, ema[n - 1], st[n - 1], k[n - 1], d[n - 1], (last.Close / trigger - 1) * 100,
                last.Date, confirmed ? b[breakAt].Date : DBNull.Value, b[superCross].Date, b[emaCross].Date);
        }
        return output;
    }

    /// <summary>Loads the SMART VWAP picks table (the archived daily history patched with today's live candle).</summary>
    private static class SmartOfflineArchive
    {
        internal sealed class ArchiveResult
        {
            public DataTable Data = new();
            public string LastError = "";
            public int CachedSymbols, DownloadedSymbols, EmptySymbols, MissingSymbols, InvalidDailySets, UpdatedSymbols;
            public double Minutes;
            public ArchiveSnapshot? Snapshot;
        }
        internal sealed class ArchiveSnapshot { public string Status = ""; }

        public static async Task<ArchiveResult> LoadAsyncWithPatchEstimate(IReadOnlyList<string> symbols, Action<int, int> progress, System.Threading.CancellationToken token, SmartHistoryCacheV2 cache)
        {
            // fresh is true when the scan changed the cache's load time, meaning the cache was
            // reloaded rather than reused.
            var started = DateTime.UtcNow; var previousLoad = cache.LoadedAtUtc;
            var known = symbols.ToList();
            progress(0, known.Count);
            var result = new ArchiveResult();
            // Only InvalidOperationException is turned into LastError; other exceptions propagate
            // to the caller.
            try { result.Data = await ScanSmartVwapPicksV2Async(token, cache); }
            catch (InvalidOperationException ex) { result.LastError = ex.Message; return result; }
            bool fresh = cache.LoadedAtUtc != previousLoad;
            var rows = result.Data.AsEnumerable().ToList();
            // The seen list holds the symbol values of the result rows, which are compared with
            // the requested symbols below.
            var seen = rows.Select(r => Convert.ToString(r["الرمز"])!).ToList();
            // All rows count as downloaded or all as cached, depending on fresh; there is no
            // per-symbol split.
            result.DownloadedSymbols = fresh ? rows.Count : 0;
            result.CachedSymbols = fresh ? 0 : rows.Count;
            result.EmptySymbols = rows.Count(r => r.IsNull("السعر"));
            // Invalid daily sets are counted by substring matches in the detail text of each row.
            result.InvalidDailySets = rows.Count(r => Convert.ToString(r["التفصيل"]) is string s && (s.Contains("غير صالحة") || s.Contains("مكرر") || s.Contains("تعارض")));
            result.UpdatedSymbols = rows.Count(r => Convert.ToString(r["نوع القراءة"]) == "لحظي قيد التكوين");
            // Missing counts requested symbols that no result row covers.
            result.MissingSymbols = known.Count(s => !seen.Contains(s));
            result.Minutes = (DateTime.UtcNow - started).TotalMinutes;
            result.Snapshot = new ArchiveSnapshot { Status = fresh ? "FRESH" : "CACHED" };
            // Remember replaces all stored names with this run's. ToDictionary throws if two rows
            // share a symbol.
            SmartVwapWorker.Remember(rows.ToDictionary(r => Convert.ToString(r["الرمز"])!, r => Convert.ToString(r["الشركة"]) ?? ""));
            // Progress is reported as complete, using the row count for both values.
            progress(rows.Count, rows.Count);
            return result;
        }
    }

    /// <summary>The stocks the SMART VWAP picks covered last time, with their names.</summary>
    private static class SmartVwapWorker
    {
        private static readonly Dictionary<string, string> names = new();
        /// <summary>
        /// A copy is made under the lock, so callers iterate a snapshot.
        /// </summary>
        public static IReadOnlyList<string> Symbols { get { lock (names) return names.Keys.ToList(); } }
        /// <summary>
        /// An unknown symbol is returned as its own name.
        /// </summary>
        public static string NameOf(string symbol) { lock (names) return names.TryGetValue(symbol, out var name) ? name : symbol; }
        public static void Remember(Dictionary<string, string> latest) { lock (names) { names.Clear(); foreach (var pair in latest) names[pair.Key] = pair.Value; } }
    }

    private static class TradeDashboardView
    {
        public static void OpenSymbolChart(string symbol)
        {
            // Each call opens a new advanced chart that loads the stock's daily history itself.
            var chart = new StockChartUI(true);
            chart.LoadChartForSymbol(SmartVwapWorker.NameOf(symbol), symbol, null);
            chart.Show();
        }
    }
}
