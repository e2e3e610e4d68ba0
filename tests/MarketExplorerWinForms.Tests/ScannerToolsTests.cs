using System.Data;
using System.Reflection;

namespace MarketExplorerWinForms.Tests;

// Issue 7: weekly trader, pre-move scanner, filter reader, Al-Modareb, candle control, multi-strategy scanner, strategy filter.
[Collection("server")]
public sealed class ScannerToolsTests(ServerFixture server)
{
    static T Get<T>(object form, string field) =>
        (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!.GetValue(form)!;

    static decimal[] Series(int count, decimal first, decimal step) => Enumerable.Range(0, count).Select(i => first + i * step).ToArray();

    static MarketWatchForm OpenMainWindow(string symbol)
    {
        var form = new MarketWatchForm();
        form.Show();
        var grid = (DataGridView)form.Controls.Find("dgvMarket", true)[0];
        ServerFixture.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(r => Convert.ToString(r.Cells["📌 الرمز"].Value) == symbol));
        return form;
    }

    static void ClickMenu(MarketWatchForm form, string text) =>
        ((DataGridView)form.Controls.Find("dgvMarket", true)[0]).ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();

    [Fact]
    public void WeeklyTraderOpensFromTheMainWindowAndFiltersItsTable()
    {
        server.LoginAs(2);
        server.WritePrices("7101", "أسبوعي صاعد", Series(30, 20m, 0.2m));
        server.WritePrices("7102", "أسبوعي هابط", Series(30, 30m, -0.2m));
        using var main = OpenMainWindow("7102");
        ClickMenu(main, "📈 المضارب الأسبوعي");
        using var weekly = Application.OpenForms.OfType<WeeklyTraderForm>().Single();
        var grid = Get<DataGridView>(weekly, "dgv");
        var rising = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["📌 الرمز"].Value) == "7101");
        Assert.Equal(Math.Round(25.8m * 1.01m, 4), Math.Round(Convert.ToDecimal(rising.Cells["أعلى"].Value), 4)); // the high the main window hands over
        Get<CheckBox>(weekly, "chkDaily").Checked = true; // سيولة يومية > 0: the rising candle closes at its top, the falling one at its bottom
        var shown = grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells["📌 الرمز"].Value)).ToList();
        Assert.Contains("7101", shown);
        Assert.DoesNotContain("7102", shown);
    }
}
