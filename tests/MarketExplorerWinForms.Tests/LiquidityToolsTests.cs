/*
 * Tests four liquidity tools and the market-memory window. Each test writes price, reading or
 * liquidity-window rows to the server, creates the form directly, and reads its private fields
 * (grid, status label, buttons, chart host) through reflection with Get<T>. Each UI step runs
 * inside ServerFixture.OnUi and waits on a condition over the form's grid or labels, then compares
 * cell values with numbers derived from the written rows. Several tests also invoke a private
 * method, OpenChart or ChartAsync, to check the chart that follows a selection. WriteWindow
 * inserts the five-minute liquidity windows that the market-memory test reads.
 */
using System.Reflection;

namespace MarketExplorerWinForms.Tests;

// The liquidity tools: the 15-minute liquidity wave monitor, the volume profile scanner, the Wyckoff range scan and market memory.
[Collection("server")]
public sealed class LiquidityToolsTests(ServerFixture server)
{
    /// <summary>
    /// If the field is missing, GetField returns null and the ! lets GetValue throw a
    /// NullReferenceException. A wrong type throws at the cast.
    /// </summary>
    static T Get<T>(object owner, string field) =>
        (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// Compares each row's cell in the named column as a string and returns the first match, or
    /// null when no row matches.
    /// </summary>
    static DataGridViewRow? Row(DataGridView grid, string column, string value) =>
        grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Convert.ToString(r.Cells[column].Value) == value);

    [Fact]
    public void LiquidityWaveFindsTheShapedProfitWaveOnTheStocksOwnCandles()
    {
        server.LoginAs(2);
        var day = DateTime.Today;
        // the collector's readings, a quarter hour apart: price and money flow rise together to 10.20, then both fall back (a
        // profit-taking wave); a far dearer stock read at other times
        server.WriteReadings("1510", "موجة السيولة", new[] { (0, 10m, 1000L), (15, 10.1m, 2000L), (30, 10.2m, 3000L), (45, 10.05m, 3500L) }.Select(r => (day.AddHours(10).AddMinutes(r.Item1), r.Item2, r.Item3)).ToList());
        // The second stock has readings at 10:05, 11:00 and 11:15, all with a flow of 1000, so its
        // times do not line up with the first stock's quarter hours.
        server.WriteReadings("1511", "سهم آخر", new[] { (5, 50m), (60, 51m), (75, 52m) }.Select(r => (day.AddHours(10).AddMinutes(r.Item1), r.Item2, 1000L)).ToList());
        ServerFixture.OnUi(() =>
        {
            using var form = new LiquidityWave15Form();
            form.Show();
            var refresh = Get<Button>(form, "refresh");
            // PerformClick raises Click only on an enabled, visible button, so the click would be
            // lost before the form finishes loading.
            ServerFixture.WaitFor(() => refresh.Enabled);
            Get<TextBox>(form, "search").Text = "1510";
            refresh.PerformClick();
            var grid = Get<DataGridView>(form, "grid");
            ServerFixture.WaitFor(() => grid.Rows.Count > 0);
            // Exactly one wave is expected: cell 1 is the last reading's time, and cells 3 and 4
            // are the 10.20 peak and the 10.05 fallback.
            Assert.Equal(1, grid.Rows.Count);
            Assert.StartsWith("جني أرباح", Convert.ToString(grid.Rows[0].Cells[0].Value));
            Assert.Equal("10:45:00", grid.Rows[0].Cells[1].Value);
            Assert.Equal("10.20", grid.Rows[0].Cells[3].Value);
            Assert.Equal("10.05", grid.Rows[0].Cells[4].Value);
            Assert.Contains("موجة السيولة (1510)", Get<Label>(form, "status").Text);
            // The plot's private bars array holds one bar per quarter-hour reading. Their Close
            // values are read by reflection and must equal the four written prices in order.
            var bars = Get<Array>(Get<object>(form, "plot"), "bars").Cast<object>().ToList();
            Assert.Equal(new[] { 10m, 10.1m, 10.2m, 10.05m }, bars.Select(b => (decimal)b.GetType().GetProperty("Close")!.GetValue(b)!));
            form.Close();
        });
    }

