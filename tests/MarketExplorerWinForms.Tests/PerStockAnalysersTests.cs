/*
 * Checks three per-stock windows, StockVisualAnalysisForm, Enter_Day and StockGuideForm, against
 * the shared server fixture. Each test logs in as user 2, seeds price rows for its own symbol
 * (5101 to 5107), opens the window and waits until a status label or grid shows the load has
 * finished. It then reads private controls through reflection and compares them with values
 * recomputed from the same seeded series. The short-history tests check the warning text and the
 * empty grid instead.
 */
using System.Reflection;

namespace MarketExplorerWinForms.Tests;

/// <summary>The per-stock windows: the smart analyser, the targets window and the stock guide.</summary>
[Collection("server")]
public sealed class PerStockAnalysersTests(ServerFixture server)
{
    /// <summary>
    /// Reads a private instance field by name. A wrong name makes GetField return null, and the
    /// null-forgiving access then throws NullReferenceException instead of failing an assertion, so
    /// these names must match the forms' fields.
    /// </summary>
    private static T Field<T>(object form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    /// <summary>
    /// A rising sine wave rounded to cents: 20 plus a swing of ±3 with a period of about 38
    /// sessions, drifting up 0.05 per session. For example, i = 0 gives 20.00 and i = 6 gives 20 +
    /// 3·sin(1) + 0.30 ≈ 22.82.
    /// </summary>
    private static List<decimal> Wave(int count) =>
        Enumerable.Range(0, count).Select(i => Math.Round(20m + 3m * (decimal)Math.Sin(i / 6.0) + i * 0.05m, 2)).ToList();

    /// <summary>Closed candles with their own highs and lows, one per weekday ending yesterday.</summary>
    private void WriteCandles(string symbol, IReadOnlyList<(decimal Open, decimal High, decimal Low, decimal Close)> bars)
    {
        // Walks back from yesterday and skips Fridays and Saturdays, which these tests treat as
        // days without a session. Inserting at the front keeps the dates ascending, so bars[0]
        // gets the oldest date. On a Sunday with two bars, Saturday and Friday are skipped and the
        // dates become Wednesday, Thursday.
        var days = new List<DateTime>();
        for (var day = DateTime.Today.AddDays(-1); days.Count < bars.Count; day = day.AddDays(-1))
            if (day.DayOfWeek is not (DayOfWeek.Friday or DayOfWeek.Saturday)) days.Insert(0, day);
        // Each bar becomes one DailyPrice_History row with a fixed volume of 100000 and a CHG of
        // 0. The values are bound as parameters.
        for (int i = 0; i < bars.Count; i++)
            server.Execute("INSERT INTO dbo.DailyPrice_History (ID, History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME, CHG) VALUES (@id, @date, @open, @high, @low, @last, 100000, 0)",
                ("@id", symbol), ("@date", days[i]), ("@open", bars[i].Open), ("@high", bars[i].High), ("@low", bars[i].Low), ("@last", bars[i].Close));
    }

    /// <summary>
    /// Keys each results row by its first cell and joins its second and third cells with "|". A
    /// repeated label keeps its first row only. Convert.ToString turns a null cell into an empty
    /// string, which is why expectations below end in "|" when the third column is blank.
    /// </summary>
    private static Dictionary<string, string> Results(StockVisualAnalysisForm form) =>
        Field<DataGridView>(form, "dgvResults").Rows.Cast<DataGridViewRow>()
            .GroupBy(r => Convert.ToString(r.Cells[0].Value)!).ToDictionary(g => g.Key, g => Convert.ToString(g.First().Cells[1].Value) + "|" + Convert.ToString(g.First().Cells[2].Value));

    [Fact]
    public void SmartAnalyserAnalysesTheSymbolItIsOpenedWith()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            var closes = Wave(70);
            server.WritePrices("5101", "تحليل ذكي", closes);
            using var form = new StockVisualAnalysisForm("5101");
            form.Show();
            var status = Field<Label>(form, "lblStatus");
            // The grid is read only after the status reports the symbol as analysed. Reading it
            // earlier could see an empty or partly filled grid.
            ServerFixture.WaitFor(() => status.Text.StartsWith("تم تحليل السهم 5101"));

            // the last 60 closed sessions (the live row is not history): the price is the last closed one
            var history = closes.Take(closes.Count - 1).ToList();
            var results = Results(form);
            // history drops the final of the 70 closes, so the expected price is closes[68] in N2
            // form with an empty third cell.
            Assert.Equal(history.Last().ToString("N2") + "|", results["السعر الحالي"]);
            // price channel over 14 sessions: highs are max(open, close) × 1.01 as written
            var highs = history.Select((c, i) => Math.Max(i > 0 ? history[i - 1] : c, c) * 1.01m).ToList();
            // The maximum of the final 14 highs is converted to double before N2 formatting, so
            // the expectation follows double formatting, not decimal.
            Assert.Equal(((double)highs.Skip(highs.Count - 14).Max()).ToString("N2") + "|", results["قناة السعر العليا"]);
            // Only the presence of an RSI row is checked, not its value.
            Assert.Contains("RSI", results.Keys);
        });
    }

    [Fact]
    public void SmartAnalyserStopsRefreshingWhenClosed()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            server.WritePrices("5107", "إغلاق المحلل", Wave(70));
            // The form is not wrapped in using because it is closed explicitly below, and the test
            // then inspects what Close left behind.
            var form = new StockVisualAnalysisForm("5107");
            form.Show();
            ServerFixture.WaitFor(() => Field<Label>(form, "lblStatus").Text.StartsWith("تم تحليل السهم 5107"));
            var timer = Field<System.Windows.Forms.Timer>(form, "refreshTimer");
            var icon = Field<NotifyIcon>(form, "notificationIcon");
            // The refresh timer must be running while the window is open and stopped by Close, and
            // the tray icon's Icon must be cleared.
            Assert.True(timer.Enabled);
            form.Close();
            Assert.False(timer.Enabled);
            Assert.Null(icon.Icon);
            // a later database failure no longer reaches the closed window's tray balloon
            var connectionError = (Delegate?)typeof(MarketExplorer.Database).GetField("OnConnectionError", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null);
            Assert.DoesNotContain(form, connectionError?.GetInvocationList().Select(d => d.Target) ?? []);
        });
    }

    [Fact]
    public void SmartAnalyserWarnsWhenHistoryIsShort()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            // Four closes are too few for the analysis. The status must show the insufficient-data
            // text and the results grid must stay empty.
            server.WritePrices("5102", "تاريخ قصير", new[] { 10m, 10.2m, 10.1m, 10.3m });
            using var form = new StockVisualAnalysisForm("5102");
            form.Show();
            var status = Field<Label>(form, "lblStatus");
            ServerFixture.WaitFor(() => status.Text == "بيانات غير كافية");
            Assert.Equal(0, Field<DataGridView>(form, "dgvResults").Rows.Count);
        });
    }

    [Fact]
    public void TargetsWindowShowsTheResistanceAboveTheLastPrice()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            // Bar 4 gets a spike high of 12, and every other high is max(open, close) + 0.05. That
            // makes 12 the one level well above the last close of 10.1.
            decimal[] closes = { 10m, 10.1m, 10.2m, 10.3m, 10.4m, 10.3m, 10.2m, 10.1m, 10m, 10.1m, 10m, 10.1m };
            var bars = closes.Select((c, i) =>
            {
                // Each bar opens at the previous close; the first bar opens at its own close. For
                // example, bar 4 has open 10.3, close 10.4, high 12 and low 10.25.
                decimal open = i > 0 ? closes[i - 1] : c;
                return (open, i == 4 ? 12m : Math.Max(open, c) + 0.05m, Math.Min(open, c) - 0.05m, c);
            }).ToList();
            WriteCandles("5103", bars);
            using var form = new Enter_Day("5103", "أهداف");
            form.Show();
            var status = Field<Label>(form, "lblStatus");
            ServerFixture.WaitFor(() => status.Text.StartsWith("عدد الأهداف"));
            var rows = Field<DataGridView>(form, "grid").Rows.Cast<DataGridViewRow>().ToList();
            // Single requires exactly one row sourced from a previous resistance.
            var resistance = rows.Single(r => Convert.ToString(r.Cells["Source"].Value)!.Contains("مقاومة سابقة"));
            Assert.Equal(12m.ToString("N2"), resistance.Cells["Target"].Value);
            // The distance is the percent gain from the last close: 100 × (12 / 10.1 − 1) ≈ 18.81.
            Assert.Equal((100m * (12m / 10.1m - 1m)).ToString("N2"), resistance.Cells["Distance"].Value);
        });
    }

    [Fact]
    public void TargetsWindowWarnsWhenHistoryIsShort()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            // Only two candles are written, so the window must report insufficient data and leave
            // its grid empty.
            WriteCandles("5104", new[] { (10m, 10.2m, 9.9m, 10.1m), (10.1m, 10.3m, 10m, 10.2m) });
            using var form = new Enter_Day("5104", "قصير");
            form.Show();
            var status = Field<Label>(form, "lblStatus");
            ServerFixture.WaitFor(() => status.Text.StartsWith("بيانات غير كافية"));
            Assert.Equal(0, Field<DataGridView>(form, "grid").Rows.Count);
        });
    }

    [Fact]
    public void StockGuideShowsTheSnapshotOfTheWrittenRows()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            var closes = Wave(60);
            server.WritePrices("5105", "مرشد", closes, latestSession: true);
            using var form = new StockGuideForm("5105");
            form.Show();
            var signals = Field<DataGridView>(form, "gridSignals");
            ServerFixture.WaitFor(() => signals.Rows.Count > 0);

            Assert.Contains("مرشد (5105)", Field<Label>(form, "lblHeader").Text);
            // The header must carry the name with the symbol in parentheses, and the last written
            // close.
            Assert.Contains("آخر سعر " + closes.Last().ToString("N2"), Field<Label>(form, "lblHeader").Text);
            // the 20-session high before today's candle: highs are max(open, close) × 1.01 as written
            var highs = closes.Select((c, i) => Math.Max(i > 0 ? closes[i - 1] : c, c) * 1.01m).ToList();
            var top = signals.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[0].Value) == "قمة 20 جلسة سابقة");
            // Skip(count − 21).Take(20) keeps highs 39 to 58 of the 60, which are the twenty
            // before today's candle, and excludes today's own high.
            Assert.Equal(highs.Skip(highs.Count - 21).Take(20).Max().ToString("N2"), top.Cells[2].Value);
            Assert.NotEmpty(Field<TextBox>(form, "txtGuidance").Text);
            Assert.True(Field<DataGridView>(form, "gridLevels").Rows.Count > 0);
        });
    }

    [Fact]
    public void StockGuideSaysWhatShortHistoryCannotRead()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            // Three closes are written. The launch-radar row must explain in its fifth column that
            // at least 51 sessions are needed.
            server.WritePrices("5106", "مرشد قصير", new[] { 10m, 10.2m, 10.1m });
            using var form = new StockGuideForm("5106");
            form.Show();
            var signals = Field<DataGridView>(form, "gridSignals");
            ServerFixture.WaitFor(() => signals.Rows.Count > 0);
            var launch = signals.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[0].Value)!.StartsWith("رادار الانطلاقة"));
            Assert.Equal("يلزم 51 جلسة على الأقل.", launch.Cells[4].Value);
        });
    }
}
