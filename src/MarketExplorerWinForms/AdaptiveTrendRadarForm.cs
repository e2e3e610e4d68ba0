/*
 * Scans market candle data, runs each stock through AdaptiveTrendEngine.Analyze with settings read
 * from the toolbar, and lists the results in a grid above a custom-drawn candle chart. UpdateAsync
 * drives the work on startup, on a five-second timer, on Refresh and on any setting change. It
 * loads either intraday 15-minute rows (grouped into 30- or 60-minute bars by Scan) or per-symbol
 * daily history, which is cached until an expiry time. It then fetches live quotes and calls
 * Render. Render filters, sorts and rebuilds the grid, and ShowStock sends the selected stock to
 * PriceChart and the two text panels. The loading and pendingScan flags keep overlapping updates
 * in order.
 */
using System.Data;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Collections.Concurrent;
namespace MarketExplorerWinForms;
/// <summary>
/// A right-to-left, maximized form. The constructor wires every control, and the Shown event starts
/// the timer and the first forced scan.
/// </summary>
public sealed class AdaptiveTrendRadarForm : Form
{
    public const string Caption = "رادار الاتجاه التكيفي";
    private static readonly Color Background = Color.FromArgb(20, 27, 38),Surface = Color.FromArgb(31, 41, 56);
    /// <summary>
    /// Trade and signal indexes inside Data refer to positions in Data.Bars, and the chart and grid
    /// index into that array with them.
    /// </summary>
    private sealed record Stock(string Symbol, string Name, AdaptiveTrendEngine.Result Data);
    /// <summary>
    /// Raw daily bars are kept between scans, so a settings change can re-analyze them without
    /// downloading them again.
    /// </summary>
    private sealed record DailyStock(string Symbol, string Name, AdaptiveTrendEngine.Bar[] Bars);
    /// <summary>
    /// Draws the candles in a plot area that starts 12 px from the left and leaves about 78 to 90
    /// px on the right for price labels. The window shows the last `zoom` bars, moved back from the
    /// end by `offset`.
    /// </summary>
    private sealed class PriceChart : Control
    {
        /// <summary>
        /// first and count hold the window computed by the last paint, and OnMouseMove reuses them.
        /// hover remembers the bar under the mouse so the tooltip is not shown again for the same
        /// bar.
        /// </summary>
        private Stock? stock; private int zoom = 65, offset, hover = -1, first, count, minutes; private readonly ToolTip tooltip = new();
        internal PriceChart() { DoubleBuffered = true; TabStop = true; BackColor = Background; ForeColor = Color.WhiteSmoke; }
        internal void SelectStock(Stock? selection, int frameMinutes)
        {
            // A refresh of the same symbol and frame keeps the user's zoom; a new symbol or frame
            // resets it.
            if (stock?.Symbol != selection?.Symbol || minutes != frameMinutes) { zoom = 65; offset = 0; }
            // The arrays are compared by reference, so every new scan counts as changed. Setting
            // count to 0 makes OnMouseMove ignore the stale window until the next paint sets it
            // again.
            if (stock?.Data.Bars != selection?.Data.Bars) { count = 0; hover = -1; tooltip.Hide(this); }
            stock = selection;minutes = frameMinutes;Invalidate();
        }
        internal void ZoomToSignal()
        {
            var signal = stock?.Data.Last; if (signal is null) return;
            // Centres the signal bar in a 42-bar window. With 200 bars and the signal at index
            // 150, offset = 199 - 150 - 21 = 28 and first = 200 - 42 - 28 = 130, so the signal
            // sits at position 20. A signal near the end gives offset 0.
            zoom = 42; offset = Math.Max(0, stock!.Data.Bars.Length - 1 - signal.Index - zoom / 2); Invalidate();
        }
        /// <summary>
        /// Takes focus so the mouse wheel reaches the chart, but not while the user is typing in
        /// the search box or a number box.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); if (FindForm()?.ActiveControl is not TextBox and not NumericUpDown) Focus(); }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Wheel up shows 8 fewer bars and wheel down 8 more, kept between 12 and 240. The
            // right end (offset) does not move.
            base.OnMouseWheel(e);if (stock is null) return;zoom = Math.Clamp(zoom + (e.Delta > 0 ? -8 : 8), 12, 240);Invalidate();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The Width <= 90 guard keeps the divisor below positive, and the X checks limit the
            // mapping to the plot area.
            base.OnMouseMove(e); if (stock is null || count == 0 || e.X < 12 || e.X >= Width - 78 || Width <= 90) return;
            // Uses the same Width - 90 plot width as OnPaint. With Width 1000, count 65 and X 500:
            // 488 * 65 / 910 = 34, so the bar is first + 34.
            var candidate = first + Math.Clamp((e.X - 12) * count / (Width - 90), 0, count - 1); if (candidate == hover) return;
            hover = candidate; var bar = stock.Data.Bars[candidate];
            // Adds one line for each trade that entered or exited on the hovered bar.
            var events = stock.Data.Trades.Where(t => t.Index == candidate || t.ExitIndex == candidate)
                .Select(t => t.Index == candidate ? $"{(t.Side == 1 ? "BUY" : "SELL")}  {t.Entry:F2} | النقاط {t.Score:F0} | {AdaptiveTrendEngine.GradeName(t.Grade)}" : $"{ExitLabel(t)} | {t.R:+0.00;-0.00;0.00}R");
            var message = string.Join("\n", events.Prepend($"{FormatTime(bar.Start, minutes)}\nافتتاح {bar.Open:F2}   أعلى {bar.High:F2}\nأدنى {bar.Low:F2}   إغلاق {bar.Close:F2}"));
            tooltip.Show(message, this, e.X + 12, e.Y + 15, 2500);
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = -1; tooltip.Hide(this); }
        protected override void Dispose(bool disposing) { if (disposing) tooltip.Dispose(); base.Dispose(disposing); }
        protected override void OnPaint(PaintEventArgs e)
        {
            // When the control is too small nothing is drawn, and first and count keep their
            // earlier values.
            base.OnPaint(e); if (stock is null || Width < 160 || Height < 95) return;
            // With 300 bars, zoom 65 and offset 0: count = 65 and first = 235.
            var data = stock.Data; count = Math.Min(zoom, data.Bars.Length); first = Math.Max(0, data.Bars.Length - count - offset);
            var visible = data.Bars.Skip(first).Take(count).ToArray();
            // The vertical scale covers the visible highs and lows and any finite band values.
            // This assumes Bands is indexed like Bars.
            var values = visible.SelectMany(b => new[] { b.Low, b.High }).Concat(data.Bands.Skip(first).Take(count).Where(double.IsFinite)).ToList();
            // Signal levels are drawn while the trade is still open, even if its entry bar is off
            // screen, or when the entry bar is visible.
            var signal = data.Last; var drawSignal = signal is not null && (signal.Exit is null || signal.Index >= first && signal.Index < first + count);
            if (drawSignal) values.AddRange([signal!.Entry, signal.Stop, signal.Target(1), signal.Target(2), signal.Target(3)]);
            // Adds 6 % padding, at least 0.01, so a flat range of max == min still gets a nonzero
            // span of 0.02.
            double min = values.Min(), max = values.Max(), pad = Math.Max(.01, (max - min) * .06); min -= pad; max += pad;
            // markerRoom keeps space above and below the candles for trade markers, and it shrinks
            // on short controls.
            float step = (Width - 90F) / count; float markerRoom = Height >= 175 ? 48 : 24;
            float X(int i) => 12 + (i + .5F) * step;
            // The highest price maps to the top. Math.Max(1, …) keeps the scale positive when the
            // control is barely taller than its margins.
            float Y(double p) => 20 + markerRoom + (float)((max - p) / (max - min) * Math.Max(1, Height - 40 - 2 * markerRoom));
            using var text = new SolidBrush(ForeColor);
            using var up = new Pen(Color.MediumAquamarine); using var down = new Pen(Color.Salmon); using var band = new Pen(Color.Goldenrod);
            using var grid = new Pen(Color.FromArgb(55, 68, 85));
            e.Graphics.DrawString(stock.Symbol + "  " + stock.Name + "   |   نطاق الاتجاه التكيفي", Font, text, 12, 4);
            for (int i = 0; i <= 4; i++)
            {
                // Five grid lines at 0, 25, 50, 75 and 100 % of the padded range.
                var price = min + (max - min) * i / 4;e.Graphics.DrawLine(grid, 12, Y(price), Width - 75, Y(price));
                // Price labels are left out when the signal labels need the right-hand column.
                if (!drawSignal) e.Graphics.DrawString(price.ToString("F2"), Font, text, Width - 72, Y(price) - 7);
            }
            for (int i = 0; i < visible.Length; i++)
            {
                var b = visible[i]; var pen = b.Close >= b.Open ? up : down;
                e.Graphics.DrawLine(pen, X(i), Y(b.High), X(i), Y(b.Low));
                float body = Math.Max(1, step * .62F);
                // The body is at least 1 px tall, so doji candles stay visible.
                e.Graphics.FillRectangle(pen.Brush, X(i) - body / 2, Y(Math.Max(b.Close, b.Open)), body, Math.Max(1, Math.Abs(Y(b.Close) - Y(b.Open))));
                var trend = data.Bands[first + i];
                // The band is drawn only between two neighbouring finite values, so non-finite
                // values leave gaps.
                if (i > 0 && double.IsFinite(trend) && double.IsFinite(data.Bands[first + i - 1]))
                    e.Graphics.DrawLine(band, X(i - 1), Y(data.Bands[first + i - 1]), X(i), Y(trend));
            }
            if (drawSignal)
            {
                // If the entry bar has scrolled off to the left, the level lines start at the
                // plot's left edge.
                float markerX = signal!.Index >= first ? X(signal.Index - first) : 12; float lastLabel = 18;
                // Levels are ordered from the highest price down, so the labels stack from top to
                // bottom.
                foreach (var level in new[] { (signal.Entry, "الدخول", band), (signal.Stop, "الوقف", down), (signal.Target(1), "1", up), (signal.Target(2), "2", up), (signal.Target(3), "3", up) }.OrderByDescending(l => l.Item1).ThenBy(l => l.Item2))
                {
                    float y = Y(level.Item1); e.Graphics.DrawLine(level.Item3, markerX, y, Width - 76, y);
                    // Each label sits at its level unless that would put it less than 14 px below
                    // the previous label. For two levels 3 px apart, the second label is pushed to
                    // 14 px below the first.
                    lastLabel = Math.Max(lastLabel + 14, Math.Min(y - 7, Height - 78));
                    e.Graphics.DrawString($"{level.Item2} {level.Item1:F2}", Font, level.Item3.Brush, Width - 75, lastLabel);
                }
            }
            // Counts the markers already placed on each bar and side, so later ones stack outward.
            var occupied = new Dictionary<(int Index, bool Above), int>();
            foreach (var trade in data.Trades)
            {
                bool buy = trade.Side == 1;
                // A buy entry is drawn below the bar's low and a sell entry above its high. The
                // exit goes on the opposite side.
                Marker(trade.Index, !buy, $"{(buy ? "▲ BUY" : "▼ SELL")} {trade.Score:F0}", buy ? Color.FromArgb(0, 126, 86) : Color.FromArgb(186, 49, 60));
                Marker(trade.ExitIndex, buy, ExitLabel(trade), Color.FromArgb(142, 91, 26));
            }
            // For intraday frames FormatTime shows each bar's end time.
            e.Graphics.DrawString(FormatTime(visible[0].Start, minutes), Font, text, 12, Height - 20);
            e.Graphics.DrawString(FormatTime(visible[^1].Start, minutes), Font, text, Width - 180, Height - 20);
            void Marker(int index, bool above, string text, Color color)
            {
                if (index < first || index >= first + count) return;
                int j = index - first; float x = X(j); float y = Y(above ? visible[j].High : visible[j].Low);
                var size = e.Graphics.MeasureString(text, Font); float width = size.Width + 8;
                // Keeps the label box inside the plot, clear of the right-hand label column.
                float left = Math.Clamp(x - width / 2, 2, Math.Max(2, Width - 77 - width));
                occupied.TryGetValue((index, above), out int overlapping); occupied[(index, above)] = overlapping + 1;
                // The nth marker on the same bar and side is shifted by n label heights plus 3 px.
                float top = above ? y - 5 - size.Height - overlapping * (size.Height + 3) : y + 5 + overlapping * (size.Height + 3);
                top = Math.Clamp(top, 19, Math.Max(19, Height - size.Height - 20));
                using var brush = new SolidBrush(color); using var leader = new Pen(color, 1.5F);
                // The leader runs from the bar's high or low to the nearest point on the label
                // box's edge.
                e.Graphics.DrawLine(leader, x, y, Math.Clamp(x, left, left + width), above ? top + size.Height : top);
                e.Graphics.FillRectangle(brush, left, top, width, size.Height + 1);
                e.Graphics.DrawString(text, Font, Brushes.White, left + 4, top);
            }
        }
    }
    /// <summary>
    /// Cancelled when the form is disposed. Every load and analysis uses its token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly PriceChart chart = new PriceChart { Dock = DockStyle.Fill };
    /// <summary>
    /// Each tick calls UpdateAsync(false). That fetches quotes and re-renders every time, but
    /// rescans candles only once nextScan has passed.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 5000 };
    private readonly ComboBox frame = new() { Width = 95, DropDownStyle = ComboBoxStyle.DropDownList }, grade = new() { Width = 85, DropDownStyle = ComboBoxStyle.DropDownList },
        view = new() { Width = 158, DropDownStyle = ComboBoxStyle.DropDownList }, sorting = new() { Width = 125, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox search = new() { Width = 155, PlaceholderText = "الرمز أو اسم السهم" };
    /// <summary>
    /// The ATR multiplier defaults to 1.5 and ranges from 0.3 to 5 in steps of 0.1. Decimal
    /// fractions keep these values exact.
    /// </summary>
    private readonly NumericUpDown score = new() { Width = 60, Maximum = 100, Increment = 5 }, quality = new() { Width = 60, Maximum = 100, Increment = 5 },
        atr = new() { Width = 65, DecimalPlaces = 1, Minimum = 3 / 10M, Maximum = 5, Increment = 1 / 10M, Value = 15 / 10M };
    private readonly CheckBox direct = new() { Text = "وقف ATR مباشر", AutoSize = true }, breakeven = new() { Text = "تعادل بعد هدف 1", AutoSize = true }, reentry = new() { Text = "إعادة الدخول", AutoSize = true };
    private readonly Label status = new() { Dock = DockStyle.Bottom, TextAlign = ContentAlignment.MiddleRight }, reading = new() { Dock = DockStyle.Bottom, TextAlign = ContentAlignment.MiddleRight, BackColor = Surface, ForeColor = Color.WhiteSmoke, Padding = new Padding(8, 3, 8, 3) },
        performance = new() { Dock = DockStyle.Bottom, TextAlign = ContentAlignment.MiddleRight };
    private readonly Button refresh = new() { Text = "تحديث", AutoSize = true };
    private readonly DataGridView grid = new()
    {
        Dock = DockStyle.Fill,ReadOnly = true,AllowUserToAddRows = false,AllowUserToDeleteRows = false,MultiSelect = false,RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,EnableHeadersVisualStyles = false
    };
    private List<Stock> stocks = [];
    /// <summary>
    /// Keyed by the trimmed watch-list symbol with ordinal comparison, matching the symbols in
    /// stocks.
    /// </summary>
    private Dictionary<string, double> quotes = new(StringComparer.Ordinal);
    private DateTime loadedAt;
    /// <summary>
    /// The frame of the results now in stocks. Time formatting uses it rather than the combo box,
    /// which may already have changed.
    /// </summary>
    private int loadedMinutes = 15;
    private const int DailyFrame = 1440;
    private List<DailyStock> dailyHistory = [];
    /// <summary>
    /// A default value forces the next daily scan to download again.
    /// </summary>
    private DateTime dailyHistoryExpires;
    private int dailyFailures;
    private DateTime nextScan;
    /// <summary>
    /// updating stops SelectionChanged during grid rebuilds. loading marks a running UpdateAsync,
    /// and pendingScan records a forced request that arrived meanwhile.
    /// </summary>
    private bool updating, loading, pendingScan;
    private string sourceMessage = "", quoteMessage = "";
    public AdaptiveTrendRadarForm()
    {
        Text = Caption; Name = nameof(AdaptiveTrendRadarForm); RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
        WindowState = FormWindowState.Maximized; MinimumSize = new Size(850, 520);
        BackColor = Background; ForeColor = Color.WhiteSmoke; Font = new Font("Tahoma", 9, FontStyle.Bold);
        grid.BackgroundColor = Background; grid.GridColor = Background; grid.DefaultCellStyle.BackColor = Surface; grid.DefaultCellStyle.ForeColor = ForeColor;
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(46, 75, 109); grid.ColumnHeadersDefaultCellStyle.BackColor = Surface; grid.ColumnHeadersDefaultCellStyle.ForeColor = ForeColor;
        grid.RowTemplate.Height = 28;
        foreach (var column in new[] { "الرمز", "السهم", "وقت الإشارة", "الاتجاه", "الدرجة", "النقاط", "TQI", "السعر الحالي", "الدخول", "الوقف", "هدف 1", "هدف 2", "هدف 3", "الحالة" })
            grid.Columns[grid.Columns.Add("col" + grid.Columns.Count, column)].SortMode = DataGridViewColumnSortMode.NotSortable;
        // UpdateAsync and Render read these item indexes, so the item order matters. Init runs
        // before any handler is attached, so no change events fire here.
        Init(frame, "15 دقيقة", "30 دقيقة", "ساعة", "يومي"); Init(grade, "كل الدرجات", "B فأعلى", "A فأعلى", "A+ فقط");
        Init(view, "إشارات الجلسة الأخيرة", "صفقات مفتوحة", "عرض كل الأسهم");
        Init(sorting, "أحدث إشارة", "أعلى نقاط", "أعلى TQI");
        var top = Toolbar(refresh, frame, view, sorting, search);
        var filters = Toolbar(LabelFor("أقل نقاط"), score, LabelFor("أقل TQI %"), quality, grade, LabelFor("مضاعف ATR"), atr, direct, breakeven, reentry);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 6, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 98)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        var center = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        center.RowStyles.Add(new RowStyle(SizeType.Percent, 43)); center.RowStyles.Add(new RowStyle(SizeType.Percent, 57));
        center.Controls.Add(grid, 0, 0); center.Controls.Add(chart, 0, 1);
        layout.Controls.Add(top, 0, 0); layout.Controls.Add(filters, 0, 1); layout.Controls.Add(status, 0, 2);
        layout.Controls.Add(center, 0, 3); layout.Controls.Add(reading, 0, 4); layout.Controls.Add(performance, 0, 5);
        Controls.Add(layout);
        // The timer starts before the first scan. Ticks during that scan are ignored because
        // loading is set.
        Shown += async (_, __) => { timer.Start(); await UpdateAsync(true); };
        timer.Tick += async (_, __) => await UpdateAsync(false);
        // On the daily frame, Refresh clears the cache expiry so the history is downloaded again.
        refresh.Click += async (_, __) => { if (frame.SelectedIndex == 3) dailyHistoryExpires = default; await UpdateAsync(true); };
        frame.SelectedIndexChanged += async (_, __) => await UpdateAsync(true);
        grade.SelectedIndexChanged += async (_, __) => await UpdateAsync(true);
        // Signals depend on these settings, so any change forces a full rescan.
        foreach (var control in new NumericUpDown[] { score, quality, atr }) control.ValueChanged += async (_, __) => await UpdateAsync(true);
        foreach (var control in new CheckBox[] { direct, breakeven, reentry }) control.CheckedChanged += async (_, __) => await UpdateAsync(true);
        // View, sorting and search only filter existing results, so they just re-render.
        view.SelectedIndexChanged += (_, __) => Render();
        sorting.SelectedIndexChanged += (_, __) => Render();
        search.TextChanged += (_, __) => Render();
        // Render calls ShowStock itself after rebuilding, so selection events raised during the
        // rebuild are skipped.
        grid.SelectionChanged += (_, __) => { if (!updating) ShowStock(); };
        // RowIndex is -1 for a header double-click.
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex < 0) return; chart.Focus(); chart.ZoomToSignal(); };
    }
    protected override void Dispose(bool disposing)
    {
        // Cancels in-flight loads so their continuations stop with OperationCanceledException
        // instead of touching disposed controls.
        if (disposing && !IsDisposed) { timer.Dispose(); lifetime.Cancel(); lifetime.Dispose(); }
        base.Dispose(disposing);
    }
    private async Task UpdateAsync(bool force)
    {
        // A second call only leaves a note: a forced request sets pendingScan, and a timer tick
        // that arrives while loading is dropped.
        if (loading) { pendingScan |= force; return; }
        loading = true; var token = lifetime.Token;
        try
        {
            do
            {
                pendingScan = false;
                // All scheduling, session and cutoff checks use this UTC plus three hours clock.
                var now = DateTime.UtcNow.AddHours(3);
                // Unforced calls skip the candle scan until nextScan and only refresh quotes.
                if (force || now >= nextScan)
                {
                    // Grade items 0 to 3 become minimum grades 3, 2, 1, 0.
                    int minutes = frame.SelectedIndex switch { 1 => 30, 2 => 60, 3 => DailyFrame, _ => 15 }; int minGrade = grade.SelectedIndex == 0 ? 3 : 3 - grade.SelectedIndex;
                    // The quality box is a percentage, so 60 becomes 0.6.
                    var settings = new AdaptiveTrendEngine.Settings((double)score.Value, (double)quality.Value / 100, minGrade,
                        breakeven.Checked, reentry.Checked, direct.Checked, (double)atr.Value);
                    try
                    {
                        List<Stock> results;
                        if (minutes == DailyFrame)
                        {
                            // Daily history is downloaded only after its expiry. Otherwise the
                            // cached bars are re-analyzed with the new settings.
                            if (now >= dailyHistoryExpires) await LoadDailyHistoryAsync(now, token);
                            // A local copy, so the background lambda works on a fixed list.
                            var history = dailyHistory;
                            results = await Task.Run(() => history.Select(s => new Stock(s.Symbol, s.Name, AdaptiveTrendEngine.Analyze(s.Bars, settings, token))).ToList(), token);
                        }
                        else
                        {
                            using var table = await Services.MarketDataApi.ReadTableAsync("api/chart/swing-intraday", token);
                            results = await Task.Run(() => Scan(table, now, minutes, settings, token), token);
                        }
                        // Stops before committing if the form closed while the analysis ran.
                        token.ThrowIfCancellationRequested();
                        // A newer scan may already be queued.
                        if (pendingScan) { force = true; continue; }
                        // Results are committed only here, on the UI thread, after the background
                        // work has finished.
                        stocks = results; loadedAt = now; loadedMinutes = minutes;
                        // The start of the current 15-minute slot; at 11:37 it is 11:30.
                        var boundary = now.Date.AddMinutes((int)now.TimeOfDay.TotalMinutes / 15 * 15);
                        // True if any stock has a bar ending at or after that boundary. A
                        // 15-minute bar starting at 11:15 ends at 11:30, so it counts.
                        bool current = stocks.Any(x => { var b = x.Data.Bars[^1]; return b.Start.AddMinutes(minutes) >= boundary; });
                        bool sessionOpen = now.Hour >= 10 && now.Hour < 15 && now.DayOfWeek is not DayOfWeek.Friday and not DayOfWeek.Saturday;
                        // During the session, if the newest closed bar is not in yet, retry in 30
                        // s; otherwise scan 5 s after the next slot. At 11:37 that is 11:45:05.
                        nextScan = minutes == DailyFrame
                            ? dailyHistoryExpires
                            : !current && sessionOpen ? now.AddSeconds(30) : boundary.AddMinutes(15).AddSeconds(5);
                        sourceMessage = stocks.Count == 0 ? "لا توجد شموع مغلقة للفاصل." :
                            stocks.All(x => x.Data.Bars.Length < 113) ? "السجل المتاح أقل من 113 شمعة للفاصل." :
                            $"آخر شمعة {FormatTime(stocks.Max(x => x.Data.Bars[^1].Start), minutes)}";
                        if (minutes == DailyFrame && dailyFailures > 0) sourceMessage += $" | تعذر تحميل تاريخ {dailyFailures} سهم";
                    }
                    catch (Exception) when (!token.IsCancellationRequested)
                    {
                        // Old results are kept only if they match the requested frame, so bars
                        // from another frame are not shown under new time labels.
                        if (minutes != loadedMinutes) stocks.Clear();
                        nextScan = now.AddSeconds(minutes == DailyFrame ? 120 : 30);
                        sourceMessage = loadedAt == default ? "تعذر تحميل الشموع." : $"تعذر تحديث الشموع. آخر تحميل {loadedAt:dd/MM HH:mm}";
                    }
                }
                try
                {
                    // Quotes are refreshed on every pass, including timer ticks without a scan.
                    using var table = await Services.MarketDataApi.ReadTableAsync("api/market/watch", token);
                    // Missing key columns count as a failed quote read.
                    if (!table.Columns.Contains("📌 الرمز") || !table.Columns.Contains("الإغلاق")) throw new FormatException();
                    var latestQuotes = new Dictionary<string, double>(StringComparer.Ordinal);
                    foreach (DataRow row in table.Rows)
                    {
                        var price = Number(row, "الإغلاق");
                        // Only positive closes are kept, keyed by trimmed symbol.
                        if (price is > 0) latestQuotes[Convert.ToString(row["📌 الرمز"])!.Trim()] = price.Value;
                    }
                    quotes = latestQuotes; quoteMessage = "";
                }
                catch (Exception) when (!token.IsCancellationRequested) { quotes.Clear(); quoteMessage = " | السعر المعروض هو آخر إغلاق متاح"; }
                token.ThrowIfCancellationRequested();
                // If a forced request arrived meanwhile, rendering is skipped and the loop rescans
                // at once.
                if (!pendingScan) Render();
                force = pendingScan;
            } while (pendingScan);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally { loading = false; }
    }
    /// <summary>
    /// Builds the daily-bar cache: it reads the symbol list, downloads each symbol's history in
    /// parallel, then sets dailyHistoryExpires.
    /// </summary>
    private async Task LoadDailyHistoryAsync(DateTime now, CancellationToken token)
    {
        using var market = await Services.MarketDataApi.ReadTableAsync("api/market/watch", token);
        // Uses the first of these symbol columns the watch table has.
        string symbolColumn = new[] { "📌 الرمز", "ID", "الرمز" }.FirstOrDefault(market.Columns.Contains)
            ?? throw new FormatException("عمود رمز السهم غير موجود.");
        var securities = market.AsEnumerable()
            .Select(row => (Symbol: Convert.ToString(row[symbolColumn])!.Trim(),
                Name: market.Columns.Contains("الاسم") ? Convert.ToString(row["الاسم"])! : ""))
            .Where(s => s.Symbol.Length > 0 && s.Symbol != "9999").DistinctBy(s => s.Symbol).ToArray();
        if (securities.Length == 0) throw new InvalidOperationException("قائمة السوق فارغة.");
        // Runs on the UI thread before the parallel downloads start.
        status.Text = "جارٍ تحميل الشموع اليومية المغلقة…";
        var found = new ConcurrentBag<DailyStock>(); int failures = 0;
        // From 15:00 today's bar is included; before that, history stops at yesterday.
        var cutoff = (now.Hour >= 15 ? now.Date : now.Date.AddDays(-1));
        // At most four history requests run at once.
        await Parallel.ForEachAsync(securities, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = token }, async (security, ct) =>
        {
            try
            {
                using var history = await Services.MarketDataApi.ReadTableAsync("api/chart/history?symbol=" + Uri.EscapeDataString(security.Symbol), ct);
                if (!history.Columns.Contains("Date") || !new[] { "Open", "High", "Low", "Close" }.All(history.Columns.Contains))
                    throw new FormatException("أعمدة الشموع اليومية غير مكتملة.");
                var bars = new SortedDictionary<DateTime, AdaptiveTrendEngine.Bar>();
                foreach (DataRow row in history.Rows)
                {
                    ct.ThrowIfCancellationRequested();
                    // Skips rows with unreadable dates, dates after the cutoff, and Friday or
                    // Saturday dates.
                    if (!DateTime.TryParse(Convert.ToString(row["Date"]), out var date) || date.Date > cutoff ||
                        date.DayOfWeek is DayOfWeek.Friday or DayOfWeek.Saturday) continue;
                    var open = Number(row, "Open"); var high = Number(row, "High"); var low = Number(row, "Low"); var close = Number(row, "Close");
                    // Keeps only consistent bars: positive low, high at least the body top, low at
                    // most the body bottom.
                    if (open is null || high is null || low is null || close is null || low <= 0 || high < Math.Max(open.Value, close.Value) || low > Math.Min(open.Value, close.Value)) continue;
                    // Keyed by date, so a duplicate date keeps the last row, and the bars come out
                    // in ascending date order.
                    var volume = Number(row, "Volume"); bars[date.Date] = new AdaptiveTrendEngine.Bar(date.Date, open.Value, high.Value, low.Value, close.Value, volume is >= 0 ? volume : null);
                }
                // A symbol with no valid bars is dropped without counting as a failure.
                if (bars.Count > 0) found.Add(new DailyStock(security.Symbol, security.Name, bars.Values.ToArray()));
            }
            catch (Exception) when (!ct.IsCancellationRequested) { Interlocked.Increment(ref failures); }
        });
        token.ThrowIfCancellationRequested();
        // The load fails only when every symbol failed. Partial failures are shown in the status
        // text.
        if (failures == securities.Length) throw new InvalidOperationException("تعذر قراءة التاريخ اليومي.");
        dailyHistory = found.OrderBy(s => s.Symbol).ToList(); dailyFailures = failures;
        var archiveTime = now.Date.AddHours(15).AddMinutes(30);
        var latestDate = dailyHistory.Select(s => s.Bars[^1].Start).DefaultIfEmpty().Max();
        bool tradingDay = now.DayOfWeek is not DayOfWeek.Friday and not DayOfWeek.Saturday;
        // On a trading day after 15:30 with no failures, if the newest bar is still older than
        // today, retry in 5 minutes. Before 15:30 the cache lasts until 15:30, otherwise until
        // 15:30 the next day. An empty list gives DateTime.MinValue, which counts as older.
        dailyHistoryExpires = failures == 0 && tradingDay && now >= archiveTime && latestDate < now.Date ? now.AddMinutes(5)
            : now < archiveTime ? archiveTime : archiveTime.AddDays(1);
    }
    private static string FormatTime(DateTime start, int minutes) =>
        minutes == DailyFrame ? start.ToString("dd/MM/yyyy") : start.AddMinutes(minutes).ToString("dd/MM HH:mm");
    /// <summary>
    /// Groups intraday rows by symbol into sorted 15-minute bars, optionally merges them into 30-
    /// or 60-minute bars, and analyzes each symbol. It runs on a worker thread and touches no
    /// controls.
    /// </summary>
    private static List<Stock> Scan(DataTable table, DateTime now, int minutes, AdaptiveTrendEngine.Settings settings,
        CancellationToken token)
    {
        var series = new Dictionary<string, (string Name, SortedDictionary<DateTime, AdaptiveTrendEngine.Bar> Bars)>();
        foreach (DataRow row in table.Rows)
        {
            token.ThrowIfCancellationRequested();
            var symbol = Convert.ToString(row["Symbol"])!.Trim();
            if (symbol.Length == 0 || symbol == "9999" || row.IsNull("CandleStart")) continue;
            var start = Convert.ToDateTime(row["CandleStart"]);
            // Keeps only bars already closed, where start plus 15 minutes is at or before now.
            if (start.AddMinutes(15) > now) continue;
            var open = Number(row, "Open"); var high = Number(row, "High"); var low = Number(row, "Low"); var close = Number(row, "Close");
            if (open is null || high is null || low is null || close is null || low <= 0 || high < Math.Max(open.Value, close.Value) || low > Math.Min(open.Value, close.Value)) continue;
            // A symbol's name comes from its first row.
            if (!series.TryGetValue(symbol, out var value)) series[symbol] = value = (Convert.ToString(row["NAME"])!, new SortedDictionary<DateTime, AdaptiveTrendEngine.Bar>());
            var volume = Number(row, "Volume");
            // A repeated start time replaces the earlier bar.
            value.Bars[start] = new AdaptiveTrendEngine.Bar(start, open.Value, high.Value, low.Value, close.Value, volume is >= 0 ? volume : null);
        }
        var result = new List<Stock>();
        foreach (var (symbol, (name, bars)) in series)
        {
            token.ThrowIfCancellationRequested();
            var complete = bars.Values.ToArray();
            // Buckets are aligned to midnight, and a bucket is kept only if it has exactly minutes
            // / 15 consecutive bars. For 60 minutes, 10:00, 10:15, 10:30 and 10:45 make a 10:00
            // bar; if 10:45 is missing, the bucket is dropped. Volume is summed only when every
            // part has one.
            if (minutes > 15) complete = bars.Values
                .GroupBy(b => b.Start.Date.AddMinutes((int)b.Start.TimeOfDay.TotalMinutes / minutes * minutes))
                .Select(g => (g.Key, Values: g.ToArray())).Where(g => g.Values.Length == minutes / 15 &&
                    g.Values.Select((b, i) => b.Start == g.Key.AddMinutes(i * 15)).All(x => x))
                .Select(g => new AdaptiveTrendEngine.Bar(g.Key, g.Values[0].Open, g.Values.Max(b => b.High), g.Values.Min(b => b.Low),
                    g.Values[^1].Close, g.Values.All(b => b.Volume is not null) ? g.Values.Sum(b => b.Volume!.Value) : null)).ToArray();
            if (complete.Length > 0) result.Add(new Stock(symbol, name, AdaptiveTrendEngine.Analyze(complete, settings, token)));
        }
        return result;
    }
    private void Render()
    {
        // Selection and scroll position are saved so the rebuild can restore them.
        var selected = (grid.CurrentRow?.Tag as Stock)?.Symbol;
        int topRow = grid.FirstDisplayedScrollingRowIndex;
        IEnumerable<Stock> filtered = stocks;
        // The latest bar date across all stocks, used as the current session for view 0.
        DateTime? session = stocks.Count > 0 ? stocks.Max(s => s.Data.Bars[^1].Start.Date) : null;
        string query = search.Text.Trim();
        // An empty query matches every stock.
        filtered = filtered.Where(s => s.Symbol.Contains(query, StringComparison.OrdinalIgnoreCase) || s.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
        // View 0 keeps stocks whose last signal was entered on that session date.
        if (view.SelectedIndex == 0) filtered = filtered.Where(s => s.Data.Last is { } t && s.Data.Bars[t.Index].Start.Date == session);
        // View 1 keeps stocks whose last trade has no exit.
        if (view.SelectedIndex == 1) filtered = filtered.Where(s => s.Data.Last is { Exit: null });
        // Stocks with no signal sort last (-1 or DateTime.MinValue), and ties fall back to the
        // symbol.
        filtered = sorting.SelectedIndex switch
        {
            1 => filtered.OrderByDescending(s => s.Data.Last?.Score ?? -1).ThenBy(s => s.Symbol),
            2 => filtered.OrderByDescending(s => s.Data.Last?.Quality ?? s.Data.Quality).ThenBy(s => s.Symbol),
            _ => filtered.OrderByDescending(s => s.Data.Last is { } t ? s.Data.Bars[t.Index].Start : DateTime.MinValue).ThenBy(s => s.Symbol)
        };
        // updating makes the grid's SelectionChanged handler do nothing while rows are cleared and
        // added.
        updating = true; grid.SuspendLayout();
        try
        {
            grid.Rows.Clear(); DataGridViewRow? current = null;
            int signalMinutes = loadedMinutes;
            foreach (var stock in filtered)
            {
                var data = stock.Data; var signal = data.Last;
                bool hasQuote = quotes.TryGetValue(stock.Symbol, out double quote);
                // Shows the exit text if the trade closed, otherwise targets hit so far, plus a
                // re-entry or early-flip suffix.
                string state = signal is null ? data.Bars.Length < 113 ? "الشموع غير كافية" : "لا توجد إشارة" :
                    (signal.Exit ?? (signal.Hits > 0 ? $"حقق هدف {signal.Hits}" : "قيد المتابعة")) + (signal.Reentry ? " · إعادة دخول" : signal.Character ? " · انقلاب مبكر" : "");
                // Values follow the column order set in the constructor.
                int index = grid.Rows.Add(stock.Symbol, stock.Name, signal is null ? "—" : FormatTime(data.Bars[signal.Index].Start, signalMinutes),
                    signal is null ? "—" : signal.Side == 1 ? "صاعد" : "هابط", AdaptiveTrendEngine.GradeName(signal?.Grade ?? -1), Format(signal?.Score),
                    data.Bars.Length < 113 ? "—" : (signal?.Quality ?? data.Quality).ToString("P0"),
                    Format(hasQuote ? quote : data.Bars[^1].Close) + (hasQuote ? "" : "*"), Format(signal?.Entry), Format(signal?.Stop),
                    Format(signal?.Target(1)), Format(signal?.Target(2)), Format(signal?.Target(3)), state);
                var row = grid.Rows[index]; row.Tag = stock;
                if (signal is not null) row.Cells[3].Style.ForeColor = signal.Side == 1 ? Color.MediumAquamarine : Color.Salmon;
                if (stock.Symbol == selected) current = row;
            }
            // Restores the earlier selection if that symbol is still listed, and the scroll row if
            // it is still in range.
            if (current is not null) grid.CurrentCell = current.Cells[0];
            if (topRow >= 0 && topRow < grid.Rows.Count) grid.FirstDisplayedScrollingRowIndex = topRow;
        }
        finally { grid.ResumeLayout(); updating = false; }
        status.Text = $"النتائج {grid.Rows.Count} من {stocks.Count} | {sourceMessage}{quoteMessage} | * آخر إغلاق";
        // Called explicitly because selection events were ignored during the rebuild.
        ShowStock();
    }
    private void ShowStock()
    {
        var selected = grid.CurrentRow?.Tag as Stock;
        // loadedMinutes matches the loaded bars, so chart labels stay consistent.
        chart.SelectStock(selected, loadedMinutes);
        reading.Text = selected is null ? "" : ReadSignal(selected, loadedMinutes);
        if (selected is null) { performance.Text = ""; return; }
        var p = selected.Data.Performance;
        // Average R for grades 0 to 3, with a dash when a grade has no trades.
        var grades = string.Join("   ", Enumerable.Range(0, 4).Select(i => $"{AdaptiveTrendEngine.GradeName(i)} {Format(p.GradeCount[i] == 0 ? null : p.GradeR[i] / p.GradeCount[i])} ({p.GradeCount[i]})"));
        // Share of closed trades that reached target 1, or a dash when none are closed.
        string hit = p.Closed == 0 ? "—" : ((double)p.HitFirst / p.Closed).ToString("P1");
        performance.Text = $"محاكاة {selected.Symbol} | مغلقة {p.Closed} | بلوغ هدف 1 {hit}   | إجمالي {p.Total:F2}R   | التراجع {p.Drawdown:F2}R   " +
            $"| الانقلابات {p.Flips} (مبكر {p.CharacterFlips})\nمتوسط R حسب الدرجة   {grades}";
    }
    private static string ReadSignal(Stock stock, int minutes)
    {
        string heading = $"قراءة الإشارة · {stock.Name} ({stock.Symbol})";
        var signal = stock.Data.Last;
        if (signal is null) return heading + "\nلا توجد إشارة مطابقة في التاريخ المتاح.";
        string direction = signal.Side == 1 ? "صاعدة" : "هابطة";
        var time = FormatTime(stock.Data.Bars[signal.Index].Start, minutes);
        // Recovers the initial stop from the entry and risk: a buy at 50 with risk 2 gives 48, and
        // a sell gives 52.
        var initial = signal.Entry - signal.Side * signal.Risk;
        // Notes breakeven only when the stop has moved off the initial level onto the entry price.
        string breakeven = signal.Stop != initial && signal.Stop == signal.Entry ? $" | الوقف بعد التعادل {signal.Stop:F2}" : "";
        string explanation = $"{heading}\nإشارة {direction} في {time} عند {signal.Entry:F2} · النقاط {signal.Score:F2} · جودة الاتجاه {signal.Quality:P0}\n" +
            $"الوقف الأولي {initial:F2} · المخاطرة {signal.Risk:F2} ريال للسهم ({signal.Risk / signal.Entry:P1}){breakeven}\n" +
            $"الأهداف {signal.Target(1):F2} / {signal.Target(2):F2} / {signal.Target(3):F2} على مسافات 1R و2R و3R. كلما اتسعت مسافة الوقف ابتعدت الأهداف عن الدخول.";
        // If one candle closed the opposite position and immediately opened the
        // selected signal, explain both actions.
        var exitSignal = Enumerable.LastOrDefault(stock.Data.Trades, t => t.ExitIndex == signal.Index && t.Side != signal.Side && t.Exit == "انعكاس");
        return exitSignal is null ? explanation :
            explanation + $"\n«{ExitLabel(exitSignal)}» بجانب \u200E{(signal.Side == 1 ? "BUY" : "SELL")} {signal.Score:F0}\u200E يعني " +
            $"أن الشمعة نفسها أغلقت الصفقة {(exitSignal.Side == 1 ? "الصاعدة" : "الهابطة")} السابقة " +
            $"وسجّلت دخولًا {(signal.Side == 1 ? "صاعدًا" : "هابطًا")} جديدًا.";
    }
    /// <summary>
    /// Returns null for a missing column, DBNull, unparsable text or a non-finite number, parsing
    /// with the invariant culture.
    /// </summary>
    private static double? Number(DataRow row, string column) => row.Table.Columns.Contains(column) && !row.IsNull(column)
        && double.TryParse(Convert.ToString(row[column], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : null;
    private static string ExitLabel(AdaptiveTrendEngine.Trade trade) =>
        "إغلاق " + (trade.Side == 1 ? "شراء" : "بيع") + " · " + trade.Exit;
    private static string Format(double? value) => value?.ToString("F2") ?? "—";
    private static Label LabelFor(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(5, 7, 4, 0) };
    /// <summary>
    /// Selects the first item so SelectedIndex is never -1 when the form first reads it.
    /// </summary>
    private static void Init(ComboBox box, params object[] items) { box.Items.AddRange(items); box.SelectedIndex = 0; }
    private static FlowLayoutPanel Toolbar(params Control[] controls)
    {
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
        panel.Controls.AddRange(controls);
        // Button text is set to black.
        foreach (var control in controls) if (control is Button) control.ForeColor = Color.Black;
        return panel;
    }
}
