using System.Globalization;
using System.Reflection;

namespace MarketExplorerWinForms.Tests;

// First-commit classes joined where their callers' code implies, each reached as a user reaches it.
[Collection("server")]
public sealed class JoinedClassesTests(ServerFixture server)
{
    static T Get<T>(object form, string field) =>
        (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    [Fact]
    public void DoubleClickOnAProfessionalTradingResultOpensTheMiniChartOfItsHistoryAtTheEntryPrice()
    {
        server.LoginAs(2);
        var closes = Enumerable.Range(0, 130).Select(i => Math.Round(40m * (1 + i * 0.0005m), 2)).ToArray();
        server.WritePrices("9701", "شارت مصغر", closes);

        ServerFixture.OnUi(() =>
        {
            using var main = new MarketWatchForm();
            main.Show();
            var market = (DataGridView)main.Controls.Find("dgvMarket", true)[0];
            market.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text == "📈 التداول الاحترافي — الاتجاه والاختراق").PerformClick();
            using var trading = Application.OpenForms.OfType<ProfessionalTradingForm>().Last();
            var grid = Get<DataGridView>(trading, "dgv");
            Get<Button>(trading, "btnScan").PerformClick();
            ServerFixture.WaitFor(() => Get<Label>(trading, "lblStatus").Text.StartsWith("اكتمل"), 60);
            var row = grid.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells["ID"].Value) == "9701");
            typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, row.Index) });
            ServerFixture.WaitFor(() => Application.OpenForms.OfType<MiniChartForm>().Any(), 30);
            using var chart = Application.OpenForms.OfType<MiniChartForm>().Single();
            var history = Get<List<double>>(chart, "_closes");
            Assert.Equal(120, history.Count);                                        // the form's 120 history bars, oldest first
            Assert.Equal((double)closes[^2], history[^1]);                           // the last stored session
            Assert.Equal((double)closes[^1], Get<double>(chart, "_level"));          // the result's entry price
            chart.Close();
        });
    }

    [Fact]
    public void SweepRadarShowsTheLivePricesShareOfTheWayToTarget1AsAProgressBar()
    {
        server.LoginAs(2);
        // quarter hours ending at the latest one: 20 quiet candles, a sweep of their low (49.20) closing 49.50, the CISD candle
        // closing 50.40 (entry; stop 49.20, target 1 at 51.60), each as four readings; then a live 51.00 in the running quarter: half way
        var now = DateTime.UtcNow.AddHours(3);
        var end = now.Date.AddMinutes((int)now.TimeOfDay.TotalMinutes / 15 * 15);
        var bars = Enumerable.Range(0, 20).Select(i => i % 2 == 0 ? new[] { 50.0m, 50.3m, 49.7m, 50.1m } : new[] { 50.1m, 50.3m, 49.7m, 50.0m })
            .Append(new[] { 50.0m, 50.1m, 49.2m, 49.5m }).Append(new[] { 49.5m, 50.5m, 49.45m, 50.4m }).ToList();
        var readings = bars.SelectMany((b, i) => b.Select((price, k) => (At: end.AddMinutes(-15 * (bars.Count - i) + k), Price: price))).Append((At: end, Price: 51.0m)).ToList();
        for (int j = 0; j < readings.Count; j++)
            server.Execute("INSERT INTO dbo.DailyPrice (ID, NAME, go1m_1, LAST, VOLUME) VALUES ('5971', N'تقدم الهدف', @at, @price, @volume)",
                ("@at", readings[j].At.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)), ("@price", readings[j].Price), ("@volume", 1000 * (j + 1)));

        ServerFixture.OnUi(() =>
        {
            using var radar = new SweepCisdRadarForm();
            radar.Show();
            ServerFixture.WaitFor(() => Get<Label>(radar, "status").Text.StartsWith("المؤكدة"), 60);
            var row = Get<DataGridView>(radar, "grid").Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[0].Value) == "5971");
            Assert.IsType<DataGridViewProgressBarCell>(row.Cells["Progress"]);
            Assert.Equal(0.5, (double)row.Cells["Progress"].Value, 6);
            radar.Close();
        });
    }
}
