/*
 * Tests the scanner forms by writing daily candles for made-up symbols and checking the rows,
 * prices and levels each form computes from them. WriteSeries puts every bar but the last into
 * DailyPrice_History on earlier trading days, and the last one into DailyPrice as the session's
 * live row. Forms are opened either directly or through the main window's context menu, then read
 * through private fields with Get and polled with ServerFixture.WaitFor while they load.
 * OpenMainWindow, ClickMenu and Get are internal static, so other test classes import them.
 * CloseMessageBoxes records and closes dialogs, so a test can assert on them without blocking.
 */
using System.Data;
using System.Reflection;

namespace MarketExplorerWinForms.Tests;

// The scanner tools: weekly trader, pre-move scanner, filter reader, Al-Modareb, candle control, multi-strategy scanner, strategy filter.
[Collection("server")]
public sealed class ScannerToolsTests(ServerFixture server)
{
    /// <summary>
    /// Reads an instance field by reflection, public or not. A misspelt name makes GetField return
    /// null, and the call then fails with NullReferenceException.
    /// </summary>
    internal static T Get<T>(object form, string field) =>
        (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!.GetValue(form)!;

    /// <summary>
    /// For example, Series(30, 20m, 0.2m) gives 20, 20.2, … up to 25.8, which is 20 + 29 × 0.2.
    /// </summary>
    static decimal[] Series(int count, decimal first, decimal step) => Enumerable.Range(0, count).Select(i => first + i * step).ToArray();

    /// <summary>
    /// The invariant culture keeps decimals as "22.5" whatever the machine's culture. A null cell
    /// gives "".
    /// </summary>
    static string Cell(DataGridViewRow row, string column) => Convert.ToString(row.Cells[column].Value, System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Returns the first row whose cell equals the symbol, or null when there is none. Callers poll
    /// it inside WaitFor.
    /// </summary>
    static DataGridViewRow RowOf(DataGridView grid, string column, string symbol) =>
        grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Cell(r, column) == symbol)!;

    /// <summary>The trading day of the written live row (today, or the Thursday before a weekend).</summary>
    static DateTime SessionDay()
    {
        // For example, a Saturday or Friday steps back to Thursday, and a Sunday stays as it is.
        var day = DateTime.Today;
        while (day.DayOfWeek is DayOfWeek.Friday or DayOfWeek.Saturday) day = day.AddDays(-1);
        return day;
    }

    /// <summary>Closed candles on the trading days before the session and the session's live row; open = previous close, high/low ±1%.</summary>
    void WriteSeries(string id, string name, IReadOnlyList<(decimal Close, long Volume)> bars, DateTime? lastClosed = null)
    {
        // Collects one closed day for each bar but the last, walking back from lastClosed, or from
        // the day before the session, and skipping Friday and Saturday. For example, 3 bars on a
        // Wednesday give Monday and Tuesday for history and Wednesday at 11:00 for the live row.
        var days = new List<DateTime>();
        for (var day = lastClosed ?? SessionDay().AddDays(-1); days.Count < bars.Count - 1; day = day.AddDays(-1))
            if (day == lastClosed || day.DayOfWeek is not (DayOfWeek.Friday or DayOfWeek.Saturday)) days.Insert(0, day); // the given last day even if others wrote a Friday
        for (int i = 0; i < bars.Count; i++)
        {
            // Each candle opens at the previous close. The first opens at its own close, so its
            // high and low are just ±1% around it.
            decimal close = bars[i].Close, open = i > 0 ? bars[i - 1].Close : close;
            var values = new (string, object?)[] { ("@id", id), ("@name", name), ("@date", i < days.Count ? days[i] : SessionDay().AddHours(11)), ("@open", open),
                ("@high", Math.Max(open, close) * 1.01m), ("@low", Math.Min(open, close) * 0.99m), ("@last", close), ("@volume", bars[i].Volume) };
            // Bars with a day go to history. The last bar becomes the live row in DailyPrice, the
            // only place the name is written.
            server.Execute(i < days.Count
                ? "INSERT INTO dbo.DailyPrice_History (ID, History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES (@id, @date, @open, @high, @low, @last, @volume)"
                : "INSERT INTO dbo.DailyPrice (ID, NAME, go1m_1, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES (@id, @name, @date, @open, @high, @low, @last, @volume)", values);
        }
    }

    /// <summary>
    /// Gives every close the same volume of 100,000, so volume never singles out a bar.
    /// </summary>
    static List<(decimal, long)> Bars(params decimal[] closes) => closes.Select(c => (c, 100_000L)).ToList();

    /// <summary>Closes the message boxes the forms raise while the test runs, keeping their captions.</summary>
    static System.Windows.Forms.Timer CloseMessageBoxes(List<string> captions)
    {
        // The timer ticks on the UI thread. Its ticks fire during WaitFor's DoEvents and inside a
        // message box's own loop, so boxes are closed even while a click is blocked on one.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Dialogs are found by type name. ToList takes a copy because closing a form changes
            // Application.OpenForms.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
            {
                captions.Add(box.Text);
                box.Close();
            }
        };
        timer.Start();
        return timer;
    }

