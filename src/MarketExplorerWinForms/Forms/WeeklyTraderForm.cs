/*
 * Shows a table of stocks in a maximized right-to-left window and lets the user narrow it with
 * checkbox filters. The constructor stores the caller's table and builds the controls in
 * InitLayout. LoadData then copies the known columns into a display table, adds an
 * expected-sell-target column and a Williams %R zone label, and keeps that table as _baseData.
 * Each checkbox change runs ApplyDynamicFilters, which builds a filtered copy of _baseData,
 * rebinds the grid and refreshes the "shown of total" label. Dgv_CellFormatting colors cells as
 * they are painted, and the grid's context menu opens a monitor window for the current symbol or
 * saves it to the current user's favorites.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using MarketExplorerWinForms.Helpers;

namespace MarketExplorerWinForms
{
    public class WeeklyTraderForm : Form
    {
        private DataGridView dgv;
        /// <summary>
        /// The caller's table as passed in; LoadData reads its columns and DefaultView but adds
        /// nothing to it.
        /// </summary>
        private DataTable _data;
        /// <summary>
        /// Unfiltered display table that every filter pass starts from and that gives the total in
        /// the count label; it stays null when LoadData finds no data, and ApplyDynamicFilters then
        /// does nothing.
        /// </summary>
        private DataTable _baseData;
        private Panel rightPanel;
        private Label lblResultCount;
        private TextBox txtSearch;
        private CheckBox chkFlowChart;
        private CheckBox chkDaily;
        private CheckBox chkWeekly;
        private CheckBox chkMonthly;
        private CheckBox chkTarget7;
        private CheckBox chkTarget5;
        private CheckBox chkWilliamsBuyZone;
        private Button btnResetFilters;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The order matters: InitLayout must create the grid, the count label and the checkboxes
        /// before LoadData binds data and reads the checkbox states through ApplyDynamicFilters.
        /// </summary>
        public WeeklyTraderForm(DataTable data)
        {
            _data = data;
            InitializeComponent();
            InitLayout();
            LoadData();
        }

        private void InitLayout()
        {
            Text = "📈 المضارب الأسبوعي";
            WindowState = FormWindowState.Maximized;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.75f);

            var titlePanel = new Panel { Dock = DockStyle.Top, Height = 100, Padding = new Padding(20), BackColor = Color.FromArgb(240, 248, 255) };
            var titleLabel = new Label
            {
                Text = "📊 محلل مستكشف السوق الأسبوعي",
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                ForeColor = Color.DarkSlateBlue,
                Height = 35,
                TextAlign = ContentAlignment.MiddleRight
            };
            var subtitleLabel = new Label
            {
                Text = "📝 هذا الفلتر يمكنك من اختيار الأسهم التي عليها نماذج أسبوعية وشهرية وتكون مغرية للشراء ومتوقع لها الصعود.",
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 11, FontStyle.Regular),
                ForeColor = Color.DimGray,
                Height = 50,
                TextAlign = ContentAlignment.MiddleRight
            };

            // Top-docked controls are laid out from the last added, so the title label, added
            // after the subtitle, ends up above it.
            titlePanel.Controls.Add(subtitleLabel);
            titlePanel.Controls.Add(titleLabel);

            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeColumns = true,
                AllowUserToResizeRows = false,
                AllowUserToOrderColumns = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 40,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.SteelBlue,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                },
                RowHeadersVisible = false,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Padding = new Padding(3),
                    ForeColor = Color.Black, // Mono لا يكمل لون النص الفارغ في نمط الخلية المستبدل
                    SelectionBackColor = Color.LightSteelBlue,
                    SelectionForeColor = Color.Black,
                    Font = new Font("Segoe UI", 9)
                },
                RowTemplate = { Height = 28 }, // يتسع للنص مع الحشوة (Mono لا يرسم النص المقصوص)
                ScrollBars = ScrollBars.Both
            };
            dgv.AdvancedCellBorderStyle.Left = DataGridViewAdvancedCellBorderStyle.None;
            dgv.CellFormatting += Dgv_CellFormatting;

            rightPanel = new Panel
            {
                Dock = DockStyle.Right,
                Width = 250,
                BackColor = Color.FromArgb(245, 245, 245),
                Padding = new Padding(15),
                AutoScroll = true
            };

            // DoubleBuffered is a protected property on DataGridView, so it is set through
            // reflection to cut flicker when the grid redraws.
            typeof(DataGridView).InvokeMember("DoubleBuffered",
                System.Reflection.BindingFlags.SetProperty |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic,
                null, dgv, new object[] { true });

            var bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                BackColor = Color.FromArgb(240, 240, 240)
            };

            lblResultCount = new Label
            {
                Text = "🔢 عدد الأسهم المعروضة: 0",
                AutoSize = true,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.SteelBlue,
                TextAlign = ContentAlignment.MiddleRight
            };

            bottomPanel.Controls.Add(lblResultCount);
            // The label sizes itself to its text, so it is repositioned on every resize to stay 20
            // px from the right edge and centred vertically; with a 40 px panel and a 20 px label,
            // Top becomes 10.
            bottomPanel.Resize += (s, e) =>
            {
                lblResultCount.Left = bottomPanel.Width - lblResultCount.Width - 20;
                lblResultCount.Top = (bottomPanel.Height - lblResultCount.Height) / 2;
            };

            // Docking runs from the last added control, so the title panel takes the full top
            // width, the bottom panel the full bottom width, the right panel the side, and the
            // grid fills what is left.
            Controls.Add(dgv);
            Controls.Add(rightPanel);
            Controls.Add(bottomPanel);
            Controls.Add(titlePanel);

            InitializeContextMenu();

            // Each checkbox is already wired to ApplyDynamicFilters by CreateFilterCheckbox;
            // checks made before LoadData sets _baseData have no effect.
            chkFlowChart = CreateFilterCheckbox("مخطط السيولة > 0.49");
            chkDaily = CreateFilterCheckbox("سيولة يومية > 0");
            chkWeekly = CreateFilterCheckbox("سيولة أسبوعية > 0");
            chkMonthly = CreateFilterCheckbox("سيولة شهرية > 0");
            chkTarget7 = CreateFilterCheckbox("هدف 7% > 0");
            chkTarget5 = CreateFilterCheckbox("هدف 5% > 0");
            chkWilliamsBuyZone = CreateFilterCheckbox("منطقة وليامز: تشبع بيعي");

            // The checkboxes dock Top, so they appear in reverse order of this array, with the
            // Williams filter at the top.
            rightPanel.Controls.AddRange(new Control[]
            {
                chkFlowChart, chkDaily, chkWeekly, chkMonthly,
                chkTarget7, chkTarget5, chkWilliamsBuyZone
            });
        }

        private void LoadData()
        {
            // With no table or no rows, a warning is shown and the grid stays unbound, leaving
            // _baseData null.
            if (_data == null || _data.Rows.Count == 0)
            {
                MessageBox.Show("⚠️ لا توجد بيانات صالحة لعرضها.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only the names that exist in the source are kept, in this order; any missing one is
            // dropped, which is why later code checks Columns.Contains before each access.
            string[] displayColumns = new[]
            {
                "📌 الرمز", "الاسم", "الإغلاق", "أعلى", "أدنى", "الافتتاح", "التغير",
                "مخطط السيولة%", "سيولة يومية", "سيولة أسبوعية", "سيولة شهرية",
                "RSI", "VOLUME", "MACD", "Williams %R", "هدف 7%", "هدف 5%"
            }.Where(c => _data.Columns.Contains(c)).ToArray();

            // ToTable copies only the rows visible through the source's DefaultView and keeps
            // duplicates (distinct is false); the columns added below go on this copy, not on
            // _data.
            DataTable displayData = _data.DefaultView.ToTable(false, displayColumns);
            if (!displayData.Columns.Contains("هدف البيع المتوقع"))
                displayData.Columns.Add("هدف البيع المتوقع", typeof(double));
            if (!displayData.Columns.Contains("منطقة وليامز"))
                displayData.Columns.Add("منطقة وليامز", typeof(string));
            foreach (DataRow row in displayData.Rows)
            {
                // The expected target is the 7% target when its text parses as a number, e.g.
                // "12.5" gives 12.5; otherwise it is DBNull.
                if (displayData.Columns.Contains("هدف 7%") && double.TryParse(row["هدف 7%"]?.ToString(), out double target7))
                    row["هدف البيع المتوقع"] = target7;
                else
                    row["هدف البيع المتوقع"] = DBNull.Value;
                string valueStr = null;
                // The value may carry a percent sign, so it is stripped before parsing: "-85%"
                // becomes -85.
                if (displayData.Columns.Contains("Williams %R") && row["Williams %R"] != DBNull.Value && row["Williams %R"] != null)
                {
                    valueStr = row["Williams %R"].ToString().Replace("%", "").Trim();
                }

                // A missing column or a DBNull leaves valueStr null, so TryParse fails and the row
                // gets "غير معروف". Otherwise -85 falls below -80 and gets "تشبع بيعي", -10 is
                // above -20, and the bounds -80 and -20 themselves count as "محايد".
                if (double.TryParse(valueStr, out double willVal))
                {
                    if (willVal < -80) row["منطقة وليامز"] = "تشبع بيعي";
                    else if (willVal > -20) row["منطقة وليامز"] = "تشبع شرائي";
                    else row["منطقة وليامز"] = "محايد";
                }
                else
                {
                    row["منطقة وليامز"] = "غير معروف";
                }
            }
            // The copy is taken after the derived columns are filled, so filtering can test them.
            _baseData = displayData.Copy();
            dgv.DataSource = displayData;
            // Moves the zone column to sit right after the Williams %R column on screen.
            if (dgv.Columns.Contains("Williams %R") && dgv.Columns.Contains("منطقة وليامز"))
                dgv.Columns["منطقة وليامز"].DisplayIndex = dgv.Columns["Williams %R"].DisplayIndex + 1;

            if (dgv.Columns.Contains("هدف البيع المتوقع"))
                dgv.Columns["هدف البيع المتوقع"].DefaultCellStyle.Format = "N2";

            if (dgv.Columns.Contains("الإغلاق"))
                dgv.Columns["الإغلاق"].DefaultCellStyle.Format = "N2";

            UpdateResultCount();
            // With every box unchecked this rebinds the grid to a full copy of _baseData and
            // updates the count again.
            ApplyDynamicFilters();
        }

        private CheckBox CreateFilterCheckbox(string text)
        {
            var chk = new CheckBox
            {
                Text = text,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 10),
                Margin = new Padding(0, 8, 0, 8),
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(64, 64, 64),
                FlatAppearance = { BorderColor = Color.Silver },
                Cursor = Cursors.Hand
            };
            // ApplyDynamicFilters has optional sender and args, so it fits the CheckedChanged
            // event signature and can also be called directly.
            chk.CheckedChanged += ApplyDynamicFilters;

            new ToolTip().SetToolTip(chk, "انقر لتطبيق هذا الفلتر");
            return chk;
        }

        /// <summary>
        /// Each checked box adds an AND condition and an unchecked box passes every row; the search
        /// term, when present, must also match.
        /// </summary>
        private void ApplyDynamicFilters(object sender = null, EventArgs e = null)
        {
            if (_baseData == null) return;

            var keyword = txtSearch?.Text?.Trim();

            // Symbol and name are read once per row, with "" when the column is missing or the
            // value is null.
            var filtered = _baseData.AsEnumerable()
                .Select(row => new
                {
                    row,
                    symbol = row.Table.Columns.Contains("📌 الرمز") ? row["📌 الرمز"]?.ToString() ?? "" : "",
                    name = row.Table.Columns.Contains("الاسم") ? row["الاسم"]?.ToString() ?? "" : ""
                })
                .Where(a =>
                    (!chkFlowChart.Checked || TryDouble(a.row, "مخطط السيولة%") > 0.49) &&
                    (!chkDaily.Checked || TryDouble(a.row, "سيولة يومية") > 0) &&
                    (!chkWeekly.Checked || TryDouble(a.row, "سيولة أسبوعية") > 0) &&
                    (!chkMonthly.Checked || TryDouble(a.row, "سيولة شهرية") > 0) &&
                    (!chkTarget7.Checked || TryDouble(a.row, "هدف 7%") > 0) &&
                    (!chkTarget5.Checked || TryDouble(a.row, "هدف 5%") > 0) &&
                    (!chkWilliamsBuyZone.Checked || (a.row.Table.Columns.Contains("منطقة وليامز") && (a.row["منطقة وليامز"]?.ToString()?.Contains("تشبع بيعي") == true))) &&
                    (string.IsNullOrEmpty(keyword) || a.symbol.Contains(keyword) || a.name.Contains(keyword)) // ✅ دعم البحث بالرمز أو الاسم
                )
                .Select(a => a.row);
            // CopyToDataTable throws on an empty sequence, so an empty clone with the same schema
            // is bound instead; Any() and CopyToDataTable each run the query, so the filter is
            // evaluated twice.
            DataTable finalView = filtered.Any() ? filtered.CopyToDataTable() : _baseData.Clone();

            dgv.DataSource = finalView;
            UpdateResultCount();
        }
        /// <summary>
        /// Returns 0 when the column is absent or its text does not parse, which makes "0" and
        /// "unknown" act the same in the filters.
        /// </summary>
        private double TryDouble(DataRow row, string columnName)
        {
            return row.Table.Columns.Contains(columnName) && double.TryParse(row[columnName]?.ToString(), out double val) ? val : 0;
        }

        /// <summary>
        /// Reads the symbol and name from the grid's current row and adds them to the current
        /// user's favorites only if no entry has the same symbol, ignoring case.
        /// </summary>
        private void SaveToPortfolio(object sender, EventArgs e)
        {
            if (dgv.CurrentRow == null) return;

            string symbol = dgv.CurrentRow.Cells["📌 الرمز"]?.Value?.ToString() ?? "";
            string name = dgv.CurrentRow.Cells["الاسم"]?.Value?.ToString() ?? "";

            if (string.IsNullOrWhiteSpace(symbol)) return;

            bool exists = FavoriteStockService
                .GetFavorites(Session.CurrentUserId)
                .Any(f => f.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase));

            if (exists)
            {
                MessageBox.Show($"⚠️ السهم [{symbol}] محفوظ مسبقًا في المحفظة",
                                "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                FavoriteStockService.AddFavorite(Session.CurrentUserId, symbol, name);
                MessageBox.Show($"✅ تم إضافة السهم [{symbol}] إلى محفظتك بنجاح",
                                "تم الحفظ", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Unchecking each box raises CheckedChanged and reruns the filters; the grid is then bound
        /// to _baseData itself rather than a copy.
        /// </summary>
        private void ResetFilters()
        {
            foreach (Control c in rightPanel.Controls)
                if (c is CheckBox chk) chk.Checked = false;

            dgv.DataSource = _baseData;
            UpdateResultCount();
        }

        /// <summary>
        /// Runs for each cell as it is painted. The column names tested below do not overlap, so at
        /// most one rule styles a given cell.
        /// </summary>
        private void Dgv_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells report index -1 and are left to the header style.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            string colName = dgv.Columns[e.ColumnIndex].Name;
            DataGridViewRow row = dgv.Rows[e.RowIndex];

            if (colName == "📌 الرمز" || colName == "الاسم")
            {
                e.CellStyle.BackColor = Color.FromArgb(230, 240, 255);
            }

            string[] priceCols = { "الإغلاق", "أعلى", "أدنى", "الافتتاح", "التغير" };
            if (priceCols.Contains(colName))
            {
                e.CellStyle.BackColor = Color.FromArgb(255, 230, 230);
            }

            // An RSI below 30 is highlighted green; 30 and above keep the default style.
            if (colName == "RSI" && e.Value != null && double.TryParse(e.Value.ToString(), out double rsi))
            {
                if (rsi < 30)
                {
                    e.CellStyle.BackColor = Color.LightGreen;
                    e.CellStyle.ForeColor = Color.Black;
                }
            }

            // Liquidity is green when positive, light red when negative and white at exactly 0.
            if ((colName == "سيولة يومية" || colName == "سيولة أسبوعية" || colName == "سيولة شهرية") &&
                e.Value != null && double.TryParse(e.Value.ToString(), out double val))
            {
                if (val > 0) e.CellStyle.BackColor = Color.LightGreen;
                else if (val < 0) e.CellStyle.BackColor = Color.FromArgb(255, 200, 200);
                else e.CellStyle.BackColor = Color.White;
            }

            // Uses the same 0.49 threshold as the flow filter, so a highlighted cell is one that
            // the filter would keep.
            if (colName == "مخطط السيولة%" &&
                e.Value != null && double.TryParse(e.Value.ToString(), out double flow))
            {
                if (flow > 0.49)
                    e.CellStyle.BackColor = Color.LightGreen;
                else
                    e.CellStyle.BackColor = Color.FromArgb(255, 200, 200);
            }
            // Oversold and overbought zones are shown in bold, on green and light red; other zone
            // labels keep the default style.
            if (colName == "منطقة وليامز" && e.Value != null)
            {
                string region = e.Value.ToString();
                if (region.Contains("تشبع بيعي"))
                {
                    e.CellStyle.BackColor = Color.LightGreen;
                    e.CellStyle.ForeColor = Color.Black;
                    e.CellStyle.Font = new Font(dgv.Font, FontStyle.Bold);
                }
                else if (region.Contains("تشبع شرائي"))
                {
                    e.CellStyle.BackColor = Color.FromArgb(255, 220, 220);
                    e.CellStyle.ForeColor = Color.Black;
                    e.CellStyle.Font = new Font(dgv.Font, FontStyle.Bold);
                }
            }
        }

        /// <summary>
        /// Shows the rows bound now against all rows in _baseData, e.g. 12 of 40 after filtering.
        /// </summary>
        private void UpdateResultCount()
        {
            int total = _baseData?.Rows.Count ?? 0;
            int shown = (dgv.DataSource as DataTable)?.Rows.Count ?? 0;
            lblResultCount.Text = $"🔢 عدد الأسهم المعروضة: {shown} من أصل {total}";
        }

        /// <summary>
        /// Both menu actions read the grid's current row, not any row passed to them.
        /// </summary>
        private void InitializeContextMenu()
        {
            var menu = new ContextMenuStrip();
            menu.Items.AddRange(new ToolStripItem[]
            {
                new ToolStripMenuItem("📈 مراقب المضاربة", null, OpenSpeculationMonitor),
                new ToolStripMenuItem("📥 حفظ للسلة", null, SaveToPortfolio)
            });
            dgv.ContextMenuStrip = menu;
        }

        /// <summary>
        /// Opens a separate, non-modal monitor window for the symbol; each click opens a new one,
        /// and an empty symbol opens nothing.
        /// </summary>
        private void OpenSpeculationMonitor(object sender, EventArgs e)
        {
            if (dgv.CurrentRow == null) return;
            var symbol = dgv.CurrentRow.Cells["📌 الرمز"].Value?.ToString() ?? "";
            if (!string.IsNullOrWhiteSpace(symbol))
            {
                var monitorForm = new Speculation_Monitor(symbol);
                monitorForm.StartPosition = FormStartPosition.CenterScreen;
                monitorForm.Show();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// RightToLeft set here is inherited by the child controls; the Text set here is replaced
        /// by InitLayout.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(WeeklyTraderForm));
            SuspendLayout();
            AutoScaleDimensions = new SizeF(8f, 20f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "WeeklyTraderForm";
            RightToLeft = RightToLeft.Yes;
            Text = "WeeklyTraderForm";
            ResumeLayout(false);
        }
    }
}
