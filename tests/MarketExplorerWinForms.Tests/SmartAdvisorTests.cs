/*
 * Tests the smart trading advisor and the recommendation updater against rows written straight
 * into the test server's price tables. WriteBreakout and WriteLive build a history plus a live row
 * for each stock, and the form's async methods run on the UI thread through Run, which waits for
 * each task before reading its result. The first three tests check how the advisor ranks and
 * follows candidates and how the stored daily recommendation is updated. The last test feeds an
 * in-memory table to the text classifier and needs no database.
 */
using MarketExplorerWinForms.Helpers;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms.Tests;

[Collection("server")]
public sealed class SmartAdvisorTests(ServerFixture server)
{
    /// <summary>Writes 60 closed sessions (a climb from 10 to 12, then 20 quiet sessions under 12.10) and
    /// today's live session breaking out to 12.24 on <paramref name="todayVolume"/> (the quiet sessions trade 100 000).</summary>
    private void WriteBreakout(string id, string name, long todayVolume)
    {
        // Each session opens at the previous close, so the first one opens at 10.
        decimal previous = 10m;
        for (int i = 0; i < 60; i++)
        {
            // The first 40 closes climb 0.05 a session, with a 0.08 dip on every third one (i = 2
            // gives 10.10 − 0.08 = 10.02; i = 39 gives 11.95). The last 20 alternate between 12.05
            // and 12.00.
            decimal close = i < 40 ? 10m + 0.05m * i - (i % 3 == 2 ? 0.08m : 0m) : i % 2 == 0 ? 12.05m : 12.00m;
            // The quiet sessions share a 12.10 high, so today's 12.24 is the first close above
            // that range.
            decimal high = i < 40 ? Math.Max(previous, close) + 0.05m : 12.10m, low = i < 40 ? Math.Min(previous, close) - 0.05m : 11.90m;
            server.Execute("INSERT INTO dbo.DailyPrice_History (ID, History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME, CHG) VALUES (@id, @date, @open, @high, @low, @last, 100000, 0)",
                ("@id", id), ("@date", DateTime.Today.AddDays(i - 60)), ("@open", previous), ("@high", high), ("@low", low), ("@last", close));
            previous = close;
        }
        // Today's live row is the breakout: it opens at 12.05, reaches 12.25 and last trades at
        // 12.24.
        WriteLive(id, name, 12.05m, 12.25m, 12.03m, 12.24m, todayVolume);
    }

    /// <summary>The stock's live row, rewritten as the collector rewrites it.</summary>
    private void WriteLive(string id, string name, decimal open, decimal high, decimal low, decimal last, long volume, int secondsLater = 0) =>
        server.Execute("DELETE FROM dbo.DailyPrice WHERE ID = @id; INSERT INTO dbo.DailyPrice (ID, NAME, go1m_1, OPEN_Price, HIGH, LOW, LAST, VOLUME, CHG, TRADES) VALUES (@id, @name, @at, @open, @high, @low, @last, @volume, 0, 100)",
            ("@id", id), ("@name", name), ("@at", DateTime.Now.AddSeconds(secondsLater)), ("@open", open), ("@high", high), ("@low", low), ("@last", last), ("@volume", volume));

