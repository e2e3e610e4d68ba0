/*
 * Opens MarketWatchForm on the UI thread against prices the fixture writes, and checks its market
 * grid and its column chooser. Both tests find controls by name with Controls.Find and wait for
 * the load to finish. The second test works the chooser from a timer and fires the form's private
 * reload timer through reflection. It then restores column_settings.xml in the working directory.
 */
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
            // Expected as the last close minus the one before, 11 − 10.5 = 0.5, compared to two
            // decimal places.
            Assert.Equal(0.5m, Convert.ToDecimal(row.Cells["التغير"].Value), 2);
        });
    }

    [Fact]
    public void ColumnHiddenWithTheChooserStaysHiddenAfterTheReload()
    {
        server.LoginAs(2);
        server.WritePrices("1212", "سهم الأعمدة", new[] { 10m, 10.5m });
        string? saved = File.Exists("column_settings.xml") ? File.ReadAllText("column_settings.xml") : null; // the chooser saves in the working directory
        try
        {
            ServerFixture.OnUi(() =>
            {
                using var form = new MarketWatchForm();
                form.Show();
                var grid = (DataGridView)form.Controls.Find("dgvMarket", true)[0];
                var status = (Label)form.Controls.Find("lblStatus", true)[0];
                // A status beginning with this prefix marks a finished load, and the chooser is
                // opened only after that.
                ServerFixture.WaitFor(() => status.Text.StartsWith("عدد الأسهم"));
                using var user = new System.Windows.Forms.Timer { Interval = 50 };
                // Ticks on the UI loop while the chooser opened by the menu click below is up. It
                // unchecks the percentage-change column and clicks save, so the hidden state has
                // been saved by the time the click returns to the assertion.
                user.Tick += (_, _) =>
                {
                    if (Application.OpenForms.OfType<ColumnChooserForm>().FirstOrDefault() is not { } chooser) return;
                    user.Stop();
                    // Depends on the chooser's control order: the list is first, and the panel
                    // holding the buttons is second.
                    var list = (CheckedListBox)chooser.Controls[0].Controls[0];
                    list.SetItemChecked(list.Items.IndexOf("التغير%"), false);
                    chooser.Controls[0].Controls[1].Controls.OfType<Button>().Single(b => b.Text == "💾 حفظ").PerformClick();
                };
                user.Start();
                grid.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "🛠️ إظهار/إخفاء الأعمدة").PerformClick();
                var hidden = grid.Columns["التغير%"];
                Assert.False(hidden.Visible);

                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic; // the form's own 60-s reload
                // Raises Tick on the form's private timer1 directly instead of waiting for its
                // interval.
                typeof(System.Windows.Forms.Timer).GetMethod("OnTick", flags)!.Invoke(typeof(MarketWatchForm).GetField("timer1", flags)!.GetValue(form), new object[] { EventArgs.Empty });
                ServerFixture.WaitFor(() => status.Text.StartsWith("عدد الأسهم"));
                // NotSame shows the reload rebuilt the columns, so the hidden state must come from
                // the saved settings and not from a surviving column object.
                Assert.NotSame(hidden, grid.Columns["التغير%"]);
                Assert.False(grid.Columns["التغير%"].Visible);
                Assert.True(grid.Columns["الإغلاق"].Visible);

                grid.Columns["التغير%"].Visible = true; // shown for now ("🔧 مؤقتًا"): reopened, the chooser applies the saved choice and lists it so
                // Only constructed, never shown: construction alone must apply the saved choice to
                // the grid and to its list.
                using var reopened = new ColumnChooserForm(grid);
                var items = (CheckedListBox)reopened.Controls[0].Controls[0];
                Assert.False(grid.Columns["التغير%"].Visible);
                Assert.False(items.GetItemChecked(items.Items.IndexOf("التغير%")));
            });
        }
        finally
        {
            // Restores the earlier file, or deletes it if there was none, whether the test passed
            // or failed.
            if (saved == null) File.Delete("column_settings.xml"); else File.WriteAllText("column_settings.xml", saved);
        }
    }
}
