using System.Globalization;
using System.Reflection;

namespace MarketExplorerWinForms.Tests;

// Adaptive trend, Elliott, Fibonacci–Elliott, sweep/CISD (radar and scalping robot) and market structure break,
// each created as its tools handler creates it, scanning bars that the test writes.
// Intraday candles are written as the collector's readings (open, high, low, close a minute apart, ServerFixture.WriteReadings),
// the last one closing at the latest quarter hour of Riyadh time: the forms read only closed candles of the latest session.
[Collection("server")]
public sealed class WaveRadarTests(ServerFixture server)
{
    static T Get<T>(object form, string field) =>
        (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    static DateTime RiyadhNow => DateTime.UtcNow.AddHours(3);
    static string Sql(decimal v) => v.ToString(CultureInfo.InvariantCulture);
    static string Sql(DateTime d) => "'" + d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";

    /// <summary>Closes along straight legs from start, each leg ending at its price.</summary>
    static List<decimal> Legs(decimal start, params (int Bars, decimal To)[] legs)
    {
        var closes = new List<decimal>();
        foreach (var (bars, to) in legs)
        {
            decimal from = closes.Count == 0 ? start : closes[^1];
            for (int i = 1; i <= bars; i++) closes.Add(Math.Round(from + (to - from) * i / bars, 4));
        }
        return closes;
    }

    /// <summary>Candles of the closes: open halfway from the previous close, high/low beyond the body by rel × price + abs.</summary>
    static (decimal O, decimal H, decimal L, decimal C)[] Candles(IReadOnlyList<decimal> closes, decimal rel, decimal abs) =>
        closes.Select((c, i) =>
        {
            decimal o = i == 0 ? c : (closes[i - 1] + c) / 2;
            return (o, Math.Max(o, c) * (1 + rel) + abs, Math.Min(o, c) * (1 - rel) - abs, c);
        }).ToArray();

    /// <summary>Daily candles: history rows for the trading days (Sunday–Thursday) before today, the last one as today's live row unless history only.</summary>
    void WriteDaily(string symbol, string name, (decimal O, decimal H, decimal L, decimal C)[] bars, bool historyOnly = false)
    {
        int closed = historyOnly ? bars.Length : bars.Length - 1;
        var days = new List<DateTime>();
        for (var day = RiyadhNow.Date.AddDays(-1); days.Count < closed; day = day.AddDays(-1))
            if (day.DayOfWeek is not (DayOfWeek.Friday or DayOfWeek.Saturday)) days.Insert(0, day);
        server.Execute("INSERT INTO dbo.DailyPrice_History (ID, History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES "
            + string.Join(",", days.Select((d, i) => $"(@id, {Sql(d)}, {Sql(bars[i].O)}, {Sql(bars[i].H)}, {Sql(bars[i].L)}, {Sql(bars[i].C)}, {100_000 + 1000 * i})")), ("@id", symbol));
        if (historyOnly) return;
        var b = bars[^1];
        server.Execute($"INSERT INTO dbo.DailyPrice (ID, NAME, go1m_1, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES (@id, @name, {Sql(RiyadhNow.AddMinutes(-1))}, {Sql(b.O)}, {Sql(b.H)}, {Sql(b.L)}, {Sql(b.C)}, 100000)",
            ("@id", symbol), ("@name", name));
    }

    static DateTime LatestQuarter => Quarter(RiyadhNow);
    static DateTime Quarter(DateTime now) => now.Date.AddMinutes((int)now.TimeOfDay.TotalMinutes / 15 * 15);

    /// <summary>15-minute candles ending at the latest quarter hour: four readings each (open, high, low, close); then a reading
    /// at the latest quarter hour (the running quarter) when given.</summary>
    void WriteIntraday(string symbol, string name, (decimal O, decimal H, decimal L, decimal C)[] bars, decimal? running = null)
    {
        var end = LatestQuarter;
        var readings = bars.SelectMany((b, i) => new[] { b.O, b.H, b.L, b.C }
            .Select((price, k) => (end.AddMinutes(-15 * (bars.Length - i) + k), price, 1000L * (4 * i + k + 1)))).ToList();
        if (running is decimal last) readings.Add((end, last, 1000L * (4 * bars.Length + 1)));
        server.WriteReadings(symbol, name, readings);
    }

    static (decimal O, decimal H, decimal L, decimal C)[] Flat(int count, decimal price) => Enumerable.Repeat((price, price, price, price), count).ToArray();

    static List<DataGridViewRow> Rows(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>().ToList();
    static DataGridViewRow? Row(DataGridView grid, string symbol) => Rows(grid).FirstOrDefault(r => Convert.ToString(r.Cells[0].Value) == symbol);

    /// <summary>Twenty quiet quarter hours between 49.70 and 50.30, the last one rising, a candle sweeping the last hour's low (49.20) and closing 49.50,
    /// then the CISD candle closing 50.40 above the open (50.00) of the bearish candle that swept: the two need only the day's first half hour.</summary>
    static (decimal O, decimal H, decimal L, decimal C)[] SweepThenCisd() =>
        Enumerable.Range(0, 20).Select(i => i % 2 == 0 ? (50.1m, 50.3m, 49.7m, 50.0m) : (50.0m, 50.3m, 49.7m, 50.1m))
            .Append((50.0m, 50.1m, 49.2m, 49.5m)).Append((49.5m, 50.5m, 49.45m, 50.4m)).ToArray();

    [Fact]
    public void SweepCisdRadarListsASweepConfirmedByCisdWithItsPlan()
    {
        server.LoginAs(2);
        // then a live 51.00 in the running quarter: half way to target 1
        WriteIntraday("5901", "سحب ثم CISD", SweepThenCisd(), running: 51.0m);
        WriteIntraday("5902", "ثابت السحب", Flat(22, 30m));
        ServerFixture.OnUi(() =>
        {
            using var radar = new SweepCisdRadarForm();
            radar.Show();
            var grid = Get<DataGridView>(radar, "grid");
            ServerFixture.WaitFor(() => Get<Label>(radar, "status").Text.StartsWith("المؤكدة"), 60);
            var row = Row(grid, "5901");
            Assert.NotNull(row);
            Assert.Equal("صاعد", row!.Cells[3].Value);
            Assert.Equal(new object[] { "50.40", "49.20", "51.60" }, new[] { 5, 6, 7 }.Select(i => row.Cells[i].Value).ToArray()); // entry, stop at the swept low, target 1R
            Assert.IsType<DataGridViewProgressBarCell>(row.Cells["Progress"]);
            Assert.Equal(0.5, (double)row.Cells["Progress"].Value, 6);
            Assert.Null(Row(grid, "5902"));
            radar.Close();
        });
    }

    [Fact]
    public void ScalpingRobotMergesTheSweepTheEarlyLaunchCrossingAndTheFilterReader()
    {
        server.LoginAs(2);
        // 50 sessions at 50 and 5 at 48.50 (history), then today's sweep and CISD closing 50.40: above SMA50 and the 5-session high
        WriteDaily("5903", "روبوت المضاربة", Candles(Enumerable.Repeat(50m, 50).Concat(Enumerable.Repeat(48.5m, 5)).ToList(), 0.005m, 0), historyOnly: true);
        WriteIntraday("5903", "روبوت المضاربة", SweepThenCisd());
        WriteIntraday("5904", "ثابت الروبوت", Flat(22, 30m));
        ServerFixture.OnUi(() =>
        {
            using var robot = new SweepCisdRadarForm(true);
            robot.Show();
            var grid = Get<DataGridView>(robot, "grid");
            ServerFixture.WaitFor(() => Get<Label>(robot, "status").Text.StartsWith("المعروض"), 60);
            var row = Row(grid, "5903");
            Assert.NotNull(row);
            Assert.Equal("مؤكدة وقريبة من الدخول", row!.Cells[13].Value);
            Assert.Equal("سحب السيولة 15 دقيقة، رادار الانطلاقة، قارئ الفلاتر", row.Cells["Source"].Value);
            Assert.Equal(3, row.Cells["Agreement"].Value);
            Assert.Null(Row(grid, "5904"));
            robot.Close();
        });
    }

    [Fact]
    public void AdaptiveTrendRadarListsTheBuyFlipOfTheLastSession()
    {
        server.LoginAs(2);
        // 139 quarter hours drifting down 0.10 a bar in a ±0.15 zigzag, then a 5-point jump through the band
        var closes = Enumerable.Range(0, 139).Select(i => 100m - 0.1m * i + (i % 2 == 0 ? 0.15m : -0.15m)).ToList();
        closes.Add(closes[^1] + 5);
        WriteIntraday("5905", "انقلاب صاعد", Candles(closes, 0, 0.1m));
        WriteIntraday("5906", "ثابت الاتجاه", Flat(140, 30m));
        ServerFixture.OnUi(() =>
        {
            using var radar = new AdaptiveTrendRadarForm();
            radar.Show();
            var grid = Get<DataGridView>(radar, "grid");
            ServerFixture.WaitFor(() => Get<Label>(radar, "status").Text.StartsWith("النتائج"), 60);
            var row = Row(grid, "5905");
            Assert.NotNull(row);
            Assert.Equal("صاعد", row!.Cells[3].Value);
            Assert.Equal(closes[^1].ToString("F2"), row.Cells[8].Value);
            Assert.Equal("قيد المتابعة", row.Cells[13].Value);
            Assert.Null(Row(grid, "5906"));
            radar.Close();
        });
    }

    [Fact]
    public void ElliottRadarCountsAFiveWaveImpulseAfterTheChangeOfStructure()
    {
        server.LoginAs(2);
        // a fall that breaks structure down, the CHoCH up, then waves 1–5 (95→115→105→135→125→142) and the first fall after 5
        var closes = Legs(100, (30, 120), (15, 105), (10, 112), (16, 95), (15, 115), (8, 105), (20, 135), (8, 125), (12, 142), (7, 136));
        closes.Add(136);
        WriteDaily("5907", "دافعة إليوت", Candles(closes, 0.005m, 0));
        WriteDaily("5908", "ثابت إليوت", Flat(142, 30m));
        ServerFixture.OnUi(() =>
        {
            using var radar = new ElliottImpulseRadarForm();
            radar.Show();
            var grid = Get<DataGridView>(radar, "grid");
            ServerFixture.WaitFor(() => Get<Label>(radar, "status").Text.StartsWith("تم الفحص"), 60);
            Get<ComboBox>(radar, "filter").SelectedIndex = 1; // صاعد
            var row = Row(grid, "5907");
            Assert.NotNull(row);
            Assert.Equal("تصحيح ABC", row!.Cells[4].Value); // five waves counted, the correction begins
            Assert.Null(Row(grid, "5908"));
            radar.Close();
        });
    }

    [Fact]
    public void FibonacciElliottFilterListsARiseRetracedIntoTheGoldenZone()
    {
        server.LoginAs(2);
        // low 99.50 after a fall, high 150.75, then back down to 115: inside 61.8–78.6% of the rise (110.47–119.08)
        var closes = Legs(110, (30, 100), (30, 150), (31, 116));
        closes.Add(115);
        WriteDaily("5909", "ذهبية فيبوناتشي", Candles(closes, 0.005m, 0));
        WriteDaily("5910", "ثابت فيبوناتشي", Flat(92, 30m));
        ServerFixture.OnUi(() =>
        {
            using var filter = new FibonacciElliottFilterForm();
            filter.Show();
            var grid = Get<DataGridView>(filter, "grid");
            ServerFixture.WaitFor(() => Get<Label>(filter, "status").Text.Contains("سهم |"), 60);
            Get<ComboBox>(filter, "filter").SelectedIndex = 1; // صاعد داخل المنطقة الذهبية
            var symbols = Rows(grid).Select(r => Convert.ToString(r.Cells["الرمز"].Value)).ToList();
            Assert.Contains("5909", symbols);
            Assert.DoesNotContain("5910", symbols);
            Get<TextBox>(filter, "search").Text = "فيبوناتشي"; // both names: the search keeps the chosen filter
            Assert.Equal(new[] { "5909" }, Rows(grid).Select(r => Convert.ToString(r.Cells["الرمز"].Value)));
            var row = Rows(grid).Single(r => Convert.ToString(r.Cells["الرمز"].Value) == "5909");
            Assert.Equal(115d, row.Cells["السعر الحالي"].Value);
            Assert.NotNull(Get<FibonacciElliottChart?>(filter, "embedded"));
            filter.Close();
        });
    }

    [Fact]
    public void MarketStructureBreakListsTheBullishBreakWithItsOrderBlockPlan()
    {
        server.LoginAs(2);
        // swing low 50, high 54, higher low 51, then a close at 56 beyond 54.05 + 27.3% of the range: the break, its order block the last falling candle
        var closes = Legs(55, (10, 50), (10, 54), (10, 51), (10, 53.5m));
        closes.Add(56);
        WriteIntraday("5911", "كسر الهيكل", Candles(closes, 0, 0.05m));
        WriteIntraday("5912", "ثابت الهيكل", Flat(41, 30m));
        ServerFixture.OnUi(() =>
        {
            using var msb = new MarketStructureBreakForm();
            msb.Show();
            var grid = Get<DataGridView>(msb, "grid");
            ServerFixture.WaitFor(() => Get<Label>(msb, "status").Text.StartsWith("آخر شمعة"), 60);
            var row = Row(grid, "5911");
            Assert.NotNull(row);
            Assert.Equal("صاعد", row!.Cells[2].Value);
            Assert.Null(Row(grid, "5912"));
            Get<TextBox>(msb, "search").Text = "5911";
            grid.CurrentCell = grid.Rows[0].Cells[0];
            Assert.Contains("مرجع 56.00 | وقف 50.95 | هدف 1 61.05", Get<TextBox>(msb, "analysis").Text);
            msb.Close();
        });
    }
}
