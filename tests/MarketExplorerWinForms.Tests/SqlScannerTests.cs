/*
 * Opens each SQL-backed scanner or panel of the main window from the market grid's context menu
 * and checks that its grid shows the values its queries compute from rows written by the test.
 * Private controls and fields of the forms are reached through reflection with Get, and RowOf
 * reads a displayed row as a dictionary keyed by each column's data property name. Most expected
 * values are worked out in the test from the same price series, so a change to a formula shows up
 * as a mismatch. Waits poll through ServerFixture.WaitFor because the forms fill their grids
 * asynchronously.
 */
using System.Reflection;

namespace MarketExplorerWinForms.Tests;

// The SQL scanners and panels of the main window: each opened from the grid's menu as the program does,
// each showing what its SQL computes from the rows the test writes.
[Collection("server")]
public sealed class SqlScannerTests(ServerFixture server)
{
    /// <summary>
    /// Reads a private instance field by name. If the field doesn't exist, GetField returns null
    /// and the call throws.
    /// </summary>
    static T Get<T>(object form, string field) =>
        (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>
    /// The steps are linear, not compounded: Series(20, 30, −0.02) ends at 30 × (1 − 0.38) = 18.60,
    /// and every value is rounded to two places.
    /// </summary>
    static decimal[] Series(int count, decimal first, decimal step) =>
        Enumerable.Range(0, count).Select(i => Math.Round(first * (1 + i * step), 2)).ToArray();

    /// <summary>Opens the main window, picks the menu item and returns the form it opened.</summary>
    static T OpenFromMenu<T>(MarketWatchForm main, string item) where T : Form
    {
        // Shown first so that the form's controls and the grid's context menu exist before the
        // search.
        main.Show();
        var grid = (DataGridView)main.Controls.Find("dgvMarket", true)[0];
        grid.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();
        // Takes the most recently opened form of that type, which is the one the click just
        // opened.
        return Application.OpenForms.OfType<T>().Last();
    }

    /// <summary>The values the grid shows in the row whose column holds value, by the columns' field names.</summary>
    static Dictionary<string, object?> RowOf(DataGridView grid, string column, string value) =>
        grid.Rows.Cast<DataGridViewRow>()
            .Select(r => r.Cells.Cast<DataGridViewCell>().ToDictionary(c => c.OwningColumn.DataPropertyName is { Length: > 0 } p ? p : c.OwningColumn.Name, c => c.Value))
            .FirstOrDefault(r => r.TryGetValue(column, out var v) && Convert.ToString(v) == value)!;

    [Fact]
    public void WilliamsRadarShowsTheWilliamsOfAFallingStockAndConfirmsTheRebound()
    {
        server.LoginAs(2);
        var closes = Series(20, 30m, -0.02m);
        server.WritePrices("9201", "وليامز هابط", closes);
        // Williams %R(14) over the last 14 bars as WritePrices writes them: high = max(open, close) × 1.01, low = min × 0.99
        var bars = closes.Select((c, i) => (High: Math.Max(i > 0 ? closes[i - 1] : c, c) * 1.01m, Low: Math.Min(i > 0 ? closes[i - 1] : c, c) * 0.99m)).Skip(closes.Length - 14).ToList();
        decimal hh = bars.Max(b => b.High), ll = bars.Min(b => b.Low);
        // Williams %R = (highest high − last close) / (highest high − lowest low) × −100. For a
        // steady fall it lies near −100.
        double williams = (double)((hh - closes[^1]) / (hh - ll) * -100);

        ServerFixture.OnUi(() =>
        {
            using var main = new MarketWatchForm();
            using var radar = OpenFromMenu<WilliamsRadarForm>(main, "📡 رادار وليامز — ارتداد وجني أرباح");
            var grid = Get<DataGridView>(radar, "dgv");
            // Compared to 4 decimal places.
            Assert.Equal(williams, Convert.ToDouble(RowOf(grid, "Symbol", "9201")["Williams %R"]), 4);

            // A 2-second refresh, so the radar signal appears within the wait.
            Get<NumericUpDown>(radar, "nudRefreshSec").Value = 2;
            Get<Button>(radar, "btnStart").PerformClick();
            ServerFixture.WaitFor(() => Convert.ToString(RowOf(grid, "Symbol", "9201")["إشارة الرادار"]) != "");
            var row = RowOf(grid, "Symbol", "9201");
            Assert.Equal("ارتداد مؤكد", row["إشارة الرادار"]);
            Assert.Equal("فرصة شراء تدريجي", row["اقتراح"]);
        });
    }

    [Fact]
    public void AtomicAnalyzerListsTheStockWithItsIndicatorsFromHistory()
    {
        server.LoginAs(2);
        // 40 closes rising from 15 to 20.85.
        var closes = Series(40, 15m, 0.01m);
        server.WritePrices("9202", "أتومك صاعد", closes);

        ServerFixture.OnUi(() =>
        {
            using var main = new MarketWatchForm();
            using var atomic = OpenFromMenu<AtomicAnalyzerForm>(main, "🚀 الدخول المبكر — Atomic Analyzer");
            var grid = Get<DataGridView>(atomic, "dgv");
            ServerFixture.WaitFor(() => RowOf(grid, "الرمز", "9202") != null);
            var row = RowOf(grid, "الرمز", "9202");
            Assert.Equal(closes[^1], Convert.ToDecimal(row["الإغلاق"]));
            // With no losing session, the average loss is zero and RSI is 100.
            Assert.Equal(100d, Convert.ToDouble(row["RSI"]));   // the closed sessions only rise
            Assert.Equal("أتومك صاعد", row["الاسم"]);
        });
    }

    [Fact]
    public void IslandBottomFindsTheIslandBetweenAGapDownAndAGapUp()
    {
        server.LoginAs(2);
        // 25 quiet sessions near 20, a gap down to an island of 3 sessions, a gap up on 3× volume, then today's row
        var bars = new List<(decimal O, decimal H, decimal L, decimal C, long V)>(Enumerable.Repeat((20m, 20.2m, 19.8m, 20m, 100_000L), 25))
        {
            (18.6m, 18.8m, 18.4m, 18.5m, 100_000L), (18.5m, 18.7m, 18.3m, 18.6m, 100_000L), (18.6m, 18.9m, 18.5m, 18.8m, 100_000L),
            (20m, 20.5m, 19.9m, 20.4m, 300_000L), (20.4m, 20.6m, 20.2m, 20.5m, 100_000L),
        };
        var days = new List<DateTime>();
        // Collects 29 trading dates by walking back from yesterday and skipping Fridays and
        // Saturdays. Inserting at the front keeps the list oldest first, so days[i] is bar i's
        // date.
        for (var day = DateTime.Today.AddDays(-1); days.Count < bars.Count - 1; day = day.AddDays(-1))
            if (day.DayOfWeek is not (DayOfWeek.Friday or DayOfWeek.Saturday)) days.Insert(0, day);
        // The first 29 bars go to the history table, and the last goes to the live table with the
        // current time.
        for (int i = 0; i < bars.Count; i++)
            server.Execute(i < days.Count
                ? "INSERT INTO dbo.DailyPrice_History (ID, History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES ('9203', @d, @o, @h, @l, @c, @v)"
                : "INSERT INTO dbo.DailyPrice (ID, NAME, go1m_1, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES ('9203', N'جزيرة سفلية', @d, @o, @h, @l, @c, @v)",
                ("@d", i < days.Count ? days[i] : DateTime.Now), ("@o", bars[i].O), ("@h", bars[i].H), ("@l", bars[i].L), ("@c", bars[i].C), ("@v", bars[i].V));

        ServerFixture.OnUi(() =>
        {
            using var main = new MarketWatchForm();
            using var island = OpenFromMenu<IslandBottom>(main, "🏝️ استراتيجية الجزيرة السفلية");
            var grid = Get<DataGridView>(island, "dgvResults");
            Get<Button>(island, "btnScan").PerformClick();
            ServerFixture.WaitFor(() => RowOf(grid, "رقم الشركة", "9203") != null);
            var row = RowOf(grid, "رقم الشركة", "9203");
            Assert.Equal("جزيرة سفلية", row["اسم الشركة"]);
            // Bar 25's high of 18.8 lies below bar 24's low of 19.8, so that day is the gap down.
            Assert.Equal(days[25], Convert.ToDateTime(row["تاريخ الفجوة الهابطة"]));
            // Bar 28's low of 19.9 lies above the island high of 18.9, so that day is the gap up.
            Assert.Equal(days[28], Convert.ToDateTime(row["تاريخ الفجوة الصاعدة"]));
            Assert.Equal(3, Convert.ToInt32(row["أيام الجزيرة"]));
            Assert.Equal(20.4m, Convert.ToDecimal(row["سعر الدخول"]));     // the gap-up close
            Assert.Equal(18.3m, Convert.ToDecimal(row["وقف الخسارة"]));    // the island's low
            // 20.4 + (20.4 − 18.3) = 22.5.
            Assert.Equal(22.5m, Convert.ToDecimal(row["الهدف 1"]));        // entry + (entry − stop)
            Assert.Equal(18.9m, Convert.ToDecimal(row["قمة الجزيرة"]));
            Assert.Equal(19.8m, Convert.ToDecimal(row["LOW قبل الفجوة"]));
            // The gap up trades 300 000 against 100 000 before it, which passes the 1.5× check.
            Assert.Equal(1, Convert.ToInt32(row["تأكيد الحجم ≥1.5×"]));
            Assert.Equal(0, Convert.ToInt32(row["اكتمل اليوم"]));
            Assert.Equal(20.5m, Convert.ToDecimal(row["سعر الإغلاق"]));   // today's LAST
        });
    }

    [Fact]
    public void ProfessionalTradingFindsTheRisingStockInTheTrendStrategy()
    {
        server.LoginAs(2);
        // 130 closes climbing 0.05% of the first price each session, a slow steady uptrend.
        var closes = Series(130, 40m, 0.0005m);
        server.WritePrices("9204", "اتجاه صاعد", closes, volume: 50_000_000m); // among the most traded: the scan reads the top stocks by volume

        ServerFixture.OnUi(() =>
        {
            using var main = new MarketWatchForm();
            using var trading = OpenFromMenu<ProfessionalTradingForm>(main, "📈 التداول الاحترافي — الاتجاه والاختراق");
            var grid = Get<DataGridView>(trading, "dgv");
            Get<Button>(trading, "btnScan").PerformClick();
            // Waits up to 60 for the status label to report that the scan is complete.
            ServerFixture.WaitFor(() => Get<Label>(trading, "lblStatus").Text.StartsWith("اكتمل"), 60);
            var row = RowOf(grid, "ID", "9204");
            Assert.NotNull(row);
            Assert.Equal("Trend Up (EMA50>200 + ADX)", row["الاستراتيجية"]);
            Assert.Equal(closes[^1], Convert.ToDecimal(row["السعر"]));
            Assert.True(Convert.ToDecimal(row["الوقف"]) < closes[^1] && Convert.ToDecimal(row["الهدف"]) > closes[^1]);
            // RR is checked against a floor of 1.5 rather than an exact value.
            Assert.True(Convert.ToDecimal(row["RR"]) >= 1.5m);
            // a double-click opens the mini chart of the stock's history, its level at the entry price
            typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, grid.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells["ID"].Value) == "9204").Index) });
            ServerFixture.WaitFor(() => Application.OpenForms.OfType<MiniChartForm>().Any(), 30);
            using var chart = Application.OpenForms.OfType<MiniChartForm>().Single();
            var history = Get<List<double>>(chart, "_closes");
            Assert.Equal(120, history.Count);                               // the form's 120 history bars, oldest first
            // The chart's history ends at closes[^2], the last history session, while the final
            // close is the live price used as the entry.
            Assert.Equal((double)closes[^2], history[^1]);                  // the last stored session
            Assert.Equal((double)closes[^1], Get<double>(chart, "_level")); // the result's entry price
        });
    }

    [Fact]
    public void MarketMonitorShowsTodaysChangeAndIndicators()
    {
        server.LoginAs(2);
        // 20 closes, each 1% of the first price above the last.
        var closes = Series(20, 10m, 0.01m);
        server.WritePrices("9205", "مراقب السوق", closes);

        ServerFixture.OnUi(() =>
        {
            using var main = new MarketWatchForm();
            using var monitor = OpenFromMenu<MarketMonitorForm>(main, "📊 مراقب السوق");
            var grid = Get<DataGridView>(monitor, "dgvSnapshot");
            ServerFixture.WaitFor(() => grid.DataSource is DataTable && RowOf(grid, "Symbol", "9205") != null);
            var row = RowOf(grid, "Symbol", "9205");
            Assert.Equal("مراقب السوق", row["Name"]);
            Assert.Equal(closes[^1], Convert.ToDecimal(row["Close"]));
            // The change is today's close over the previous one, minus 1, compared to 4 places.
            Assert.Equal(closes[^1] / closes[^2] - 1, Convert.ToDecimal(row["Change"]), 4);
            Assert.Equal(100m, Convert.ToDecimal(row["RSI"]));     // every session closes higher
            Assert.Equal("بيع", row["Advice"]);                      // RSI over 70
        });
    }

    [Fact]
    public void TradeAdvisorScansTheClosedSessionsAndLogsTheOrderItPlaces()
    {
        server.LoginAs(2);
        var closes = Series(30, 50m, 0.01m);
        server.WritePrices("9206", "مستشار التداول", closes);

        ServerFixture.OnUi(() =>
        {
            using var main = new MarketWatchForm();
            using var advisor = OpenFromMenu<TradeAdvisor5ControlPanelForm>(main, "🧮 التحليل المتقدم — TradeAdvisor 5");
            var grid = Get<DataGridView>(advisor, "dgvResults");
            // The first pass scans a fixed count of days and the second scans all days. The wait
            // keys on the form title, which names the mode.
            foreach (bool allDays in new[] { false, true })   // a day count (250), then "All Days"
            {
                ((CheckBox)advisor.Controls.Find("chkAllDays", true)[0]).Checked = allDays;
                Get<Button>(advisor, "btnScan").PerformClick();
                ServerFixture.WaitFor(() => advisor.Text.EndsWith(allDays ? "All days" : "250 days") && RowOf(grid, "Symbol", "9206") != null);
                var row = RowOf(grid, "Symbol", "9206");
                // through dbo.sp_ScanBreakouts: today's high within 2.5% of the 20-session high, its close under it
                // (the advisor's own query would say Watch)
                Assert.Equal("اقتراب من المقاومة", row["Signal"]);
                // the latest closed session against the one before it; its close 64 under that session's R1, 2 × (H + L + C) / 3 − L = 64.3
                Assert.Equal(Math.Round(100 * (closes[^2] / closes[^3] - 1), 2), Convert.ToDecimal(row["Score"]));
                // The date must be the newest history date for 9206.
                Assert.Equal(Convert.ToDateTime(MarketExplorer.Database.ExecuteScalar("SELECT MAX(History_date) FROM dbo.DailyPrice_History WHERE ID = '9206'")), Convert.ToDateTime(row["Date"]));
                Assert.Equal("Wave to Long", row["Description"]);
            }

            // Selects the 9206 row so the Buy button acts on it.
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["Symbol"].Value) == "9206").Cells["Symbol"];
            var boxes = new List<string>();
            // Every 100 ms, closes any open form whose type name contains "MessageBox" and records
            // its title, so that the button's message box doesn't stop the test.
            using var closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (_, _) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList()) { boxes.Add(box.Text); box.Close(); }
            };
            closer.Start();
            Get<Button>(advisor, "btnBuy").PerformClick();
            // Waits until a box titled "Buy" has been seen and closed.
            ServerFixture.WaitFor(() => boxes.Contains("Buy"));
        });
        // Read after the UI block ends. The order is logged as a BUY of 100 at the last closed
        // session's close.
        using var log = MarketExplorer.Database.ExecuteQuery("SELECT Side, Qty, Price FROM dbo.TradeLog WHERE Symbol = '9206'");
        Assert.Equal("BUY", log.Rows[0]["Side"]);
        Assert.Equal(100, Convert.ToInt32(log.Rows[0]["Qty"]));
        Assert.Equal(closes[^2], Convert.ToDecimal(log.Rows[0]["Price"]));   // the last closed session's close
    }

    [Fact]
    public void MarketBarAtopTheMainWindowSumsTodaysRows()
    {
        server.LoginAs(2);
        // 9207 is written with a volume of 250 000.
        server.WritePrices("9207", "شريط السوق", Series(10, 12m, 0.01m), 250_000m);

        ServerFixture.OnUi(() =>
        {
            using var main = new MarketWatchForm();
            main.Show();
            var bar = Get<MarketBar>(main, "marketBar");
            var volume = Get<Label>(bar, "lblVolume");
            // An empty label means the bar hasn't loaded yet.
            ServerFixture.WaitFor(() => volume.Text != "");
            // Totals volume and averages LAST over every live row with a price, not only 9207,
            // because the bar sums the whole market. The N2 format follows the current culture on
            // both sides.
            using var today = MarketExplorer.Database.ExecuteQuery("SELECT SUM(VOLUME) AS V, AVG(LAST) AS I FROM dbo.DailyPrice WHERE LAST IS NOT NULL");
            Assert.Equal($"{Convert.ToDouble(today.Rows[0]["V"]):N2}", volume.Text);
            Assert.Equal($"{Convert.ToDouble(today.Rows[0]["I"]):N2}", Get<Label>(bar, "lblIndex").Text);
        });
    }
}
