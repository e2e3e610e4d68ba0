/*
 * Shows every closed trade from WeeklyRobotPortfolio in a read-only grid, under a strip with the
 * realized total and counts of profit, loss and caution exits. The constructor builds the controls
 * in code, fills the grid through LoadWeeklyClosedProfits, then counts exit outcomes; the grid's
 * DataBindingComplete handler colours the rows. The bound DataTable is the one source for the
 * total, the counts, the colouring and the Excel export. Because of this, the export writes the
 * query's own column names and order, not the grid's headers.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using ClosedXML.Excel;
using MarketExplorer; 
namespace MarketExplorerWinForms
{
    public partial class WeeklyProfitReportForm : Form
    {
        private DataGridView dgvReport;
        private Label lblTotalProfit;
        private Button btnExport;
        private Label lblSummaryCounts;
        private readonly string _cs = Database.ConnectionString;

        // ✅ منشئ واحد بدون معاملات
        public WeeklyProfitReportForm()
        {
            InitializeComponent();
            // BuildUI must run before the load, because LoadWeeklyClosedProfits writes to
            // dgvReport and lblTotalProfit, which BuildUI creates.
            BuildUI();

            LoadWeeklyClosedProfits();
            dgvReport.DataBindingComplete += dgvReport_DataBindingComplete;

            // Reads dgvReport.DataSource, so it must come after the load; called earlier, its type
            // check returns at once and the label keeps its loading text.
            UpdateExitSummary();

        }
        private void dgvReport_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            // Without this guard, looking up the ExitReason cell by name would throw for a
            // DataSource lacking that column.
            if (!dgvReport.Columns.Contains("ExitReason")) return;

            foreach (DataGridViewRow row in dgvReport.Rows)
            {
                string reason = row.Cells["ExitReason"]?.Value?.ToString();
                if (!string.IsNullOrEmpty(reason))
                {
                    // The checks run in this order, so a reason with both the 5% profit text and a
                    // loss marker turns green. Rows with an empty reason keep the grid's default
                    // and alternating colours.
                    if (reason.Contains("ربح 5%"))
                        row.DefaultCellStyle.BackColor = Color.LightGreen;
                    else if (reason.Contains("خسارة") || reason.Contains("-3"))
                        row.DefaultCellStyle.BackColor = Color.MistyRose;
                    else if (reason.Contains("نية المضارب"))
                        row.DefaultCellStyle.BackColor = Color.LemonChiffon;
                    else
                        row.DefaultCellStyle.BackColor = Color.LightGray;
                }
            }
        }



        // ✅ بناء الواجهة المخصصة
        private void BuildUI()
        {
            this.Text = "📄 تقرير الأرباح الأسبوعية";
            this.Width = 850;
            this.Height = 550;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("Tahoma", 9);
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.BackColor = Color.White;

            // 💰 الإجمالي
            lblTotalProfit = new Label()
            {
                Height = 40,
                AutoSize = true,
                Font = new Font("Tahoma", 10, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(240, 250, 240),
                ForeColor = Color.DarkGreen
            };
            // 🔢 ملخص الأعداد
            lblSummaryCounts = new Label()
            {
                AutoSize = true,
                Font = new Font("Tahoma", 9.5f, FontStyle.Bold),
                ForeColor = Color.DimGray,
                Text = "📊 تحميل...",
                Margin = new Padding(10, 12, 10, 0)
            };


            // 📄 زر تصدير

            btnExport = new Button()
            {
                Text = "📤 تصدير إلى Excel",
                Height = 32,
                Width = 150,
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Tahoma", 9),
                Margin = new Padding(10, 10, 10, 10)
            };
            btnExport.FlatAppearance.BorderColor = Color.Silver;
            btnExport.FlatAppearance.BorderSize = 1;

            btnExport.Click += ExportToExcel;

            // 👇 لوحة الزرين مع بعض
            FlowLayoutPanel topPanel = new FlowLayoutPanel()
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = Color.FromArgb(240, 250, 240),
                Padding = new Padding(10),
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = false,
                WrapContents = false
            };
            topPanel.Controls.Add(btnExport);
            topPanel.Controls.Add(lblSummaryCounts);
            topPanel.Controls.Add(lblTotalProfit);


            // 📊 الجدول
            dgvReport = new DataGridView()
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                EnableHeadersVisualStyles = false,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle()
                {
                    BackColor = Color.FromArgb(220, 230, 240),
                    ForeColor = Color.Black,
                    Font = new Font("Tahoma", 9, FontStyle.Bold),
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                },
                DefaultCellStyle = new DataGridViewCellStyle()
                {
                    Font = new Font("Tahoma", 9),
                    ForeColor = Color.Black, // Mono لا يكمل لون النص الفارغ في نمط الخلية المستبدل
                    SelectionBackColor = Color.LightSkyBlue,
                    SelectionForeColor = Color.Black,

                },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle()
                {
                    BackColor = Color.FromArgb(245, 250, 255)
                },
                GridColor = Color.LightGray
            };

            // ⬆️ ترتيب العناصر
            this.Controls.Add(dgvReport);
            // Adding the Fill grid before the Top panel lets docking give the panel its strip
            // first, so the grid fills the rest instead of lying under it.
            this.Controls.Add(topPanel);
        }

        private void UpdateExitSummary()
        {
            // Works only on the DataTable set by LoadWeeklyClosedProfits; any other DataSource
            // leaves the label unchanged.
            if (dgvReport.DataSource is not DataTable dt) return;

            int countProfit = 0, countLoss = 0, countExitWithCaution = 0;

            foreach (DataRow row in dt.Rows)
            {
                string reason = row["ExitReason"]?.ToString()?.Trim();
                double profit = Convert.ToDouble(row["ProfitInSAR"]);
              
                // The caution reason wins over the sign of the profit, so a row with that reason
                // and -50 counts only as caution. A row with profit exactly 0 and any other reason
                // is counted nowhere, so the three counts can sum to less than the row count.
                if (reason?.Contains("نية المضارب") ?? false)
                    countExitWithCaution++;
                else if (profit > 0)
                    countProfit++;
                else if (profit < 0)
                    countLoss++;
            }
         

            lblSummaryCounts.Text = $"✔️ ربح: {countProfit} | ❌ خسارة: {countLoss} | ⚠️ حذر: {countExitWithCaution}";
        }







        // ✅ تحميل صفقات الأسبوع التي تم إغلاقها
        private void LoadWeeklyClosedProfits()
        {
            using SqlDataAdapter da = new SqlDataAdapter(@"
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
FROM WeeklyRobotPortfolio
WHERE Status = 'Closed'
ORDER BY ExitDate DESC", _cs);
            // The query computes ProfitInSAR as TradeAmount times ProfitPercent, rounded to two
            // places: 10000 × 0.05 gives 500.00. Dates come back as yyyy-mm-dd text. That text
            // sorts chronologically, so ORDER BY ExitDate puts the latest exits first whether it
            // resolves to the alias or to the source column.
            DataTable dt = new DataTable();
            da.Fill(dt);
            // Binding creates the columns renamed below. Each name must match a query alias,
            // otherwise Columns[...] returns null and the assignment throws.
            dgvReport.DataSource = dt;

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

            // إعادة ترتيب الأعمدة (تاريخ الشراء قبل تاريخ البيع)
            dgvReport.Columns["EntryDate"].DisplayIndex = 2;
            // These indexes put the two dates right after Symbol and StockName on screen; the
            // DataTable's column order is unchanged.
            dgvReport.Columns["ExitDate"].DisplayIndex = 3;

            double totalProfit = 0;
            foreach (DataRow row in dt.Rows)
            {
                double profit = Convert.ToDouble(row["ProfitInSAR"]);
                totalProfit += profit;
            }
            // Dividing by 1000 gives the total as a percent of 100,000, so a total of 2,500.00
            // shows as 2.50%.
            this.lblTotalProfit.Text = $"✅ إجمالي الربح المحقق: {totalProfit:N2} ر.س  ( {totalProfit / 1000.0:0.00}% من رأس المال )";
        }

        // ✅ دالة تصدير النتائج إلى Excel
        private void ExportToExcel(object sender, EventArgs e)
        {
            // Needs the bound DataTable with at least one row; otherwise it warns and stops before
            // any dialog opens.
            if (dgvReport.DataSource is not DataTable dt || dt.Rows.Count == 0)
            {
                MessageBox.Show("لا يوجد بيانات لتصديرها", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using SaveFileDialog sfd = new SaveFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                FileName = "تقرير_الربح_الأسبوعي.xlsx"
            };

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    using var workbook = new XLWorkbook();
                    // ClosedXML writes the DataTable with its column names as headers, so the
                    // sheet has the query aliases in query order rather than the Arabic headers.
                    workbook.Worksheets.Add(dt, "تقرير الربح الأسبوعي");
                    workbook.SaveAs(sfd.FileName);
                    MessageBox.Show("✅ تم تصدير التقرير بنجاح!", "نجاح", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // Any failure to build or save the file is reported here instead of ending the
                    // app; the using disposes the workbook on both paths.
                    MessageBox.Show("حدث خطأ أثناء التصدير:\n" + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

    }
}
