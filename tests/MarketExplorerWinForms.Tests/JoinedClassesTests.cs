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
}