    [Fact]
    public void LiquidityMonitorListsABreakoutAndOpensItsChart()
    {
        server.LoginAs(2);
        // 30 falling sessions to a swing low, then a steady climb; today closes at its high above the low's trigger
        var today = DateTime.UtcNow.AddHours(3).Date;
        // The first 30 closes fall by 0.2, from 20 to 14.2 at index 29. The next 20 rise by 0.25,
        // from 14.45 to 19.2.
        var closes = Enumerable.Range(0, 30).Select(i => 20 - i * 0.2).Concat(Enumerable.Range(1, 20).Select(i => 14.2 + i * 0.25)).ToList();
        // Row i is dated today − 50 + i, so the history ends yesterday. Falling days open above
        // their close, and rising days open below it. Rising highs alternate between +0.05 on odd
        // i and +0.3 on even i.
        for (int i = 0; i < closes.Count; i++)
            server.Execute("INSERT INTO dbo.DailyPrice_History (ID, History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES ('1550', @d, @o, @h, @l, @c, 5000)",
                ("@d", today.AddDays(i - closes.Count)), ("@o", closes[i] + (i < 30 ? 0.1 : -0.1)), ("@h", closes[i] + (i < 30 ? 0.15 : i % 2 == 1 ? 0.05 : 0.3)), ("@l", closes[i] - (i < 30 ? 0.05 : 0.15)), ("@c", closes[i]));
        double last = closes[^1];
        // Today's live row opens at 19.2 and writes @h, 19.6, as both HIGH and LAST, so the
        // session closes at its high.
        server.Execute("INSERT INTO dbo.DailyPrice (ID, NAME, OPEN_Price, HIGH, LOW, LAST, VOLUME, go1m_1) VALUES ('1550', N'مراقب الاختراق', @o, @h, @l, @h, 9000, @t)",
            ("@o", last), ("@h", last + 0.4), ("@l", last - 0.1), ("@t", today.AddHours(11)));
        ServerFixture.OnUi(() =>
        {
            using var form = new LiquidityMonitorForm();
            form.Show();
            var grid = Get<DataGridView>(form, "grid");
            var status = Get<Label>(form, "status");
            // The wait also stops on a status starting with the failure text, and the assert then
            // shows that status as its message.
            ServerFixture.WaitFor(() => Row(grid, "Symbol", "1550") != null || status.Text.StartsWith("تعذر"), 40);
            var row = Row(grid, "Symbol", "1550");
            Assert.True(row != null, status.Text);
            Assert.Equal("اختراق مؤكد بالإغلاق", row!.Cells["EntryStatus"].Value);
            // The grid's Last is the live row's 19.6, compared as doubles to six decimal places.
            Assert.Equal(last + 0.4, Convert.ToDouble(row.Cells["Last"].Value), 6);
            // OpenChart is driven by the current cell, so the row is selected first.
            grid.CurrentCell = row.Cells["Name"];
            form.GetType().GetMethod("OpenChart", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null);
            Assert.Single(form.OwnedForms.OfType<AdvancedStockChartForm>());
            form.Close();
        });
    }

    [Fact]
    public void VolumeProfilePointOfControlIsThePriceWithTheMostVolume()
    {
        server.LoginAs(2);
        // Indices 12–16 close at 14. The rest cycle through 10, 10.5, 11 and 11.5 by i % 4.
        var closes = Enumerable.Range(0, 30).Select(i => i is >= 12 and < 17 ? 14m : 10m + i % 4 * 0.5m).ToArray();
        server.WritePrices("1520", "ملف الحجم", closes, 100_000m);
        // Only rows whose open and close are both 14 get the heavy volume, which puts most of the
        // volume at 14.
        server.Execute("UPDATE dbo.DailyPrice_History SET VOLUME = 5000000 WHERE ID = '1520' AND OPEN_Price = 14 AND LAST = 14");
        ServerFixture.OnUi(() =>
        {
            using var form = new VolumeProfileScannerForm();
            form.Show();
            var grid = Get<DataGridView>(form, "grid");
            ServerFixture.WaitFor(() => grid.Columns.Contains("الرمز") && Row(grid, "الرمز", "1520") != null, 40);
            var poc = Convert.ToDouble(Row(grid, "الرمز", "1520")!.Cells["POC"].Value);
            Assert.InRange(poc, 13.86, 14.14);   // inside the heavy sessions' candles (14 ± 1%)
            grid.CurrentCell = Row(grid, "الرمز", "1520")!.Cells[0];
            form.GetType().GetMethod("OpenChart", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null);
            Assert.Single(form.OwnedForms.OfType<VolumeProfileChartForm>());
            form.Close();
        });
    }

