/*
 * Screens stocks for liquidity using a SQL Server archive of five-minute candles and a live quote
 * table. The constructor builds the layout and wires every event through two local helpers,
 * SetLive and ShowHistoryAsync. A one-second timer runs SampleLiveAsync once a minute, then
 * refreshes whichever main-grid view is showing: the picks list or one symbol's history.
 * LoadPicksAsync and LoadHistoryAsync share the grid, the loading flag that blocks overlapping
 * loads, and the showingPicks and displayedSymbol fields that tell the timer what to reload. The
 * chart panel repaints from the history table.
 */
using System.Data;
using MarketExplorer;
using Microsoft.Data.SqlClient;

namespace MarketExplorerWinForms;

/// <summary>
/// Database reads run adapter.Fill inside Task.Run so the window keeps painting. Every awaited load
/// checks IsDisposed before touching controls, because the form can close while a query is still
/// running.
/// </summary>
public sealed class MarketHistoryForm : Form
{
    /// <summary>
    /// A non-null symbol prefills the text box, so the Shown handler starts with a history load
    /// instead of the picks list.
    /// </summary>
    public MarketHistoryForm(string? symbol = null)
    {
        Text = "📊 ترشيحات السيولة — ذاكرة السوق";
        Width = 1150;
        Height = 770;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(17, 25, 39);
        ForeColor = Color.White;
        Font = new Font("Tahoma", 10f, FontStyle.Bold);
        RightToLeft = RightToLeft.Yes;
        // RightToLeftLayout mirrors the form's own layout. RightToLeft gives child controls
        // right-to-left reading order.
        RightToLeftLayout = true;
        MinimumSize = new Size(850, 580);

        // The index order matters: LoadHistoryAsync maps 0 to today, 1 to seven days back, 2 to
        // one month, 3 to one year, and any other index to no lower date bound.
        cmbPeriod.Items.AddRange(["اليوم", "أسبوع", "شهر", "سنة", "كل السجلات"]);
        cmbPeriod.SelectedIndex = 0;
        txtSymbol.Text = symbol ?? string.Empty;

        // The panel never wraps its controls; AutoScroll is turned on further down so buttons that
        // overflow the width can still be reached.
        FlowLayoutPanel top = new()
        {
            Dock = DockStyle.Top,
            Height = 58,
            Padding = new Padding(12, 10, 12, 3),
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Color.FromArgb(31, 45, 64)
        };
        txtSymbol.Height = 34;
        btnLoad.BackColor = Color.FromArgb(21, 135, 110);
        btnLoad.ForeColor = Color.White;
        btnLoad.FlatStyle = FlatStyle.Flat;
        top.Controls.Add(new Label { Text = "الرمز:", AutoSize = true, Margin = new Padding(8, 9, 4, 0) });
        top.Controls.Add(txtSymbol);
        top.Controls.Add(new Label { Text = "فترة السجل:", AutoSize = true, Margin = new Padding(14, 9, 4, 0) });
        top.Controls.Add(cmbPeriod);
        top.Controls.Add(btnLoad);

        lblStatus.Dock = DockStyle.Top;
        lblStatus.Padding = new Padding(15, 0, 15, 0);
        lblStatus.Text = "اختر رمز السهم ثم اضغط عرض القراءات.";
        lblStatus.ForeColor = Color.FromArgb(180, 201, 225);

        lblSummary.Dock = DockStyle.Top;
        lblSummary.Padding = new Padding(15, 0, 15, 0);
        lblSummary.ForeColor = Color.FromArgb(95, 218, 171);
        lblSummary.Text = "السعر: —     صافي السيولة: —     آخر رصد: —";

        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AutoGenerateColumns = true;
        // DisplayedCells sizes columns from the visible rows only, which keeps binding up to 2000
        // history rows cheap.
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = false;
        grid.BackgroundColor = Color.FromArgb(22, 32, 47);
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(37, 62, 89);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        grid.DefaultCellStyle.BackColor = Color.FromArgb(27, 40, 57);
        grid.DefaultCellStyle.ForeColor = Color.White;
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(45, 91, 127);
        grid.DefaultCellStyle.SelectionForeColor = Color.White;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(33, 47, 65);
        grid.RowHeadersVisible = false;
        grid.RowTemplate.Height = 30;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = 36;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.GridColor = Color.FromArgb(50, 68, 85);
        grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        // Invariant culture keeps '.' as the decimal point and ',' as the group separator whatever
        // the user's locale is.
        grid.DefaultCellStyle.FormatProvider = System.Globalization.CultureInfo.InvariantCulture;
        grid.DataBindingComplete += (_, _) =>
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.HeaderText = column.Name.Replace('_', ' ');
                column.DefaultCellStyle.NullValue = "—";
                // Only the observation-time column shows seconds; the other DateTime columns stop
                // at minutes.
                if (column.ValueType == typeof(DateTime))
                    column.DefaultCellStyle.Format = column.Name == "وقت الرصد بالرياض"
                        ? "dd/MM HH:mm:ss" : "dd/MM HH:mm";
                else if (column.Name.Contains("الرمز"))
                    continue;
                else if (column.Name.Contains("السعر") || column.Name.Contains("نسبة") || column.Name.Contains("التغير"))
                    column.DefaultCellStyle.Format = "#,0.##";
                else if (column.ValueType == typeof(decimal) || column.ValueType == typeof(long))
                    column.DefaultCellStyle.Format = "#,0";
            }
        };
        // Colours only the reason column, using the same labels the picks SQL CASE produces. Any
        // other value, including the first-observation label, gets the neutral colour.
        // SelectionBackColor is set as well so the colour survives row selection.
        grid.CellFormatting += (_, e) =>
        {
            if (e.ColumnIndex < 0 || grid.Columns[e.ColumnIndex].Name != "سبب الترشيح") return;
            Color color = e.Value as string switch
            {
                "تحولت إلى موجبة" => Color.FromArgb(24, 104, 66),
                "سيولة موجبة تتزايد" => Color.FromArgb(29, 84, 114),
                _ => Color.FromArgb(82, 75, 58)
            };
            e.CellStyle.BackColor = color;
            e.CellStyle.SelectionBackColor = color;
        };
        // ExplainPick returns early unless the bound table has the reason column, so in history
        // view the summary label is left as LoadHistoryAsync wrote it.
        grid.SelectionChanged += (_, _) => ExplainPick();
        Controls.Add(grid);

        // An unbound grid whose rows are inserted by hand in SampleLiveAsync. The styles are
        // cloned so the two grids do not share style objects.
        DataGridView liveGrid = new()
        {
            Dock = DockStyle.Fill, ColumnHeadersVisible = true, ColumnHeadersHeight = 36,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, RowHeadersVisible = false, MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = grid.BackgroundColor, DefaultCellStyle = grid.DefaultCellStyle.Clone(),
            EnableHeadersVisualStyles = false, ColumnHeadersDefaultCellStyle = grid.ColumnHeadersDefaultCellStyle.Clone(),
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        // The header order must match the value order passed to Rows.Insert in SampleLiveAsync.
        // The live double-click handler also reads the symbol by position, from index 1.
        foreach (string header in new[] { "وقت الرصد", "الرمز", "الاسم", "السعر عند التحول", "الصافي السابق", "الصافي عند التحول", "حركة السعر ٪" })
        {
            int index = liveGrid.Columns.Add(header, header);
            liveGrid.Columns[index].SortMode = DataGridViewColumnSortMode.NotSortable;
        }
        Label liveStatus = new()
        {
            Dock = DockStyle.Fill, Height = 27, ForeColor = Color.LightGreen,
            TextAlign = ContentAlignment.MiddleRight, Text = "راصد الدقيقة | بانتظار أول قراءة حية"
        };
        // Hidden at start. SetLive shows it in place of the grid, status and summary. The two
        // label rows auto-size and the grid takes the rest of the height.
        TableLayoutPanel liveView = new()
        {
            Dock = DockStyle.Fill, Visible = false, RowCount = 3, ColumnCount = 1
        };
        liveView.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        liveView.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        liveView.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        liveView.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        liveStatus.AutoSize = true;
        Label countdown = new()
        {
            Dock = DockStyle.Fill, AutoSize = true, ForeColor = Color.Gold,
            TextAlign = ContentAlignment.MiddleRight, Text = "جاري أخذ القراءة الأولى…"
        };
        liveView.Controls.Add(liveStatus, 0, 0);
        liveView.Controls.Add(countdown, 0, 1);
        liveView.Controls.Add(liveGrid, 0, 2);
        Controls.Add(liveView);
        // A captured local rather than a field. Only SetLive writes it, and the timer reads it to
        // skip main-grid refreshes while the live view is up.
        bool liveMode = false;
        liveGrid.CellDoubleClick += async (_, e) =>
        {
            // The name cell is passed on so the window title can show the company.
            if (loading || e.RowIndex < 0) return;
            txtSymbol.Text = Convert.ToString(liveGrid.Rows[e.RowIndex].Cells[1].Value);
            await ShowHistoryAsync(Convert.ToString(liveGrid.Rows[e.RowIndex].Cells["الاسم"].Value));
        };

        Controls.Add(chart);
        Controls.Add(lblSummary);
        Controls.Add(lblStatus);
        Controls.Add(top);
        var picks = new Button { Text = "ترشيحات السوق", Width = 135, Height = 36, BackColor = Color.FromArgb(45, 91, 127), ForeColor = Color.White };
        top.Controls.Add(picks);
        // SelectionChangeCommitted is raised only on user changes, so setting SelectedIndex in
        // code above does not start a load.
        cmbPeriod.SelectionChangeCommitted += async (_, _) =>
        {
            if (!loading) await LoadHistoryAsync();
        };
        var live = new Button { Text = "عرض لحظي كل دقيقة", AutoSize = true, Height = 36, BackColor = Color.FromArgb(21, 112, 88), ForeColor = Color.White };
        top.Controls.Add(live);
        top.AutoScroll = true;
        // Only switches the view. The timer keeps sampling in both modes, so the live grid fills
        // whether or not it is visible.
        live.Click += (_, _) =>
        {
            if (!loading) SetLive(true);
        };
        picks.Click += async (_, _) =>
        {
            if (loading) return;
            SetLive(false);
            await LoadPicksAsync();
        };
        grid.CellDoubleClick += async (_, e) =>
        {
            // The showingPicks guard matters because history rows have no symbol or name column,
            // and the named Cells lookups below would throw there.
            if (loading || !showingPicks || e.RowIndex < 0) return;
            txtSymbol.Text = Convert.ToString(grid.Rows[e.RowIndex].Cells["الرمز"].Value);
            await ShowHistoryAsync(Convert.ToString(grid.Rows[e.RowIndex].Cells["الاسم"].Value));
        };
        chart.Paint += DrawPriceChart;
        btnLoad.Click += async (_, _) =>
        {
            await ShowHistoryAsync();
        };
        txtSymbol.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Stops the Enter key from also being processed by the text box.
                e.SuppressKeyPress = true;
                await ShowHistoryAsync();
            }
        };
        // Ticks every second to refresh the countdown. A real scan happens only when nextScan is
        // reached. nextScan is in Environment.TickCount64 milliseconds, so wall-clock changes do
        // not shift it.
        var refresh = new System.Windows.Forms.Timer { Interval = 1000 };
        long nextScan = 0;
        refresh.Tick += async (_, _) =>
        {
            long remaining = nextScan - Environment.TickCount64;
            // The tick handler is async, so ticks keep arriving while a scan is awaited. While
            // sampling is true they only update the text.
            if (remaining > 0 || sampling)
            {
                // Rounds up to whole seconds. For example, 59,001 ms remaining gives
                // (59001+999)/1000 = 60, shown as 01:00, and 1 ms gives 1 second.
                int seconds = (int)Math.Max(0, (remaining + 999) / 1000);
                countdown.Text = sampling ? "جاري فحص السيولة…" :
                    $"الفحص القادم خلال {seconds / 60:00}:{seconds % 60:00}";
                return;
            }
            // The next deadline is set before awaiting, so the minute is counted from the start of
            // the scan rather than its end.
            nextScan = Environment.TickCount64 + 60_000;
            countdown.Text = "جاري فحص السيولة…";
            await SampleLiveAsync(liveGrid, liveStatus);
            if (IsDisposed || liveMode || loading || !Visible || WindowState == FormWindowState.Minimized)
                return;
            // displayedSymbol stays 0 until a history load succeeds, so the picks list is the
            // fallback view. The automatic history reload reuses displayedSymbol instead of the
            // text box and suppresses message boxes.
            if (showingPicks || displayedSymbol == 0)
                await LoadPicksAsync(automatic: true);
            else await LoadHistoryAsync(automatic: true);
        };
        Disposed += (_, _) => refresh.Dispose();
        // Takes the first live sample right away and arms the timer for a minute later. That first
        // sample only seeds previousSamples; signals need a second sample to compare against.
        Shown += async (_, _) =>
        {
            nextScan = Environment.TickCount64 + 60_000;
            refresh.Start();
            await SampleLiveAsync(liveGrid, liveStatus);
            if (!IsDisposed && !liveMode)
            {
                if (string.IsNullOrWhiteSpace(txtSymbol.Text)) await LoadPicksAsync();
                else await LoadHistoryAsync();
            }
        };
        void SetLive(bool active)
        {
            liveMode = active;
            if (active) Text = "راصد الدقيقة — ذاكرة السوق";
            grid.Visible = lblStatus.Visible = lblSummary.Visible = !active;
            // The chart appears only in history view and only once a history table exists.
            chart.Visible = !active && !showingPicks && history is not null;
            liveView.Visible = active;
            cmbPeriod.Enabled = !active && !showingPicks;
        }
        // Leaves live mode only when the text is a positive integer. Otherwise LoadHistoryAsync
        // shows its validation message while the live view stays up.
        async Task ShowHistoryAsync(string? company = null)
        {
            if (loading) return;
            if (int.TryParse(txtSymbol.Text.Trim(), out int typed) && typed > 0) SetLive(false);
            await LoadHistoryAsync(company: company);
        }
    }

    private readonly TextBox txtSymbol = new() { Width = 150, PlaceholderText = "رمز السهم (مثال 1120)" };
    private readonly ComboBox cmbPeriod = new() { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button btnLoad = new() { Text = "🔍 عرض القراءات", Width = 145, Height = 36 };
    private readonly Label lblStatus = new() { AutoSize = false, Height = 36, TextAlign = ContentAlignment.MiddleRight };
    private readonly Label lblSummary = new() { AutoSize = false, Height = 45, TextAlign = ContentAlignment.MiddleRight };
    private readonly DataGridView grid = new();
    private readonly Panel chart = new()
    {
        Height = 205, Dock = DockStyle.Top, BackColor = Color.FromArgb(25, 36, 51)
    };
    /// <summary>
    /// The table bound to the grid in history view, which the chart also reads. LoadHistoryAsync
    /// disposes it when replacing it, and LoadPicksAsync is careful not to.
    /// </summary>
    private DataTable? history;
    /// <summary>
    /// Guards against overlapping loads. Each load method sets it and clears it in finally, and
    /// every UI handler checks it first.
    /// </summary>
    private bool loading;
    /// <summary>
    /// The shifted-clock date of the last scan. When the date changes, the live grid and
    /// previousSamples are cleared so comparisons never cross days.
    /// </summary>
    private DateTime liveDate;
    /// <summary>
    /// Set for the length of SampleLiveAsync so the Shown handler and the timer cannot run two
    /// scans at once.
    /// </summary>
    private bool sampling;
    private bool showingPicks;
    private int displayedSymbol;
    /// <summary>
    /// The newest sample per symbol from the previous scan. It is replaced wholesale each scan, so
    /// a symbol missing from one scan has no baseline in the next.
    /// </summary>
    private Dictionary<int, Sample> previousSamples = new();
    private string displayedName = "";
    private readonly record struct Sample(decimal Net, decimal Price, DateTime Time);

    /// <summary>
    /// Reads the newest quotes, keeps one per symbol, and flags a symbol whose net liquidity went
    /// from negative to positive since the previous scan. It reports the outcome only through the
    /// status label and never throws to the caller.
    /// </summary>
    private async Task SampleLiveAsync(DataGridView signals, Label status)
    {
        if (sampling || IsDisposed) return;
        sampling = true;
        try
        {
            SqlConnectionStringBuilder settings = new(Database.ConnectionString)
            {
                InitialCatalog = "manager-q-test"
            };
            await using var connection = new SqlConnection(settings.ConnectionString);
            await connection.OpenAsync();
            // LOCK_TIMEOUT 5000 turns a blocked read into error 1222 after five seconds, which is
            // caught below. Rows come back only between 10:00 and 15:20 on the shifted clock, and
            // only if an observation changed in the last 120 seconds carries the matching
            // assessment text. Otherwise no result set is produced, the table stays empty, and the
            // baseline is cleared. ReceivedAt is compared with the shifted @now. Rows are ordered
            // newest first.
            await using var cmd = new SqlCommand(@"
SET LOCK_TIMEOUT 5000;
DECLARE @utc datetime2 = SYSUTCDATETIME();
DECLARE @now datetime2 = DATEADD(HOUR,3,@utc);
IF CAST(@now AS time) >= '10:00' AND CAST(@now AS time) < '15:20'
AND EXISTS (SELECT 1 FROM dbo.MarketSessionObservations
 WHERE SessionDateRiyadh = CAST(@now AS date) AND ChangedSincePrevious = 1
 AND ObservedAtUtc BETWEEN DATEADD(SECOND,-120,@utc) AND @utc
 AND Assessment LIKE N'%نشاط متتابع مرصود%')
BEGIN
 SELECT Symbol, StockName, NetLiquidity, LastPrice, ReceivedAt
 FROM dbo.MarketLiveData
 WHERE ReceivedAt BETWEEN DATEADD(SECOND,-90,@now) AND @now
 AND Symbol > 0 AND Symbol <> 9999 AND NetLiquidity IS NOT NULL AND LastPrice > 0
 ORDER BY ReceivedAt DESC;
END", connection);
            using var rows = new DataTable();
            using (var adapter = new SqlDataAdapter(cmd))
                await Task.Run(() => adapter.Fill(rows));
            if (IsDisposed) return;

            var today = DateTime.UtcNow.AddHours(3).Date;
            if (liveDate != today) { signals.Rows.Clear(); previousSamples.Clear(); liveDate = today; }
            var next = new Dictionary<int, Sample>();
            foreach (DataRow row in rows.Rows)
            {
                int symbol = Convert.ToInt32(row["Symbol"]);
                var current = new Sample(
                    Convert.ToDecimal(row["NetLiquidity"]),
                    Convert.ToDecimal(row["LastPrice"]),
                    (DateTime)row["ReceivedAt"]);
                // Because rows arrive newest first, TryAdd keeps only each symbol's latest row and
                // skips the older ones. Rows from another date are dropped entirely.
                if (current.Time.Date != today || !next.TryAdd(symbol, current)) continue;
                // A signal needs a baseline, a strictly newer time, a gap of at most 120 seconds,
                // and a strictly negative to strictly positive flip. For example, -5,000 at
                // 10:31:00 followed by +2,000 at 10:32:05 qualifies, but a previous value of 0
                // does not.
                if (!previousSamples.TryGetValue(symbol, out Sample old) ||
                    current.Time <= old.Time ||
                    (current.Time - old.Time).TotalSeconds > 120 ||
                    !(old.Net < 0 && current.Net > 0)) continue;
                // The SQL keeps only LastPrice > 0, so the baseline price cannot be zero. For
                // example, 50.00 to 50.40 gives 0.8.
                decimal move = 100 * (current.Price - old.Price) / old.Price;
                // Inserting at row 0 keeps the newest signals on top. The values follow the header
                // order.
                signals.Rows.Insert(0,
                    current.Time.ToString("HH:mm:ss"), symbol, row["StockName"],
                    current.Price.ToString("0.##"),
                    old.Net.ToString("#,0"),
                    current.Net.ToString("#,0"),
                    move.ToString("0.###"));
                // A move under one percent is coloured green and anything larger is coloured
                // wheat, matching the legend in the status text.
                signals.Rows[0].DefaultCellStyle.ForeColor =
                    move < 1 ? Color.LightGreen : Color.Wheat;
            }
            // Read before replacement. It is true when the previous scan had no samples, which
            // happens on the first scan, after a date change, or after an empty scan.
            bool first = previousSamples.Count == 0;
            previousSamples = next;
            status.Text = next.Count == 0 ? "راصد الدقيقة | بانتظار بيانات تداول حديثة" :
                $"راصد الدقيقة | آخر فحص {DateTime.UtcNow.AddHours(3):HH:mm:ss} | الأسهم {next.Count} | " +
                $"التحولات المرصودة {signals.Rows.Count} | الأخضر حركة أقل من ١٪" +
                (signals.Rows.Count > 0 ? "" :
                    first ? " | تم أخذ القراءة الأولى، ننتظر التالية للمقارنة." :
                            " | لم يُرصد تحول من سالب إلى موجب حتى الآن.");
        }
        catch (SqlException ex) when (ex.Number == -2 || ex.Number == 1222)
        {
            if (!IsDisposed)
                status.Text = ex.Number == 1222
                    ? "قاعدة البيانات مشغولة بقفل. ستتم إعادة الفحص في الموعد القادم."
                    : "انتهت مهلة الاتصال أو القراءة. ستتم إعادة الفحص في الموعد القادم.";
        }
        catch (Exception ex)
        {
            if (!IsDisposed) status.Text = "تعذر فحص البيانات الحية | " + ex.Message;
        }
        finally { sampling = false; }
    }

    /// <summary>
    /// Builds the two-line summary from the selected picks row. A null previous net means there was
    /// no candle five minutes earlier, so the second line asks for a previous reading instead of
    /// showing a comparison.
    /// </summary>
    private void ExplainPick()
    {
        if (grid.CurrentRow?.DataBoundItem is not DataRowView row ||
            !row.Row.Table.Columns.Contains("سبب الترشيح")) return;
        string reason = Convert.ToString(row["سبب الترشيح"]) ?? "";
        string change = row["الصافي السابق"] is DBNull
            ? "تحتاج المقارنة إلى قراءة من النافذة السابقة."
            : $"الصافي السابق {Fmt("الصافي السابق")} | التحسن {Fmt("تحسن الصافي")} | حركة السعر {Fmt("حركة السعر ٪", "0.###")}٪ خلال خمس دقائق.";
        lblSummary.Text = $"{row["الاسم"]} ({row["الرمز"]}) — {reason} | السعر {Fmt("السعر", "0.##")} | نسبة السيولة {Fmt("نسبة السيولة", "0.##")}٪ | الصافي {Fmt("صافي السيولة")}{Environment.NewLine}{change}";

        // Formats a column with invariant culture and shows a dash for a database null.
        string Fmt(string key, string fmt = "#,0") =>
            row[key] is DBNull ? "—" : Convert.ToDecimal(row[key]).ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Loads the latest archived five-minute window as ranked picks and restores the selection and
    /// scroll position, so that a timer refresh does not move the user.
    /// </summary>
    private async Task LoadPicksAsync(bool automatic = false)
    {
        if (loading) return;
        loading = true;
        cmbPeriod.Enabled = false;
        lblStatus.Text = "جاري فحص آخر نافذة مؤرشفة...";
        try
        {
            SqlConnectionStringBuilder cs = new(Database.ConnectionString)
            {
                InitialCatalog = "MarketExplorer_History"
            };
            await using var connection = new SqlConnection(cs.ConnectionString);
            await connection.OpenAsync();
            // @window is the newest candle in the archive. Each candle c is joined to the same
            // symbol's candle p five minutes earlier in the same session. A row qualifies if net
            // is positive and the liquidity percent is above 50, and either there is no p, or net
            // grew while the price stayed at or above p's price but under 1% higher (from 20.00,
            // below 20.20). Order: turned positive, then growing, then first observation, each by
            // liquidity percent descending. The second SELECT returns @window and is null when the
            // archive is empty.
            const string sql = @"
DECLARE @window datetime2 = (SELECT MAX(CandleStart) FROM dbo.MarketLiquidityHistory5m);
SELECT c.Symbol AS [الرمز],
       COALESCE((SELECT MAX(NULLIF(LTRIM(RTRIM(m.StockName)), N''))
                 FROM [manager-q-test].dbo.MarketLiveData m WHERE m.Symbol = c.Symbol), N'غير متوفر') AS [الاسم],
       c.CandleStart AS [بداية الفترة],
       CASE WHEN p.Symbol IS NULL THEN N'مراقبة أولية'
            WHEN p.NetLiquidity <= 0 THEN N'تحولت إلى موجبة'
            ELSE N'سيولة موجبة تتزايد' END AS [سبب الترشيح],
       c.LastPrice AS [السعر], c.LiquidityPercent AS [نسبة السيولة],
       c.NetLiquidity AS [صافي السيولة], p.NetLiquidity AS [الصافي السابق],
       c.NetLiquidity - p.NetLiquidity AS [تحسن الصافي],
       CAST(100.0 * (c.LastPrice - p.LastPrice) / NULLIF(p.LastPrice,0)
            AS decimal(12,3)) AS [حركة السعر ٪]
FROM dbo.MarketLiquidityHistory5m c
LEFT JOIN dbo.MarketLiquidityHistory5m p
 ON p.Symbol = c.Symbol AND p.SessionDate = c.SessionDate
 AND p.CandleStart = DATEADD(MINUTE,-5,c.CandleStart)
WHERE c.CandleStart = @window AND c.Symbol <> 9999
 AND c.NetLiquidity > 0 AND c.LiquidityPercent > 50
 AND (p.Symbol IS NULL OR (c.NetLiquidity > p.NetLiquidity
 AND p.LastPrice > 0 AND c.LastPrice >= p.LastPrice
 AND c.LastPrice < p.LastPrice * 1.01))
ORDER BY CASE WHEN p.Symbol IS NULL THEN 2 WHEN p.NetLiquidity <= 0 THEN 0 ELSE 1 END,
 c.LiquidityPercent DESC, c.Symbol;
SELECT @window;";
            await using var command = new SqlCommand(sql, connection);
            using var adapter = new SqlDataAdapter(command);
            using var data = new DataSet();
            await Task.Run(() => adapter.Fill(data));
            if (IsDisposed) return;
            // The table is copied out because the DataSet is disposed when the method ends.
            var table = data.Tables[0].Copy();
            // Remembers a selection only if the grid already shows picks; history rows have no
            // symbol cell.
            string? selected = showingPicks ? Convert.ToString(grid.CurrentRow?.Cells["الرمز"].Value) : null;
            int scroll = grid.FirstDisplayedScrollingRowIndex;
            var old = grid.DataSource as DataTable;
            grid.DataSource = table;
            // The replaced picks table is disposed, but never the history table, which
            // LoadHistoryAsync still owns.
            if (!ReferenceEquals(old, history)) old?.Dispose();
            foreach (DataGridViewRow row in grid.Rows)
                if (Convert.ToString(row.Cells["الرمز"].Value) == selected)
                { grid.CurrentCell = row.Cells["الرمز"]; break; }
            // Scroll is restored only for timer refreshes; a manual load starts at the top.
            if (automatic && scroll >= 0 && scroll < grid.Rows.Count) grid.FirstDisplayedScrollingRowIndex = scroll;
            Text = "ترشيحات السيولة — ذاكرة السوق";
            showingPicks = true;
            chart.Visible = false;
            // @window comes back as DBNull on an empty archive, which the pattern check maps to
            // the empty-archive message.
            object window = data.Tables[1].Rows[0][0];
            lblStatus.Text = window is DateTime date
                ? $"آخر نافذة مؤرشفة {date:yyyy-MM-dd HH:mm} | عدد النتائج {table.Rows.Count} | انقر مرتين لعرض سجل السهم."
                : "الأرشيف فارغ. تبدأ الترشيحات بعد حفظ أول دفعة.";
            lblSummary.Text = "لا توجد ترشيحات في النافذة المعروضة.";
            // Overwrites the no-picks text whenever a current row exists.
            ExplainPick();
        }
        catch (Exception ex)
        {
            lblStatus.Text = "تعذر تحديث الترشيحات.";
            // Timer-driven failures only update the status text, so a broken connection does not
            // open a dialog every minute.
            if (!automatic && !IsDisposed)
                MessageBox.Show(this, ex.Message, "ترشيحات السوق");
        }
        finally
        {
            loading = false;
            cmbPeriod.Enabled = !showingPicks;
        }
    }

    /// <summary>
    /// Manual calls parse the text box. Automatic calls reuse displayedSymbol and skip validation.
    /// </summary>
    private async Task LoadHistoryAsync(bool automatic = false, string? company = null)
    {
        if (loading) return;

        int symbol = displayedSymbol;
        // NumberStyles.None accepts digits only after trimming, so "+1120" and "1,120" are
        // rejected, and "0" fails the positive check.
        if (!automatic &&
            (!int.TryParse(txtSymbol.Text.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out symbol) || symbol <= 0))
        {
            MessageBox.Show(this, "أدخل رمز سهم رقميًا صحيحًا.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        loading = true;
        cmbPeriod.Enabled = false;
        btnLoad.Enabled = false;
        lblStatus.Text = "جاري تحميل القراءات التاريخية...";

        try
        {
            SqlConnectionStringBuilder cs = new(Database.ConnectionString)
            {
                InitialCatalog = "MarketExplorer_History"
            };
            var freshTable = new DataTable();

            // Computed on the shifted clock at midnight. For example, index 1 means from seven
            // days before today's date.
            DateTime? fromDate = cmbPeriod.SelectedIndex switch
            {
                0 => DateTime.UtcNow.AddHours(3).Date,
                1 => DateTime.UtcNow.AddHours(3).Date.AddDays(-7),
                2 => DateTime.UtcNow.AddHours(3).Date.AddMonths(-1),
                3 => DateTime.UtcNow.AddHours(3).Date.AddYears(-1),
                _ => null
            };
            // Returns at most 2000 rows, newest first. The observation time is shifted by three
            // hours. The observation-time and price aliases must keep matching the names used in
            // DataBindingComplete and in the summary code below.
            const string sql = @"
SELECT TOP (2000)
    CandleStart AS [بداية_الفترة],
    DATEADD(HOUR, 3, ObservedAtUtc) AS [وقت الرصد بالرياض],
    LastPrice AS [السعر],
    ChangePercent AS [التغير_بالمئة],
    CumulativeVolume AS [الحجم_التراكمي],
    Turnover AS [قيمة_التداول],
    NetLiquidity AS [صافي_السيولة],
    LiquidityPercent AS [نسبة_السيولة],
    IncomingLiquidityValue AS [السيولة_الداخلة],
    OutgoingLiquidityValue AS [السيولة_الخارجة],
    SourceUpdatedAt AS [وقت_المصدر]
FROM dbo.MarketLiquidityHistory5m
WHERE Symbol = @Symbol
  AND (@FromDate IS NULL OR CandleStart >= @FromDate)
ORDER BY CandleStart DESC;";
            await using (var connection = new SqlConnection(cs.ConnectionString))
            {
                await connection.OpenAsync();
                await using SqlCommand command = new(sql, connection)
                {
                    CommandTimeout = 30
                };
                command.Parameters.Add("@Symbol", SqlDbType.Int).Value = symbol;
                // A null lower bound is sent as DBNull, which the SQL treats as no filter.
                command.Parameters.Add("@FromDate", SqlDbType.DateTime2).Value =
                    fromDate.HasValue ? fromDate.Value : DBNull.Value;
                using SqlDataAdapter adapter = new(command);
                await Task.Run(() => adapter.Fill(freshTable));
            }
            if (IsDisposed) return;

            // On a timer refresh, the selected row is found again by its candle start.
            object? selectedWindow = automatic ? grid.CurrentRow?.Cells["بداية_الفترة"].Value : null;
            int scrollingRow = grid.FirstDisplayedScrollingRowIndex;
            // An explicit company name wins. Otherwise the old name is kept only for the same
            // symbol; for example, a timer refresh of 1120 keeps its name, and a new symbol typed
            // by hand gets an empty name.
            displayedName = company ??
                           (displayedSymbol == symbol ? displayedName : "");
            displayedSymbol = symbol;
            Text = $"ذاكرة السوق — سجل {displayedName} ({symbol})";
            showingPicks = false;
            chart.Visible = true;
            history?.Dispose();
            history = freshTable;
            grid.DataSource = history;
            if (selectedWindow is not null)
            {
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (!object.Equals(row.Cells["بداية_الفترة"].Value, selectedWindow)) continue;
                    grid.CurrentCell = row.Cells["بداية_الفترة"];
                    break;
                }
            }
            if (automatic && scrollingRow >= 0 && scrollingRow < grid.Rows.Count)
                grid.FirstDisplayedScrollingRowIndex = scrollingRow;
            if (history.Rows.Count == 0)
            {
                lblStatus.Text = "لا توجد عينات مؤرشفة لهذا السهم في الفترة المختارة. قد تكون الأرشفة في وضع المعاينة.";
                lblSummary.Text = "السعر: —     صافي السيولة: —     آخر رصد: —";
            }
            else
            {
                // Row 0 is the newest reading because of the descending ORDER BY.
                DataRow latest = history.Rows[0];
                string price = FormatNumber(latest["السعر"]);
                string net = FormatNumber(latest["صافي_السيولة"]);
                string observed = latest["وقت الرصد بالرياض"] is DateTime riyadhTime
                    ? riyadhTime.ToString("yyyy-MM-dd HH:mm:ss") + " (بتوقيت الرياض)" : "غير متوفر";
                lblSummary.Text = $"السعر: {price}     صافي السيولة: {net}     آخر رصد: {observed}";
                lblStatus.Text = $"تم عرض {history.Rows.Count} عينة للسهم {symbol}. عرض بحد أقصى 2000 سجل؛ وقت المصدر قد يكون غير متوفر.";
            }
            // Repaints the chart from the new table.
            chart.Invalidate();
        }
        catch (Exception ex)
        {
            lblStatus.Text = "فشل قراءة الأرشيف؛ تأكد من صلاحية الاتصال بقاعدة MarketExplorer_History.";
            if (!automatic && !IsDisposed)
                MessageBox.Show(this, ex.Message, "تعذر قراءة ذاكرة السوق", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            loading = false;
            // Re-enabled only in history view; the period box has no effect on picks.
            cmbPeriod.Enabled = !showingPicks;
            btnLoad.Enabled = true;
        }
    }

    /// <summary>
    /// DBNull becomes a dash. For example, 1234567.891 becomes "1,234,567.89".
    /// </summary>
    private static string FormatNumber(object value) =>
        value == DBNull.Value ? "—" :
        Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture)
            .ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Plots up to the newest 300 non-null prices as a line scaled between their own minimum and
    /// maximum.
    /// </summary>
    private void DrawPriceChart(object? sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        Rectangle client = chart.ClientRectangle;
        g.Clear(chart.BackColor);
        if (history is null || history.Rows.Count < 2)
        {
            TextRenderer.DrawText(g, "الرسم يظهر بعد توفر قراءتين تاريخيتين على الأقل", Font,
                client, Color.FromArgb(168, 188, 210), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        // The rows are newest first, so Reverse puts them in time order and TakeLast(300) then
        // keeps the newest 300. The line therefore runs from old on the left to new on the right.
        double[] prices = history.AsEnumerable()
            .Where(row => row["السعر"] != DBNull.Value)
            .Reverse()
            .TakeLast(300)
            .Select(row => Convert.ToDouble(row["السعر"], System.Globalization.CultureInfo.InvariantCulture))
            .ToArray();
        // The background has already been cleared, so too few prices leave an empty panel.
        if (prices.Length < 2) return;

        double min = prices.Min();
        double max = prices.Max();
        // Gives a floor when prices are flat. For example, min = max = 50 gives range = max(0,
        // max(0.05, 0.001)) = 0.05, which avoids dividing by zero and puts the line on the top
        // gridline.
        double range = Math.Max(max - min, Math.Max(Math.Abs(max) * 0.001, 0.001));
        // The plot keeps an 18 px left and top margin, 20 px on the right, and 30 px at the bottom
        // for the caption.
        float width = Math.Max(1, client.Width - 18 - 20);
        float height = Math.Max(1, client.Height - 18 - 30);

        // This pen's name hides the grid field within this method.
        using var grid = new Pen(Color.FromArgb(55, 78, 103), 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
        for (int i = 0; i <= 4; i++)
        {
            float y = 18 + height * i / 4;
            g.DrawLine(grid, 18, y, 18 + width, y);
        }
        // x is spread evenly across the width. y is inverted so the maximum sits at the top margin
        // and the minimum at the bottom.
        PointF[] points = prices.Select((p, i) => new PointF(
            18 + width * i / (prices.Length - 1),
            18 + height * (float)((max - p) / range))).ToArray();
        using var line = new Pen(Color.FromArgb(58, 214, 156), 2.5f);
        g.DrawLines(line, points);
        TextRenderer.DrawText(g, $"السعر | الأدنى {min:N2} — الأعلى {max:N2}", Font,
            new Rectangle(18, client.Height - 27, client.Width - 18, 24), Color.White, TextFormatFlags.Right);
    }
}
