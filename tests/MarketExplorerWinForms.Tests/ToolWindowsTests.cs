/*
 * Runs tool windows end to end against the shared server fixture. Each test logs in as user 2 and
 * writes prices for two symbols: one shaped to trigger the tool, and one flat control. It then
 * opens the form on the UI thread and waits for the status label or the bound data to show a
 * finished scan. Private controls are read through reflection to assert on the first symbol's row
 * and on the control's absence. The "server" collection keeps these tests from running in parallel
 * with others that use the same database.
 */
using System.Data;
using System.Reflection;

namespace MarketExplorerWinForms.Tests;

// The eight tools windows no first-commit file holds, each created as its tools handler creates it.
[Collection("server")]
public sealed class ToolWindowsTests(ServerFixture server)
{
    static T Get<T>(object form, string field)
    {
        // Starts at the runtime type and climbs BaseType, so a private field declared on a base
        // form is still found; the most derived declaration wins.
        for (var type = form.GetType(); type != null; type = type.BaseType)
            if (type.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance) is { } f)
                return (T)f.GetValue(form)!;
        // Reached only when no type in the chain declares the field, so a renamed control fails
        // with the form and field names instead of a null cast.
        throw new MissingFieldException(form.GetType().Name, field);
    }

    /// <summary>
    /// Flat(30, 20m) gives thirty closes of 20, a series that each scan here is expected to leave
    /// unlisted.
    /// </summary>
    static decimal[] Flat(int count, decimal price) => Enumerable.Repeat(price, count).ToArray();

    /// <summary>Closes moving in straight legs from start to each target.</summary>
    static decimal[] Legs(decimal start, params (int Bars, decimal To)[] legs)
    {
        // The start is itself the first close, so the result has one element more than all legs'
        // bars together: Legs(20, (6, 26)) gives 20, 21, 22, 23, 24, 25, 26.
        var closes = new List<decimal> { start };
        foreach (var (bars, to) in legs)
        {
            // Each leg starts where the previous one ended, not at start.
            decimal from = closes[^1];
            // The step i == bars lands exactly on the target, so a one-bar leg to the same price,
            // as (1, 25) after a leg ending at 25, repeats the close.
            for (int i = 1; i <= bars; i++) closes.Add(Math.Round(from + (to - from) * i / bars, 4));
        }
        return closes.ToArray();
    }

    /// <summary>As WritePrices, with each closed session's open at its close and high/low `spread` away from it, so a
    /// turning session is a swing point (WritePrices opens at the previous close, which ties the neighbours' highs).</summary>
    void WriteSwings(string symbol, string name, decimal[] closes, decimal spread = 0.01m)
    {
        // Writes the plain series first; the update then rewrites every archived row of the
        // symbol.
        server.WritePrices(symbol, name, closes);
        // Only DailyPrice_History changes. With the default spread, a close of 28 gets high 28.28
        // and a close of 24 gets low 23.76, the values the peak and valley test expects.
        server.Execute("UPDATE dbo.DailyPrice_History SET OPEN_Price = LAST, HIGH = LAST * @up, LOW = LAST * @down WHERE ID = @id",
            ("@up", 1 + spread), ("@down", 1 - spread), ("@id", symbol));
    }

    /// <summary>Opens a swing tool, waits for its scan and returns the grid row of each symbol (null when not listed).</summary>
    static List<DataGridViewRow?> Scan(Form form, params string[] symbols)
    {
        // Filled inside the UI callback; the null! only lasts until OnUi runs it.
        List<DataGridViewRow?> rows = null!;
        ServerFixture.OnUi(() =>
        {
            form.Show();
            // The grid is read only after the status text shows the finished-scan prefix, with 60
            // passed as the wait limit.
            ServerFixture.WaitFor(() => Get<Label>(form, "status").Text.StartsWith("تم الفحص"), 60);
            var grid = Get<DataGridView>(form, "grid");
            // One entry per requested symbol, in argument order and null where no row's symbol
            // cell matches, so callers index rows[0] and rows[1] by position.
            rows = symbols.Select(s => (DataGridViewRow?)grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Convert.ToString(r.Cells["الرمز"].Value) == s)).ToList();
        });
        return rows;
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator on any machine, so the expected
    /// strings compare exactly.
    /// </summary>
    static string Cell(DataGridViewRow row, string column) => Convert.ToString(row.Cells[column].Value, System.Globalization.CultureInfo.InvariantCulture)!;

    [Fact]
    public void PeaksValleysListsTheLatestPeakAndValleyOfARisingSwing()
    {
        server.LoginAs(2);
        // Turns at 26, 22, 28 and 24: peaks 26 then 28 and valleys 22 then 24 both rise, and the
        // latest peak high 28 × 1.01 and valley low 24 × 0.99 give the expected 28.28 and 23.76.
        WriteSwings("1601", "قمم صاعدة", Legs(20, (6, 26), (6, 22), (6, 28), (6, 24), (4, 25), (1, 25)));
        server.WritePrices("1602", "ثابت القمم", Flat(30, 20m));
        PeaksValleysForm form = null!;
        ServerFixture.OnUi(() => form = new PeaksValleysForm());
        var rows = Scan(form, "1601", "1602");
        Assert.Equal("28.28", Cell(rows[0]!, "آخر قمة"));
        Assert.Equal("23.76", Cell(rows[0]!, "آخر قاع"));
        Assert.Equal("قمم وقيعان صاعدة", Cell(rows[0]!, "الاتجاه"));
        Assert.Null(rows[1]);
        ServerFixture.OnUi(form.Close);
    }

    [Fact]
    public void ChartPatternDetectorListsADoubleBottomBrokenAboveItsNeckline()
    {
        server.LoginAs(2);
        // Bottoms at 20 and 20.2 either side of a 24 peak whose high, 24 × 1.01 = 24.24, is the
        // neckline; the last legs close at 25.5, above it.
        WriteSwings("1611", "قاع مزدوج", Legs(30, (8, 20), (6, 24), (6, 20.2m), (8, 25.5m), (1, 25.5m)));
        server.WritePrices("1612", "ثابت النماذج", Flat(30, 20m));
        ChartPatternDetectorForm form = null!;
        ServerFixture.OnUi(() => form = new ChartPatternDetectorForm());
        var rows = Scan(form, "1611", "1612");
        Assert.Equal("قاع مزدوج", Cell(rows[0]!, "النموذج"));
        Assert.Equal("مكتمل: اختراق خط العنق", Cell(rows[0]!, "الحالة"));
        Assert.Equal("24.24", Cell(rows[0]!, "خط العنق"));
        Assert.Null(rows[1]);
        ServerFixture.OnUi(form.Close);
    }

    [Fact]
    public void HarmonicRadarListsABullishGartley()
    {
        server.LoginAs(2);
        // X 10, A 20, B at 0.618 of XA, C at 0.618 of AB, D at 0.786 of XA, then four sessions up from D
        WriteSwings("1621", "جارتلي صاعد", Legs(14, (5, 10), (6, 20), (5, 13.82m), (4, 17.64m), (5, 12.14m), (4, 13), (1, 13)));
        server.WritePrices("1622", "ثابت التوافقي", Flat(30, 20m));
        HarmonicRadarForm form = null!;
        ServerFixture.OnUi(() => form = new HarmonicRadarForm());
        var rows = Scan(form, "1621", "1622");
        Assert.Equal("جارتلي", Cell(rows[0]!, "النموذج"));
        Assert.Equal("صاعد", Cell(rows[0]!, "الاتجاه"));
        // D is the low of the 12.14 turn: 12.14 × 0.99 = 12.0186, shown as 12.02.
        Assert.Equal("12.02", Cell(rows[0]!, "D"));
        Assert.Null(rows[1]);
        ServerFixture.OnUi(form.Close);
    }

    [Fact]
    public void ExplorerFilteredViewListsAnUptrendAsOpportunity()
    {
        server.LoginAs(2);
        // Sixty closes rising by 1% of 20 per session, from 20.00 to 31.80.
        server.WritePrices("1631", "صاعد المفلتر", Enumerable.Range(0, 60).Select(i => Math.Round(20m * (1 + 0.01m * i), 2)).ToArray());
        server.WritePrices("1632", "ثابت المفلتر", Flat(60, 20m));
        ServerFixture.OnUi(() =>
        {
            using var view = new ExplorerFilteredViewForm();
            view.Bounds = Screen.PrimaryScreen.Bounds;
            view.Show();
            ServerFixture.WaitFor(() => Get<Label>(view, "status").Text.StartsWith("تم الفحص"), 60);
            // Asserts on the form's private results table rather than the grid, so display
            // filtering does not hide rows.
            var results = Get<DataTable>(view, "results").Rows.Cast<DataRow>().ToList();
            // Single fails if 1631 is listed twice or not at all; the cast requires the id column
            // to hold strings.
            Assert.Equal("فرصة", results.Single(r => (string)r["الرقم"] == "1631")["تصنيف الرادار"]);
            Assert.DoesNotContain(results, r => (string)r["الرقم"] == "1632");
            view.Close();
        });
    }

    [Fact]
    public void BreakoutExplorerListsTheBreakoutWithVolume()
    {
        server.LoginAs(2);
        // Twenty-one sessions at 30, then a close at 31 above that flat high.
        server.WritePrices("1641", "اختراق المستكشف", Flat(21, 30m).Append(31m).ToArray());
        server.WritePrices("1642", "ثابت المستكشف", Flat(22, 30m));
        // The volume is raised only on the live row of the breaking symbol, so the control has a
        // close at its high but no volume.
        server.Execute("UPDATE dbo.DailyPrice SET VOLUME = 300000 WHERE ID = '1641'");
        ServerFixture.OnUi(() =>
        {
            using var trader = new MediumTraderForm { Text = "🔍 مستكشف الاختراقات" };
            trader.Show();
            var source = Get<BindingSource>(trader, "_bsAll");
            // Rereads the binding source each call and returns null until its DataSource is a
            // DataTable holding the row, so WaitFor can poll it.
            DataRow? Row(string id) => (source.DataSource as DataTable)?.AsEnumerable().FirstOrDefault(r => Convert.ToString(r["رقم الشركة"]) == id);
            ServerFixture.WaitFor(() => Row("1641") != null, 60);
            Assert.Equal("اختراق مع حجم", Convert.ToString(Row("1641")!["Signal"]));
            Assert.DoesNotContain("اختراق", Convert.ToString(Row("1642")?["Signal"]) ?? ""); // a flat stock at its high is only near resistance
            trader.Close();
        });
    }

    [Fact]
    public void MarketWaveScannerCountsAFiveWaveImpulse()
    {
        server.LoginAs(2);
        // as the Elliott radar's own test: a fall breaking structure, the CHoCH up, waves 1–5 and the first fall after 5
        WriteSwings("1651", "موجات السوق", Legs(100, (30, 120), (15, 105), (10, 112), (16, 95), (15, 115), (8, 105), (20, 135), (8, 125), (12, 142), (7, 136), (1, 136)), 0.005m);
        // The control gets a flat run of about the same length as the wave series.
        server.WritePrices("1652", "ثابت الموجات", Flat(142, 30m));
        ServerFixture.OnUi(() =>
        {
            using var scanner = new MarketWaveScannerForm();
            scanner.Show();
            ServerFixture.WaitFor(() => Get<Label>(scanner, "status").Text.StartsWith("تم الفحص"), 60);
            Get<ComboBox>(scanner, "filter").SelectedIndex = 1; // صاعد
            var rows = Get<DataGridView>(scanner, "grid").Rows.Cast<DataGridViewRow>().ToList();
            // Rows are matched on the first cell, which holds the symbol.
            DataGridViewRow? Row(string id) => rows.FirstOrDefault(r => Convert.ToString(r.Cells[0].Value) == id);
            Assert.Equal("تصحيح ABC", Row("1651")?.Cells[4].Value);
            Assert.Null(Row("1652"));
            scanner.Close();
        });
    }

    [Fact]
    public void LiquidityFloorConfirmsAReboundFromTheWeeklyLow()
    {
        server.LoginAs(2);
        var closes = Flat(30, 20m).ToList();
        // Each session is 1% below the previous rounded close: 19.80, 19.60, 19.40, 19.21, 19.02,
        // 18.83, 18.64, 18.45, 18.27, 18.09.
        for (int i = 0; i < 10; i++) closes.Add(Math.Round(closes[^1] * 0.99m, 2));
        // The rebound session: 18.09 × 1.08 = 19.5372, rounded to 19.54.
        closes.Add(Math.Round(closes[^1] * 1.08m, 2));
        server.WritePrices("1661", "ارتداد الأرضية", closes, latestSession: true);
        server.WritePrices("1662", "ثابت الأرضية", Flat(41, 20m), latestSession: true);
        server.Execute("UPDATE dbo.DailyPrice SET VOLUME = 500000 WHERE ID = '1661'");
        ServerFixture.OnUi(() =>
        {
            using var floor = new LiquidityFloorForm();
            floor.Show();
            // This form's finished-status prefix differs from the scanners above, and it is given
            // a longer wait of 90.
            ServerFixture.WaitFor(() => Get<Label>(floor, "status").Text.StartsWith("آخر تحديث"), 90);
            var table = (DataTable)Get<DataGridView>(floor, "grid").DataSource;
            // Returns null when the symbol has no row, so the control's NotEqual holds whether it
            // is unlisted or listed with another state.
            string? State(string code) => table.Rows.Cast<DataRow>().FirstOrDefault(r => (string)r["الرمز"] == code)?["الحالة"] as string;
            Assert.Equal("ارتداد مؤكد بالشروط", State("1661"));
            Assert.NotEqual("ارتداد مؤكد بالشروط", State("1662"));
            floor.Close();
        });
    }

    [Fact]
    public void CandleSignalLabListsTheEngulfingOfTheLatestSession()
    {
        server.LoginAs(2);
        // archive only: 40 falling sessions, then a bullish engulfing on double volume yesterday
        var today = DateTime.UtcNow.AddHours(3).Date;
        // Forty bearish sessions closing 120 down to 81, each opening 0.5 above its close. The
        // last bar opens at 80.8, below the prior close of 81, and closes at 81.95, above the
        // prior open of 81.5.
        var bars = Enumerable.Range(0, 40).Select(i => 120.0 - i).Select(c => (O: c + 0.5, H: c + 0.8, L: c - 0.3, C: c))
            .Append((O: 80.8, H: 82.0, L: 80.6, C: 81.95)).ToList();
        // Both symbols get the same consecutive calendar days ending yesterday; weekends are not
        // skipped.
        for (int i = 0; i < bars.Count; i++)
            foreach (var (id, bar) in new[] { ("1671", bars[i]), ("1672", (O: 50.0, H: 50.2, L: 49.8, C: 50.0)) })
                server.Execute("INSERT INTO dbo.DailyPrice_History (ID, History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES (@id, @d, @o, @h, @l, @c, @v)",
                    ("@id", id), ("@d", today.AddDays(i - bars.Count)), ("@o", bar.O), ("@h", bar.H), ("@l", bar.L), ("@c", bar.C), ("@v", i == bars.Count - 1 ? 200_000 : 100_000));
        ServerFixture.OnUi(() =>
        {
            using var lab = new CandleSignalLabForm();
            lab.Show();
            // "167" matches both symbols, so the control's absence must come from the pattern
            // scan, not the search.
            Get<TextBox>(lab, "txtSearch").Text = "167";
            var grid = Get<DataGridView>(lab, "dgv");
            // Rows are bound to objects, so fields are read by property name; a missing property
            // throws, and a row without a bound item gives null.
            static object? Prop(DataGridViewRow r, string name) => r.DataBoundItem?.GetType().GetProperty(name)!.GetValue(r.DataBoundItem);
            ServerFixture.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(r => (string?)Prop(r, "Symbol") == "1671"), 60);
            Assert.Equal("الابتلاع الصاعد", Prop(grid.Rows.Cast<DataGridViewRow>().Single(r => (string?)Prop(r, "Symbol") == "1671"), "Pattern"));
            Assert.DoesNotContain(grid.Rows.Cast<DataGridViewRow>(), r => (string?)Prop(r, "Symbol") == "1672");
            lab.Close();
        });
    }
}
