/*
 * Shows a grid of stocks with the per-filter match results loaded from the market data service. It
 * scores each row from its matched filters and lets the user narrow the list by a view mode and a
 * keyword. A 25-second timer and the search, refresh and view-mode controls all go through
 * LoadFilterData. That method fetches a table, adds count, score and rating columns, binds a
 * filtered view, then restores the earlier sort, column widths, selection and scroll position. A
 * right-click context menu passes the selected row's symbol and name to other analysis forms, to a
 * chart loaded on demand, or to the user's saved favorites.
 */
using System.Data;
using System.Drawing;

namespace MarketExplorerWinForms
{
    public class FilterReaderForm : Form
    {
        /// <summary>
        /// Its columns are generated from the service table. DataBindingComplete sets their widths
        /// and frozen state, and LoadFilterData's saved widths then override those.
        /// </summary>
        private readonly DataGridView dgvFilters;
        private readonly TextBox txtSearch;
        private readonly Button btnSearch;
        private readonly Button btnRefresh;
        private readonly Label lblCount;
        /// <summary>
        /// The selected item text is matched by CreateOpportunityView to pick a row filter, so the
        /// items added here must match the strings in that switch exactly.
        /// </summary>
        private readonly ComboBox cboViewMode;
        /// <summary>
        /// This is a WinForms timer, so Tick runs on the UI thread and can touch the grid directly
        /// without marshalling.
        /// </summary>
        private readonly System.Windows.Forms.Timer refreshTimer;
        private readonly Button btnHelp;
        private readonly Label lblStatus;
        private readonly Label lblSelection;
        /// <summary>
        /// One shared bold font is used for every styled cell so CellFormatting never allocates a
        /// font per cell. It is disposed in the FormClosed handler.
        /// </summary>
        private readonly Font _boldCellFont = new("Segoe UI", 11.5f, FontStyle.Bold);
        /// <summary>
        /// Re-entrancy guard for LoadFilterData. While a request is awaited, any further call from
        /// the timer, a button, Enter or a view change returns at once.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Container released in Dispose. InitializeComponent creates it.
        /// </summary>
        private System.ComponentModel.IContainer? components = null;

        // أوزان الفلاتر تحسب نقطة واحدة لكل فلتر متوافق ونقاط إضافية للشروط الأقوى أو المترابطة.
        private static readonly Dictionary<string, int> FilterWeights =
            new(StringComparer.Ordinal)
            {
                ["شراء فوري"] = 3,
                ["دخول هامور"] = 3,
                ["سيولة يومية"] = 1,
                ["سيولة أسبوعية"] = 2,
                ["سيولة شهرية"] = 2,
                ["دخول سيولة مضاربية"] = 2,
                ["اختراق جديد"] = 2,
                ["مؤشر دخول"] = 2,
                ["قاع مع سيولة"] = 2,

            };

        /// <summary>
        /// DataGridView keeps DoubleBuffered protected, so a subclass is the only way to turn it on
        /// and reduce flicker when the grid is rebound every refresh.
        /// </summary>
        private sealed class DoubleBufferedDataGridView : DataGridView
        {
            public DoubleBufferedDataGridView()
            {
                DoubleBuffered = true;
            }
        }

        public FilterReaderForm()
        {
            // This runs before the property assignments below, so the Text and client size it sets
            // are overwritten right after.
            InitializeComponent();

            Text = "قارئ الفلاتر";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterScreen;
            // Maximized overrides the ClientSize set in InitializeComponent, and MinimumSize still
            // bounds the window when it is restored.
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1000, 600);
            BackColor = Color.FromArgb(239, 242, 245);
            Font = new Font("Segoe UI", 10F);

