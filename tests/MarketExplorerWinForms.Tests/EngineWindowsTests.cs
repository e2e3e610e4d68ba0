/*
 * Tests for scan windows that each build their expectation by running the same engine on the bars
 * DailyScanForm.ReadDailyBarsAsync reads back after server.WritePrices stores closes. Scan shows
 * the form, waits for its status label to report a finished or failed scan, and returns the grid's
 * DataTable. Private fields (status, grid, allGrid, cache) and the OpenStock method are reached by
 * reflection, so renaming them breaks these tests. The Weinstein and early launch tests also open
 * the per-stock window that OpenStock creates and expect exactly one such form to be open.
 */
using System.Data;
using System.Reflection;
using MarketExplorerWinForms.Helpers;

namespace MarketExplorerWinForms.Tests;

// The windows written on existing engines, each created as its opener creates it.
[Collection("server")]
public sealed class EngineWindowsTests(ServerFixture server)
{
    /// <summary>
    /// The declaring type is passed explicitly because GetField does not return private fields
    /// declared on a base class when asked on a derived type. A wrong name gives a null, and the
    /// cast then throws.
    /// </summary>
    static T Get<T>(Type type, object form, string field) => (T)type.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>Shows the window, waits for its scan and returns its grid's table and status text.</summary>
    static (DataTable Table, string Status) Scan(DailyScanForm form)
    {
        // Showing the form is the only step the test takes before polling for a scan result.
        form.Show();
        var status = Get<Label>(typeof(DailyScanForm), form, "status");
        // The wait ends on either the 'عدد النتائج' (result count) prefix or the 'تعذر' (failed)
        // prefix. The second argument, 60, is the limit passed to WaitFor.
        ServerFixture.WaitFor(() => status.Text.StartsWith("عدد النتائج") || status.Text.StartsWith("تعذر"), 60);
        // This assumes the grid is bound directly to a DataTable.
        return ((DataTable)Get<DataGridView>(typeof(DailyScanForm), form, "grid").DataSource, status.Text);
    }

    /// <summary>
    /// Single makes the test fail when the symbol is missing or listed twice. Convert.ToString lets
    /// numeric symbol columns compare as text.
    /// </summary>
    static DataRow RowOf(DataTable table, string column, string symbol) => table.Rows.Cast<DataRow>().Single(r => Convert.ToString(r[column]) == symbol);

    /// <summary>
    /// The async read runs through Task.Run so that blocking on it from the UI thread does not wait
    /// on continuations that need that same thread.
    /// </summary>
    static DailyScanForm.StockBars StoredBars(string symbol) => Task.Run(DailyScanForm.ReadDailyBarsAsync).GetAwaiter().GetResult().Single(s => s.Symbol == symbol);

    /// <summary>Rises 30 sessions by step, falls 20 by 0.8 × step, repeated.</summary>
    static decimal[] Zigzag(int count)
    {
        // Each full cycle is 30 rises of 0.2 (20 to 26.0) and 20 falls of 0.16 (down to 22.8), a
        // net gain of 2.8 per 50 sessions.
        var closes = new List<decimal>(); decimal price = 20m;
        while (closes.Count < count)
        {
            // The count checks inside both legs let a series stop partway through a leg.
            for (int i = 0; i < 30 && closes.Count < count; i++) closes.Add(Math.Round(price += 0.2m, 2));
            for (int i = 0; i < 20 && closes.Count < count; i++) closes.Add(Math.Round(price -= 0.16m, 2));
        }
        return closes.ToArray();
    }

    [Fact]
    public void FibonacciStructureListsTheLatestBreakWithItsRetracementZone()
    {
        server.LoginAs(2);
        // 130 closes are two full cycles (ending at 25.6) plus 30 rises to 31.6, so the series
        // ends on an upswing.
        server.WritePrices("4501", "هيكل فيبو", Zigzag(130));
        ServerFixture.OnUi(() =>
        {
            using var form = new FibonacciStructureForm();
            var (table, _) = Scan(form);
            // The expectation is the engine run with 1.5 on the same stored bars, so this checks
            // how the form maps the last setup into its row, not the engine's math.
            var bars = StoredBars("4501").Bars.Select(b => new FibonacciStructureEngine.Bar(b.Date, (double)b.Open, (double)b.High, (double)b.Low, (double)b.Close)).ToArray();
            var setup = FibonacciStructureEngine.Analyze(bars, 1.5, CancellationToken.None).Last();
            var row = RowOf(table, "الرمز", "4501");
            Assert.Equal("BOS", row["نوع الكسر"]);
            Assert.Equal(Math.Round(setup.Fib(.618), 2), row["فيبو 61.8%"]);
            Assert.Equal(Math.Round(setup.ZoneLow, 2), row["المنطقة من"]);
            Assert.Equal(FibonacciStructureForm.StateText(setup.State), row["الحالة"]);
            form.Close();
        });
    }

