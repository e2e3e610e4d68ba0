/*
 * Drives LoginForm through its named controls to check which accounts get in. An active level-2
 * account logs in, and a remembered password is filled back in while the stored setting differs
 * from the plain text. Wrong-password, expired, level-1 and empty logins are refused with an
 * Arabic message. TryLogin runs each attempt on the UI thread and clears Session first, so Session
 * reflects that attempt alone.
 */
using MarketExplorerWinForms.Helpers;

namespace MarketExplorerWinForms.Tests;

[Collection("server")]
public sealed class LoginTests(ServerFixture server)
{
    private static (DialogResult Result, string Message) TryLogin(string userName, string password)
    {
        (DialogResult, string) outcome = default;
        // The result is carried out of the UI delegate through a captured local.
        ServerFixture.OnUi(() => outcome = TryLoginOnUi(userName, password));
        return outcome;
    }

    private static (DialogResult Result, string Message) TryLoginOnUi(string userName, string password)
    {
        // Clearing first stops an earlier test's login from counting as this one's.
        Session.Clear();
        using var form = new LoginForm();
        form.Show();
        var controls = form.Controls.Find("txtUserName", true);
        controls[0].Text = userName;
        form.Controls.Find("txtPassword", true)[0].Text = password;
        var message = form.Controls.Find("lblMessage", true)[0];
        var button = (Button)form.Controls.Find("btnLogin", true)[0];
        button.PerformClick();
        // A refused attempt counts only once the button is enabled again and the message is
        // something other than the in-progress text. An accepted one counts as soon as
        // DialogResult is OK.
        ServerFixture.WaitFor(() => form.DialogResult == DialogResult.OK || (button.Enabled && message.Text.Length > 0 && message.Text != "جارٍ التحقق…"));
        return (form.DialogResult, message.Text);
    }

    [Fact]
    public void ActiveFullPackageAccountLogsIn()
    {
        server.AddAccount("trader2", "pass-2", 2, DateTime.Today.AddDays(30));
        var (result, _) = TryLogin("trader2", "pass-2");
        Assert.Equal(DialogResult.OK, result);
        Assert.True(Session.IsAuthenticated);
        Assert.Equal(2, Session.CurrentUserAcc);
        Assert.Equal("trader2", Session.CurrentUserName);
    }

    [Fact]
    public void RememberedPasswordIsFilledInButNotStoredReadable()
    {
        server.AddAccount("trader-remembered", "pass-r", 2, DateTime.Today.AddDays(30));
        // Set before the login, so the successful login runs with remember-me on.
        Properties.Settings.Default.RememberMe = true;
        try
        {
            Assert.Equal(DialogResult.OK, TryLogin("trader-remembered", "pass-r").Result);
            Assert.NotEqual("pass-r", Properties.Settings.Default.SavedPassword);
            ServerFixture.OnUi(() =>
            {
                using var login = new LoginForm();
                // A new form, not even shown, must already hold the password read back from the
                // settings.
                Assert.Equal("pass-r", login.Controls.Find("txtPassword", true)[0].Text);
            });
        }
        finally { Properties.Settings.Default.RememberMe = false; Properties.Settings.Default.SavedUserName = Properties.Settings.Default.SavedPassword = ""; Properties.Settings.Default.Save(); }
    }

    [Fact]
    public void RefusedLoginsLeaveTheWindowOpenWithAMessage()
    {
        server.AddAccount("trader-wrong", "right", 2, DateTime.Today.AddDays(30));
        server.AddAccount("trader-expired", "pass", 2, DateTime.Today.AddDays(-1));
        server.AddAccount("trader-basic", "pass", 1, DateTime.Today.AddDays(30));
        // The last pair tries empty credentials.
        foreach (var (name, password) in new[] { ("trader-wrong", "wrong"), ("trader-expired", "pass"), ("trader-basic", "pass"), ("", "") })
        {
            var (result, message) = TryLogin(name, password);
            Assert.NotEqual(DialogResult.OK, result);
            Assert.False(Session.IsAuthenticated);
            // Any character in the U+0600–U+06FF Arabic block will do, so the message only has to
            // contain Arabic text.
            Assert.Matches("[\u0600-\u06FF]", message);
        }
    }
}
