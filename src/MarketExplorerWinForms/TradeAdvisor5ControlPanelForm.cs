/*
 * Builds a right-to-left WinForms control panel that scans stored price and indicator data in SQL
 * Server, shows the latest matches in a grid, and records buy or sell rows for the selected
 * symbol. BuildUI creates all controls in code. A Scan click replaces the shared _cts, reads the
 * look-back from the bottom bar and calls LoadScanResultsAsync. That method first tries the stored
 * procedure dbo.sp_ScanBreakouts with factors from GuessScanParameters; if that throws for any
 * reason, it runs an inline query filtered by BuildScanWhere. _selectedPreset is set by the preset
 * buttons and read by both scan paths, and _cts is shared by Scan, Cancel and form closing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace MarketExplorerWinForms
{
    /// <summary>
    /// The form's whole layout is built in code by BuildUI. InitializeComponent only supplies the
    /// icon, name and starting size.
    /// </summary>
    public class TradeAdvisor5ControlPanelForm : Form
    {
        // ===== CancellationToken =====
        private CancellationTokenSource? _cts;

        // ===== UI roots =====
        private Panel leftNav = null!;
        /// <summary>
        /// These panels are kept as fields so later code can reach them: GetDaysBack searches
        /// bottomBar, and preset clicks walk the first child of presetsPanel.
        /// </summary>
        private Panel mainPanel = null!;
        private Panel headerBar = null!;
        private Panel topFilters = null!;
        private Panel presetsPanel = null!;
        private Panel resultsPanel = null!;
        private Panel bottomBar = null!;

        // ===== Controls =====
        private ComboBox cmbPath1 = null!, cmbPath2 = null!;
        /// <summary>
        /// Their Text is compared with literals in BuildScanWhere, GuessScanParameters and OnProps,
        /// so item strings must stay in step with those comparisons.
        /// </summary>
        private ComboBox cmbFilter1 = null!, cmbFilter2 = null!, cmbFilter3 = null!, cmbFilter4 = null!;
        private DataGridView dgvResults = null!;
        /// <summary>
        /// All button fields are assigned in BuildUI. btnScan is disabled while a scan runs and
        /// re-enabled in OnScan's finally block.
        /// </summary>
        private Button btnScan = null!, btnCancel = null!, btnPrint = null!, btnBuy = null!, btnSell = null!;
        private Button btnProps = null!, btnRecap = null!, btnScreen = null!, btnHelp = null!, btnExit = null!;

        // ===== DB =====
        private readonly string _cs = MarketExplorer.Database.ConnectionString;

        // ===== Data =====
        private string _selectedPreset = "";

        /// <summary>
        /// Disposed in Dispose only when it is non-null.
        /// </summary>
        private System.ComponentModel.IContainer? components = null;

        public TradeAdvisor5ControlPanelForm()
        {
            // InitializeComponent must run first, because BuildUI then overwrites the Text and
            // RightToLeft values it sets.
            InitializeComponent();
            BuildUI();
        }

        // ===================== Helpers =====================
        private void UI(Action a)
        {
            // Once the form is disposed, late callbacks are dropped instead of touching dead
            // controls.
            if (IsDisposed) return;
            // On another thread the action is queued with BeginInvoke, so the caller does not
            // block. Any exception from posting, such as when no window handle exists, is
            // swallowed.
            if (InvokeRequired)
            {
                try { BeginInvoke(a); } catch { }
            }
            else a();
        }

        /// <summary>
        /// Binding goes through UI so the grid is only updated on the thread that owns it.
        /// </summary>
        private void BindResults(DataTable dt)
        {
            UI(() =>
            {
                // Suspending layout batches the grid's relayout while its data source is swapped.
                dgvResults.SuspendLayout();
                // Setting null first detaches the previous table before the new one is attached.
                // Because AutoGenerateColumns is off, only the five predefined columns show data,
                // matched by DataPropertyName.
                dgvResults.DataSource = null;
                dgvResults.DataSource = dt;
                dgvResults.ResumeLayout();
            });
        }

        // ===================== UI =====================
        private void BuildUI()
        {
            // OnScan later replaces this title with one that includes the day count used.
            Text = "التحليل المتقدم";
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            RightToLeft = RightToLeft.Yes;            // واجهة عربية
            // RightToLeftLayout mirrors the form's layout as well as its text direction.
            RightToLeftLayout = true;
            Font = new Font("Tahoma", 9.0f);
            BackColor = Color.Gainsboro;

            // ===== Left Icon Bar =====
            leftNav = new Panel { Dock = DockStyle.Left, Width = 72 };
            // Fills the whole client area with a vertical blue gradient on every repaint.
            leftNav.Paint += (s, e) =>
            {
                using var lg = new LinearGradientBrush(leftNav.ClientRectangle,
                    Color.FromArgb(70, 160, 220), Color.FromArgb(10, 110, 190), LinearGradientMode.Vertical);
                e.Graphics.FillRectangle(lg, leftNav.ClientRectangle);
            };
            Controls.Add(leftNav);
            leftNav.Controls.Add(MakeNavButton("🏠 Home"));
            leftNav.Controls.Add(MakeNavButton("📈 Pivot E"));
            leftNav.Controls.Add(MakeNavButton("📊 Bollinger B"));
            leftNav.Controls.Add(MakeNavButton("📐 Gfx Pivots"));
            leftNav.Controls.Add(MakeNavButton("📏 Resistance"));
            leftNav.Controls.Add(MakeNavButton("🧰 Support"));
            // Nav buttons are placed by hand rather than docked, so they are restacked whenever
            // the panel is resized.
            RearrangeLeftButtons();
            leftNav.Resize += (_, __) => RearrangeLeftButtons();

            // ===== Main container =====
            mainPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
            Controls.Add(mainPanel);

            // Right area card
            var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            mainPanel.Controls.Add(card);

            // Window header
            headerBar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.FromArgb(32, 48, 72) };
            card.Controls.Add(headerBar);
            var caption = new Label
            {
                Text = "TradeAdvisor 5     —    Control Panel",
                ForeColor = Color.White,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Tahoma", 10.5f, FontStyle.Bold)
            };
            headerBar.Controls.Add(caption);

            btnHelp = new Button
            {
                Text = "Help",
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(32, 48, 72),
                AutoSize = true,
                Padding = new Padding(8, 6, 8, 6),
                Dock = DockStyle.Right
            };
            btnHelp.FlatAppearance.BorderSize = 0;
            headerBar.Controls.Add(btnHelp);

            // Filters panel
            topFilters = new Panel
            {
                Dock = DockStyle.Top,
                Height = 110,
                Padding = new Padding(10, 8, 10, 8)
            };
            card.Controls.Add(topFilters);

            var filtersGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 8,
                RowCount = 2
            };
            // Eight columns of 12.5% each add up to the full width.
            for (int i = 0; i < 8; i++) filtersGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12.5f));
            filtersGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            filtersGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            // Combos
            cmbPath1 = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbPath2 = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbFilter1 = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbFilter2 = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbFilter3 = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbFilter4 = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };

            cmbPath1.Items.AddRange(new object[] { "v:\\daily\\saudi\\master", "v:\\weekly\\saudi\\master" });
            cmbPath2.Items.AddRange(new object[] { "v:\\daily\\saudi\\master", "v:\\weekly\\saudi\\master" });
            // Both path combos start on their first item.
            cmbPath1.SelectedIndex = 0; cmbPath2.SelectedIndex = 0;

            cmbFilter1.Items.AddRange(new object[] { "No Filter", "Long", "Short" });
            cmbFilter2.Items.AddRange(new object[] { "No Filter", "Oscillators", "Trend" });
            cmbFilter3.Items.AddRange(new object[] { "No Filter", "High Volume", "Breakouts" });
            cmbFilter4.Items.AddRange(new object[] { "No Filter", "Large Cap", "Mid Cap", "Small Cap" });
            // The chained assignment puts all four filter combos on index 0, "No Filter".
            // BuildScanWhere and GuessScanParameters add nothing for that choice.
            cmbFilter4.SelectedIndex = cmbFilter3.SelectedIndex = cmbFilter2.SelectedIndex = cmbFilter1.SelectedIndex = 0;

            // Row 1
            filtersGrid.Controls.Add(LabelTop("Look in folder:"), 0, 0);
            filtersGrid.Controls.Add(cmbPath1, 1, 0);
            // In row 0 each path combo spans two columns (1–2 and 4–5), so columns 6–7 of this row
            // stay empty.
            filtersGrid.SetColumnSpan(cmbPath1, 2);
            filtersGrid.Controls.Add(LabelTop("Data Source:"), 3, 0);
            filtersGrid.Controls.Add(cmbPath2, 4, 0);
            filtersGrid.SetColumnSpan(cmbPath2, 2);

            // Row 2
            filtersGrid.Controls.Add(LabelTop("Filter 1:"), 0, 1);
            filtersGrid.Controls.Add(cmbFilter1, 1, 1);
            filtersGrid.Controls.Add(LabelTop("Filter 2:"), 2, 1);
            filtersGrid.Controls.Add(cmbFilter2, 3, 1);
            filtersGrid.Controls.Add(LabelTop("Filter 3:"), 4, 1);
            filtersGrid.Controls.Add(cmbFilter3, 5, 1);
            filtersGrid.Controls.Add(LabelTop("Market Cap:"), 6, 1);
            filtersGrid.Controls.Add(cmbFilter4, 7, 1);

            topFilters.Controls.Add(filtersGrid);

            // Presets (L1..L6, U1..U12)
            presetsPanel = new Panel { Dock = DockStyle.Top, Height = 84, Padding = new Padding(10, 0, 10, 6) };
            // This panel holds the L and U preset buttons. Which one is selected drives the EMA20
            // condition and the procedure's factor parameters.
            card.Controls.Add(presetsPanel);
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 12, RowCount = 2 };
            for (int i = 0; i < 12; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 8.333333f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // Twelve columns of about 8.33% each. L1..L6 fill the first six cells of row 0, and
            // U1..U12 fill all twelve cells of row 1.
            for (int i = 1; i <= 6; i++) grid.Controls.Add(MakePresetButton($"L{i}"), i - 1, 0);
            for (int i = 1; i <= 12; i++) grid.Controls.Add(MakePresetButton($"U{i}"), i - 1, 1);
            presetsPanel.Controls.Add(grid);

            // Results
            resultsPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 0, 10, 10) };
            card.Controls.Add(resultsPanel);
            resultsPanel.BringToFront(); // النتائج تملأ ما تتركه الأشرطة

            // With AutoGenerateColumns off, extra columns returned by the stored procedure stay in
            // the DataTable but are not displayed.
            dgvResults = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                EnableHeadersVisualStyles = false,
                AutoGenerateColumns = false
            };
            dgvResults.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(235, 239, 247);
            dgvResults.ColumnHeadersDefaultCellStyle.Font = new Font("Tahoma", 9.0f, FontStyle.Bold);

            var colDesc = new DataGridViewTextBoxColumn { Name = "Description", HeaderText = "الوصف", DataPropertyName = "Description", FillWeight = 220 };
            var colSymbol = new DataGridViewTextBoxColumn { Name = "Symbol", HeaderText = "الرمز", DataPropertyName = "Symbol", FillWeight = 90 };
            // The yyyy-MM-dd and N2 formats take effect only when the bound value is a DateTime or
            // a number. String values are shown as they are.
            var colDate = new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "التاريخ", DataPropertyName = "Date", FillWeight = 110, DefaultCellStyle = { Format = "yyyy-MM-dd" } };
            var colSignal = new DataGridViewTextBoxColumn { Name = "Signal", HeaderText = "الإشارة", DataPropertyName = "Signal", FillWeight = 90 };
            var colScore = new DataGridViewTextBoxColumn { Name = "Score", HeaderText = "النتيجة", DataPropertyName = "Score", FillWeight = 90, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "N2" } };
            // These DataPropertyName values match the five names that EnsureColumn guarantees in
            // LoadScanResultsAsync, so every column always finds its source.
            dgvResults.Columns.AddRange(new DataGridViewColumn[] { colDesc, colSymbol, colDate, colSignal, colScore });

            // دبل-كليك للفتح في شاشة التحليل البصري (اختياري)
            dgvResults.CellDoubleClick += (_, __) => OpenScreenForSelected();

            resultsPanel.Controls.Add(dgvResults);
            // DoubleBuffered is not public on DataGridView, so EnableDoubleBuffering sets it
            // through reflection to cut flicker when rebinding or scrolling.
            EnableDoubleBuffering(dgvResults);

            // ---------------- Bottom Bar ----------------
            bottomBar = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(10, 6, 10, 6) };
            card.Controls.Add(bottomBar);

            var bottomLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1
            };
            // The bottom bar is split 50/25/25: action buttons, then the look-back range, then
            // Scan, Cancel and Print.
            bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            bottomBar.Controls.Add(bottomLayout);

            // يسار: أزرار العمليات
            var leftActions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true };
            // MakeAction wires each button to its handler. Exit simply closes the form, which goes
            // through OnFormClosing and cancels any running scan.
            btnBuy = MakeAction("🛒 Buy", OnBuy);
            btnSell = MakeAction("📤 Sell", OnSell);
            btnProps = MakeAction("⚙️ Properties", OnProps);
            btnRecap = MakeAction("🧾 Recap", OnRecap);
            btnScreen = MakeAction("🖼️ Screen", OnScreen);
            btnHelp = MakeAction("❓ Help", OnHelp);
            btnExit = MakeAction("🚪 Exit", (_, __) => Close());
            leftActions.Controls.AddRange(new Control[] { btnBuy, btnSell, btnProps, btnRecap, btnScreen, btnHelp, btnExit });
            bottomLayout.Controls.Add(leftActions, 0, 0);

            // وسط: Lookback (nudDays + All Days)
            var rangePanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
            var lbl1 = new Label { Text = "Using", AutoSize = true, Margin = new Padding(6, 8, 4, 0) };
            // nudDays and chkAll are locals, so GetDaysBack finds them later by Name inside
            // bottomBar. If either name changes, that lookup fails: GetDaysBack then returns 250,
            // or ignores All Days.
            var nudDays = new NumericUpDown
            {
                Name = "nudDays",
                Minimum = 30,
                Maximum = 2000,
                Value = 250,              // الافتراضي: 250 يوم
                Width = 70,
                Margin = new Padding(0, 4, 4, 0)
            };
            var lbl2 = new Label { Text = "days", AutoSize = true, Margin = new Padding(0, 8, 12, 0) };
            var chkAll = new CheckBox
            {
                Name = "chkAllDays",
                Text = "All Days",
                AutoSize = true,
                Margin = new Padding(0, 6, 18, 0)
            };
            // All Days only disables the spinner. GetDaysBack checks the box first, so a checked
            // box wins over any spinner value.
            chkAll.CheckedChanged += (_, __) => nudDays.Enabled = !chkAll.Checked;

            rangePanel.Controls.AddRange(new Control[] { lbl1, nudDays, lbl2, chkAll });
            bottomLayout.Controls.Add(rangePanel, 1, 0);

            // يمين: زر Scan (و Cancel بجانبه)
            var rightButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoSize = true };
            btnScan = MakePrimary("Scan", OnScan);
            // This colour, set after MakePrimary returns, replaces the green that MakePrimary
            // assigns.
            btnScan.BackColor = Color.FromArgb(65, 105, 225);
            btnCancel = MakeGhost("Cancel", OnCancel);
            btnPrint = MakeGhost("Print", OnPrint);
            rightButtons.Controls.AddRange(new Control[] { btnScan, btnCancel, btnPrint });
            bottomLayout.Controls.Add(rightButtons, 2, 0);
            // --- تحسين رؤية/استعراض القوائم (كومبو بوكس) ---
            foreach (var cmb in new[] { cmbPath1, cmbPath2, cmbFilter1, cmbFilter2, cmbFilter3, cmbFilter4 })
            {
                // Runs after every combo exists. DropDownHeight only takes effect once
                // IntegralHeight is off, as it is set just below.
                cmb.Margin = new Padding(2);
                cmb.DropDownHeight = 220;     // طول قائمة الخيارات
                cmb.IntegralHeight = false;   // يمنع قصّ العناصر
            }

        }

        // ===================== Events =====================
        private async void OnScan(object sender, EventArgs e)
        {
            // Clicks arrive on the UI thread, so UI runs this action immediately rather than
            // queueing it.
            UI(() =>
            {
                btnScan.Enabled = false;      // سماح فقط عند نتيجة (سنعيده بعد الانتهاء)
                Cursor = Cursors.WaitCursor;
            });

            // Cancelling the old source stops a scan that is still pending. The new token is the
            // one that Cancel and form closing will cancel from now on.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            try
            {
                // Read before the await so the title shows the setting in force when the scan
                // started. -1 means All Days.
                int days = GetDaysBack();
                var dt = await LoadScanResultsAsync(ct);
                BindResults(dt);
                // For example, 250 gives "Using 250 days", while All Days (-1) gives "Using All
                // days".
                UI(() => Text = "التحليل المتقدم — Using " + (days > 0 ? days.ToString() : "All") + " days");  // عنوان النافذة
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any failure other than cancellation, including one from the fallback query, is
                // shown in an error box.
                UI(() => MessageBox.Show("خطأ في Scan:\n" + ex.Message, "Scan", MessageBoxButtons.OK, MessageBoxIcon.Error));
            }
            finally
            {
                // Restores the cursor and the Scan button whether the scan succeeded, failed or
                // was cancelled.
                UI(() => { Cursor = Cursors.Default; btnScan.Enabled = true; });
            }
        }

        private void OnCancel(object sender, EventArgs e)
        {
            // Only the awaits that take the token react: opening the connection and executing the
            // reader.
            _cts?.Cancel();
        }

        private void OnPrint(object sender, EventArgs e) => MessageBox.Show("اطبع القائمة/التقرير حسب تنسيقك.", "Print");

        /// <summary>
        /// Errors are caught inside this handler because an exception escaping an async void method
        /// is rethrown on the UI thread's synchronization context.
        /// </summary>
        private async void OnBuy(object sender, EventArgs e)
        {
            var symbol = GetSelectedSymbol();
            if (string.IsNullOrWhiteSpace(symbol)) { MessageBox.Show("اختر سطرًا أولًا.", "Buy"); return; }
            try
            {
                // Every order from this panel uses a fixed quantity of 100. The price comes from
                // GetLastCloseAsync.
                await PlaceOrderAsync(symbol, "BUY", 100);
                MessageBox.Show($"تم تسجيل أمر شراء {symbol}.", "Buy");
            }
            catch (Exception ex) { MessageBox.Show("فشل تنفيذ الشراء:\n" + ex.Message, "Buy", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private async void OnSell(object sender, EventArgs e)
        {
            var symbol = GetSelectedSymbol();
            if (string.IsNullOrWhiteSpace(symbol)) { MessageBox.Show("اختر سطرًا أولًا.", "Sell"); return; }
            try
            {
                await PlaceOrderAsync(symbol, "SELL", 100);
                MessageBox.Show($"تم تسجيل أمر بيع {symbol}.", "Sell");
            }
            catch (Exception ex) { MessageBox.Show("فشل تنفيذ البيع:\n" + ex.Message, "Sell", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Shows the current filter texts and preset without running anything.
        /// </summary>
        private void OnProps(object sender, EventArgs e) => MessageBox.Show($"الفلاتر: {cmbFilter1.Text}, {cmbFilter2.Text}, {cmbFilter3.Text}, {cmbFilter4.Text}\nPreset: {_selectedPreset}", "Properties");
        private void OnRecap(object sender, EventArgs e) => MessageBox.Show("ملخص المسح/السوق (يمكن توليده من النتائج).", "Recap");
        private void OnScreen(object sender, EventArgs e) => OpenScreenForSelected();
        private void OnHelp(object sender, EventArgs e) => MessageBox.Show("زر المساعدة…", "Help");

        // ===================== Data =====================
        private async Task<DataTable> LoadScanResultsAsync(CancellationToken ct)
        {
            // One connection serves both the stored-procedure attempt and the fallback query, and
            // it is disposed when the method returns.
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync(ct);

            // ===== 1) استدعاء SP نفسه من الويندوز =====
            try
            {
                // The timeout of 120 seconds matches the fallback query's timeout.
                using var cmd = new SqlCommand("dbo.sp_ScanBreakouts", conn)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = 120
                };

                // A factor parameter is added only when it is non-null. With no preset and Filter
                // 3 on No Filter, neither @VolSurgeFactor nor @PrevHighFactor is sent.
                var (vol, prevHigh) = GuessScanParameters();
                if (vol.HasValue) cmd.Parameters.Add(new SqlParameter("@VolSurgeFactor", SqlDbType.Decimal) { Precision = 10, Scale = 4, Value = vol.Value });
                if (prevHigh.HasValue) cmd.Parameters.Add(new SqlParameter("@PrevHighFactor", SqlDbType.Decimal) { Precision = 10, Scale = 4, Value = prevHigh.Value });

                // ربط Days Back إذا كنت ترسل @DaysBack إلى الـSP
                int daysBack = GetDaysBack();
                // For All Days (-1), @DaysBack is left out entirely.
                if (daysBack > 0)
                    cmd.Parameters.Add(new SqlParameter("@DaysBack", SqlDbType.Int) { Value = daysBack });

                var dt = new DataTable();
                using (var rd = await cmd.ExecuteReaderAsync(ct))
                {
                    // dt.Load takes its schema from the reader. EnsureColumn then adds any of the
                    // five grid columns the result lacks, as empty columns of the given type.
                    dt.Load(rd);
                    EnsureColumn(dt, "Description", typeof(string));
                    EnsureColumn(dt, "Symbol", typeof(string));
                    EnsureColumn(dt, "Date", typeof(DateTime));
                    EnsureColumn(dt, "Signal", typeof(string));
                    EnsureColumn(dt, "Score", typeof(decimal));
                }
                return dt;
            }
            catch
            {
                // ===== 2) Fallback: استعلام مباشر إذا فشل الـSP =====
                var (whereSql, parameters) = BuildScanWhere();
                // Reached for any exception from the procedure path. The day count is read again
                // here because this branch builds its own date filter.
                int daysBack = GetDaysBack();
                // This value is null when daysBack is 0 or less; otherwise it is today's UTC date
                // minus daysBack days.
                var minDateUtc = GetMinDateUtc(daysBack);
                // Only the placeholder text is spliced into the SQL; the date itself goes in as
                // @MinDate. With All Days the BASE CTE has no date bound.
                string dateWhere = daysBack > 0 ? "AND [Date] >= @MinDate" : "";

                // BASE turns values that cannot be converted into NULL via TRY_CAST, and LATEST
                // numbers each symbol's rows newest first. The outer query keeps the newest row
                // (rn = 1) that passes whereSql and joins the row before it. Score is the
                // percentage change in close: 105 against 100 gives 5.00, and it is NULL when the
                // previous close is 0 or missing. A close at or above R1, or a NULL R1 (COALESCE
                // yields Close itself), gives "Breakout ↑" and "Buy"; otherwise "Wave to Long" and
                // "Watch". At most 1000 rows are returned, highest Score first.
                using var cmd = new SqlCommand($@"
WITH BASE AS (
  SELECT Symbol,
         CAST([Date] AS date) AS [Date],
         TRY_CAST([Close] AS decimal(18,4)) AS [Close],
         TRY_CAST([RSI] AS decimal(18,2)) AS [RSI],
         TRY_CAST([WilliamsR] AS decimal(18,2)) AS [WilliamsR],
         TRY_CAST([MACD] AS decimal(18,4)) AS [MACD],
         TRY_CAST([Volume] AS bigint) AS [Volume],
         TRY_CAST([Avg20Vol] AS bigint) AS [Avg20Vol],
         TRY_CAST([EMA20] AS decimal(18,4)) AS [EMA20],
         TRY_CAST([R1] AS decimal(18,4)) AS [R1],
         TRY_CAST([MarketCap] AS decimal(18,2)) AS [MarketCap]
  FROM dbo.DailyPriceHistoryIndicators
  WHERE 1=1 {dateWhere}
),
LATEST AS (
  SELECT *,
         ROW_NUMBER() OVER (PARTITION BY Symbol ORDER BY [Date] DESC) AS rn
  FROM BASE
)
SELECT TOP (1000)
    CASE WHEN L.[Close] >= COALESCE(L.[R1], L.[Close]) THEN N'Breakout ↑' ELSE N'Wave to Long' END AS [Description],
    L.Symbol,
    L.[Date],
    CASE WHEN L.[Close] >= COALESCE(L.[R1], L.[Close]) THEN N'Buy' ELSE N'Watch' END AS [Signal],
    TRY_CAST(100 * (L.[Close] / NULLIF(prev.[Close],0) - 1.0) AS decimal(18,2)) AS [Score]
FROM (SELECT * FROM LATEST WHERE rn = 1 AND ({whereSql})) L
LEFT JOIN LATEST prev ON prev.Symbol = L.Symbol AND prev.rn = L.rn + 1
ORDER BY [Score] DESC, L.Symbol;", conn);

                // minDateUtc is non-null exactly when daysBack > 0, so the null-forgiving access
                // only runs in that case. SqlDbType.Date sends no time part.
                if (daysBack > 0) cmd.Parameters.Add(new SqlParameter("@MinDate", SqlDbType.Date) { Value = minDateUtc!.Value.Date });
                // Every condition from BuildScanWhere uses literal values, so the list it returns
                // is empty and this loop adds nothing.
                foreach (var p in parameters) cmd.Parameters.Add(p);

                cmd.CommandTimeout = 120;

                var dt = new DataTable();
                // After this await the rest of this method may run off the UI thread. OnScan's own
                // await still resumes on the context it captured.
                using (var rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
                {
                    dt.Load(rd);
                    EnsureColumn(dt, "Description", typeof(string));
                    EnsureColumn(dt, "Symbol", typeof(string));
                    EnsureColumn(dt, "Date", typeof(DateTime));
                    EnsureColumn(dt, "Signal", typeof(string));
                    EnsureColumn(dt, "Score", typeof(decimal));
                }
                return dt;
            }
        }

        /// <summary>
        /// A preset starts with one letter, so at most one preset block applies. Filter 3 then
        /// raises a factor to a floor: preset L gives vol 1.10, and High Volume lifts it to
        /// max(1.10, 1.30) = 1.30, while U keeps 1.50. With no preset, the null becomes 1.0 first,
        /// so High Volume gives 1.30. Breakouts lifts prevHigh to 1.02 from either 1.01 or 0.98.
        /// </summary>
        private (decimal? vol, decimal? prevHigh) GuessScanParameters()
        {
            decimal? vol = null, prevHigh = null;

            if (_selectedPreset.StartsWith("U"))
            {
                vol = 1.50m;
                prevHigh = 1.01m;
            }
            if (_selectedPreset.StartsWith("L"))
            {
                vol = 1.10m;
                prevHigh = 0.98m;
            }

            if (cmbFilter3.Text.Contains("High Volume", StringComparison.OrdinalIgnoreCase))
                vol = Math.Max(vol ?? 1.0m, 1.30m);
            if (cmbFilter3.Text.Contains("Breakouts", StringComparison.OrdinalIgnoreCase))
                prevHigh = Math.Max(prevHigh ?? 1.0m, 1.02m);

            return (vol, prevHigh);
        }

        /// <summary>
        /// The last close is fetched on its own connection before this connection opens. A symbol
        /// with no non-null close is logged with a NULL price.
        /// </summary>
        private async Task PlaceOrderAsync(string symbol, string side, int qty)
        {
            using var conn = new SqlConnection(_cs);
            using var cmd = new SqlCommand(@"
INSERT INTO dbo.TradeLog(Symbol, Side, Qty, Price)
VALUES (@s, @side, @q, @p);", conn);

            cmd.Parameters.AddWithValue("@s", symbol);
            cmd.Parameters.AddWithValue("@side", side);
            cmd.Parameters.AddWithValue("@q", qty);
            var price = await GetLastCloseAsync(symbol);
            // AddWithValue needs DBNull.Value rather than null to send a SQL NULL.
            cmd.Parameters.AddWithValue("@p", (object?)price ?? DBNull.Value);

            await conn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }

        private async Task<decimal?> GetLastCloseAsync(string symbol)
        {
            using var conn = new SqlConnection(_cs);
            using var cmd = new SqlCommand(@"
SELECT TOP 1 TRY_CAST([Close] AS decimal(18,4))
FROM dbo.DailyPriceHistoryIndicators
WHERE Symbol = @s AND [Close] IS NOT NULL
ORDER BY [Date] DESC;", conn);
            cmd.Parameters.AddWithValue("@s", symbol);
            await conn.OpenAsync();
            var v = await cmd.ExecuteScalarAsync();
            // ExecuteScalarAsync gives null when no row matches, and DBNull when the selected
            // value is NULL. Otherwise the TRY_CAST yields a decimal, which the unboxing cast
            // expects.
            if (v == null || v == DBNull.Value) return null;
            return (decimal)v;
        }

        // ===================== UI small helpers =====================
        private void RearrangeLeftButtons()
        {
            // Stacks buttons upward from 10 px above the bottom edge, with an 8 px gap. With
            // height 600 and 40 px buttons, y goes 590 → 542 for Home at index 0, then 494 for the
            // next. The first button added therefore sits lowest.
            int y = leftNav.Height - 10;
            for (int i = 0; i < leftNav.Controls.Count; i++)
            {
                var c = leftNav.Controls[i];
                y -= (c.Height + 8);
                c.Location = new Point(6, y);
            }
        }

        /// <summary>
        /// Left-anchored, with 6 px of top padding so the label lines up with the combo in the same
        /// cell.
        /// </summary>
        private Control LabelTop(string text) => new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(0, 6, 0, 0) };

        private Button MakeNavButton(string text)
        {
            // Fixed at 60×40 pixels. Position comes from RearrangeLeftButtons rather than docking.
            var b = new Button
            {
                Text = text,
                Width = 60,
                Height = 40,
                FlatStyle = FlatStyle.Popup,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter
            };
            return b;
        }

        private Button MakePresetButton(string text)
        {
            var b = new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Standard,
                Margin = new Padding(3),
                BackColor = Color.White
            };
            // Stores the button text, for example "U3". GuessScanParameters and BuildScanWhere
            // look only at its first letter.
            b.Click += (_, __) =>
            {
                _selectedPreset = text;
                UI(() =>
                {
                    // presetsPanel.Controls[0] is the preset TableLayoutPanel added in BuildUI.
                    // Every preset button is reset to white before the clicked one turns khaki, so
                    // only one shows as selected.
                    foreach (Control c in presetsPanel.Controls[0].Controls)
                        if (c is Button cb) cb.BackColor = Color.White;
                    b.BackColor = Color.Khaki;
                });
            };
            return b;
        }

        private Button MakeAction(string text, EventHandler onClick)
        {
            var b = new Button
            {
                Text = text,
                Height = 34,
                AutoSize = true,
                FlatStyle = FlatStyle.Standard,
                Margin = new Padding(6)
            };
            b.Click += onClick;
            return b;
        }

        private Button MakePrimary(string text, EventHandler onClick)
        {
            var b = new Button
            {
                Text = text,
                Height = 36,
                Width = 110,
                Margin = new Padding(6),
                BackColor = Color.MediumSeaGreen,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // The flat border is removed so the fill colour alone outlines the primary button;
            // MakeGhost keeps its default flat border.
            b.FlatAppearance.BorderSize = 0;
            b.Click += onClick;
            return b;
        }

        private Button MakeGhost(string text, EventHandler onClick)
        {
            var b = new Button
            {
                Text = text,
                Height = 36,
                Width = 110,
                Margin = new Padding(6),
                BackColor = Color.WhiteSmoke,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            b.Click += onClick;
            return b;
        }

        private void EnableDoubleBuffering(DataGridView dgv)
        {
            // The null-conditional skips SetValue if the property lookup finds nothing.
            typeof(DataGridView)
                .GetProperty("DoubleBuffered",
                              System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                .SetValue(dgv, true, null);
        }

        private string GetSelectedSymbol()
        {
            // CurrentRow is null when the grid has no rows, and DataBoundItem is a DataRowView
            // when bound to a DataTable. The method returns an empty string rather than null, so
            // callers only need IsNullOrWhiteSpace.
            var row = dgvResults.CurrentRow?.DataBoundItem as DataRowView;
            if (row != null) return row.Row["Symbol"]?.ToString() ?? "";
            return "";
        }

        private void OpenScreenForSelected()
        {
            var symbol = GetSelectedSymbol();
            if (string.IsNullOrWhiteSpace(symbol))
            {
                MessageBox.Show("اختر سطرًا أولًا.", "Screen"); return;
            }
            try
            {
                // Each call opens a new non-modal window. An exception from constructing or
                // showing it becomes a message instead.
                var f = new StockVisualAnalysisForm(symbol);
                f.Show();
            }
            catch
            {
                MessageBox.Show("تأكد من توفر StockVisualAnalysisForm(string symbol).", "Screen");
            }
        }

        private void EnsureColumn(DataTable dt, string name, Type t)
        {
            // A missing column is added empty for every row. An existing column of a different
            // type is left unchanged.
            if (!dt.Columns.Contains(name)) dt.Columns.Add(name, t);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels any pending scan before the form closes, so its awaits stop observing a
            // closing form.
            _cts?.Cancel();
            base.OnFormClosing(e);
        }
        /// <summary>
        /// Each non-default combo choice adds one condition with literal thresholds, and all are
        /// joined with AND. The conditions run against the LATEST CTE, so only each symbol's newest
        /// row is tested. For example, Long plus Large Cap gives "(RSI BETWEEN 20 AND 50 OR
        /// WilliamsR &lt;= -80) AND MarketCap &gt;= 10000000000".
        /// </summary>
        private (string whereSql, List<SqlParameter> parameters) BuildScanWhere()
        {
            var conds = new List<string>();
            var pars = new List<SqlParameter>();

            // Filter1: اتجاه/شرائية
            if (cmbFilter1.Text.Equals("Long", StringComparison.OrdinalIgnoreCase))
                conds.Add("(TRY_CAST([RSI] AS decimal(18,2)) BETWEEN 20 AND 50 OR TRY_CAST([WilliamsR] AS decimal(18,2)) <= -80)");
            else if (cmbFilter1.Text.Equals("Short", StringComparison.OrdinalIgnoreCase))
                conds.Add("(TRY_CAST([RSI] AS decimal(18,2)) >= 60 OR TRY_CAST([WilliamsR] AS decimal(18,2)) >= -20)");

            // Filter2: مذبذبات/اتجاه
            if (cmbFilter2.Text.Equals("Oscillators", StringComparison.OrdinalIgnoreCase))
                conds.Add("(TRY_CAST([RSI] AS decimal(18,2)) BETWEEN 25 AND 75)");
            else if (cmbFilter2.Text.Equals("Trend", StringComparison.OrdinalIgnoreCase))
                conds.Add("TRY_CAST([MACD] AS decimal(18,4)) > 0");

            // Filter3: High Volume / Breakouts عبر الحساب (بدون أعمدة مشتقة)
            if (cmbFilter3.Text.IndexOf("High Volume", StringComparison.OrdinalIgnoreCase) >= 0)
                conds.Add("TRY_CAST([Volume] AS bigint) >= 1.3 * NULLIF(TRY_CAST([Avg20Vol] AS bigint),0)");
            // Both Filter 3 checks are separate ifs, but each item of that combo contains only one
            // of the phrases, so at most one condition is added.
            if (cmbFilter3.Text.IndexOf("Breakouts", StringComparison.OrdinalIgnoreCase) >= 0)
                conds.Add("[Close] >= COALESCE([R1],[Close])");

            // Filter4: رأس المال السوقي
            if (cmbFilter4.Text.Equals("Large Cap", StringComparison.OrdinalIgnoreCase))
                conds.Add("TRY_CAST([MarketCap] AS decimal(18,2)) >= 10000000000");
            else if (cmbFilter4.Text.Equals("Mid Cap", StringComparison.OrdinalIgnoreCase))
                conds.Add("TRY_CAST([MarketCap] AS decimal(18,2)) BETWEEN 2000000000 AND 9999999999");
            else if (cmbFilter4.Text.Equals("Small Cap", StringComparison.OrdinalIgnoreCase))
                conds.Add("TRY_CAST([MarketCap] AS decimal(18,2)) < 2000000000");

            // Preset: U/L — EMA20 فقط
            if (_selectedPreset.StartsWith("U"))
                conds.Add("TRY_CAST([Close] AS decimal(18,4)) >= TRY_CAST([EMA20] AS decimal(18,4))");
            // U keeps rows whose close is at or above EMA20, and L keeps those at or below it.
            // With no preset, no EMA20 condition is added.
            if (_selectedPreset.StartsWith("L"))
                conds.Add("TRY_CAST([Close] AS decimal(18,4)) <= TRY_CAST([EMA20] AS decimal(18,4))");

            // With no conditions this yields "1=1", so the fallback query's AND ({whereSql}) stays
            // valid.
            var whereSql = conds.Count == 0 ? "1=1" : string.Join(" AND ", conds);
            return (whereSql, pars);
        }

        /// <summary>
        /// Returns -1 for All Days, otherwise the spinner value (30 to 2000), and 250 if neither
        /// control is found. Find with searchAllChildren set to true walks the nested layout
        /// panels.
        /// </summary>
        private int GetDaysBack()
        {
            var nudFound = bottomBar.Controls.Find("nudDays", true);
            var chkFound = bottomBar.Controls.Find("chkAllDays", true);
            if (chkFound.Length != 0 && chkFound[0] is CheckBox chkAllDays && chkAllDays.Checked) return -1;
            if (nudFound.Length != 0 && nudFound[0] is NumericUpDown nudDays) return (int)nudDays.Value;
            return 250;
        }
        private DateTime? GetMinDateUtc(int daysBack)
        {
            // A daysBack of 0 or less means no lower date bound.
            if (daysBack <= 0) return null;
            // Counts back from UTC midnight today; for example, 250 gives the date 250 days before
            // today.
            return DateTime.UtcNow.Date.AddDays(-daysBack);
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the components container only on explicit disposal, then lets the base Form
            // dispose its controls.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Loads the form icon from the form's resource file and sets a starting size. BuildUI
        /// later overrides the window state, Text and RightToLeft.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(TradeAdvisor5ControlPanelForm));
            SuspendLayout();
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "TradeAdvisor5ControlPanelForm";
            RightToLeft = RightToLeft.Yes;
            Text = "التحليل المتقدم ";
            ResumeLayout(false);
        }
    }
}