            var headerPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(14, 8, 14, 8),
                BackColor = Color.FromArgb(229, 235, 240),
            };
            var titleLabel = new Label
            {
                Text = "قارئ الفلاتر | متابعة توافق الإشارات",
                AutoSize = true,
                ForeColor = Color.FromArgb(43, 54, 65),
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                Margin = new Padding(4, 0, 4, 10)
            };
            var actionsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                RightToLeft = RightToLeft.Yes,
            };

            txtSearch = new TextBox
            {
                Width = 235,
                PlaceholderText = "رقم السهم أو اسم الشركة",
                TextAlign = HorizontalAlignment.Right,
                Font = new Font("Segoe UI", 11F),
                Margin = new Padding(5, 8, 5, 5)
            };
            btnSearch = CreateButton("بحث", Color.FromArgb(39, 101, 159));
            btnRefresh = CreateButton("تحديث", Color.FromArgb(30, 117, 103));
            btnHelp = CreateButton("شرح الاستخدام", Color.FromArgb(91, 78, 150));
            btnHelp.Width = 150;
            cboViewMode = new ComboBox
            {
                Width = 190,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 11F),
                BackColor = Color.White,
                Margin = new Padding(5, 8, 5, 5)
            };
            // The first item is the default view because of the SelectedIndex line below, so the
            // first load shows only rows scoring 15 or more.
            cboViewMode.Items.AddRange(["فرص قوية جدا", "جميع الأسهم", "أفضل الفرص", "سيولة متكاملة", "شراء فوري", "دخول هامور", "5 فلاتر مطابقة فأكثر"]);
            // This is set before the SelectedIndexChanged handler is attached further down, so it
            // does not trigger a load during construction.
            cboViewMode.SelectedIndex = 0;
            actionsPanel.Controls.AddRange([cboViewMode, txtSearch, btnSearch, btnRefresh, btnHelp]);
            headerPanel.Controls.Add(titleLabel, 0, 0);
            headerPanel.Controls.Add(actionsPanel, 0, 1);

            var statusPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                WrapContents = true,
                Padding = new Padding(10, 5, 10, 5),
                BackColor = Color.FromArgb(229, 235, 240),
                RightToLeft = RightToLeft.Yes
            };
            lblCount = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(43, 54, 65),
                Margin = new Padding(8)
            };
            lblStatus = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(73, 91, 110),
                Margin = new Padding(8)
            };
            lblSelection = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(43, 54, 65),
                Margin = new Padding(8)
            };
            statusPanel.Controls.AddRange([lblCount, lblStatus, lblSelection]);

            dgvFilters = new DoubleBufferedDataGridView
            {
                Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.Yes,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoGenerateColumns = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                BackgroundColor = Color.FromArgb(239, 242, 245),
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersHeight = 62,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                Font = new Font("Segoe UI", 11.5F, FontStyle.Bold),
                GridColor = Color.FromArgb(222, 228, 233),
                RowTemplate = { Height = 46 }
            };
            dgvFilters.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(218, 227, 235);
            dgvFilters.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(43, 54, 65);
            dgvFilters.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            dgvFilters.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            dgvFilters.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgvFilters.EnableHeadersVisualStyles = false;
            dgvFilters.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgvFilters.DefaultCellStyle.BackColor = Color.FromArgb(248, 249, 250);
            dgvFilters.DefaultCellStyle.ForeColor = Color.FromArgb(43, 54, 65);
            dgvFilters.DefaultCellStyle.SelectionBackColor = Color.FromArgb(200, 220, 237);
            dgvFilters.DefaultCellStyle.SelectionForeColor = Color.FromArgb(25, 47, 68);
            dgvFilters.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(239, 243, 246);

            // WinForms docks controls in reverse order of the collection. Adding the Fill grid
            // first lets the header and status panels claim the top and bottom edges before the
            // grid takes the remaining space.
            Controls.Add(dgvFilters);
            Controls.Add(headerPanel);
            Controls.Add(statusPanel);

            btnHelp.Click += (_, _) => ShowUsageHelp();
            dgvFilters.SelectionChanged += (_, _) => UpdateSelectedStock();
            // Search and refresh both reload from the service with the trimmed keyword. Filtering
            // by keyword is done by the request itself, and the grid is not filtered locally.
            btnSearch.Click += (_, _) => LoadFilterData(txtSearch.Text.Trim());
            btnRefresh.Click += (_, _) => LoadFilterData(txtSearch.Text.Trim());
            cboViewMode.SelectedIndexChanged += (_, _) => LoadFilterData(txtSearch.Text.Trim());
            txtSearch.KeyDown += TxtSearch_KeyDown;
            dgvFilters.CellFormatting += DgvFilters_CellFormatting;
            dgvFilters.DataBindingComplete += DgvFilters_DataBindingComplete;
            dgvFilters.MouseDown += DgvFilters_MouseDown;
            InitializeContextMenu();

            // The 25,000 ms interval must stay in step with the "every 25 seconds" text written to
            // lblStatus after each successful load.
            refreshTimer = new System.Windows.Forms.Timer
            {
                Interval = 25_000,
            };
            // Background refreshes pass showErrors false, so a failing service only changes the
            // status label and does not raise a message box every 25 seconds.
            refreshTimer.Tick += (_, _) => LoadFilterData(txtSearch.Text.Trim(), showErrors: false);
            // This handler stops and disposes the timer, the context menu and the shared bold
            // font, so no tick or menu outlives the closed form.
            FormClosed += (_, _) =>
            {
                refreshTimer.Stop();
                refreshTimer.Dispose();
                dgvFilters.ContextMenuStrip?.Dispose();
                _boldCellFont.Dispose();
            };
            // The first load and the timer start wait until the form is shown, so the grid has a
            // handle and a size before it is bound and scrolled.
            Shown += (_, _) =>
            {
                LoadFilterData();
                refreshTimer.Start();
            };
        }

        /// <summary>
        /// Every menu action reads the stock from the current row through TryGetSelectedStock, so
        /// the menu depends on the selection that DgvFilters_MouseDown sets.
        /// </summary>
        private void InitializeContextMenu()
        {
            var menu = new ContextMenuStrip
            {
                RightToLeft = RightToLeft.Yes,
                ShowImageMargin = false
            };

            menu.Items.AddRange(
            [
                new ToolStripMenuItem("🧠 المحلل الذكي", null, OpenStockVisualAnalysisForm),
                new ToolStripMenuItem("📈 مراقب المضاربة", null, OpenSpeculationMonitor),
                new ToolStripMenuItem("🎯 عرض أهداف السهم", null, OpenEnterDayForm),
                new ToolStripMenuItem("📊 عرض الشارت", null, ShowStockChart),
                new ToolStripSeparator(),
                new ToolStripMenuItem("📥 حفظ في المحفظة", null, SaveToPortfolio)
            ]);
            // The menu opens only when the current row is also selected. A right-click on empty
            // space clears the selection in MouseDown, and that then cancels the menu here.
            menu.Opening += (_, e) => e.Cancel = dgvFilters.CurrentRow is not { Selected: true };
            dgvFilters.ContextMenuStrip = menu;
        }

        /// <summary>
        /// Right-clicking does not select a row in a DataGridView by default. This handler selects
        /// the row under the pointer and makes the clicked cell current, so the context menu acts
        /// on the row the user clicked.
        /// </summary>
        private void DgvFilters_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
                return;

            var hit = dgvFilters.HitTest(e.X, e.Y);
            // A negative index means the pointer is over a header or the empty background.
            if (hit.RowIndex < 0 || hit.ColumnIndex < 0)
            {
                dgvFilters.ClearSelection();
                return;
            }

            dgvFilters.ClearSelection();
            var row = dgvFilters.Rows[hit.RowIndex];
            row.Selected = true;
            dgvFilters.CurrentCell = row.Cells[hit.ColumnIndex];
        }

        /// <summary>
        /// Reads the symbol and company name from the current row for the context menu actions. On
        /// failure it shows its own warning and returns false, so callers just return. Both out
        /// values are set to empty first because an out parameter must be assigned on every path.
        /// </summary>
        private bool TryGetSelectedStock(out string symbol, out string name)
        {
            symbol = string.Empty;
            name = string.Empty;

            // قد يكون المستخدم اختار اسم الشركة وليس خلية الرقم،
            // لذلك نعتمد على الصف المحدد ثم نقرأ قيمة العمود "الرقم" من هذا الصف مباشرة.
            if (dgvFilters.CurrentRow is null
                || !dgvFilters.Columns.Contains("الرقم")
                || !dgvFilters.Columns.Contains("اسم الشركة"))
            {
                MessageBox.Show("يرجى تحديد سهم أولا.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // A null cell value becomes an empty string, and the blank check below turns that into
            // a failure.
            symbol = dgvFilters.CurrentRow.Cells["الرقم"].Value?.ToString()?.Trim() ?? "";
            name = dgvFilters.CurrentRow.Cells["اسم الشركة"].Value?.ToString()?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(symbol))
            {
                MessageBox.Show("تعذر قراءة رقم السهم المحدد.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The analysis form receives only the symbol. It is shown modeless, so several can be open
        /// at once.
        /// </summary>
        private void OpenStockVisualAnalysisForm(object? sender, EventArgs e)
        {
            if (!TryGetSelectedStock(out string symbol, out _))
                return;

            var analysisForm = new StockVisualAnalysisForm(symbol)
            {
                StartPosition = FormStartPosition.CenterScreen
            };
            analysisForm.Show();
        }

        private void OpenSpeculationMonitor(object? sender, EventArgs e)
        {
            if (!TryGetSelectedStock(out string symbol, out _))
                return;

            var monitorForm = new Speculation_Monitor(symbol)
            {
                StartPosition = FormStartPosition.CenterScreen
            };
            monitorForm.Show();
        }

        private void OpenEnterDayForm(object? sender, EventArgs e)
        {
            if (!TryGetSelectedStock(out string symbol, out string name))
                return;

            var enterDayForm = new Enter_Day(symbol, name)
            {
                StartPosition = FormStartPosition.CenterScreen
            };
            enterDayForm.Show();
        }

        /// <summary>
        /// This is an async void event handler, so every exception from the awaited request is
        /// caught here rather than escaping to the message loop.
        /// </summary>
        private async void ShowStockChart(object? sender, EventArgs e)
        {
            if (!TryGetSelectedStock(out string symbol, out string name))
                return;

            DataTable historicalData;
            // The history request is awaited, so the form can be closed while it is pending.
            try { historicalData = await LoadHistoryDataAsync(symbol); }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing)
                    MessageBox.Show(this, "تعذر تحميل الشارت: " + ex.Message, "الاتصال بالخدمة");
                return;
            }
            // The form may have been closed while the request was pending, and then no chart
            // window is opened.
            if (IsDisposed || Disposing) return;

            var chartForm = new StockChartUI
            {
                StartPosition = FormStartPosition.CenterScreen
            };
            // The chart form receives the name, the symbol and the loaded history table.
            chartForm.LoadChartForSymbol(name, symbol, historicalData);
            chartForm.Show();
        }

        /// <summary>
        /// Adds the selected stock to the current session user's favorites, unless a favorite with
        /// the same symbol exists, compared case-insensitively. For example, a saved "abc" blocks
        /// adding "ABC".
        /// </summary>
        private void SaveToPortfolio(object? sender, EventArgs e)
        {
            if (!TryGetSelectedStock(out string symbol, out string name))
                return;

            // This fetches the whole favorites list for the user and scans it for the symbol
            // before any add.
            bool exists = FavoriteStockService.GetFavorites(Helpers.Session.CurrentUserId)
                .Any(f => f.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase));

            if (exists)
            {
                MessageBox.Show($"السهم [{symbol}] محفوظ مسبقا في المحفظة.",
                    "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                FavoriteStockService.AddFavorite(Helpers.Session.CurrentUserId, symbol, name);
                MessageBox.Show($"تمت إضافة السهم [{symbol}] إلى المحفظة بنجاح.",
                    "تم الحفظ", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // الاستثناء: استدعاء خفيف لتحميل الشارت فقط
        private Task<DataTable> LoadHistoryDataAsync(string symbol) =>
            Services.MarketDataApi.ReadTableAsync("api/market/filter-tools/chart-history?symbol=" + Uri.EscapeDataString(symbol));

        /// <summary>
        /// Builds a flat, fixed-size button with white bold text on the given background color.
        /// Callers widen it afterwards when the label is longer.
        /// </summary>
        private static Button CreateButton(string text, Color color)
        {
            var button = new Button
            {
                Text = text,
                Width = 90,
                Height = 36,
                Dock = DockStyle.None,
                AutoSize = false,
                Cursor = Cursors.Hand
            };

            button.FlatAppearance.BorderSize = 0;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = color;
            button.ForeColor = Color.White;
            button.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            button.Margin = new Padding(6);

            return button;
        }

        private void TxtSearch_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
                return;

            // Suppressing the key press stops the Enter key from also reaching the text box, which
            // would otherwise beep.
            e.SuppressKeyPress = true;
            LoadFilterData(txtSearch.Text.Trim());
        }

        /// <summary>
        /// Fetches the filter table for the keyword, scores it and binds the chosen view. It
        /// captures the grid's selection, scroll position, sort and widths before rebinding and
        /// reapplies them afterwards, so a periodic refresh does not move what the user is looking
        /// at. The input controls are disabled while the request runs. The finally block always
        /// clears _loading and re-enables them while the form is alive.
        /// </summary>
        private async void LoadFilterData(string keyword = "", bool showErrors = true)
        {
            if (_loading || IsDisposed || Disposing) return;

            _loading = true;
            btnRefresh.Enabled = btnSearch.Enabled = cboViewMode.Enabled = txtSearch.Enabled = false;
            lblStatus.Text = "جار تحديث البيانات...";

            try
            {
                // The keyword is URL-escaped, so spaces and Arabic text in a company name are sent
                // safely in the query string.
                var sourceTable = await Services.MarketDataApi.ReadTableAsync($"api/market/filter-tools/filter-reader?keyword={Uri.EscapeDataString(keyword ?? string.Empty)}");
                // The form can close during the await. Touching disposed controls after that would
                // throw.
                if (IsDisposed || Disposing) return;

                string? selectedStockId = null;
                if (dgvFilters.CurrentRow is not null && dgvFilters.Columns.Contains("الرقم"))
                    selectedStockId = dgvFilters.CurrentRow.Cells["الرقم"].Value?.ToString();

                int firstVisibleRow = -1;
                if (dgvFilters.Rows.Count > 0)
                {
                    firstVisibleRow = dgvFilters.FirstDisplayedScrollingRowIndex;
                }

                int firstVisibleColumn = -1;
                int horizontalOffset = 0;
                if (dgvFilters.Columns.Count > 0)
                {
                    firstVisibleColumn = dgvFilters.FirstDisplayedScrollingColumnIndex;
                    horizontalOffset = dgvFilters.HorizontalScrollingOffset;
                }

                // When the user has not sorted, the default is strength points descending, so the
                // best-scored stocks come first.
                string? sortedColumnName = dgvFilters.SortedColumn?.Name;
                var savedSortOrder = dgvFilters.SortOrder;
                if (string.IsNullOrWhiteSpace(sortedColumnName) || savedSortOrder == SortOrder.None)
                {
                    sortedColumnName = "نقاط القوة";
                    savedSortOrder = SortOrder.Descending;
                }

                // Widths are keyed by column name, so widths the user resized survive even if the
                // service returns columns in a different order.
                var savedWidths = dgvFilters.Columns
                    .Cast<DataGridViewColumn>()
                    .ToDictionary(c => c.Name, c => c.Width);

                // The stock at the top of the viewport is remembered by symbol, because its row
                // index changes when rows are added, removed or filtered out.
                string? topSymbol = firstVisibleRow >= 0 && firstVisibleRow < dgvFilters.Rows.Count && dgvFilters.Columns.Contains("الرقم") // في Mono يبقى فهرس أول صف معروض بعد إعادة الربط بصفوف أقل
                    ? dgvFilters.Rows[firstVisibleRow].Cells["الرقم"].Value?.ToString()
                    : null;
                // These two flags record whether the grid had rows and a selection before
                // rebinding. They decide later whether a selection left by the rebinding is
                // cleared.
                bool hadRows = dgvFilters.Rows.Count > 0;
                bool hadSelection = dgvFilters.SelectedRows.Count > 0;

                // Scoring happens on the raw table before the view filter is applied, so row
                // filters can test the computed count and score columns.
                AddOpportunityScores(sourceTable);
                var resultView = CreateOpportunityView(sourceTable);
                dgvFilters.DataSource = resultView;
                // The first number counts rows that pass the view filter and the second counts all
                // rows returned, for example "12 of 250".
                lblCount.Text = $"عدد الأسهم: {resultView.Count:N0} من {sourceTable.Rows.Count:N0}";

                if (!string.IsNullOrWhiteSpace(sortedColumnName)
                    && savedSortOrder != SortOrder.None
                    && dgvFilters.Columns.Contains(sortedColumnName))
                {
                    var sortedColumn = dgvFilters.Columns[sortedColumnName];
                    var direction = savedSortOrder == SortOrder.Descending
                        ? System.ComponentModel.ListSortDirection.Descending
                        : System.ComponentModel.ListSortDirection.Ascending;
                    // CreateOpportunityView clears the view's sort, so the saved or default sort
                    // is reapplied here through the grid.
                    dgvFilters.Sort(sortedColumn, direction);
                }

                // Runs after DataBindingComplete has set default widths, so the widths captured
                // before rebinding take priority. On the first load the dictionary is empty and
                // the defaults stay.
                foreach (DataGridViewColumn column in dgvFilters.Columns)
                {
                    if (savedWidths.TryGetValue(column.Name, out var width))
                        column.Width = width;
                }

                // Selection is cleared before the search, so if the previously selected stock is
                // no longer in the filtered view, nothing stays selected.
                if (!string.IsNullOrWhiteSpace(selectedStockId) && dgvFilters.Columns.Contains("الرقم"))
                {
                    dgvFilters.ClearSelection();
                    dgvFilters.CurrentCell = null;

                    foreach (DataGridViewRow row in dgvFilters.Rows)
                    {
                        string? rowStockId = row.Cells["الرقم"].Value?.ToString();
                        if (rowStockId == selectedStockId)
                        {
                            dgvFilters.ClearSelection();
                            row.Selected = true;

                            // The company name cell is preferred as current cell because it is not
                            // frozen, unlike the first cell.
                            if (dgvFilters.Columns.Contains("اسم الشركة"))
                                dgvFilters.CurrentCell = row.Cells["اسم الشركة"];
                            else
                                dgvFilters.CurrentCell = row.Cells[0];

                            break;
                        }
                    }
                }

                // عند التحديث الدوري لا نغيّر التحديد إن لم يكن موجوداً أصلاً
                if (hadRows && !hadSelection)
                {
                    // When the grid had rows but no selection before the refresh, any current row
                    // chosen by the rebinding is cleared so it does not appear as the user's
                    // choice.
                    dgvFilters.ClearSelection();
                    dgvFilters.CurrentCell = null;
                }

                // If the remembered top stock is still present, its new index replaces the old row
                // index. If it is gone, the old index is used when it is still in range.
                if (!string.IsNullOrWhiteSpace(topSymbol))
                {
                    foreach (DataGridViewRow row in dgvFilters.Rows)
                        if (string.Equals(row.Cells["الرقم"].Value?.ToString(), topSymbol, StringComparison.Ordinal)) { firstVisibleRow = row.Index; break; }
                }
                if (firstVisibleRow >= 0 && firstVisibleRow < dgvFilters.Rows.Count)
                {
                    dgvFilters.FirstDisplayedScrollingRowIndex = firstVisibleRow;
                }

                if (firstVisibleColumn >= 0 && firstVisibleColumn < dgvFilters.Columns.Count)
                {
                    var targetColumn = dgvFilters.Columns[firstVisibleColumn];
                    // The grid only accepts a visible, non-frozen column as the first scrolling
                    // column. The symbol, name and price columns are frozen, so they are skipped.
                    if (targetColumn.Visible && !targetColumn.Frozen)
                    {
                        dgvFilters.FirstDisplayedScrollingColumnIndex = firstVisibleColumn;
                    }
                }

                if (horizontalOffset >= 0)
                {
                    dgvFilters.HorizontalScrollingOffset = horizontalOffset;
                }

                lblStatus.Text = $"آخر تحديث: {DateTime.Now:HH:mm:ss} | تحديث تلقائي كل 25 ثانية";

                // Refreshes the selection label, because restoring or clearing the selection above
                // may not raise SelectionChanged with the final state.
                UpdateSelectedStock();
            }
            catch (Exception ex)
            {
                if (IsDisposed || Disposing) return;

                // On failure the previously bound rows stay in the grid, and only the status label
                // shows that they may be out of date.
                lblStatus.Text = "تعذر التحديث؛ آخر بيانات معروضة قد تكون قديمة";

                if (showErrors)
                {
                    MessageBox.Show(
                        "تعذر تحميل بيانات قارئ الفلاتر:\n" + ex.Message,
                        "خطأ",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            finally
            {
                _loading = false;
                if (!IsDisposed && !Disposing)
                    btnRefresh.Enabled = btnSearch.Enabled = cboViewMode.Enabled = txtSearch.Enabled = true;
            }
        }

        /// <summary>
        /// Adds match count, strength points and rating columns to the table and fills them for
        /// every row. Any column other than the identity and computed ones counts as a filter, and
        /// it matches only when its text is exactly "مطابق". Each match adds its FilterWeights
        /// value, or 1 when the filter is not listed. All three liquidity filters matching adds 2
        /// more. Example: buy-now (3), daily (1), weekly (2) and monthly (2) liquidity, plus one
        /// unlisted filter (1), gives count 5 and score 9 + 2 = 11, rated strong.
        /// </summary>
        private static void AddOpportunityScores(DataTable table)
        {
            table.Columns.Add("عدد الفلاتر المطابقة", typeof(int));
            table.Columns.Add("نقاط القوة", typeof(int));
            table.Columns.Add("التصنيف", typeof(string));

            foreach (DataRow row in table.Rows)
            {
                int matchedCount = 0;
                int score = 0;

                foreach (DataColumn column in table.Columns)
                {
                    // The identity columns and the three computed columns are skipped, so the new
                    // columns, which are still empty during the loop, are never counted as
                    // filters.
                    if (column.ColumnName == "الرقم"
                        || column.ColumnName == "اسم الشركة"
                        || column.ColumnName == "سعر الإغلاق"
                        || column.ColumnName == "عدد الفلاتر المطابقة"
                        || column.ColumnName == "نقاط القوة"
                        || column.ColumnName == "التصنيف")
                    {
                        continue;
                    }

                    if (!string.Equals(row[column]?.ToString(), "مطابق", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    matchedCount++;
                    score += FilterWeights.TryGetValue(column.ColumnName, out int weight)
                        ? weight
                        : 1;
                }

                // IsMatched returns false for a missing column, so a table without liquidity
                // columns only loses the bonus instead of throwing.
                bool dailyLiquidityMatches = IsMatched(row, "سيولة يومية");
                bool weeklyLiquidityMatches = IsMatched(row, "سيولة أسبوعية");
                bool monthlyLiquidityMatches = IsMatched(row, "سيولة شهرية");

                // تتحقق من الشروط معا قبل إضافة النقاط الإضافية.
                bool liquidityAlignment = dailyLiquidityMatches && weeklyLiquidityMatches && monthlyLiquidityMatches;
                if (liquidityAlignment) score += 2;

                row["عدد الفلاتر المطابقة"] = matchedCount;
                row["نقاط القوة"] = score;
                row["التصنيف"] = GetOpportunityRating(score);
            }

            // The computed columns are moved next to the identity columns so they appear before
            // the filter columns when the grid auto-generates columns.
            if (table.Columns.Contains("سعر الإغلاق")) table.Columns["سعر الإغلاق"].SetOrdinal(2);
            table.Columns["عدد الفلاتر المطابقة"].SetOrdinal(3);
            table.Columns["نقاط القوة"].SetOrdinal(4);
            table.Columns["التصنيف"].SetOrdinal(5);
        }

        /// <summary>
        /// Unlike the indexer on its own, this checks that the column exists first, so an absent
        /// filter reads as not matched.
        /// </summary>
        private static bool IsMatched(DataRow row, string columnName)
        {
            return row.Table.Columns.Contains(columnName)
                && string.Equals(row[columnName]?.ToString(), "مطابق", StringComparison.Ordinal);
        }


        /// <summary>
        /// Maps a strength score to a rating label using descending thresholds. For example, 15
        /// gives very strong, 14 strong, 6 medium and 5 watch. CellFormatting colors cells by these
        /// exact label strings, and the help text repeats the thresholds.
        /// </summary>
        private static string GetOpportunityRating(int score)
        {
            return score switch
            {
                >= 15 => "فرصة قوية جدا",
                >= 10 => "فرصة قوية",
                >= 6 => "فرصة متوسطة",
                _ => "مراقبة"
            };
        }

        /// <summary>
        /// Applies the view mode as a RowFilter on the table's DefaultView. "All stocks" and any
        /// unmatched text fall to an empty filter that shows every row. The 5-filters mode tests
        /// the unweighted match count and not the score, so a row with 5 matches and score 5 passes
        /// there but not under the best view.
        /// </summary>
        private DataView CreateOpportunityView(DataTable table)
        {
            var view = table.DefaultView;
            string mode = cboViewMode.SelectedItem?.ToString() ?? "جميع الأسهم";

            view.RowFilter = mode switch
            {
                "أفضل الفرص" => "[نقاط القوة] >= 10",
                "فرص قوية جدا" => "[نقاط القوة] >= 15",
                "سيولة متكاملة" => "[سيولة يومية] = 'مطابق' AND [سيولة أسبوعية] = 'مطابق' AND [سيولة شهرية] = 'مطابق'",
                "شراء فوري" => "[شراء فوري] = 'مطابق'",
                "دخول هامور" => "[دخول هامور] = 'مطابق'",
                "5 فلاتر مطابقة فأكثر" => "[عدد الفلاتر المطابقة] >= 5",
                _ => string.Empty
            };
            // The view's sort is cleared so the grid's own sort, reapplied by LoadFilterData, is
            // the only ordering in effect.
            view.Sort = string.Empty;
            return view;
        }

        /// <summary>
        /// Runs after each rebinding. It freezes the symbol, name and close price columns so they
        /// stay in view while the filter columns scroll. It sets default widths that LoadFilterData
        /// may then override with saved ones.
        /// </summary>
        private void DgvFilters_DataBindingComplete(object? sender, DataGridViewBindingCompleteEventArgs e)
        {
            if (dgvFilters.Columns.Contains("الرقم"))
            {
                dgvFilters.Columns["الرقم"].Width = 100;
                dgvFilters.Columns["الرقم"].Frozen = true;
            }

            if (dgvFilters.Columns.Contains("اسم الشركة"))
            {
                dgvFilters.Columns["اسم الشركة"].Width = 220;
                dgvFilters.Columns["اسم الشركة"].Frozen = true;
                dgvFilters.Columns["اسم الشركة"].DefaultCellStyle.Alignment =
                    DataGridViewContentAlignment.MiddleRight;
            }

            if (dgvFilters.Columns.Contains("سعر الإغلاق"))
            {
                dgvFilters.Columns["سعر الإغلاق"].Width = 120;
                dgvFilters.Columns["سعر الإغلاق"].Frozen = true;
                // N2 shows the close price with two decimals. Only the display changes and the
                // stored value is unchanged.
                dgvFilters.Columns["سعر الإغلاق"].DefaultCellStyle.Format = "N2";
                dgvFilters.Columns["سعر الإغلاق"].DefaultCellStyle.Alignment =
                    DataGridViewContentAlignment.MiddleCenter;
            }

            if (dgvFilters.Columns.Contains("عدد الفلاتر المطابقة"))
                dgvFilters.Columns["عدد الفلاتر المطابقة"].Width = 180;
            if (dgvFilters.Columns.Contains("نقاط القوة"))
                dgvFilters.Columns["نقاط القوة"].Width = 125;
            if (dgvFilters.Columns.Contains("التصنيف"))
                dgvFilters.Columns["التصنيف"].Width = 175;

            foreach (DataGridViewColumn column in dgvFilters.Columns)
            {
                // Automatic sort mode lets a header click sort the bound view. LoadFilterData then
                // reads the resulting SortedColumn and SortOrder to restore them after a refresh.
                column.SortMode = DataGridViewColumnSortMode.Automatic;

                if (column.Name != "الرقم" &&
                    column.Name != "اسم الشركة" &&
                    column.Name != "سعر الإغلاق" &&
                    column.Name != "عدد الفلاتر المطابقة" &&
                    column.Name != "نقاط القوة" &&
                    column.Name != "التصنيف")
                {
                    column.Width = 165;
                }
            }
        }

        /// <summary>
        /// Colors cells by their text and not by their column, so a match or rating string gets the
        /// same style in any column. The strength column is styled last and overrides any
        /// text-based style.
        /// </summary>
        private void DgvFilters_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells, where RowIndex is negative, and null values such as DBNull-free empty
            // cells keep the default style.
            if (e.RowIndex < 0 || e.Value == null)
                return;

            string value = e.Value.ToString() ?? string.Empty;

            if (value == "مطابق")
            {
                e.CellStyle.BackColor = Color.FromArgb(224, 239, 231);
                e.CellStyle.ForeColor = Color.FromArgb(32, 94, 65);
                e.CellStyle.Font = _boldCellFont;
            }
            else if (value == "غير مطابق")
            {
                e.CellStyle.BackColor = Color.FromArgb(239, 243, 246);
                e.CellStyle.ForeColor = Color.FromArgb(101, 112, 122);
            }
            else if (value == "فرصة قوية جدا")
            {
                e.CellStyle.BackColor = Color.FromArgb(210, 232, 219);
                e.CellStyle.ForeColor = Color.FromArgb(43, 54, 65);
                e.CellStyle.Font = _boldCellFont;
            }
            else if (value == "فرصة قوية")
            {
                e.CellStyle.BackColor = Color.FromArgb(219, 232, 244);
                e.CellStyle.ForeColor = Color.FromArgb(43, 54, 65);
                e.CellStyle.Font = _boldCellFont;
            }
            else if (value == "فرصة متوسطة")
            {
                e.CellStyle.BackColor = Color.FromArgb(234, 229, 243);
                e.CellStyle.ForeColor = Color.FromArgb(43, 54, 65);
                e.CellStyle.Font = _boldCellFont;
            }
            else if (value == "مراقبة")
            {
                e.CellStyle.BackColor = Color.FromArgb(233, 237, 241);
                e.CellStyle.ForeColor = Color.FromArgb(83, 96, 109);
            }

            // This check runs after the text checks, so the strength column always gets its own
            // style whatever its value.
            if (dgvFilters.Columns[e.ColumnIndex].Name == "نقاط القوة")
            {
                e.CellStyle.BackColor = Color.FromArgb(229, 237, 245);
                e.CellStyle.ForeColor = Color.FromArgb(44, 75, 105);
                e.CellStyle.Font = _boldCellFont;
            }
        }

        /// <summary>
        /// The label names a stock only when the current row is also selected. This matches the
        /// rule used by the context menu's Opening handler.
        /// </summary>
        private void UpdateSelectedStock()
        {
            var selectedRow = dgvFilters.CurrentRow;

            lblSelection.Text = selectedRow != null
                && selectedRow.Selected
                && dgvFilters.Columns.Contains("الرقم")
                ? $"السهم المحدد: {selectedRow.Cells["الرقم"].Value} - {selectedRow.Cells["اسم الشركة"].Value}"
                : "حدد سهما ثم اضغط بزر الفأرة الأيمن لعرض أدوات التحليل";
        }

        /// <summary>
        /// Builds a modal help dialog with three tabs. The using statement disposes it once
        /// ShowDialog returns. The weights and thresholds described in the text must be kept in
        /// step with FilterWeights and GetOpportunityRating.
        /// </summary>
        private void ShowUsageHelp()
        {
            using var help = new Form
            {
                Text = "شرح استخدام قارئ الفلاتر",
                Size = new Size(850, 700),
                MinimumSize = new Size(620, 460),
                StartPosition = FormStartPosition.CenterParent,
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = true,
                BackColor = Color.FromArgb(239, 242, 245),
                ShowInTaskbar = false,
                MinimizeBox = false,
                Font = new Font("Segoe UI", 11F),
            };

            var tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Padding = new Point(15, 9)
            };
            AddHelpPage(tabs, "ابدأ هنا", """
                ما وظيفة قارئ الفلاتر؟
                يجمع نتائج 20 فلتر للسهم في شاشة واحدة، ويحسب عدد المطابقات ونقاط القوة لتسهيل المقارنة والمتابعة.

                1. اختر طريقة العرض من القائمة العلوية. الوضع الافتراضي هو فرص قوية جدا (15 نقطة فأكثر).
                2. للبحث عن سهم، اكتب رمزه أو اسمه واضغط بحث أو Enter. البحث يعمل داخل طريقة العرض المختارة؛ اختر جميع الأسهم لتوسيع النتائج.
                3. اضغط عنوان أي عمود لترتيب النتائج، واضغط مرة أخرى لعكس الترتيب.
                4. حدد السهم ثم اضغط بزر الفأرة الأيمن لفتح التحليل أو الشارت أو الأهداف أو حفظه في المحفظة.

                التحديث والمتابعة
                تحمل البيانات عند فتح الشاشة وتتحدث كل 25 ثانية. زر تحديث يطلب البيانات فورا. يحتفظ الجدول بالسهم المختار إذا بقي ضمن النتائج وبالفرز وموضع التمرير. إذا خرج السهم من شروط العرض، يلغى التحديد حتى لا تختلط عليك الأسهم.
                وقت آخر تحديث يعني وقت جلب البيانات، ولا يعني بالضرورة أن أسعار المصدر لحظية.

                إذا لم تظهر نتائج
                جرب جميع الأسهم وامسح البحث. عدم وجود نتائج في فرص قوية جدا يعني عدم وجود أسهم تحقق حد النقاط ضمن البحث الحالي.
                """);
            AddHelpPage(tabs, "النقاط والتصنيف", """
                كيف تقرأ الجدول؟
                مطابق: شرط الفلتر متحقق حسب البيانات المخزنة.
                غير مطابق: شرط الفلتر غير متحقق؛ لا يعني وحده إشارة بيع.
                عدد الفلاتر المطابقة: عدد الشروط المتحققة دون أوزان.
                نقاط القوة: مجموع أوزان الشروط المتحققة، ولذلك تختلف عن عدد المطابقات.

                أوزان الحساب الحالية
                • شراء فوري ودخول هامور: 3 نقاط لكل منهما.
                • سيولة أسبوعية، سيولة شهرية، دخول سيولة مضاربية، اختراق جديد، مؤشر دخول، قاع مع سيولة: نقطتان لكل فلتر.
                • سيولة يومية وبقية الفلاتر: نقطة لكل فلتر.
                • اجتماع السيولة اليومية والأسبوعية والشهرية: نقطتان إضافيتان.

                التصنيف
                15 نقطة فأكثر: فرصة قوية جدا.
                من 10 إلى 14: فرصة قوية.
                من 6 إلى 9: فرصة متوسطة.
                أقل من 6: مراقبة.

                أفضل الفرص يعرض 10 نقاط فأكثر. سيولة متكاملة يتطلب مطابقة السيولة اليومية والأسبوعية والشهرية معا. خيار 5 فلاتر مطابقة فأكثر يعتمد على العدد، لا النقاط.

                النقاط ترتيب داخلي لتوافق الإشارات، وليست نسبة نجاح أو احتمالا إحصائيا. بعض الشروط مترابطة؛ زيادة النقاط لا تعني ضمان الصعود.
                """);
            AddHelpPage(tabs, "قراءة الدخول", """
                هل التصنيف يعني أن السهم جاهز للشراء؟
                قارئ الفلاتر لا يحسب سعر دخول أو هدفا أو وقف خسارة، ولا يتحقق من اكتمال خطة تداول. دوره عرض توافق الفلاتر وترتيب الأسهم للمراجعة.

                كيفية الوصول إلى تفاصيل السهم
                1. حدد السهم المرشح من الجدول.
                2. اضغط بزر الفأرة الأيمن واختر المحلل الذكي أو مراقب المضاربة للاطلاع على التحليل المتاح.
                3. اختر عرض الشارت لمراجعة حركة السعر، أو عرض أهداف السهم لفتح شاشة الأهداف.
                4. يمكن استخدام حفظ في المحفظة لإضافة السهم إلى قائمة المتابعة؛ هذا الزر لا ينفذ أمر شراء.

                ماذا تعني عبارة شراء فوري؟
                هي اسم فلتر يقرأ عبارة شراء فوري من بيانات المصدر، وليست أمرا ينفذه هذا الفورم. وكذلك دخول هامور تسمية لشرط في المصدر وليست إثباتا لهوية المتداولين.

                تنبيه حول السعر
                عمود سعر الإغلاق في هذا الكود يعرض حقل LAST من قاعدة البيانات. دلالته تعتمد على تحديث المصدر؛ لا يعتبر سعر دخول ثابتا أو سعرا مضمونا للتنفيذ.

                لا تعرض هذه الشاشة تأكيدا مستقلا للدخول، ولا مستويات مخاطرة أو أسعار تنفيذ. استخدم نتائجها كنقطة بداية للتحليل.
                """);
            var closeButton = CreateButton("إغلاق الشرح", Color.FromArgb(39, 101, 159));
            closeButton.Width = 145;
            closeButton.DialogResult = DialogResult.Cancel;
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(5) };
            actions.Controls.Add(closeButton);
            help.Controls.Add(tabs);
            help.Controls.Add(actions);
            // With the close button as CancelButton, pressing Esc closes the dialog, and its
            // Cancel DialogResult ends ShowDialog.
            help.CancelButton = closeButton;
            help.ShowDialog(this);
        }

        /// <summary>
        /// Wraps the text in a read-only, right-to-left rich text box inside a new tab page. URL
        /// detection is off, so the text is shown as plain text only.
        /// </summary>
        private static void AddHelpPage(TabControl tabs, string title, string text)
        {
            var page = new TabPage(title) { Padding = new Padding(14), BackColor = Color.FromArgb(248, 249, 250) };
            var content = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(248, 249, 250),
                ForeColor = Color.FromArgb(43, 54, 65),
                Font = new Font("Segoe UI", 12F),
                RightToLeft = RightToLeft.Yes,
                WordWrap = true,
                DetectUrls = false,
                Text = text,
                ScrollBars = RichTextBoxScrollBars.Vertical
            };
            page.Controls.Add(content);
            tabs.TabPages.Add(page);
        }

        /// <summary>
        /// Disposes the component container before the base form releases its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets up the container and base form defaults. The constructor calls it first and then
        /// replaces the title and size.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Text = "FilterReaderForm";
        }

    }
}
