/*
 * Drives the tools tabs of the market watch form. One test loads a symbol, clicks every visible
 * tools button and collects the text of each one that opens no new window or opens the message
 * popup, while checking that the user-admin button stays hidden. The other test lowers the
 * session's package and expects the popup in place of the bullish patterns window. All flattens
 * the control tree, and Tool selects a button's tab before returning it.
 */
using MarketExplorerWinForms.Helpers;

namespace MarketExplorerWinForms.Tests;

[Collection("server")]
public sealed class ToolsAreaTests(ServerFixture server)
{
    /// <summary>The tools button with that text, its tab brought to the front as a user would.</summary>
    private static Button Tool(Form form, string text)
    {
        // First throws when no button's text contains the given text.
        var button = All(form).OfType<Button>().First(b => b.Text.Contains(text));
        // Tools buttons sit in a panel on a tab page, so the grandparent is tested and its tab
        // selected before the click.
        if (button.Parent?.Parent is TabPage page) ((TabControl)page.Parent).SelectedTab = page;
        return button;
    }

    /// <summary>
    /// Depth-first, each control before its descendants; internal so other test classes can use it.
    /// </summary>
    internal static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void FullPackageUserOpensEveryToolAndDoesNotSeeTheAdminButton()
    {
        server.LoginAs(2);
        server.WritePrices("1771", "سهم الأدوات", Enumerable.Range(0, 30).Select(i => 10m + 0.1m * i).ToList(), latestSession: true);
        ServerFixture.OnUi(() =>
        {
            using var form = new MarketWatchForm();
            form.Show();
            // A grid with rows shows the form has loaded data before any button is clicked.
            ServerFixture.WaitFor(() => All(form).OfType<DataGridView>().Any(g => g.Rows.Count > 0), 60);
            Assert.False(Tool(form, "إدارة المستخدمين").Visible);
            var missing = new List<string>();
            // A tools tab is recognised as a page whose single control is a FlowLayoutPanel;
            // ToList snapshots the pages before tabs are switched.
            foreach (var page in All(form).OfType<TabPage>().Where(p => p.Controls.Count == 1 && p.Controls[0] is FlowLayoutPanel).ToList())
            {
                ((TabControl)page.Parent).SelectedTab = page;
                foreach (var button in page.Controls[0].Controls.OfType<Button>().Where(b => b.Visible).ToList())
                {
                    // Open forms before the click, so the new window is found by difference.
                    var before = Application.OpenForms.Cast<Form>().ToList();
                    button.PerformClick();
                    // Pumps messages until a new form appears or 20 seconds pass, because the
                    // click may open its window after a delay.
                    for (var until = DateTime.UtcNow.AddSeconds(20); !Application.OpenForms.Cast<Form>().Except(before).Any() && DateTime.UtcNow < until; Thread.Sleep(20)) Application.DoEvents();
                    for (var loaded = DateTime.UtcNow.AddSeconds(2); DateTime.UtcNow < loaded; Thread.Sleep(20)) Application.DoEvents(); // a window refuses to close while it loads
                    var opened = Application.OpenForms.Cast<Form>().Except(before).ToList();
                    // A button that opens nothing, or opens the message popup, is recorded as
                    // missing.
                    if (opened.Count == 0 || opened.Any(f => f.Name == "PopupMessage")) missing.Add(button.Text);
                    if (button.Text.Contains("الأنماط الصاعدة")) Assert.Single(opened.OfType<BullishPatternsForm>());
                    opened.ForEach(f => f.Close());
                }
            }
            Assert.Empty(missing);
        });
    }

    [Fact]
    public void BasicSessionGetsTheFullPackageMessageInsteadOfTheTool()
    {
        server.LoginAs(2);
        // Set after LoginAs so it overrides the account level that the login gave the session.
        Session.CurrentUserAcc = 1;
        ServerFixture.OnUi(() =>
        {
            using var form = new MarketWatchForm();
            form.Show();
            Tool(form, "الأنماط الصاعدة").PerformClick();
            Assert.Empty(Application.OpenForms.OfType<BullishPatternsForm>());
            var popup = Application.OpenForms.Cast<Form>().Single(f => f.Name == "PopupMessage");
            Assert.Contains("الباقة الكاملة", popup.Controls[0].Text);
            popup.Close();
        });
    }
}
