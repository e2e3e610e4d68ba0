/*
 * Builds a maximized right-to-left window that runs a database stored procedure for island-bottom
 * setups, shows the rows in a fixed-column grid, and lets the user narrow and export them. A scan
 * reads the date, lookback, gap, island-length and live-data inputs, loads the procedure's rows
 * into a DataTable, and then fills in a closing-price column from the DailyPrice table over a
 * second connection. The table's DefaultView is bound through the shared BindingSource, and the
 * checkboxes and search box only rewrite that view's RowFilter without querying again. The export
 * reads the same view, so it writes the filtered rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Threading;                 // ✅ للإلغاء الصحيح
using System.Threading.Tasks;           // ✅ Async
using Microsoft.Data.SqlClient;         // ✅ Async + CommandType

namespace MarketExplorerWinForms
{
    public class IslandBottom : Form
    {
        // إلغاء أي فحص سابق إذا بدأ فحص جديد
        private CancellationTokenSource _cts;
        /// <summary>
        /// Re-entry guard for the DataBindingComplete handler, which calls ApplyFilters, which can
        /// itself cause another binding pass.
        /// </summary>
        private bool _reapplyingFilters;

        // عناصر التحكم
        private DataGridView dgvResults;
        private DateTimePicker dtAsOf;
        private NumericUpDown nudGapPct, nudLookback, nudMaxIsland;
        private CheckBox chkIncludeLive;
        private CheckBox chkTodayOnly;
        private CheckBox chkVolConfirmOnly;
        private Button btnScan, btnExportCsv;
        private TextBox txtSearch;
        private StatusStrip status;
        private ToolStripStatusLabel lblCount, lblStatus;
        /// <summary>
        /// Single binding source between the DataView and the grid; ApplyFilters, UpdateCountLabel
        /// and ExportToCsv all find the current data through its DataSource.
        /// </summary>
        private readonly BindingSource _bs = new BindingSource();
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// يجلب سعر الإغلاق لقائمة من الأرقام عن طريق SELECT مُجمع.
        /// </summary>
        private static async Task<Dictionary<int, decimal>> FetchClosePricesAsync(
            SqlConnection conn,
            CancellationToken ct,
            int[] ids)
        {

            var result = new Dictionary<int, decimal>();
            // An empty ID array returns the empty map without sending any command on the
            // connection the caller opened.
            if (ids.Length == 0) return result;

            // نقسم القائمة لمجموعات لتفادي حدود SQL Server (2100 باراميتر)
            const int chunkSize = 800;
            // Each pass handles up to 800 IDs, so 2000 IDs run as three batches: offsets 0–799,
            // 800–1599 and 1600–1999.
            for (int offset = 0; offset < ids.Length; offset += chunkSize)
            {
                var chunk = ids.Skip(offset).Take(chunkSize).ToArray();
                // Each batch is one command text: a table-variable declaration, one INSERT per ID
                // appended below, then the join SELECT, all sent in a single round trip.
                using (var cmd = new SqlCommand(
      "\r\nSET NOCOUNT ON;\r\n" +
      "-- نبني جدول مؤقت للـ IDs\r\n" +
      "DECLARE @ids TABLE(id int PRIMARY KEY);\r\n" +
      "", conn))
                {

                    // نضيف القيم كقيمة (ID)
                    foreach (var id in chunk)
                        cmd.CommandText += $"INSERT INTO @ids(id) VALUES ({id});\n";

                    // ISNULL turns a null LAST into 0, and TRY_CAST yields NULL on a failed
                    // conversion, which becomes 0m below. A matched ID with no usable price
                    // therefore reads as 0, while an ID with no DailyPrice row, or whose row is
                    // skipped by READPAST because another transaction has it locked, is simply
                    // absent from the map.
                    cmd.CommandText +=
        "\r\n" +
        "SELECT DP.ID, TRY_CAST(ISNULL(DP.LAST,0) AS decimal(18,4)) AS ClosePrice\r\n" +
        "FROM dbo.DailyPrice DP WITH (READPAST)\r\n" +
        "INNER JOIN @ids t ON t.id = DP.ID;\r\n" +
        "";

                    // The 60-second timeout applies to each batch separately, not to the whole
                    // call.
                    cmd.CommandTimeout = 60;
                    // The token goes to both the execute and each read, so cancelling stops
                    // mid-batch with an OperationCanceledException that propagates up to
                    // RunScanAsync.
                    using var rdr = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    while (await rdr.ReadAsync(ct).ConfigureAwait(false))
                    {
                        int id = rdr.GetInt32(0);
                        decimal val = rdr.IsDBNull(1) ? 0m : rdr.GetDecimal(1);
                        // The indexer is used instead of Add, so if two rows carry the same ID the
                        // last one read wins instead of throwing.
                        result[id] = val;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Adds or overwrites the closing-price column of dt in place, keyed by the company-number
        /// column. If that key column is missing, it returns without adding anything.
        /// </summary>
        private static async Task AddClosePriceColumnAsync(DataTable dt, CancellationToken ct)
        {
            if (!dt.Columns.Contains("رقم الشركة"))
                return;                     // لا توجد بيانات أساسية → نوقف

            // نضمن وجود العمود
            if (!dt.Columns.Contains("سعر الإغلاق"))
                dt.Columns.Add("سعر الإغلاق", typeof(decimal));

            // 1) نجمع جميع أرقام الشركات الموجودة
            var ids = dt.AsEnumerable()
                       .Where(r => r["رقم الشركة"] != DBNull.Value)
                       .Select(r => Convert.ToInt32(r["رقم الشركة"]))
                       .Distinct()
                       .ToArray();

            // 2) استعلام SQL واحد يجلب الـ Close لكل ID
            await using var conn = new SqlConnection(
                MarketExplorer.Database.ConnectionString);

            // Opens its own connection. The continuations use ConfigureAwait(false) and may run
            // off the UI thread, which only happens while dt is not yet bound to the grid.
            await conn.OpenAsync(ct).ConfigureAwait(false);
            var map = await FetchClosePricesAsync(conn, ct, ids)
                            .ConfigureAwait(false);

            // 3) تعبئة الـ DataTable
            foreach (DataRow row in dt.Rows)
            {
                // Rows without a company number are skipped, so a newly added close column stays
                // DBNull for them.
                if (row["رقم الشركة"] == DBNull.Value) continue;

                int id = Convert.ToInt32(row["رقم الشركة"]);
                // An ID found in the map gets its price, including 0 for an unusable price; an ID
                // not found is set to DBNull, which shows as an empty cell.
                if (map.TryGetValue(id, out var close))
                    row["سعر الإغلاق"] = close;
                else
                    row["سعر الإغلاق"] = DBNull.Value;   // غير موجود
            }
        }

        /// <summary>
        /// InitializeComponent must run first: InitializeUI then replaces the title and font it set
        /// and adds all the controls.
        /// </summary>
        public IslandBottom()
        {
            InitializeComponent();
            InitializeUI();
        }

        private void InitializeUI()
        {
            // عنوان وخطوط
            this.Text = "📈 استراتيجية الجزيرة السفلية (Island Bottom)";
            this.Font = new System.Drawing.Font("Tahoma", 9f);
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.RightToLeftLayout = true;                 // 👈 تخطيط الـ DataGridView RTL
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;

            // لوحة العناصر العلوية
            var panelTop = new Panel { Dock = DockStyle.Top, Height = 120, Padding = new Padding(10) };
            // With right-to-left flow, the first control added (the date picker) sits at the far
            // right, and later ones continue leftward.
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            panelTop.Controls.Add(flow);

            // Only the Date part of this value is sent to the procedure.
            dtAsOf = new DateTimePicker { Width = 140, Value = DateTime.Today };
            AddLabeled(flow, "تاريخ الفحص", dtAsOf);

            // The lookback range is 30–720 days, with a default of 240; it is sent as an int.
            nudLookback = new NumericUpDown { Minimum = 30, Maximum = 720, Value = 240, Width = 100, DecimalPlaces = 0 };
            AddLabeled(flow, "عدد أيام الرجوع", nudLookback);

            // The gap percent ranges from 0 to 10 in steps of 0.1, with a default of 0.5, and is
            // sent as a double.
            nudGapPct = new NumericUpDown { Minimum = 0M, Maximum = 10M, Value = 0.5M, Width = 100, DecimalPlaces = 2, Increment = 0.1M };
            AddLabeled(flow, "حجم الفجوة %", nudGapPct);

            // The maximum island length ranges from 1 to 15 days, with a default of 7.
            nudMaxIsland = new NumericUpDown { Minimum = 1, Maximum = 15, Value = 7, Width = 100, DecimalPlaces = 0 };
            AddLabeled(flow, "أقصى أيام الجزيرة", nudMaxIsland);

            // This checkbox has no handler; it is only read when a scan starts, so changing it
            // needs a new scan.
            chkIncludeLive = new CheckBox { Text = "دمج بيانات اليوم ", Checked = true, AutoSize = true, Padding = new Padding(6, 8, 6, 0) };
            flow.Controls.Add(chkIncludeLive);

            chkTodayOnly = new CheckBox { Text = "اليوم فقط", AutoSize = true, Padding = new Padding(6, 8, 6, 0) };
            // Toggling re-filters the rows already loaded, with no database call.
            chkTodayOnly.CheckedChanged += (s, e) => ApplyFilters();
            flow.Controls.Add(chkTodayOnly);

            chkVolConfirmOnly = new CheckBox { Text = "تأكيد الحجم فقط", AutoSize = true, Padding = new Padding(6, 8, 6, 0) };
            chkVolConfirmOnly.CheckedChanged += (s, e) => ApplyFilters();
            flow.Controls.Add(chkVolConfirmOnly);

            txtSearch = new TextBox { Width = 160 };
            AddLabeled(flow, "بحث (اسم/رقم)", txtSearch);
            // Every keystroke rewrites the RowFilter on the current view.
            txtSearch.TextChanged += (s, e) => ApplyFilters();

            btnScan = new Button { Text = "🔍 فحص", AutoSize = true, Padding = new Padding(10, 5, 10, 5) };
            // The async lambda awaits RunScanAsync, which catches its own errors, so nothing
            // escapes to the event loop.
            btnScan.Click += async (s, e) => await RunScanAsync();
            flow.Controls.Add(btnScan);

            btnExportCsv = new Button { Text = "💾 تصدير CSV", AutoSize = true, Padding = new Padding(10, 5, 10, 5) };
            btnExportCsv.Click += (s, e) => ExportToCsv();
            flow.Controls.Add(btnExportCsv);

          
            // AutoGenerateColumns is false, so only the columns from DefineColumns appear. Extra
            // fields returned by the procedure stay hidden but are still written by the CSV
            // export.
            dgvResults = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoGenerateColumns = false,
                BackgroundColor = Color.White,          // خلفية الجدول
                EnableHeadersVisualStyles = false,      // نمنع الثيم من التدخل في ألوان الهيدر
                ColumnHeadersVisible = true,          // 👈 العناوين ظاهرة
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,  // 👈 عرض الأعمدة حسب الخلايا الظاهرة
                CellBorderStyle = DataGridViewCellBorderStyle.Single,
                GridColor = Color.FromArgb(220, 224, 235)
            };
            this.Controls.Add(dgvResults);

            dgvResults.RowsDefaultCellStyle.BackColor = Color.White;                 // خلفية صفوف البيانات

            dgvResults.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(249, 251, 255); // صفوف متناوبة

            dgvResults.DefaultCellStyle.SelectionBackColor = Color.FromArgb(215, 229, 247);  // تمييز الاختيار
            dgvResults.DefaultCellStyle.SelectionForeColor = Color.Black;

            dgvResults.GridColor = Color.FromArgb(220, 224, 235);          // خطوط الشبكة

            DefineColumns();

            dgvResults.DataSource = _bs;

            // تنسيق مشروط سريع
            dgvResults.CellFormatting += DgvResults_CellFormatting;
            // This runs after every rebind: it sizes the columns to all cells, overriding the set
            // widths, and then re-applies the filters.
            dgvResults.DataBindingComplete += (s, e) =>
            {
                dgvResults.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
                // Setting RowFilter inside ApplyFilters can raise another binding pass; the flag
                // makes that nested pass skip the filter step instead of recursing.
                if (_reapplyingFilters) return;
                _reapplyingFilters = true;
                try { ApplyFilters(); } // إعادة تطبيق الفلاتر بعد أي Rebind
                finally { _reapplyingFilters = false; }
            };




            this.Controls.Add(dgvResults);

            // شريط الحالة
            status = new StatusStrip();
            lblCount = new ToolStripStatusLabel("0 نتيجة");
            lblStatus = new ToolStripStatusLabel("جاهز") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            status.Items.Add(lblStatus);
            status.Items.Add(new ToolStripStatusLabel(" | "));
            status.Items.Add(lblCount);
            status.Dock = DockStyle.Bottom;
            // The status strip and the top panel are added after the filling grid, so they take
            // their bottom and top edges first and the grid fills what remains.
            this.Controls.Add(status);

            // إضافة لوحة العناصر في الأعلى
            this.Controls.Add(panelTop);
        }



        /// <summary>
        /// Wraps an input in a 220×48 panel with its caption above it. The input is docked to the
        /// bottom and the 18-pixel label to the top.
        /// </summary>
        private void AddLabeled(Control parent, string text, Control input)
        {
            var panel = new Panel { Width = 220, Height = 48, Margin = new Padding(6, 3, 6, 3) };
            var lbl = new Label { Text = text, Dock = DockStyle.Top, Height = 18, TextAlign = ContentAlignment.MiddleRight };
            input.Dock = DockStyle.Bottom;
            panel.Controls.Add(input);
            panel.Controls.Add(lbl);
            parent.Controls.Add(panel);
        }

        /// <summary>
        /// Each header equals its DataPropertyName, so the names must match the result's column
        /// names exactly; a mismatch leaves that column empty.
        /// </summary>
        private void DefineColumns()
        {
            dgvResults.Columns.Clear();

            AddTextCol("رقم الشركة", "رقم الشركة", 90);
            AddTextCol("اسم الشركة", "اسم الشركة", 160, fill: false);
            AddDateCol("تاريخ الفجوة الهابطة", "تاريخ الفجوة الهابطة", 120);
            AddDateCol("تاريخ الفجوة الصاعدة", "تاريخ الفجوة الصاعدة", 120);

            AddNumCol("سعر الإغلاق", "سعر الإغلاق", 90, 4);
            AddNumCol("سعر الدخول", "سعر الدخول", 90, 4);
            AddNumCol("وقف الخسارة", "وقف الخسارة", 90, 4);
            AddNumCol("الهدف 1", "الهدف 1", 90, 4);

            AddTextCol("اكتمل اليوم", "اكتمل اليوم", 80);
            AddIntCol("أيام الجزيرة", "أيام الجزيرة", 80);

            AddNumCol("قاع الجزيرة", "قاع الجزيرة", 90, 4);
            AddNumCol("قمة الجزيرة", "قمة الجزيرة", 90, 4);
            AddNumCol("LOW قبل الفجوة", "LOW قبل الفجوة", 110, 4);
            AddNumCol("LOW شمعة الفجوة الصاعدة", "LOW شمعة الفجوة الصاعدة", 140, 4);
            AddIntCol("حجم شمعة الفجوة", "حجم شمعة الفجوة", 110);
            AddIntCol("متوسط حجم 20", "متوسط حجم 20", 110);

            // This name is also the key in DgvResults_CellFormatting and in the ApplyFilters
            // expression, so all three places must change together.
            AddIntCol("تأكيد الحجم ≥1.5×", "تأكيد الحجم ≥1.5×", 110);

            // 👇 أنماط الرؤوس/الصفوف من نفس بلوك الأعمدة
            dgvResults.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(245, 247, 250);
            dgvResults.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
            dgvResults.ColumnHeadersDefaultCellStyle.Font = new Font(this.Font, FontStyle.Bold);
            dgvResults.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgvResults.ColumnHeadersHeight = 40;                // ⬅️ أعلى لوضوح العناوين
            dgvResults.ColumnHeadersVisible = true;             // ⬅️ إظهار الرؤوس

        }

        /// <summary>
        /// The text columns set AutoSizeMode to None, which takes them out of the grid-wide
        /// DisplayedCells sizing. The numeric and date columns leave it unset and inherit that
        /// mode.
        /// </summary>
        private void AddTextCol(string header, string dataProp, int width, bool fill = false)
        {
            var col = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                DataPropertyName = dataProp,
                Width = width,
                AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
            };

            dgvResults.Columns.Add(col);
        }

        /// <summary>
        /// Format N0 shows whole numbers with group separators and no decimals, for example 1234567
        /// as 1,234,567 in a culture that uses commas.
        /// </summary>
        private void AddIntCol(string header, string dataProp, int width)
        {
            var col = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                DataPropertyName = dataProp,
                Width = width,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter, Format = "N0" }
            };
            dgvResults.Columns.Add(col);
        }

        /// <summary>
        /// The format is built from the decimals argument: 4 gives N4, so 12.5 displays as 12.5000.
        /// </summary>
        private void AddNumCol(string header, string dataProp, int width, int decimals)
        {
            var col = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                DataPropertyName = dataProp,
                Width = width,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter, Format = "N" + decimals.ToString() }
            };
            dgvResults.Columns.Add(col);
        }

        /// <summary>
        /// The yyyy-MM-dd format only takes effect when the cell holds a DateTime; string values
        /// display as they are.
        /// </summary>
        private void AddDateCol(string header, string dataProp, int width)
        {
            var col = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                DataPropertyName = dataProp,
                Width = width,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter, Format = "yyyy-MM-dd" }
            };
            dgvResults.Columns.Add(col);
        }

        /// <summary>
        /// Highlights cells whose value converts to 1: green for the same-day column and yellow for
        /// the volume-confirmation column, both in bold.
        /// </summary>
        private void DgvResults_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // تلوين خفيف لتوضيح الإشارات
            if (dgvResults.Columns[e.ColumnIndex].DataPropertyName == "اكتمل اليوم")
            {
                if (e.Value != null && Convert.ToInt32(e.Value) == 1)
                {
                    e.CellStyle.BackColor = Color.FromArgb(222, 255, 222);
                    e.CellStyle.Font = new Font(dgvResults.Font, FontStyle.Bold);
                }
            }

            if (dgvResults.Columns[e.ColumnIndex].DataPropertyName == "تأكيد الحجم ≥1.5×")
            {
                if (e.Value != null && Convert.ToInt32(e.Value) == 1)
                {
                    e.CellStyle.BackColor = Color.FromArgb(255, 249, 219);
                    e.CellStyle.Font = new Font(dgvResults.Font, FontStyle.Bold);
                }
            }
        }



        /// <summary>
        /// Disables the scan button, cancels any earlier token, loads the data, rebinds it, and
        /// re-filters; the button is re-enabled in every outcome.
        /// </summary>
        private async Task RunScanAsync()
        {
            btnScan.Enabled = false;
            lblStatus.Text = "يتم الفحص...";
            // The earlier source is cancelled before being replaced, so a scan still in flight
            // stops at its next awaited database call.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();              // 👈 إلغاء لأي فحص سابق

            try
            {
                var dt = await LoadIslandBottomsAsync(
                    asOfDate: dtAsOf.Value.Date,
                    gapPct: (double)nudGapPct.Value,
                    lookback: (int)nudLookback.Value,
                    maxIsland: (int)nudMaxIsland.Value,
                    includeLive: chkIncludeLive.Checked,
                    ct: _cts.Token
                );

                // The grid is bound to the DefaultView rather than the table so that RowFilter
                // changes what the grid shows.
                _bs.DataSource = dt.DefaultView;
                dgvResults.DataSource = null; dgvResults.DataSource = _bs; // Mono ties the columns to the fields only when the grid's source is set
                // Re-applies the current checkbox and search state to the new view, so the filters
                // carry over from one scan to the next.
                ApplyFilters(); // يحسب العدد ويحدّث الحالة
                lblStatus.Text = "اكتمل";
            }
            catch (OperationCanceledException)
            {
                lblStatus.Text = "تم الإلغاء";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "خطأ";
                MessageBox.Show(this, ex.Message, "خطأ أثناء الفحص", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnScan.Enabled = true;
            }
        }

        /// <summary>
        /// The count follows the view's Count, so it reflects the RowFilter; with no data source it
        /// shows zero.
        /// </summary>
        private void UpdateCountLabel()
        {
            if (_bs.DataSource is DataView dv)
                lblCount.Text = $"{dv.Count:N0} نتيجة";
            else if (_bs.DataSource is DataTable tbl)
                lblCount.Text = $"{tbl.DefaultView.Count:N0} نتيجة";
            else
                lblCount.Text = "0 نتيجة";
        }


        /// <summary>
        /// Runs the stored procedure, loads all of its rows into a new table, and then adds the
        /// closing prices before returning.
        /// </summary>
        private async Task<DataTable> LoadIslandBottomsAsync(
            DateTime? asOfDate, double gapPct, int lookback, int maxIsland, bool includeLive, CancellationToken ct)
        {
            var dt = new DataTable();                                   // 👈 النتيجة المؤقتة

            await using var conn = new SqlConnection(                   // 👈 فتح اتصال غير متزامن
                MarketExplorer.Database.ConnectionString);

            await using var cmd = new SqlCommand("[manager-q].dbo.sp_FindIslandBottoms_Live", conn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 120
            };

            // A null date is sent as DBNull; RunScanAsync always passes a value.
            cmd.Parameters.Add(new SqlParameter("@AsOfDate", SqlDbType.Date) { Value = (object?)asOfDate ?? DBNull.Value });
            // AddWithValue infers the SQL types from the CLR values: int here, float for the
            // double gap and @Eps, and bit for the live flag.
            cmd.Parameters.AddWithValue("@LookbackDays", lookback);
            cmd.Parameters.AddWithValue("@GapPct", gapPct);
            cmd.Parameters.AddWithValue("@MaxIslandDays", maxIsland);
            // @Eps is fixed at 0.1 and cannot be set from the form.
            cmd.Parameters.AddWithValue("@Eps", 0.1);
            cmd.Parameters.AddWithValue("@IncludeLive", includeLive);

           
            await conn.OpenAsync(ct).ConfigureAwait(false);

            await using var rdr = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // Load reads every row synchronously and takes its schema from the reader; the token
            // is not checked during this step.
            dt.Load(rdr);
            // The reader and the first connection stay open until the method ends, so the
            // closing-price lookup runs on a second connection at the same time.
            await AddClosePriceColumnAsync(dt, ct).ConfigureAwait(false);

            return dt;
        }


        /// <summary>
        /// Builds a RowFilter by joining the active conditions with AND. Any exception is
        /// swallowed, which leaves the previous filter and count in place.
        /// </summary>
        private void ApplyFilters()
        {
            try
            {
                // نجيب DataView من DataSource (إمّا DataView أو DataTable)
                var dv = _bs.DataSource as DataView ?? (_bs.DataSource as DataTable)?.DefaultView;
                if (dv == null)
                {
                    lblCount.Text = "0 نتيجة";
                    return;
                }

                var parts = new List<string>();

                if (chkTodayOnly != null && chkTodayOnly.Checked)
                    parts.Add("[اكتمل اليوم] = 1");

                if (chkVolConfirmOnly != null && chkVolConfirmOnly.Checked)
                    parts.Add("[تأكيد الحجم ≥1.5×] = 1");

                if (txtSearch != null && !string.IsNullOrWhiteSpace(txtSearch.Text))
                {
                    // Single quotes are doubled for the filter expression, so O'Neil becomes
                    // O''Neil.
                    string s = txtSearch.Text.Trim().Replace("'", "''");
                    // Wildcards on both sides make the search a substring match; the company
                    // number is converted to a string, so 12 matches 120 and 312.
                    parts.Add($"([اسم الشركة] LIKE '%{s}%' OR Convert([رقم الشركة], 'System.String') LIKE '%{s}%')");
                }

                // When no condition is active, the empty string clears the filter and all rows
                // show.
                dv.RowFilter = parts.Count > 0 ? string.Join(" AND ", parts) : string.Empty;
                UpdateCountLabel();
            }
            catch
            {
                // نتجاهل أخطاء الفلترة حتى لا تكسر الواجهة
            }
        }


        private void ExportToCsv()
        {
            var dv = _bs.DataSource as DataView
                     ?? (_bs.DataSource as DataTable)?.DefaultView;   // قد تكون null

            if (dv == null || dv.Count == 0)
            {
                MessageBox.Show(this, "لا توجد بيانات للتصدير.", "تصدير CSV",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // ToTable copies only the rows that pass the filter, in view order, with every column
            // of the underlying table.
            var tbl = dv.ToTable();                       // الصفوف المفلترة

            using var sfd = new SaveFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv",
                FileName = $"IslandBottom_{DateTime.Now:yyyyMMdd_HHmm}.csv"
            };

            if (sfd.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                // Encoding.UTF8 makes StreamWriter write a byte-order mark, and false overwrites
                // any existing file.
                using var sw = new StreamWriter(sfd.FileName, false, System.Text.Encoding.UTF8);

                // العناوين
                for (int i = 0; i < tbl.Columns.Count; i++)
                {
                    if (i > 0) sw.Write(',');
                    // Commas are replaced with spaces instead of quoting the field, so the text
                    // "A, B" is written as "A  B".
                    sw.Write(tbl.Columns[i].ColumnName.Replace(',', ' '));
                }
                sw.WriteLine();

                // السجلات
                foreach (DataRow row in tbl.Rows)
                {
                    for (int i = 0; i < tbl.Columns.Count; i++)
                    {
                        if (i > 0) sw.Write(',');
                        // Each value is written with its default ToString, so DBNull becomes an
                        // empty field and dates use the current culture rather than the grid's
                        // format.
                        string? val = row[i]?.ToString()?.Replace(',', ' ');
                        sw.Write(val);
                    }
                    sw.WriteLine();
                }

                MessageBox.Show(this, "تم حفظ الملف بنجاح.", "تصدير CSV",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "فشل التصدير",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only the designer container is disposed here; the base call disposes the form's
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the icon from the form's resources along with a default size and title;
        /// InitializeUI later replaces the title.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IslandBottom));
            this.SuspendLayout();
            // 
            // IslandBottom
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "IslandBottom";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.Text = "نموذج الجزيرة السفلية";
            this.ResumeLayout(false);

        }
    }
}
