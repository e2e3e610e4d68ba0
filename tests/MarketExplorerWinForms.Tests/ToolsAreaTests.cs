using MarketExplorerWinForms.Helpers;

namespace MarketExplorerWinForms.Tests;

[Collection("server")]
public sealed class ToolsAreaTests(ServerFixture server)
{
    /// <summary>The tools button with that text, its tab brought to the front as a user would.</summary>
    private static Button Tool(Form form, string text)
    {
        var button = All(form).OfType<Button>().First(b => b.Text.Contains(text));
        if (button.Parent?.Parent is TabPage page) ((TabControl)page.Parent).SelectedTab = page;
        return button;
    }

    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void FullPackageUserOpensAGatedToolAndDoesNotSeeTheAdminButton()
    {
        server.LoginAs(2);
        ServerFixture.OnUi(() =>
        {
            using var form = new MarketWatchForm();
            form.Show();
            Assert.False(Tool(form, "إدارة المستخدمين").Visible);
            Assert.True(Tool(form, "المحفظة الذكية").Visible);
            Tool(form, "الأنماط الصاعدة").PerformClick();
            var patterns = Application.OpenForms.OfType<BullishPatternsForm>().SingleOrDefault();
            Assert.NotNull(patterns);
            patterns!.Close();
        });
    }

    [Fact]
    public void BasicSessionGetsTheFullPackageMessageInsteadOfTheTool()
    {
        server.LoginAs(2);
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
