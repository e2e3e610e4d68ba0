/*
 * Drives the smart portfolio and favourites windows against the shared server. The portfolio tests
 * wait for the form's private ready and busy flags, run commands through its private
 * ExecuteMutationAsync by reflection, and read the holdings and sales tables it fills. One test
 * posts to the HTTP endpoint directly, to check that an oversell is refused and the stored state
 * is left unchanged. The favourites test adds a favourite through FavoriteStockService and removes
 * it through the window's delete button.
 */
using System.Reflection;
using MarketExplorerWinForms.Helpers;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms.Tests;

[Collection("server")]
public sealed class PortfolioTests(ServerFixture server)
{
    internal static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    /// <summary>
    /// Invokes a private Task-returning method and polls until the task completes. GetResult then
    /// rethrows the task's own exception rather than an AggregateException. A non-generic Task, or
    /// one of another result type, yields default.
    /// </summary>
    internal static T Run<T>(object owner, string method, params object[] args)
    {
        var task = (Task)owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(owner, args)!;
        ServerFixture.WaitFor(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
        return task is Task<T> typed ? typed.Result : default!;
    }

    /// <summary>Answers each message box that opens with the given result while the returned timer runs.</summary>
    internal static System.Windows.Forms.Timer AnswerMessageBoxes(DialogResult answer)
    {
        // Every 50 ms, open forms whose type is named MessageBoxForm get the given DialogResult,
        // and setting it closes a modal form. The caller owns the returned timer and must stop and
        // dispose it.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // ToList takes a snapshot first, because closing a box changes Application.OpenForms
            // while it is being enumerated.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                box.DialogResult = answer;
        };
        timer.Start();
        return timer;
    }

    [Fact]
    public void BuyThenSaleLeavesTheFirstInFirstOutRemainder()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            server.WritePrices("2222", "شركة المحفظة", new[] { 14m, 15m });
            using var form = new SmartPortfolioForm(Session.CurrentUserId);
            form.Show();
            // Commands are sent only once the form has loaded and no other operation is running.
            ServerFixture.WaitFor(() => Field<bool>(form, "ready") && !Field<bool>(form, "busy"));

            var day = DateTime.Today.AddDays(-3);
            // Traced through first-in first-out: the sale of 12 takes the whole lot of 10 bought
            // at 10 and 2 of the lot bought at 12. That leaves 3 at 12, with a profit of
            // 10×(15−10) + 2×(15−12) = 56.
            foreach (var command in new[]
            {
                new PortfolioCommand { Action = "capital", Capital = 100_000m },
                new PortfolioCommand { Action = "buy", Symbol = "2222", Quantity = 10, Price = 10m, Date = day },
                new PortfolioCommand { Action = "buy", Symbol = "2222", Quantity = 5, Price = 12m, Date = day.AddDays(1) },
                new PortfolioCommand { Action = "sell", Symbol = "2222", Quantity = 12, Price = 15m, Date = day.AddDays(2) },
            })
                Assert.True(Run<bool>(form, "ExecuteMutationAsync", command));

            var holdings = Field<DataTable>(form, "holdingsTable");
            var row = Assert.Single(holdings.Rows.Cast<DataRow>());
            Assert.Equal(3m, (decimal)row["الكمية المتبقية"]);
            Assert.Equal(12m, (decimal)row["متوسط سعر الشراء"]);
            // The closing price is 15, the last of the two written prices.
            Assert.Equal(15m, (decimal)row["سعر الإغلاق"]);
            // Ordering by buy price lines the sales up as the 10-share lot, then the 2-share lot.
            var sales = Field<DataTable>(form, "historyTable").Rows.Cast<DataRow>().OrderBy(r => (decimal)r["سعر الشراء"]).ToList();
            Assert.Equal(new[] { 10m, 2m }, sales.Select(r => (decimal)r["الكمية"]));
            Assert.Equal(56m, sales.Sum(r => (decimal)r["الربح / الخسارة"]));
        });
    }

    [Fact]
    public void SaleBeyondTheHeldQuantityIsRefusedAndStateKept()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            using var form = new SmartPortfolioForm(Session.CurrentUserId);
            form.Show();
            ServerFixture.WaitFor(() => Field<bool>(form, "ready") && !Field<bool>(form, "busy"));
            // Capital of 1000 covers the purchase of 4 at 10.
            Assert.True(Run<bool>(form, "ExecuteMutationAsync", new PortfolioCommand { Action = "capital", Capital = 1_000m }));
            Assert.True(Run<bool>(form, "ExecuteMutationAsync", new PortfolioCommand { Action = "buy", Symbol = "2223", Quantity = 4, Price = 10m, Date = DateTime.Today }));

            // The sale of 5 against the 4 held is posted straight to the command endpoint.
            // ThrowsAsync returns a task, which is polled and then read through Result to get the
            // HttpRequestException and its status code.
            var refused = Assert.ThrowsAsync<HttpRequestException>(() => PortfolioHttp.SendAsync<PortfolioCommandReply>(Session.CurrentUserId, HttpMethod.Post,
                "api/smart-portfolio/command", new PortfolioCommand { Action = "sell", Symbol = "2223", Quantity = 5, Price = 11m, Date = DateTime.Today, Revision = "2" }));
            ServerFixture.WaitFor(() => refused.IsCompleted);
            Assert.Equal(System.Net.HttpStatusCode.BadRequest, refused.Result.StatusCode);
            // Reading the state back shows the refusal changed nothing: the position still holds 4
            // and no sale is recorded.
            var state = PortfolioHttp.SendAsync<PortfolioStateReply>(Session.CurrentUserId, HttpMethod.Get, "api/smart-portfolio/state").GetAwaiter().GetResult();
            Assert.Equal(4, Assert.Single(state.Positions).RemainingQuantity);
            Assert.Empty(state.Sales);
        });
    }

    [Fact]
    public void FavouriteAddedIsListedAndRemoved()
    {
        ServerFixture.OnUi(() =>
        {
            server.LoginAs(2);
            server.WritePrices("3333", "شركة المفضلة", new[] { 20m, 21m });
            // The selection form is only constructed, not shown. The test checks that 3333 is
            // offered, and the form is disposed before any favourite is added.
            using (var select = new SelectStockForm(Session.CurrentUserId))
            {
                var offered = Field<DataGridView>(select, "dgvStocks");
                Assert.Contains(offered.Rows.Cast<DataGridViewRow>(), r => Convert.ToString(r.Cells["رقم السهم"].Value) == "3333");
            }
            FavoriteStockService.AddFavorite(Session.CurrentUserId, "3333", "شركة المفضلة");

            using var form = new MyPortfolioForm(Session.CurrentUserId);
            form.Show();
            var grid = form.Controls.OfType<DataGridView>().Single();
            ServerFixture.WaitFor(() => grid.Rows.Count == 1);
            Assert.Equal("شركة المفضلة", Convert.ToString(grid.Rows[0].Cells["الاسم"].Value));

            // Setting the current cell picks the row the delete button acts on. The button is
            // found by its text inside the window's single FlowLayoutPanel.
            grid.CurrentCell = grid.Rows[0].Cells[0];
            form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text.Contains("حذف")).PerformClick();
            ServerFixture.WaitFor(() => grid.Rows.Count == 0);
            Assert.Empty(FavoriteStockService.GetFavorites(Session.CurrentUserId));
        });
    }
}
