namespace MarketExplorerWinForms.Tests;

[Collection("server")]
public sealed class MainWindowTests(ServerFixture server)
{
    [Fact]
    public void GridListsTheWrittenStocksWithPriceAndChange()
    {
        server.LoginAs(2);
        server.WritePrices("1111", "شركة الاختبار", new[] { 10m, 10.5m, 11m });
        ServerFixture.OnUi(() =>
        {
            using var form = new MarketWatchForm();
            form.Show();
            var grid = (DataGridView)form.Controls.Find("dgvMarket", true)[0];
            ServerFixture.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(r => Convert.ToString(r.Cells["📌 الرمز"].Value) == "1111"));
            var row = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["📌 الرمز"].Value) == "1111");
            Assert.Equal("شركة الاختبار", Convert.ToString(row.Cells["الاسم"].Value));
            Assert.Equal(11m, Convert.ToDecimal(row.Cells["الإغلاق"].Value));
            Assert.Equal(0.5m, Convert.ToDecimal(row.Cells["التغير"].Value), 2);
        });
    }
}