    /// <summary>
    /// Returns only once the symbol's row is shown in dgvMarket, so that menu clicks work on loaded
    /// data. The caller disposes the form.
    /// </summary>
    internal static MarketWatchForm OpenMainWindow(string symbol)
    {
        var form = new MarketWatchForm();
        form.Show();
        var grid = (DataGridView)form.Controls.Find("dgvMarket", true)[0];
        ServerFixture.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(r => Convert.ToString(r.Cells["📌 الرمز"].Value) == symbol));
        return form;
    }

    /// <summary>
    /// Clicks the first context-menu item with exactly this text. First throws if no item matches.
    /// </summary>
    internal static void ClickMenu(MarketWatchForm form, string text) =>
        ((DataGridView)form.Controls.Find("dgvMarket", true)[0]).ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();

    [Fact]
    public void WeeklyTraderOpensFromTheMainWindowAndFiltersItsTable()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            // The rising series ends at 25.8 on an open of 25.6, and the falling one ends at 24.2
            // on an open of 24.4.
            server.WritePrices("9711", "أسبوعي صاعد", Series(30, 20m, 0.2m));
            server.WritePrices("9712", "أسبوعي هابط", Series(30, 30m, -0.2m));
            using var main = OpenMainWindow("9712");
            ClickMenu(main, "📈 المضارب الأسبوعي");
            using var weekly = Application.OpenForms.OfType<WeeklyTraderForm>().Single();
            // The rising row's high, 25.8 × 1.01, checks that the weekly form gets the main
            // window's data.
            var grid = Get<DataGridView>(weekly, "dgv");
            var rising = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["📌 الرمز"].Value) == "9711");
            Assert.Equal(Math.Round(25.8m * 1.01m, 4), Math.Round(Convert.ToDecimal(rising.Cells["أعلى"].Value), 4)); // the high the main window hands over
            Get<CheckBox>(weekly, "chkDaily").Checked = true; // سيولة يومية > 0: the rising candle closes at its top, the falling one at its bottom
            var shown = grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells["📌 الرمز"].Value)).ToList();
            Assert.Contains("9711", shown);
            Assert.DoesNotContain("9712", shown);
        });
    }

    [Fact]
    public void CandleControlListsBuyersControlWithItsPlan()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            // Uses WriteSeries, so the live row stands on the session day and the candles skip
            // Friday and Saturday.
            WriteSeries("9721", "سيطرة شموع", Bars(20m, 21m, 22m, 21.5m, 21.8m, 22.5m)); // 21.5 is the last bearish candle (high 22.22); 22.5 closes over it
            using var form = new CandleControlForm();
            form.Show();
            var grid = Get<DataGridView>(form, "grid");
            ServerFixture.WaitFor(() => RowOf(grid, "Symbol", "9721") != null);
            var row = RowOf(grid, "Symbol", "9721");
            Assert.Equal("1", Cell(row, "Signal"));
            Assert.Equal("1", Cell(row, "Direction"));
            Assert.Equal("0", Cell(row, "Age"));
            // The entry is 22 × 1.01 = 22.22, the high of the 21.5 candle that opened at 22. The
            // risk is 22.22 − 21.582 = 0.638, which gives the target of 22.858.
            Assert.Equal(22.22m, Math.Round(Convert.ToDecimal(row.Cells["EntryPrice"].Value), 4));
            Assert.Equal(21.582m, Math.Round(Convert.ToDecimal(row.Cells["StopPrice"].Value), 4));   // the low of the last bullish candle (open 21.8 − 1%)
            Assert.Equal(22.858m, Math.Round(Convert.ToDecimal(row.Cells["Target1"].Value), 4));     // entry + risk
            Assert.Equal("نشطة", Cell(row, "PlanState"));

            Get<CheckBox>(form, "includeLive").Checked = false; // the closed candles alone: no bearish high broken yet
            // The form rereads once the box is cleared, so the test polls until the row's
            // Direction turns to 0.
            ServerFixture.WaitFor(() => RowOf(grid, "Symbol", "9721") is { } r && Cell(r, "Direction") == "0");
        });
    }

    [Fact]
    public void AlModarebShowsTheCandleBreakoutWithEntryStopAndTarget()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            // The 25 closes rise from 20 to 22.4. Then 22.2 is a bearish candle from 22.4, 22.3 is
            // bullish, and 22.9 is the live candle that opens at 22.3.
            var closes = Enumerable.Range(0, 25).Select(i => 20m + i * 0.1m).Concat(new[] { 22.2m, 22.3m, 22.9m }).ToArray();
            WriteSeries("9731", "المضارب", Bars(closes));
            using var form = new AlModarebForm();
            form.Show(); // the view chosen in the open window, as a user does
            Get<CheckBox>(form, "showAll").Checked = true;
            Get<ComboBox>(form, "strategy").SelectedIndex = 0;
            var grid = Get<DataGridView>(form, "grid");
            // Waits up to 40 seconds, as this form takes longer to fill.
            ServerFixture.WaitFor(() => RowOf(grid, "الرمز", "9731") != null, 40);
            var row = RowOf(grid, "الرمز", "9731");
            Assert.Contains("سيطرة المشترين", Cell(row, "إشارة الشموع"));
            Assert.Contains("غير مؤكدة", Cell(row, "إشارة الشموع"));          // the session's candle is still open
            Assert.Equal(22.624m, Math.Round(Convert.ToDecimal(row.Cells["الاختراق"].Value), 4)); // high of the bearish 22.2 candle
            Assert.Equal(22.9m, Convert.ToDecimal(row.Cells["الدخول"].Value));
            Assert.Equal(22.077m, Math.Round(Convert.ToDecimal(row.Cells["الوقف"].Value), 4));   // low of the bullish session candle
            // The risk is 22.9 − 22.077 = 0.823, and 1.5 × 0.823 = 1.2345 added to the entry of
            // 22.9 gives 24.1345.
            Assert.Equal(24.1345m, Math.Round(Convert.ToDecimal(row.Cells["هدف 1.5R"].Value), 4));
            Assert.NotEqual("", Cell(row, "التقييم"));
        });
    }

    [Fact]
    public void FilterReaderWeighsTheMatchedFilters()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            // The 34 closed candles rise from 20 to 23.3 in steps of 0.1, and the live close jumps
            // to 24.5.
            var closes = Enumerable.Range(0, 34).Select(i => 20m + i * 0.1m).Append(24.5m).ToArray();
            WriteSeries("9741", "قارئ الفلاتر", Bars(closes));
            using var form = new FilterReaderForm();
            form.Show();
            var grid = Get<DataGridView>(form, "dgvFilters");
            // This view mode shows every stock, not only matches, so the row appears whatever its
            // filters give.
            Get<ComboBox>(form, "cboViewMode").SelectedItem = "جميع الأسهم";
            ServerFixture.WaitFor(() => RowOf(grid, "الرقم", "9741") != null);
            var row = RowOf(grid, "الرقم", "9741");
            Assert.Equal(24.5m, Convert.ToDecimal(row.Cells["سعر الإغلاق"].Value));
            foreach (var matched in new[] { "سيولة يومية", "سيولة أسبوعية", "سيولة شهرية", "اختراق جديد", "مؤشر دخول", "فوق متوسط 20", "إغلاق أعلى" })
                Assert.True(Cell(row, matched) == "مطابق", matched);
            Assert.Equal("غير مطابق", Cell(row, "شراء فوري")); // RSI is 100 after closes that only rise
            Assert.Equal("7", Cell(row, "عدد الفلاتر المطابقة"));
            Assert.Equal("13", Cell(row, "نقاط القوة"));        // 1+2+2 liquidity, +2 all three, 2 breakout, 2 entry, 1+1 others
            Assert.Equal("فرصة قوية", Cell(row, "التصنيف"));
        });
    }

    [Fact]
    public void FilterReaderRefreshesAfterScrollingAndShrinkingToOneRow()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            // Writes 12 one-bar series, 9760 to 9771. A single bar has no history day, so each is
            // only a live row.
            for (int i = 0; i < 12; i++) WriteSeries($"97{60 + i}", "قارئ التمرير", Bars(10m + i));
            var boxes = new List<string>();
            using var closer = CloseMessageBoxes(boxes);
            using var form = new FilterReaderForm();
            form.Show();
            var grid = Get<DataGridView>(form, "dgvFilters");
            var refresh = Get<Button>(form, "btnRefresh");
            Get<ComboBox>(form, "cboViewMode").SelectedItem = "جميع الأسهم";
            ServerFixture.WaitFor(() => grid.Rows.Count >= 12 && refresh.Enabled);
            // Scrolls to row 6 and then searches for one symbol, so the refresh must shrink a
            // scrolled grid to a single row.
            grid.FirstDisplayedScrollingRowIndex = 6;
            Get<TextBox>(form, "txtSearch").Text = "9771";
            for (int i = 0; i < 2; i++) // the first refresh shrinks the grid to one row, the second reads it again
            {
                refresh.PerformClick();
                ServerFixture.WaitFor(() => refresh.Enabled);
                Assert.Equal(1, grid.Rows.Count);
            }
            // No message box may appear during the refreshes, and the status must show the
            // last-update text.
            Assert.Empty(boxes);
            Assert.StartsWith("آخر تحديث", Get<Label>(form, "lblStatus").Text);
        });
    }

    [Fact]
    public void MultiStrategyScannerListsTheBreakoutWithVolume()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            // 21 flat closes at 30 on 100,000, then a live close of 31 on 300,000: three times the
            // volume.
            var bars = Enumerable.Repeat((30m, 100_000L), 21).Append((31m, 300_000L)).ToList();
            WriteSeries("9751", "راصد الاختراق", bars);
            var boxes = new List<string>();
            using var closer = CloseMessageBoxes(boxes);
            using var form = new MultiStrategyScannerForm();
            form.Show();
            var source = Get<BindingSource>(form, "_bsAll");
            // The wait also ends when a message box appears, so an error dialog fails at the next
            // line instead of timing out.
            ServerFixture.WaitFor(() => boxes.Count > 0 || source.DataSource is DataTable t && t.AsEnumerable().Any(r => Convert.ToString(r["رقم الشركة"]) == "9751"));
            Assert.Empty(boxes);
            var row = ((DataTable)source.DataSource).AsEnumerable().First(r => Convert.ToString(r["رقم الشركة"]) == "9751");
            Assert.Equal("اختراق مع حجم", Convert.ToString(row["Signal"]));
            Assert.Equal(30.3m, Math.Round(Convert.ToDecimal(row["سعر الدخول"], System.Globalization.CultureInfo.InvariantCulture), 4));  // the 20-session high
            Assert.Equal(29.7m, Math.Round(Convert.ToDecimal(row["وقف الخسارة"], System.Globalization.CultureInfo.InvariantCulture), 4)); // the 5-session low
            // 31.5 is the entry of 30.3 plus twice the 0.6 between entry and stop.
            Assert.Equal(31.5m, Math.Round(Convert.ToDecimal(row["الهدف 1"], System.Globalization.CultureInfo.InvariantCulture), 4));
            Assert.Equal("3.0×", Convert.ToString(row["قوة الحجم"]));
            Assert.Equal("1", Cell(RowOf(Get<DataGridView>(form, "dgvAll"), "رقم الشركة", "9751"), "التغير")); // the grid shows the scan: 31 − 30
            // 20000 ms is a refresh every 20 seconds.
            Assert.Equal(20000, Get<System.Windows.Forms.Timer>(form, "_timer").Interval);
        });
    }

    [Fact]
    public void StrategyFilterFiltersTheMarketTableAndSavesAndLoadsItsConditions()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            server.WritePrices("9761", "استراتيجية صاعدة", Series(30, 60m, 0.2m));
            server.WritePrices("9762", "استراتيجية هابطة", Series(30, 70m, -0.2m));
            using var main = OpenMainWindow("9762");
            ClickMenu(main, "🔎 فلترة الاستراتيجيات المتقدمة");
            using var filter = Application.OpenForms.OfType<AdvancedStrategyFilter>().Single();
            var conditions = Get<DataGridView>(filter, "dgvConditions");
            var results = Get<DataGridView>(filter, "dgvResults");
            // Conditions are added straight to the grid's rows, the way the test expects them to
            // be read.
            conditions.Rows.Add("سيولة يومية", ">", "0");
            conditions.Rows.Add("الإغلاق", ">", "50");
            conditions.Rows.Add("VWAP", ">");                 // no value: refused, neither applied nor saved
            Get<Button>(filter, "btnApplyFilter").PerformClick();
            List<string> Shown() => results.Rows.Cast<DataGridViewRow>().Select(r => Cell(r, "📌 الرمز")).ToList();
            Assert.Contains("9761", Shown());
            Assert.DoesNotContain("9762", Shown());

            var boxes = new List<string>();
            using var closer = CloseMessageBoxes(boxes);
            var strategies = Get<ComboBox>(filter, "cmbStrategies");
            // A random four-character suffix keeps the name apart from any strategy saved before.
            string name = "سيولة فوق 50 " + Guid.NewGuid().ToString("N").Substring(0, 4);
            strategies.Text = name;
            Get<Button>(filter, "btnSaveStrategy").PerformClick();
            // Clearing the rows and then selecting the saved name must refill them from what was
            // saved: only the two complete conditions.
            conditions.Rows.Clear();
            strategies.SelectedItem = name;
            Assert.Equal(new[] { "سيولة يومية|>|0", "الإغلاق|>|50" },
                conditions.Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[0].Value}|{r.Cells[1].Value}|{r.Cells[2].Value}"));
        });
    }

    /// <summary>An uptrend (+1%, +1%, −0.5% on high/high/low volume), then a tight base just under its top, then the session's candle.</summary>
    static List<(decimal, long)> PreMoveSeries()
    {
        // The base starts at 20. The first steps give 20.2, 20.402, then ×0.995, with volume
        // 150,000 on rising bars and 60,000 on falling ones.
        var bars = new List<(decimal, long)>();
        decimal close = 20m;
        for (int i = 0; i < 55; i++) { close *= i % 3 == 2 ? 0.995m : 1.01m; bars.Add((Math.Round(close, 4), i % 3 == 2 ? 60_000 : 150_000)); }
        // Fourteen bars alternate +0.2% and −0.2%, so the price stays close to its top.
        for (int i = 0; i < 14; i++) { close *= i % 2 == 0 ? 1.002m : 0.998m; bars.Add((Math.Round(close, 4), i % 2 == 0 ? 120_000 : 60_000)); }
        // The last bar, 0.3% above the base, becomes the live row. That makes 70 bars in all.
        bars.Add((Math.Round(close * 1.003m, 4), 100_000));
        return bars;
    }

    [Fact]
    public void PreMoveScannerScoresTheBaseAndSavesTheStockToItsList()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            var bars = PreMoveSeries();
            // the scanner wants the stock's last closed session to be the market's latest one, whatever other tests wrote
            using var latest = MarketExplorer.Database.ExecuteQuery("SELECT MAX(History_date) FROM dbo.DailyPrice_History");
            var lastClosed = SessionDay().AddDays(-1);
            // If another test wrote a later history date than the day before the session, that
            // date becomes this stock's last closed day.
            if (latest.Rows[0][0] != DBNull.Value && Convert.ToDateTime(latest.Rows[0][0], System.Globalization.CultureInfo.InvariantCulture).Date > lastClosed)
                lastClosed = Convert.ToDateTime(latest.Rows[0][0], System.Globalization.CultureInfo.InvariantCulture).Date;
            WriteSeries("9771", "قبل التحرك", bars, lastClosed);
            string home = Path.Combine(Path.GetTempPath(), "premove-" + Guid.NewGuid().ToString("N"));
            string? userHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            var boxes = new List<string>();
            using var closer = CloseMessageBoxes(boxes);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home); // the form keeps its list under LocalApplicationData, read when it is made
            using var form = new PreMoveStockScannerForm();
            // The variable is restored right after construction, so no other code sees the
            // temporary folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", userHome);
            form.Show();
            var grid = Get<DataGridView>(form, "dgv");
            // All results and a minimum score of 0 keep the row listed whatever its score, so that
            // the score itself can be asserted.
            Get<ComboBox>(form, "cmbResultMode").SelectedItem = "كل النتائج";
            Get<NumericUpDown>(form, "nudMinimumScore").Value = 0;
            try { ServerFixture.WaitFor(() => RowOf(grid, "الرمز", "9771") != null, 40); }
            catch (Exception) { Assert.Fail(Get<Label>(form, "lblStatus").Text + " rows=" + grid.Rows.Count + " boxes=" + string.Join(",", boxes)); }
            var row = RowOf(grid, "الرمز", "9771");
            // If the stock does not qualify, the warning cell is shown as the message.
            Assert.True(Cell(row, "مؤهل") == "True", Cell(row, "تحذير"));
            Assert.Equal("قبل التحرك", Cell(row, "التصنيف"));
            Assert.InRange(int.Parse(Cell(row, "الدرجة")), 65, 100);
            Assert.Equal(bars[^2].Item1, Math.Round(Convert.ToDecimal(row.Cells["الإغلاق"].Value), 4));      // the last closed session
            Assert.Equal(bars[^1].Item1, Math.Round(Convert.ToDecimal(row.Cells["السعر الحالي"].Value), 4)); // the session's live price

            Get<Button>(form, "btnBestCandidates").PerformClick();
            // The best-candidates window opens asynchronously, so it is polled for up to 40
            // seconds.
            ServerFixture.WaitFor(() => Application.OpenForms.OfType<BestCandidatesForm>().Any(), 40);
            using var best = Application.OpenForms.OfType<BestCandidatesForm>().Single();
            Assert.NotNull(RowOf(Get<DataGridView>(best, "dgvCandidates"), "الرمز", "9771"));

            form.GetType().GetField("contextStockId", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, 9771); // the row under the right click
            form.GetType().GetField("contextStockName", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, "قبل التحرك");
            Get<ContextMenuStrip>(form, "stockContextMenu").Items.Cast<ToolStripItem>().First(i => i.Text == "📥 حفظ في المحفظة").PerformClick();
            // The saved list is expected as a single tab-separated line under the temporary folder
            // set before construction.
            Assert.Equal(new[] { "9771\tقبل التحرك" }, File.ReadAllLines(Path.Combine(home, "MarketExplorer", "Portfolio", "stocks.tsv")));
            // The only dialog must be the saved confirmation, which CloseMessageBoxes recorded and
            // closed.
            Assert.Equal(new[] { "تم الحفظ" }, boxes);
        });
    }
}