    [Fact]
    public void FibonacciZonesListsTheThreeZonesOfTheLatestWave()
    {
        server.LoginAs(2);
        server.WritePrices("4502", "مناطق فيبو", Zigzag(130));
        ServerFixture.OnUi(() =>
        {
            using var form = new FibonacciZonesForm();
            var (table, _) = Scan(form);
            var bars = StoredBars("4502").Bars.Select(b => new FibonacciZonesEngine.Bar(b.Date, (double)b.Open, (double)b.High, (double)b.Low, (double)b.Close)).ToArray();
            var expected = FibonacciZonesEngine.Analyze(bars, 1.5, CancellationToken.None);
            // Only the last three setups are compared, and they must match the symbol's rows in
            // the same order.
            expected = expected.Skip(expected.Count - 3).ToList();
            var rows = table.Rows.Cast<DataRow>().Where(r => (string)r["الرمز"] == "4502").ToList();
            Assert.Equal(expected.Select(s => s.BreakKind), rows.Select(r => (string)r["النموذج"]));
            Assert.Equal(expected.Select(s => Math.Round(s.ZoneHigh, 2)), rows.Select(r => (double)r["المنطقة إلى"]));
            Assert.Equal(expected.Select(s => FibonacciZonesForm.StateText(s.State)), rows.Select(r => (string)r["الحالة"]));
            form.Close();
        });
    }

    [Fact]
    public void KstsDailyListsTheLastReadingOnceTheWarmupIsStored()
    {
        server.LoginAs(2);
        server.WritePrices("4503", "كستس صاعد", Zigzag(130));
        // This stock has exactly Warmup sessions. The assertion below shows that this many is not
        // enough for it to be listed.
        server.WritePrices("4504", "كستس قصير", Zigzag(KstsDailyEngine.Warmup));
        ServerFixture.OnUi(() =>
        {
            using var form = new KstsDailyForm();
            var (table, _) = Scan(form);
            var candles = StoredBars("4503").Bars.Select(b => new KstsDailyEngine.Candle(b.Date, (double)b.Open, (double)b.High, (double)b.Low, (double)b.Close)).ToList();
            var reading = KstsDailyEngine.Calculate(candles, 0.01)[^1];
            var row = RowOf(table, "الرمز", "4503");
            // A Direction of 1 maps to the rising text, and any other value maps to the falling
            // text.
            Assert.Equal(reading.Direction == 1 ? "صاعد" : "هابط", row["الاتجاه"]);
            Assert.Equal(reading.Score, row["الثقة"]);
            Assert.Equal(Math.Round(reading.Forecast, 2), row["توقع 20 جلسة"]);
            Assert.DoesNotContain(table.Rows.Cast<DataRow>(), r => (string)r["الرمز"] == "4504");
            form.Close();
        });
    }

    [Fact]
    public void WeinsteinListsTheBaseStageAndOpensThePatternForm()
    {
        server.LoginAs(2);
        // 60 sessions falling from 24 to 20, 20 sessions of base between 20.8 and 21.2, then a close above the SMA50
        var closes = Enumerable.Range(0, 60).Select(i => Math.Round(24m - i / 15m, 2)).Concat(Enumerable.Range(0, 20).Select(i => i % 2 == 0 ? 20.8m : 21.2m)).Append(21.6m).ToArray();
        server.WritePrices("4505", "وينشتاين تأسيس", closes);
        ServerFixture.OnUi(() =>
        {
            using var form = new WeinsteinStageForm();
            var (table, _) = Scan(form);
            var stored = StoredBars("4505");
            // The analysis is taken at the last stored bar. The test expects LatestPattern and its
            // BreakoutLevel to be set.
            var analysis = WeinsteinStageAnalyzer.Analyze(stored.Bars, null, stored.Bars.Count - 1);
            var row = RowOf(table, "الرمز", "4505");
            Assert.Equal(WeinsteinStageAnalyzer.StageName(WeinsteinStageAnalyzer.Stage.WaitingBreakout), row["المرحلة"]);
            Assert.Equal(Math.Round(analysis.LatestPattern!.BreakoutLevel!.Value, 2), row["مستوى الاختراق"]);
            form.GetType().GetMethod("OpenStock", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { row });
            // Single fails if another pattern form is still open, which is why each opened window
            // is closed before the test ends.
            var pattern = Application.OpenForms.OfType<WeinsteinPatternForm>().Single();
            Assert.Contains("4505", pattern.Text);
            pattern.Close();
            form.Close();
        });
    }