    private static T Run<T>(Task<T> task)
    {
        // GetResult runs only after the task has completed, so it never blocks the UI thread, and
        // it rethrows the task's own exception rather than an AggregateException.
        ServerFixture.WaitFor(() => task.IsCompleted, 60);
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Turns a plain Task into a Task&lt;int&gt; so the same wait can be reused. The continuation
    /// rethrows any fault and runs on the default scheduler, so it doesn't need the UI thread that
    /// is busy waiting.
    /// </summary>
    private static void Run(Task task) => Run(task.ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }, TaskScheduler.Default));

    /// <summary>
    /// Searches the bound DataTable rather than the grid rows, so a sort on the grid doesn't change
    /// which row is found. Single throws on zero matches or on more than one.
    /// </summary>
    private static DataRow Row(DataGridView grid, string column, string value) =>
        ((DataTable)grid.DataSource).Rows.Cast<DataRow>().Single(r => Convert.ToString(r[column]) == value);

    [Fact]
    public void ScanInEachModeRanksTheStrongestBreakoutFirst()
    {
        server.LoginAs(2);
        // Both stocks get the same breakout, but 2001 trades 300 000 today against 120 000, so it
        // should come first in every mode.
        WriteBreakout("2001", "اختراق بسيولة عالية", 300_000);
        WriteBreakout("2002", "اختراق بسيولة أقل", 120_000);
        ServerFixture.OnUi(() =>
        {
            using var form = new SmartTradingAdvisorForm();
            form.Show();
            foreach (AdvisorTradingMode mode in Enum.GetValues(typeof(AdvisorTradingMode)))
            {
                form.SelectedMode = mode;
                Run(form.ScanAsync());
                var rows = ((DataTable)form.gridCandidates.DataSource).Rows.Cast<DataRow>().ToList();
                Assert.Equal("2001", Convert.ToString(rows[0]["الرمز"]));
                Assert.Contains(rows, r => Convert.ToString(r["الرمز"]) == "2002");
            }
        });
    }

    [Fact]
    public void FollowedCandidateIsListedAndItsStatusMovesWithThePrice()
    {
        server.LoginAs(2);
        WriteBreakout("2101", "سهم المتابعة", 300_000);
        WriteBreakout("2102", "سهم يسبقه الفرز", 120_000);
        ServerFixture.OnUi(() =>
        {
            using var form = new SmartTradingAdvisorForm();
            form.Show();
            form.SelectedMode = AdvisorTradingMode.ConfirmedBuy;
            Run(form.ScanAsync());
            var grid = form.gridCandidates;
            // The candidate is then picked by searching the displayed rows, so following it proves
            // the form uses the current cell rather than the first table row.
            grid.Sort(grid.Columns["الرمز"], System.ComponentModel.ListSortDirection.Descending); // 2102 now shows above 2101
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["الرمز"].Value) == "2101").Cells["الاسم"];
            // Read with the invariant culture so that the later price move can be placed just
            // above the first target.
            decimal target1 = decimal.Parse(Convert.ToString(Row(grid, "الرمز", "2101")["الهدف 1"]), System.Globalization.CultureInfo.InvariantCulture);

            Run(form.FollowSelectedAsync());
            Assert.Equal("بانتظار الدخول", Row(form.gridFollows, "الرمز", "2101")["الحالة"]);
            Assert.DoesNotContain(((DataTable)form.gridFollows.DataSource).Rows.Cast<DataRow>(), r => Convert.ToString(r["الرمز"]) == "2102");

            Run(form.LoadFollowsAsync(updateStatuses: true));          // 12.24 lies inside the entry zone
            Assert.Equal("مفعلة", Row(form.gridFollows, "الرمز", "2101")["الحالة"]);

            // Five seconds later the live price passes target1 by 0.02, with a high 0.05 above it.
            WriteLive("2101", "سهم المتابعة", 12.24m, target1 + 0.05m, 12.20m, target1 + 0.02m, 400_000, secondsLater: 5);
            Run(form.LoadFollowsAsync(updateStatuses: true));
            var row = Row(form.gridFollows, "الرمز", "2101");
            Assert.Equal("تحقق الهدف الأول", row["الحالة"]);
            // The entry price stays at 12.24, the price at which the follow became active, even
            // though the last price has moved.
            Assert.Equal("12.24", row["سعر الدخول"]);
        });
    }

    [Fact]
    public void AdminUpdaterStoresTodaysRecommendationOnce()
    {
        server.LoginAs(3);
        for (int i = 0; i < 25; i++)
            server.Execute("INSERT INTO dbo.DailyPrice_History (ID, History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME, CHG) VALUES ('2201', @date, 20, 20.2, 19.8, 20, 200000, 0)",
                ("@date", DateTime.Today.AddDays(i - 25)));
        // 25 flat sessions at 20 followed by a live row at 21.
        WriteLive("2201", "سهم التوصية", 20m, 21.2m, 20m, 21m, 1_000_000);      // +5% on about 14 million of buying flow
        // Counts the cached rows for 2201 over a connection of its own, separate from the
        // program's database helper.
        Func<long> stored = () =>
        {
            using var connection = new Microsoft.Data.SqlClient.SqlConnection("Data Source=" + server.DatabasePath);
            connection.Open();
            using var command = new Microsoft.Data.SqlClient.SqlCommand("SELECT COUNT(*) FROM dbo.RecommendationCache WHERE StockName = '2201'", connection);
            return Convert.ToInt64(command.ExecuteScalar());
        };

        // The main window of an admin stores the day's picks as it loads.
        ServerFixture.OnUi(() =>
        {
            using var main = new MarketWatchForm();
            main.Show();
            // Returns once opening the main window has written at least one cache row.
            ServerFixture.WaitFor(() => stored() > 0);
        });

        // A higher live price, so a second update has something new to record.
        WriteLive("2201", "سهم التوصية", 20m, 21.5m, 20m, 21.4m, 1_100_000, secondsLater: 5);
        var picks = RecommendationService.UpdateRecommendationsAsync().GetAwaiter().GetResult();
        // The second update leaves a single row, with the entry price from the first store (21.0)
        // and the new current price (21.4).
        Assert.Equal(1, stored());
        var pick = Assert.Single(picks, p => p.Symbol == "2201");
        Assert.Equal(21.0, pick.EntryPrice, 2);
        Assert.Equal(21.4, pick.CurrentPrice, 2);
    }

    [Fact]
    public void TypedRequestAnswersWithTheCandidatesOfItsCategory()
    {
        var table = new DataTable();
        foreach (var column in new[] { "📌 الرمز", "الاسم", "النصيحة", "حالة السهم", "مقاومة فيبو", "هدف الاختراق", "RSI", "Williams %R", "سيولة أسبوعية", "سيولة شهرية" })
            table.Columns.Add(column);
        // Rows 3001 and 3002 differ only in the breakout-target cell and in their RSI and Williams
        // readings, and 3002's target cell holds the reached-target text instead of a price.
        table.Rows.Add("3001", "سهم المضاربة", "شراء فوري", "تجميع لحظي", "تم الاختراق", "12.50", "62", "-30", "1000", "5000");
        table.Rows.Add("3002", "سهم الهدف المحقق", "شراء فوري", "تجميع لحظي", "تم الاختراق", "تحقق الهدف", "70", "-10", "2000", "6000");
        table.Rows.Add("3003", "سهم هادئ", "انتظار", "هادئ", "11.20", "12.00", "45", "-60", "-500", "-900");
        table.Rows.Add("3004", "سهم الاستثمار", "انتظار", "هادئ", "11.20", "12.00", "25.5", "-95", "1000", "5000");
        // Same as 3004 except that the RSI cell is empty.
        table.Rows.Add("3005", "سهم بلا قراءة", "انتظار", "هادئ", "11.20", "12.00", "", "-95", "1000", "5000");

        string answer = TradeStrategyEngine.ClassifyAndExecute(table, "فرصة اليوم");
        Assert.Contains("سهم المضاربة", answer);
        Assert.DoesNotContain("سهم الهدف المحقق", answer);
        Assert.DoesNotContain("سهم هادئ", answer);
        Assert.Equal("مضاربة", TradeStrategyEngine.LastCategory);
        Assert.Equal("3001", Assert.Single(TradingHelper.FindSpeculationCandidates(table).Rows.Cast<DataRow>())["📌 الرمز"]);

        answer = TradeStrategyEngine.ClassifyAndExecute(table, "استثمار");
        Assert.Contains("سهم الاستثمار", answer);
        Assert.DoesNotContain("سهم بلا قراءة", answer);    // no RSI reading is no RSI below 30
        Assert.Equal("3004", Assert.Single(TradingHelper.FindInvestmentCandidates(table).Rows.Cast<DataRow>())["📌 الرمز"]);

        // A request that matches no category names none of the candidates and clears LastCategory
        // to an empty string.
        answer = TradeStrategyEngine.ClassifyAndExecute(table, "كيف حال الطقس");
        Assert.DoesNotContain("سهم المضاربة", answer);
        Assert.DoesNotContain("سهم هادئ", answer);
        Assert.Equal("", TradeStrategyEngine.LastCategory);
    }
}
