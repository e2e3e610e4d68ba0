/*
 * Shows closed trades from the RobotPortfolio table in a read-only grid, with a realized-profit
 * total, win, loss and caution counts, row colors by exit reason, and export to an Excel file. The
 * constructor sets the order of work. BuildUI creates the controls. LoadClosedProfits queries SQL
 * Server into a DataTable, binds it to the grid and sets the total. UpdateExitSummary then counts
 * over that same DataTable. The bound DataTable is the shared state: the coloring handler, the
 * counter and the export all read it back through dgvReport.DataSource.
 */
using System;
using ClosedXML.Excel;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Windows.Forms;
using System.Drawing;

namespace MarketExplorerWinForms
{
    public partial class ProfitReportForm : Form
    {
        private DataGridView dgvReport;
        private Label lblTotalProfit;
        private Button btnExport;
        private Label lblSummaryCounts;

        /// <summary>
        /// Read once when the form is created, before the constructor body runs, so later changes
        /// to the shared connection string do not reach a report that is already open.
        /// </summary>
        private readonly string _cs = MarketExplorer.Database.ConnectionString;

        public ProfitReportForm()
        {
            InitializeComponent();
            // BuildUI must run first because LoadClosedProfits and UpdateExitSummary write to
            // dgvReport and the labels, which exist only after it has run.
            BuildUI();
            LoadClosedProfits();
            dgvReport.DataBindingComplete += dgvReport_DataBindingComplete;
            // Relies on the DataTable bound by LoadClosedProfits. If DataSource is not a
            // DataTable, the counts label keeps its loading text.
            UpdateExitSummary(); // ✅ حساب الربح والخسارة والتحذير
        }
        private void dgvReport_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            // The ExitReason column exists only after the grid is bound, so a grid with no data
            // source is left uncolored.
            if (!dgvReport.Columns.Contains("ExitReason")) return;

            foreach (DataGridViewRow row in dgvReport.Rows)
            {
                string reason = row.Cells["ExitReason"]?.Value?.ToString();

                if (!string.IsNullOrEmpty(reason))
                {
                    // The checks run in this order and the first match wins, so a reason holding
                    // both the profit marker and "-2" is colored green. A row whose reason is
                    // empty keeps the grid's default and alternating colors.
                    if (reason.Contains("ربح 2.5")) // ✔️ تصنيف الربح
                        row.DefaultCellStyle.BackColor = Color.LightGreen;
                    else if (reason.Contains("خسارة") || reason.Contains("-2")) // ❌ تصنيف الخسارة
                        row.DefaultCellStyle.BackColor = Color.MistyRose;
                    else if (reason.Contains("كن حذر")) // ⚠️ تصنيف التحذير
                        row.DefaultCellStyle.BackColor = Color.LemonChiffon;
                    else
                        row.DefaultCellStyle.BackColor = Color.LightGray; // ⏳ أي حالة مجهولة
                }
            }
        }