    [Fact]
    public void WeinsteinRefusesAStockWhoseCandleHighIsBelowItsClose()
    {
        server.LoginAs(2);
        server.WritePrices("4506", "وينشتاين شمعة خاطئة", Zigzag(60));
        // Every stored history candle of 4506 gets a high one below its close, so no valid candle
        // is left.
        server.Execute("UPDATE dbo.DailyPrice_History SET HIGH = LAST - 1 WHERE ID = '4506'");
        ServerFixture.OnUi(() =>
        {
            using var form = new WeinsteinStageForm();
            var row = RowOf(Scan(form).Table, "الرمز", "4506");
            Assert.Equal("بيانات مرفوضة", row["المرحلة"]);
            Assert.Equal("تحتاج المنهجية شموعًا صالحة مرتبة دون تكرار الجلسة.", row["السبب"]);
            form.Close();
        });
    }

    [Fact]
    public void EarlyLaunchListsTheSma50CrossingWithThePriorResistanceAsTarget()
    {
        server.LoginAs(2);
        // 30 sessions rising to 25.8, a 26.6 peak (high raised to 27.5), 29 sessions falling to 21.6, then today's 24.2 above the SMA50
        var closes = Enumerable.Range(0, 30).Select(i => Math.Round(20m + i * 0.2m, 2)).Append(26.6m).Concat(Enumerable.Range(0, 29).Select(i => Math.Round(25.8m - i * 0.15m, 2))).Append(24.2m).ToArray();
        server.WritePrices("4507", "انطلاقة مبكرة", closes);
        // Execute returns the affected row count, so 1 proves only the peak session was raised.
        Assert.Equal(1, server.Execute("UPDATE dbo.DailyPrice_History SET HIGH = 27.5 WHERE ID = '4507' AND LAST = 26.6"));
        // a candle whose low is above its close is dropped from the chart's bars
        Assert.Equal(1, server.Execute("UPDATE dbo.DailyPrice_History SET LOW = LAST + 1 WHERE ID = '4507' AND LAST = 20.2"));
        ServerFixture.OnUi(() =>
        {
            using var form = new EarlyLaunchRadarForm();
            var (table, _) = Scan(form);
            var row = RowOf(table, "الرمز", "4507");
            Assert.Equal(24.2m, row["سعر بداية العبور"]);
            // The target is the raised 27.5 high, not the 26.6 close.
            Assert.Equal(27.5m, row["الهدف 1"]);
            Assert.Equal("مقاومة سابقة", row["مصدر الهدف 1"]);
            var cache = Get<EarlyLaunchRadarBacktest.ScanCache>(typeof(EarlyLaunchRadarForm), form, "cache");
            // The cache is keyed by the numeric symbol 4507.
            Assert.True(cache.TryGetBars(4507, out var bars));
            // 61 closes were written and one candle was dropped, which leaves 60 bars.
            Assert.Equal(closes.Length - 1, bars!.Count);
            Assert.DoesNotContain(bars, b => b.Close == 20.2m);
            form.GetType().GetMethod("OpenStock", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { row });
            var chart = Application.OpenForms.OfType<Sma50CrossingChartForm>().Single();
            Assert.Contains("4507", chart.Text);
            chart.Close();
            form.Close();
        });
    }

    [Fact]
    public void ScalperProListsTheExplorerAndTheInstantBuyScalp()
    {
        server.LoginAs(2);
        // 4508 moves between 20 and 20.3 for 30 sessions, then closes at 20.8, above that range.
        // 4509 stays flat at 20.
        server.WritePrices("4508", "سكالب مخترق", Enumerable.Range(0, 30).Select(i => i % 2 == 0 ? 20m : 20.3m).Append(20.8m).ToArray());
        server.WritePrices("4509", "سكالب ثابت", Enumerable.Repeat(20m, 31).ToArray());
        ServerFixture.OnUi(() =>
        {
            using var form = new ScalperProForm();
            var (results, _) = Scan(form);
            // allGrid lists every scanned stock, while the results grid holds only the signalled
            // ones. 4509 must appear in the first and not in the second.
            var all = (DataTable)Get<DataGridView>(typeof(ScalperProForm), form, "allGrid").DataSource;
            Assert.Equal(20.8m, RowOf(results, "📌 الرمز", "4508")["الإغلاق"]);
            Assert.DoesNotContain(results.Rows.Cast<DataRow>(), r => (string)r["📌 الرمز"] == "4509");
            Assert.Equal("انتظار", RowOf(all, "📌 الرمز", "4509")["النصيحة"]);
            form.Close();
        });
    }

    [Fact]
    public void ScalperProRefusesTheSnapshotWithoutASignedInUser()
    {
        // This test signs out and does not sign back in, so the others call LoginAs themselves.
        // The scan must then stop with the sign-in status text.
        Session.Clear();
        ServerFixture.OnUi(() =>
        {
            using var form = new ScalperProForm();
            Assert.Equal("تعذر الفحص: سجل الدخول بالحساب صاحب المحفظة.", Scan(form).Status);
            form.Close();
        });
    }
}
