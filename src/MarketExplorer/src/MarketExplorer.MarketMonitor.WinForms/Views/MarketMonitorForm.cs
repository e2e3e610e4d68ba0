/*
 * Shows a full-window, right-to-left grid of per-symbol daily prices and indicators read from SQL
 * Server, refreshed on load, by a button, and by a 10-second timer. The constructor builds the
 * controls in code after the designer step, then starts the timer, so every refresh path lands in
 * RefreshAllAsync. That method queries off the UI thread, normalises NULLs to zero or empty text,
 * and marshals the finished DataTable back to the grid with BeginInvoke. Row colours are applied
 * per cell during formatting, and the bound table can be written to a CSV file.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace MarketExplorerWinForms
{
    public partial class MarketMonitorForm : Form
    {
        /// <summary>
        /// Guard shared by the Shown handler, the refresh button and the timer, so a request that
        /// arrives while a load is running returns at once instead of starting a second query.
        /// </summary>
        private bool _isRefreshing = false;
        private Panel headerPanel;
        private Panel statusPanel;
        private Panel topToolsPanel;
        private Label lblTitle;
        private Label lblStatus;
        private Label lblCapital;
        private Label lblPortfolio;
        private Label lblPnL;
        private Button btnRefresh;
        private Button btnExport;
        private Button btnToggleAuto;
        private DataGridView dgvSnapshot;
        private System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Read once when the form is constructed; every refresh opens a new connection with this
        /// string.
        /// </summary>
        private readonly string _cs = MarketExplorer.Database.ConnectionString;
        /// <summary>
        /// Starts true, matching the initial toggle-button caption; the toggle flips this and the
        /// timer's Enabled flag together.
        /// </summary>
        private bool _autoRefresh = true;
        /// <summary>
        /// Holds the token of the newest load so that closing the form can cancel a query still in
        /// flight.
        /// </summary>
        private CancellationTokenSource? _cts;

        public MarketMonitorForm()
        {
            InitializeComponent();
            // Must run before InitTimer and before the first Shown refresh, because both touch the
            // grid and labels created here.
            BuildUI();
            InitTimer();
            Shown += async (_, __) => await RefreshAllAsync(); // تحميل أولي بعد إنشاء النافذة (التحديث يعود إليها بـ BeginInvoke)
        }

        private void BuildUI()
        {
            // عرض النموذج
            Text = "📊 مراقب السوق - MarketMonitor";
            WindowState = FormWindowState.Maximized;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Font = new Font("Tahoma", 9);
            BackColor = Color.White;

            // Header
            headerPanel = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.FromArgb(30, 40, 60) };
            lblTitle = new Label { Text = "📊 مراقب السوق", Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Tahoma", 12, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            headerPanel.Controls.Add(lblTitle);
            Controls.Add(headerPanel);

            // Tools Bar أعلى الجدول
            topToolsPanel = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.FromArgb(245, 248, 252), Padding = new Padding(8, 6, 8, 6) };
            // Disabled while a load runs and re-enabled from the finally block of RefreshAllAsync.
            btnRefresh = new Button { Text = "⟳ تحديث", Width = 120, Height = 30 };
            btnRefresh.Click += async (_, __) => await RefreshAllAsync();

            btnToggleAuto = new Button { Text = "⏱️ تلقائي: تشغيل", Width = 140, Height = 30 };
            btnToggleAuto.Click += (a, __) =>
            {
                _autoRefresh = !_autoRefresh;
                btnToggleAuto.Text = _autoRefresh ? "⏱️ تلقائي: تشغيل" : "⏱️ تلقائي: إيقاف";
                // Stopping the timer means no ticks arrive at all while auto-refresh is off; the
                // Tick handler also checks the flag.
                _timer.Enabled = _autoRefresh;
            };
            btnExport = new Button { Text = "⬇️ تصدير CSV", Width = 140, Height = 30 };
            btnExport.Click += (a, __) => ExportCsv();

            var right = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true };
            right.Controls.Add(btnExport);
            right.Controls.Add(btnToggleAuto);
            right.Controls.Add(btnRefresh);
            topToolsPanel.Controls.Add(right);

            Controls.Add(topToolsPanel);

            // جدول البيانات
            dgvSnapshot = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                EnableHeadersVisualStyles = false
            };
            // لتحسين الأداء: Double buffering
            EnableDoubleBuffering(dgvSnapshot);

            // تنسيق الأعمدة
            dgvSnapshot.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(235, 239, 247);
            dgvSnapshot.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
            dgvSnapshot.ColumnHeadersDefaultCellStyle.Font = new Font("Tahoma", 9, FontStyle.Bold);
            dgvSnapshot.DefaultCellStyle.Font = new Font("Tahoma", 9);
            dgvSnapshot.DefaultCellStyle.SelectionBackColor = Color.FromArgb(220, 235, 250);
            dgvSnapshot.DefaultCellStyle.SelectionForeColor = Color.Black;

            // تنسيق مشروط
            dgvSnapshot.CellFormatting += DgvSnapshot_CellFormatting;
            Controls.Add(dgvSnapshot);
            // WinForms docks controls from the back of the z-order to the front, so the Fill grid
            // is brought to the front to be laid out last, after the header, tools and status bars
            // have claimed their edges.
            dgvSnapshot.BringToFront(); // الجدول يملأ ما تتركه الأشرطة

            // شريط الحالة
            statusPanel = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Color.FromArgb(245, 248, 252), Padding = new Padding(10, 4, 10, 4) };
            lblStatus = new Label { Text = "الحالة: جاهز", Dock = DockStyle.Left, AutoSize = true };
            var left = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoSize = true };
            lblPnL = new Label { Text = "📈 الربح/الخسارة: —", AutoSize = true, Margin = new Padding(12, 8, 12, 8) };
            lblPortfolio = new Label { Text = "📦 المحفظة: —", AutoSize = true, Margin = new Padding(12, 8, 12, 8) };
            lblCapital = new Label { Text = "💰 النقدية: —", AutoSize = true, Margin = new Padding(12, 8, 12, 8) };
            left.Controls.Add(lblPnL);
            left.Controls.Add(lblPortfolio);
            left.Controls.Add(lblCapital);
            statusPanel.Controls.Add(lblStatus);
            statusPanel.Controls.Add(left);
            Controls.Add(statusPanel);

            // تعريف أعمدة عرض مبسط
            DefineColumns();
        }

        private void DefineColumns()
        {
            dgvSnapshot.Columns.Clear();
            dgvSnapshot.Columns.Add(new DataGridViewTextBoxColumn { Name = "Symbol", DataPropertyName = "Symbol", HeaderText = "الرمز" });
            dgvSnapshot.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", DataPropertyName = "Name", HeaderText = "الاسم" });
            dgvSnapshot.Columns.Add(new DataGridViewTextBoxColumn { Name = "Close", DataPropertyName = "Close", HeaderText = "الإغلاق", DefaultCellStyle = new DataGridViewCellStyle { Format = "N2" } });
            dgvSnapshot.Columns.Add(new DataGridViewTextBoxColumn { Name = "Change", DataPropertyName = "Change", HeaderText = "التغير%", DefaultCellStyle = new DataGridViewCellStyle { Format = "P2" } });
            dgvSnapshot.Columns.Add(new DataGridViewTextBoxColumn { Name = "DailyLiquidity", DataPropertyName = "DailyLiquidity", HeaderText = "سيولة يومية", DefaultCellStyle = new DataGridViewCellStyle { Format = "N0" } });
            dgvSnapshot.Columns.Add(new DataGridViewTextBoxColumn { Name = "RSI", DataPropertyName = "RSI", HeaderText = "RSI", DefaultCellStyle = new DataGridViewCellStyle { Format = "N1" } });
            dgvSnapshot.Columns.Add(new DataGridViewTextBoxColumn { Name = "Williams", DataPropertyName = "Williams", HeaderText = "Williams %R", DefaultCellStyle = new DataGridViewCellStyle { Format = "N0" } });
            dgvSnapshot.Columns.Add(new DataGridViewTextBoxColumn { Name = "Advice", DataPropertyName = "Advice", HeaderText = "النصيحة" });
        }

        private void InitTimer()
        {
            // A Windows Forms timer raises Tick on the UI thread, so the handler may touch
            // controls directly.
            _timer = new System.Windows.Forms.Timer { Interval = 10000 }; // كل 10 ثوان
            _timer.Tick += async (_, __) =>
            {
                // If a previous load is still running, the guard in RefreshAllAsync makes this
                // tick a no-op rather than queuing another query.
                if (_autoRefresh) await RefreshAllAsync();
            };
            _timer.Start();
        }

        private async Task RefreshAllAsync()
        {
            if (_isRefreshing) return;
            _isRefreshing = true;
            // إلغاء طلب سابق إن وجد
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;

            try
            {
                lblStatus.Text = "الحالة: جارِ التحديث...";
                btnRefresh.Enabled = false;

                // 1) جلب البيانات
                var dt = await LoadSnapshotAsync(ct).ConfigureAwait(false);

                // 2) التحديث على واجهة GUI
                if (!IsDisposed)
                {
                    // BeginInvoke throws on a disposed form, hence the IsDisposed checks before
                    // each call here and in the catch and finally blocks.
                    BeginInvoke(new Action(() =>
                    {
                        // Replacing the DataSource rebinds all rows at once; the grid keeps its
                        // declared columns and formats.
                        dgvSnapshot.DataSource = dt;
                        lblStatus.Text = $"الحالة: تم التحديث — {DateTime.Now:HH:mm:ss}";
                        UpdateSummary(dt);
                    }));
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Connection, query and conversion errors all end here and are shown only as the
                // status text; the grid keeps its previous data.
                if (!IsDisposed) BeginInvoke(new Action(() => lblStatus.Text = "خطأ: " + ex.Message));
            }
            finally
            {
                if (!IsDisposed) BeginInvoke(new Action(() => btnRefresh.Enabled = true));
                _isRefreshing = false;
            }
        }

        private async Task<DataTable> LoadSnapshotAsync(CancellationToken ct)
        {
            // Returns a table whose Close, Change, DailyLiquidity, RSI and Williams values are
            // never NULL and whose Advice is never DBNull, so formatting and export need no null
            // checks.
            var dt = new DataTable();
            // الأعمدة الأساسية من DailyPrice
            using (var conn = new SqlConnection(_cs))
            using (var cmd = new SqlCommand(@"
    SELECT
        Symbol,
        Name,
        TRY_CAST([Close] AS decimal(18,4)) AS [Close],
        TRY_CAST(ChangePct AS decimal(18,4)) AS [Change],
        TRY_CAST(DailyLiquidity AS decimal(18,2)) AS DailyLiquidity,
        TRY_CAST(RSI AS decimal(18,2)) AS RSI,
        TRY_CAST(WilliamsR AS decimal(18,2)) AS Williams,
        Advice
    FROM dbo.DailyPriceIndicators
    WHERE [Close] IS NOT NULL
    ORDER BY ChangePct DESC;", conn))
            {
                // Sixty seconds for the query to run, separate from the token, which can stop the
                // wait earlier.
                cmd.CommandTimeout = 60;
                await conn.OpenAsync(ct).ConfigureAwait(false);
                using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                {
                    // Load reads all rows into the table before the reader and connection are
                    // disposed by the enclosing using blocks.
                    dt.Load(reader);

                    // تعبئة أعمدة إن لم توجد
                    EnsureColumn(dt, "RSI", typeof(decimal));
                    EnsureColumn(dt, "Williams", typeof(decimal));
                    EnsureColumn(dt, "Advice", typeof(string));

                    // تنظيف أنواع (لمنع null)
                    foreach (DataRow r in dt.Rows)
                    {
                        // TRY_CAST yields NULL for values that cannot convert, and each such NULL
                        // becomes 0 here; for example a ChangePct of NULL shows as 0.00 % and is
                        // coloured as a gain.
                        r["Close"] = SafeDec(r["Close"], 0m);
                        r["Change"] = SafeDec(r["Change"], 0m);
                        r["DailyLiquidity"] = SafeDec(r["DailyLiquidity"], 0m);
                        r["RSI"] = SafeDec(r["RSI"], 0m);
                        r["Williams"] = SafeDec(r["Williams"], 0m);
                        // Advice is only swapped from DBNull to an empty string; other values are
                        // kept as read.
                        r["Advice"] = r["Advice"] == DBNull.Value ? "" : r["Advice"];
                    }

                    return dt;
                }
            }
        }

        private void EnsureColumn(DataTable dt, string name, Type t)
        {
            if (!dt.Columns.Contains(name)) dt.Columns.Add(name, t);
        }

        /// <summary>
        /// Tries, in order: null or DBNull gives the fallback, a boxed decimal is returned as is,
        /// otherwise the value's text is parsed with the current culture; a double 45.0 becomes
        /// "45" and then 45m, while text that does not parse gives the fallback.
        /// </summary>
        private decimal SafeDec(object v, decimal fallback = 0m)
        {
            if (v == null || v == DBNull.Value) return fallback;
            if (v is decimal d) return d;
            if (decimal.TryParse(v.ToString(), out var d2)) return d2;
            return fallback;
        }

        // تنسيق مشروط سريع (لونيًا)
        private void DgvSnapshot_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            // Negative indexes mean header cells, which have no bound row.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var row = dgvSnapshot.Rows[e.RowIndex];
            var drView = row.DataBoundItem as DataRowView;
            if (drView == null) return;

            var dr = drView.Row;

            // التغير الموجب/السالب
            if (dgvSnapshot.Columns[e.ColumnIndex].Name == "Change")
            {
                var val = SafeDec(dr["Change"], 0m);
                // Sets the whole row's text colour, not just this cell; zero counts as a gain and
                // is shown green.
                row.DefaultCellStyle.ForeColor = val >= 0 ? Color.ForestGreen : Color.Firebrick;
            }

            // RSI تشبع بيع: أخضر خفيف، Williams %R تشبع بيع: أزرق خفيف
            var rsi = SafeDec(dr["RSI"], 0m);
            var will = SafeDec(dr["Williams"], 0m);

            // The lower bound excludes RSI 0, which is what a NULL RSI turns into, so rows without
            // RSI are not tinted.
            if (rsi > 0 && rsi < 30) row.DefaultCellStyle.BackColor = Color.FromArgb(240, 255, 240);
            // Runs after the RSI check, so a row with RSI 25 and Williams -85 ends up blue; a
            // missing Williams becomes 0 and is never tinted.
            if (will <= -80) row.DefaultCellStyle.BackColor = Color.FromArgb(232, 248, 255);
        }

        private void UpdateSummary(DataTable dt)
        {
            // Fixed figures; the rows in dt are not used to compute them.
            decimal capital = 100_000m;
            decimal portfolio = 0m;
            decimal pnl = 0m;

            lblCapital.Text = $"💰 النقدية: {capital:N2}";
            lblPortfolio.Text = $"📦 المحفظة: {portfolio:N2}";
            lblPnL.Text = $"📈 الربح/الخسارة: {pnl:N2}";
        }

        private void ExportCsv()
        {
            // Exports the bound DataTable rather than the grid, so the header row uses column
            // names such as Symbol and Close, and decimals are written unformatted.
            if (dgvSnapshot.DataSource is not DataTable dt || dt.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات لتصديرها.", "تصدير", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var save = new SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv",
                FileName = $"MarketMonitor_{DateTime.Now:yyyyMMdd_HHmm}.csv"
            };
            if (save.ShowDialog() != DialogResult.OK) return;

            try
            {
                // Overwrites any existing file at the chosen path, with UTF-8 encoding so the
                // Arabic text in names and advice stays readable.
                using var sw = new StreamWriter(save.FileName, false, System.Text.Encoding.UTF8);
                // رؤوس
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    if (c > 0) sw.Write(',');
                    sw.Write(dt.Columns[c].ColumnName);
                }
                sw.WriteLine();

                // صفوف
                foreach (DataRow r in dt.Rows)
                {
                    for (int c = 0; c < dt.Columns.Count; c++)
                    {
                        if (c > 0) sw.Write(',');
                        // Fields are not quoted, so each comma inside a value is swapped for the
                        // Arabic comma to keep the column count fixed; a name "A, B" is written as
                        // "A، B".
                        var cell = r[c]?.ToString()?.Replace(',', '،') ?? "";
                        sw.Write(cell);
                    }
                    sw.WriteLine();
                }

                MessageBox.Show("تم تصدير الملف بنجاح.", "تصدير", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("فشل التصدير: " + ex.Message, "تصدير", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void EnableDoubleBuffering(DataGridView dgv)
        {
            // DoubleBuffered is a protected property, so it is set through reflection; if the
            // lookup finds nothing, the null-conditional call skips it.
            typeof(DataGridView).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.SetValue(dgv, true, null);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stopping the timer first prevents a new tick from starting a load while the form
            // closes.
            _timer?.Stop();
            // A pending OpenAsync or ExecuteReaderAsync then ends with OperationCanceledException,
            // which RefreshAllAsync swallows.
            _cts?.Cancel();
            base.OnFormClosing(e);
        }
    }
}
