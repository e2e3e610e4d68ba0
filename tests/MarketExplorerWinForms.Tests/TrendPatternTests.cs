/*
 * Covers the listed tools by writing bars and opening each form, apart from the detector test,
 * which builds Candle lists in memory and calls PatternDetector directly without the database.
 * WriteBars puts the bars on the latest Sunday–Thursday days, archives all but the last, and makes
 * the last the live DailyPrice row stamped at 11:00. Breakout gives the series that the analyser,
 * the fibo scanner and the watchlist are each expected to flag. In the UI tests, login and writes
 * run inside the OnUi callback.
 */
using System.Reflection;
using ScottPlot.Plottable;

namespace MarketExplorerWinForms.Tests;

// The trend analyser and its chart, the smart-opportunity (fibo) scanner, the bullish candle scanner and its
// pattern detector, the Wolfe watchlist.
[Collection("server")]
public sealed class TrendPatternTests(ServerFixture server)
{
    /// <summary>
    /// Looks only at the form's own type, so a private field declared on a base class is not found
    /// and the ! leads to a NullReferenceException.
    /// </summary>
    static T Get<T>(object form, string field) =>
        (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>Trading days (Sunday–Thursday) ending at the latest one up to today.</summary>
    static List<DateTime> TradingDays(int count)
    {
        var days = new List<DateTime>();
        // Counts back from DateTime.Today in local time, skipping Fridays and Saturdays; Insert(0)
        // keeps the oldest day first, so on a Saturday the last day is Thursday.
        for (var day = DateTime.Today; days.Count < count; day = day.AddDays(-1))
            if (day.DayOfWeek is not (DayOfWeek.Friday or DayOfWeek.Saturday)) days.Insert(0, day);
        return days;
    }

    /// <summary>History rows for all bars but the last (also the last when archiveLast), which is the session's live row.</summary>
    void WriteBars(string id, string name, IReadOnlyList<(double O, double H, double L, double C, long V)> bars, bool archiveLast = false)
    {
        // One date per bar, including the live last bar.
        var days = TradingDays(bars.Count);
        (string, object?)[] Values(int i) => new (string, object?)[] { ("@id", id), ("@name", name), ("@date", i < bars.Count - 1 ? days[i] : days[i].AddHours(11)),
            ("@o", bars[i].O), ("@h", bars[i].H), ("@l", bars[i].L), ("@c", bars[i].C), ("@v", bars[i].V) };
        // The last bar is archived too only when archiveLast is set; the archived copy then also
        // carries the 11:00 time.
        for (int i = 0; i < bars.Count - (archiveLast ? 0 : 1); i++)
            server.Execute("INSERT INTO dbo.DailyPrice_History (ID, History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES (@id, @date, @o, @h, @l, @c, @v)", Values(i));
        // The live row takes the last bar's prices and its 11:00 stamp.
        server.Execute("INSERT INTO dbo.DailyPrice (ID, NAME, go1m_1, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES (@id, @name, @date, @o, @h, @l, @c, @v)", Values(bars.Count - 1));
    }

    /// <summary>
    /// 170 sessions climbing in a zigzag (+0.6%, +0.6%, −0.75%), then today closes 2.5% up, above the 20-session high,
    /// on 2.5× the volume: a 20-session breakout in a daily and weekly uptrend.
    /// </summary>
    static List<(double O, double H, double L, double C, long V)> Breakout()
    {
        var bars = new List<(double, double, double, double, long)>();
        // Each bar opens at the previous close, starting from 20.
        double close = 20;
        for (int i = 0; i < 170; i++)
        {
            double open = close;
            // Two rises of 0.6% and one fall of 0.75% per three bars, 1.006² × 0.9925 ≈ 1.0044,
            // with the last bar (i == 169) instead rising 2.5%; closes are rounded to three
            // decimals.
            close = Math.Round(open * (i == 169 ? 1.025 : i % 3 == 2 ? 0.9925 : 1.006), 3);
            // Highs and lows lie 1% beyond the body, and only the last bar trades 250,000 against
            // 100,000.
            bars.Add((open, Math.Round(Math.Max(open, close) * 1.01, 3), Math.Round(Math.Min(open, close) * 0.99, 3), close, i == 169 ? 250_000 : 100_000));
        }
        return bars;
    }

    /// <summary>
    /// Each control comes before its descendants, so Single over chart controls sees the whole
    /// tree.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    [Fact]
    public void TrendAnalyzerListsTheBreakoutAndChartsItsCandles()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            var bars = Breakout();
            WriteBars("8801", "اتجاه صاعد", bars);
            using var form = new TrendAnalyzerForm();
            form.Show();
            var grid = Get<DataGridView>(form, "dgvStocks");
            ServerFixture.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(r => Convert.ToString(r.Cells["الرمز"].Value) == "8801"), 60);
            var row = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["الرمز"].Value) == "8801");
            // Compares the cell's Value, not its formatted text.
            Assert.Equal("جاهز اختراق", row.Cells["حالة الفرصة"].Value);

            // The chart is read after the symbol is typed into the search box, and the assertions
            // expect it to show 8801.
            Get<TextBox>(form, "txtStockSearch").Text = "8801";
            var chart = All(form).OfType<ScottPlot.FormsPlot>().Single();
            var candles = chart.Plot.GetPlottables().OfType<FinancePlot>().First();
            // Skip(150) of 170 bars leaves the last 20 closes, the span the candles and the
            // 20-point EMA series are expected to cover.
            Assert.Equal(bars.Skip(150).Select(b => b.C), candles.OHLCs.Select(o => o.Close));
            Assert.Equal(DateTime.Today, candles.OHLCs.Last().DateTime);
            Assert.Contains(chart.Plot.GetPlottables().OfType<ScatterPlot>(), s => s.Label == "EMA 20" && s.Xs.Length == 20);
            form.Close();
        });
    }

    [Fact]
    public void FiboScannerListsTheTwentySessionBreakout()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            // the scanner reads the archive only: today's breakout session is archived as well as live
            WriteBars("8802", "اختراق فيبو", Breakout(), archiveLast: true);
            using var form = new FiboTrendAnalyzerForm();
            form.Show();
            var grid = Get<DataGridView>(form, "dgvStocks");
            // Waits for the column as well as the row, since indexing a column that is not yet
            // built throws.
            ServerFixture.WaitFor(() => grid.Columns.Contains("الإشارة") && grid.Rows.Cast<DataGridViewRow>().Any(r => Convert.ToString(r.Cells["الرمز"].Value) == "8802"), 60);
            var row = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["الرمز"].Value) == "8802");
            Assert.EndsWith("اختراق 20 جلسة", Convert.ToString(row.Cells["الإشارة"].Value));
            form.Close();
        });
    }

    /// <summary>Falling bearish sessions, a point lower each, down to a close of 81 (open half a point above).</summary>
    static List<Candle> Falling(int count) => Enumerable.Range(0, count).Select(i => 81.0 + count - 1 - i)
        .Select((c, i) => new Candle(new DateTime(2026, 1, 1).AddDays(i), c + 0.5, c + 0.8, c - 0.3, c)).ToList();

    /// <summary>
    /// Twenty falling sessions by default.
    /// </summary>
    static List<Candle> Then(params (double O, double H, double L, double C)[] bars) => Then(20, bars);

    static List<Candle> Then(int falling, params (double O, double H, double L, double C)[] bars)
    {
        var list = Falling(falling);
        // Each added bar is dated a day after the last one in the list.
        foreach (var b in bars) list.Add(new Candle(list[^1].Date.AddDays(1), b.O, b.H, b.L, b.C));
        return list;
    }

    [Fact]
    public void PatternDetectorFindsEachBullishPatternAndNoneOnAFlatSeries()
    {
        // Opens 82 and closes 79, a long bearish body just above the falling run's last close of
        // 81, inside which the harami bars sit.
        var bigBear = (82.0, 82.2, 78.8, 79.0);
        // Each case turns on a single Detect flag; the flag's position selects the pattern, e.g.
        // the fourth for engulfing and the fifth for two rabbits.
        var cases = new (string Name, List<Candle> Bars, Func<PatternDetector, DetectionResult> Detect)[]
        {
            ("Bullish Engulfing", Then((80.8, 82.0, 80.6, 81.9)), d => d.Detect(false, false, false, true, false)),
            ("Bullish Harami Cross", Then(bigBear, (80.5, 81.0, 80.0, 80.52)), d => d.Detect(false, true, false, false, false)),
            ("Bullish Harami", Then(bigBear, (80.0, 81.2, 79.4, 80.4)), d => d.Detect(true, false, false, false, false)),
            ("Bullish Doji Star", Then(bigBear, (78.0, 78.5, 77.5, 78.02), (78.3, 81.2, 78.1, 81.0)), d => d.Detect(false, false, true, false, false)),
            ("Bullish Two Rabbits", Then((80.0, 80.8, 79.6, 80.3), (80.3, 81.1, 79.9, 80.6)), d => d.Detect(false, false, false, false, true)),
        };
        foreach (var (name, bars, detect) in cases)
        {
            // A new detector over each case's own bars.
            var found = detect(new PatternDetector(bars));
            Assert.True(found != null, name);
            Assert.Equal(name, found!.PatternName);
            // The pattern must be reported on the last bar, not earlier in the falling run.
            Assert.Equal(bars.Count - 1, found.PatternIndex);
        }

        // Thirty identical bars with no body, checked with every flag on.
        var flat = Enumerable.Range(0, 30).Select(i => new Candle(new DateTime(2026, 1, 1).AddDays(i), 10, 10.1, 9.9, 10)).ToList();
        Assert.Null(new PatternDetector(flat).Detect(true, true, true, true, true));
    }

    [Fact]
    public void BullishScannerListsTheEngulfingOfTheLatestSession()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            // archive only: falling sessions ending yesterday in a bullish engulfing on double volume
            var bars = Then(40, (80.8, 82.0, 80.6, 81.95));
            var today = DateTime.UtcNow.AddHours(3).Date;
            // Both symbols get the same bars; 8893 shares the "88" prefix for the search steps
            // below.
            foreach (var symbol in new[] { "8803", "8893" })
                for (int i = 0; i < bars.Count; i++)
                    server.Execute("INSERT INTO dbo.DailyPrice_History (ID, History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES (@id, @d, @o, @h, @l, @c, @v)", ("@id", symbol),
                        ("@d", today.AddDays(i - bars.Count)), ("@o", bars[i].Open), ("@h", bars[i].High), ("@l", bars[i].Low), ("@c", bars[i].Close), ("@v", i == bars.Count - 1 ? 200_000 : 100_000));
            using var form = new BullishPatternsForm();
            form.Show();
            // searched by symbol: the session filters leave it out once another test archives a later session
            Get<TextBox>(form, "txtSearch").Text = "8803";
            var grid = Get<DataGridView>(form, "dgv");
            // Rows are bound to objects; a missing property throws, and a row without a bound item
            // gives null.
            static object? Prop(DataGridViewRow r, string name) => r.DataBoundItem?.GetType().GetProperty(name)!.GetValue(r.DataBoundItem);
            ServerFixture.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(r => (string?)Prop(r, "Symbol") == "8803"), 60);
            var row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string?)Prop(r, "Symbol") == "8803");
            Assert.Equal("الابتلاع الصاعد", Prop(row, "Pattern"));
            Assert.Equal("SETUP", Prop(row, "StatusCode"));
            // The Symbol column's formatted value must match the bound property.
            Assert.Equal("8803", Convert.ToString(row.Cells["Symbol"].FormattedValue)); // the cells show their fields

            // the last of the listed rows selected, then an unknown symbol typed over the search: fewer rows, then none
            Get<TextBox>(form, "txtSearch").Text = "88";
            // Puts the current cell on the last row so the filter below must clear a selected row.
            grid.CurrentCell = grid.Rows[grid.Rows.Count - 1].Cells["Symbol"];
            // "889" still matches 8893; "8899" matches nothing.
            foreach (var typed in new[] { "889", "8899" }) Get<TextBox>(form, "txtSearch").Text = typed;
            // Lets pending grid and selection events run before the empty state is checked.
            Application.DoEvents();
            Assert.Empty(grid.Rows.Cast<DataGridViewRow>());
            Assert.StartsWith("لا توجد نتيجة محددة", Get<TextBox>(form, "txtDetails").Text);
            form.Close();
        });
    }

    [Fact]
    public void WolfeWatchlistListsTheBreakoutWithItsAnalysis()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            WriteBars("8804", "اختراق ولفي", Breakout());
            using var form = new WolfeWatchlistForm();
            form.Show();
            var grid = Get<DataGridView>(form, "dgvWatchlist");
            ServerFixture.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(r => Convert.ToString(r.Cells["رقم الشركة"].Value) == "8804"), 60);
            // Keeps the bound DataRowView so later reads see columns that fill in after the row
            // first appears.
            var row = (DataRowView)grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["رقم الشركة"].Value) == "8804").DataBoundItem;
            // the analysis reads the stock's stored sessions (three-part names, INDEX hint) as well as the scan's row
            ServerFixture.WaitFor(() => row["ATR_14"] != DBNull.Value && Convert.ToString(row["حالة الاختراق"]) != "");
            // Read only after both the ATR and the breakout status are filled.
            Assert.StartsWith("اختراق", Convert.ToString(row["حالة الاختراق"]));
            form.Close();
        });
    }
}
