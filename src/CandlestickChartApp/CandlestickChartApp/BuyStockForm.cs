/*
 * Lets the user pick a stock name loaded from the DailyPrice table, filter that list by search
 * text, and set a quantity and buy price, then passes symbol, quantity and price to the caller's
 * callback and closes. Prices come from SmartPortfolioForm.Instance. A selection change first
 * copies the last known price, then after a short pause UpdateUI fetches the order book and
 * replaces that price with the offer. The form records no purchase itself.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public class BuyStockForm : Form
    {
        private readonly Func<string, int, decimal, Task> onBuyConfirmedAsync;
        private TextBox txtSearch;
        private ComboBox cmbSymbol;
        private NumericUpDown numQty;
        private TextBox txtPrice;
        private Button btnConfirm;
        private Label lblOfferPrice, lblOfferQty, lblBidPrice, lblBidQty;
        /// <summary>
        /// Every name read at load; the search filter always rebuilds the drop-down from this list.
        /// </summary>
        private List<string> allSymbols = new();
        private System.ComponentModel.IContainer components = null;

        public BuyStockForm(Func<string, int, decimal, Task> onBuyConfirmedAsync)
        {
            this.onBuyConfirmedAsync = onBuyConfirmedAsync;
            InitializeComponent();

            // تحديث السعر تلقائياً عند تغيير الاختيار
            cmbSymbol.SelectedIndexChanged += async (s, e) =>
            {
                UpdateCurrentPrice();
                await Task.Delay(100);
                UpdateUI();
            };

            btnConfirm.Click += btnConfirm_Click;
            this.Load += BuyStockForm_Load;
        }

        private async void BuyStockForm_Load(object sender, EventArgs e)
        {
            await LoadStockNamesAsync();
            UpdateUI();
        }

        private async Task LoadStockNamesAsync()
        {
            string query = "SELECT DISTINCT NAME FROM DailyPrice ORDER BY NAME";

            try
            {
                using var conn = new SqlConnection(MarketExplorer.Database.ConnectionString);
                using var cmd = new SqlCommand(query, conn);
                await conn.OpenAsync();

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    string name = reader.GetString(0);
                    allSymbols.Add(name);
                }

                cmbSymbol.Items.Clear();
                cmbSymbol.Items.AddRange(allSymbols.ToArray());

                if (cmbSymbol.Items.Count > 0)
                {
                    // Also raises the selection handler attached in the constructor, which
                    // refreshes the price and order book.
                    cmbSymbol.SelectedIndex = 0;
                    UpdateCurrentPrice();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("⚠️ خطأ في تحميل الأسهم: " + ex.Message);
            }
        }

        private void UpdateCurrentPrice()
        {
            string symbol = cmbSymbol.SelectedItem as string;
            if (symbol == null) return;

            // With no portfolio form the null-conditional gives null, so the comparison with true
            // is false. In that case, as for an unknown symbol, the price text stays unchanged.
            if (SmartPortfolioForm.Instance?.TryGetPrice(symbol, out var price) == true)
                txtPrice.Text = price.ToString("N2");
        }

        private async void btnConfirm_Click(object sender, EventArgs e)
        {
            if (cmbSymbol.SelectedItem == null)
            {
                MessageBox.Show("يرجى اختيار سهم");
                return;
            }

            // Parsing uses the current culture, so N2 text such as 1,234.50 parses back; zero,
            // negative or non-numeric input is rejected.
            if (!decimal.TryParse(txtPrice.Text, out decimal price) || price <= 0)
            {
                MessageBox.Show("يرجى إدخال سعر شراء صحيح");
                txtPrice.Focus();
                return;
            }

            int qty = (int)numQty.Value;

            if (onBuyConfirmedAsync != null)
            {
                await onBuyConfirmedAsync(cmbSymbol.SelectedItem.ToString(), qty, price);
            }

            this.Close();
        }

        /// <summary>
        /// Builds the right-to-left layout in code. The search handler keeps names containing the
        /// trimmed text, ignoring case. If none match, the drop-down is left empty with no
        /// selection, and confirming then asks for a stock.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "🛒 شراء سهم جديد";
            this.Size = new System.Drawing.Size(360, 440);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new System.Drawing.Font("Tahoma", 10F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.BackColor = System.Drawing.Color.WhiteSmoke;

            Label lblSearch = new Label { Text = "البحث بالاسم:", Location = new System.Drawing.Point(30, 12), AutoSize = true };
            txtSearch = new TextBox { Location = new System.Drawing.Point(150, 10), Width = 160, PlaceholderText = "🔍 ابحث عن سهم..." };

            txtSearch.TextChanged += (s, e) =>
            {
                string filter = txtSearch.Text.Trim();
                cmbSymbol.Items.Clear();
                var filtered = string.IsNullOrWhiteSpace(filter)
                    ? allSymbols
                    : allSymbols.Where(name => name.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
                cmbSymbol.Items.AddRange(filtered.ToArray());
                if (cmbSymbol.Items.Count > 0) cmbSymbol.SelectedIndex = 0;
            };

            Label lblSelect = new Label { Text = "اختر السهم:", Location = new System.Drawing.Point(30, 50), AutoSize = true };
            cmbSymbol = new ComboBox { Location = new System.Drawing.Point(150, 48), Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };

            Label lblQty = new Label { Text = "الكمية:", Location = new System.Drawing.Point(30, 100), AutoSize = true };
            numQty = new NumericUpDown { Location = new System.Drawing.Point(150, 98), Width = 160, Minimum = 1, Maximum = 100000, Value = 10 };

            Label lblPrice = new Label { Text = "سعر الشراء:", Location = new System.Drawing.Point(30, 150), AutoSize = true };
            txtPrice = new TextBox { Location = new System.Drawing.Point(150, 148), Width = 160 };

            btnConfirm = new Button
            {
                Text = "✅ تأكيد الشراء",
                Location = new System.Drawing.Point(90, 240),
                Size = new System.Drawing.Size(180, 40),
                BackColor = System.Drawing.Color.LightGreen,
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Tahoma", 10.5F, System.Drawing.FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnConfirm.FlatAppearance.BorderSize = 0;

            lblOfferPrice = new Label { Text = "سعر الطلب: -", Location = new System.Drawing.Point(30, 300), AutoSize = true, ForeColor = System.Drawing.Color.DarkGreen };
            lblOfferQty = new Label { Text = "كمية الطلب: -", Location = new System.Drawing.Point(180, 300), AutoSize = true, ForeColor = System.Drawing.Color.DarkGreen };

            lblBidPrice = new Label { Text = "سعر العرض: -", Location = new System.Drawing.Point(30, 330), AutoSize = true, ForeColor = System.Drawing.Color.Firebrick };
            lblBidQty = new Label { Text = "كمية العرض: -", Location = new System.Drawing.Point(180, 330), AutoSize = true, ForeColor = System.Drawing.Color.Firebrick };

            this.Controls.AddRange(new Control[]
            {
                lblSearch, txtSearch,
                lblSelect, cmbSymbol,
                lblQty, numQty,
                lblPrice, txtPrice,
                btnConfirm,
                lblOfferPrice, lblOfferQty, lblBidPrice, lblBidQty
            });
        }

        /// <summary>
        /// On a successful order-book lookup, shows offer and bid prices and sizes and copies the
        /// offer into the price box. On failure it resets the labels to dashes but keeps the price.
        /// An empty symbol is sent when nothing is selected.
        /// </summary>
        private async void UpdateUI()
        {
            string symbol = cmbSymbol.SelectedItem?.ToString()?.Trim() ?? "";
            if (SmartPortfolioForm.Instance != null)
            {
                var result = await SmartPortfolioForm.Instance.TryGetOrderBookAsync(symbol);
                if (result.ok)
                {
                    lblOfferPrice.Text = $"سعر العرض: {result.offer:N2}";
                    lblOfferQty.Text = $"كمية العرض: {result.offerQty}";
                    lblBidPrice.Text = $"سعر الطلب: {result.bid:N2}";
                    lblBidQty.Text = $"كمية الطلب: {result.bidQty}";
                    txtPrice.Text = result.offer.ToString("N2");
                }
                else
                {
                    lblOfferPrice.Text = "سعر العرض: -";
                    lblOfferQty.Text = "كمية العرض: -";
                    lblBidPrice.Text = "سعر الطلب: -";
                    lblBidQty.Text = "كمية الطلب: -";
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
