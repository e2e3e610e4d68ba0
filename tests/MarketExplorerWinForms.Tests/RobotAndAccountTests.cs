/*
 * Runs the weekly robot, its profit report, account settings, admin user editing and the update
 * check end to end against the server that ServerFixture starts. Most tests write rows straight
 * into the database, log in through LoginAs, and then work the real forms on the shared UI thread
 * inside ServerFixture.OnUi. The forms load asynchronously, so the tests poll with WaitFor and
 * read private fields through Get, imported from ScannerToolsTests. Toasts and message boxes a
 * test raises are closed before it ends, because Application.OpenForms is seen by every later
 * test.
 */
using MarketExplorerWinForms.Helpers;
using MarketExplorerWinForms.Services;
using static MarketExplorerWinForms.Tests.PortfolioTests;
using static MarketExplorerWinForms.Tests.ScannerToolsTests;
using static MarketExplorerWinForms.Tests.ToolsAreaTests;

namespace MarketExplorerWinForms.Tests;

/// <summary>
/// Shares one ServerFixture, and so one server and one database, with the other classes of the
/// collection. Rows written by earlier tests stay in place, which is why each test writes its own
/// symbols.
/// </summary>
[Collection("server")]
public sealed class RobotAndAccountTests(ServerFixture server)
{
    /// <summary>A live row with the readings the weekly robot buys on (weekly signal, positive liquidity, below the third buy level).</summary>
    private void WriteRobotStock(string symbol, decimal last) =>
        server.Execute("INSERT INTO dbo.DailyPrice (ID, NAME, LAST, go1m_1, targer1, expert, trgg2, zon4yster, sweekly_5, Advice) VALUES (@id, @name, @last, @now, 1, 10, 10, 10, @level, 'انتظار')",
            ("@id", symbol), ("@name", "روبوت " + symbol), ("@last", last), ("@now", DateTime.Now), ("@level", last * 2));

    [Fact]
    public void RobotClosedTradesAppearInTheReportWithMatchingCounts()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            // All three stocks open at 10. Market data is loaded before each evaluation so that
            // the robot works on the rows just written.
            foreach (var symbol in new[] { "7001", "7002", "7003" }) WriteRobotStock(symbol, 10m);
            using var robot = new WeeklyRobotForm();
            Run<object>(robot, "LoadMarketDataAsync");
            Run<object>(robot, "EvaluateBuyAsync");

            server.Execute("UPDATE dbo.DailyPrice SET LAST = 10.6 WHERE ID = '7001'");                       // +6%: profit target
            server.Execute("UPDATE dbo.DailyPrice SET LAST = 9.6 WHERE ID = '7002'");                        // −4%: stop loss
            server.Execute("UPDATE dbo.DailyPrice SET LAST = 10.1, Advice = 'كن حذر' WHERE ID = '7003'");     // caution with a gain
            // The reload makes the exit pass see the changed rows: +6%, −4% and +1% on the entry
            // of 10.
            Run<object>(robot, "LoadMarketDataAsync");
            Run<object>(robot, "EvaluateExitAsync");
            // A toast left open here would already satisfy the wait for any ToastForm in the next
            // robot test.
            foreach (var toast in Application.OpenForms.OfType<ToastForm>().ToList()) toast.Close();

