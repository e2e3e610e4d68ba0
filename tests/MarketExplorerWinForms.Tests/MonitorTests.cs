/*
 * Tests the per-stock monitors: the speculation monitor, the digital analyst and the liquidity
 * reversal watcher. WriteSeries turns a list of closes into history rows for the trading days
 * before the session, plus one live row for the session holding the last close. Each test writes a
 * series, and sometimes readings or samples, then opens the form for that symbol on the UI thread
 * and reads its private controls and tables through reflection with Get<T>. The expected values
 * are computed in the test from the same numbers the rows were built from.
 */
using System.Reflection;

namespace MarketExplorerWinForms.Tests;

// The per-stock monitors: the speculation monitor, the digital analyst and the liquidity reversal watcher.
[Collection("server")]
public sealed class MonitorTests(ServerFixture server)
{
    static T Get<T>(object form, string field) =>
        (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>The last trading day (Sunday–Thursday) up to today: the session of the written live row.</summary>
    static DateTime SessionDay()
    {
        // Friday and Saturday both step back to Thursday.
        var day = DateTime.Today;
        while (day.DayOfWeek is DayOfWeek.Friday or DayOfWeek.Saturday) day = day.AddDays(-1);
        return day;
    }

    /// <summary>History rows for the trading days before the session and the session's live row (the last close).</summary>
    void WriteSeries(string id, string name, IReadOnlyList<decimal> closes)
    {
        var days = new List<DateTime>();
        // Collects closes.Count − 1 Sunday–Thursday days before the session, oldest first. There
        // is one per history row, and the last close is left for the live row.
        for (var day = SessionDay().AddDays(-1); days.Count < closes.Count - 1; day = day.AddDays(-1))
            if (day.DayOfWeek is not (DayOfWeek.Friday or DayOfWeek.Saturday)) days.Insert(0, day);
        for (int i = 0; i < closes.Count; i++)
        {
            // Each open is the previous close, and the first row opens at its own close. High is
            // the larger of open and close times 1.01, and low is the smaller times 0.99. For 20 →
            // 20.2 that gives 20.402 and 19.8.
            decimal close = closes[i], open = i > 0 ? closes[i - 1] : close;
            var values = new (string, object?)[] { ("@id", id), ("@name", name), ("@date", i < days.Count ? days[i] : SessionDay().AddHours(10)), ("@open", open),
                ("@high", Math.Max(open, close) * 1.01m), ("@low", Math.Min(open, close) * 0.99m), ("@last", close) };
            // The final close goes to DailyPrice, stamped 10:00 on the session day.
            server.Execute(i < days.Count
                ? "INSERT INTO dbo.DailyPrice_History (ID, History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES (@id, @date, @open, @high, @low, @last, 100000)"
                : "INSERT INTO dbo.DailyPrice (ID, NAME, go1m_1, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES (@id, @name, @date, @open, @high, @low, @last, 100000)", values);
        }
    }

    /// <summary>
    /// Grows linearly by 1% of first per step, rounded to cents: 20 gives 20, 20.2, 20.4 … 27.8.
    /// </summary>
    static decimal[] Rising(int count, decimal first) => Enumerable.Range(0, count).Select(i => Math.Round(first * (1 + i * 0.01m), 2)).ToArray();

    [Fact]
    public void SpeculationMonitorShowsPriceAndTheTechnicalSnapshotPublishedForTheSession()
    {
        server.LoginAs(2);
        var closes = Rising(40, 20m);
        WriteSeries("4101", "مراقبة صاعدة", closes);
        // the session's readings: a dip under the previous close, then the live price, at which the indicators are taken
        server.WriteReadings("4101", "مراقبة صاعدة", new[] { (SessionDay().AddHours(10), closes[^2] * 0.98m, 50_000L), (SessionDay().AddHours(11), closes[^1], 100_000L) });
        ServerFixture.OnUi(() =>
        {
            using var form = new Speculation_Monitor("4101");
            form.Show();
            var analysis = Get<RichTextBox>(form, "monitorAnalysis");
            ServerFixture.WaitFor(() => analysis.Text.Contains("الحالة الفنية"));

            // 0.00## shows two to four decimals, so 27.8 is shown as 27.80.
            Assert.Equal("السعر الحالي\n" + closes[^1].ToString("0.00##"), Get<Label>(form, "monitorPrice").Text);
            using var saved = MarketExplorer.Database.ExecuteQuery("SELECT SessionDate, SourcePrice, EMA20 FROM dbo.StockTechnicalSnapshot WHERE Symbol = 4101");
            Assert.Equal(SessionDay(), Convert.ToDateTime(saved.Rows[0]["SessionDate"]).Date);
            Assert.Equal(closes[^1], Convert.ToDecimal(saved.Rows[0]["SourcePrice"]));
            // every session closes higher: no loss, so RSI(14) is 100, and the price stands above its averages
            Assert.Contains("القوة النسبية RSI (14): 100.00 | تشبع شرائي", analysis.Text);
            // EMA20 is compared through the value the form saved, formatted the same way.
            Assert.Contains("المتوسط الأسي 20: " + Convert.ToDecimal(saved.Rows[0]["EMA20"]).ToString("0.00##") + " | السعر فوقه", analysis.Text);
            Assert.Contains("الحالة الفنية: مطابق للسعر والجلسة", analysis.Text);
        });
    }

    [Fact]
    public void SpeculationMonitorReportsAnUnknownSymbol()
    {
        server.LoginAs(2);
        ServerFixture.OnUi(() =>
        {
            // 4999 has no rows written.
            using var form = new Speculation_Monitor("4999");
            form.Show();
            var status = Get<Label>(form, "monitorStatus");
            ServerFixture.WaitFor(() => status.Text.Contains("فشل التحديث"));
            Assert.Contains("لا يوجد سعر حالي للرمز 4999", status.Text);
        });
    }

    [Fact]
    public void DigitalAnalystShowsPriceLevelsAndHistory()
    {
        server.LoginAs(2);
        var closes = new[] { 40m, 41m, 40.5m, 42m, 41.2m, 43m, 42.4m, 44m, 43.1m, 45m, 44.2m, 46m };
        WriteSeries("4102", "تحليل رقمي", closes);
        ServerFixture.OnUi(() =>
        {
            using var form = new DigitalStockAnalysisForm("4102");
            form.Show();
            var levels = Get<DataGridView>(form, "levels");
            ServerFixture.WaitFor(() => levels.Rows.Count > 0);

            Assert.Equal("مستكشف السوق\nآخر سعر: 46", Get<Label>(form, "priceCard").Text);
            // الارتكاز: the floor pivot of the previous session, (H + L + C) / 3
            decimal open = closes[^3], close = closes[^2];
            decimal pivot = Math.Round((Math.Max(open, close) * 1.01m + Math.Min(open, close) * 0.99m + close) / 3m, 4);
            var row = levels.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[0].Value) == "الارتكاز");
            Assert.Equal(pivot.ToString("0.####"), Convert.ToString(row.Cells[1].Value));
            // The 12 closes give 11 history rows, and the twelfth is the live row.
            Assert.Contains("العينة: 11 جلسة صالحة", Get<RichTextBox>(form, "tradingRange").Text);
        });
    }

    [Fact]
    public void DigitalAnalystSaysSoWhenTheStockHasNoHistory()
    {
        server.LoginAs(2);
        // A single close produces only the live row and no history.
        WriteSeries("4103", "بلا تاريخ", new[] { 12.5m });
        ServerFixture.OnUi(() =>
        {
            using var form = new DigitalStockAnalysisForm("4103");
            form.Show();
            var range = Get<RichTextBox>(form, "tradingRange");
            ServerFixture.WaitFor(() => range.Text.Contains("البيانات التاريخية"));
            Assert.Equal("مستكشف السوق\nآخر سعر: 12.5", Get<Label>(form, "priceCard").Text);
            Assert.Contains("لا توجد جلسات تاريخية صالحة حتى يوم الخادم الحالي.", range.Text);
            Assert.Equal("لا تتوفر جلسات تاريخية كافية لاستخراج قمم وقيعان موجية.", Get<RichTextBox>(form, "waves").Text);
        });
    }

    [Fact]
    public void MainWindowMenuOpensTheLiquidityWatcherWithReadingsFromTheSamples()
    {
        server.LoginAs(2);
        WriteSeries("4104", "راصد السيولة", Rising(10, 30m));
        var session = SessionDay();
        (int Minutes, decimal Open, decimal High, decimal Low, decimal Last, long Volume)[] samples = { (0, 32m, 32.4m, 31.8m, 31.9m, 10000L), (30, 32m, 32.6m, 31.8m, 32.5m, 25000L) };
        foreach (var s in samples)
            server.Execute("INSERT INTO dbo.LiquidityWatcherSample (ID, ObservedAt, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES ('4104', @at, @o, @h, @l, @c, @v)",
                ("@at", session.AddHours(10).AddMinutes(s.Minutes)), ("@o", s.Open), ("@h", s.High), ("@l", s.Low), ("@c", s.Last), ("@v", s.Volume));

        ServerFixture.OnUi(() =>
        {
            using var main = new MarketWatchForm();
            main.Show();
            var grid = (DataGridView)main.Controls.Find("dgvMarket", true)[0];
            ServerFixture.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(r => Convert.ToString(r.Cells["📌 الرمز"].Value) == "4104"));
            // Waits for the grid's first load to finish.
            ServerFixture.WaitFor(() => main.Controls.Find("lblStatus", true)[0].Text.StartsWith("عدد الأسهم")); // the load has picked its first row
            // the menu item is on the grid; it opens the watcher through the form's own entry point for the row's stock
            Assert.Contains(grid.ContextMenuStrip!.Items.Cast<ToolStripItem>(), i => i.Text == "💧 راصد انعكاس السيولة");
            // The watcher is opened through its static entry point instead of clicking the menu
            // item.
            LiquidityWatcherForm.OpenForStock(main, "4104", "راصد السيولة");

            using var watcher = Application.OpenForms.OfType<LiquidityWatcherForm>().Single(f => f.Symbol == "4104");
            var summary = Get<Label>(watcher, "summary");
            ServerFixture.WaitFor(() => summary.Text.StartsWith("جلسة"));
            Assert.Contains("عدد القراءات: 2", summary.Text);
            // The last sample's LAST is 32.5.
            Assert.Contains("سعر آخر قراءة: 32.50", summary.Text);
            // اليومية: the signed money flow of the observed session candle, ((C−L)−(H−C))/(H−L) × VOLUME × (H+L+C)/3
            var last = samples[^1];
            // For the 10:30 sample, ((0.7 − 0.1) / 0.8) × 25000 × 32.3 = 0.75 × 25000 × 32.3 =
            // 605625.
            decimal flow = ((last.Last - last.Low) - (last.High - last.Last)) / (last.High - last.Low) * last.Volume * ((last.High + last.Low + last.Last) / 3m);
            var table = Get<DataTable>(watcher, "table");
            // The row with the highest SampleId must hold the flow rounded to two decimals.
            Assert.Equal(Math.Round(flow, 2), Convert.ToDecimal(table.Select("", "SampleId DESC")[0]["اليومية"]));
        });
    }

    [Fact]
    public void LiquidityWatcherSaysSoWhenNoReadingsAreStored()
    {
        server.LoginAs(2);
        WriteSeries("4105", "بلا قراءات", Rising(5, 15m));
        ServerFixture.OnUi(() =>
        {
            using var owner = new Form();
            // Any Form serves as owner here. It is never shown.
            LiquidityWatcherForm.OpenForStock(owner, "4105", "بلا قراءات");
            using var watcher = Application.OpenForms.OfType<LiquidityWatcherForm>().Single(f => f.Symbol == "4105");
            var summary = Get<Label>(watcher, "summary");
            // With no stored samples, the summary must equal this exact sentence.
            ServerFixture.WaitFor(() => summary.Text == "لا توجد قراءات محفوظة لهذا السهم.");
        });
    }
}
