/*
 * Scans candle tables from a market-data service for the most recent market-structure break per
 * symbol and shows the results in a filterable grid, a chart and a text panel. ReloadAsync picks a
 * route from the chosen timeframe and reads candles, names and current prices. It runs Scan off
 * the UI thread and stores the result and price map that RenderRows, LiveState, MatchesStage and
 * UpdateSelection read afterwards. Scan parses and validates rows and groups them per symbol;
 * Aggregate builds 30- and 60-minute bars from 15-minute ones; FindBreak walks swing pivots to
 * find breaks and their order-block candle. A flag serializes reloads, and their results are
 * dropped once the form's cancellation source fires.
 */
using System.Data;
using System.Globalization;

namespace MarketExplorerWinForms;

public sealed class MarketStructureBreakForm : Form
{
    public const string Caption = "كسر هيكل السوق MSB‑OB";
    /// <summary>
    /// Minute count used as the timeframe value for daily bars; Candle.End, BarTime and the chart
    /// test for it.
    /// </summary>
    private const int DailyMinutes = 24 * 60;
    private const string LivePricesRoute = "api/scanners/smart-vwap/live";
    private const string DailyRoute = "api/chart/swing-history";
    private const string LiveNamesRoute = "api/chart/swing-live";
    private const string Route = "api/chart/swing-intraday";
    private const string FiveMinuteRoute = "api/chart/msb-intraday-5m";
    private static readonly Color Background = Color.FromArgb(20, 27, 38);
    private static readonly Color Surface = Color.FromArgb(31, 41, 56);
    private static readonly Color Up = Color.MediumAquamarine;
    private static readonly Color Down = Color.Salmon;
    /// <summary>
    /// Canceled in Dispose so an in-flight reload stops and skips writing results to disposed
    /// controls.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Fires every ten seconds; each tick reloads unless the pause box is checked.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 10_000 };
    private readonly DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, MultiSelect = false, RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Background, EnableHeadersVisualStyles = false };
    private readonly ComboBox frame = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 95 };
    private readonly ComboBox view = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 145 };
    /// <summary>
    /// Swing length sets how many bars on each side a pivot must beat. The factor scales the pivot
    /// high-low range to push the confirmation threshold beyond each pivot. Defaults are 9 and
    /// 0.273.
    /// </summary>
    private readonly NumericUpDown length = new() { Minimum = 2, Maximum = 30, Value = 9, Width = 54 }, factor = new() { Minimum = 0, Maximum = 1, Value = .273M, DecimalPlaces = 3, Increment = .025M, Width = 70 };
    private readonly TextBox search = new() { PlaceholderText = "الرمز أو اسم السهم", Width = 140 };
    private readonly Button refresh = new() { Text = "تحديث", AutoSize = true };
    private readonly Label status = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight };
    private readonly StructureChart chart = new() { Dock = DockStyle.Fill, BackColor = Background };
    private readonly ComboBox stage = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
    private readonly ComboBox sort = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 115 };
    private readonly CheckBox pause = new() { Text = "إيقاف التحديث", AutoSize = true };
    private readonly CheckBox sound = new() { Text = "صوت التنبيه", AutoSize = true };
    private readonly Button help = new() { Text = "؟ شرح", AutoSize = true };
    private readonly TextBox analysis = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        BackColor = Surface,
        ForeColor = Color.WhiteSmoke
    };
    /// <summary>
    /// Keys of breaks already reported, built from settings, symbol, break time and direction; a
    /// key missing from this set counts as a new break for the alert sound.
    /// </summary>
    private readonly HashSet<string> seen = [];
    /// <summary>
    /// False until the first successful scan under the current settings, so the first load only
    /// fills seen and never plays the sound.
    /// </summary>
    private bool seeded;
    /// <summary>
    /// Set while RenderRows rewrites the grid, so SelectionChanged does not redraw the chart for
    /// every intermediate row change.
    /// </summary>
    private bool rendering;
    /// <summary>
    /// Last successful scan; null before the first load and after a settings change, which empties
    /// the grid.
    /// </summary>
    private ScanResult? result;
    /// <summary>
    /// Symbol to latest close from the live route, limited to the current session date; symbols
    /// missing here show a dash rather than a price.
    /// </summary>
    private Dictionary<string, double> currentPrices = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts as null, so the first reload always counts as a settings change.
    /// </summary>
    private ScanSettings appliedSettings;
    /// <summary>
    /// Guards against overlapping reloads: timer ticks and control events that arrive while a
    /// reload is awaiting return at once.
    /// </summary>
    private bool loading;

    public MarketStructureBreakForm()
    {
        Name = "MarketStructureBreakForm";
        Text = "كسر هيكل السوق MSB‑OB — MSB Pro V2.0";
        BackColor = Background;
        ForeColor = Color.WhiteSmoke;
        Font = new Font("Tahoma", 10, FontStyle.Bold);
        RightToLeft = RightToLeft.Yes;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(900, 480);
        grid.DefaultCellStyle.BackColor = Surface;
        grid.DefaultCellStyle.ForeColor = ForeColor;
        grid.DefaultCellStyle.SelectionBackColor = Surface;
        grid.DefaultCellStyle.SelectionForeColor = ForeColor;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(42, 54, 73);
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = ForeColor;
        grid.ColumnHeadersHeight = 44;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        grid.ShowCellToolTips = true;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(42, 54, 73);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = ForeColor;
        grid.RowTemplate.Height = 28;
        // Column order here fixes the cell indices used later: 2 is direction, 4 is live price and
        // 10 is live state.
        foreach (var header in new[] { "الرمز", "السهم", "الاتجاه", "وقت الكسر", "السعر الحالي", "إغلاق آخر شمعة مكتملة", "المستوى المكسور", "حد التأكيد", "أسفل OB", "أعلى OB", "الحالة اللحظية", "قوة الهيكل", "مرجع الخطة", "الوقف", "هدف 1", "هدف 2", "هدف 3", "أفضل سعر بعد الكسر" })
        {
            var index = grid.Columns.Add($"column{grid.Columns.Count}", header);
            grid.Columns[index].SortMode = DataGridViewColumnSortMode.NotSortable;
        }
        // Entries map by index to 5, 15, 30 and 60 minutes and daily in ReloadAsync, so adding or
        // reordering items must match that array.
        frame.Items.AddRange(["5 دقائق", "15 دقيقة", "30 دقيقة", "ساعة", "يومي"]);
        frame.SelectedIndex = 1;
        // Index 0 keeps upward breaks, 1 downward breaks, and 2 everything, including stocks
        // without a break; RenderRows relies on these positions.
        view.Items.AddRange(["الكسر الصاعد", "الكسر الهابط", "عرض الكل"]);
        view.SelectedIndex = 0;
        // Positions 1 through 7 are the cases in MatchesStage; index 0 turns the filter off.
        stage.Items.AddRange(["كل الحالات", "تجاوز حد التأكيد", "بين الكسر والتأكيد", "عاد خلف الكسر", "إعادة اختبار ناجحة", "داخل منطقة OB", "منطقة مبطلة", "كسر حديث"]);
        stage.SelectedIndex = 0;
        // Index 1 sorts by Score first; index 0 sorts by break time only.
        sort.Items.AddRange(["اختراق حديث", "قوة الهيكل"]);
        sort.SelectedIndex = 0;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
        // One width per header above; the count must match the 18 columns.
        int[] widths = { 65, 130, 70, 105, 85, 100, 85, 85, 80, 80, 170, 80, 85, 85, 85, 85, 85, 110 };
        for (var column = 0; column < widths.Length; column++)
        {
            grid.Columns[column].Width = widths[column];
            grid.Columns[column].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }
        grid.Columns[0].Frozen = grid.Columns[1].Frozen = true;
        var filters = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Padding = new Padding(4) };
        filters.Controls.AddRange([refresh, frame, view, search, new Label { Text = "طول التأرجح", AutoSize = true, Margin = new Padding(8, 7, 4, 0) }, length, new Label { Text = "معامل التأكيد", AutoSize = true, Margin = new Padding(8, 7, 4, 0) }, factor, stage, sort, pause, sound, help]);
        refresh.ForeColor = Color.Black;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
        layout.Controls.Add(analysis, 0, 3);
        layout.SetColumnSpan(analysis, 2);
        layout.Controls.Add(filters, 0, 0);
        layout.SetColumnSpan(filters, 2);
        layout.Controls.Add(status, 0, 1);
        layout.SetColumnSpan(status, 2);
        layout.Controls.Add(grid, 0, 2);
        layout.Controls.Add(chart, 1, 2);
        Controls.Add(layout);
        // The timer starts only once the form is shown, and the first load runs right after.
        Shown += async (_, _) =>
        {
            timer.Start();
            await ReloadAsync();
        };
        refresh.Click += async (_, _) => await ReloadAsync();
        // Frame, length and factor change the scan itself, so they trigger a full reload; view,
        // search, stage and sort only refilter the existing result.
        frame.SelectedIndexChanged += async (_, _) => await ReloadAsync();
        length.ValueChanged += async (_, _) => await ReloadAsync();
        factor.ValueChanged += async (_, _) => await ReloadAsync();
        // A tick that arrives during a running reload is dropped by the loading flag, not queued.
        timer.Tick += async (_, _) => { if (!pause.Checked) await ReloadAsync(); };
        view.SelectedIndexChanged += (_, _) => RenderRows();
        search.TextChanged += (_, _) => RenderRows();
        grid.SelectionChanged += (_, _) => { if (!rendering) UpdateSelection(); };
        stage.SelectedIndexChanged += (_, _) => RenderRows();
        sort.SelectedIndexChanged += (_, _) => RenderRows();
        help.Click += (_, _) => MessageBox.Show(this, "الكسر مؤكد عند إغلاق شمعة تتجاوز حد التأكيد. الحالة اللحظية تقارن السعر الحالي بالمستويات ولا تلغي الكسر التاريخي. إعادة الاختبار: شمعة لاحقة تلامس المستوى المكسور وتغلق في اتجاه الكسر. قوة الهيكل من 100: 40 للكسر، 25 لبقاء الإغلاق خلف حد التأكيد في اتجاه الكسر، 20 لإعادة الاختبار، 15 لمنطقة OB سليمة. الخطة نظرية من إغلاق شمعة الكسر، والوقف من حد المنطقة أو المستوى المكسور، والأهداف 1 و2 و3 أضعاف المخاطرة. لا تمثل صفقات منفذة. البيانات المفقودة لا تعوض بصفر.", "دليل MSB Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Disposal cancels lifetime, which makes a pending ReloadAsync swallow its cancellation and
    /// leave the controls untouched.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !IsDisposed)
        {
            timer.Dispose();
            lifetime.Cancel();
            lifetime.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Fetches and rescans data for the current controls, then updates result, prices, seen keys
    /// and the grid. The order is candles, then daily names when the frame is daily, then Scan on a
    /// worker thread, then current prices. State is assigned only after a final cancellation check,
    /// so a failed or canceled run leaves the previous result on screen. Inputs that change
    /// settings stay disabled for the whole run.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (loading)
            return;
        loading = true;
        refresh.Enabled = frame.Enabled = length.Enabled = factor.Enabled = false;
        // Example: frame index 2, length 9 and factor 0.273 give ScanSettings(30, 9, 0.273);
        // record equality compares these three values.
        var settings = new ScanSettings(new[] { 5, 15, 30, 60, DailyMinutes }[frame.SelectedIndex], (int)length.Value, (double)factor.Value);
        // A different timeframe or parameter invalidates the old breaks and their alert keys, so
        // the grid is emptied before fetching.
        if (appliedSettings != settings)
        {
            result = null;
            seeded = false;
            seen.Clear();
            RenderRows();
        }
        status.Text = "جارٍ فحص الشموع المغلقة…";
        var token = lifetime.Token;
        try
        {
            var daily = settings.Minutes == DailyMinutes;
            // 15, 30 and 60 minutes all read the same intraday route; Scan and Aggregate build the
            // larger frames from its 15-minute bars.
            var route = daily ? DailyRoute : settings.Minutes == 5 ? FiveMinuteRoute : Route;
            using var table = await Services.MarketDataApi.ReadTableAsync(route, token);
            // Wall time three hours ahead of UTC. Scan drops bars that end later than this, and
            // its date filters the current prices.
            var now = DateTime.UtcNow.AddHours(3);
            var names = daily ? await ReadDailyNamesAsync(token) : null;
            var scan = await Task.Run(() => Scan(table, settings, now, token, names), token);
            var prices = await ReadCurrentPricesAsync(now.Date, token);
            token.ThrowIfCancellationRequested();
            currentPrices = prices;
            result = scan;
            appliedSettings = settings;
            // Only stocks that kept a break after Scan's latest-date filter contribute keys.
            // Including the settings in each key keeps the same break under other settings
            // distinct.
            var keys = scan.Stocks.Where(x => x.Break is not null)
                .Select(x => $"{settings}|{x.Symbol}|{x.Break!.Time:O}|{x.Break.Direction}").ToArray();
            var fresh = keys.Any(k => !seen.Contains(k));
            // The sound plays only after the first load for these settings, when any key is new
            // and the sound box is checked.
            if (seeded && fresh && sound.Checked)
                System.Media.SystemSounds.Exclamation.Play();
            foreach (var key in keys)
                seen.Add(key);
            seeded = true;
            RenderRows();
            status.Text = scan.Latest is { } latest
                ? $"آخر شمعة {BarTime(latest, daily)}  |  الأسهم المفحوصة {scan.Stocks.Length} | المعروض {grid.Rows.Count}"
                : "لا توجد شموع مغلقة مكتملة للفاصل المختار.";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            // Cancellation caused by disposal ends quietly; any other exception, including a
            // cancellation not from lifetime, lands here. With no previous result, the message
            // depends on whether the 5-minute route was requested; otherwise it shows the time of
            // the last good data.
            status.Text = result is null
                ? settings.Minutes == 5 ? "تعذر تحميل شموع 5 دقائق. تحقق من نشر مسار الشموع في API." : "تعذر تحميل أو قراءة بيانات الشموع."
                : $"تعذر التحديث. آخر بيانات متاحة {result.Latest:dd/MM HH:mm}.";
        }
        finally
        {
            loading = false;
            // After disposal the controls are not re-enabled.
            if (!token.IsCancellationRequested)
                refresh.Enabled = frame.Enabled = length.Enabled = factor.Enabled = true;
        }
    }

    /// <summary>
    /// Rebuilds the grid from result, applying the search, direction view, stage filter and sort,
    /// and keeps the selection and scroll position where it can. Rows are reused in place when the
    /// symbol order is unchanged, so a timer refresh updates values without resetting the grid; any
    /// change in order or count clears and re-adds the rows. UpdateSelection runs once at the end
    /// instead of once per row change.
    /// </summary>
    private void RenderRows()
    {
        var selected = grid.CurrentRow?.Tag as Stock;
        var firstVisible = grid.FirstDisplayedScrollingRowIndex;
        var term = search.Text.Trim();
        // Search matches the symbol ordinally ignoring case, or the name by current culture; an
        // empty term matches all. Views 0 and 1 drop stocks without a break, whose direction is
        // null. Under sort index 0 the first key is constant, so order falls to break time, newest
        // first. Stocks with no break come last, since null sorts lowest, and ties go by symbol.
        var stocks = (result?.Stocks ?? [])
            .Where(stock => stock.Symbol.Contains(term, StringComparison.OrdinalIgnoreCase)
                || stock.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase))
            .Where(stock => view.SelectedIndex == 2 || stock.Break?.Direction == (view.SelectedIndex == 0 ? 1 : -1))
            .Where(MatchesStage)
            .OrderByDescending(stock => sort.SelectedIndex == 1 ? Score(stock) : 0)
            .ThenByDescending(stock => stock.Break?.Time)
            .ThenBy(stock => stock.Symbol)
            .ToArray();
        rendering = true;
        grid.SuspendLayout();
        try
        {
            // Compares the row symbols with the new order; only a mismatch clears the rows.
            if (grid.Rows.Count != stocks.Length || !grid.Rows.Cast<DataGridViewRow>().Select(row => (row.Tag as Stock)?.Symbol).SequenceEqual(stocks.Select(stock => stock.Symbol)))
                grid.Rows.Clear();
            for (var index = 0; index < stocks.Length; index++)
            {
                var stock = stocks[index];
                var break_ = stock.Break;
                // Values follow the header order. Missing numbers become a dash through Price, and
                // the break time uses the daily format when the last bar is daily.
                var values = new object?[] { stock.Symbol, stock.Name, break_ is null ? "—" : break_.Direction > 0 ? "صاعد" : "هابط", break_ is null ? "—" : BarTime(break_.Time, stock.Bars[^1].Minutes == DailyMinutes), currentPrices.TryGetValue(stock.Symbol, out var live) ? live.ToString("0.00", CultureInfo.InvariantCulture) : "—", Price(stock.Bars[^1].Close), Price(break_?.Level), Price(break_?.Threshold), Price(break_?.Zone?.Low), Price(break_?.Zone?.High), LiveState(stock), break_ is null ? "—" : Score(stock).ToString(), Price(Plan(stock)?.Reference), Price(Plan(stock)?.Stop), Price(Plan(stock)?.Target1), Price(Plan(stock)?.Target2), Price(Plan(stock)?.Target3), Price(Best(stock)) };
                // Existing rows are reused by position; otherwise Add appends one and returns its
                // index.
                var row = index < grid.Rows.Count ? grid.Rows[index] : grid.Rows[grid.Rows.Add(values)];
                row.SetValues(values);
                // Tag holds the Stock so that selection handlers and the next render can recover
                // it.
                row.Tag = stock;
                row.Cells[2].Style.ForeColor = break_ is null ? ForeColor : break_.Direction > 0 ? Up : Down;
                row.Cells[4].Style.ForeColor = Color.DeepSkyBlue;
                // Colors by substring of the live-state text: behind-break or invalidated states
                // get the down color, above-threshold or successful states the up color, and
                // anything else gold. Changing the wording in LiveState changes these colors.
                row.Cells[10].Style.ForeColor = LiveState(stock).Contains("خلف") || LiveState(stock).Contains("مبطلة") ? Down : LiveState(stock).Contains("فوق") || LiveState(stock).Contains("ناجحة") ? Up : Color.Gold;
                foreach (DataGridViewCell cell in row.Cells)
                {
                    // Selected cells keep each cell's own text color; cells without one fall back
                    // to the form's fore color.
                    cell.Style.SelectionForeColor = cell.Style.ForeColor.IsEmpty ? ForeColor : cell.Style.ForeColor;
                    cell.ToolTipText = Convert.ToString(cell.Value) ?? "";
                }
            }
            // After rows are cleared, the current row may hold another stock; the previous symbol
            // is reselected when it is still in the filtered list.
            if (stocks.Length > 0 && grid.CurrentRow?.Tag is Stock current && current.Symbol != selected?.Symbol)
            {
                var match = Array.FindIndex(stocks, stock => stock.Symbol == selected?.Symbol);
                if (match >= 0)
                    grid.CurrentCell = grid.Rows[match].Cells[0];
            }
            // Restores the earlier scroll offset when that row index still exists.
            if (firstVisible >= 0 && firstVisible < grid.Rows.Count)
                grid.FirstDisplayedScrollingRowIndex = firstVisible;
        }
        finally
        {
            grid.ResumeLayout();
            rendering = false;
        }
        // Runs after rendering is reset, so the chart and the analysis panel follow the final
        // current row.
        UpdateSelection();
    }

    /// <summary>
    /// Null when the live route gave no close for the symbol in the current session.
    /// </summary>
    private double? LivePrice(Stock stock) => currentPrices.TryGetValue(stock.Symbol, out var price) ? price : null;

    /// <summary>
    /// True when the zone is not invalidated and a candle starting at or after the break time
    /// touched the broken level and closed on the break side. Because Time is the break candle's
    /// End, the break candle itself is excluded. Example: for an up break at level 50, a later bar
    /// with low 49.8 and close 50.4 counts.
    /// </summary>
    private static bool Retest(Stock stock)
    {
        if (stock.Break is not { ZoneInvalidated: false } break_)
            return false;
        return stock.Bars.Any(candle => candle.Start >= break_.Time && (break_.Direction > 0 ? candle.Low <= break_.Level && candle.Close > break_.Level : candle.High >= break_.Level && candle.Close < break_.Level));
    }

    /// <summary>
    /// Extreme reached after the break: the highest high for up breaks or the lowest low for down
    /// breaks, over candles starting at or after the break candle's end. Null when no such candle
    /// exists yet.
    /// </summary>
    private static double? Best(Stock stock)
    {
        if (stock.Break is not { } break_)
            return null;
        var after = stock.Bars.Where(candle => candle.Start >= break_.Time).ToArray();
        return after.Length == 0 ? null : break_.Direction > 0 ? after.Max(candle => candle.High) : after.Min(candle => candle.Low);
    }

    /// <summary>
    /// Points out of 100: 40 for any break, 25 when the last close is at or beyond the threshold in
    /// the break direction, 20 for Retest, and 15 for a zone that is present and not invalidated.
    /// Example: an up break with threshold 112.73, last close 113, no retest and an intact zone
    /// gives 40+25+15=80.
    /// </summary>
    private static int Score(Stock stock)
    {
        if (stock.Break is not { } break_)
            return 0;
        return 40 + (break_.Direction * (stock.Bars[^1].Close - break_.Threshold) >= 0 ? 25 : 0) + (Retest(stock) ? 20 : 0) + (break_.Zone is not null && !break_.ZoneInvalidated ? 15 : 0);
    }

    /// <summary>
    /// Fixed risk-multiple levels from the break candle's close. The stop is the zone's far edge
    /// (low for up, high for down), or the broken level when there is no zone. Risk is the distance
    /// from reference to stop in the break direction. Example up: close 105 and zone low 100 give
    /// risk 5 and targets 110, 115, 120. Null when the break candle is not found, risk is not
    /// positive, or any target is zero or below. Example down: close 10 and stop 15 give targets 5,
    /// 0, -5, so null.
    /// </summary>
    private static (double Reference, double Stop, double Target1, double Target2, double Target3)? Plan(Stock stock)
    {
        if (stock.Break is not { } break_)
            return null;
        // BreakSignal.Time is the break candle's End, so the candle is found by matching End.
        var breakCandle = stock.Bars.FirstOrDefault(candle => candle.End == break_.Time);
        if (breakCandle is null)
            return null;
        var reference = breakCandle.Close;
        var stop = break_.Direction > 0 ? break_.Zone?.Low ?? break_.Level : break_.Zone?.High ?? break_.Level;
        var risk = break_.Direction * (reference - stop);
        if (risk <= 0)
            return null;
        var target1 = reference + break_.Direction * risk;
        var target2 = reference + break_.Direction * 2 * risk;
        var target3 = reference + break_.Direction * 3 * risk;
        return Math.Min(target1, Math.Min(target2, target3)) <= 0 ? null : (reference, stop, target1, target2, target3);
    }

    /// <summary>
    /// Classifies the live price against the break, checked in this order: invalidated zone first,
    /// even with no price; then missing price; inside the zone; back across the broken level; at or
    /// beyond the threshold; otherwise between level and threshold. Example: an up break with level
    /// 100, threshold 102.73 and zone 97–99. Price 98 is inside the zone, 99.5 is behind the break,
    /// 103 is above the threshold and 101 is between.
    /// </summary>
    private string LiveState(Stock stock)
    {
        if (stock.Break is not { } break_)
            return "لا يوجد كسر";
        if (break_.ZoneInvalidated)
            return "منطقة مبطلة بالإغلاق";
        if (LivePrice(stock) is not { } price)
            return "السعر اللحظي غير متاح";
        if (break_.Zone is { } zone && price >= zone.Low && price <= zone.High)
            return "داخل منطقة OB";
        // Multiplying by Direction lets one test serve both sides: a negative result means the
        // price is on the pre-break side of the level.
        if (break_.Direction * (price - break_.Level) < 0)
            return "عاد خلف الكسر";
        if (break_.Direction * (price - break_.Threshold) >= 0)
            return break_.Direction > 0 ? "فوق حد التأكيد" : "دون حد التأكيد";
        return "بين الكسر والتأكيد";
    }

    /// <summary>
    /// Stage filter by stage index. Cases 1, 3 and 5 need a live price, and case 3 ignores zone
    /// invalidation, unlike LiveState. Case 2 compares the LiveState text, so its wording must stay
    /// in step. Case 7 keeps breaks whose candle ended at the latest bar end in the scan.
    /// </summary>
    private bool MatchesStage(Stock stock)
    {
        if (stage.SelectedIndex <= 0)
            return true;
        if (stock.Break is not { } break_)
            return false;
        var price = LivePrice(stock);
        return stage.SelectedIndex switch
        {
            1 => !break_.ZoneInvalidated && price is not null && break_.Direction * (price.Value - break_.Threshold) >= 0,
            2 => LiveState(stock) == "بين الكسر والتأكيد",
            3 => price is not null && break_.Direction * (price.Value - break_.Level) < 0,
            4 => Retest(stock),
            5 => break_.Zone is { } zone && !break_.ZoneInvalidated && price is not null && price.Value >= zone.Low && price.Value <= zone.High,
            6 => break_.ZoneInvalidated,
            7 => result?.Latest == break_.Time,
            _ => true
        };
    }

    /// <summary>
    /// Pushes the current row's stock and live price to the chart and writes the four-line analysis
    /// text; with no stock or no break it shows a prompt instead.
    /// </summary>
    private void UpdateSelection()
    {
        var stock = grid.CurrentRow?.Tag as Stock;
        chart.ShowStock(stock, stock is null ? null : LivePrice(stock));
        if (stock is not { Break: { } break_ })
        {
            analysis.Text = "اختر سهماً له كسر هيكل لعرض التحليل.";
            return;
        }
        var plan = Plan(stock);
        analysis.Text = $"{stock.Symbol} | {stock.Name} | {LiveState(stock)} | قوة الهيكل {Score(stock)}/100 (درجة شروط)\r\n"
            + $"الكسر {BarTime(break_.Time, stock.Bars[^1].Minutes == DailyMinutes)} | المستوى {Price(break_.Level)} | التأكيد {Price(break_.Threshold)} | الحالي {Price(LivePrice(stock))} | آخر إغلاق {Price(stock.Bars[^1].Close)}\r\n"
            + $"إعادة الاختبار: {(Retest(stock) ? "رُصدت بشمعة مكتملة" : "لم تُرصد وفق الشرط")} | {State(stock)} | أفضل سعر بعد الكسر {Price(Best(stock))}\r\n"
            + (plan is null ? "لا توجد خطة صالحة" : $"خطة نظرية ثابتة: مرجع {Price(plan.Value.Reference)} | وقف {Price(plan.Value.Stop)} | هدف 1 {Price(plan.Value.Target1)} | هدف 2 {Price(plan.Value.Target2)} | هدف 3 {Price(plan.Value.Target3)}")
            + "\r\nالسيولة والحجم والمؤشرات غير مستخدمة في هذه الدرجة؛ الخطة ليست توصية تداول.";
    }

    /// <summary>
    /// Describes the zone against the last completed close, not the live price that LiveState uses.
    /// </summary>
    private static string State(Stock stock)
    {
        if (stock.Break is not { } break_)
            return "لا يوجد كسر في أحدث جلسة";
        if (break_.Zone is null)
            return "كسر مؤكد · لا توجد شمعة منطقة";
        if (break_.ZoneInvalidated)
            return "أُبطلت المنطقة بالإغلاق";
        return stock.Bars[^1].Close >= break_.Zone.Low && stock.Bars[^1].Close <= break_.Zone.High ? "الإغلاق داخل المنطقة" : "كسر مؤكد";
    }

    /// <summary>
    /// Daily bars show the date only; intraday bars show day, month and time. Both use the
    /// invariant culture.
    /// </summary>
    private static string BarTime(DateTime time, bool daily)
        => time.ToString(daily ? "dd/MM/yyyy" : "dd/MM HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps symbol to display name from the live names route for daily scans. Rows missing either
    /// value are skipped, and later rows overwrite earlier ones. A failure other than cancellation
    /// returns whatever was read so far, possibly nothing, so names fall back to the candle table.
    /// </summary>
    private static async Task<Dictionary<string, string>> ReadDailyNamesAsync(CancellationToken token)
    {
        var names = new Dictionary<string, string>();
        try
        {
            using var table = await Services.MarketDataApi.ReadTableAsync(LiveNamesRoute, token);
            if (!table.Columns.Contains("ID") || !table.Columns.Contains("NAME"))
                return names;
            foreach (DataRow row in table.Rows)
            {
                token.ThrowIfCancellationRequested();
                var symbol = Convert.ToString(row["ID"])?.Trim() ?? "";
                var name = Convert.ToString(row["NAME"])?.Trim() ?? "";
                if (symbol.Length > 0 && name.Length > 0)
                    names[symbol] = name;
            }
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
        }
        return names;
    }

    /// <summary>
    /// Builds a map of symbol to close from the live route, for rows dated on sessionDate. Rows
    /// with an empty symbol, an unparsable or different date, or a non-positive price are skipped.
    /// Any non-cancellation failure yields an empty map, so every live value shows as unavailable.
    /// </summary>
    private static async Task<Dictionary<string, double>> ReadCurrentPricesAsync(DateTime sessionDate, CancellationToken token)
    {
        var prices = new Dictionary<string, double>(StringComparer.Ordinal);
        try
        {
            using var table = await Services.MarketDataApi.ReadTableAsync(LivePricesRoute, token);
            if (!table.Columns.Contains("ID") || !table.Columns.Contains("Date") || !table.Columns.Contains("Close"))
                return prices;
            foreach (DataRow row in table.Rows)
            {
                token.ThrowIfCancellationRequested();
                var symbol = Convert.ToString(row["ID"])?.Trim() ?? "";
                if (symbol.Length == 0 || !DateTime.TryParse(Convert.ToString(row["Date"], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) || date.Date != sessionDate || !TryPrice(row, "Close", out var price))
                    continue;
                prices[symbol] = price;
            }
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            prices.Clear();
        }
        return prices;
    }

    /// <summary>
    /// Two decimals with the invariant culture; null becomes a dash, so missing data is never shown
    /// as zero.
    /// </summary>
    private static string Price(double? value) => value?.ToString("0.00", CultureInfo.InvariantCulture) ?? "—";

    /// <summary>
    /// Turns the raw candle table into stocks with at most one break each. Daily and intraday
    /// tables use different symbol and date column names, and a missing required column throws
    /// FormatException, which ReloadAsync reports. Rows are dropped for an empty symbol or "9999",
    /// a null date, an unparsable or non-positive price, a bar not finished by now, or a high and
    /// low that do not enclose open and close. Breaks dated differently from the latest bar end
    /// across all stocks are cleared.
    /// </summary>
    private static ScanResult Scan(DataTable table, ScanSettings settings, DateTime now, CancellationToken token, Dictionary<string, string>? names = null)
    {
        var daily = settings.Minutes == DailyMinutes;
        var symbolColumn = daily ? "ID" : "Symbol";
        var dateColumn = daily ? "Date" : "CandleStart";
        // The intraday route for 15, 30 and 60 minutes is read as 15-minute bars; Aggregate builds
        // the larger frames from them.
        var barMinutes = daily ? DailyMinutes : settings.Minutes == 5 ? 5 : 15;
        foreach (var column in new[] { symbolColumn, dateColumn, "Open", "High", "Low", "Close" })
            if (!table.Columns.Contains(column))
                throw new FormatException("Missing column " + column);
        var grouped = new Dictionary<string, (string Name, List<Candle> Bars)>();
        foreach (DataRow row in table.Rows)
        {
            token.ThrowIfCancellationRequested();
            var symbol = Convert.ToString(row[symbolColumn])?.Trim() ?? "";
            if (symbol.Length == 0 || symbol == "9999" || row.IsNull(dateColumn))
                continue;
            if (!TryPrice(row, "Open", out var open) || !TryPrice(row, "High", out var high) || !TryPrice(row, "Low", out var low) || !TryPrice(row, "Close", out var close))
                continue;
            var start = Convert.ToDateTime(row[dateColumn], CultureInfo.InvariantCulture);
            // Daily starts are cut to midnight, so duplicate rows for one day collapse and End
            // falls at 15:00 of that date.
            if (daily)
                start = start.Date;
            var candle = new Candle(start, open, high, low, close, barMinutes);
            // Example: a 15-minute bar starting at 10:00 ends at 10:15 and is kept only if now is
            // 10:15 or later.
            if (candle.End > now || low > Math.Min(open, close) || high < Math.Max(open, close))
                continue;
            if (!grouped.TryGetValue(symbol, out var stock))
            {
                // The name comes from the first row seen for the symbol; the daily names map
                // overrides it.
                var name = table.Columns.Contains("NAME") ? Convert.ToString(row["NAME"]) ?? "" : "";
                if (names is not null && names.TryGetValue(symbol, out var overrideName))
                    name = overrideName;
                grouped[symbol] = stock = (name, []);
            }
            stock.Bars.Add(candle);
        }
        var stocks = new List<Stock>();
        foreach (var pair in grouped)
        {
            token.ThrowIfCancellationRequested();
            // For duplicate starts the last row in table order wins; bars are then sorted by
            // start.
            var bars = pair.Value.Bars.GroupBy(bar => bar.Start).Select(group => group.Last()).OrderBy(bar => bar.Start).ToArray();
            var frameBars = Aggregate(bars, settings.Minutes);
            // Symbols whose bars all fail aggregation produce no stock.
            if (frameBars.Length != 0)
                stocks.Add(new(pair.Key, pair.Value.Name, frameBars, FindBreak(frameBars, settings)));
        }
        if (stocks.Count == 0)
            return new([], null);
        // Latest is the greatest bar end across stocks and is shown as the last bar time in the
        // status.
        var latest = stocks.Max(stock => stock.Bars[^1].End);
        return new(stocks.Select(stock => stock with { Break = stock.Break?.Time.Date != latest.Date ? null : stock.Break }).ToArray(), latest);
    }
    /// <summary>
    /// Accepts only finite positive numbers parsed with the invariant culture; zero, negatives, NaN
    /// and text all fail.
    /// </summary>
    private static bool TryPrice(DataRow row, string column, out double value)
        => double.TryParse(Convert.ToString(row[column], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value) && value > 0;

    /// <summary>
    /// 5-minute, 15-minute and daily bars pass through unchanged. For 30 or 60, 15-minute bars are
    /// bucketed by start floored to the frame from midnight. A bucket is kept only when it holds
    /// exactly minutes/15 bars at consecutive 15-minute steps from the bucket start. Example for
    /// 60: bars at 10:00, 10:15, 10:30 and 10:45 form one bar with the first open, max high, min
    /// low and last close. A missing 10:30 drops the whole hour. Input must be sorted by start.
    /// </summary>
    private static Candle[] Aggregate(Candle[] raw, int minutes)
    {
        if (minutes is 5 or 15 or DailyMinutes)
            return raw;
        return raw.GroupBy(bar => bar.Start.Date.AddMinutes((int)bar.Start.TimeOfDay.TotalMinutes / minutes * minutes))
            .Where(group => group.Count() == minutes / 15 && group.Select((bar, index) => bar.Start == group.Key.AddMinutes(index * 15)).All(matches => matches))
            .Select(group => new Candle(group.Key, group.First().Open, group.Max(bar => bar.High), group.Min(bar => bar.Low), group.Last().Close, minutes))
            .ToArray();
    }

    /// <summary>
    /// Walks the bars once and returns the last break found, or null. At each index, the bar Length
    /// positions back becomes a pivot high when its high exceeds every bar within Length on each
    /// side, with ties allowed only on the right; pivot lows mirror this. A break needs both
    /// pivots, with the high above the low, and a close that crosses the threshold from the
    /// previous close. Each pivot fires at most once per side, and a later break replaces an
    /// earlier one.
    /// </summary>
    private static BreakSignal? FindBreak(Candle[] bars, ScanSettings settings)
    {
        Pivot? confirmedHigh = null, confirmedLow = null;
        int lastHigh = -1, lastLow = -1;
        BreakSignal? result = null;
        // Starting at 2*Length keeps pivotIndex-Length at zero or more; a pivot is confirmed only
        // Length bars after it forms.
        for (var index = settings.Length * 2; index < bars.Length; index++)
        {
            var pivotIndex = index - settings.Length;
            var high = true;
            var low = true;
            for (var scan = pivotIndex - settings.Length; scan <= index; scan++)
            {
                if (scan == pivotIndex)
                    continue;
                high &= bars[pivotIndex].High > bars[scan].High || (scan > pivotIndex && bars[pivotIndex].High == bars[scan].High);
                low &= bars[pivotIndex].Low < bars[scan].Low || (scan > pivotIndex && bars[pivotIndex].Low == bars[scan].Low);
            }
            if (high)
                confirmedHigh = new(pivotIndex, bars[pivotIndex].High);
            if (low)
                confirmedLow = new(pivotIndex, bars[pivotIndex].Low);
            var candle = bars[index];
            // Once a break has a zone, a later close beyond the zone's far edge marks it
            // invalidated. This runs before the new-break test, so a fresh break starts with a
            // valid zone.
            if (result is not null && !result.ZoneInvalidated && result.Zone is { } activeZone && (result.Direction > 0 ? candle.Close < activeZone.Low : candle.Close > activeZone.High))
                result = result with { ZoneInvalidated = true };
            if (confirmedHigh is null || confirmedLow is null || confirmedHigh.Price <= confirmedLow.Price)
                continue;

            // Example: pivot high 110, pivot low 100 and factor 0.273 give width 2.73, upper
            // 112.73 and lower 97.27. Factor 0 puts the thresholds on the pivots.
            var width = (confirmedHigh.Price - confirmedLow.Price) * settings.Factor;
            var upper = confirmedHigh.Price + width;
            var lower = confirmedLow.Price - width;
            // lastHigh stops the same pivot high from firing again on later crossings. Requiring
            // the previous close at or below upper makes this a fresh crossing, not a
            // continuation.
            if (confirmedHigh.Index != lastHigh && bars[index - 1].Close <= upper && candle.Close > upper)
            {
                // Level is the pivot price and Threshold the pushed-out bound; the zone is sought
                // between the earlier of the two pivots and the bar before the break.
                result = new BreakSignal(1, candle.End, confirmedHigh.Price, upper, FindZone(bars, Math.Min(confirmedHigh.Index, confirmedLow.Index), index, 1));
                lastHigh = confirmedHigh.Index;
            }
            else if (confirmedLow.Index != lastLow && bars[index - 1].Close >= lower && candle.Close < lower)
            {
                result = new BreakSignal(-1, candle.End, confirmedLow.Price, lower, FindZone(bars, Math.Min(confirmedHigh.Index, confirmedLow.Index), index, -1));
                lastLow = confirmedLow.Index;
            }
        }
        return result;
    }

    /// <summary>
    /// Searches backward from end-1 to start for the nearest candle that closed against the break
    /// direction: a down candle for an up break, an up candle for a down break. Candles with close
    /// equal to open never qualify; null when none is found.
    /// </summary>
    private static Candle? FindZone(Candle[] bars, int start, int end, int direction)
    {
        for (var index = end - 1; index >= start; index--)
            if (direction * (bars[index].Close - bars[index].Open) < 0)
                return bars[index];
        return null;
    }

    private sealed record ScanSettings(int Minutes, int Length, double Factor);
    private sealed record Candle(DateTime Start, double Open, double High, double Low, double Close, int Minutes = 15)
    {
        /// <summary>
        /// Daily bars end at 15:00 on their date; other bars end Minutes after Start.
        /// </summary>
        public DateTime End => Minutes == DailyMinutes ? Start.Date.AddHours(15) : Start.AddMinutes(Minutes);
    }
    private sealed record Pivot(int Index, double Price);
    /// <summary>
    /// Direction is 1 for up and -1 for down, so products with Direction fold both sides into one
    /// sign test.
    /// </summary>
    private sealed record BreakSignal(int Direction, DateTime Time, double Level, double Threshold, Candle? Zone, bool ZoneInvalidated = false);
    private sealed record Stock(string Symbol, string Name, Candle[] Bars, BreakSignal? Break);
    private sealed record ScanResult(Stock[] Stocks, DateTime? Latest);

    /// <summary>
    /// Draws the selected stock's candles around its break, with level lines, the zone and a hover
    /// crosshair. ShowStock sets the state and invalidates. OnPaint computes the visible window and
    /// plot rectangle, which OnMouseMove then reads to map the cursor to a bar, so hover works only
    /// after a paint.
    /// </summary>
    private sealed class StructureChart : Control
    {
        private readonly ToolTip tooltip = new();
        private Stock? selected;
        private double? current;
        private Candle[] visible = [];
        private RectangleF chartPlot;
        private int zoom = 56;
        private int hovered = -1;

        public StructureChart()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            TabStop = true;
            // Focusing on mouse enter lets wheel events reach the control without a click.
            MouseEnter += (_, _) => Focus();
            MouseLeave += (_, _) => ClearHover();
        }

        public void ShowStock(Stock? stock, double? price)
        {
            // Record Equals compares members, with the bar array compared by reference, so a fresh
            // scan of the same symbol still repaints.
            if (Equals(selected, stock) && current == price)
                return;
            current = price;
            // Zoom returns to 56 bars only when the symbol changes.
            if (selected?.Symbol != stock?.Symbol)
                zoom = 56;
            selected = stock;
            ClearHover();
            Invalidate();
        }

        private void ClearHover()
        {
            hovered = -1;
            tooltip.Hide(this);
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                tooltip.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (selected is null || e.Delta == 0)
                return;
            // Wheel up shows 8 fewer bars and wheel down 8 more, clamped to 12–120.
            zoom = Math.Max(12, Math.Min(120, zoom + (e.Delta > 0 ? -8 : 8)));
            ClearHover();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (visible.Length == 0 || !chartPlot.Contains(e.X, e.Y))
            {
                if (hovered >= 0)
                    ClearHover();
                return;
            }
            // Maps x proportionally to a bar slot; Min keeps the right edge inside the array.
            var index = Math.Min(visible.Length - 1, (int)((e.X - chartPlot.Left) / chartPlot.Width * visible.Length));
            if (index == hovered)
                return;
            hovered = index;
            var bar = visible[index];
            // Intraday tooltips show the start date, start time and end time.
            var stamp = bar.Minutes == DailyMinutes ? BarTime(bar.Start, true) : $"{bar.Start:dd/MM/yyyy HH:mm} – {bar.End:HH:mm} | الرياض";
            tooltip.Show($"{stamp}\n" + $"الافتتاح {Price(bar.Open)}  |  الأعلى {Price(bar.High)}\n" + $"الأدنى {Price(bar.Low)}  |  الإغلاق {Price(bar.Close)}", this, e.X + 14, e.Y + 18, 4500);
            Invalidate();
        }

        /// <summary>
        /// Paint order: title, price grid, zone, the highlight column for the break candle,
        /// candles, level lines with stacked labels, crosshair, then the first and last times.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var text = new SolidBrush(Color.WhiteSmoke);
            if (selected is null)
            {
                visible = [];
                e.Graphics.DrawString("اختر فرصة لعرض الشارت", Font, text, 16, 14);
                return;
            }
            var daily = selected.Bars[0].Minutes == DailyMinutes;
            var frameName = daily ? "يومي" : $"{selected.Bars[0].Minutes} دقيقة";
            e.Graphics.DrawString($"{selected.Symbol}  |  {selected.Name}  |  {frameName}  ·  عجلة الماوس للتكبير", Font, text, 16, 10);
            // 145 pixels on the right are kept for level labels.
            var plot = RectangleF.FromLTRB(16, 38, Width - 145, Height - 34);
            if (plot.Width <= 0 || plot.Height <= 0)
            {
                visible = [];
                return;
            }

            var structure = selected.Break;
            var focus = Array.FindIndex(selected.Bars, bar => bar.End == structure?.Time);
            // Centers the break candle when it exists; otherwise shows the newest bars. Example:
            // 200 bars, zoom 56 and a break at 150 give first = min(122, 144) = 122, so bars
            // 122–177 are shown.
            var first = focus < 0 ? Math.Max(0, selected.Bars.Length - zoom) : Math.Max(0, Math.Min(focus - zoom / 2, selected.Bars.Length - zoom));
            var displayed = selected.Bars.Skip(first).Take(zoom).ToArray();
            visible = displayed;
            chartPlot = plot;
            var structureColor = structure?.Direction < 0 ? Down : Up;
            var levels = structure is null ? Array.Empty<(string Label, double Price, Color Color)>() : [("MSB", structure.Level, structureColor), ("التأكيد", structure.Threshold, Color.Gold)];
            var plan = Plan(selected);
            if (plan is not null)
                levels = levels.Concat([
                    ("مرجع", plan.Value.Reference, Color.DeepSkyBlue),
                    ("وقف", plan.Value.Stop, Down),
                    ("T1", plan.Value.Target1, Up),
                    ("T2", plan.Value.Target2, Up),
                    ("T3", plan.Value.Target3, Up)
                ]).ToArray();
            if (current is not null)
                levels = [.. levels, ("الحالي", current.Value, Color.DeepSkyBlue)];

            // The price range covers the visible bars, every level line and the zone, so none is
            // drawn off the plot.
            var low = displayed.Select(bar => bar.Low).Concat(levels.Select(level => level.Price)).Min();
            var high = displayed.Select(bar => bar.High).Concat(levels.Select(level => level.Price)).Max();
            var zone = structure?.Zone;
            if (zone is not null)
            {
                low = Math.Min(low, zone.Low);
                high = Math.Max(high, zone.High);
            }
            // Six percent padding, at least 0.001, so a flat range never divides by zero.
            var pad = Math.Max((high - low) * .06, .001);
            low -= pad;
            high += pad;
            // Maps a price to y, with higher prices nearer the top.
            float Value(double value) => plot.Bottom - (float)((value - low) / (high - low)) * plot.Height;
            var slot = plot.Width / displayed.Length;

            using var grid = new Pen(Color.FromArgb(55, 68, 86));
            for (var step = 0; step <= 4; step++)
            {
                var value = low + (high - low) * step / 4;
                var y = Value(value);
                e.Graphics.DrawLine(grid, plot.Left, y, plot.Right, y);
                e.Graphics.DrawString(Price(value), Font, text, plot.Left + 2, y - Font.Height);
            }
            var area = structure?.Zone;
            // The zone is shaded from its first visible bar to the right edge, in gray when
            // invalidated. If the zone starts before the window, shading starts at the left edge.
            if (area is not null && area.Start <= displayed[^1].Start)
            {
                var firstArea = Array.FindIndex(displayed, bar => bar.Start >= area.Start);
                var left = plot.Left + Math.Max(0, firstArea) * slot;
                var areaColor = structure!.ZoneInvalidated ? Color.Gray : structureColor;
                using var areaBrush = new SolidBrush(Color.FromArgb(58, areaColor));
                using var areaPen = new Pen(areaColor);
                var top = Value(area.High);
                var height = Math.Max(1, Value(area.Low) - Value(area.High));
                e.Graphics.FillRectangle(areaBrush, left, top, plot.Right - left, height);
                e.Graphics.DrawRectangle(areaPen, left, top, plot.Right - left, height);
            }
            using var structureBrush = new SolidBrush(Color.FromArgb(65, Color.Gold));

            // A gold band marks the break candle's column when it is visible.
            if (focus >= first && focus < first + displayed.Length)
                e.Graphics.FillRectangle(structureBrush, plot.Left + (focus - first) * slot, plot.Top, slot, plot.Height);
            using var up = new SolidBrush(Up);
            using var down = new SolidBrush(Down);
            using var upPen = new Pen(Up);
            using var downPen = new Pen(Down);
            for (var index = 0; index < displayed.Length; index++)
            {
                var bar = displayed[index];
                var x = plot.Left + (index + .5f) * slot;
                var rising = bar.Close >= bar.Open;
                e.Graphics.DrawLine(rising ? upPen : downPen, x, Value(bar.High), x, Value(bar.Low));
                var width = Math.Max(1, slot * .56f);
                using var focusBrush = new SolidBrush(Color.DeepSkyBlue);
                // The break candle's body is blue; other bodies use the up or down color by close
                // versus open.
                e.Graphics.FillRectangle(first + index == focus ? focusBrush : rising ? up : down, x - width / 2, Math.Min(Value(bar.Open), Value(bar.Close)), width, Math.Max(1, Math.Abs(Value(bar.Open) - Value(bar.Close))));
            }
            var previousLabelBottom = plot.Top;
            // Labels go from the highest price down, each pushed below the previous label's bottom
            // so close levels do not overlap; a short diagonal links each line to its label.
            foreach (var level in levels.OrderByDescending(x => x.Price))
            {
                using var pen = new Pen(level.Color) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                using var brush = new SolidBrush(level.Color);
                var y = Value(level.Price);
                var labelY = Math.Max(y - 8, previousLabelBottom);
                e.Graphics.DrawLine(pen, plot.Left, y, plot.Right, y);
                e.Graphics.DrawLine(pen, plot.Right, y, plot.Right + 8, labelY + 8);
                e.Graphics.DrawString(level.Label + "  " + Price(level.Price), Font, brush, plot.Right + 10, labelY);
                previousLabelBottom = labelY + Font.Height;
            }
            // Draws the crosshair at the center of the hovered slot.
            if (hovered >= 0 && hovered < displayed.Length)
            {
                using var cross = new Pen(Color.FromArgb(130, Color.White));
                var x = plot.Left + (hovered + .5f) * slot;
                e.Graphics.DrawLine(cross, x, plot.Top, x, plot.Bottom);
            }
            e.Graphics.DrawString(BarTime(displayed[0].Start, daily), Font, text, plot.Left, plot.Bottom + 8);
            // The right-hand time label is placed at least 125 pixels from the left edge of the
            // plot.
            e.Graphics.DrawString(BarTime(displayed[^1].End, daily), Font, text, Math.Max(plot.Left + 125, plot.Right - 110), plot.Bottom + 8);
        }
    }
}
