
/*
 * Tests that write daily candles and a live row for one symbol to the test database, then check
 * the stock chart's quote label, the liquidity breakout scan's table and the VWAP radar's grid
 * against values derived from those candles. WriteHistory replaces a symbol's closed history with
 * dates ending the day before Today, and WriteLive replaces its single live row, stamped 11:00 on
 * Today. Each test signs in as user 2 first. The window tests run inside ServerFixture.OnUi and
 * poll with WaitFor until the text or row they check appears.
 */
namespace MarketExplorerWinForms.Tests;

// The stock chart, the liquidity breakout scan and the SMART VWAP radar over series the tests write.
[Collection("server")]
public sealed class ChartTests(ServerFixture server)
{
    /// <summary>
    /// The session day is the UTC clock shifted by three hours, so at 22:30 UTC it is already the
    /// next date. History dates, the live stamp and the expected SessionDate are all built from it.
    /// </summary>
    static readonly DateTime Today = DateTime.UtcNow.AddHours(3).Date;

    /// <summary>Closed daily candles ending yesterday: (open, high, low, close, volume) per session.</summary>
    void WriteHistory(string id, IList<(double O, double H, double L, double C, long V)> bars)
    {
        // Clearing first keeps candles from an earlier run from mixing with the new series.
        server.Execute("DELETE FROM dbo.DailyPrice_History WHERE ID = @id", ("@id", id));
        // Dates are Today.AddDays(i - Count): with 60 bars, i = 0 is Today-60 and i = 59 is
        // yesterday. Calendar days are used, weekends included.
        for (int i = 0; i < bars.Count; i++)
            server.Execute("INSERT INTO dbo.DailyPrice_History (ID, History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES (@id, @d, @o, @h, @l, @c, @v)",
                ("@id", id), ("@d", Today.AddDays(i - bars.Count)), ("@o", bars[i].O), ("@h", bars[i].H), ("@l", bars[i].L), ("@c", bars[i].C), ("@v", bars[i].V));
    }

    void WriteLive(string id, string name, double o, double h, double l, double c, long v)
    {
        // The delete keeps exactly one live row per ID; go1m_1 receives 11:00 on Today.
        server.Execute("DELETE FROM dbo.DailyPrice WHERE ID = @id", ("@id", id));
        server.Execute("INSERT INTO dbo.DailyPrice (ID, NAME, OPEN_Price, HIGH, LOW, LAST, VOLUME, go1m_1) VALUES (@id, @n, @o, @h, @l, @c, @v, @t)",
            ("@id", id), ("@n", name), ("@o", o), ("@h", h), ("@l", l), ("@c", c), ("@v", v), ("@t", Today.AddHours(11)));
    }

    /// <summary>
    /// The EMA is seeded with the plain average of the first 20 closes, then smoothed with alpha
    /// 2/21. With a seed of 10 and a next close of 31: e = 10 + 21 * 2 / 21 = 12. Fewer than 20
    /// closes just averages what there is, and an empty input throws.
    /// </summary>
    static double Ema20(IEnumerable<double> closes)
    {
        var c = closes.ToArray(); double e = c.Take(20).Average();
        for (int i = 20; i < c.Length; i++) e += (c[i] - e) * 2 / 21;
        return e;
    }

    [Fact]
    public void ChartShowsLastCloseAndIndicatorReadings()
    {
        server.LoginAs(2);
        // Close = 20 + 0.1i + 0.05(i % 3), so the last bar (i = 59, 59 % 3 = 2) closes at 26.00.
        // Open is close - 0.05, high and low are ±0.2, volume is 1000 + i.
        var bars = Enumerable.Range(0, 60).Select(i => { double c = 20 + i * 0.1 + (i % 3) * 0.05; return (c - 0.05, c + 0.2, c - 0.2, c, 1000L + i); }).ToList();
        WriteHistory("7101", bars);
        // With no live row, the chart's last close must come from history, which is why the
        // expected EMA below is taken over history closes only.
        server.Execute("DELETE FROM dbo.DailyPrice WHERE ID = '7101'");
        ServerFixture.OnUi(() =>
        {
            using var chart = new StockChartUI();
            chart.LoadChartForSymbol("شركة الشارت", "7101", null);
            chart.Show();
            var quote = (Label)chart.Controls.Find("quote", true).Single();
            ServerFixture.WaitFor(() => quote.Text.Contains("الإغلاق"));
            Assert.Contains("الإغلاق " + bars[^1].Item4.ToString("0.00"), quote.Text);
            Assert.Contains("EMA20 " + Ema20(bars.Select(b => b.Item4)).ToString("0.00"), quote.Text);
            // Only the RSI label's presence is checked, not its value.
            Assert.Contains("RSI ", quote.Text);
            chart.Close();
        });
    }

