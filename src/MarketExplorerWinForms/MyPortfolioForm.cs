/*
 * Shows the user's saved stocks in a grid and lets the user add or remove one. After a successful
 * add or remove, the form calls LoadFavoritesAsync, which fetches the whole list from
 * FavoriteStockService again and replaces the grid's table. Failures appear only in the bottom
 * status label.
 */
using System.Data;

namespace MarketExplorerWinForms
{
    // محفظتي: الأسهم التي حفظها المستخدم (api/favorites عبر FavoriteStockService)،
    // الإضافة من شاشة اختيار الأسهم، والحذف للسهم المحدد.
    public class MyPortfolioForm : Form
    {
        /// <summary>
        /// Owner of the list. It is passed to every service call and to the stock picker, so all
        /// three actions work on the same favorites.
        /// </summary>
        private readonly Guid userId;
        /// <summary>
        /// The grid is read-only and selects one full row at a time. CurrentRow therefore names
        /// exactly one stock for RemoveSelectedAsync.
        /// </summary>
        private readonly DataGridView grid = new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            BackgroundColor = Color.White
        };
        private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleRight };

        public MyPortfolioForm(Guid userId)
        {
            this.userId = userId;
            Text = "💼 محفظتي";
            Size = new Size(900, 560);
            StartPosition = FormStartPosition.CenterScreen;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Font = new Font("Tahoma", 10F);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
            AddButton(bar, "➕ إضافة سهم", AddStockAsync);
            AddButton(bar, "🗑️ حذف السهم المحدد", RemoveSelectedAsync);
            AddButton(bar, "🔄 تحديث", LoadFavoritesAsync);

            Controls.Add(grid);
            Controls.Add(bar);
            Controls.Add(status);
            // The first load runs when the form is first shown, not in the constructor.
            Shown += async (_, _) => await LoadFavoritesAsync();
        }

        /// <summary>
        /// Wraps an async action as a Click handler. The button stays enabled while the action
        /// runs.
        /// </summary>
        private static void AddButton(FlowLayoutPanel bar, string text, Func<Task> action)
        {
            var button = new Button { Text = text, AutoSize = true, Height = 34 };
            button.Click += async (_, _) => await action();
            bar.Controls.Add(button);
        }

        private async Task LoadFavoritesAsync()
        {
            status.Text = "جارٍ تحميل المحفظة…";
            try
            {
                var favorites = await FavoriteStockService.GetFavoritesAsync(userId);
                // The table is built again on each load. Its column names become the grid headers,
                // and "الرمز" must keep that name because RemoveSelectedAsync reads the symbol
                // through it.
                var table = new DataTable();
                foreach (var column in new[] { "الرمز", "الاسم", "النصيحة", "حالة السهم", "سيولة يومية", "ايقاف الخسارة", "مقاومة قوية" })
                    table.Columns.Add(column);
                foreach (var f in favorites)
                    table.Rows.Add(f.Symbol, f.Name, f.Advice, f.ArrowCase, f.DailyLiquidity, f.StopLoss, f.StrongResistance);
                grid.DataSource = table;
                status.Text = $"عدد الأسهم المحفوظة: {favorites.Count}";
            }
            catch (Exception ex) when (ex is HttpRequestException or UnauthorizedAccessException or InvalidOperationException or TimeoutException)
            {
                // Only the four filtered exception types end up here. Any other type propagates
                // out of the awaiting caller.
                status.Text = "❌ تعذر تحميل المحفظة: " + ex.Message;
            }
        }

        private async Task AddStockAsync()
        {
            using var select = new SelectStockForm(userId);
            // The list reloads only when the picker closes with OK. A cancelled picker leaves the
            // grid as it was.
            if (select.ShowDialog(this) == DialogResult.OK)
                await LoadFavoritesAsync();
        }

        private async Task RemoveSelectedAsync()
        {
            // With no current row, or an empty symbol cell, this yields null or blank and the
            // method stops before any service call.
            string? symbol = grid.CurrentRow?.Cells["الرمز"].Value?.ToString();
            if (string.IsNullOrWhiteSpace(symbol))
            {
                status.Text = "حدد سهمًا من الجدول أولًا.";
                return;
            }
            try
            {
                await FavoriteStockService.RemoveFavoriteAsync(userId, symbol!);
                // After a successful removal the whole list reloads. A failure during that reload
                // is reported by LoadFavoritesAsync's own catch, not by the catch below.
                await LoadFavoritesAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException or UnauthorizedAccessException or InvalidOperationException)
            {
                status.Text = "❌ تعذر حذف السهم: " + ex.Message;
            }
        }
    }
}
