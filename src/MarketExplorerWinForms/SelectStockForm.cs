/*
 * Shows a searchable grid of stock symbols and names fetched from the market data API, and lets
 * the user add one to their favorites. The constructor builds the controls in code after the
 * designer setup, then loads the table synchronously. Typing in the search box rewrites the row
 * filter on the table's default view. A double-click on any data cell, or a click in the
 * add-button column, goes to one selection handler. That handler checks for a duplicate favorite,
 * stores the stock, records it in AddedStocks and closes the dialog with OK.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms
{
    public partial class SelectStockForm : Form
    {
        private readonly Guid userId;
        private DataGridView dgvStocks;
        /// <summary>
        /// Lets the caller read which stocks were added while the form was open; the add path
        /// closes the form right after appending, so it normally holds a single entry.
        /// </summary>
        public System.Collections.Generic.List<(string Symbol, string Name)> AddedStocks { get; private set; } = new System.Collections.Generic.List<(string, string)>();

        /// <summary>
        /// InitUI must run before LoadStocks because LoadStocks binds data to the grid that InitUI
        /// creates; in the other order the binding would throw inside LoadStocks' try and show the
        /// error box instead of the list.
        /// </summary>
        public SelectStockForm(Guid userId)
        {
            InitializeComponent();
            this.userId = userId;
            InitUI();
            LoadStocks(); // ✅ استدعاء من MarketDataApi
        }

        private void InitUI()
        {
            Text = "📋 اختر سهمًا للإضافة إلى المحفظة";
            Width = 750;
            Height = 600;
            StartPosition = FormStartPosition.CenterParent;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Font = new System.Drawing.Font("Arial", 10);

            var txtSearch = new TextBox
            {
                PlaceholderText = "🔍 بحث باسم أو رقم السهم...",
                Dock = DockStyle.Top,
                Margin = new Padding(10),
                Height = 40,
                RightToLeft = RightToLeft.Yes,
                Font = new System.Drawing.Font("Arial", 12)
            };
            // The lambda captures the local text box, so every keystroke filters on the current
            // text; an empty box gives LIKE '%%', which matches every non-null value and brings
            // the full list back.
            txtSearch.TextChanged += (s, e) => ApplyFilter(txtSearch.Text);
            dgvStocks = new DataGridView()
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = System.Drawing.Color.WhiteSmoke,
                BorderStyle = BorderStyle.None,
                EnableHeadersVisualStyles = false,
                RightToLeft = RightToLeft.Yes,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = System.Drawing.Color.FromArgb(52, 152, 219),
                    ForeColor = System.Drawing.Color.White,
                    Font = new System.Drawing.Font("Arial", 11, FontStyle.Bold),
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                },
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Font = new System.Drawing.Font("Arial", 11),
                    ForeColor = System.Drawing.Color.Black, // Mono لا يكمل لون النص الفارغ في نمط الخلية المستبدل
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    Padding = new Padding(5),
                    SelectionBackColor = System.Drawing.Color.FromArgb(41, 128, 185),
                    SelectionForeColor = System.Drawing.Color.White,
                    BackColor = System.Drawing.Color.White
                },
                RowTemplate = { Height = 40 },
                AllowUserToAddRows = false,
                AllowUserToResizeColumns = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                GridColor = System.Drawing.Color.Gainsboro,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal
            };
            dgvStocks.CellClick += DgvStocks_CellClick;
            dgvStocks.CellDoubleClick += DgvStocks_CellDoubleClick;
            dgvStocks.CellFormatting += DgvStocks_CellFormatting;
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                BackColor = System.Drawing.Color.WhiteSmoke
            };


            panel.Controls.Add(dgvStocks);
            Controls.Add(txtSearch);
            Controls.Add(panel);
        }
        private void DgvStocks_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Only cells in the add-button column with a non-null value get the caption replaced;
            // cells in other columns pass through unchanged.
            if (dgvStocks.Columns[e.ColumnIndex].Name == "اضافة" && e.Value != null)
            {
                e.Value = "➕ إضافة";
            }
        }
        private void ApplyFilter(string search)
        {
            var dt = dgvStocks.DataSource as DataTable;
            if (dt != null)
            {
                string escaped = EscapeLikeValue(search);
                // This is DataColumn expression syntax: the symbol column is converted to string
                // so a numeric ID can be matched with LIKE, and a match in either column keeps the
                // row; typing 22 yields LIKE '%22%' against both.
                dt.DefaultView.RowFilter = $"CONVERT([رقم السهم], System.String) LIKE '%{escaped}%' OR [اسم السهم] LIKE '%{escaped}%'";
            }
        }

        /// <summary>
        /// Escapes input for a LIKE expression: wildcard and bracket characters are wrapped in
        /// brackets to match literally, and a single quote is doubled so it cannot end the string
        /// literal; "50%" becomes "50[%]", "O'Neil" becomes "O''Neil", and null becomes an empty
        /// string.
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in value ?? string.Empty)
            {
                if (c == '*' || c == '%' || c == '[' || c == ']')
                    sb.Append('[').Append(c).Append(']');
                else if (c == '\'')
                    sb.Append("''");
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        private void LoadStocks()
        {
            try
            {
                // ✅ نستخدم MarketDataApi (API)
                var dt = MarketDataApi.ReadTableAsync("api/select-stock/symbols").GetAwaiter().GetResult();
                // The returned table must contain ID and NAME columns; if one is missing, the name
                // indexer returns null and the rename throws, which the catch reports.
                dt.Columns["ID"].ColumnName = "رقم السهم";
                dt.Columns["NAME"].ColumnName = "اسم السهم";
                // Binding auto-generates grid columns named after the renamed table columns; the
                // Contains checks below and the cell reads in ProcessStockSelection depend on
                // those names.
                dgvStocks.DataSource = dt;
                if (dgvStocks != null && dgvStocks.Columns != null)
                {
                    if (dgvStocks.Columns.Contains("رقم السهم"))
                        dgvStocks.ColumnHeadersHeight = 30;

                    if (dgvStocks.Columns.Contains("اسم السهم"))
                        dgvStocks.Columns["اسم السهم"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

                    // Prevents a second button column if the grid already has one by that name.
                    if (!dgvStocks.Columns.Contains("اضافة"))
                    {
                        var btnAdd = new DataGridViewButtonColumn
                        {
                            Name = "اضافة",
                            HeaderText = "الإجراء",
                            Text = "➕ إضافة",
                            UseColumnTextForButtonValue = true,
                            Width = 120,
                            FlatStyle = FlatStyle.Flat,
                            DefaultCellStyle = new DataGridViewCellStyle
                            {
                                BackColor = System.Drawing.Color.FromArgb(46, 204, 113),
                                ForeColor = System.Drawing.Color.White,
                                Font = new System.Drawing.Font("Arial", 10, FontStyle.Bold),
                                Alignment = DataGridViewContentAlignment.MiddleCenter
                            }
                        };
                        dgvStocks.Columns.Add(btnAdd);
                    }
                    // Overrides the 30 set above, so the final header height is 40 whether or not
                    // the symbol column exists.
                    dgvStocks.ColumnHeadersHeight = 40;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("حدث خطأ أثناء تحميل البيانات: " + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ✅ تحميل السهم عند الضغط على الصف
        private void DgvStocks_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // A negative index means a header cell was clicked, and header cells carry no stock
            // data.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            ProcessStockSelection(e.RowIndex);
        }

        // ✅ تحميل السهم عند الضغط على زر الإضافة
        private void DgvStocks_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            // Clicks on the other columns are ignored here; those rows are picked by double-click
            // instead.
            if (dgvStocks.Columns[e.ColumnIndex].Name == "اضافة")
            {
                ProcessStockSelection(e.RowIndex);
            }
        }

        // ✅ دالة موحدة لمعالجة التحديد والإضافة
        private void ProcessStockSelection(int rowIndex)
        {
            // Reads by column name from the grid row, which under an active filter indexes the
            // visible filtered rows, so the values match the row the user clicked.
            string symbol = dgvStocks.Rows[rowIndex].Cells["رقم السهم"].Value.ToString();
            string name = dgvStocks.Rows[rowIndex].Cells["اسم السهم"].Value.ToString();

            // The duplicate check comes first, so for an existing favorite the user only sees a
            // warning, nothing is recorded and the form stays open.
            if (FavoriteStockService.IsAlreadyFavorite(userId, symbol))
            {
                MessageBox.Show("⚠️ السهم " + symbol + " موجود مسبقًا في محفظتك!",
                    "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // ✅ أضف السهم إلى المفضلة
            FavoriteStockService.AddFavorite(userId, symbol, name);

            // ✅ سجل السهم المضاف
            AddedStocks.Add((symbol, name));
            MessageBox.Show($"✅ تم إضافة السهم: {name} ({symbol}) إلى المحفظة",
                "تمت الإضافة", MessageBoxButtons.OK, MessageBoxIcon.Information);


            // ✅ إغلاق النموذج
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