    [Fact]
    public void LiquidityBreakoutScanReturnsItsColumnsForABreakingOutStock()
    {
        server.LoginAs(2);
        // 30 falling sessions to a swing low, then a steady climb; today closes at its high above the low's trigger
        var bars = new List<(double, double, double, double, long)>();
        // Closes run 20, 19.8, … down to 14.2 at i = 29, with that bar's low at 14.15.
        for (int i = 0; i < 30; i++) { double c = 20 - i * 0.2; bars.Add((c + 0.1, c + 0.15, c - 0.05, c, 5000)); }
        // Closes climb from 14.45 to 19.2 by 0.25. Highs alternate between close + 0.3 on odd
        // steps and close + 0.05 on even ones.
        for (int i = 1; i <= 20; i++) { double c = 14.2 + i * 0.25; bars.Add((c - 0.1, c + (i % 2 == 0 ? 0.05 : 0.3), c - 0.15, c, 5000)); }
        WriteHistory("7102", bars);
        double last = bars[^1].Item4;
        // Today opens at 19.2 and closes at its high of 19.6, on 9000 volume against 5000 in every
        // history session.
        WriteLive("7102", "شركة الاختراق", last, last + 0.4, last - 0.1, last + 0.4, 9000);
        using var table = StockChartUI.ScanLiquidityBreakouts(CancellationToken.None, false);
        // Names and their order are both compared, so adding or moving a column fails here.
        Assert.Equal(new[] { "Symbol", "Name", "EntryStatus", "Trend", "Last", "Flow", "EntryLevel", "Ema20", "Supertrend", "K", "D", "Distance", "SessionDate", "BreakDate", "SuperDate", "EmaDate" },
            table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray());
        var row = table.AsEnumerable().Single(r => (string)r["Symbol"] == "7102");
        Assert.Equal("اختراق مؤكد بالإغلاق", row["EntryStatus"]);
        // Last equals the live close of 19.6 (to six decimals), which shows the scan reads today's
        // live row rather than yesterday's history.
        Assert.Equal(last + 0.4, (double)row["Last"], 6);
        Assert.True((double)row["Flow"] > 0 && (double)row["K"] > (double)row["D"] && (double)row["Last"] > (double)row["EntryLevel"]);
        Assert.Equal(Today, (DateTime)row["SessionDate"]);
    }

    [Fact]
    public void SmartVwapRadarListsAStockThatCrossedItsVwap()
    {
        server.LoginAs(2);
        // 70 falling sessions to a low that Swing (55 each side) confirms, then 60 rising sessions back over the anchored VWAP
        var bars = new List<(double, double, double, double, long)>();
        // Closes fall from 60 by 0.3 to 39.3 at i = 69, with the low at 39.2. That low has 60 bars
        // after it, more than the 55 on each side the swing needs.
        for (int i = 0; i < 70; i++) { double c = 60 - i * 0.3; bars.Add((c + 0.2, c + 0.3, c - 0.1, c, 3000)); }
        // The rise runs from 39.5 to 51.3. The live row below then closes at 51.5, above the
        // anchored VWAP.
        for (int i = 0; i < 60; i++) { double c = 39.5 + i * 0.2; bars.Add((c - 0.1, c + 0.2, c - 0.2, c, 3000)); }
        WriteHistory("7103", bars);
        WriteLive("7103", "شركة الفيواب", bars[^1].Item4, bars[^1].Item4 + 0.3, bars[^1].Item4 - 0.1, bars[^1].Item4 + 0.2, 3000);
        ServerFixture.OnUi(() =>
        {
            using var radar = new StructureVwapForm();
            radar.Show();
            var grid = radar.Controls.OfType<DataGridView>().Single();
            ServerFixture.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(r => Convert.ToString(r.Cells["Symbol"].Value) == "7103"));
            var row = grid.Rows.Cast<DataGridViewRow>().SingleOrDefault(r => Convert.ToString(r.Cells["Symbol"].Value) == "7103");
            // If the row is missing, the message carries the radar's label texts for diagnosis.
            Assert.True(row != null, string.Join(" | ", radar.Controls.OfType<Label>().Select(l => l.Text)));
            Assert.Equal("صاعد", row!.Cells["Trend"].Value);
            Assert.True(Convert.ToDouble(row.Cells["DistancePct"].Value) > 0);
            Assert.True(Convert.ToDouble(row.Cells["Close"].Value) > Convert.ToDouble(row.Cells["VWAP"].Value));
            radar.Close();
        });
    }
}
