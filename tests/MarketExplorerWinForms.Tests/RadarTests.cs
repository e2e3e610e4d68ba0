/*
 * Seeds price series and opens the radar windows, explorer, rebound, triple-rebound monitor,
 * Rebound20, rebound strategy and low liquidity, plus the stock guide. Each test waits on status
 * text or a private flag, then reads private tables and grids by reflection. Most tests write one
 * symbol shaped to trigger the signal beside a flat one that must not be listed. Some checks go
 * beyond the window: the rebound target tests read dbo.ReboundRadarTarget and call the advisor
 * API, and the triple monitor test reads its saved XML file. The Rebound20 stage test calls
 * Rebound20Scanner.Scan and MeasureEvidence directly on candles built in memory.
 */
using System.Data;
using System.Reflection;
using System.Text.Json;
using MarketExplorerWinForms.Services;
using static MarketExplorerWinForms.Rebound20Scanner;

namespace MarketExplorerWinForms.Tests;

// The market-wide rebound and explorer radars, each opened as the main window's tools handler opens it.
[Collection("server")]
public sealed class RadarTests(ServerFixture server)
{
    /// <summary>
    /// Reads a private instance field by name, in the same way as the helpers in the other test
    /// classes.
    /// </summary>
    static T Get<T>(object form, string field) =>
        (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>Xvfb has no window manager to maximize a window as these forms ask (Mono's grid then lays its Fill
    /// columns out in a small window over and over): give the form the screen.</summary>
    static void Maximize(Form form) => form.Bounds = Screen.PrimaryScreen.Bounds;

    /// <summary>
    /// A flat series used for the control symbols; a run of equal closes should give no signal.
    /// </summary>
    static decimal[] Flat(int count, decimal price) => Enumerable.Repeat(price, count).ToArray();

    /// <summary>55 sessions climbing 0.5% a day, four 1% pullbacks to the EMA20, then today's up candle just above it (24.65).</summary>
    static decimal[] PullbackToEma()
    {
        // The climb reaches 20 × 1.27 = 25.40 at index 54. The four pullbacks, each rounded to
        // cents, give 25.15, 24.90, 24.65 and 24.40, and the final 24.65 makes 60 closes.
        var closes = Enumerable.Range(0, 55).Select(i => Math.Round(20m * (1 + 0.005m * i), 2)).ToList();
        for (int i = 0; i < 4; i++) closes.Add(Math.Round(closes[^1] * 0.99m, 2));
        closes.Add(24.65m);
        return closes.ToArray();
    }

    /// <summary>
    /// Returns a column's values as strings. Convert.ToString turns DBNull into an empty string.
    /// </summary>
    static List<string> Column(DataTable table, string column) => table.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[column])!).ToList();

    [Fact]
    public void ExplorerRadarListsAnUptrendWithPositiveFlowAsOpportunity()
    {
        server.LoginAs(2);
        // 6101 climbs 0.20 per session, from 20.00 to 31.80 over 60 sessions. The flat 6102 must
        // be left out of the results.
        server.WritePrices("6101", "صاعد المستكشف", Enumerable.Range(0, 60).Select(i => Math.Round(20m * (1 + 0.01m * i), 2)).ToArray());
        server.WritePrices("6102", "ثابت المستكشف", Flat(60, 20m));
        ServerFixture.OnUi(() =>
        {
            using var radar = new ExplorerRadarForm();
            Maximize(radar);
            radar.Show();
            // The results are read only after the status label shows the scan-finished text.
            ServerFixture.WaitFor(() => Get<Label>(radar, "status").Text.StartsWith("تم الفحص"));
            var results = Get<DataTable>(radar, "results");
            var row = results.Rows.Cast<DataRow>().Single(r => (string)r["الرقم"] == "6101");
            Assert.Equal("فرصة", row["تصنيف الرادار"]);
            // The boolean Opportunity column must agree with the classification text.
            Assert.True((bool)row["Opportunity"]);
            Assert.DoesNotContain("6102", Column(results, "الرقم"));
            Assert.Contains(Get<DataGridView>(radar, "grid").Rows.Cast<DataGridViewRow>(), r => Convert.ToString(r.Cells["الرقم"].Value) == "6101");
            radar.Close();
        });
    }