        void BuildUI()
        {
            // 🏷️ بيانات النافذة الأساسية
            Text = "📄 تقرير الربح المحقق";
            Width = 850;
            Height = 550;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Tahoma", 9F);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            BackColor = Color.White;

            // 💰 رسالة الربح الإجمالي
            lblTotalProfit = new Label
            {
                Height = 40,
                AutoSize = true,
                Font = new Font("Tahoma", 10, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(240, 250, 240),
                ForeColor = Color.DarkGreen
            };

            // ✔️ عدادات الربح / ❌ الخسارة / ⚠️ تحذير
            lblSummaryCounts = new Label
            {
                AutoSize = true,
                Font = new Font("Tahoma", 9.5f, FontStyle.Bold),
                ForeColor = Color.DimGray,
                Text = "📊 تحميل...",
                Margin = new Padding(10, 12, 10, 0)
            };

            // 📤 زر التصدير
            btnExport = new Button
            {
                Text = "📤 تصدير إلى Excel",
                Height = 32,
                Width = 150,
                BackColor = Color.White,
                Font = new Font("Tahoma", 9),
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(10, 10, 10, 10)
            };
            btnExport.FlatAppearance.BorderColor = Color.Silver;
            btnExport.FlatAppearance.BorderSize = 1;
            // Export reads whatever DataTable is bound at click time, not a copy taken when the
            // form was built.
            btnExport.Click += ExportToExcel;

            // 🎛️ لوحة الأدوات أعلى النافذة
            FlowLayoutPanel panelTop = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = Color.FromArgb(240, 250, 240),
                Padding = new Padding(10),
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = false,
                WrapContents = false
            };
            panelTop.Controls.Add(btnExport);
            panelTop.Controls.Add(lblSummaryCounts);  // ✅ عدادات الحالة
            panelTop.Controls.Add(lblTotalProfit);

            // 📋 الجدول بتنسيق مشابه لنوافذك
            dgvReport = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                EnableHeadersVisualStyles = false,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(220, 230, 240),
                    ForeColor = Color.Black,
                    Font = new Font("Tahoma", 9, FontStyle.Bold),
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                },
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Font = new Font("Tahoma", 9),
                    SelectionBackColor = Color.LightSkyBlue,
                    SelectionForeColor = Color.Black
                },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(245, 250, 255)
                },
                GridColor = Color.LightGray
            };

            // ➕ إضافة العناصر
            Controls.Add(dgvReport);
            // Docked controls are laid out from the last one added, so panelTop takes the top
            // strip first and the grid fills the space left below it.
            Controls.Add(panelTop);
        }

        // ✅✅ هذه الدالة الجديدة تحسب العدادات
        private void UpdateExitSummary()
        {
            DataTable dt = dgvReport.DataSource as DataTable;
            if (dt != null)
            {
                int win = 0, loss = 0, warn = 0;

                foreach (DataRow row in dt.Rows)
                {
                    string reason = row["ExitReason"]?.ToString()?.Trim();
                    double profit = Convert.ToDouble(row["ProfitInSAR"]);

                    // A caution marker outranks the profit sign, so a cautioned winner counts only
                    // as caution. A row with a profit of exactly 0 and no caution falls into none
                    // of the three counts, so the counts can add up to fewer than the number of
                    // rows.
                    if (reason?.Contains("كن حذر") ?? false)
                        warn++;
                    else if (profit > 0) win++;
                    else if (profit < 0) loss++;
                }

                lblSummaryCounts.Text = $"✔️ ربح: {win} | ❌ خسارة: {loss} | ⚠️ حذر: {warn}";
            }
        }


        void LoadClosedProfits()
        {
            // ProfitInSAR is the product of amount and percent rounded to two decimals, so 10000 ×
            // 0.05 gives 500.00. Style 23 turns both dates into yyyy-mm-dd text. That text sorts
            // in the same order as the dates, so the newest exit comes first.
            string sql = @"
SELECT 
    Symbol,
    StockName,
    TradeAmount,
    EntryPrice,
    ExitPrice,
    ProfitPercent,
    CAST(TradeAmount * ProfitPercent AS decimal(18,2)) AS ProfitInSAR,
    CONVERT(varchar, EntryDate, 23) AS EntryDate,
    CONVERT(varchar, ExitDate, 23) AS ExitDate,
    ExitReason
FROM RobotPortfolio
WHERE Status = 'Closed'
ORDER BY ExitDate DESC";

            using (SqlDataAdapter da = new SqlDataAdapter(sql, _cs))
            {
                DataTable dt = new DataTable();
                // Fill opens and closes the connection itself. The column names in dt are the
                // query aliases, and the header lines below look columns up by those names, so
                // renaming an alias makes those lines throw.
                da.Fill(dt);
                dgvReport.DataSource = dt;

                // ✅ تسميات بالعربي
                dgvReport.Columns["Symbol"].HeaderText = "📌 الرمز";
                dgvReport.Columns["StockName"].HeaderText = "الاسم";
                dgvReport.Columns["TradeAmount"].HeaderText = "💵 المبلغ";
                dgvReport.Columns["EntryPrice"].HeaderText = "📥 سعر الدخول";
                dgvReport.Columns["ExitPrice"].HeaderText = "📤 سعر الخروج";
                dgvReport.Columns["ProfitPercent"].HeaderText = "% نسبة الربح";
                dgvReport.Columns["ProfitInSAR"].HeaderText = "💰 الربح بالريال";
                dgvReport.Columns["EntryDate"].HeaderText = "📅 تاريخ الشراء";
                dgvReport.Columns["ExitDate"].HeaderText = "📆 تاريخ البيع";
                dgvReport.Columns["ExitReason"].HeaderText = "📋 سبب البيع";
                
                // DisplayIndex changes only the on-screen position, and the other columns shift to
                // make room. The DataTable's column order, and so the order in the Excel export,
                // stays as the query returned it.
                dgvReport.Columns["EntryDate"].DisplayIndex = 2;  // يظهر في اليمين تقريبًا
                dgvReport.Columns["ExitDate"].DisplayIndex = 3;  // يليه أمام تاريخ الشراء

                // ✨ حساب الربح الإجمالي
                double totalProfit = 0;
                foreach (DataRow row in dt.Rows) totalProfit += Convert.ToDouble(row["ProfitInSAR"]);
                // The second figure is the total divided by 1000, shown with two decimals: a total
                // of 2500.00 shows as 2.50%.
                lblTotalProfit.Text = $"✅ إجمالي الربح المحقق: {totalProfit:N2} ر.س  ( {(totalProfit / 1000):0.00}% من رأس المال )";
            }
        }


        void ExportToExcel(object sender, EventArgs e)
        {
            DataTable dt = dgvReport.DataSource as DataTable;
            // This check runs before the save dialog opens, so an empty report never asks the user
            // for a file name.
            if (dt == null || dt.Rows.Count == 0)
            {
                MessageBox.Show("لا يوجد بيانات لتصديرها", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (SaveFileDialog sfd = new SaveFileDialog { Filter = "Excel Files (*.xlsx)|*.xlsx", FileName = "تقرير_الربح.xlsx" })
            {
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        using (var workbook = new XLWorkbook())
                        {
                            // ClosedXML writes the DataTable onto a new sheet with the DataColumn
                            // names as headers. The file therefore carries the query's English
                            // column names rather than the Arabic grid headers, and the row colors
                            // are not copied.
                            var worksheet = workbook.Worksheets.Add(dt, "تقرير الربح");
                            workbook.SaveAs(sfd.FileName);

                            MessageBox.Show("✅ تم تصدير التقرير بنجاح!", "نجاح", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while building or saving the workbook, such as a target file
                        // held open by another program, is shown to the user and leaves the form
                        // usable.
                        MessageBox.Show("حدث خطأ أثناء التصدير:\n" + ex.Message, "خطأ",
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }

        }

    }
}