            using var report = new WeeklyProfitReportForm();
            var grid = report.Controls.OfType<DataGridView>().Single();
            // One closed trade is expected for each of the three stocks.
            Assert.Equal(3, ((DataTable)grid.DataSource).Rows.Count);
            var counts = report.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Label>().Single(l => l.Text.Contains("حذر"));
            // Each of the three exits falls into a different count, so every count is 1.
            Assert.Equal("✔️ ربح: 1 | ❌ خسارة: 1 | ⚠️ حذر: 1", counts.Text);
        });
    }

    [Fact]
    public void RobotOpenedFromTheMainWindowPaintsItsCandidatesAndOpensItsReport()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            WriteRobotStock("7004", 10m);
            using var main = OpenMainWindow("7004");
            // Opening through the main window's context menu tests the path a user takes, not just
            // the constructor.
            ClickMenu(main, "🤖 روبوت التداول الأسبوعي");
            using var robot = Application.OpenForms.OfType<WeeklyRobotForm>().Single();
            ServerFixture.WaitFor(() => Get<System.Windows.Forms.Timer?>(robot, "_timer") != null); // loaded: candidates, active and closed trades
            var timer = Get<System.Windows.Forms.Timer>(robot, "_timer");
            timer.Stop(); // no tick trades while the test looks
            // its tick trades while the market is open by Riyadh's clock (10:00–15:00, Sunday–Thursday)
            var riyadh = DateTime.UtcNow.AddHours(3);
            // The expected value comes from UTC+3. For example, 08:30 UTC on a Tuesday is 11:30 in
            // Riyadh, so the expected value is true. Any hour on a Saturday gives false.
            Assert.Equal(riyadh.Hour is >= 10 and < 15 && riyadh.DayOfWeek is not (DayOfWeek.Friday or DayOfWeek.Saturday),
                (bool)typeof(WeeklyRobotForm).GetMethod("IsMarketOpen", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(robot, null)!);
            foreach (var name in new[] { "dgvOpportunities", "dgvActive", "dgvClosed" })
            {
                var grid = Get<DataGridView>(robot, name);
                // Each of the three grids is drawn into a bitmap of its own size, so a paint error
                // fails the test here.
                using var bitmap = new System.Drawing.Bitmap(grid.Width, grid.Height);
                grid.DrawToBitmap(bitmap, grid.ClientRectangle); // painted as shown; Mono throws on a cell style without a font
            }
            ServerFixture.WaitFor(() => Application.OpenForms.OfType<ToastForm>().Any()); // its welcome, 0.8 s after it opens
            Assert.Contains(robot, Application.OpenForms.Cast<Form>());
            // The stock written by WriteRobotStock must be listed among the robot's candidates.
            Assert.Contains(Get<DataGridView>(robot, "dgvOpportunities").Rows.Cast<DataGridViewRow>(), r => Convert.ToString(r.Cells["📌 الرمز"].Value) == "7004");

            All(robot).OfType<Button>().Single(b => b.Text == "📊 تقرير ربح الروبوت الأسبوعي").PerformClick();
            using var report = Application.OpenForms.OfType<WeeklyProfitReportForm>().Single();
            Assert.True(report.Visible);
            foreach (var toast in Application.OpenForms.OfType<ToastForm>().ToList()) toast.Close();
            // Restarting the timer before closing checks that closing stops a running timer, not
            // only the one stopped at the start.
            timer.Start();
            robot.Close();
            Assert.False(timer.Enabled); // a closed robot trades no more
        });
    }

    [Fact]
    public void PasswordChangeLogsInWithTheNewPassword()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            string name = Session.CurrentUserName;
            // With RememberMe on, the test expects the new password to reach settings and a new
            // LoginForm. The finally block turns it off and clears SavedPassword, so that no later
            // test or run starts prefilled.
            Properties.Settings.Default.RememberMe = true;
            try
            {
                using var form = new AccountSettingsForm();
                form.Show();
                // The only editable text box is expected to hold the current password, "secret",
                // the one LoginAs gave the account.
                var password = form.Controls.OfType<TextBox>().Single(t => !t.ReadOnly);
                Assert.Equal("secret", password.Text);
                password.Text = "new-secret";
                using (AnswerMessageBoxes(DialogResult.Yes))
                {
                    form.Controls.OfType<Button>().Single().PerformClick();
                    // The save runs asynchronously. The form counts as done once it is either
                    // disposed or hidden.
                    ServerFixture.WaitFor(() => form.IsDisposed || !form.Visible);
                }
                Assert.NotEqual("new-secret", Properties.Settings.Default.SavedPassword); // not stored readable
                using var login = new LoginForm();
                Assert.Equal("new-secret", login.Controls.Find("txtPassword", true)[0].Text);
            }
            finally { Properties.Settings.Default.RememberMe = false; Properties.Settings.Default.SavedPassword = ""; Properties.Settings.Default.Save(); }

            // These calls run after settings are reset and go through the server. The new password
            // must succeed and the old one must fail.
            Assert.NotNull(AuthService.LoginAsync(name, "new-secret").GetAwaiter().GetResult().Account);
            Assert.Null(AuthService.LoginAsync(name, "secret").GetAwaiter().GetResult().Account);
        });
    }

    [Fact]
    public void AdminEditOfTheExpiryRefusesTheNextLogin()
    {
        ServerFixture.OnUi(() =>
        {
            // The expiry is 30 days ahead, so the first login succeeds. That proves the later
            // refusal comes from the edit.
            server.AddAccount("member-x", "pw-x", 2, DateTime.Today.AddDays(30));
            Assert.NotNull(AuthService.LoginAsync("member-x", "pw-x").GetAwaiter().GetResult().Account);
            // The admin form is opened under a level-3 session.
            server.LoginAs(3);

            using var form = new AdminUsersForm(false);
            form.Show();
            var grid = AllControls(form).OfType<DataGridView>().Single();
            // The grid is polled until the account's row appears in cell 1 and the grid is enabled
            // again after loading.
            ServerFixture.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(r => Convert.ToString(r.Cells[1].Value) == "member-x") && grid.Enabled);
            var row = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells[1].Value) == "member-x");
            // Clearing the selection first leaves only this account selected for the edit.
            grid.ClearSelection();
            row.Selected = true;

            // The timer is started before the click so that it can fill and save the editor while
            // it is open. This still works if the click only returns once the editor closes.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                var editor = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.StartsWith("تعديل"));
                if (editor == null) return;
                timer.Stop();
                // The last DateTimePicker is taken as the expiry and set two days in the past.
                AllControls(editor).OfType<DateTimePicker>().Last().Value = DateTime.Today.AddDays(-2);
                AllControls(editor).OfType<Button>().Single(b => b.Text == "حفظ").PerformClick();
            };
            timer.Start();
            AllControls(form).OfType<Button>().Single(b => b.Text == "تعديل البيانات والباقة").PerformClick();
            var status = AllControls(form).OfType<Label>().Last();
            // Waits for the save to finish: the status label shows the saved text and the grid is
            // usable again.
            ServerFixture.WaitFor(() => status.Text == "تم حفظ العملية." && grid.Enabled);
            timer.Dispose();

            var (account, error) = AuthService.LoginAsync("member-x", "pw-x").GetAwaiter().GetResult();
            Assert.Null(account);
            // The server must refuse the login with an expired-subscription message.
            Assert.Contains("انتهى الاشتراك", error);
        });
    }

    [Fact]
    public void UpdateCheckReportsANewerPublishedVersion()
    {
        // The updates folder sits beside the database file. This test does not run on the UI
        // thread, since it opens no form.
        string folder = Path.Combine(Path.GetDirectoryName(server.DatabasePath)!, "updates");
        Directory.CreateDirectory(folder);
        // The trailing newline is written on purpose: the reported version must come back without
        // it.
        File.WriteAllText(Path.Combine(folder, "version.txt"), "99.1.0\n");
        Assert.True(UpdateManager.IsUpdateAvailable(out string latest));
        Assert.Equal("99.1.0", latest);

        File.WriteAllText(Path.Combine(folder, "version.txt"), "0.0.1");
        // An older published version must not count as an update.
        Assert.False(UpdateManager.IsUpdateAvailable(out _));
    }

    /// <summary>
    /// Walks depth first: each control is followed by all of its descendants. The root itself is
    /// not included.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));
}