    [Fact]
    public void ExplorerRadarConfirmsAReboundAboveThePreviousSessionHigh()
    {
        server.LoginAs(2);
        // a steady 0.5% daily fall, then today a 2% bounce off the 20-session support that closes above yesterday's high
        var closes = Enumerable.Range(0, 59).Select(i => Math.Round(30m * (1 - 0.005m * i), 2)).ToList();
        closes.Add(Math.Round(closes[^1] * 1.02m, 2));
        server.WritePrices("6104", "ارتداد المستكشف", closes);
        ServerFixture.OnUi(() =>
        {
            using var radar = new ExplorerRadarForm();
            Maximize(radar);
            radar.Show();
            ServerFixture.WaitFor(() => Get<Label>(radar, "status").Text.StartsWith("تم الفحص"));
            var row = Get<DataTable>(radar, "results").Rows.Cast<DataRow>().Single(r => (string)r["الرقم"] == "6104");
            // The confirmation is yesterday's written high, max(21.45, 21.30) × 1.01 = 21.6645,
            // plus 0.1%, about 21.6862, compared to 6 decimals. Today's close of 21.73 is above
            // it, which is why entry readiness is expected.
            Assert.Equal((double)(Math.Max(closes[^3], closes[^2]) * 1.01m) * 1.001, (double)row["التأكيد"], 6);
            Assert.Equal("جاهز مبدئياً", row["جاهزية الدخول"]);
            radar.Close();
        });
    }

