/*
 * Builds a right-to-left market scanner window. It runs the dbo.sp_ScanBreakouts stored procedure,
 * reshapes the returned rows and scores each stock's entry setup. ReloadAllAsync fetches a
 * DataTable, NormalizeColumns copies differently named source columns into the Arabic names,
 * EnsureCol adds the computed columns, and AddDerivedColumns fills in pattern names, default
 * target and stop, confidence, readiness and warnings for each row. The table is bound through
 * _bsAll, whose Filter string ApplyFilters rebuilds from the search box and the two combo boxes.
 * SaveGridState and RestoreGridState wrap each rebind so selection, sort and scroll survive, and a
 * 20-second WinForms timer repeats the reload after the first load.
 */
using Microsoft.Data.SqlClient;
using MarketExplorerWinForms.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    /// <summary>
    /// The form owns all its controls as fields built in initializers, so the constructor only
    /// arranges and wires them. _closing and _isLoading are the shared flags that every
    /// asynchronous path checks before it touches the UI.
    /// </summary>
    public class MultiStrategyScannerForm : Form
    {
        // ========= حالة عامة لمنع ميلان الصفوف بعد الإغلاق =========
        private bool _closing = false;

        // لحفظ وضعية التمرير والتحديد (لمنع الميلان أثناء إعادة الربط)
        private string _topRowKeyBefore;
        /// <summary>
        /// Holds the DataView Sort string of the previously bound table, so the new table's
        /// DefaultView can start in the same order before it is bound.
        /// </summary>
        private string _viewSortBefore;
        /// <summary>
        /// The saved top row index is the fallback for _topRowKeyBefore: the key is tried first,
        /// and this index is used only when that row is gone.
        /// </summary>
        private int? _firstRowBefore;
        private int _hOffsetBefore;
        /// <summary>
        /// Only the column part of this pair is reused on restore, because row positions can change
        /// after a reload.
        /// </summary>
        private (int Row, int Col)? _cellBefore;
        /// <summary>
        /// Holds the RowKey string of the current row. It is typed as object but compared as a
        /// string in RestoreGridState. It is null when nothing was selected or no key column was
        /// found.
        /// </summary>
        private object _selectedKeyBefore;
        /// <summary>
        /// Together with _sortOrderBefore, this captures a header-click sort so dgvAll.Sort can
        /// reapply it after the new rows arrive.
        /// </summary>
        private DataGridViewColumn _sortedColBefore;
        private System.Windows.Forms.SortOrder _sortOrderBefore = System.Windows.Forms.SortOrder.None;
        /// <summary>
        /// A new token source is created for each reload and set back to null in that reload's
        /// finally block. OnFormClosing cancels it so an open or query in progress is abandoned.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Created by StartAutoRefresh only after the first OnLoad reload, and stopped and disposed
        /// in OnFormClosing.
        /// </summary>
        private System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Makes ReloadAllAsync return at once while a reload is running, so a timer tick during a
        /// slow query, or a refresh click, does not start a second overlapping load.
        /// </summary>
        private bool _isLoading = false;

        // ===== UI: Top / Filters =====
        private readonly TextBox txtSearch = new() { PlaceholderText = "بحث باسم الشركة أو الرقم أو النموذج...", Width = 300 };
        private readonly ComboBox cmbPattern = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        private readonly ComboBox cmbQuality = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 145 };
        private readonly Label lblSummary = new() { AutoSize = true, TextAlign = ContentAlignment.MiddleCenter };
        private readonly Button btnRefresh = new() { Text = "⟳ تحديث", AutoSize = true, Dock = DockStyle.Right };
        private readonly Button btnExport = new() { Text = "⬇️ تصدير CSV", AutoSize = true, Dock = DockStyle.Right };
        private readonly Button btnHelp = new() { Text = "شرح الاستخدام", AutoSize = true };
        private readonly Label lblRefreshStatus = new()
        {
            AutoSize = true,
            Text = "التحديث التلقائي كل 20 ثانية",
            ForeColor = Color.FromArgb(71, 85, 105),
            Padding = new Padding(12, 8, 12, 8)
        };
        /// <summary>
        /// Shared by the grid and by the CellFormatting styles, and disposed in OnFormClosed. It
        /// must therefore live as long as the grid paints.
        /// </summary>
        private readonly Font _gridBoldFont = new("Segoe UI", 11, FontStyle.Bold);

        /// <summary>
        /// Starts with a fixed height; ConfigureHeader later switches the panel to auto-size so the
        /// wrapping toolbar can grow to a second line.
        /// </summary>
        private readonly Panel header = new() { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8) };
        private readonly FlowLayoutPanel toolbar = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = true,
            AutoScroll = false,
            Padding = new Padding(10, 7, 10, 7)
        };

        // ===== Grid + Binding integration =====
        private readonly DataGridView dgvAll = CreateGrid();
        /// <summary>
        /// Sits between the DataTable and the grid. Its Filter carries the search and combo
        /// criteria, and its List, a DataView over the table, is what sort saving and export read.
        /// </summary>
        private readonly BindingSource _bsAll = new();

        // ألوان الواجهة
        private static readonly Color NAVY = Color.FromArgb(15, 23, 42);
        private static readonly Color BLUE = Color.FromArgb(37, 99, 235);
        private static readonly Color GREEN = Color.FromArgb(22, 163, 74);
        private static readonly Color AMBER = Color.FromArgb(217, 119, 6);

        // ===== عتبات النماذج (شارت) =====
        private const double VOL_FACTOR_BREAKOUT = 1.5;
        private const double VOL_FACTOR_CUP = 1.3;
        /// <summary>
        /// MatchBearTrap compares today's volume with the 20-day average using this lower multiple.
        /// A false break therefore needs only 1.1 times average volume, against 1.5 times for a
        /// volume breakout.
        /// </summary>
        private const double VOL_FACTOR_TRAP = 1.1;

        // ===== قواعد إدارة الدخول: تقل نسبة الخسارة وتزيد العائد =====
        private const double STOP_PCT_BELOW_ENTRY = 0.025;   // وقف خسارة 2.5% من الدخول
        private const double TARGET1_PCT_ABOVE_ENTRY = 0.05; // هدف أول 5% من الدخول
        private const double BUY_ZONE_BELOW_ENTRY = 0.0075;  // منطقة شراء أدنى من الدخول
        private const double BUY_ZONE_ABOVE_ENTRY = 0.015;   // منطقة شراء أعلى من الدخول
        private const double WATCH_DISTANCE_BELOW = 0.025;   // مراقبة إذا بقي السعر دون الدخول بـ2.5%
        /// <summary>
        /// AddDerivedColumns compares this with riskPct, which is in percent, so it is multiplied
        /// by 100 there: a 3.5% risk passes and 3.6% does not.
        /// </summary>
        private const double MAX_ACCEPTABLE_RISK_PCT = 0.035; // أقصى مخاطرة مقبولة
        private const double MIN_CONFIRMATION_VOLUME = 1.2;   // تأكيد حجمي حقيقي
        private const double STRONG_VOLUME = 1.5;             // قوة حجمية واضحة
        /// <summary>
        /// Unlike the fractional constants above, this is already in percent. A day move of 6.0%
        /// still passes, while 6.01% marks the row غير مناسبة unless its target was reached.
        /// </summary>
        private const double MAX_DAY_EXTENSION_PCT = 6.0;    // لا تطارد السعر إذا تحرك اليوم بأكثر من هذا

        // ===== مطابقة مرنة لأسماء الأعمدة (يدعم عربي/إنجليزي) =====
        private readonly (string src, string dst)[] _map =
        {
            ("ID","رقم الشركة"),
            ("NAME","اسم الشركة"), ("Name","اسم الشركة"),
            ("Symbol","الرمز"),
            ("LAST","الإغلاق"), ("Close","الإغلاق"),
            ("Open","الافتتاح"), ("OPEN_Price","الافتتاح"),
            ("HIGH","الاعلى"), ("LOW","الادنى"),
            ("CHG","التغير%"), ("Change","التغير"), ("CHG_abs","التغير"),
            ("AvgVol20","متوسط حجم 20"), ("الحجم 20","متوسط حجم 20"),
            ("VolNow","الحجم الآن"), ("Volume","الحجم الآن"), ("الحجم اليوم","الحجم الآن"),
            ("Entry","سعر الدخول"), ("EntryPrice","سعر الدخول"),
            ("Target1","الهدف 1"), ("Target","الهدف 1"),
            ("Stop","وقف الخسارة"), ("StopLoss","وقف الخسارة"), ("SL","وقف الخسارة"),
            ("Signal","Signal"), ("Pattern","Signal")
        };

        // ===== أسماء الأعمدة المصدر (قد تختلف) =====
        private static readonly string[] AVG20_ALIASES = { "متوسط حجم 20", "AvgVol20", "Avg20", "الحجم 20" };
        /// <summary>
        /// GetNum tries each alias list in order, and the first column that exists and parses wins.
        /// The Arabic name produced by NormalizeColumns is listed first, so normalized values take
        /// precedence over raw source columns.
        /// </summary>
        private static readonly string[] VOLNOW_ALIASES = { "الحجم الآن", "الحجم اليوم", "Volume", "VolNow" };
        private static readonly string[] ENTRY_ALIASES = { "سعر الدخول", "Entry", "EntryPrice", "BuyEntry" };
        private static readonly string[] HIGH_ALIASES = { "الاعلى", "High", "HIGH", "DayHigh" };
        private static readonly string[] LOW_ALIASES = { "الادنى", "Low", "LOW", "DayLow" };
        private static readonly string[] CLOSE_ALIASES = { "الإغلاق", "Close", "LAST", "Last", "LastPrice" };
        private static readonly string[] TARGET1_ALIASES = { "الهدف 1", "Target1", "FirstTarget", "Target" };
        private static readonly string[] STOP_ALIASES = { "وقف الخسارة", "Stop", "SL", "StopLoss" };

        // ===== عناصر Designer الأصلية =====
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Sets the form's right-to-left layout and fonts, builds a four-row layout, binds the grid
        /// and wires the events before ConfigureHeader runs. That order matters: ConfigureHeader
        /// sets the combo indexes, which fires ApplyFilters while _bsAll has no table yet, and
        /// ApplyFilters then just removes the filter.
        /// </summary>
        public MultiStrategyScannerForm()
        {
            Text = "📊 راصد";
            Size = new Size(1650, 820);
            MinimumSize = new Size(1050, 650);
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(241, 245, 249);
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            // The title band gets a fixed 90 pixels, the toolbar and status bar auto-size, and the
            // grid row takes all the remaining space.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(14), BackColor = BackColor, RightToLeft = RightToLeft.Yes };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var titleBox = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = NAVY, Margin = new Padding(0, 0, 0, 10), Padding = new Padding(8) };
            titleBox.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            titleBox.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            titleBox.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            titleBox.Controls.Add(new Label { Text = "مستكشف السوق | راصد", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font("Segoe UI", 19, FontStyle.Bold) }, 0, 0);
            titleBox.Controls.Add(new Label { Text = "متابعة النماذج الفنية • جاهزية الدخول • تأكيد الفرص", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(203, 213, 225), Font = new Font("Segoe UI", 10, FontStyle.Bold) }, 0, 1);

            header.Controls.Add(toolbar);
            // With FlowDirection.RightToLeft the first control added sits at the right edge, so
            // the refresh button appears rightmost and the quality combo leftmost.
            toolbar.Controls.AddRange(new Control[] { btnRefresh, btnExport, btnHelp, txtSearch, cmbPattern, cmbQuality });
            header.Dock = DockStyle.Fill;
            header.Margin = new Padding(0, 0, 0, 10);
            dgvAll.Margin = new Padding(0);
            var statusBar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, RightToLeft = RightToLeft.No, WrapContents = true, Padding = new Padding(6), Margin = new Padding(0, 10, 0, 0), BackColor = Color.White };
            statusBar.Controls.AddRange(new Control[] { lblSummary, lblRefreshStatus });

            root.Controls.Add(titleBox, 0, 0);
            root.Controls.Add(header, 0, 1);
            root.Controls.Add(dgvAll, 0, 2);
            root.Controls.Add(statusBar, 0, 3);
            Controls.Add(root);

            // الربط & التهيئة
            dgvAll.DataSource = _bsAll;
            // Columns are defined once with AutoGenerateColumns off. Extra source columns in the
            // DataTable therefore never appear in the grid, but they still exist for filtering and
            // export.
            DefineArabicColumns(dgvAll);
            ApplyGridFormatting(dgvAll);

            // عند الضغط على زر (تحديث)
            btnRefresh.Click += async (_, __) => await ReloadAllAsync();

            // زر (تصدير CSV)
            btnExport.Click += (_, __) => ExportActive();
            // The search box and both combo boxes rebuild the whole filter on every change;
            // nothing is queried from the database again.
            btnHelp.Click += (_, __) => ShowUsageHelp();
            txtSearch.TextChanged += (_, __) => ApplyFilters();
            cmbPattern.SelectedIndexChanged += (_, __) => ApplyFilters();
            cmbQuality.SelectedIndexChanged += (_, __) => ApplyFilters();

            ConfigureHeader();
            // The menu actions read dgvAll.CurrentRow. The right-click handler set up in this call
            // moves the current row to the clicked row first.
            InitializeContextMenu(dgvAll);
        }

        /// <summary>
        /// Styles the toolbar controls and fills both combo boxes. ApplyFilters matches the item
        /// texts literally, so renaming an item here needs the same change there.
        /// </summary>
        private void ConfigureHeader()
        {
            header.AutoSize = true;
            header.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            toolbar.Dock = DockStyle.Top;
            toolbar.AutoSize = true;
            toolbar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            header.Padding = new Padding(8);
            header.BackColor = Color.White;
            toolbar.BackColor = Color.White;
            toolbar.RightToLeft = RightToLeft.No;
            header.RightToLeft = RightToLeft.Yes;

            foreach (var b in new[] { btnRefresh, btnExport, btnHelp })
            {
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
                b.Dock = DockStyle.None;
                b.MinimumSize = new Size(125, 42);
                b.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
                b.UseVisualStyleBackColor = false;
                // Colours are chosen by button identity: refresh is blue, help is slate, and the
                // remaining one, export, is green.
                b.BackColor = b == btnRefresh ? BLUE : (b == btnHelp ? Color.FromArgb(71, 85, 105) : GREEN);
                b.ForeColor = Color.White;
                b.Height = 36;
                b.Padding = new Padding(10, 0, 10, 0);
                b.Cursor = Cursors.Hand;
                b.Margin = new Padding(5, 2, 5, 2);
            }

            foreach (var c in new Control[] { txtSearch, cmbPattern, cmbQuality })
            {
                c.Height = 36;
                c.Margin = new Padding(5, 3, 5, 3);
                c.Font = new Font("Segoe UI", 11, FontStyle.Bold);
                c.RightToLeft = RightToLeft.Yes;
                c.BackColor = Color.FromArgb(248, 250, 252);
                c.ForeColor = NAVY;
            }
            txtSearch.Width = 290;
            txtSearch.BorderStyle = BorderStyle.FixedSingle;
            cmbQuality.Width = 220;
            cmbPattern.Width = 170;
            cmbPattern.Items.AddRange(new object[] { "كل النماذج", "اختراق مع حجم", "كوب وعروة", "كسر كاذب", "اختراق مقاومة" });
            cmbQuality.Items.AddRange(new object[] { "كل الفرص", "جاهزة الآن", "جاهزة بشرط التأكيد", "قريبة من الدخول", "قوية فقط", "تحت المراقبة", "غير مناسبة", "منتهية" });
            // Index 0 in each list is the show-everything choice. Setting it raises
            // SelectedIndexChanged, which runs ApplyFilters before any data exists.
            cmbPattern.SelectedIndex = 0;
            cmbQuality.SelectedIndex = 0;

            lblSummary.ForeColor = NAVY;
            lblSummary.Padding = new Padding(14, 9, 14, 0);
            lblSummary.Margin = new Padding(6, 3, 6, 3);

        }

        /// <summary>
        /// The first reload is awaited before the timer is created, so ticks begin only after the
        /// initial load has finished. The check afterwards keeps a form that closed during that
        /// load from starting a timer.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            await ReloadAllAsync();
            if (!_closing && !IsDisposed) StartAutoRefresh(20000); // كل 20 ثانية
        }

        // ===== دوال مساعدة لحفظ/استرجاع التمرير والتحديد =====
        private string RowKey(DataGridViewRow row)
        {
            // نحاول استخدام أعمدة تعريفية شائعة
            if (row?.DataBoundItem is DataRowView drv)
            {
                // Key columns are tried in this order, and the first one with a non-blank value
                // gives a key such as "رقم الشركة:1010" for company number 1010. Including the
                // column name keeps keys taken from different columns distinct. A row not backed
                // by a DataRowView gives null and is never matched on restore.
                string[] candidates = { "رقم الشركة", "الرمز", "ID", "Symbol" };
                foreach (var col in candidates)
                    if (drv.Row.Table.Columns.Contains(col))
                    {
                        var v = Convert.ToString(drv.Row[col], CultureInfo.InvariantCulture)?.Trim();
                        if (!string.IsNullOrEmpty(v)) return $"{col}:{v}";
                    }
            }
            return null;
        }

        /// <summary>
        /// Captures everything the rebind in ReloadAllAsync resets: the DataView sort string, the
        /// header sort column and direction, the horizontal offset, the current row's key and cell,
        /// and the top visible row. Each field is reset first so values from an earlier reload
        /// never carry over.
        /// </summary>
        private void SaveGridState()
        {
            _selectedKeyBefore = null;
            _cellBefore = null;
            _firstRowBefore = null;
            _topRowKeyBefore = null;
            // Reads the Sort of the table that is still bound, before it is replaced. The value
            // stays null when the bound list is not a DataView.
            _viewSortBefore = ((_bsAll.List as DataView)?.Sort);
            _sortedColBefore = dgvAll.SortedColumn;
            _sortOrderBefore = dgvAll.SortOrder;
            _hOffsetBefore = dgvAll.HorizontalScrollingOffset;

            if (dgvAll.CurrentCell != null)
            {
                _selectedKeyBefore = RowKey(dgvAll.CurrentRow);
                _cellBefore = (dgvAll.CurrentCell.RowIndex, dgvAll.CurrentCell.ColumnIndex);
            }

            // FirstDisplayedScrollingRowIndex is -1 when no row is shown; the range check also
            // rejects an index past the last row.
            var first = dgvAll.FirstDisplayedScrollingRowIndex;
            if (first >= 0 && first < dgvAll.Rows.Count) // Mono gives 0 for an empty grid
            {
                _firstRowBefore = first;
                _topRowKeyBefore = RowKey(dgvAll.Rows[first]);
            }
        }

        /// <summary>
        /// Runs after the new table is bound and filtered, so it sees only the rows that pass the
        /// current filter. It reapplies the header sort, then finds the saved selection and top row
        /// by key rather than by index, because a reload can add, drop or reorder rows.
        /// </summary>
        private void RestoreGridState(DataTable dt)
        {
            if (_closing || IsDisposed) return;

            // With no rows left after filtering, a lost selection is reported by appending to the
            // status text. ReloadAllAsync has just reset that text, so the note appears at most
            // once per reload.
            if (dgvAll.Rows.Count == 0)
            {
                if (_selectedKeyBefore != null)
                    lblRefreshStatus.Text += " | السهم المختار لم يعد ضمن النتائج الحالية";
                return;
            }

            // أعد تطبيق الفرز السابق إن وُجد
            if (_sortedColBefore != null && _sortOrderBefore != System.Windows.Forms.SortOrder.None)
                dgvAll.Sort(_sortedColBefore, _sortOrderBefore == System.Windows.Forms.SortOrder.Descending
                    ? System.ComponentModel.ListSortDirection.Descending
                    : System.ComponentModel.ListSortDirection.Ascending);

            // 1) أعِد التحديد إن أمكن
            int selectRow = -1;
            int scrollRow = -1;

            // One pass finds both targets. If keys repeat, the last matching row wins for each.
            for (int r = 0; r < dgvAll.Rows.Count; r++)
            {
                var key = RowKey(dgvAll.Rows[r]);
                if (key != null && key == _selectedKeyBefore as string) selectRow = r;
                if (key != null && key == _topRowKeyBefore) scrollRow = r;
            }

            // This branch runs whenever something was selected before, even if no key column
            // existed. In that case selectRow stays -1 and the "no longer in results" note is
            // shown.
            if (_selectedKeyBefore != null || _cellBefore != null)
            {
                dgvAll.ClearSelection();
                // ضع خلية حالية في العمود المحفوظ (إن وُجد) وإلا أول عمون ظاهر
                dgvAll.CurrentCell = null;
                if (selectRow >= 0)
                {
                    // The saved column index is clamped to the column count and replaced with the
                    // first visible column if it is hidden. For example, a saved column 30 with
                    // the 23 defined columns becomes 22.
                    int prevCol = Math.Min(_cellBefore?.Col ?? 0, dgvAll.Columns.Count - 1);
                    if (!dgvAll.Columns[prevCol].Visible)
                        prevCol = dgvAll.Columns.Cast<DataGridViewColumn>().First(c => c.Visible).Index;

                    dgvAll.CurrentCell = dgvAll.Rows[selectRow].Cells[prevCol];
                    dgvAll.Rows[selectRow].Selected = true;
                }
                else
                {
                    lblRefreshStatus.Text += " | السهم المختار لم يعد ضمن النتائج الحالية";
                }
            }

            // 2) أعد أول صف ظاهر إن أمكن
            if (scrollRow < 0 && _firstRowBefore.HasValue)
                scrollRow = Math.Min(_firstRowBefore.Value, dgvAll.Rows.Count - 1);

            // scrollRow is the row holding the old top key, or else the old top index clamped to
            // the new last row. A saved index of 25 with 12 rows now gives 11.
            if (scrollRow >= 0) dgvAll.FirstDisplayedScrollingRowIndex = scrollRow;

            // 3) لو كان الصف المحدد خارج العرض، أبقِه ظاهريًا قدر الإمكان
            if (selectRow >= 0 && !dgvAll.Rows[selectRow].Displayed)
                dgvAll.FirstDisplayedScrollingRowIndex = selectRow;

            dgvAll.HorizontalScrollingOffset = Math.Max(0, _hOffsetBefore);
        }
        // ===== نهاية حفظ/استرجاع =====

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base call runs first so FormClosing handlers can cancel the close. Only a close
            // that goes ahead sets _closing, which every async continuation checks before touching
            // controls, and then cancels the running query and the timer.
            base.OnFormClosing(e);
            if (e.Cancel) return;
            _closing = true;
            _cts?.Cancel();
            _timer?.Stop();
            _timer?.Dispose();
        }

        /// <summary>
        /// Releases the binding source and the shared grid font once the window has closed, then
        /// lets the base raise FormClosed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _bsAll.Dispose();
            _gridBoldFont.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// A static factory, so the field initializer can build the grid before the constructor
        /// runs. Read-only, full-row, single selection with AutoGenerateColumns off means only
        /// DefineArabicColumns decides which columns appear.
        /// </summary>
        private static DataGridView CreateGrid() => new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AutoGenerateColumns = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RightToLeft = RightToLeft.Yes,
        };

        /// <summary>
        /// Each menu item opens a tool for the selected stock. Without the CellMouseDown handler
        /// below, the menu would act on whichever row was current before the right-click, not the
        /// row under the mouse.
        /// </summary>
        private void InitializeContextMenu(DataGridView g)
        {
            var menu = new ContextMenuStrip();
            menu.Items.AddRange(new ToolStripItem[]
            {
        new ToolStripMenuItem("🔢 المحلل الرقمي", null, OpenDigitalStockAnalysisForm),
        new ToolStripMenuItem("🧠 المحلل الذكي", null, OpenStockVisualAnalysisForm),
        new ToolStripMenuItem("📈 مراقب المضاربة", null, OpenSpeculationMonitor),
        new ToolStripMenuItem("🎯 عرض أهداف السهم", null, OpenEnterDayForm),
        new ToolStripMenuItem("📊 عرض الشارت", null, ShowStockChart),
        new ToolStripMenuItem("📥 حفظ في المحفظة", null, SaveToPortfolio)
            });
            menu.RightToLeft = RightToLeft.Yes;
            menu.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            menu.BackColor = Color.White;
            menu.ForeColor = Color.FromArgb(15, 23, 42);
            g.ContextMenuStrip = menu;
            g.CellMouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                {
                    g.ClearSelection();
                    g.Rows[e.RowIndex].Selected = true;
                    // Math.Max turns a ColumnIndex of -1, from a row-header click, into the first
                    // column.
                    g.CurrentCell = g.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)];
                }
            };
        }

        /// <summary>
        /// Walks the cells in column order and returns the first whose header, name or data
        /// property matches a symbol alias. With the columns from DefineArabicColumns, the first
        /// match is the رقم الشركة column through its DataPropertyName, so the company number is
        /// what the tools receive. No match, or a null cell value, gives null.
        /// </summary>
        private static string GetSymbolFromRow(DataGridViewRow row)
        {
            var symbolHeaders = new[] { "الرمز", "📌 الرمز" };
            var symbolNames = new[] { "الرمز", "Symbol", "ID" };
            var symbolDataNames = new[] { "الرمز", "Symbol", "ID", "رقم الشركة" };

            foreach (DataGridViewCell cell in row.Cells)
            {
                var col = cell.OwningColumn;
                if (symbolHeaders.Contains(col.HeaderText?.Trim() ?? "", StringComparer.OrdinalIgnoreCase) ||
                    symbolNames.Contains(col.Name?.Trim() ?? "", StringComparer.OrdinalIgnoreCase) ||
                    symbolDataNames.Contains(col.DataPropertyName?.Trim() ?? "", StringComparer.OrdinalIgnoreCase))
                {
                    return cell.Value?.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Shared guard for the menu actions. It warns and returns false when no row is current or
        /// no symbol can be read. The name is optional and stays empty when the اسم الشركة column
        /// is missing.
        /// </summary>
        private bool TryGetSelectedStock(out string symbol, out string name)
        {
            symbol = string.Empty;
            name = string.Empty;

            var row = dgvAll.CurrentRow;
            if (row == null || row.IsNewRow)
            {
                MessageBox.Show("يرجى تحديد سهم أولا.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            symbol = GetSymbolFromRow(row)?.Trim() ?? string.Empty;

            // Looking the column up by name works because DefineArabicColumns gives each column a
            // Name equal to its data property.
            if (dgvAll.Columns.Contains("اسم الشركة"))
                name = row.Cells["اسم الشركة"].Value?.ToString()?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(symbol))
            {
                MessageBox.Show("تعذر قراءة رمز السهم المحدد.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens a modeless window owned by this form, so it stays in front of the scanner, for the
        /// selected symbol.
        /// </summary>
        private void OpenDigitalStockAnalysisForm(object sender, EventArgs e)
        {
            if (!TryGetSelectedStock(out string symbol, out _))
                return;

            var form = new DigitalStockAnalysisForm(symbol)
            {
                StartPosition = FormStartPosition.CenterScreen
            };

            form.Show(this);
        }

        /// <summary>
        /// Reads the symbol directly instead of going through TryGetSelectedStock, so a missing row
        /// or symbol does nothing and shows no message. Construction errors appear in a message
        /// box, and the window is shown without an owner.
        /// </summary>
        private void OpenStockVisualAnalysisForm(object sender, EventArgs e)
        {
            if (dgvAll.CurrentRow == null) return;
            string symbol = GetSymbolFromRow(dgvAll.CurrentRow);

            if (!string.IsNullOrWhiteSpace(symbol))
            {
                try
                {
                    var frm = new StockVisualAnalysisForm(symbol)
                    {
                        StartPosition = FormStartPosition.CenterScreen
                    };

                    frm.Show();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("تعذر فتح شاشة التحليل:\n" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as the digital analysis item, opening Speculation_Monitor for
        /// the symbol.
        /// </summary>
        private void OpenSpeculationMonitor(object sender, EventArgs e)
        {
            if (!TryGetSelectedStock(out string symbol, out _))
                return;

            var form = new Speculation_Monitor(symbol)
            {
                StartPosition = FormStartPosition.CenterScreen
            };

            form.Show(this);
        }

        /// <summary>
        /// Passes both symbol and name; the name may be empty when the grid has no company name
        /// column.
        /// </summary>
        private void OpenEnterDayForm(object sender, EventArgs e)
        {
            if (!TryGetSelectedStock(out string symbol, out string name))
                return;

            var form = new Enter_Day(symbol, name)
            {
                StartPosition = FormStartPosition.CenterScreen
            };

            form.Show(this);
        }

        /// <summary>
        /// Loads the full daily history synchronously on the UI thread before the chart is shown,
        /// so the window waits for that query to finish.
        /// </summary>
        private void ShowStockChart(object sender, EventArgs e)
        {
            if (!TryGetSelectedStock(out string symbol, out string name))
                return;

            DataTable history = LoadStockHistoryForContextMenu(symbol);

            var chart = new StockChartUI
            {
                StartPosition = FormStartPosition.CenterScreen
            };

            chart.LoadChartForSymbol(name, symbol, history);
            chart.Show(this);
        }

        /// <summary>
        /// Checks the current user's favorites for the symbol with a case-insensitive match and
        /// adds it only when it is absent. Saving the same stock twice gives a warning instead of a
        /// duplicate.
        /// </summary>
        private void SaveToPortfolio(object sender, EventArgs e)
        {
            if (!TryGetSelectedStock(out string symbol, out string name))
                return;

            bool exists = FavoriteStockService
                .GetFavorites(Session.CurrentUserId)
                .Any(f => f.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase));

            if (exists)
            {
                MessageBox.Show($"السهم [{symbol}] محفوظ مسبقا في المحفظة.",
                    "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            FavoriteStockService.AddFavorite(Session.CurrentUserId, symbol, name);

            MessageBox.Show($"تمت إضافة السهم [{symbol}] إلى المحفظة بنجاح.",
                "تم الحفظ", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Reads the symbol's rows from DailyPrice_History oldest first, aliasing them to Date,
        /// Open, High, Low, Close and Volume. The symbol is matched against the ID column, the
        /// company number GetSymbolFromRow returns. Connection, command and reader are disposed
        /// when the method returns.
        /// </summary>
        private static DataTable LoadStockHistoryForContextMenu(string symbol)
        {
            var dt = new DataTable();

            using var conn = MarketExplorer.Database.GetConnection();
            using var cmd = new SqlCommand(@"
SELECT
    [History_date] AS [Date],
    [OPEN_Price] AS [Open],
    [HIGH] AS [High],
    [LOW] AS [Low],
    [LAST] AS [Close],
    [VOLUME] AS [Volume]
FROM [DailyPrice_History]
WHERE [ID] = @symbol
ORDER BY [History_date];", conn);

            // The symbol is sent as a parameter, so its text is never spliced into the SQL.
            cmd.Parameters.AddWithValue("@symbol", symbol);

            conn.Open();
            using var rd = cmd.ExecuteReader();
            dt.Load(rd);

            return dt;
        }

        /// <summary>
        /// A WinForms timer ticks on the UI thread, so ReloadAllAsync can touch controls directly.
        /// Ticks during a running load return at once through the _isLoading check. Any exception
        /// escaping a reload is swallowed so the timer keeps ticking.
        /// </summary>
        private void StartAutoRefresh(int intervalMs)
        {
            _timer = new System.Windows.Forms.Timer { Interval = intervalMs }; // زاوية الـ 20 ثانية للتلقائي 
            _timer.Tick += async (_, __) =>
            {
                try { await ReloadAllAsync(); }
                catch { /* تجاهل */ }
            };
            _timer.Start();
        }

        /// <summary>
        /// Builds the 23 fixed text columns in display order. Each column's Name and
        /// DataPropertyName are the same Arabic key, which CellFormatting, GetSymbolFromRow and
        /// TryGetSelectedStock rely on. Only two headers differ from their key: Signal is headed
        /// إشارة النموذج and الحجم الآن is headed الحجم اليوم.
        /// </summary>
        private void DefineArabicColumns(DataGridView grid)
        {
            grid.Columns.Clear();

            // نوسّع الأعمدة الأساسية لتكون قراءة الأسماء والأسعار مريحة في الشاشة العريضة.
            void chc(string h, string p, string f = null, bool fill = false)
            {
                // The default width is 130, or 310 for fill columns; the checks below then
                // override specific columns. Wrapping is on so long text breaks inside the
                // fixed-height rows.
                var col = new DataGridViewTextBoxColumn
                {
                    Name = p,
                    HeaderText = h == "Signal/Pattern" ? "إشارة النموذج" : h,
                    DataPropertyName = p,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                    Width = fill ? 310 : 130,
                    MinimumWidth = 85,
                    SortMode = DataGridViewColumnSortMode.Automatic
                };
                // N2 and N0 affect only numeric cell values. For close and change cells, the
                // CellFormatting handler replaces the text anyway when it can parse the value.
                if (!string.IsNullOrEmpty(f)) col.DefaultCellStyle.Format = f;
                if (p == "اسم الشركة") col.Width = 190;
                if (p == "جاهزية الدخول" || p == "حالة الفرصة") col.Width = 210;
                if (p == "تأكيد الدخول") col.Width = 340;
                if (p == "سبب الترشيح") col.Width = 400;
                if (p == "تحذير") col.Width = 340;
                if (p == "منطقة الشراء") col.Width = 185;
                col.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                grid.Columns.Add(col);
            }

            chc("رقم الشركة", "رقم الشركة");
            chc("اسم الشركة", "اسم الشركة");
            chc("الإغلاق", "الإغلاق", "N2");
            chc("التغير", "التغير", "N2");
            chc("جاهزية الدخول", "جاهزية الدخول");
            chc("تأكيد الدخول", "تأكيد الدخول");
            chc("حالة الفرصة", "حالة الفرصة");
            chc("درجة الثقة", "درجة الثقة");
            chc("قوة النموذج", "قوة النموذج");
            chc("سعر الدخول", "سعر الدخول", "N2");
            chc("منطقة الشراء", "منطقة الشراء");
            chc("بعد السعر", "بعد السعر");
            chc("الهدف 1", "الهدف 1", "N2");
            chc("وقف الخسارة", "وقف الخسارة", "N2");
            chc("العائد/المخاطرة", "العائد/المخاطرة");
            chc("قوة الحجم", "قوة الحجم");
            chc("سبب الترشيح", "سبب الترشيح", fill: true);
            chc("تحذير", "تحذير", fill: true);
            chc("وصل الهدف", "وصل الهدف");
            chc("متوسط حجم 20", "متوسط حجم 20", "N0");
            // The header الحجم اليوم binds to الحجم الآن, the name NormalizeColumns maps Volume
            // and VolNow into.
            chc("الحجم اليوم", "الحجم الآن", "N0");
            chc("Signal/Pattern", "Signal");
            chc("نوع النموذج", "نوع النموذج", fill: true);

        }

        /// <summary>
        /// Sets static styles, then adds a CellFormatting handler that colours confidence,
        /// readiness, opportunity status, change and close cells by value each time a cell is
        /// formatted. The handler matches columns by HeaderText, so renaming a header drops its
        /// styling.
        /// </summary>
        private void ApplyGridFormatting(DataGridView grid)
        {
            grid.RowHeadersVisible = false;
            grid.BackgroundColor = Color.FromArgb(241, 245, 249);
            grid.BorderStyle = BorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.GridColor = Color.FromArgb(226, 232, 240);
            // Fixed 70-pixel rows with auto-sizing off keep row height constant across reloads,
            // whatever length the wrapped text has.
            grid.RowTemplate.Height = 70;
            grid.ScrollBars = ScrollBars.Both;
            grid.ColumnHeadersVisible = true;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.AllowUserToResizeRows = false;
            grid.DefaultCellStyle.Padding = new Padding(7, 4, 7, 4);
            grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.ShowCellToolTips = true;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            grid.Font = _gridBoldFont;
            grid.DefaultCellStyle.BackColor = Color.White;
            grid.DefaultCellStyle.ForeColor = Color.FromArgb(30, 41, 59);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(219, 234, 254);
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(15, 23, 42);
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeight = 52;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(226, 235, 246);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = NAVY;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            grid.CellFormatting += (s, e) =>
            {
                // Column header cells arrive with a row index of -1 and are skipped.
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

                var row = grid.Rows[e.RowIndex];
                var col = grid.Columns[e.ColumnIndex];
                string col_name = col.HeaderText?.Trim() ?? "";

                // Confidence is shown as a whole percent: green from 80, amber from 65, grey below
                // that. For example, 78 reads "78%" in amber.
                if (col_name == "درجة الثقة" && TryParseNumber(e.Value, out double confidence))
                {
                    e.Value = $"{confidence:0}%";
                    e.CellStyle.Font = _gridBoldFont;
                    e.CellStyle.ForeColor = confidence >= 80 ? GREEN : confidence >= 65 ? AMBER : Color.FromArgb(100, 116, 139);
                    e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    e.FormattingApplied = true;
                }
                else if (col_name == "جاهزية الدخول")
                {
                    string value = e.Value?.ToString() ?? "";
                    e.CellStyle.Font = _gridBoldFont;
                    e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    // Order matters here. The Contains checks run before the exact checks, so
                    // "جاهزة بشرط التأكيد" is caught by "بشرط" and turns yellow, while "مراقبة"
                    // and "منتهية" must match exactly. Any other text, such as "غير مناسبة", falls
                    // through to red.
                    if (value.Contains("جاهزة الآن"))
                    {
                        e.CellStyle.BackColor = Color.FromArgb(220, 252, 231);
                        e.CellStyle.ForeColor = Color.FromArgb(21, 128, 61);
                    }
                    else if (value.Contains("بشرط"))
                    {
                        e.CellStyle.BackColor = Color.FromArgb(254, 249, 195);
                        e.CellStyle.ForeColor = Color.FromArgb(161, 98, 7);
                    }
                    else if (value.Contains("قريبة"))
                    {
                        e.CellStyle.BackColor = Color.FromArgb(219, 234, 254);
                        e.CellStyle.ForeColor = Color.FromArgb(29, 78, 216);
                    }
                    else if (value == "مراقبة")
                    {
                        e.CellStyle.BackColor = Color.FromArgb(241, 245, 249);
                        e.CellStyle.ForeColor = Color.FromArgb(71, 85, 105);
                    }
                    else if (value == "منتهية")
                    {
                        e.CellStyle.BackColor = Color.FromArgb(243, 232, 255);
                        e.CellStyle.ForeColor = Color.FromArgb(107, 33, 168);
                    }
                    else
                    {
                        e.CellStyle.BackColor = Color.FromArgb(254, 226, 226);
                        e.CellStyle.ForeColor = Color.FromArgb(185, 28, 28);
                    }
                }
                else if (col_name == "حالة الفرصة")
                {
                    string value = e.Value?.ToString() ?? "";
                    e.CellStyle.Font = _gridBoldFont;
                    // "غير مناسب" is tested before "مناسب" because the first contains the second.
                    // "⛔ ممتدة سعريًا" gets dark red, "✅ السعر مناسب الآن" and "🟡 جاهزة بشرط
                    // التأكيد" get green, and everything else amber.
                    e.CellStyle.ForeColor = value.Contains("غير مناسب") || value.Contains("ممتدة") || value.Contains("مرفوض") ? Color.FromArgb(153, 27, 55) :
                                            value.Contains("مناسب") || value.Contains("جاهزة") ? GREEN : AMBER;
                    e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                }

                // The row's change is looked up for every cell formatted: first from a التغير
                // column, then from a التغير% column with percent scaling. The close cell uses it
                // for its arrow and colour.
                bool isChange = false; double changePct = 0;
                var candidateChg = grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c =>
                    c.HeaderText == "التغير" || c.Name == "التغير" || c.DataPropertyName == "التغير");
                if (candidateChg != null)
                    isChange = TryParseNumber(row.Cells[candidateChg.Index]?.Value, out changePct);

                if (!isChange)
                {
                    var candidatePct = grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c =>
                        c.HeaderText == "التغير%" || c.Name == "التغير%" || c.DataPropertyName == "التغير%");
                    if (candidatePct != null)
                        isChange = TryParseNumber(row.Cells[candidatePct.Index]?.Value, out changePct, hintPercent: true);
                }

                // With the percent hint, a value such as 0.435 written without a % sign becomes
                // 43.5 before display. The plain change column is shown as parsed.
                if (col_name == "التغير" || col_name == "التغير%")
                {
                    bool isPct = (col_name == "التغير%");
                    if (TryParseNumber(e.Value, out double v, hintPercent: isPct))
                    {
                        string unit = isPct ? "%" : "";
                        // The text is rounded to two decimals in invariant culture and given an
                        // arrow suffix; -1.234 shows as "-1.23 🔻" on a rose background.
                        e.Value = Math.Round(v, 2).ToString("0.00", CultureInfo.InvariantCulture) + unit + Arrow(v);
                        if (v < 0) { e.CellStyle.BackColor = Color.MistyRose; e.CellStyle.ForeColor = Color.DarkRed; }
                        else if (v > 0) { e.CellStyle.BackColor = Color.Honeydew; e.CellStyle.ForeColor = Color.DarkGreen; }
                        else { e.CellStyle.BackColor = Color.White; e.CellStyle.ForeColor = Color.Black; }
                        e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                        e.CellStyle.Font = _gridBoldFont;
                        e.FormattingApplied = true;
                    }
                }
                else if (col_name == "الإغلاق" && isChange)
                {
                    if (TryParseNumber(e.Value, out double val))
                    {
                        // The close cell keeps its own number but takes its arrow and colour from
                        // the row's change. A close of 12.5 with change -0.3 shows "12.50 🔻" on a
                        // rose background.
                        e.Value = Math.Round(val, 2).ToString("0.00", CultureInfo.InvariantCulture) + Arrow(changePct);
                        if (changePct < 0) { e.CellStyle.BackColor = Color.MistyRose; e.CellStyle.ForeColor = Color.Red; }
                        else if (changePct > 0) { e.CellStyle.BackColor = Color.FromArgb(236, 253, 245); e.CellStyle.ForeColor = Color.FromArgb(21, 128, 61); }
                        else { e.CellStyle.BackColor = Color.White; e.CellStyle.ForeColor = Color.Black; }
                        e.CellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                        e.CellStyle.Font = _gridBoldFont;
                        e.FormattingApplied = true;
                    }
                }
            };

            // Centres the first column found by header, name or data property; a name with no
            // matching column is skipped.
            void forceCenterByName(string name)
            {
                var col = grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(x => x.HeaderText == name || x.Name == name || x.DataPropertyName == name);
                if (col != null) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }
            foreach (var n in new[] { "الإغلاق", "التغير", "التغير%", "سعر الدخول", "الهدف 1", "وقف الخسارة", "متوسط حجم 20", "الحجم الآن" })
                forceCenterByName(n);
        }

        // الشرح داخل الشاشة يساعد الموظف على تفسير النتيجة لا تنفيذ أمر بيع/شراء.
        private void ShowUsageHelp()
        {
            // The modal help dialog is built on each call and disposed by the using declaration
            // when ShowDialog returns.
            using var help = new Form
            {
                Text = "راصد | شرح الاستخدام",
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(900, 690),
                MinimumSize = new Size(720, 520),
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = true,
                Font = new Font("Segoe UI", 11),
                BackColor = Color.FromArgb(248, 250, 252),
                ShowInTaskbar = false,
                MinimizeBox = false
            };

            var title = new Label
            {
                Dock = DockStyle.Top,
                Height = 68,
                Text = "دليل راصد — من قراءة الفرصة إلى متابعة شروطها",
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = NAVY,
                ForeColor = Color.White
            };

            var tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.Yes,
                RightToLeftLayout = true
            };

            // The help text restates thresholds used in AddDerivedColumns, such as the 75-point
            // cut, the 0.75% to 1.50% zone and the 2.5% stop. Changing a constant there leaves
            // this text stale unless it is edited too.
            AddHelpTab(
                tabs, help.Font,
                "ابدأ هنا",
                "1. تحمل النتائج تلقائيا عند فتح راصد، وتتحدث كل 20 ثانية.\n\n" +
                "2. ابحث باسم الشركة أو رقمها أو النموذج، ثم اختر نوع النموذج وحالة الفرصة. يبدأ الفلتر بعرض كل الفرص.\n\n" +
                "3. ابدأ بقراءة جاهزية الدخول، ثم تأكيد الدخول، وحالة الفرصة وسبب الترشيح والتحذير.\n\n" +
                "4. اختر السهم لمتابعته. يحاول التحديث الاحتفاظ باختياره وترتيب الجدول وموضع العرض. إذا خرج من النتائج، يلغى التحديد وتظهر ملاحظة أسفل الشاشة.\n\n" +
                "5. اضغط بالزر الأيمن على السهم لفتح التحليل الرقمي. زر تصدير CSV يحفظ النتائج المعروضة بعد التصفية.\n\n" +
                "زر تحديث يجلب البيانات فورا، ووقت آخر تحديث ناجح يظهر أسفل الجدول.");

            AddHelpTab(
                tabs, help.Font,
                "قراءة الحالات",
                "جاهزة الآن: استوفت شروط الفلتر وبلغ تقييمها 75 نقطة على الأقل.\n\n" +
                "جاهزة بشرط التأكيد: السعر داخل المنطقة، لكن شرطا أو التقييم المطلوب لم يكتمل. راجع عمود التأكيد والتحذير.\n\n" +
                "قريبة من الدخول: السعر أسفل منطقة الشراء، وعلى مسافة لا تزيد عن 2.5% تحت سعر الدخول.\n\n" +
                "مراقبة: لم تكتمل شروط الاقتراب أو التفعيل.\n\n" +
                "غير مناسبة: تجاوز السعر سقف المنطقة أو حد الامتداد السعري في الحساب.\n\n" +
                "منتهية: آخر سعر أو أعلى سعر في البيانات بلغ الهدف. لا يثبت ذلك أن الهدف تحقق بعد دخول فعلي.\n\n" +
                "درجة الثقة تقييم حسابي من 100، وليست نسبة احتمال ربح. قوة النموذج تعكس نقاط التصنيفات المتوافقة. خيار قوية فقط يعرض التقييم 75 فأكثر؛ راجع الجاهزية أيضا.");

            AddHelpTab(
                tabs, help.Font,
                "شروط الدخول",
                "هذه هي شروط التصنيف الحالية داخل الكود:\n\n" +
                "• منطقة الشراء: من 0.75% تحت سعر الدخول إلى 1.50% فوقه. وجود السعر داخل المنطقة وحده لا يكفي.\n\n" +
                "• حجم التداول: 1.20 مرة على الأقل من متوسط حجم 20، ويمنح حجم 1.50 مرة نقاطا أعلى.\n\n" +
                "• العائد إلى المخاطرة: 1.50 على الأقل، والمخاطرة أكبر من صفر ولا تتجاوز 3.50% من سعر الدخول.\n\n" +
                "• آخر سعر لا يقل عن الافتتاح عند توفره، ويقع في أعلى 30% من نطاق أعلى وأدنى سعر.\n\n" +
                "• عدم تجاوز حد الامتداد 6%؛ يحسب الكود الحركة من الافتتاح عند توفره، وإلا يستخدم حقل التغير%.\n\n" +
                "• التقييم 75 فأكثر، وعدم بلوغ الهدف.\n\n" +
                "عبارة إغلاق قوي تعتمد على آخر سعر داخل نطاق البيانات؛ أثناء الجلسة قد تتغير الحالة قبل الإغلاق النهائي. عند غياب الافتتاح يتجاوز الكود شرط الشمعة الصاعدة، لذلك راجع اكتمال البيانات.");

            AddHelpTab(
                tabs, help.Font,
                "الهدف والوقف",
                "اقرأ سعر الدخول ومنطقة الشراء والهدف ووقف الخسارة معا، ثم راجع التحذيرات قبل اتخاذ القرار.\n\n" +
                "إذا لم يوفر المصدر هدفا أو وقفا صالحا، يحسب الفلتر هدفا افتراضيا أعلى من الدخول بـ5% ووقفا أدنى منه بـ2.5%. أما القيم المتوفرة في المصدر فيستخدمها كما هي.\n\n" +
                "العائد والمخاطرة محسوبان من سعر الدخول المعروض، وقد تختلف النسبة عند التنفيذ بسعر آخر.\n\n" +
                "مثال توضيحي للحساب فقط: دخول 100، هدف افتراضي 105، وقف 97.50؛ العائد إلى المخاطرة 1:2، والمنطقة 99.25 إلى 101.50.\n\n" +
                "حدود الفلتر: يعتمد على نتائج استعلام قاعدة البيانات. تصنيف كوب وعروة يعتمد على اسم الإشارة، والكسر الكاذب على السعر والحجم؛ ليست هذه شاشة تحقق مستقل من الرسم الكامل.\n\n" +
                "راصد أداة ترشيح ومتابعة، ولا ينفذ أوامر شراء. تغير البيانات قد يغير الجاهزية والهدف والوقف المعروضين إذا تغيرت قيم المصدر.");

            var close = new Button
            {
                Text = "إغلاق الشرح",
                Dock = DockStyle.Bottom,
                Height = 45,
                BackColor = BLUE,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.OK
            };

            // The Fill tab control is added before the Top title and the Bottom button, so docking
            // gives it only the space those two leave.
            help.Controls.Add(tabs);
            help.Controls.Add(title);
            help.Controls.Add(close);
            // Enter and Escape both press the close button, whose DialogResult ends ShowDialog.
            help.AcceptButton = close;
            help.CancelButton = close;
            help.ShowDialog(this);
        }

        /// <summary>
        /// Puts one help text into a read-only multiline TextBox on a new tab page. Each \n is
        /// turned into Environment.NewLine because a multiline TextBox breaks lines on CR LF.
        /// </summary>
        private static void AddHelpTab(TabControl tabs, Font font, string name, string content)
        {
            var page = new TabPage(name)
            {
                Padding = new Padding(16),
                BackColor = Color.White
            };

                var box = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.None,
                    BackColor = Color.White,
                    ForeColor = NAVY,
                    ScrollBars = ScrollBars.Vertical,
                    WordWrap = true,
                    RightToLeft = RightToLeft.Yes,
                    Font = font,
                    Text = content.Replace("\n", Environment.NewLine)
                };

            page.Controls.Add(box);
            tabs.TabPages.Add(page);
        }

        /// <summary>
        /// The single reload path for load, button and timer. It fetches, reshapes and scores a new
        /// table, rebinds it with the grid state saved before and restored after, and reports
        /// errors in a message box unless the form is closing.
        /// </summary>
        private async Task ReloadAllAsync()
        {
            if (_isLoading || _closing || IsDisposed) return;

            try
            {
                _isLoading = true;
                // Refresh and export stay disabled while the reload runs, so export never reads a
                // half-built table; the finally block re-enables them.
                btnRefresh.Enabled = btnExport.Enabled = false;

                // إلغاء الاستدعاء السابق إن وُجد
                _cts?.Cancel();
                // Any leftover token source is cancelled and replaced. The new token is what
                // FetchBreakoutsAsync passes to the connection open and the query.
                _cts?.Dispose();
                _cts = new CancellationTokenSource();
                var token = _cts.Token;

                // FetchBreakoutsAsync continues off the UI thread, but this await resumes on the
                // form's synchronization context, so everything below runs on the UI thread.
                var dt = await FetchBreakoutsAsync(null, null, token) ?? new DataTable();

                // Stops before touching controls if the form began closing during the query or the
                // token was cancelled.
                if (_closing || IsDisposed || _cts.IsCancellationRequested) return;

                // The order is required. NormalizeColumns runs first so the derived code finds the
                // Arabic names, then EnsureCol adds every column AddDerivedColumns writes to,
                // because assigning to a missing column throws.
                NormalizeColumns(dt);
                EnsureCol(dt, "نوع النموذج");
                EnsureCol(dt, "الهدف 1");
                EnsureCol(dt, "وقف الخسارة");
                EnsureCol(dt, "وصل الهدف");
                EnsureCol(dt, "حالة الفرصة");
                EnsureCol(dt, "درجة الثقة");
                EnsureCol(dt, "سبب الترشيح");
                EnsureCol(dt, "تحذير");
                EnsureCol(dt, "قوة الحجم");
                EnsureCol(dt, "العائد/المخاطرة");
                EnsureCol(dt, "منطقة الشراء");
                EnsureCol(dt, "بعد السعر");
                EnsureCol(dt, "جاهزية الدخول");
                EnsureCol(dt, "تأكيد الدخول");
                EnsureCol(dt, "قوة النموذج");
                AddDerivedColumns(dt);

                // ⬇️ احفظ الحالة قبل الربط
                SaveGridState();

                // ⬇️ (اختياري) اعِد تطبيق سورت الـ DataView نفسه
                if (!string.IsNullOrEmpty(_viewSortBefore))
                    dt.DefaultView.Sort = _viewSortBefore;

                // The previous table is kept until the rebind and restore are done, so the grid is
                // never bound to a disposed table.
                var previous = _bsAll.DataSource as DataTable;
                // اربط الجدول مباشرة.
                _bsAll.DataSource = dt;
                dgvAll.DataSource = null; dgvAll.DataSource = _bsAll; // في Mono لا تُربط الأعمدة المعرّفة إلا عند تعيين مصدر الجدول
                // Reapplies the current search and combo choices, since they live on _bsAll and
                // must be evaluated against the new table's columns.
                ApplyFilters();
                Text = $"📊 راصد — {dt.Rows.Count} صف";
                lblRefreshStatus.Text = $"آخر تحديث ناجح: {DateTime.Now:HH:mm:ss} | تلقائي كل 20 ثانية";

                // ⬇️ استرجع الحالة بعد الربط
                RestoreGridState(dt);
                previous?.Dispose();
            }
            catch (OperationCanceledException)
            {
                // طبيعي عند الإغلاق
            }
            catch (Exception ex)
            {
                // A failure while closing is dropped silently. Otherwise the summary label shows
                // that the update failed and a message box gives the exception text.
                if (_closing || IsDisposed) return;
                lblSummary.Text = "تعذر تحديث البيانات";
                MessageBox.Show(
                    "تعذر تحميل نتائج راصد:\n" + ex.Message,
                    "خطأ في التحديث",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // The finally block runs on every path, including the early returns above. It
                // always clears the guard flag and releases the token source, and re-enables the
                // buttons unless the form is closing.
                _isLoading = false;
                if (!_closing && !IsDisposed)
                    btnRefresh.Enabled = btnExport.Enabled = true;

                _cts?.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Runs dbo.sp_ScanBreakouts with a 120-second timeout and loads the result into a new
        /// DataTable. The two factors are sent only when given, so a call with nulls, as
        /// ReloadAllAsync makes, leaves those parameters out of the call entirely.
        /// </summary>
        private async Task<DataTable> FetchBreakoutsAsync(decimal? volSurgeFactor = null, decimal? prevHighFactor = null, CancellationToken ct = default)
        {
            var dt = new DataTable();

            // ⬇️ استخدم async + await using مع نفس الاتصال
            await using var conn = MarketExplorer.Database.GetConnection();
            await using (var cmd = new SqlCommand("dbo.sp_ScanBreakouts", conn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 120
            })
            {
                // Precision 10 and scale 4 send the factor with four decimal places, so 1.5 goes
                // as 1.5000.
                if (volSurgeFactor.HasValue)
                    cmd.Parameters.Add(new SqlParameter("@VolSurgeFactor", SqlDbType.Decimal)
                    { Precision = 10, Scale = 4, Value = volSurgeFactor.Value });

                if (prevHighFactor.HasValue)
                    cmd.Parameters.Add(new SqlParameter("@PrevHighFactor", SqlDbType.Decimal)
                    { Precision = 10, Scale = 4, Value = prevHighFactor.Value });

                // ConfigureAwait(false) lets the open, the execute and the Load run off the UI
                // thread; nothing in this method touches controls.
                await conn.OpenAsync(ct).ConfigureAwait(false);
                await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                // Load reads the whole result synchronously and does not observe the token, so
                // cancellation only affects opening the connection and starting the query.
                dt.Load(reader);
            }
            return dt;
        }

        // ===== Helpers =====
        private static bool HasCol(DataRow r, string name) => r.Table.Columns.Contains(name);

        /// <summary>
        /// Returns the value of the first alias column that exists, is not null and parses as a
        /// number. A present but unparsable column is skipped in favour of the next alias. The 0
        /// result means none did, which is why callers treat 0 or less as missing.
        /// </summary>
        private static double GetNum(DataRow r, params string[] names)
        {
            foreach (var n in names)
            {
                if (string.IsNullOrWhiteSpace(n)) continue;
                if (!HasCol(r, n)) continue;

                var v = r[n];
                if (v == null || v == DBNull.Value) continue;

                if (TryParseNumber(v, out var d)) return d;
            }
            return 0d;
        }

        /// <summary>
        /// Walks the aliases the same way for text: the first non-blank value wins, and an empty
        /// string means none was found.
        /// </summary>
        private static string GetStr(DataRow r, params string[] names)
        {
            foreach (var n in names)
            {
                if (string.IsNullOrWhiteSpace(n)) continue;
                if (!HasCol(r, n)) continue;

                var v = r[n];
                if (v == null || v == DBNull.Value) continue;

                var s = Convert.ToString(v);
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
            return "";
        }

        /// <summary>
        /// Columns created by EnsureCol or NormalizeColumns with these names get type double and
        /// all others are strings. That is why derived labels such as قوة الحجم are stored as text.
        /// </summary>
        private static readonly string[] NUMERIC_COLS = { "الإغلاق", "الافتتاح", "الاعلى", "الادنى", "التغير", "متوسط حجم 20", "الحجم الآن", "سعر الدخول", "الهدف 1", "وقف الخسارة", "درجة الثقة" };

        private static Type ColType(string name) => NUMERIC_COLS.Contains(name) ? typeof(double) : typeof(string);

        /// <summary>
        /// Adds a missing column with the type ColType gives; an existing source column keeps its
        /// own type.
        /// </summary>
        private static void EnsureCol(DataTable dt, string name)
        {
            if (!dt.Columns.Contains(name))
                dt.Columns.Add(name, ColType(name));
        }

        /// <summary>
        /// Goes through _map in order, finds each source column by case-insensitive name and copies
        /// its values into the Arabic target, creating the target if needed. A value is copied only
        /// into cells that are still empty, so the first mapping that fills a row wins. With both
        /// LAST and Close present, LAST fills الإغلاق and Close only fills rows where LAST was
        /// null.
        /// </summary>
        private void NormalizeColumns(DataTable dt)
        {
            foreach (var (src, dst) in _map)
            {
                var col = dt.Columns.Cast<DataColumn>()
                    .FirstOrDefault(c => string.Equals(c.ColumnName, src, StringComparison.InvariantCultureIgnoreCase));
                if (col == null) continue;

                if (!dt.Columns.Contains(dst))
                    dt.Columns.Add(dst, ColType(dst));

                foreach (DataRow r in dt.Rows)
                {
                    // A numeric target gets the parsed value, or DBNull when the text does not
                    // parse; a text target gets the value's string form.
                    if (r[dst] == DBNull.Value || string.IsNullOrWhiteSpace(r[dst]?.ToString()))
                        r[dst] = dt.Columns[dst].DataType == typeof(double)
                            ? (TryParseNumber(r[col], out var n) ? n : DBNull.Value)
                            : r[col]?.ToString();
                }
            }
        }

        /// <summary>
        /// Scores each row in place. It names the matched patterns, fills a default stop 2.5% below
        /// entry and a default target 5% above where none is given, and computes the buy zone,
        /// volume ratio, risk, reward and day move. From those it builds a 0 to 100 confidence plus
        /// the readiness, confirmation, status, reason and warning texts. A price of 0 means
        /// missing throughout, because GetNum returns 0 when no alias parses.
        /// </summary>
        private void AddDerivedColumns(DataTable dt)
        {
            foreach (DataRow r in dt.Rows)
            {
                // أسباب مركبة بدل اختيار نوع نموذج واحد؛ هذا أقرب للقراءة الفنية اليومية.
                var patterns = new System.Collections.Generic.List<string>(3);
                bool matchBreakout = MatchBreakoutVol(r);
                bool matchCup = MatchCupHandle(r);
                bool matchBearTrap = MatchBearTrap(r);
                if (matchBreakout) patterns.Add("اختراق مع حجم");
                if (matchCup) patterns.Add("كوب وعروة");
                if (matchBearTrap) patterns.Add("كسر كاذب");
                // Several patterns can match one row and are joined with an Arabic comma. A row
                // matching none is labelled اختراق مقاومة, which the pattern filter's LIKE search
                // still finds.
                r["نوع النموذج"] = patterns.Count == 0 ? "اختراق مقاومة" : string.Join("، ", patterns);

                double entry = GetNum(r, ENTRY_ALIASES);
                double close = GetNum(r, CLOSE_ALIASES);
                double open = GetNum(r, "الافتتاح", "Open", "OPEN_Price");
                double hi = GetNum(r, HIGH_ALIASES);
                double lo = GetNum(r, LOW_ALIASES);

                // تغطية target/stop جاهزة + بديل افتراضي
                double target1 = GetNum(r, TARGET1_ALIASES);
                // Entry 100 with no stop and no target gives stop 97.5 and target 105. These are
                // written back rounded to two decimals, while the unrounded locals are used below.
                double stop = GetNum(r, STOP_ALIASES);

                if (stop <= 0 && entry > 0)
                {
                    stop = entry * (1.0 - STOP_PCT_BELOW_ENTRY);
                    r["وقف الخسارة"] = Math.Round(stop, 2);
                }
                if (target1 <= 0 && entry > 0)
                {
                    target1 = entry * (1.0 + TARGET1_PCT_ABOVE_ENTRY);
                    r["الهدف 1"] = Math.Round(target1, 2);
                }

                // A target counts as reached when either the day's high or the close touches it;
                // tooLate below uses the same test.
                bool targetReached = target1 > 0 && (hi >= target1 || close >= target1);
                r["وصل الهدف"] = targetReached ? "✅ نعم" : "❌ لا";

                // حسابات الشروط
                double avg20 = GetNum(r, AVG20_ALIASES);
                double volNow = GetNum(r, VOLNOW_ALIASES);
                // volx is today's volume as a multiple of the 20-day average, and 0 when the
                // average is missing. For example, 1,600,000 against an average of 1,000,000 gives
                // 1.6.
                double volx = avg20 > 0 ? (volNow / avg20) : 0;

                // Reward counts only when the target is above entry, and rr stays 0 when risk is
                // 0. Entry 100, stop 97.5 and target 105 give risk 2.5, reward 5 and rr 2.0.
                double risk = (entry > 0 && stop > 0) ? (entry - stop) : 0;
                double reward = (entry > 0 && target1 > entry) ? (target1 - entry) : 0;
                double rr = risk > 0 ? (reward / risk) : 0;

                // Both values are percentages of entry: a close of 100.5 on entry 100 is +0.5%,
                // and a stop of 97.5 is a 2.5% risk.
                double distanceFromEntryPct = entry > 0 ? ((close - entry) / entry * 100.0) : 0;
                double riskPct = (entry > 0 && stop > 0) ? ((entry - stop) / entry * 100.0) : 0;
                const double VOLUME_OK = MIN_CONFIRMATION_VOLUME;

                // For entry 100 the zone runs from 99.25 to 101.50. inZone needs the close inside
                // that range, and nearZone needs a close below 99.25 but not below 97.50.
                double zoneMin = entry * (1.0 - BUY_ZONE_BELOW_ENTRY);
                double zoneMax = entry * (1.0 + BUY_ZONE_ABOVE_ENTRY);
                bool inZone = entry > 0 && close >= zoneMin && close <= zoneMax;
                bool nearZone = entry > 0 && close < zoneMin && close >= entry * (1.0 - WATCH_DISTANCE_BELOW);
                bool volumeOk = volx >= VOLUME_OK;
                // riskPct is in percent, so the fractional limit is multiplied by 100 here; a risk
                // of exactly 3.5% passes.
                bool riskOk = riskPct > 0 && riskPct <= (MAX_ACCEPTABLE_RISK_PCT * 100);
                bool rrOk = rr >= 1.5;
                // The day move uses the open when one is present, and otherwise the التغير% column
                // read without percent scaling. Open 98 and close 100.5 give about 2.55%.
                double dayMovePct = open > 0 ? ((close - open) / open * 100.0) : GetNum(r, "التغير%");
                double dayRange = hi - lo;
                // closePos places the close within the day's range, 0 at the low and 1 at the
                // high. A zero range gives 0.50, which fails the 0.70 strong-close test. Low 98,
                // high 101 and close 100.5 give about 0.83.
                double closePos = dayRange > 0 ? (close - lo) / dayRange : 0.50;
                // A missing open counts as passing, so rows without an open price skip the
                // rising-candle check.
                bool priceNotJustStarting = open <= 0 || close >= open;
                bool strongClosePosition = closePos >= 0.70;
                bool notExtended = dayMovePct <= MAX_DAY_EXTENSION_PCT;
                bool tooLate = target1 > 0 && (hi >= target1 || close >= target1);

                // درجة ثقة قابلة للشرح: لا تؤكد الربح بل تقيس اكتمال الشروط بتسلسل منطقي.
                int patternStrength = (matchBreakout ? 45 : 0) + (matchCup ? 30 : 0) + (matchBearTrap ? 25 : 0);
                // Pattern points add up to exactly 100 when all three patterns match, and a row
                // with none matched gets 20.
                if (patternStrength == 0) patternStrength = 20;
                patternStrength = Math.Min(100, patternStrength);
                int confidence = 0;
                // This is integer division: a strength of 45 adds 11, 20 adds 5, and 100 adds the
                // full 25.
                confidence += Math.Min(25, patternStrength / 4);
                // The positive parts sum to at most 100 (25+25+20+15+7+4+4). Worked example: a
                // volume breakout only, with entry 100, close 100.5, open 98, low 98, high 101,
                // volx 1.6 and the default stop and target. It scores 11+25+20+15+7+4+4 = 86 with
                // no penalties.
                if (inZone) confidence += 25; else if (nearZone) confidence += 14;
                if (volx >= STRONG_VOLUME) confidence += 20; else if (volumeOk) confidence += 13; else if (volx >= 1.0) confidence += 6;
                if (rr >= 2.0) confidence += 15; else if (rrOk) confidence += 10; else if (rr >= 1.0) confidence += 4;
                if (riskOk) confidence += 7;
                if (priceNotJustStarting) confidence += 4;
                if (strongClosePosition) confidence += 4;
                // Penalties stack. A close 5% above entry loses 25 for leaving the zone and
                // another 15 for being more than 4% above entry.
                if (distanceFromEntryPct > BUY_ZONE_ABOVE_ENTRY * 100) confidence -= 25;
                if (distanceFromEntryPct > 4.0 || dayMovePct > MAX_DAY_EXTENSION_PCT) confidence -= 15;
                if (volx > 0 && volx < 0.8) confidence -= 10;
                // A reached target subtracts 45. A missing entry or close forces 0 before the
                // final clamp to the range 0 to 100.
                if (tooLate) confidence -= 45;
                if (entry <= 0 || close <= 0) confidence = 0;
                confidence = Math.Max(0, Math.Min(100, confidence));

                // breakoutQuality needs all seven checks at once. An in-zone row that fails any of
                // them, or scores under 75, becomes جاهزة بشرط التأكيد unless it is extended or
                // already at its target.
                bool breakoutQuality = inZone && volumeOk && rrOk && riskOk && priceNotJustStarting && strongClosePosition && notExtended;
                // Readiness takes the first case that holds, in this order: target reached,
                // extended (above the zone top or a day move over 6%), full quality with
                // confidence of at least 75, in zone, near zone, otherwise مراقبة. The worked row
                // above comes out جاهزة الآن.
                string readiness = tooLate ? "منتهية" : (distanceFromEntryPct > BUY_ZONE_ABOVE_ENTRY * 100 || dayMovePct > MAX_DAY_EXTENSION_PCT ? "غير مناسبة" : (breakoutQuality && confidence >= 75 ? "جاهزة الآن" : (inZone ? "جاهزة بشرط التأكيد" : (nearZone ? "قريبة من الدخول" : "مراقبة"))));
                // Confirmation names the first missing condition in the order zone, volume, strong
                // close, risk, reward. "يحتاج تأكيد" remains when all of those pass but the open
                // or extension check fails.
                string confirmation = breakoutQuality ? "مؤكد بالسعر والحجم" : (!inZone ? "انتظار وصول السعر" : (!volumeOk ? "انتظار ارتفاع الحجم" : (!strongClosePosition ? "انتظار إغلاق قوي" : (!riskOk ? "المخاطرة غير مناسبة" : (!rrOk ? "العائد غير كاف" : "يحتاج تأكيد")))));
                // The status label follows readiness one to one, with an icon. CellFormatting and
                // the تحت المراقبة filter match substrings of these texts.
                string qualityLabel = tooLate ? "🏁 حققت الهدف" : (readiness == "غير مناسبة" ? "⛔ ممتدة سعريًا" : (readiness == "جاهزة الآن" ? "✅ السعر مناسب الآن" : (readiness == "جاهزة بشرط التأكيد" ? "🟡 جاهزة بشرط التأكيد" : (readiness == "قريبة من الدخول" ? "👁 قريبة من الدخول" : "⏳ تحت المراقبة"))));
                string reason = inZone && volumeOk && rrOk ? "السعر داخل منطقة الشراء مع حجم مؤكد وعائد جيد" : (inZone && !volumeOk ? "السعر مناسب لكن يحتاج تأكيد حجم التداول" : (nearZone ? "قريبة من منطقة الشراء قبل التفعيل" : (distanceFromEntryPct > BUY_ZONE_ABOVE_ENTRY * 100 ? "السهم تجاوز الحد الأعلى للدخول الآمن" : "الفرصة لم تكتمل شروطها بعد")));
                // Only the first warning that applies is kept, from target reached down to a weak
                // reward, with a dash when none applies. The risk and reward warnings need a
                // nonzero value, so missing data shows the dash instead.
                string warning = tooLate ? "انتهت فرصة الدخول الحالية" : (dayMovePct > MAX_DAY_EXTENSION_PCT ? "ارتفاع يومي مبالغ فيه؛ تجنب المطاردة" : (distanceFromEntryPct > BUY_ZONE_ABOVE_ENTRY * 100 ? "لا تطارد السعر؛ انتظر إعادة اختبار منطقة الشراء" : (volx > 0 && volx < 1.0 ? "حجم التداول دون المتوسط" : (!riskOk && riskPct > 0 ? "المخاطرة أعلى من الحد المقبول" : (!rrOk && rr > 0 ? "العائد إلى المخاطرة أقل من 1:1.5" : "—")))));

                // The confidence int goes into a column that EnsureCol creates as double when the
                // source lacks it.
                r["درجة الثقة"] = confidence;
                r["جاهزية الدخول"] = readiness;
                r["تأكيد الدخول"] = confirmation;
                r["قوة النموذج"] = $"{patternStrength}%";
                r["حالة الفرصة"] = qualityLabel;
                r["سبب الترشيح"] = reason;
                r["تحذير"] = warning;
                r["قوة الحجم"] = volx > 0 ? $"{volx:F1}×" : "—";
                r["العائد/المخاطرة"] = rr > 0 ? $"1:{rr:F1}" : "—";
                r["منطقة الشراء"] = entry > 0 ? $"{zoneMin:F2} - {zoneMax:F2}" : "—";
                // The custom format always shows the sign of a nonzero value: +0.50%, -1.25% or
                // 0.00%.
                r["بعد السعر"] = entry > 0 ? $"{distanceFromEntryPct:+0.00;-0.00;0.00}%" : "—";
            }
        }

        // ===== توسيع شروط النماذج =====
        // اختراق مع حجم: إغلاق > مقاومة + حجم مرتفع
        private bool MatchBreakoutVol(DataRow r)
        {
            double close = GetNum(r, CLOSE_ALIASES);
            double entry = GetNum(r, ENTRY_ALIASES);
            double volNow = GetNum(r, VOLNOW_ALIASES);
            double avg20 = GetNum(r, AVG20_ALIASES);
            double hi = GetNum(r, HIGH_ALIASES);

            // Both volumes must be present, and for an average of 1,000,000 the day needs at least
            // 1,500,000. The breakout part passes when either the close or the high reaches entry,
            // so an intraday touch that closed lower still counts.
            bool volatilitySpike = (volNow > 0 && avg20 > 0 && volNow >= VOL_FACTOR_BREAKOUT * avg20);
            bool breakout = (entry > 0 && (close >= entry || hi >= entry));
            return volatilitySpike && breakout;
        }

        // كوب وعروة: Signal يحتوي cup/handle أو كوب/عروة
        private bool MatchCupHandle(DataRow r)
        {
            // Matching uses substrings of the lowercased Signal text only, with no price check, so
            // any signal naming cup, handle or their Arabic words counts.
            var sig = (GetStr(r, "Signal") ?? "").Trim().ToLowerInvariant();
            sig = sig.Replace("&", " and ").Replace("&&", " and ").Replace("  ", " ");
            bool isCup = sig.Contains("cup") || sig.Contains("handle") ||
                         sig.Contains("cup and handle") || sig.Contains("كوب") || sig.Contains("عروة") || sig.Contains("فنجان");
            return isCup;
        }

        // كسر كاذب: Low < مستوى دعم-ما + عودة الإغلاق فوق المستوى + حجم مرتفع
        private bool MatchBearTrap(DataRow r)
        {
            double lo = GetNum(r, LOW_ALIASES);
            double close = GetNum(r, CLOSE_ALIASES);
            double entry = GetNum(r, ENTRY_ALIASES);
            double volNow = GetNum(r, VOLNOW_ALIASES);
            double avg20 = GetNum(r, AVG20_ALIASES);

            // The low must dip more than 1% under entry (below 99 for entry 100) and the close
            // must recover to entry or above. Volume must also be at least 1.1 times the average.
            bool fakeBreak = (entry > 0 && lo < entry * 0.99 && close >= entry);
            bool volHigh = (volNow > 0 && avg20 > 0 && volNow >= VOL_FACTOR_TRAP * avg20);
            return fakeBreak && volHigh;
        }

        /// <summary>
        /// Rebuilds _bsAll.Filter from scratch as a DataView row-filter expression: an OR over the
        /// text columns for the search, then the pattern and quality choices, all joined by AND.
        /// With no terms the filter is an empty string, which shows every row.
        /// </summary>
        private void ApplyFilters()
        {
            // Escapes the search text for a row-filter LIKE: quotes are doubled, and brackets, %
            // and * are wrapped in brackets so they match literally. For example, "A%B" becomes
            // "A[%]B".
            var s = string.Concat((txtSearch.Text ?? "").Trim().Select(ch => ch switch
            {
                '\'' => "''",
                '[' => "[[]",
                ']' => "[]]",
                '%' => "[%]",
                '*' => "[*]",
                _ => ch.ToString()
            }));

            var table = _bsAll.DataSource as DataTable;
            // Before the first load there is no table, so any filter is removed and the summary
            // label is left as it is.
            if (table == null) { _bsAll.RemoveFilter(); return; }

            // الحقول البحثية (موجودة فعليًا في الجدول)
            var textCols = new[] { "اسم الشركة", "رقم الشركة", "الرمز", "Signal", "نوع النموذج" }
                .Where(table.Columns.Contains).ToArray();

            var terms = new System.Collections.Generic.List<string>();

            if (s.Length > 0 && textCols.Length > 0)
            {
                // Each column is converted to a string so numeric columns, such as the company
                // number, can be searched with LIKE too.
                var any = string.Join(" OR ", textCols.Select(c => $"Convert([{c}], 'System.String') LIKE '%{s}%'"));
                terms.Add($"({any})");
            }

            // فلترة نوع النموذج
            var p = cmbPattern.SelectedItem?.ToString() ?? "كل النماذج";
            // LIKE with wildcards is used because نوع النموذج can hold several pattern names
            // joined together.
            if (p != "كل النماذج" && table.Columns.Contains("نوع النموذج"))
                terms.Add("Convert([نوع النموذج], 'System.String') LIKE '%" + p.Replace("'", "''") + "%' ");

            // فلترة جودة الإشارة (محسّنة لتحديد الفروق بين السهم الجاهز والمراقب عبر الدخول)
            var q = cmbQuality.SelectedItem?.ToString() ?? "كل الفرص";
            // Each quality choice tests the text AddDerivedColumns wrote. تحت المراقبة matches the
            // status label rather than readiness, and قوية فقط compares confidence as a number.
            if (q == "جاهزة الآن") terms.Add("Convert([جاهزية الدخول], 'System.String') = 'جاهزة الآن'");
            else if (q == "جاهزة بشرط التأكيد") terms.Add("Convert([جاهزية الدخول], 'System.String') LIKE '%بشرط%'");
            else if (q == "قريبة من الدخول") terms.Add("Convert([جاهزية الدخول], 'System.String') LIKE '%قريبة%'");
            else if (q == "قوية فقط") terms.Add("Convert([درجة الثقة], 'System.Int32') >= 75");
            else if (q == "تحت المراقبة") terms.Add("Convert([حالة الفرصة], 'System.String') LIKE '%المراقبة%'");
            else if (q == "غير مناسبة") terms.Add("Convert([جاهزية الدخول], 'System.String') = 'غير مناسبة'");
            else if (q == "منتهية") terms.Add("Convert([جاهزية الدخول], 'System.String') = 'منتهية'");

            _bsAll.Filter = string.Join(" AND ", terms);
            // _bsAll.Count is the filtered row count, so the label reads rows shown out of the
            // table total.
            lblSummary.Text = $"المعروض: {_bsAll.Count} من {table.Rows.Count}";
        }

        private void ExportActive()
        {
            var view = _bsAll?.List as DataView;
            // ToTable copies the rows that pass the current filter, in the current view order,
            // with every table column, including source columns the grid does not show.
            var src = view?.ToTable();
            if (src == null || src.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات لتصديرها.", "تصدير", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using var sfd = new SaveFileDialog
            {
                Filter = "CSV File (*.csv)|*.csv",
                FileName = "scan.csv"
            };

            // Errors while writing are shown with their message instead of propagating to the
            // caller.
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    ExportCsv(src, sfd.FileName);
                    MessageBox.Show("✅ تم التصدير!", "تم");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // CSV يفتح عربي مباشرة من Excel (نفعّل BOM واقتباسات)
        private static void ExportCsv(DataTable table, string path)
        {
            // UTF-8 with a byte order mark lets Excel detect the Arabic text. An existing file at
            // the path is overwritten, not appended to.
            using var sw = new StreamWriter(path, false, new UTF8Encoding(true));
            var headers = table.Columns.Cast<DataColumn>()
                .Select(c => "\"" + c.ColumnName.Replace("\"", "\"\"") + "\"").ToArray();
            sw.WriteLine(string.Join(",", headers));
            foreach (DataRow row in table.Rows)
            {
                // Every field is quoted and inner quotes are doubled, so commas and line breaks
                // inside a value stay in one field. A null value becomes an empty field.
                var vals = row.ItemArray
                    .Select(v => "\"" + (v?.ToString() ?? "").Replace("\"", "\"\"") + "\"")
                    .ToArray();
                sw.WriteLine(string.Join(",", vals));
            }
        }

        /// <summary>
        /// Converts boxed double, float, decimal, int and long directly. Anything else is parsed as
        /// invariant text after removing ASCII and Arabic percent signs and thousands separators,
        /// so "1,234.5%" gives 1234.5. Other numeric types, such as short, take the text path.
        /// </summary>
        private static bool TryParseNumber(object v, out double d, bool hintPercent = false)
        {
            d = 0;
            if (v is null || v is DBNull) return false;
            if (v is double db) { d = db; return true; }
            if (v is float fl) { d = fl; return true; }
            if (v is decimal dec) { d = (double)dec; return true; }
            if (v is int i0) { d = i0; return true; }
            if (v is long l0) { d = l0; return true; }

            var s = v.ToString()?.Trim();
            if (string.IsNullOrEmpty(s)) return false;

            bool hasPercent = s.Contains("%") || s.Contains("٪");
            s = s.Replace("%", "").Replace("٪", "")
                 .Replace(",", "").Replace("٬", "");

            // Because parsing is invariant, a comma used as a decimal separator is stripped as a
            // thousands separator, so "12,5" reads as 125.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return false;

            // مهم: إذا المصدر قال نسبة ما فيها % أو كُتبت 0.435 لتعني 43.5%
            // نجعلها 43.50% رقميًا عند الحاجة
            if (!hasPercent && hintPercent && Math.Abs(d) < 1.0)
                d *= 100.0;

            return true;
        }

        /// <summary>
        /// Positive values get an up marker, negative values a down marker, and zero nothing; the
        /// leading space separates the marker from the number.
        /// </summary>
        private static string Arrow(double x) =>
            x > 0 ? " 🔺" : x < 0 ? " 🔻" : "";

        /// <summary>
        /// Disposes the components container when there is one, then lets the base form dispose its
        /// controls.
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
        /// Designer setup that sets the form's scaling, client size, name and title and loads its
        /// icon from the form's resources.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new(typeof(MultiStrategyScannerForm));
            SuspendLayout();
            // 
            // MultiStrategyScannerForm
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "MultiStrategyScannerForm";
            Text = "راصد";
            ResumeLayout(false);
        }
    }
}