    [Fact]
    public void WyckoffScanListsTheStockWithItsAccumulationRange()
    {
        server.LoginAs(2);
        // a fall, a selling climax on ten times the volume, the automatic rally to 13, a pull back and a range under it
        var closes = Enumerable.Range(0, 30).Select(i => 20m - i * 0.3m)
            .Concat(new[] { 11m, 11.8m, 12.5m, 13m, 12.6m, 12.2m, 12.3m, 12.6m, 12.4m, 12.7m, 12.5m, 12.3m, 12.6m, 12.5m, 12.4m }).ToArray();
        server.WritePrices("1530", "نطاق وايكوف", closes, 100_000m);
        // The update therefore touches exactly one row, the climax.
        server.Execute("UPDATE dbo.DailyPrice_History SET VOLUME = 1000000 WHERE ID = '1530' AND LAST = 11");
        ServerFixture.OnUi(() =>
        {
            using var form = new WyckoffRangeForm();
            form.Show();
            var grid = Get<DataGridView>(form, "grid");
            ServerFixture.WaitFor(() => Row(grid, "Symbol", "1530") != null, 40);
            var row = Row(grid, "Symbol", "1530")!;
            Assert.StartsWith("تجميع", Convert.ToString(row.Cells["RangeState"].Value));
            Assert.Equal("B", row.Cells["Phase"].Value);
            // 10.89 is 11 less 1%, and 13.13 below is 13 plus 1%.
            Assert.Equal(10.89m, Math.Round(Convert.ToDecimal(row.Cells["Support"].Value), 2));     // the climax's low
            Assert.Equal(13.13m, Math.Round(Convert.ToDecimal(row.Cells["Resistance"].Value), 2));  // the rally's high
            // a click on the row draws the stock's series in the chart beside the grid
            form.GetType().GetMethod("ChartAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [row.Index]);
            var host = Get<Panel>(form, "chartHost");
            ServerFixture.WaitFor(() => host.Controls.Count > 0);
            Assert.Contains("نطاق وايكوف (1530)", host.Controls[0].Text);
            form.Close();
        });
    }

    [Fact]
    public void MarketMemoryListsTheArchivedLiquidityPicks()
    {
        server.LoginAs(2);
        // 11:30 on the date three hours ahead of UTC. The previous window is written five minutes
        // earlier.
        var window = DateTime.UtcNow.AddHours(3).Date.AddHours(11).AddMinutes(30);
        // (symbol, previous window's net and price or none, this window's net, liquidity %, price)
        foreach (var (symbol, prevNet, prevPrice, net, percent, price) in new (int, decimal?, decimal, decimal, decimal, decimal)[]
            { (1540, -100m, 10m, 500m, 60m, 10.05m), (1541, 200m, 20m, 400m, 70m, 20.1m), (1542, null, 0m, 300m, 55m, 30m), (1543, null, 0m, 300m, 40m, 40m), (1544, 100m, 10m, 300m, 80m, 10.5m) })
        {
            // The previous window is written only when a previous net is given, always at 50%
            // liquidity.
            if (prevNet != null) WriteWindow(symbol, window.AddMinutes(-5), prevNet.Value, 50m, prevPrice);
            WriteWindow(symbol, window, net, percent, price);
        }
        // Only 1540 gets a live row, which supplies its name. The other picks show the
        // not-available text.
        server.Execute("INSERT INTO dbo.MarketLiveData (Symbol, StockName, LastPrice, NetLiquidity, ReceivedAt) VALUES (1540, N'ذاكرة السوق', 10.05, 500, @at)", ("@at", window));
        ServerFixture.OnUi(() =>
        {
            using var form = new MarketHistoryForm(null);
            form.Show();
            var grid = Get<DataGridView>(form, "grid");
            ServerFixture.WaitFor(() => grid.Columns.Contains("سبب الترشيح") && grid.Rows.Count > 0);
            var picks = grid.Rows.Cast<DataGridViewRow>().Select(r => (Convert.ToString(r.Cells["الرمز"].Value), Convert.ToString(r.Cells["الاسم"].Value), Convert.ToString(r.Cells["سبب الترشيح"].Value))).ToList();
            // turned positive first, then growing positive (a move under 1%), then first seen; 40% liquidity and a 5% jump are left out
            Assert.Equal(new[] { ("1540", "ذاكرة السوق", "تحولت إلى موجبة"), ("1541", "غير متوفر", "سيولة موجبة تتزايد"), ("1542", "غير متوفر", "مراقبة أولية") }, picks);
            // The status label carries the window's time to the minute.
            Assert.Contains(window.ToString("yyyy-MM-dd HH:mm"), Get<Label>(form, "lblStatus").Text);
            // the one-minute watcher's query ran through (it reads live rows only during the session)
            static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
            // The watcher label is found by the start of its text.
            var watcher = All(form).OfType<Label>().Single(l => l.Text.StartsWith("راصد الدقيقة"));
            Assert.DoesNotContain("تعذر", watcher.Text);
            // the stock's memory: its archived windows of today, newest first
            Get<TextBox>(form, "txtSymbol").Text = "1540";
            Get<Button>(form, "btnLoad").PerformClick();
            // The grid switches to the per-stock columns, and the wait targets that column.
            ServerFixture.WaitFor(() => grid.Columns.Contains("صافي_السيولة"));
            // Today's windows are shown newest first: 11:30 with 500, then 11:25 with −100.
            Assert.Equal(new[] { 500m, -100m }, grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToDecimal(r.Cells["صافي_السيولة"].Value)));
            Assert.Contains("صافي السيولة: 500", Get<Label>(form, "lblSummary").Text);
            form.Close();
        });
    }

    /// <summary>
    /// SessionDate is the window's date and CandleStart its start. ObservedAtUtc is the start moved
    /// back three hours plus four minutes, so 11:30 gives 08:34.
    /// </summary>
    void WriteWindow(int symbol, DateTime start, decimal net, decimal percent, decimal price) =>
        server.Execute(@"INSERT INTO dbo.MarketLiquidityHistory5m (Symbol, SessionDate, CandleStart, ObservedAtUtc, LastPrice, NetLiquidity, LiquidityPercent)
VALUES (@s, @d, @c, @o, @p, @n, @l)", ("@s", symbol), ("@d", start.Date), ("@c", start), ("@o", start.AddHours(-3).AddMinutes(4)), ("@p", price), ("@n", net), ("@l", percent));
}