    [Fact]
    public void StockGuideReadsTheExplorerRadarVerdict()
    {
        server.LoginAs(2);
        // a steady 1% daily fall, then today a 3% drop through the 20-session support
        var closes = Enumerable.Range(0, 59).Select(i => Math.Round(30m * (1 - 0.01m * i), 2)).ToList();
        closes.Add(Math.Round(closes[^1] * 0.97m, 2));
        server.WritePrices("6103", "مرشد المستكشف", closes, latestSession: true);
        ServerFixture.OnUi(() =>
        {
            using var guide = new StockGuideForm("6103");
            guide.Show();
            var signals = Get<DataGridView>(guide, "gridSignals");
            ServerFixture.WaitFor(() => signals.Rows.Count > 0);
            var radar = signals.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[0].Value) == "رادار مستكشف");
            if (DateTime.Today.DayOfWeek is DayOfWeek.Friday or DayOfWeek.Saturday) // no session today: the radar speaks only of the current one
                Assert.Contains("مخصص للجلسة الحالية", Convert.ToString(radar.Cells[4].Value));
            else
            {
                Assert.StartsWith("تحذير", Convert.ToString(radar.Cells[1].Value));
                Assert.Contains("كسر دعم 20 جلسة", Convert.ToString(radar.Cells[4].Value));
            }
            guide.Close();
        });
    }

    [Fact]
    public void ReboundRadarListsAKeltnerReboundAndStoresItsTarget()
    {
        server.LoginAs(2);
        server.WritePrices("6111", "ارتداد كيلتنر", PullbackToEma());
        server.WritePrices("6112", "ثابت الرادار", Flat(60, 20m));
        ServerFixture.OnUi(() =>
        {
            using var radar = new ReboundRadarForm();
            Maximize(radar);
            radar.Show();
            var grid = Get<DataGridView>(radar, "grid");
            // The grid is re-read on each call, because its rows change while the scan runs.
            List<string> Symbols() => grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells["Symbol"].Value)).ToList();
            // the grid is bound once the whole market is scanned
            ServerFixture.WaitFor(() => Symbols().Contains("6111"), 60);
            var symbols = Symbols();
            Assert.DoesNotContain("6112", symbols);
            radar.Close();
        });
        // The stored row is queried after the window has closed. The entry is today's close of
        // 24.65, and the target is 24.65 × 1.025 = 25.26625, which Math.Round's default
        // round-to-even rule at 4 places turns into 25.2662.
        using var stored = MarketExplorer.Database.ExecuteQuery("SELECT Method, EntryPrice, TargetPrice FROM dbo.ReboundRadarTarget WHERE Symbol = '6111' AND Method = 'KELTNER'");
        Assert.Equal(24.65m, Convert.ToDecimal(stored.Rows[0]["EntryPrice"]));
        Assert.Equal(Math.Round(24.65m * 1.025m, 4), Convert.ToDecimal(stored.Rows[0]["TargetPrice"]));
    }

    [Fact]
    public void ReboundTargetStaysPinnedToItsConfirmationAndIsAchievedAboveIt()
    {
        server.LoginAs(2);
        server.WritePrices("6121", "هدف مثبت", PullbackToEma());
        // Posts the symbol to the rebound targets endpoint and takes the first element of targets
        // as the Keltner target.
        JsonElement Keltner() => SmartAdvisorApi.SendAsync<JsonElement>(HttpMethod.Post, "api/radars/rebound/targets", new { symbol = "6121" }, CancellationToken.None)
            .GetAwaiter().GetResult().GetProperty("targets")[0];

        Assert.Equal(24.65, Keltner().GetProperty("entry").GetDouble());
        // later in the session the price moves: the stored confirmation is read back, not recomputed
        server.Execute("UPDATE dbo.DailyPrice SET LAST = 24.7, HIGH = 24.95 WHERE ID = '6121'");
        var again = Keltner();
        Assert.Equal(24.65, again.GetProperty("entry").GetDouble());
        Assert.False(again.GetProperty("achieved").GetBoolean());
        // The close of 25.2 stays under 25.2662 but the high of 25.3 passes it, and achieved must
        // now be true.
        server.Execute("UPDATE dbo.DailyPrice SET LAST = 25.2, HIGH = 25.3 WHERE ID = '6121'");
        Assert.True(Keltner().GetProperty("achieved").GetBoolean());
        // Three reads still leave a single stored row for the symbol and method.
        Assert.Equal(1, Convert.ToInt32(MarketExplorer.Database.ExecuteQuery("SELECT COUNT(*) FROM dbo.ReboundRadarTarget WHERE Symbol = '6121' AND Method = 'KELTNER'").Rows[0][0]));
    }

    [Fact]
    public void TripleReboundMonitorTracksAReboundAtKeltnerAndWarnsOfAFallingMarket()
    {
        server.LoginAs(2);
        server.WritePrices("6131", "ارتداد ثلاثي", PullbackToEma());
        server.WritePrices("6132", "ثابت الثلاثي", Flat(60, 20m));
        // The index symbol 9999 sits at 11000 and then drops to 10800 today, a fall of about 1.8%.
        // The monitor must report this as a falling market.
        server.WritePrices("9999", "تاسي", Flat(59, 11000m).Append(10800m).ToArray());
        // the live rows carry Riyadh time, as the collector writes them
        server.Execute("UPDATE dbo.DailyPrice SET go1m_1 = @t WHERE ID IN ('6131', '6132', '9999')", ("@t", DateTime.UtcNow.AddHours(3)));
        // The finally block deletes the index row and resets go1m_1 to local time. Without it,
        // later tests would still see the falling index and the Riyadh timestamps.
        try
        {
            ServerFixture.OnUi(() =>
            {
                using var monitor = new ReboundMonitorForm();
                Maximize(monitor);
                monitor.Show();
                ServerFixture.WaitFor(() => Get<Label>(monitor, "status").Text.StartsWith("تم الفحص"), 40);
                var results = Get<DataTable>(monitor, "results");
                Assert.Contains("6131", Column(results, "الرقم"));
                Assert.DoesNotContain("6132", Column(results, "الرقم"));
                var row = results.Rows.Cast<DataRow>().Single(r => (string)r["الرقم"] == "6131");
                Assert.Contains("كيلتنر", Convert.ToString(row["نوع الإشارة"]));
                Assert.StartsWith("تنبيه السوق", Convert.ToString(row["التحذير"]));
                Assert.Contains("هبوط يومي للمؤشر", Get<Label>(monitor, "marketStatus").Text);
                Assert.Contains(Get<DataGridView>(monitor, "grid").Rows.Cast<DataGridViewRow>(), r => Convert.ToString(r.Cells["الرقم"].Value) == "6131");
                monitor.Close();
            });
            // The file is expected under LocalApplicationData/MarketExplorer/TripleRebound/<user
            // id>/<date>.xml, with the date taken at UTC+3 so it matches the Riyadh-time rows.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MarketExplorer", "TripleRebound",
                Helpers.Session.CurrentUserId.ToString(), DateTime.UtcNow.AddHours(3).ToString("yyyy-MM-dd") + ".xml");
            Assert.Contains("<Symbol>6131</Symbol>", File.ReadAllText(file));
        }
        finally
        {
            server.Execute("DELETE FROM dbo.DailyPrice WHERE ID = '9999'");
            server.Execute("UPDATE dbo.DailyPrice SET go1m_1 = @t WHERE ID IN ('6131', '6132')", ("@t", DateTime.Now));
        }
    }

    /// <summary>40 flat sessions at 20, a 3% drop to a new 20-session low, two recovering sessions, then a close above the low candle's high on triple volume.</summary>
    static decimal[] BottomBreakout() => Flat(40, 20m).Concat(new[] { 19.4m, 19.7m, 20.0m, 20.4m, 20.5m }).ToArray();

    [Fact]
    public void Rebound20ListsASupportedBreakoutFromA20SessionLow()
    {
        server.LoginAs(2);
        server.WritePrices("6141", "قاع عشرين", BottomBreakout());
        server.WritePrices("6142", "ثابت عشرين", Flat(45, 20m));
        // Triples the volume of the newest history row of 6141, giving the 3.00× relative volume
        // asserted below.
        server.Execute("UPDATE dbo.DailyPrice_History SET VOLUME = 300000 WHERE ID = '6141' AND History_date = (SELECT MAX(History_date) FROM dbo.DailyPrice_History WHERE ID = '6141')");
        ServerFixture.OnUi(() =>
        {
            // The form is given the two symbols directly, with white and black as its two colours.
            using var form = new Rebound20Form(new[] { ("6141", "قاع عشرين"), ("6142", "ثابت عشرين") }, System.Drawing.Color.White, System.Drawing.Color.Black);
            form.Show();
            var grid = Get<DataGridView>(form, "grid");
            ServerFixture.WaitFor(() => Get<Label>(form, "status").Text.StartsWith("شموع الأرشيف"));
            var row = Assert.Single(grid.Rows.Cast<DataGridViewRow>());
            Assert.Equal("6141", row.Cells["الرمز"].Value);
            // The crossing price is the low candle's high of 20.2.
            Assert.Equal(20.2m, Convert.ToDecimal(row.Cells["سعر العبور"].Value));
            Assert.Equal("اختراق مدعوم", row.Cells["الحالة"].Value);
            Assert.Equal("3.00×", row.Cells["حجم نسبي"].Value);
            form.Close();
        });
    }

    [Fact]
    public void Rebound20StagesFollowTheCrossingAndTheTarget()
    {
        // Builds candles in memory: each opens at the previous close, its high is max(open, close)
        // × 1.01 and its low is min(open, close) × 0.99, with a constant volume of 100000.
        static Rebound20Scanner.Candle[] Bars(params decimal[] closes) => closes.Select((c, i) =>
        {
            decimal open = i > 0 ? closes[i - 1] : c;
            return new Rebound20Scanner.Candle(new DateTime(2026, 1, 1).AddDays(i), open, Math.Max(open, c) * 1.01m, Math.Min(open, c) * 0.99m, c, 100000m);
        }).ToArray();
        var start = Flat(40, 20m);

        // the low candle (19.4: low 19.206, high 20.2, target 21.194) breaks out and then closes under its low: failed
        // (and that session's own new low waits as the next signal)
        var failed = Scan(Bars(start.Concat(new[] { 19.4m, 20.4m, 19.1m }).ToArray())).First();
        // A tuple comparison checks the low, confirmation and outcome indexes and the stage in one
        // assertion.
        Assert.Equal((40, 41, 42, Stage.Failed), (failed.LowIndex, failed.ConfirmationIndex, failed.OutcomeIndex, failed.State));
        // a lower low before the crossing replaces the waiting signal
        var replaced = Assert.Single(Scan(Bars(start.Concat(new[] { 19.4m, 19.0m, 19.2m }).ToArray())));
        Assert.Equal((41, Stage.NearLow), (replaced.LowIndex, replaced.State));
        // a close over the target is a breakout; ten sessions without crossing expire
        Assert.Equal(Stage.Breakout, Assert.Single(Scan(Bars(start.Concat(new[] { 19.4m, 20.4m, 21.3m }).ToArray()))).State);
        // Ten closes at 19.5 never pass 20.2, so the signal expires.
        Assert.Equal(Stage.Expired, Assert.Single(Scan(Bars(start.Concat(new[] { 19.4m }).Concat(Flat(10, 19.5m)).ToArray()))).State);
        // the same breakout on ordinary volume is not supported
        var candles = Bars(BottomBreakout());
        // Index 43 is the 20.4 crossing. With Bars' constant volume there is no volume surge
        // behind it.
        Assert.False(MeasureEvidence(candles)[43].Supported);
    }

    [Fact]
    public void ReboundStrategyFindsAnEngulfingCandleAtADoubleTestedSupport()
    {
        server.LoginAs(2);
        // three swings between 10 and 11: supports at 10 tested twice, resistance at 11; today engulfs yesterday's drop to 10
        var closes = new List<decimal> { 10m };
        for (int k = 0; k < 3; k++)
        {
            for (int i = 0; i < 10; i++) closes.Add(closes[^1] + 0.1m);
            for (int i = 0; i < 10; i++) closes.Add(closes[^1] - 0.1m);
        }
        closes.Add(10.12m);
        server.WritePrices("6151", "ارتداد الدعم", closes);
        server.WritePrices("6152", "ثابت الدعم", Flat(62, 10m));
        ServerFixture.OnUi(() =>
        {
            using var form = new ReboundStrategyForm();
            form.Show();
            // Waits until the scan flag has cleared and the status no longer shows the in-progress
            // text.
            ServerFixture.WaitFor(() => !Get<bool>(form, "_scanRunning") && Get<Label>(form, "lblStatus").Text != "جاري تحليل الأسعار والحجم...", 40);
            var signals = Get<List<ReboundSignal>>(form, "_allSignals");
            // CompanyId holds the numeric code, while Symbol carries the written name.
            var signal = Assert.Single(signals, s => s.CompanyId == 6151);
            Assert.Equal("ارتداد الدعم", signal.Symbol);
            // The entry is today's high plus 0.1%: 10.12 × 1.01 × 1.001 ≈ 10.2314.
            Assert.Equal(Math.Round(10.12 * 1.01 * 1.001, 4), Math.Round(signal.Entry, 4));
            Assert.DoesNotContain(signals, s => s.CompanyId == 6152);
            Assert.Contains(Get<DataGridView>(form, "dgvResults").Rows.Cast<DataGridViewRow>(), r => Convert.ToInt32(r.Cells["CompanyId"].Value) == 6151);
            form.Close();
        });
    }

    [Fact]
    public void LowLiquidityRadarConfirmsAReboundFromTheWeeklyLow()
    {
        server.LoginAs(2);
        // Ten 1% falls, each rounded to cents, take 20 down to 18.09. The 8% rise then closes at
        // 19.54, making 41 closes, the same length as the flat control.
        var closes = Flat(30, 20m).ToList();
        for (int i = 0; i < 10; i++) closes.Add(Math.Round(closes[^1] * 0.99m, 2));
        closes.Add(Math.Round(closes[^1] * 1.08m, 2));
        server.WritePrices("6161", "ارتداد القاع", closes, latestSession: true);
        server.WritePrices("6162", "ثابت القاع", Flat(41, 20m), latestSession: true);
        // The current volume of 6161 is raised to 500000.
        server.Execute("UPDATE dbo.DailyPrice SET VOLUME = 500000 WHERE ID = '6161'");
        ServerFixture.OnUi(() =>
        {
            using var radar = new LowLiquidityRadarForm(new[] { "6161", "6162" });
            radar.Show();
            ServerFixture.WaitFor(() => Get<Label>(radar, "status").Text.StartsWith("آخر تحديث"), 40);
            // The table is taken from the grid's DataSource, not from a form field.
            var table = (DataTable)Get<DataGridView>(radar, "grid").DataSource;
            string State(string code) => Convert.ToString(table.Rows.Cast<DataRow>().Single(r => (string)r["الرمز"] == code)["الحالة"])!;
            Assert.Equal("ارتداد مؤكد بالشروط", State("6161"));
            // The flat control may show any state except a confirmed rebound.
            Assert.NotEqual("ارتداد مؤكد بالشروط", State("6162"));
            radar.Close();
        });
    }
}
