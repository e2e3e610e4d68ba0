/*
 * Scans a stock list for 20-session breakout and retest setups, shows the matches in a
 * right-to-left grid, and opens per-symbol analysis windows from a right-click menu. On first show
 * the form loads the list from the market data API and keeps a copy in _originalListCache. It then
 * runs FilterFibo618BreakoutAsync, which fetches all histories in one request, runs
 * TryAnalyzeFiboOpportunity for each symbol on a worker thread and binds the sorted results. Scans
 * and list loads share the _scanRunning and _loadingList flags, one CancellationTokenSource, and
 * the _closing flag that async continuations check before touching controls. Worker threads reach
 * the UI only through PostUi. Chart drawing fills the shared _ohlcs, _vols and _xs arrays, which
 * the crosshair and the mouse tooltip then read.
 */
using MarketExplorerWinForms.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OHLC = ScottPlot.OHLC;

namespace MarketExplorerWinForms;

public class FiboTrendAnalyzerForm : Form
{
    /// <summary>
    /// Created as a SmoothResultsGrid in InitializeComponent. Its DataSource switches between a
    /// DataTable (list load, show-all, recent-signals scan) and a DataView (breakout scan), so
    /// other code reads values through the grid's rows and columns rather than through either
    /// source.
    /// </summary>
    private DataGridView dgvStocks;
    /// <summary>
    /// _scanRunning and _loadingList together act as the busy gate. Both scans and the auto-refresh
    /// tick return at once while either one is set. LoadStockListAsync sets _loadingList but does
    /// not check them itself.
    /// </summary>
    private bool _scanRunning = false;
    private bool _loadingList = false;

    /// <summary>
    /// Set in OnFormClosing once a close is not cancelled. PostUi and the branches after each await
    /// test it, together with IsDisposed, so controls are left alone once closing has begun.
    /// </summary>
    private bool _closing = false;
    /// <summary>
    /// Raised only while FilterFibo618BreakoutAsync rebinds the grid. This keeps the
    /// SelectionChanged handler from overwriting _currentSymbol with whatever row the rebinding
    /// happens to select first.
    /// </summary>
    private bool _bindingResults = false;
    /// <summary>
    /// _savedTopSymbol, _savedColumn and _savedHorizontalOffset are filled by SaveGridPosition just
    /// before a rebind and read back by RestoreSelectedSymbol. The top row is stored by symbol
    /// rather than by index because the new result set may contain or order rows differently.
    /// </summary>
    private string? _savedTopSymbol;
    private string? _savedColumn;
    private int _savedHorizontalOffset;
    /// <summary>
    /// Follows the grid selection. It is the symbol that RedrawForCurrentSymbol draws and that
    /// LoadStockListAsync tries to reselect after reloading.
    /// </summary>
    private string? _currentSymbol;

    /// <summary>
    /// Queues an action onto the UI thread from a scan worker. The first check avoids BeginInvoke
    /// on a form that has no window handle or is closing. The second check, inside the queued
    /// delegate, covers a close that starts after posting but before the delegate runs. BeginInvoke
    /// returns without waiting, so worker progress does not block on the UI. If the handle goes
    /// away between the check and the call, the InvalidOperationException is swallowed and that
    /// update is dropped.
    /// </summary>
    private void PostUi(Action action)
    {
        if (_closing || IsDisposed || Disposing || !IsHandleCreated) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                if (!_closing && !IsDisposed && !Disposing) action();
            }));
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Records where the user is in the grid before a rebind: the current symbol, the current
    /// cell's column name, the horizontal scroll offset and the symbol shown in the first visible
    /// row. FirstDisplayedScrollingRowIndex is -1 when no rows are displayed. In that case the top
    /// symbol becomes null and RestoreSelectedSymbol finds no row to scroll to.
    /// </summary>
    private void SaveGridPosition()
    {
        if (dgvStocks.CurrentRow != null && dgvStocks.Columns.Contains("الرمز"))
            _currentSymbol = dgvStocks.CurrentRow.Cells["الرمز"].Value?.ToString();
        _savedColumn = dgvStocks.CurrentCell?.OwningColumn.Name;
        _savedHorizontalOffset = dgvStocks.HorizontalScrollingOffset;
        int topRow = dgvStocks.FirstDisplayedScrollingRowIndex;
        _savedTopSymbol = topRow >= 0 && dgvStocks.Columns.Contains("الرمز")
            ? dgvStocks.Rows[topRow].Cells["الرمز"].Value?.ToString()
            : null;
    }

    /// <summary>
    /// ScottPlot WinForms control shared by all drawing methods. RedrawForCurrentSymbol and the
    /// auto-fit button return early while it is null. DrawChartForSymbol, DrawFibonacciLevels and
    /// the crosshair helpers use it without a check and depend on that earlier guard.
    /// </summary>
    private ScottPlot.FormsPlot chart;
    private Label lblStatus;
    /// <summary>
    /// A single ToolTip serves both the help button hint and the chart hover text. OnFormClosing
    /// disposes it.
    /// </summary>
    private readonly ToolTip _tip = new ToolTip();

    private ComboBox cmbCrossSide;   // تقاطع EMA
    private ComboBox cmbTimeframe;   // الإطار الزمني

    private ComboBox cmbFiboDir;
    private NumericUpDown nudLookback; // نافذة النظر (عدد الأعمدة)

    private Button btnUsageHelp;
    private Button btnReload;        
    private Button btnAutoFit;       

    private Button btnFilterSignals;
    private Button btnCancelScan;
    private ProgressBar pbScan;

    private ComboBox cmbSignalMode;
    private NumericUpDown nudRecentBars;

    /// <summary>
    /// Recreated at the start of each scan, then disposed and set to null in that scan's finally
    /// block. CancelScan and OnFormClosing cancel whichever instance is current. The
    /// null-conditional calls make both harmless when no scan is running.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    /// <summary>
    /// Re-entrancy guard for DgvStocks_DataBindingComplete_Style. It stops a nested call from
    /// restyling while an earlier call is still running.
    /// </summary>
    private bool _isStylingRows = false;

    private Button btnShowAll;
    /// <summary>
    /// Snapshot of the last successfully loaded stock list. Scans read a Copy of it and "show all"
    /// binds another Copy, so sorting or editing the bound table never reaches the cached one.
    /// </summary>
    private System.Data.DataTable? _originalListCache;

    /// <summary>
    /// The crosshair currently on the plot. RemoveCrosshair drops it before each Plot.Clear and
    /// ResetCrosshair recreates it after a redraw, so it refers to the crosshair of the current
    /// drawing.
    /// </summary>
    private ScottPlot.Plottable.Crosshair? _ch;
    /// <summary>
    /// Makes EnsureMouseHooked attach the chart mouse handlers only once, however many times the
    /// chart is redrawn.
    /// </summary>
    private bool _mouseHooked = false;

    /// <summary>
    /// _ohlcs, _vols and _xs are parallel arrays for the drawn series, with _xs[i] holding the OLE
    /// Automation date of _ohlcs[i]. Chart_MouseMove binary-searches _xs, so _xs must stay in
    /// ascending order. It does, because the series comes from date-keyed SortedDictionary
    /// collections.
    /// </summary>
    private ScottPlot.OHLC[] _ohlcs = Array.Empty<ScottPlot.OHLC>();
    private long[] _vols = Array.Empty<long>();
    private double[] _xs = Array.Empty<double>();

    private Button btnToggleAutoRefresh;
    /// <summary>
    /// Created on the first switch-on in BtnToggleAutoRefresh_Click and reused after that.
    /// OnFormClosing stops it, unhooks it and disposes it.
    /// </summary>
    private System.Windows.Forms.Timer? _autoRefreshTimer;
    private bool _autoRefreshEnabled = false;
    /// <summary>
    /// Interval for the auto-refresh timer, also shown in the usage guide and the status text. It
    /// is read only when the timer is first created, so changing it later has no effect on an
    /// existing timer.
    /// </summary>
    private int _autoRefreshSeconds = 60;
    /// <summary>
    /// Keeps LoadInitialCandidatesAsync to a single run even if Shown fires more than once.
    /// </summary>
    private bool _initialScanStarted = false;

    private Button btnFibo618Breakout;

    private System.ComponentModel.IContainer? components = null;

    public FiboTrendAnalyzerForm()
    {
        InitializeComponent();
        // Starting from Shown rather than from the constructor lets the maximized window appear
        // before any request is made.
        Shown += async (s, e) => await LoadInitialCandidatesAsync();
    }

    /// <summary>
    /// Loads the stock list and then runs the first breakout scan. The scan runs only when the list
    /// loaded with at least one row; a failed or empty load leaves the grid as LoadStockListAsync
    /// left it. The flag is set before the first await, so a second Shown event arriving during
    /// that await cannot start another run.
    /// </summary>
    private async Task LoadInitialCandidatesAsync()
    {
        if (_initialScanStarted || IsDisposed) return;
        _initialScanStarted = true;

        // Let Windows paint the first frame before starting database work.
        await Task.Yield();
        await LoadStockListAsync();
        if (_originalListCache != null && _originalListCache.Rows.Count > 0 && !IsDisposed)
            await FilterFibo618BreakoutAsync();
    }

    /// <summary>
    /// Builds the form in code. It sets right-to-left layout and fonts, creates the buttons through
    /// InitializeControls, fills a wrapping toolbar panel, and creates the results grid and a
    /// status label. It then attaches the context menu and the result-styling handlers.
    /// InitializeControls must run before the AddRange call because that call reads the button
    /// fields. The Fill-docked grid is added to Controls before the top panel and the status label,
    /// so docking places those two first and the grid takes the remaining space.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "مستكشف السوق | راصد الفرص الذكي";
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(245, 248, 252);
        ForeColor = Color.FromArgb(35, 48, 66);
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = new Font("Tahoma", 10, FontStyle.Bold);
        MinimumSize = new Size(1000, 620);

        InitializeControls();

        var topPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            RightToLeft = RightToLeft.Yes,
            BackColor = Color.FromArgb(234, 241, 249),
            Padding = new Padding(10, 8, 10, 8)
        };
        var fiboCaption = MakeCaption("مستكشف السوق | اختراق 20 جلسة وإعادة الاختبار | انقر يمينا لفتح المحلل");
        fiboCaption.ForeColor = Color.FromArgb(55, 75, 99);
        topPanel.Controls.AddRange(new Control[]
        {
            btnFibo618Breakout,
            btnReload,
            btnToggleAutoRefresh,
            btnShowAll,
            btnUsageHelp,
            btnCancelScan,
            pbScan,
            fiboCaption
        });

        foreach (Control c in topPanel.Controls) c.Margin = new Padding(5, 6, 5, 6);

        dgvStocks = new SmoothResultsGrid
        {
            Dock = DockStyle.Fill,
            RightToLeft = RightToLeft.Yes,
            Width = 920,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            MultiSelect = false,
            ReadOnly = true,
            BackgroundColor = Color.FromArgb(245, 248, 252),
            GridColor = Color.FromArgb(219, 227, 237),
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
            ForeColor = Color.FromArgb(35, 48, 66),
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BorderStyle = BorderStyle.None,
            RowHeadersVisible = false,
            EnableHeadersVisualStyles = false,
            ColumnHeadersHeight = 46,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            RowTemplate =
            {
                Height = 48,
                MinimumHeight = 48
            },
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(218, 232, 249),
                ForeColor = Color.FromArgb(35, 48, 66),
                Font = new Font("Tahoma", 10f, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleCenter
            },
            DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.White,
                ForeColor = Color.FromArgb(35, 48, 66),
                Font = new Font("Tahoma", 10.5f, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleCenter,
                SelectionBackColor = Color.FromArgb(204, 225, 250),
                SelectionForeColor = Color.FromArgb(35, 48, 66),
                Padding = new Padding(3, 2, 3, 2)
            },
            AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(246, 249, 253),
                ForeColor = Color.FromArgb(35, 48, 66),
                SelectionBackColor = Color.FromArgb(204, 225, 250),
                SelectionForeColor = Color.FromArgb(35, 48, 66)
            }
        };

        dgvStocks.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders;
        dgvStocks.DefaultCellStyle.WrapMode = DataGridViewTriState.False;

        dgvStocks.SelectionChanged += (s, e) =>
        {
            if (_bindingResults || dgvStocks.CurrentRow == null || !dgvStocks.Columns.Contains("الرمز")) return;
            _currentSymbol = dgvStocks.CurrentRow.Cells["الرمز"].Value?.ToString();
        };
        dgvStocks.MouseClick += DgvStocks_MouseClick;

        lblStatus = new Label
        {
            Text = "جاهز",
            Dock = DockStyle.Bottom,
            Height = 42,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(35, 48, 66),
            BackColor = Color.FromArgb(234, 241, 249),
            Font = new Font("Tahoma", 9f, FontStyle.Bold)
        };

        Controls.Add(dgvStocks);
        Controls.Add(topPanel);
        Controls.Add(lblStatus);
        InitializeContextMenu();
        HookSignalRowStyling();
    }

    /// <summary>
    /// Shows a modal help dialog with three tabs, built fresh on each call. The using declarations
    /// dispose the fonts and the dialog when the method returns, which happens only after
    /// ShowDialog has closed, so the fonts outlive every control that uses them. The buttons tab
    /// interpolates _autoRefreshSeconds, so its text matches the current interval.
    /// </summary>
    private void ShowUsageGuide()
    {
        using var bodyFont = new Font("Tahoma", 11, FontStyle.Bold);
        using var titleFont = new Font("Tahoma", 13, FontStyle.Bold);
        using var form = new Form
        {
            Text = "شرح الاستخدام | راصد الفرص الذكي",
            StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.Dpi,
            ClientSize = new Size(880, 620),
            MinimumSize = new Size(600, 440)
        };
        // Clamps the dialog size to the working area of the screen that holds this form. On a
        // small screen the width shrinks, but MinimumSize keeps it at 600 by 440 or more.
        form.Size = new Size(Math.Min(form.Width, Screen.FromControl(this).WorkingArea.Width), Math.Min(form.Height, Screen.FromControl(this).WorkingArea.Height));
        form.ShowInTaskbar = false;
        form.MinimizeBox = false;
        form.RightToLeft = RightToLeft.Yes;
        form.RightToLeftLayout = true;
        form.BackColor = Color.FromArgb(245, 248, 252);
        form.ForeColor = Color.FromArgb(35, 48, 66);
        form.Font = bodyFont;
        form.Padding = new Padding(12);

        var title = new Label
        {
            Text = "دليل قراءة الفرص وشروط الدخول",
            Dock = DockStyle.Top,
            Height = 55,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = titleFont,
            ForeColor = Color.FromArgb(20, 112, 78)
        };

        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            RightToLeft = RightToLeft.Yes,
            RightToLeftLayout = true,
            Font = bodyFont,
            Multiline = true,
            Padding = new Point(15, 9)
        };

        AddUsageGuideTab(tabs, "الاستراتيجية",
@"اختراق 20 جلسة وإعادة الاختبار
المقاومة هي أعلى سعر في العشرين جلسة السابقة، باستبعاد شمعة الإشارة.
الاتجاه: السعر فوق EMA20 والمتوسط غير هابط خلال آخر ثلاث جلسات.
مراقبة: السعر يقترب من المقاومة بمسافة لا تتجاوز ATR واحدا.
اختراق: السعر يتجاوز المقاومة، مع شمعة إيجابية تغلق في أعلى 40% من مداها وحجم 1.2 من متوسط آخر 20 جلسة.
إعادة الاختبار: خلال خمس جلسات بعد اختراق مدعوم بالحجم؛ يلامس السعر المستوى السابق ويغلق فوقه دون إبطال الثبات بعد الاختراق.
تستبعد مطاردة السعر عندما يمتد بأكثر من 1.5 ATR فوق المستوى.

المصدر: DailyPrice_History فقط بالحقول التي حددتها. لا يضاف سعر من DailyPrice بتاريخ اليوم تلقائيا. التحديث يقرأ ما سجله المصدر فعليا.
يلزم 30 جلسة على الأقل. يفحص اتساق الأسعار في آخر 60 جلسة فقط؛ السجل المعيب داخلها يؤدي إلى استبعاد السهم من الفحص. عند تعدد اللقطات اليومية تؤخذ أحدث لقطة، دون اختلاق أسعار بديلة.");

        AddUsageGuideTab(tabs, "الدخول والمخاطرة",
$@"مراقبة فقط: لم تكتمل شروط النموذج أو الوقف غير مناسب؛ راجع شرط التأكيد.
تحقق لحظي: سجل مؤرخ باليوم؛ لا يمكن إثبات إغلاقه من الحقول المتاحة.
جاهزة: تحققت الشروط في جلسة سابقة؛ لا يعني ذلك صلاحية سعر الدخول الآن.

الوقف أسفل الدعم القريب بهامش 0.2 ATR. مخاطرة فوق 6% أو أقل من 0.5 ATR تحول النتيجة إلى مراقبة فقط.
الهدف الأول 2R والثاني 3R من أعلى نطاق الدخول؛ أهداف حسابية وليست مقاومات مثبتة أو أرباحا مضمونة. نسبة العائد المعروضة ناتجة من طريقة بناء الهدف وليست دليلا على جودة الفرصة.
الجودة نقاط توافق وليست نسبة نجاح. يلزم اختبار تاريخي مع الرسوم والانزلاق لتقييم الأداء.
ترفض التواريخ المستقبلية والسجلات الأقدم من سبعة أيام؛ افحص حداثة المصدر دائما.");

        AddUsageGuideTab(tabs, "الأزرار والتحديث",
$@"فحص السوق الآن
يعيد فحص قائمة الأسهم ويعرض الفرص المطابقة للشروط.

تحديث الترشيحات
ينفذ الفحص نفسه لتحديث النتائج حسب البيانات المتاحة.

تشغيل التحديث التلقائي
يعيد الفحص كل {_autoRefreshSeconds} ثانية عند تفعيله. يكون متوقفا افتراضيا؛ اضغط الزر نفسه لإيقافه بعد التشغيل. لا يبدأ فحصا جديدا أثناء فحص أو تحميل قائم.

عرض الكل
يعرض قائمة الأسهم الأصلية، وليس قائمة الفرص المؤكدة. للعودة إلى الترشيحات اضغط فحص السوق الآن أو تحديث الترشيحات.

إلغاء
يطلب إلغاء الفحص الجاري. تابع رسالة الحالة للتأكد من انتهاء العملية.

شرح الاستخدام
يفتح هذا الدليل. يمكنك التنقل بين التبويبات وتمرير النص ونسخه، وإغلاق النافذة بزر إغلاق أو مفتاح Esc.

فتح المحلل
اضغط بزر الفأرة الأيمن على صف السهم.

مصدر التحديث
الفحص يقرأ البيانات المتاحة للبرنامج. تكرار الفحص لا يضمن أن مصدر الأسعار نفسه قد حدث بياناته.");

        var panel = new Panel { Dock = DockStyle.Bottom, Height = 55 };
        var ok = new Button
        {
            Text = "إغلاق",
            Size = new Size(120, 40),
            Dock = DockStyle.Left,
            DialogResult = DialogResult.Cancel,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(204, 225, 250),
            ForeColor = Color.FromArgb(35, 48, 66)
        };
        ok.FlatAppearance.BorderSize = 0;
        panel.Padding = new Padding(0, 10, 0, 0);
        panel.Controls.Add(ok);

        form.Controls.Add(tabs);
        form.Controls.Add(panel);
        form.Controls.Add(title);
        // Setting CancelButton makes Esc close the dialog. The button's DialogResult ends
        // ShowDialog without needing a click handler.
        form.CancelButton = ok;
        form.ShowDialog(this);
    }

    /// <summary>
    /// Adds one read-only, right-aligned tab page. The text is first normalised to bare \n and then
    /// to Environment.NewLine, so the verbatim literals display the same whichever line endings
    /// they contain. SelectAll applies the alignment and indents to the whole text. Select(0, 0)
    /// then clears the selection, so the page opens with the caret at the start instead of all text
    /// highlighted.
    /// </summary>
    private static void AddUsageGuideTab(TabControl tabs, string title, string text)
    {
        var page = new TabPage(title)
        {
            BackColor = Color.White,
            Padding = new Padding(14)
        };
        var body = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(35, 48, 66),
            RightToLeft = RightToLeft.Yes,
            Font = tabs.Font,
            WordWrap = true,
            DetectUrls = false,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            Text = text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
            AccessibleName = title
        };

        body.SelectAll();
        body.SelectionAlignment = HorizontalAlignment.Right;
        body.SelectionIndent = 8;
        body.SelectionRightIndent = 8;
        body.Select(0, 0);
        page.Controls.Add(body);
        tabs.TabPages.Add(page);
    }

    /// <summary>
    /// A right-click does not move the current row on its own. This handler makes the row under the
    /// pointer current and selected, so the menu handlers, which read CurrentRow or SelectedRows,
    /// act on that stock and not the previously selected one. Clicks on headers or empty space
    /// report a negative RowIndex and change nothing.
    /// </summary>
    private void DgvStocks_MouseClick(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;

        var hit = dgvStocks.HitTest(e.X, e.Y);
        if (hit.RowIndex < 0) return;

        dgvStocks.ClearSelection();
        dgvStocks.CurrentCell = dgvStocks.Rows[hit.RowIndex].Cells["الرمز"];
        dgvStocks.Rows[hit.RowIndex].Selected = true;
    }

    /// <summary>
    /// Builds the right-click menu once. Each item's handler validates the selection itself, so the
    /// menu can open even when no stock is selected.
    /// </summary>
    private void InitializeContextMenu()
    {
        // نبني القائمة مرة واحدة ونربطها بالجدول
        var strip = new ContextMenuStrip();
        strip.Items.AddRange(new ToolStripItem[]
        {
        new ToolStripMenuItem("🔢 المحلل الرقمي", null, OpenDigitalStockAnalysisForm),
        new ToolStripMenuItem("🧠 المحلل الذكي", null, OpenStockVisualAnalysisForm),
        new ToolStripMenuItem("📈 مراقب المضاربة", null, OpenSpeculationMonitor),
        new ToolStripMenuItem("🎯 عرض أهداف السهم", null, OpenEnterDayForm),
        new ToolStripMenuItem("📊 عرض الشارت", null, ShowStockChart),
        new ToolStripMenuItem("📥 حفظ في المحفظة", null, SaveToPortfolio)
        });
        strip.RightToLeft = RightToLeft.Yes;

        dgvStocks.ContextMenuStrip = strip;
    }

    /// <summary>
    /// Reads the symbol and, if the column exists, the name from the current row, trimming both. It
    /// warns and returns false when there is no current row, no الرمز column, or a blank symbol. A
    /// missing name column is allowed and leaves name empty. Both outputs are reset to empty first,
    /// so a false return never carries stale values.
    /// </summary>
    private bool TryGetSelectedStock(out string symbol, out string name)
    {
        symbol = string.Empty;
        name = string.Empty;

        if (dgvStocks.CurrentRow == null || !dgvStocks.Columns.Contains("الرمز"))
        {
            MessageBox.Show("يرجى تحديد سهم أولا.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        symbol = dgvStocks.CurrentRow.Cells["الرمز"].Value?.ToString()?.Trim() ?? string.Empty;
        if (dgvStocks.Columns.Contains("الاسم"))
            name = dgvStocks.CurrentRow.Cells["الاسم"].Value?.ToString()?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(symbol))
        {
            MessageBox.Show("تعذر قراءة رمز السهم المحدد.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        return true;
    }

    // دوال المعالجة
    private void OpenDigitalStockAnalysisForm(object? sender, EventArgs e)
    {
        if (!TryGetSelectedStock(out var symbol, out _))
            return;

        var analysisForm = new DigitalStockAnalysisForm(symbol)
        {
            StartPosition = FormStartPosition.CenterScreen
        };

        // Show(this) makes the window owned by this form, so it stays above it and closes with it.
        analysisForm.Show(this);
    }

    private void OpenSpeculationMonitor(object? sender, EventArgs e)
    {
        if (!TryGetSelectedStock(out var symbol, out _))
            return;

        var monitorForm = new Speculation_Monitor(symbol)
        {
            StartPosition = FormStartPosition.CenterScreen
        };

        monitorForm.Show(this);
    }

    private void OpenEnterDayForm(object? sender, EventArgs e)
    {
        if (!TryGetSelectedStock(out var symbol, out var name))
            return;

        // Unlike the other analysers, this window also receives the stock name, which is empty
        // when the grid has no name column.
        var enterForm = new Enter_Day(symbol, name)
        {
            StartPosition = FormStartPosition.CenterScreen
        };

        enterForm.Show(this);
    }

    /// <summary>
    /// Declared async void because it is a menu event handler. The history request is awaited so
    /// the UI stays responsive. The form may have started closing by the time the request ends, so
    /// both the error path and the success path check _closing and IsDisposed before showing
    /// anything.
    /// </summary>
    private async void ShowStockChart(object? sender, EventArgs e)
    {
        if (!TryGetSelectedStock(out var symbol, out var name))
            return;

        DataTable dataTable;
        try
        {
            // Uri.EscapeDataString keeps symbols that contain characters such as '&' or spaces
            // from breaking the query string.
            dataTable = await MarketDataApi.ReadTableAsync(
                $"api/chart/history?symbol={Uri.EscapeDataString(symbol)}");
        }
        catch (Exception ex)
        {
            if (_closing || IsDisposed) return;
            MessageBox.Show("تعذر تحميل بيانات الشارت:\n" + ex.Message, "الشارت", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (_closing || IsDisposed) return;

        var chartForm = new StockChartUI
        {
            StartPosition = FormStartPosition.CenterScreen
        };

        chartForm.LoadChartForSymbol(name, symbol, dataTable);
        chartForm.Show(this);
    }
    /// <summary>
    /// Saves the selected stock for Helpers.Session.CurrentUserId, unless a favorite with the same
    /// symbol already exists (compared ignoring case), in which case it warns and stops.
    /// </summary>
    private void SaveToPortfolio(object? sender, EventArgs e)
    {
        if (!TryGetSelectedStock(out var symbol, out var name))
            return;

        // تحقق من الوجود مسبقًا
        var exists = FavoriteStockService
                        .GetFavorites(Helpers.Session.CurrentUserId)
                        .Any(f => f.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase));

        if (exists)
        {
            MessageBox.Show($"السهم [{symbol}] محفوظ مسبقا في المحفظة.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        FavoriteStockService.AddFavorite(Helpers.Session.CurrentUserId, symbol, name);
        MessageBox.Show($"تمت إضافة السهم [{symbol}] إلى المحفظة بنجاح.", "تم الحفظ", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Synchronous wrapper over the same chart-history endpoint as ShowStockChart.
    /// GetAwaiter().GetResult() blocks the calling thread until the request finishes and rethrows
    /// its exception without an AggregateException wrapper. LoadDailyOHLC calls it, both on the UI
    /// thread when drawing and on the worker thread in FilterRecentSignalsAsync.
    /// </summary>
    private static DataTable LoadStockHistoryForContextMenu(string symbol)
    {
        return MarketDataApi.ReadTableAsync(
                $"api/chart/history?symbol={Uri.EscapeDataString(symbol)}")
            .GetAwaiter().GetResult();
    }

    /// <summary>
    /// Unlike the other menu handlers, this one reads SelectedRows instead of using
    /// TryGetSelectedStock, and it opens the window without an owner. Constructor failures are
    /// reported in a message box. An empty symbol returns silently.
    /// </summary>
    private void OpenStockVisualAnalysisForm(object? sender, EventArgs e)
    {
        if (dgvStocks.SelectedRows.Count == 0)
        {
            MessageBox.Show("يرجى تحديد سهم أولاً.");
            return;
        }

        var row = dgvStocks.SelectedRows[0];
        string symbol = row.Cells["الرمز"].Value?.ToString();

        if (string.IsNullOrEmpty(symbol))
            return;

        try
        {
            // افتح النموذج
            var analysisForm = new StockVisualAnalysisForm(symbol);
            analysisForm.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show("تعذر فتح المحلل: " + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Creates the toolbar controls and wires their events. The timeframe, Fibonacci direction and
    /// lookback controls redraw the chart for _currentSymbol. The signal-mode, cross-side and
    /// recent-bars controls are read once by FilterRecentSignalsAsync when it starts.
    /// </summary>
    private void InitializeControls()
    {
        btnUsageHelp = new Button
        {
            Name = "btnUsageHelp",
            Text = "شرح الاستخدام",
            AutoSize = true,
            MinimumSize = new Size(135, 42),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(225, 233, 250),
            ForeColor = Color.FromArgb(35, 48, 66),
            Font = new Font("Tahoma", 10, FontStyle.Bold),
            Cursor = Cursors.Hand,
            AccessibleName = "شرح استخدام الفلتر وشروط الدخول"
        };
        btnUsageHelp.FlatAppearance.BorderSize = 0;
        btnUsageHelp.Click += (s, e) => ShowUsageGuide();
        _tip.SetToolTip(btnUsageHelp, "طريقة قراءة الترشيحات وشروط الدخول والهدف ووقف الخسارة");

        // إطار زمني
        cmbTimeframe = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 90
        };
        cmbTimeframe.Items.AddRange(new object[] { "يومي", "أسبوعي", "شهري" });
        // SelectedIndex is set before the SelectedIndexChanged handler is attached, so the initial
        // selection does not trigger a redraw. The same ordering is used for the Fibonacci
        // direction box below.
        cmbTimeframe.SelectedIndex = 0;
        cmbTimeframe.SelectedIndexChanged += (s, e) => RedrawForCurrentSymbol();

        // اتجاه فيبو
        cmbFiboDir = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 90
        };
        cmbFiboDir.Items.AddRange(new object[] { "تلقائي", "صعود", "هبوط" });
        cmbFiboDir.SelectedIndex = 0;
        cmbFiboDir.SelectedIndexChanged += (s, e) => RedrawForCurrentSymbol();

        // نافذة النظر
        nudLookback = new NumericUpDown
        {
            Minimum = 30,
            Maximum = 1000,
            Value = 180,
            Increment = 10,
            Width = 60
        };
        // Any lookback change within 30 to 1000 bars triggers a redraw. The same value also
        // decides how many daily rows DrawChartForSymbol requests.
        nudLookback.ValueChanged += (s, e) => RedrawForCurrentSymbol();

        // زر ضبط الشارت
        btnAutoFit = new Button { Text = "ضبط الشارت", Width = 85, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(220, 229, 238), ForeColor = Color.FromArgb(35, 48, 66) };
        btnAutoFit.FlatAppearance.BorderSize = 0;
        // Returns while no chart exists. AxisAuto rescales both axes to fit everything currently
        // plotted.
        btnAutoFit.Click += (s, e) =>
        {
            if (chart == null) return;
            chart.Plot.AxisAuto();
            chart.Refresh();
        };

        // زر "تحديث الترشيحات"
        btnReload = new Button { Text = "تحديث الترشيحات", Width = 120, Height = 42, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(204, 225, 250), ForeColor = Color.FromArgb(35, 48, 66) };
        btnReload.FlatAppearance.BorderSize = 0;
        // Runs the same breakout scan as the main scan button. It does not reload the stock list,
        // so it scans _originalListCache as it was last loaded.
        btnReload.Click += async (s, e) => await FilterFibo618BreakoutAsync();

        cmbSignalMode = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 110
        };
        cmbSignalMode.Items.AddRange(new object[]
        {
            "كلاهما",
            "تقاطع EMA فقط",
            "اختراق فيبو فقط"
        });
        cmbSignalMode.SelectedIndex = 0;

        cmbCrossSide = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 80
        };
        cmbCrossSide.Items.AddRange(new object[] { "كلاهما", "إيجابي", "سلبي" });
        cmbCrossSide.SelectedIndex = 0;

        // Number of latest bars, from 1 to 10, in which FilterRecentSignalsAsync accepts an EMA
        // cross or a Fibonacci crossing.
        nudRecentBars = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 10,
            Value = 3,
            Width = 40
        };

        btnFilterSignals = new Button
        {
            Text = "⚡ إشارات حديثة",
            Width = 100,
            Height = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(215, 235, 252),
            ForeColor = Color.FromArgb(35, 48, 66)
        };
        btnFilterSignals.FlatAppearance.BorderSize = 0;
        btnFilterSignals.Click += async (s, e) => await FilterRecentSignalsAsync();

        // Starts disabled. Each scan enables it for its duration and disables it again in its
        // finally block.
        btnCancelScan = new Button { Text = "إلغاء", Width = 75, Height = 42, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(252, 226, 228), ForeColor = Color.FromArgb(35, 48, 66), Enabled = false };
        btnCancelScan.FlatAppearance.BorderSize = 0;
        btnCancelScan.Click += (s, e) => CancelScan();

        pbScan = new ProgressBar
        {
            Width = 160,
            Height = 20,
            Style = ProgressBarStyle.Continuous
        };

        // زر «عرض الكل» لاستعادة القائمة الأصلية
        btnShowAll = new Button { Text = "عرض الكل", Width = 90, Height = 42, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(232, 239, 248), ForeColor = Color.FromArgb(35, 48, 66) };
        btnShowAll.FlatAppearance.BorderSize = 0;
        // Binds a fresh copy of the cached list and re-hooks the styling handlers. It does nothing
        // when no list has loaded yet. The copy has none of the result columns, so the styling
        // helpers skip them.
        btnShowAll.Click += (s, e) =>
        {
            if (_originalListCache != null)
            {
                dgvStocks.DataSource = _originalListCache.Copy();
                lblStatus.Text = $"تمت استعادة القائمة الأصلية ({_originalListCache.Rows.Count}).";
                HookSignalRowStyling();
            }
        };

        // زر التحكم بالتحديث التلقائي
        btnToggleAutoRefresh = new Button
        {
            Text = "🔄 تشغيل التحديث التلقائي",
            Size = new Size(180, 40),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(204, 225, 250),
            ForeColor = Color.FromArgb(35, 48, 66),
            Font = new Font("Tahoma", 9, FontStyle.Bold),
            Margin = new Padding(4, 0, 4, 0)
        };
        btnToggleAutoRefresh.FlatAppearance.BorderSize = 0;
        btnToggleAutoRefresh.Click += BtnToggleAutoRefresh_Click;

        btnFibo618Breakout = new Button
        {
            Text = "⚡ فحص السوق الآن",
            Width = 190,
            Height = 42,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(207, 239, 226),
            ForeColor = Color.FromArgb(35, 48, 66),
            Font = new Font("Tahoma", 10.5f, FontStyle.Bold)
        };
        btnFibo618Breakout.FlatAppearance.BorderSize = 0;
        btnFibo618Breakout.Click += async (s, e) => await FilterFibo618BreakoutAsync();
    }

    /// <summary>
    /// Auto-sizing label for toolbar text. Callers may change its colour afterwards, as the
    /// breakout caption does.
    /// </summary>
    private static Label MakeCaption(string text) => new Label
    {
        Text = text,
        AutoSize = true,
        ForeColor = Color.FromArgb(35, 48, 66),
        Padding = new Padding(6, 8, 6, 0),
        Font = new Font("Tahoma", 8.5f, FontStyle.Bold)
    };

    // ===== Helpers: Cross Side / Signal Mode =====
    private enum CrossSide { Both, Bullish, Bearish }
    /// <summary>
    /// Maps the combo index to a CrossSide. Index 0, no selection (-1) and a null combo all give
    /// Both, so an unset control filters nothing.
    /// </summary>
    private CrossSide GetCrossSide()
    {
        return cmbCrossSide?.SelectedIndex switch
        {
            1 => CrossSide.Bullish,
            2 => CrossSide.Bearish,
            _ => CrossSide.Both
        };
    }

    private enum SignalMode { Both, EmaOnly, FiboOnly }
    /// <summary>
    /// Uses the same rule as GetCrossSide: anything other than index 1 or 2, including a null
    /// combo, means Both.
    /// </summary>
    private SignalMode GetSignalMode()
    {
        switch (cmbSignalMode?.SelectedIndex)
        {
            case 1: return SignalMode.EmaOnly;
            case 2: return SignalMode.FiboOnly;
            default: return SignalMode.Both;
        }
    }

    /// <summary>
    /// Only Weekly and Monthly change the data in AggregateToTimeframe; Daily returns the input
    /// arrays unchanged.
    /// </summary>
    private enum Timeframe { Daily, Weekly, Monthly }

    /// <summary>
    /// Moves the crosshair to the candle under the pointer and shows that candle's prices in a
    /// tooltip and in the status bar. Array.BinarySearch returns the index on an exact date match,
    /// and otherwise the bitwise complement of the first larger element. So between two candles the
    /// later one is chosen, and past the last candle the index is clamped to the final bar. The
    /// crosshair Y snaps to that candle's close, not to the pointer height.
    /// </summary>
    private void Chart_MouseMove(object? sender, MouseEventArgs e)
    {
        if (_ohlcs == null || _ohlcs.Length == 0 || _xs == null || _xs.Length == 0) return;

        // س/ص بالإحداثيات الحقيقية
        (double x, double y) pos = chart.GetMouseCoordinates();

        // ابحث عن أقرب شمعة في محور X (التاريخ/الفهرس)
        // _xs[i] هو OADate للشمعة i
        int i = Array.BinarySearch(_xs, pos.x);
        if (i < 0) i = ~i;      // نقطة الإدراج
        if (i < 0) i = 0;
        if (i >= _ohlcs.Length) i = _ohlcs.Length - 1;

        var ohlc = _ohlcs[i];

        // حدث مؤشر الصليب ليطابق الشمعة تحت المؤشر
        if (_ch != null)
        {
            _ch.X = _xs[i];     // التاريخ OADate
            _ch.Y = ohlc.Close; // السعر الأساسي
        }

        // ===== Tooltip =====
        var text = $"التاريخ: {ohlc.DateTime:yyyy-MM-dd}\n" +
                   $"الافتتاح: {ohlc.Open:0.##}\n" +
                   $"الأعلى  : {ohlc.High:0.##}\n" +
                   $"الأدنى  : {ohlc.Low:0.##}\n" +
                   $"الإغلاق : {ohlc.Close:0.##}\n{(i == _ohlcs.Length - 1 ? "↟ آخر يوم ↟" : "")}";

        // عرض عند موضع الماوس داخل الشارت
        _tip.Show(text, chart, e.Location.X + 15, e.Location.Y + 15, 900);

        // تحديث شريط الحالة
        string statusText = $"التاريخ: {ohlc.DateTime:yyyy-MM-dd} | O:{ohlc.Open:0.##} H:{ohlc.High:0.##} L:{ohlc.Low:0.##} C:{ohlc.Close:0.##}";
        if (i == _ohlcs.Length - 1) statusText += " | ↟ آخر يوم ↟";

        lblStatus.Text = statusText;

        // تحديث العرض
        chart.Refresh(lowQuality: true, skipIfCurrentlyRendering: false);
    }

    /// <summary>
    /// Fetches the stock list, binds it, and stores a copy in _originalListCache for scans and
    /// show-all. The scan, reload and show-all buttons are disabled while it runs and re-enabled in
    /// finally unless the form is closing. After binding it reselects the previously current
    /// symbol, compared ignoring case, or falls back to the first row. If the request fails, the
    /// previous grid contents and cache are left as they were.
    /// </summary>
    private async Task LoadStockListAsync()
    {
        _loadingList = true;
        btnFibo618Breakout.Enabled = false;

        btnReload.Enabled = false;
        btnShowAll.Enabled = false;
        try
        {
            var selectedSymbol = _currentSymbol;
            lblStatus.Text = "جاري تحميل قائمة الأسهم...";
            var dt = await MarketDataApi.ReadTableAsync("api/fibo/stocks");
            if (_closing || IsDisposed) return;
            dgvStocks.DataSource = dt;
            _originalListCache = dt.Copy();

            // تنسيقات اختيارية
            if (dgvStocks.Columns.Contains("الرمز")) dgvStocks.Columns["الرمز"].FillWeight = 55;
            if (dgvStocks.Columns.Contains("الاسم")) dgvStocks.Columns["الاسم"].FillWeight = 120;
            if (dgvStocks.Columns.Contains("الإغلاق")) { dgvStocks.Columns["الإغلاق"].FillWeight = 70; dgvStocks.Columns["الإغلاق"].DefaultCellStyle.Format = "N2"; dgvStocks.Columns["الإغلاق"].DefaultCellStyle.ForeColor = Color.FromArgb(35, 48, 66); }

            if (dt.Rows.Count > 0)
            {
                // Requires a الرمز column. A previously selected symbol that is missing from the
                // new list falls back to row 0.
                var rowToSelect = dgvStocks.Rows.Cast<DataGridViewRow>().FirstOrDefault(x => string.Equals(x.Cells["الرمز"].Value?.ToString(), selectedSymbol, StringComparison.OrdinalIgnoreCase)) ?? dgvStocks.Rows[0];
                rowToSelect.Selected = true;
                dgvStocks.CurrentCell = rowToSelect.Cells["الرمز"];
                _currentSymbol = rowToSelect.Cells["الرمز"].Value?.ToString();
            }

            lblStatus.Text = $"تم تحميل {dt.Rows.Count} شركة.";
        }
        catch (Exception ex)
        {
            if (_closing || IsDisposed) return;
            MessageBox.Show("تعذر تحميل القائمة:\n" + ex.Message, "تحميل", MessageBoxButtons.OK, MessageBoxIcon.Error);
            lblStatus.Text = "خطأ في تحميل الأسهم.";
        }
        finally
        {
            _loadingList = false;
            if (!_closing && !IsDisposed)
            {
                btnFibo618Breakout.Enabled = true;

                btnReload.Enabled = true;
                btnShowAll.Enabled = true;
            }
        }
    }


    // ============================================================
    // بناء شارت الشمعات اليابانية + المؤشرات
    // ============================================================
    private void RedrawForCurrentSymbol()
    {
        if (chart != null && !string.IsNullOrEmpty(_currentSymbol))
            DrawChartForSymbol(_currentSymbol);
    }

    /// <summary>
    /// Loads daily history for one symbol, optionally aggregates it into weeks or months, and trims
    /// it to the lookback. It then redraws the candles, EMA20 and EMA50, and the Fibonacci levels
    /// of the recent swing. When TryAnalyzeFiboOpportunity accepts the daily data, it also draws
    /// the entry, stop and target plan. That check uses the untrimmed daily series, not the
    /// aggregated bars, so the plan is the same whichever timeframe is selected. Any exception is
    /// shown in a message box.
    /// </summary>
    private void DrawChartForSymbol(string symbol)
    {
        try
        {
            // يومي / أسبوعي / شهري
            string tf = cmbTimeframe.SelectedItem?.ToString() ?? "يومي";

            int aggBarsCount = tf == "شهري" ? 23 : (tf == "أسبوعي" ? 5 : 1);
            // Each aggregated bar needs about 1, 5 or 23 daily rows, plus 120 extra rows, with a
            // cap of 5000. A lookback of 180 weekly bars requests 180 × 5 + 120 = 1020 rows. A
            // lookback of 1000 monthly bars would need 23120 and is cut to 5000.
            int take = Math.Min(5000, (int)nudLookback.Value * aggBarsCount + 120);

            // تحميل يومي
            var rawLoaded = LoadDailyOHLC(symbol, take);
            OHLC[] daily = rawLoaded.data;
            long[] volDaily = rawLoaded.volumes;

            // Fewer than 30 daily rows clears the chart and the crosshair instead of drawing,
            // matching the 30-bar minimum of the opportunity analysis.
            if (daily.Length < 30)
            {
                RemoveCrosshair();
                chart.Plot.Clear();
                chart.Refresh();
                lblStatus.Text = "بيانات غير كافية.";
                return;
            }

            // تجميع إطار زمني
            OHLC[] data;
            long[] vols;

            string tfSel = cmbTimeframe.SelectedItem?.ToString() ?? "يومي";
            if (tfSel == "أسبوعي")
            {
                var res = AggregateToTimeframe(daily, volDaily, Timeframe.Weekly);
                data = res.series;
                vols = res.volumes;
            }
            else if (tfSel == "شهري")
            {
                var res = AggregateToTimeframe(daily, volDaily, Timeframe.Monthly);
                data = res.series;
                vols = res.volumes;
            }
            else
            {
                data = daily;
                vols = volDaily;
            }

            // قص النافذة
            int look = (int)nudLookback.Value;
            // Keeps only the newest look bars. vols is trimmed by its own length, which equals
            // data's because both arrays are built from the same rows.
            if (data.Length > look)
            {
                data = data.Skip(data.Length - look).ToArray();
                vols = vols.Skip(vols.Length - look).ToArray();
            }

            if (data.Length == 0)
            {
                lblStatus.Text = "لا توجد بيانات للعرض.";
                return;
            }

            _ohlcs = data;
            _vols = vols;
            // Rebuilt from the trimmed bars so its length and order match _ohlcs for the crosshair
            // search.
            _xs = _ohlcs.Select(o => o.DateTime.ToOADate()).ToArray();

            // The crosshair is removed before Plot.Clear and recreated by ResetCrosshair after
            // everything else is plotted, so it is the last item added.
            RemoveCrosshair();
            chart.Plot.Clear();

            // الشموع
            var candles = chart.Plot.AddCandlesticks(_ohlcs);
            candles.ColorUp = Color.FromArgb(0, 160, 80);
            candles.ColorDown = Color.FromArgb(200, 40, 40);

            // علامة آخر يوم فوق الشمعة الأخيرة
            var lastO = _ohlcs.Last();
            var lastMarker = chart.Plot.AddPoint(_xs.Last(), lastO.Close);
            lastMarker.Color = Color.Yellow;
            lastMarker.MarkerSize = 8;
            lastMarker.MarkerShape = ScottPlot.MarkerShape.eks;
            lastMarker.Label = "آخر يوم";

            // المتوسطات
            double[] closes = _ohlcs.Select(o => o.Close).ToArray();
            double[] ema20 = CalcEMA(closes, 20);
            double[] ema50 = CalcEMA(closes, 50);

            var s1 = chart.Plot.AddScatter(_xs, ema20, lineStyle: ScottPlot.LineStyle.Solid, markerSize: 1, lineWidth: 2);
            s1.Color = Color.Cyan;
            s1.Label = "EMA 20";

            var s2 = chart.Plot.AddScatter(_xs, ema50, lineStyle: ScottPlot.LineStyle.Solid, markerSize: 1, lineWidth: 2);
            s2.Color = Color.Orange;
            s2.Label = "EMA 50";

            string fiboSel = (cmbFiboDir.SelectedItem?.ToString() ?? "تلقائي").Trim();
            // The swing comes from the last 180 displayed bars, whatever the lookback. In
            // automatic mode the move counts as upward when the highest high comes after the
            // lowest low. The combo can force either direction.
            var (loIdx, hiIdx) = FindRecentSwingRange(_ohlcs, window: 180);
            bool upMove = (fiboSel == "صعود") || (fiboSel != "هبوط" && hiIdx > loIdx);
            double swingLow = upMove ? _ohlcs[loIdx].Low : _ohlcs[hiIdx].High;
            double swingHigh = upMove ? _ohlcs[hiIdx].High : _ohlcs[loIdx].Low;
            DrawFibonacciLevels(swingLow, swingHigh, upMove);

            // Analysed from the full daily series and its volumes, not from the displayed,
            // possibly aggregated bars.
            if (TryAnalyzeFiboOpportunity(daily, volDaily, out var opportunity))
                DrawOpportunityPlan(opportunity);

            chart.Plot.XAxis.DateTimeFormat(true);
            chart.Plot.Grid(true, color: Color.FromArgb(220, 229, 238));

            var legend = chart.Plot.Legend(true, ScottPlot.Alignment.UpperLeft);
            legend.Location = ScottPlot.Alignment.UpperLeft;
            legend.FillColor = Color.FromArgb(160, 40, 40, 40);
            legend.FontColor = Color.White;
            legend.OutlineColor = Color.FromArgb(80, 80, 80);

            chart.Plot.Title(
                $"{symbol} | {tfSel} | Fibo {(upMove ? "صعود" : "هبوط")} | آخر يوم: {lastO.DateTime:yyyy-MM-dd} | الإغلاق: {lastO.Close:0.##}",
                true,
                Color.White,
                size: 16
            );

            // The style is applied after all plottables have been added. AxisAuto then fits the
            // axes to the candles, lines and text.
            chart.Plot.Style(ScottPlot.Style.Black);
            chart.Plot.AxisAuto();

            ResetCrosshair();
            EnsureMouseHooked();

            chart.Refresh();
            lblStatus.Text = $"السهم {symbol} | إطار: {tfSel} | فيبو: {(upMove ? "صعود" : "هبوط")} | آخر يوم: {lastO.DateTime:yyyy-MM-dd} | الإغلاق: {lastO.Close:0.##}";
        }
        catch (Exception ex)
        {
            MessageBox.Show("خطأ أثناء الرسم:\n" + ex.Message, "رسم", MessageBoxButtons.OK, MessageBoxIcon.Error);
            lblStatus.Text = "تعذر الرسم.";
        }
    }


    // هوك حركة الماوس
    private void EnsureMouseHooked()
    {
        // Returns when the handlers are already attached, so redraws do not stack duplicate
        // MouseMove handlers. It also returns while no chart exists.
        if (_mouseHooked || chart == null) return;

        chart.MouseMove += Chart_MouseMove;

        // إخفاء التلميحة عند مغادرة اللوحة
        chart.MouseLeave += (s, e) => _tip.Hide(chart);

        _mouseHooked = true;
    }

    /// <summary>
    /// Removes the crosshair if there is one and forgets it. A failure from Plot.Remove is ignored
    /// because the reference is dropped either way.
    /// </summary>
    private void RemoveCrosshair()
    {
        if (_ch != null)
        {
            try { chart.Plot.Remove(_ch); } catch { }
            _ch = null;
        }
    }

    /// <summary>
    /// Places a fresh crosshair at the last candle's date and close, with position labels on both
    /// axes. With no series loaded it only removes the old one.
    /// </summary>
    private void ResetCrosshair()
    {
        // احذف القديم إن وجد
        RemoveCrosshair();

        if (_xs == null || _xs.Length == 0 || _ohlcs == null || _ohlcs.Length == 0)
            return;

        // ابدأه عند آخر شمعة
        _ch = chart.Plot.AddCrosshair(_xs.Last(), _ohlcs.Last().Close);
        _ch.VerticalLine.PositionLabel = true;
        _ch.HorizontalLine.PositionLabel = true;
        _ch.VerticalLine.Color = Color.FromArgb(150, 200, 200, 200);
        _ch.HorizontalLine.Color = Color.FromArgb(150, 200, 200, 200);
    }


    /// <summary>
    /// Fetches recent history for the whole market in one blocking request and groups it by trimmed
    /// symbol. Each symbol's bars go into a SortedDictionary keyed by date, so the output arrays
    /// are in ascending date order, and a later row for the same symbol and date replaces an
    /// earlier one. Rows with a blank symbol or a null DT are skipped. Unreadable prices become 0
    /// through SafeD, and negative volumes become 0.
    /// </summary>
    private Dictionary<string, (OHLC[] data, long[] volumes)> LoadMarketHistoryFast(int take)
    {
        using var dt = MarketDataApi.ReadTableAsync($"api/fibo/history?take={take}").GetAwaiter().GetResult();

        var map = new Dictionary<string, SortedDictionary<DateTime, (OHLC ohlc, long vol)>>();

        foreach (DataRow r in dt.Rows)
        {
            string sym = r["Symbol"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(sym)) continue;
            if (r["DT"] == DBNull.Value) continue;

            double o = SafeD(r["Open"]);
            double h = SafeD(r["High"]);
            double l = SafeD(r["Low"]);
            double c = SafeD(r["Close"]);
            // .Date drops any time of day, so several snapshots on the same date collapse into a
            // single bar.
            DateTime d = Convert.ToDateTime(r["DT"]).Date;

            long vol = 0;
            // Volume goes through SafeD as a double, so decimal and text columns both work. A
            // value too large for long makes Convert.ToInt64 throw, and vol stays at 0.
            try { vol = Convert.ToInt64(SafeD(r["Volume"])); } catch { }

            if (!map.TryGetValue(sym, out var od))
            {
                od = new SortedDictionary<DateTime, (OHLC ohlc, long vol)>();
                map[sym] = od;
            }

            od[d] = (new OHLC(o, h, l, c, d, TimeSpan.FromDays(1)), Math.Max(0L, vol));
        }

        // The two arrays for a symbol have equal length and share index order.
        // TryAnalyzeFiboOpportunity depends on this and rejects mismatched lengths.
        var final = map.ToDictionary(
            kvp => kvp.Key,
            kvp => (
                kvp.Value.Values.Select(v => v.ohlc).ToArray(),
                kvp.Value.Values.Select(v => v.vol).ToArray()
            )
        );

        return final;
    }

    /// <summary>
    /// Single-symbol counterpart of LoadMarketHistoryFast that reads the chart-history table's Date
    /// column. After sorting and de-duplicating by date, it keeps only the newest take bars: with
    /// 300 dates and take 260, the first 40 are skipped. Only OverflowException is caught around
    /// the volume conversion.
    /// </summary>
    private (OHLC[] data, long[] volumes) LoadDailyOHLC(string symbol, int take)
    {
        using var dt = LoadStockHistoryForContextMenu(symbol);

        var dict = new SortedDictionary<DateTime, (OHLC ohlc, long vol)>();
        foreach (DataRow r in dt.Rows)
        {
            if (r["Date"] == DBNull.Value) continue;

            DateTime d = Convert.ToDateTime(r["Date"]).Date;
            var o = new OHLC(SafeD(r["Open"]), SafeD(r["High"]), SafeD(r["Low"]), SafeD(r["Close"]), d, TimeSpan.FromDays(1));

            long vol = 0;
            try { vol = Convert.ToInt64(SafeD(r["Volume"])); } catch (OverflowException) { }

            dict[d] = (o, Math.Max(0L, vol));
        }

        var recent = dict.Values.Skip(Math.Max(0, dict.Count - take)).ToArray();

        return (
            recent.Select(x => x.ohlc).ToArray(),
            recent.Select(x => x.vol).ToArray()
        );
    }

    /// <summary>
    /// Groups daily bars into weekly (Sunday-start) or monthly buckets and builds one bar per
    /// bucket. Each bar takes the open of its first day, the highest high, the lowest low, the
    /// close of its last day and the summed volume. Buckets are emitted in key order. Within a
    /// bucket the indexes are ascending because the loop walks daily in order, so first and last
    /// are the earliest and latest days when daily is date-sorted. Each bar's time is its bucket
    /// start, with a span of 7 or 30 days.
    /// </summary>
    private (OHLC[] series, long[] volumes) AggregateToTimeframe(OHLC[] daily, long[] volDaily, Timeframe tf)
    {
        if (tf == Timeframe.Daily) return (daily, volDaily);

        var bucket = new Dictionary<DateTime, List<int>>();
        for (int i = 0; i < daily.Length; i++)
        {
            var d = daily[i].DateTime.Date;
            DateTime key = tf == Timeframe.Weekly ? StartOfMarketWeek(d) : MonthStart(d);

            if (!bucket.ContainsKey(key)) bucket[key] = new List<int>();
            bucket[key].Add(i);
        }

        var aggO = new List<OHLC>();
        var aggV = new List<long>();

        foreach (var kv in bucket.OrderBy(k => k.Key))
        {
            var idxs = kv.Value;

            int first = idxs.First();
            int last = idxs.Last();

            double O = daily[first].Open;
            double H = idxs.Max(i => daily[i].High);
            double L = idxs.Min(i => daily[i].Low);
            double C = daily[last].Close;

            long V = 0;
            foreach (var ii in idxs)
            {
                // Clamps the index into volDaily so a shorter volume array cannot throw. With an
                // empty volume array, safe is -1 and nothing is added.
                int safe = Math.Min(ii, volDaily.Length - 1);
                if (safe >= 0) V += volDaily[safe];
            }

            DateTime time = kv.Key;
            TimeSpan span = tf == Timeframe.Weekly ? TimeSpan.FromDays(7) : TimeSpan.FromDays(30);

            aggO.Add(new OHLC(O, H, L, C, time, span));
            aggV.Add(V);
        }

        return (aggO.ToArray(), aggV.ToArray());
    }

    /// <summary>
    /// Weeks start on Sunday. DayOfWeek counts from Sunday = 0, so a Wednesday (3) maps back three
    /// days to the preceding Sunday, and a Sunday maps to itself.
    /// </summary>
    private static DateTime StartOfMarketWeek(DateTime d)
    {
        // من الأحد كبداية
        int idx = (int)d.DayOfWeek; // Sunday = 0
        return d.Date.AddDays(-idx);
    }

    private static DateTime MonthStart(DateTime d) => new DateTime(d.Year, d.Month, 1);

    /// <summary>
    /// Returns the indexes of the lowest low and the highest high over the whole array. Strict
    /// comparisons keep the earliest bar on ties. An empty array returns (0, 0).
    /// </summary>
    private (int loIdx, int hiIdx) FindSwingRange(OHLC[] data)
    {
        int n = data.Length;
        int loIdx = 0, hiIdx = 0;
        double minLow = double.MaxValue, maxHigh = double.MinValue;

        for (int i = 0; i < n; i++)
        {
            if (data[i].Low < minLow) { minLow = data[i].Low; loIdx = i; }
            if (data[i].High > maxHigh) { maxHigh = data[i].High; hiIdx = i; }
        }
        return (loIdx, hiIdx);
    }

    /// نطاق فيبو يعتمد آخر موجة نشطة للفحص بدل أعلى قمة وأدنى قاع في التاريخ كله،
    /// لأن النطاق الطويل يجعل مستوى 61.8% بعيداً جداً عن الدخول الفعلي بعد التصحيح.
    private (int loIdx, int hiIdx) FindRecentSwingRange(OHLC[] data, int window = 180)
    {
        // Same scan limited to the last window bars, returning indexes into the full array. With
        // 300 bars and a window of 180 it starts at index 120; shorter arrays are scanned from 0.
        // Ties keep the earliest bar.
        int start = Math.Max(0, data.Length - window);
        int loIdx = start, hiIdx = start;
        double minLow = double.MaxValue, maxHigh = double.MinValue;

        for (int i = start; i < data.Length; i++)
        {
            if (data[i].Low < minLow) { minLow = data[i].Low; loIdx = i; }
            if (data[i].High > maxHigh) { maxHigh = data[i].High; hiIdx = i; }
        }

        return (loIdx, hiIdx);
    }

    /// <summary>
    /// Draws a horizontal line for each ratio from 0% to 161.8%, labels each at both edges of the
    /// plot, and shades the band between the 38.2% and 61.8% levels. Labels are inset by 1% of the
    /// date span: 180 daily bars spanning 250 days give a gap of 2.5 days. It reads _xs, so it must
    /// run after the series has been stored. For an upward move from 10 to 20, the 61.8% line lies
    /// at 10 + 0.618 × 10 = 16.18 and the 161.8% line at 26.18.
    /// </summary>
    private void DrawFibonacciLevels(double swingLow, double swingHigh, bool upMove)
    {
        var levels = new (double ratio, string label)[]
        {
            (0.000, "0%"),
            (0.236, "23.6%"),
            (0.382, "38.2%"),
            (0.500, "50%"),
            (0.618, "61.8%"),
            (0.786, "78.6%"),
            (1.000, "100%"),
            (1.272, "127.2%"),
            (1.618, "161.8%")
        };

        double xMin = _xs.First();
        double xMax = _xs.Last();
        double gap = (xMax - xMin) * 0.01;

        foreach (var level in levels)
        {
            double r = level.ratio;
            string label = level.label;

            double y = upMove ? swingLow + r * (swingHigh - swingLow)
                              : swingHigh - r * (swingHigh - swingLow);

            var hl = chart.Plot.AddHorizontalLine(y);
            hl.LineWidth = 2;
            hl.Color = PickFiboColor(r);

            var tLeft = chart.Plot.AddText($"{label}  ({y:0.###})", xMin + gap, y, 12);
            tLeft.Alignment = ScottPlot.Alignment.MiddleLeft;
            tLeft.Color = Color.White;
            tLeft.FontSize = 12;

            var tRight = chart.Plot.AddText($"{label}  ({y:0.###})", xMax - gap, y, 12);
            tRight.Alignment = ScottPlot.Alignment.MiddleRight;
            tRight.Color = Color.White;
            tRight.FontSize = 12;

            // The band is added once, when the 38.2% level is drawn. Max and Min set its bounds,
            // so it fills correctly whichever of the two levels is higher.
            if (Math.Abs(r - 0.382) < 1e-6)
            {
                double y618 = upMove ? swingLow + 0.618 * (swingHigh - swingLow)
                                     : swingHigh - 0.618 * (swingHigh - swingLow);

                double[] xs = { xMin, xMax };
                double[] y1 = { Math.Max(y, y618), Math.Max(y, y618) };
                double[] y2 = { Math.Min(y, y618), Math.Min(y, y618) };

                var band = chart.Plot.AddFill(xs, y1, y2);
                // An alpha of 28 out of 255 keeps the band faint, so the candles show through it.
                band.Color = Color.FromArgb(28, 255, 215, 00);
            }
        }
    }

    /// <summary>
    /// Tolerance comparisons avoid exact double equality. The r &gt; 1.0 test comes before the
    /// 78.6% test, so both extension levels share one colour. The 0%, 23.6% and 100% levels fall
    /// through to gray.
    /// </summary>
    private Color PickFiboColor(double r)
    {
        if (Math.Abs(r - 0.618) < 1e-6) return Color.Gold;
        if (Math.Abs(r - 0.382) < 1e-6) return Color.DeepSkyBlue;
        if (Math.Abs(r - 0.500) < 1e-6) return Color.Orange;
        if (r > 1.0) return Color.MediumVioletRed;
        if (Math.Abs(r - 0.786) < 1e-6) return Color.MediumOrchid;
        return Color.Gray;
    }

    /// <summary>
    /// Draws the plan from TryAnalyzeFiboOpportunity. It adds a dashed line at the middle of the
    /// entry range, a dashed stop line, two target lines, and a text box anchored at the last
    /// candle's date and the top of the entry range. y0 holds that last X coordinate. With an entry
    /// range of 10.00 to 10.075, the dashed entry line sits at 10.0375.
    /// </summary>
    private void DrawOpportunityPlan(FiboOpportunity plan)
    {
        double y0 = _xs.Last();

        var entryLine = chart.Plot.AddHorizontalLine((plan.EntryLow + plan.EntryHigh) / 2);
        entryLine.Color = Color.LimeGreen;
        entryLine.LineWidth = 3;
        entryLine.LineStyle = ScottPlot.LineStyle.Dash;

        var stopLine = chart.Plot.AddHorizontalLine(plan.StopLoss);
        stopLine.Color = Color.Red;
        stopLine.LineWidth = 2;
        stopLine.LineStyle = ScottPlot.LineStyle.Dash;

        var target1 = chart.Plot.AddHorizontalLine(plan.Target1);
        target1.Color = Color.DeepSkyBlue;
        target1.LineWidth = 2;

        var target2 = chart.Plot.AddHorizontalLine(plan.Target2);
        target2.Color = Color.MediumPurple;
        target2.LineWidth = 2;

        var planText = chart.Plot.AddText(
            $"{plan.Status} | الجودة {plan.Confidence}/100\n{plan.Expectation}\nشرط التأكيد: {plan.ConfirmationTrigger}\nدخول {plan.EntryLow:0.00}-{plan.EntryHigh:0.00} | وقف {plan.StopLoss:0.00}",
            y0, plan.EntryHigh, 12);
        planText.Alignment = ScottPlot.Alignment.LowerRight;
        planText.Color = Color.White;
        planText.FontSize = 11;
        planText.BackgroundColor = Color.FromArgb(210, 25, 45, 35);
    }

    /// <summary>
    /// Only requests cancellation. The worker stops at its next ThrowIfCancellationRequested, which
    /// runs once per symbol, and the scan's catch block then replaces this status text. With no
    /// scan running, _scanCts is null and nothing is cancelled.
    /// </summary>
    private void CancelScan()
    {
        try
        {
            _scanCts?.Cancel();
            lblStatus.Text = "جاري إلغاء العملية...";
        }
        catch (Exception ex)
        {
            MessageBox.Show("خطأ أثناء الإلغاء: " + ex.Message, "إلغاء", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
    /// <summary>
    /// Scans every symbol in the cached list for an EMA20/EMA50 cross or a Fibonacci level crossing
    /// within the last nudRecentBars bars. Each symbol's history is loaded with its own blocking
    /// request on a worker thread. The settings are read once before the worker starts and their
    /// controls are disabled, so changes made during the scan cannot affect it. Symbols with fewer
    /// than 60 bars count as processed but never match. The grid is left unchanged when the scan is
    /// cancelled or the form closes.
    /// </summary>
    private async Task FilterRecentSignalsAsync()
    {
        if (_scanRunning || _loadingList || _closing || IsDisposed) return;
        _scanRunning = true;
        btnReload.Enabled = false;
        btnShowAll.Enabled = false;
        btnFibo618Breakout.Enabled = false;

        try
        {
            // Works on a copy of the cached list, so the worker thread never reads the table the
            // grid may be bound to.
            var src = (_originalListCache != null) ? _originalListCache.Copy() : null;
            if (src == null || src.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد قائمة أسهم للفحص.", "تنبيه",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int recentBars = (int)nudRecentBars.Value;
            var mode = GetSignalMode();
            var crossSide = GetCrossSide();

            _scanCts?.Dispose();
            _scanCts = new CancellationTokenSource();
            var token = _scanCts.Token;

            lblStatus.Text = $"جاري فحص الإشارات الحديثة...";
            btnFilterSignals.Enabled = false;
            btnCancelScan.Enabled = true;
            cmbSignalMode.Enabled = false;
            nudRecentBars.Enabled = false;
            cmbCrossSide.Enabled = false;
            this.Cursor = Cursors.WaitCursor;
            pbScan.Value = 0;

            // Clone copies the schema without the rows. Each signal column is added only when the
            // source list does not already have it.
            var results = src.Clone();
            if (!results.Columns.Contains("الإشارة")) results.Columns.Add("الإشارة", typeof(string));
            if (!results.Columns.Contains("تاريخ الإشارة")) results.Columns.Add("تاريخ الإشارة", typeof(DateTime));
            if (!results.Columns.Contains("العائد/المخاطرة")) results.Columns.Add("العائد/المخاطرة", typeof(double));

            int total = src.Rows.Count;
            int processed = 0;
            int hits = 0;

            // Passing token to Task.Run also cancels the task if it has not started yet. Either
            // way, the await throws OperationCanceledException into the catch below.
            await Task.Run(() =>
            {
                try
                {
                    foreach (DataRow row in src.Rows)
                    {
                        token.ThrowIfCancellationRequested();

                        string symbol = row["الرمز"]?.ToString();
                        if (string.IsNullOrWhiteSpace(symbol))
                        {
                            Interlocked.Increment(ref processed);
                            continue;
                        }

                        // Loads the newest 260 bars; a symbol with fewer than 60 is skipped.
                        var ohlc = LoadDailyOHLC(symbol, take: 260).data;
                        if (ohlc.Length < 60)
                        {
                            Interlocked.Increment(ref processed);
                            continue;
                        }

                        bool emaVec = false; bool fiboVec = false;
                        DateTime emaW = DateTime.MinValue, fiboW = DateTime.MinValue;
                        string emaS = "", fiboS = "";

                        if (mode != SignalMode.FiboOnly)
                            emaVec = DetectEmaCrossRecent(ohlc, recentBars, crossSide, out emaW, out emaS);
                        if (mode != SignalMode.EmaOnly)
                            fiboVec = DetectFiboBreakoutRecent(ohlc, recentBars, out fiboW, out fiboS);

                        // In Both mode either detector matching is enough, so an EMA cross with no
                        // Fibonacci crossing still produces a row.
                        bool match = mode == SignalMode.Both ? (emaVec || fiboVec)
                                   : (mode == SignalMode.EmaOnly ? emaVec : fiboVec);

                        if (match)
                        {
                            var nr = results.NewRow();
                            nr.ItemArray = (object[])row.ItemArray.Clone();
                            nr["الإشارة"] = emaVec && fiboVec ? $"تقاطع EMA20/50 ({emaS}) + اختراق فيبو {fiboS}" : (emaVec ? $"تقاطع EMA20/50 ({emaS})" : $"اختراق فيبو {fiboS}");
                            // When both detectors fire, the EMA cross date is the one stored.
                            nr["تاريخ الإشارة"] = emaVec ? emaW : fiboW;
                            lock (results) { results.Rows.Add(nr); }
                            Interlocked.Increment(ref hits);
                        }

                        int done = Interlocked.Increment(ref processed);
                        // Progress is posted every 20 symbols and at the last one. For example, 40
                        // of 150 done posts Math.Round(26.67) = 27%. done is a copy taken at this
                        // point, while hits is read only when the posted action runs on the UI
                        // thread.
                        if ((done % 20) == 0 || done == total)
                        {
                            int percent = (int)Math.Round(done * 100.0 / total);
                            try
                            {
                                PostUi(() =>
                                {
                                    pbScan.Value = Math.Min(100, Math.Max(0, percent));
                                    lblStatus.Text = $"فحص: {done}/{total} | نتائج: {hits}";
                                });
                            }
                            catch (ObjectDisposedException) { return; }
                        }
                    }

                }
                catch (OperationCanceledException) { throw; }
                catch { throw; }
            }, token);
            // The results are bound, then shown newest signal first through DefaultView, which is
            // the view a bound DataTable displays.
            if (!token.IsCancellationRequested && !_closing && !IsDisposed)
            {
                dgvStocks.DataSource = results;
                if (results.Columns.Contains("تاريخ الإشارة")) results.DefaultView.Sort = "[تاريخ الإشارة] DESC";
                pbScan.Value = 100;
                lblStatus.Text = $"اكتملت العملية: فُحص {processed} | النتائج المطابقة: {hits}";
                HookSignalRowStyling();
            }
        }
        catch (OperationCanceledException)
        {
            if (_closing || IsDisposed) return;
            lblStatus.Text = "تم إلغاء الفحص بنجاح.";
            pbScan.Value = 0;
        }
        catch (Exception ex)
        {
            if (_closing || IsDisposed) return;
            MessageBox.Show("حدث خطأ أثناء الفحص:\n" + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            lblStatus.Text = "خطأ أثناء فحص الإشارات.";
        }
        finally
        {
            _scanRunning = false;
            if (!_closing && !IsDisposed)
            {
                btnReload.Enabled = true;
                btnShowAll.Enabled = true;
                btnFibo618Breakout.Enabled = true;
                btnFilterSignals.Enabled = true;
                btnCancelScan.Enabled = false;
                cmbSignalMode.Enabled = true;
                nudRecentBars.Enabled = true;
                cmbCrossSide.Enabled = true;
                this.Cursor = Cursors.Default;
            }
            // Disposed and set to null on every exit path, including the early return for an empty
            // list, so CancelScan has nothing to cancel afterwards.
            _scanCts?.Dispose();
            _scanCts = null;
        }
    }


    /// <summary>
    /// Finds the first EMA20/EMA50 cross that passes the side filter within the last lookbackBars
    /// bars, checking oldest to newest. A bullish cross means EMA20 was at or below EMA50 on the
    /// previous bar and strictly above it on this one; a bearish cross is the mirror case. The
    /// window is clamped to between 1 and n − 1 bars so i − 1 is never negative: with 260 bars and
    /// a lookback of 3 it checks bars 257, 258 and 259. A cross on the filtered-out side is skipped
    /// and the search continues.
    /// </summary>
    private bool DetectEmaCrossRecent(OHLC[] ohlc, int lookbackBars, CrossSide sideFilter, out DateTime crossDate, out string side)
    {
        side = string.Empty;
        crossDate = DateTime.MinValue;

        double[] closes = ohlc.Select(o => o.Close).ToArray();
        double[] ema20 = CalcEMA(closes, 20);
        double[] ema50 = CalcEMA(closes, 50);

        int n = ohlc.Length;
        int from = Math.Max(1, Math.Min(lookbackBars, n - 1));
        int start = n - from;

        for (int i = start; i < n; i++)
        {
            if (i - 1 < 0) continue;
            bool wasBelowOrEqual = ema20[i - 1] <= ema50[i - 1];
            bool isAbove = ema20[i] > ema50[i];

            bool wasAboveOrEqual = ema20[i - 1] >= ema50[i - 1];
            bool isBelow = ema20[i] < ema50[i];

            if (wasBelowOrEqual && isAbove)
            {
                if (sideFilter == CrossSide.Bearish) continue;
                side = "إيجابي";
                crossDate = ohlc[i].DateTime.Date;
                return true;
            }
            if (wasAboveOrEqual && isBelow)
            {
                if (sideFilter == CrossSide.Bullish) continue;
                side = "سلبي";
                crossDate = ohlc[i].DateTime.Date;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Looks for a bar in the last lookbackBars bars whose range crosses a Fibonacci level of the
    /// recent 180-bar swing. An upward cross means the previous high was below the level and this
    /// high reaches it; a downward cross means the previous low was above it and this low reaches
    /// it. The direction depends only on whether the swing high comes after the swing low. Bars are
    /// checked oldest first and levels in list order, so the earliest bar wins and reports the
    /// first listed level it crosses. A swing of zero height returns false.
    /// </summary>
    private bool DetectFiboBreakoutRecent(OHLC[] data, int lookbackBars, out DateTime signalDate, out string info)
    {
        signalDate = DateTime.MinValue;
        info = string.Empty;

        if (data == null || data.Length < 30)
            return false;

        var (loIdx, hiIdx) = FindRecentSwingRange(data, window: 180);
        bool upMove = hiIdx > loIdx;

        double swingLow = upMove ? data[loIdx].Low : data[hiIdx].High;
        double swingHigh = upMove ? data[hiIdx].High : data[loIdx].Low;

        double range = Math.Abs(swingHigh - swingLow);
        if (range <= 0) return false;

        var breakoutLevels = upMove ?
                             new[] { (1.618, "161.8%"), (1.272, "127.2%"), (1.000, "100%"), (0.786, "78.6%"), (0.618, "61.8%"), (0.500, "50%"), (0.382, "38.2%"), (0.236, "23.6%"), (0.000, "0%") } :
                             new[] { (0.000, "0%"), (0.236, "23.6%"), (0.382, "38.2%"), (0.500, "50%"), (0.618, "61.8%"), (0.786, "78.6%"), (1.000, "100%"), (1.272, "127.2%"), (1.618, "161.8%") };

        int length = data.Length;
        int from = Math.Max(1, Math.Min(lookbackBars, length - 1));

        for (int i = length - from; i < length; i++)
        {
            double high = data[i].High;
            double low = data[i].Low;
            double prevHigh = (i > 0) ? data[i - 1].High : high;
            double prevLow = (i > 0) ? data[i - 1].Low : low;

            foreach (var (ratio, label) in breakoutLevels)
            {
                double level = upMove ? swingLow + ratio * (swingHigh - swingLow)
                                      : swingHigh - ratio * (swingHigh - swingLow);

                bool crossed = upMove ? prevHigh < level && high >= level
                                      : prevLow > level && low <= level;
                if (crossed)
                {
                    signalDate = data[i].DateTime.Date;
                    string direction = upMove ? "فوق" : "تحت";
                    info = $"{direction} {label} (المستوى: {level:0.###})";
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Main scan behind the scan button, the reload button and the auto-refresh tick. It loads
    /// recent history for the whole market in one request on the worker thread, runs
    /// TryAnalyzeFiboOpportunity for each listed symbol, and copies the returned plan into extra
    /// result columns. Symbols missing from the history map are skipped. Statuses starting with
    /// جاهز count as ready; every other accepted result, including intraday and watch-only ones,
    /// counts as pending. On completion the grid position is saved, the results are bound sorted by
    /// quality and then date, and the previous symbol, column and scroll position are restored.
    /// </summary>
    private async Task FilterFibo618BreakoutAsync()
    {
        if (_scanRunning || _loadingList || _closing || IsDisposed) return;
        _scanRunning = true;
        btnReload.Enabled = false;
        btnShowAll.Enabled = false;
        btnFibo618Breakout.Enabled = false;

        try
        {
            var src = (_originalListCache != null) ? _originalListCache.Copy() : null;
            if (src == null || src.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد قائمة أسهم للفحص.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _scanCts?.Dispose();
            _scanCts = new CancellationTokenSource();
            var token = _scanCts.Token;

            lblStatus.Text = "جاري فحص اختراق 20 جلسة وإعادة الاختبار...";
            btnFibo618Breakout.Enabled = false;
            btnCancelScan.Enabled = true;
            this.Cursor = Cursors.WaitCursor;
            pbScan.Value = 0;

            var results = src.Clone();
            if (!results.Columns.Contains("الإشارة")) results.Columns.Add("الإشارة", typeof(string));
            if (!results.Columns.Contains("تاريخ الإشارة")) results.Columns.Add("تاريخ الإشارة", typeof(DateTime));
            if (!results.Columns.Contains("مستوى الفيبو")) results.Columns.Add("مستوى الفيبو", typeof(string));
            if (!results.Columns.Contains("نوع الاختراق")) results.Columns.Add("نوع الاختراق", typeof(string));
            if (!results.Columns.Contains("الثقة")) results.Columns.Add("الثقة", typeof(int));
            if (!results.Columns.Contains("منطقة الدخول")) results.Columns.Add("منطقة الدخول", typeof(string));
            if (!results.Columns.Contains("الهدف الأول")) results.Columns.Add("الهدف الأول", typeof(double));
            if (!results.Columns.Contains("الهدف الثاني")) results.Columns.Add("الهدف الثاني", typeof(double));
            if (!results.Columns.Contains("وقف الخسارة")) results.Columns.Add("وقف الخسارة", typeof(double));
            if (!results.Columns.Contains("التوقع الفني")) results.Columns.Add("التوقع الفني", typeof(string));
            if (!results.Columns.Contains("شرط التأكيد")) results.Columns.Add("شرط التأكيد", typeof(string));
            if (!results.Columns.Contains("السيناريو البديل")) results.Columns.Add("السيناريو البديل", typeof(string));
            if (!results.Columns.Contains("التحليل")) results.Columns.Add("التحليل", typeof(string));
            if (!results.Columns.Contains("العائد/المخاطرة")) results.Columns.Add("العائد/المخاطرة", typeof(double));

            int total = src.Rows.Count, processed = 0, hits = 0, readyHits = 0, pendingHits = 0;

            await Task.Run(() =>
            {
                try
                {
                    var marketHistory = LoadMarketHistoryFast(take: 320);
                    try
                    {
                        PostUi(() => lblStatus.Text = $"تم تحميل بيانات {marketHistory.Count} سهم، جاري التحليل...");
                    }
                    catch (ObjectDisposedException) { return; }

                    foreach (DataRow row in src.Rows)
                    {
                        token.ThrowIfCancellationRequested();

                        string symbol = row["الرمز"]?.ToString();
                        if (string.IsNullOrWhiteSpace(symbol))
                        {
                            Interlocked.Increment(ref processed);
                            continue;
                        }

                        // Trimmed because LoadMarketHistoryFast trims its dictionary keys; an
                        // untrimmed symbol would miss the lookup.
                        symbol = symbol.Trim();
                        if (!marketHistory.TryGetValue(symbol, out var prepared))
                        {
                            Interlocked.Increment(ref processed);
                            continue;
                        }

                        var ohlc = prepared.data;
                        var vols = prepared.volumes;

                        if (TryAnalyzeFiboOpportunity(ohlc, vols, out var opportunity))
                        {
                            var nr = results.NewRow();
                            nr.ItemArray = (object[])row.ItemArray.Clone();
                            // Overwrites the list's close column with the last analysed close, so
                            // the grid shows the price the plan was computed from.
                            nr["الإغلاق"] = ohlc.Last().Close;
                            nr["الإشارة"] = opportunity.Status;
                            nr["تاريخ الإشارة"] = opportunity.SignalDate;
                            nr["مستوى الفيبو"] = opportunity.ReferenceLevel.ToString("0.00");
                            nr["نوع الاختراق"] = opportunity.Status;
                            nr["الثقة"] = opportunity.Confidence;
                            nr["العائد/المخاطرة"] = opportunity.RewardRisk;
                            nr["منطقة الدخول"] = $"{opportunity.EntryLow:0.00} - {opportunity.EntryHigh:0.00}";
                            nr["الهدف الأول"] = opportunity.Target1;
                            nr["الهدف الثاني"] = opportunity.Target2;
                            nr["وقف الخسارة"] = opportunity.StopLoss;
                            nr["التوقع الفني"] = opportunity.Expectation;
                            nr["شرط التأكيد"] = opportunity.ConfirmationTrigger;
                            nr["السيناريو البديل"] = opportunity.AlternativeScenario;
                            nr["التحليل"] = opportunity.Analysis;

                            lock (results) { results.Rows.Add(nr); }
                            Interlocked.Increment(ref hits);
                            if (opportunity.Status.StartsWith("جاهز")) Interlocked.Increment(ref readyHits);
                            else Interlocked.Increment(ref pendingHits);
                        }

                        int done = Interlocked.Increment(ref processed);
                        if ((done % 20) == 0 || done == total)
                        {
                            int percent = (int)Math.Round(done * 100.0 / total);
                            try
                            {
                                PostUi(() =>
                                {
                                    pbScan.Value = Math.Min(100, Math.Max(0, percent));
                                    lblStatus.Text = $"فحص: {done}/{total} | جاهزة: {readyHits} | مراقبة/لحظية: {pendingHits}";
                                });
                            }
                            catch (ObjectDisposedException) { return; }
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { throw; }
            }, token);

            if (!token.IsCancellationRequested && !_closing && !IsDisposed)
            {
                // The position is saved before DataSource changes, because rebinding resets the
                // current cell and the scroll offsets. _bindingResults keeps SelectionChanged from
                // overwriting _currentSymbol during the rebind.
                SaveGridPosition();
                var selectedSymbol = _currentSymbol;
                // The sort is set on the view before binding, so the grid receives rows already
                // ordered. Quality 100 comes above 90, and equal quality is ordered by the newer
                // signal date.
                results.DefaultView.Sort = "[الثقة] DESC, [تاريخ الإشارة] DESC";
                _bindingResults = true;
                try
                {
                    dgvStocks.DataSource = results.DefaultView;
                    RestoreSelectedSymbol(selectedSymbol);
                }
                finally { _bindingResults = false; }

                pbScan.Value = 100;
                lblStatus.Text = $"اكتمل: {processed} سهم | جاهزة: {readyHits} | مراقبة/لحظية: {pendingHits}";
                HookSignalRowStyling();
            }
        }
        catch (OperationCanceledException)
        {
            if (_closing || IsDisposed) return;
            lblStatus.Text = "تم إلغاء البحث بنجاح.";
            pbScan.Value = 0;
        }
        catch (Exception ex)
        {
            if (_closing || IsDisposed) return;
            MessageBox.Show("حدث خطأ أثناء البحث:\n" + ex.Message, "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            lblStatus.Text = "خطأ أثناء تحليل فرص السوق.";
        }
        finally
        {
            _scanRunning = false;
            if (!_closing && !IsDisposed)
            {
                btnReload.Enabled = true;
                btnShowAll.Enabled = true;
                btnFibo618Breakout.Enabled = true;
                btnCancelScan.Enabled = false;
                this.Cursor = Cursors.Default;
            }
            _scanCts?.Dispose();
            _scanCts = null;
        }
    }

    /// <summary>
    /// Plain result holder filled by TryAnalyzeFiboOpportunity. Its values are either copied into a
    /// result row or drawn by DrawOpportunityPlan. RewardRisk is set to a fixed 2.0, matching
    /// Target1, which is built as two risks above EntryHigh.
    /// </summary>
    private sealed class FiboOpportunity
    {
        public string Status { get; set; } = string.Empty;
        public DateTime SignalDate { get; set; }
        public string Expectation { get; set; } = string.Empty;
        public string ConfirmationTrigger { get; set; } = string.Empty;
        public string AlternativeScenario { get; set; } = string.Empty;
        public string Analysis { get; set; } = string.Empty;
        public int Confidence { get; set; }
        public double RewardRisk { get; set; }
        public double EntryLow { get; set; }
        public double EntryHigh { get; set; }
        public double StopLoss { get; set; }
        public double Target1 { get; set; }
        public double Target2 { get; set; }
        public double ReferenceLevel { get; set; }
        public double Fibo618 { get; set; }
        public double Fibo786 { get; set; }
    }

    /// <summary>
    /// Overload for callers that do not need the rejection text.
    /// </summary>
    private bool TryAnalyzeFiboOpportunity(OHLC[] data, long[] volumes, out FiboOpportunity result)
    {
        return TryAnalyzeFiboOpportunity(data, volumes, out result, out _);
    }

    /// <summary>
    /// Decides whether the newest bar forms a breakout, near-breakout or retest setup, and builds
    /// an entry, stop and target plan. The input is first cut to its last 60 bars and each bar is
    /// validated. The method then requires fresh data, a positive ATR and an uptrend before testing
    /// the setups. rejection is reassigned before each gate, so on a false return it holds the
    /// message for the gate that failed; on success it is emptied. Returning true does not mean
    /// ready: Status separates confirmed setups from watch-only ones.
    /// </summary>
    private bool TryAnalyzeFiboOpportunity(OHLC[] data, long[] volumes, out FiboOpportunity result, out string rejection)
    {
        result = null!;
        rejection = "يلزم 30 جلسة على الأقل وحجم مطابق للتاريخ";
        // Needs at least 30 bars and exactly one volume per bar. With exactly 30 bars, the
        // indexing below (data.Length − 21, breakoutBar − 20) stays in range.
        if (data == null || data.Length < 30 || volumes == null || volumes.Length != data.Length) return false;

        // Only the last 60 bars are audited and analysed. 250 bars become bars 190 to 249, while
        // 45 bars are kept whole. A bad record older than that window therefore cannot reject the
        // stock.
        int audit = Math.Max(0, data.Length - 60);
        data = data.Skip(audit).ToArray();
        volumes = volumes.Skip(audit).ToArray();

        const string invalidPriceBar = "\u0633\u0639\u0631 \u0645\u0641\u0642\u0648\u062f \u0623\u0648 \u063a\u064a\u0631 \u0645\u0648\u062c\u0628";
        const string invalidRange = "\u0627\u0644\u0623\u0639\u0644\u0649 \u0623\u0648 \u0627\u0644\u0623\u062f\u0646\u0649 \u0644\u0627 \u064a\u062d\u062a\u0648\u064a \u0627\u0644\u0627\u0641\u062a\u062a\u0627\u062d \u0648\u0627\u0644\u0625\u063a\u0644\u0627\u0642";
        const string duplicateOrUnsorted = "\u062a\u0627\u0631\u064a\u062e \u0645\u0643\u0631\u0631 \u0623\u0648 \u063a\u064a\u0631 \u0645\u0631\u062a\u0628";
        for (int bar = 0; bar < data.Length; bar++)
        {
            var item = data[bar];
            string? invalid = null;
            // A bar fails if any price is NaN, infinite or not positive, if High does not cover
            // both Open and Close, if Low is not at or below both, or if its date is not strictly
            // after the previous bar's. The first failing bar ends the audit.
            if (new[] { item.Open, item.High, item.Low, item.Close }.Any(v => double.IsNaN(v) || double.IsInfinity(v) || v <= 0)) invalid = invalidPriceBar;
            else if (item.High < Math.Max(item.Open, item.Close) || item.Low > Math.Min(item.Open, item.Close) || item.High < item.Low) invalid = invalidRange;
            else if (bar > 0 && item.DateTime.Date <= data[bar - 1].DateTime.Date) invalid = duplicateOrUnsorted;
            if (invalid != null)
            {
                rejection = $"\u0628\u064a\u0627\u0646\u0627\u062a \u063a\u064a\u0631 \u0635\u0627\u0644\u062d\u0629: {invalid} ({item.DateTime:yyyy-MM-dd})";
                return false;
            }
        }

        var latest = data.Last();
        // Today is the UTC date shifted by a fixed three hours, whatever the machine's time zone.
        // The latest bar is rejected if it is dated after that day or more than 7 days before it:
        // a bar from 7 days ago passes, one from 8 days ago fails.
        var today = DateTime.UtcNow.AddHours(3).Date;
        rejection = "\u0628\u064a\u0627\u0646\u0627\u062a \u0645\u0624\u0631\u062e\u0629 \u0628\u0627\u0644\u0645\u0633\u062a\u0642\u0628\u0644 \u0623\u0648 \u0623\u0642\u062f\u0645 \u0645\u0646 7 \u0623\u064a\u0627\u0645";
        if (latest.DateTime.Date > today || (today - latest.DateTime.Date).TotalDays > 7) return false;
        var closes = data.Select(o => o.Close).ToArray();
        var ema20 = CalcEMA(closes, 20);
        // ATR over 14 bars with Wilder smoothing. A zero or NaN ATR is rejected because every
        // distance below is measured in ATR.
        double atr = CalcAtr(data, 14);
        rejection = "\u0644\u0627 \u064a\u0648\u062c\u062f \u0645\u062f\u0649 \u0633\u0639\u0631\u064a \u0635\u0627\u0644\u062d \u0644\u062d\u0633\u0627\u0628 \u0627\u0644\u0645\u062e\u0627\u0637\u0631\u0629";
        if (atr <= 0 || double.IsNaN(atr)) return false;

        // An uptrend means the close is above the latest EMA20 and that EMA is not lower than it
        // was three bars earlier (index Length − 4).
        bool uptrend = latest.Close > ema20.Last() && ema20.Last() >= ema20[data.Length - 4];
        rejection = "\u0627\u0644\u0633\u0639\u0631 \u062f\u0648\u0646 \u0645\u062a\u0648\u0633\u0637 20 \u0623\u0648 \u0627\u0644\u0645\u062a\u0648\u0633\u0637 \u0647\u0627\u0628\u0637";
        if (!uptrend) return false;

        // نطاق مقاومة عملي مبني على آخر 20 جلسة سابقاً لشمعة الإشارة.
        double resistance = data.Skip(data.Length - 21).Take(20).Max(o => o.High);
        // The average uses the same 20 bars before the latest (indexes Length − 21 to Length − 2)
        // and ignores zero volumes. With no positive volume the average is 0, which makes
        // volumeRatio 0. A breakout has volume support only when at least 15 of those 20 bars have
        // volume and the latest volume is at least 1.2 times the average; an average of 1,000,000
        // needs 1,200,000.
        double avgVolume = volumes.Skip(data.Length - 21).Take(20).Where(v => v > 0).Select(v => (double)v).DefaultIfEmpty(0).Average();
        int volumeSamples = volumes.Skip(data.Length - 21).Take(20).Count(v => v > 0);
        double volumeRatio = avgVolume > 0 ? volumes[data.Length - 1] / avgVolume : 0;
        bool supportCurrentBreakout = volumeSamples >= 15 && volumes[data.Length - 1] > 0 && volumeRatio >= 1.2;
        // A strong close is a rising bar that closes in the upper 40% of its range. Low 9.5, high
        // 10.5 and close 10.1 give 0.6, which passes. A zero-range bar fails on the High > Low
        // test before the division is reached.
        bool closeStrength = latest.Close > latest.Open && latest.High > latest.Low && (latest.Close - latest.Low) / (latest.High - latest.Low) >= 0.60;
        bool breakoutToday = latest.Close > resistance;
        // Awaiting means the close is not yet above resistance but within one ATR of it.
        // Resistance 10.40, close 10.00 and ATR 0.50 leave a gap of 0.40, which qualifies.
        bool awaitingBreakout = !breakoutToday && resistance - latest.Close <= atr;

        // إعادة الاختبار تُسمح بعد الاختراق فقط، في نافذة قصيرة تلمس المستوى السابق
        // ثم تُغلق فوقه دون خسارة الثبات بعد الاختراق.
        bool retestRecent = false;
        DateTime retestDate = DateTime.MinValue;
        if (!breakoutToday)
        {
            // Looks back for a breakout bar among the five bars before the latest, newest first;
            // with 60 bars that is indexes 58 down to 54. It never goes below bar 20, so the
            // 20-bar window before the candidate exists. A candidate counts when its close crossed
            // above its own prior 20-bar high with volume support, every later close stayed within
            // tolerance of that level, and the latest bar dipped to within tolerance and closed
            // between the level and one ATR above it. The first match replaces resistance with
            // that level.
            for (int breakoutBar = data.Length - 2; breakoutBar >= Math.Max(20, data.Length - 6); breakoutBar--)
            {
                var priorLevel = data.Skip(breakoutBar - 20).Take(20).Max(o => o.High);
                var breakoutAverageVolume = volumes.Skip(breakoutBar - 20).Take(20).Where(v => v > 0).Select(v => (double)v).DefaultIfEmpty(0).Average();
                bool validBreakout = data[breakoutBar].Close > priorLevel && data[breakoutBar - 1].Close <= priorLevel && breakoutAverageVolume > 0 && volumes.Skip(breakoutBar - 20).Take(20).Count(v => v > 0) >= 15 && volumes[breakoutBar] >= breakoutAverageVolume * 1.2;
                // Tolerance is the larger of half an ATR and 0.3% of the level: a level of 100
                // with an ATR of 1 gives max(0.5, 0.3) = 0.5.
                var tolerance = Math.Max(atr * 0.5, priorLevel * 0.003);
                // Includes the latest bar, whose close is also separately required to be at or
                // above the level.
                bool sustainedAfterBreakout = data.Skip(breakoutBar + 1).All(o => o.Close >= priorLevel - tolerance);
                if (validBreakout && sustainedAfterBreakout && latest.Low <= priorLevel + tolerance && latest.Close >= priorLevel && latest.Close <= priorLevel + atr)
                {
                    retestRecent = true;
                    resistance = priorLevel;
                    retestDate = data[breakoutBar].DateTime.Date;
                    break;
                }
            }
        }
        rejection = "\u0628\u0639\u064a\u062f \u0639\u0646 \u0642\u0645\u0629 20 \u062c\u0644\u0633\u0629 \u0648\u0644\u0627 \u064a\u0648\u062c\u062f \u0625\u0639\u0627\u062f\u0629 \u0627\u062e\u062a\u0628\u0627\u0631 \u0635\u0627\u0644\u062d\u0629";
        if (!breakoutToday && !awaitingBreakout && !retestRecent) return false;

        rejection = "\u0627\u0645\u062a\u062f \u0627\u0644\u0633\u0639\u0631 \u0623\u0643\u062b\u0631 \u0645\u0646 1.5 ATR \u0641\u0648\u0642 \u0627\u0644\u0627\u062e\u062a\u0631\u0627\u0642";
        // A breakout that closes more than 1.5 ATR above resistance is rejected. Resistance 10,
        // ATR 0.5 and close 10.80 give 0.80, which is above 0.75.
        if (breakoutToday && latest.Close - resistance > atr * 1.5) return false;

        bool latestIsToday = latest.DateTime.Date == today;
        // A retest is ready when it has a strong close. A fresh breakout also needs volume
        // support. Near-breakout setups are never ready.
        bool breakoutReady = retestRecent ? closeStrength : breakoutToday && closeStrength && supportCurrentBreakout;
        // Entry starts at the latest close for breakouts and retests, or 0.05 ATR above resistance
        // while the break is still awaited. The range is 0.15 ATR wide: close 10.00 and ATR 0.50
        // give an entry of 10.00 to 10.075.
        double entryLow = breakoutToday || retestRecent ? latest.Close : resistance + atr * 0.05;
        double entryHigh = entryLow + atr * 0.15;
        // For a retest, support is the lower of the latest low and the retest level. Otherwise it
        // is the lowest low of the three bars before the latest.
        double recentSupport = retestRecent
            ? Math.Min(latest.Low, resistance)
            : data.Skip(data.Length - 4).Take(3).Min(o => o.Low);
        double stopLoss = recentSupport - atr * 0.20;
        double risk = entryHigh - stopLoss;
        // The stop sits 0.20 ATR under support, and risk is measured from the top of the entry
        // range. Continuing the example with support 9.60: stop 9.50, risk 0.575. That is at least
        // 0.25 (half an ATR) and 5.7% of 10.075, so the stop is valid. A risk above 6% or below
        // half an ATR keeps the result but makes it watch-only; only a risk of zero or less
        // rejects it.
        bool validStop = risk > 0 && risk >= atr * 0.50 && risk / entryHigh <= 0.06;
        rejection = "الوقف لا يقع أسفل نطاق الدخول";
        if (risk <= 0) return false;

        bool fundamentallyReady = breakoutReady && validStop;
        string setup = retestRecent ? "إعادة اختبار" : breakoutToday ? "اختراق 20 جلسة" : "اقتراب من الاختراق";
        // A ready result dated today gets the intraday prefix instead of the ready one, matching
        // the confirmation note that today's close is unconfirmed. Unready results get the
        // watch-only prefix.
        string state = fundamentallyReady ? (latestIsToday ? "تحقق لحظي | " : "جاهزة | ") + setup : "مراقبة فقط | " + setup;
        // Collects each unmet condition, and the same-day note, to be joined with " | ". An empty
        // list produces the all-conditions-met sentence instead.
        var confirmationItems = new List<string>();
        if (!breakoutToday && !retestRecent) confirmationItems.Add($"إغلاق فوق {resistance:0.00}");
        if (!closeStrength) confirmationItems.Add("شمعة إيجابية بإغلاق في أعلى 40% من المدى");
        if (!supportCurrentBreakout && !retestRecent) confirmationItems.Add("حجم 1.2 من متوسط 20 جلسة؛ يلزم 15 حجما صالحا على الأقل");
        if (!validStop) confirmationItems.Add("الوقف بعيد أو ضيق؛ لا دخول بالمستويات الحالية");
        if (latestIsToday) confirmationItems.Add("بيانات اليوم غير مؤكدة الإغلاق؛ أعد الفحص بعد تسجيل جلسة مكتملة");
        // The quality score starts at 40 and adds points for each condition, so its maximum is 40
        // + 15 + 10 + 15 + 10 + 10 = 100. A breakout today with a strong close, volume support and
        // a valid stop scores 90. A near-breakout with nothing else scores 45.
        int confidence = 40 + (breakoutToday || retestRecent ? 15 : 5) + (closeStrength ? 10 : 0) + (supportCurrentBreakout ? 15 : 0) + (validStop ? 10 : 0) + (retestRecent ? 10 : 0);
        // The targets are 2R and 3R above EntryHigh; with EntryHigh 10.075 and risk 0.575 they are
        // 11.225 and 11.80. SignalDate is the latest bar's date. For a retest, the breakout date
        // appears only in Analysis.
        result = new FiboOpportunity
        {
            SignalDate = latest.DateTime.Date,
            Status = state,
            Confidence = Math.Min(100, confidence),
            EntryLow = entryLow,
            EntryHigh = entryHigh,
            StopLoss = stopLoss,
            Target1 = entryHigh + risk * 2,
            Target2 = entryHigh + risk * 3,
            RewardRisk = 2.0,
            ReferenceLevel = resistance,
            ConfirmationTrigger = confirmationItems.Count == 0
                ? "تحققت شروط النموذج في آخر جلسة مسجلة؛ راجع السعر الحالي قبل التنفيذ"
                : string.Join(" | ", confirmationItems),
            Expectation = $"{setup} عند {resistance:0.00} | الأهداف إسقاط 2R و3R وليست مقاومات مكتشفة",
            AlternativeScenario = $"كسر الوقف {stopLoss:0.00} يبطل الخطة؛ لا تطارد السعر بعد الامتداد",
            Analysis = $"قمة محسوبة من 20 جلسة سابقة | EMA20 {ema20.Last():0.00} | ATR {atr:0.00} | حجم ×{volumeRatio:0.00} | أحجام صالحة {volumeSamples}/20 | مخاطرة {risk / entryHigh:P1}" + (retestRecent ? $" | تاريخ الاختراق {retestDate:yyyy-MM-dd}" : "") + " | نقاط توافق وليست نسبة نجاح"
        };
        rejection = string.Empty;
        return true;
    }

    /// <summary>
    /// محاولة كشف آخر موجة صعودية: قمة محلية يسبقها قاع
    /// بفارق صعود لا يقل عن 7.5%.
    /// </summary>
    private bool TryFindLatestBullishImpulse(OHLC[] data, out int loIdx, out int hiIdx)
    {
        // Walks back from near the end, looking for the newest local peak that rose at least 7.5%
        // from a low 5 to 80 bars earlier. last is Length − 3, and peaks are tried from last − 2
        // down to minBars + 7, so the peak test can look two bars ahead and the search covers
        // roughly the latest 160 bars. A peak's high must be at least the two highs before it and
        // the high two bars after it, and strictly above the next bar's high. Both indexes stay −1
        // when nothing qualifies.
        loIdx = hiIdx = -1;
        int last = data.Length - 3;
        int minBars = Math.Max(2, last - 160);
        for (int i = last - 2; i >= minBars + 7; i--)
        {
            bool isPeak = data[i].High >= data[i - 1].High && data[i].High >= data[i - 2].High &&
                          data[i].High > data[i + 1].High && data[i].High >= data[i + 2].High;
            if (!isPeak) continue;

            // ابحث عن قاع قبل القمة بخمس شموع على الأقل ولا يتجاوز 80 شمعة
            int searchStart = Math.Max(minBars, i - 80);
            int searchEnd = i - 5;
            int localLo = searchStart;
            for (int j = searchStart + 1; j <= searchEnd; j++)
                if (data[j].Low < data[localLo].Low) localLo = j;

            // The move is measured from the low to the peak high. A low of 10.00 and a high of
            // 10.80 give 8% and are accepted; a high of 10.70 gives 7%, and the search moves on to
            // an older peak.
            double move = (data[i].High - data[localLo].Low) / data[localLo].Low;
            if (move < 0.075) continue;

            loIdx = localLo;
            hiIdx = i;
            return true;
        }
        return false;
    }

    /// <summary>
    /// تعيين مستويات فيبو على آخر موجة صعودية؛
    /// ثم فحص آخر 3 جلسات إذا أغلقت اي شمعة فوق 61.8% وأعلى سعرها لا يزال تحت 78.6%
    /// </summary>
    private bool DetectRecentFibo618Breakout(OHLC[] data, out DateTime signalDate, out string fiboInfo, out string breakType)
    {
        // Requires the recent swing's high to come after its low. It then checks the last three
        // bars, oldest first, for a close above the 61.8% level while the bar's high stays under
        // 78.6%; with low 10 and high 20 that means a close above 16.18 and a high below 17.86.
        // The age test counts calendar days from the local date, so a bar more than three calendar
        // days old never qualifies. The type is reported as recent (حديث) when the previous close
        // was at or below 61.8%, and as renewed (متجدد) otherwise.
        signalDate = DateTime.MinValue;
        fiboInfo = string.Empty;
        breakType = string.Empty;
        if (data.Length < 30) return false;

        var (loIdx, hiIdx) = FindRecentSwingRange(data, window: 180);
        if (hiIdx <= loIdx) return false; // الاحتفاظ قدر الامكان بنموذج «الارجاع الحديث» فقط

        double low = data[loIdx].Low;
        double high = data[hiIdx].High;
        double fib618 = low + 0.618 * (high - low);
        double fib786 = low + 0.786 * (high - low);

        int n = data.Length;
        int barsToCheck = 3;
        int from = Math.Max(0, n - barsToCheck);

        for (int i = from; i < n; i++)
        {
            double close = data[i].Close;
            double barHigh = data[i].High;
            double prevClose = i > 0 ? data[i - 1].Close : close;

            bool isBreakout = close > fib618;
            bool isAllowed = barHigh < fib786;

            string type = i == 0 || prevClose <= fib618 ? "حديث" : "متجدد";

            var today = DateTime.Today;
            var ageTradingDays = today - data[i].DateTime.Date;
            bool isRecent = ageTradingDays.TotalDays <= barsToCheck;

            if (isBreakout && isAllowed && isRecent)
            {
                signalDate = data[i].DateTime.Date;
                fiboInfo = $"61.8%: {fib618:0.###} | 78.6%: {fib786:0.###} | الإغلاق: {close:0.###}";
                breakType = type;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removing before adding keeps exactly one subscription of each handler, however often this is
    /// called after a rebind. Removing a handler that is not attached does nothing.
    /// </summary>
    private void HookSignalRowStyling()
    {
        dgvStocks.DataBindingComplete -= DgvStocks_DataBindingComplete_Style;
        dgvStocks.DataBindingComplete += DgvStocks_DataBindingComplete_Style;
        dgvStocks.CellFormatting -= FormatOpportunityCell;
        dgvStocks.CellFormatting += FormatOpportunityCell;
    }

    /// <summary>
    /// Arranges and formats the result columns after each binding. Most steps go through helpers
    /// that skip missing columns, so it also runs on the plain stock list. SuspendLayout batches
    /// the many width and order changes. ResumeLayout and the guard reset run in finally even if a
    /// step throws, and the exception is only written to debug output.
    /// </summary>
    private void DgvStocks_DataBindingComplete_Style(object? sender, DataGridViewBindingCompleteEventArgs e)
    {
        if (_isStylingRows || dgvStocks == null || dgvStocks.IsDisposed) return;

        try
        {
            _isStylingRows = true;
            dgvStocks.SuspendLayout();

            if (dgvStocks.Columns.Contains("الإشارة"))
            {
                var sigCol = dgvStocks.Columns["الإشارة"];
                // For listed visible columns, these DisplayIndex values are overridden later by
                // SetProfessionalColumnOrder.
                sigCol.DisplayIndex = dgvStocks.Columns.Count - 1;
                sigCol.FillWeight = 95;
                sigCol.HeaderCell.Style.ForeColor = Color.FromArgb(35, 48, 66);
                sigCol.HeaderCell.Style.Font = dgvStocks.ColumnHeadersDefaultCellStyle.Font;
            }
            // الاحتفاظ بالبيانات في العرض الداخلي
            if (dgvStocks.Columns.Contains("تاريخ الإشارة"))
            { dgvStocks.Columns["تاريخ الإشارة"].DisplayIndex = dgvStocks.Columns.Count - 2; dgvStocks.Columns["تاريخ الإشارة"].DefaultCellStyle.Format = "yyyy-MM-dd"; }
            if (dgvStocks.Columns.Contains("مستوى الفيبو")) dgvStocks.Columns["مستوى الفيبو"].Visible = false;
            if (dgvStocks.Columns.Contains("نوع الاختراق")) dgvStocks.Columns["نوع الاختراق"].Visible = false;

            HideResultColumn("الهدف الثاني");
            HideResultColumn("السيناريو البديل");
            HideResultColumn("التحليل");
            SetResultColumn("تاريخ الإشارة", 110);
            SetResultColumn("العائد/المخاطرة", 100, "N2");
            SetResultColumn("الثقة", 75, "N0");
            SetResultColumn("منطقة الدخول", 125);
            SetResultColumn("الهدف الأول", 90, "N2");
            SetResultColumn("الهدف الثاني", 90, "N2");
            SetResultColumn("وقف الخسارة", 90, "N2");
            SetResultColumn("التوقع الفني", 360);
            SetResultColumn("شرط التأكيد", 380);
            SetResultColumn("السيناريو البديل", 210);
            SetResultColumn("التحليل", 330);
            SetProfessionalColumnOrder();
            SetHeaderText("الإشارة", "الحالة");
            SetHeaderText("مستوى الفيبو", "مستوى الاختراق");
            SetHeaderText("الثقة", "الجودة");
            SetHeaderText("منطقة الدخول", "الدخول");
            SetHeaderText("الهدف الأول", "الهدف");
            SetHeaderText("التوقع الفني", "التوقع");
            // Runs after SetResultColumn. The minimum widths set here (300 and 320) are below the
            // 360 and 380 widths already given, so the visible widths stay at those values.
            ConfigureLongTextColumn("التوقع الفني", 300);
            ConfigureLongTextColumn("شرط التأكيد", 320);

            SetResultColumn("الرمز", 80);
            SetResultColumn("الاسم", 165);
            SetResultColumn("الإغلاق", 95, "N2");
            SetResultColumn("الإشارة", 145);
            dgvStocks.Columns["الاسم"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); }
        finally
        {
            if (dgvStocks != null && !dgvStocks.IsDisposed) dgvStocks.ResumeLayout();
            _isStylingRows = false;
        }
    }

    // تلوين خلايا الحالة والجودة والوقف والهدف في جدول النتائج.
    private void FormatOpportunityCell(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Header cells report index −1 and are skipped. Only statuses starting with جاهز get the
        // green style, so intraday and watch-only statuses share the blue one. Quality of 85 or
        // more is green, 70 to 84 is blue, and below 70 is red: 90 shows green, 45 shows red. The
        // selection colours are reset on every cell, so selected cells use the same highlight
        // everywhere.
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        var columnName = dgvStocks.Columns[e.ColumnIndex].Name;
        if (columnName == "الإشارة")
        {
            string state = Convert.ToString(e.Value) ?? string.Empty;
            bool ready = state.StartsWith("جاهز");
            e.CellStyle.BackColor = ready ? Color.FromArgb(223, 245, 233) : Color.FromArgb(231, 239, 252);
            e.CellStyle.ForeColor = ready ? Color.FromArgb(20, 112, 78) : Color.FromArgb(37, 86, 149);
            e.CellStyle.WrapMode = DataGridViewTriState.True;
        }
        else if (columnName == "الثقة")
        {
            if (int.TryParse(Convert.ToString(e.Value), out int confidence))
                e.CellStyle.ForeColor = confidence >= 85 ? Color.FromArgb(20, 112, 78) : confidence >= 70 ? Color.FromArgb(37, 86, 149) : Color.FromArgb(175, 45, 63);
        }
        else if (columnName == "وقف الخسارة") e.CellStyle.ForeColor = Color.FromArgb(175, 45, 63);
        else if (columnName == "الهدف الأول") e.CellStyle.ForeColor = Color.FromArgb(20, 112, 78);
        e.CellStyle.SelectionBackColor = Color.FromArgb(204, 225, 250);
        e.CellStyle.SelectionForeColor = Color.FromArgb(35, 48, 66);
    }

    /// <summary>
    /// Fixes a column's width, never below its MinimumWidth, restyles its header, and optionally
    /// sets a number or date format. AutoSizeMode None stops the grid from changing the width
    /// afterwards. Missing columns are ignored.
    /// </summary>
    private void SetResultColumn(string name, int width, string? format = null)
    {
        if (!dgvStocks.Columns.Contains(name)) return;
        var column = dgvStocks.Columns[name];
        column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
        column.Width = Math.Max(column.MinimumWidth, width);
        column.HeaderCell.Style.ForeColor = Color.FromArgb(35, 48, 66);
        column.HeaderCell.Style.Font = dgvStocks.ColumnHeadersDefaultCellStyle.Font;
        if (!string.IsNullOrEmpty(format)) column.DefaultCellStyle.Format = format;
    }

    /// <summary>
    /// Lets long text wrap inside right-aligned, padded cells. With the grid's
    /// DisplayedCellsExceptHeaders row sizing, displayed rows grow to fit the wrapped lines.
    /// </summary>
    private void ConfigureLongTextColumn(string name, int minimumWidth)
    {
        if (!dgvStocks.Columns.Contains(name)) return;

        var column = dgvStocks.Columns[name];
        column.MinimumWidth = minimumWidth;
        column.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        column.DefaultCellStyle.Padding = new Padding(8, 4, 8, 4);
    }

    private void HideResultColumn(string name)
    {
        if (dgvStocks.Columns.Contains(name)) dgvStocks.Columns[name].Visible = false;
    }

    private void SetHeaderText(string name, string headerText)
    {
        if (dgvStocks.Columns.Contains(name)) dgvStocks.Columns[name].HeaderText = headerText;
    }

    /// <summary>
    /// Numbers the visible listed columns consecutively from 0, in the order given. Hidden and
    /// absent names are skipped without using up an index, so with مستوى الفيبو hidden, منطقة
    /// الدخول takes index 5 right after الثقة.
    /// </summary>
    private void SetProfessionalColumnOrder()
    {
        string[] order = { "الرمز", "الاسم", "الإغلاق", "الإشارة", "الثقة", "مستوى الفيبو", "منطقة الدخول", "وقف الخسارة", "الهدف الأول", "العائد/المخاطرة", "شرط التأكيد", "التوقع الفني", "تاريخ الإشارة" };
        int index = 0;
        foreach (string name in order)
        {
            if (dgvStocks.Columns.Contains(name) && dgvStocks.Columns[name].Visible)
                dgvStocks.Columns[name].DisplayIndex = index++;
        }
    }

    // يحافظ على الصف والعمود وموضع التمرير عند تحديث قائمة الفرص.
    private void RestoreSelectedSymbol(string symbol)
    {
        // Reselects the row for symbol, or row 0 if that symbol is gone. It then restores the
        // saved column if it still exists and is visible (otherwise الرمز), the saved top row by
        // symbol, and the horizontal offset. _currentSymbol is set from the row actually chosen,
        // so after a fallback it names the first row.
        if (dgvStocks.Rows.Count == 0) return;

        var row = dgvStocks.Rows.Cast<DataGridViewRow>()
                  .FirstOrDefault(r => string.Equals(r.Cells["الرمز"].Value?.ToString(), symbol, StringComparison.OrdinalIgnoreCase))
                  ?? dgvStocks.Rows[0];
        dgvStocks.ClearSelection();
        row.Selected = true;
        string columnName = !string.IsNullOrEmpty(_savedColumn) && dgvStocks.Columns.Contains(_savedColumn) && dgvStocks.Columns[_savedColumn].Visible
            ? _savedColumn!
            : "الرمز";
        dgvStocks.CurrentCell = row.Cells[columnName];
        var savedTopRow = dgvStocks.Rows.Cast<DataGridViewRow>()
                          .FirstOrDefault(r => string.Equals(r.Cells["الرمز"].Value?.ToString(), _savedTopSymbol, StringComparison.OrdinalIgnoreCase));
        if (savedTopRow != null) dgvStocks.FirstDisplayedScrollingRowIndex = savedTopRow.Index;
        dgvStocks.HorizontalScrollingOffset = _savedHorizontalOffset;
        _currentSymbol = row.Cells["الرمز"].Value?.ToString();
    }

    /// <summary>
    /// Wilder RSI of the final bar. The first period changes are averaged plainly, and later ones
    /// are smoothed as (avg × (period − 1) + change) / period. Too few closes return the neutral
    /// 50. With no losses, the result is 100 when there were gains and 50 when prices never moved.
    /// </summary>
    private static double CalcRsi(double[] closes, int period)
    {
        if (closes == null || closes.Length <= period) return 50;
        double gains = 0, losses = 0;
        for (int i = 1; i <= period; i++)
        {
            double d = closes[i] - closes[i - 1];
            gains += Math.Max(0, d);
            losses += Math.Max(0, -d);
        }
        gains /= period; losses /= period;
        for (int i = period + 1; i < closes.Length; i++)
        {
            double d = closes[i] - closes[i - 1];
            gains = (gains * (period - 1) + Math.Max(0, d)) / period;
            losses = (losses * (period - 1) + Math.Max(0, -d)) / period;
        }

        return losses <= 0 ? (gains > 0 ? 100 : 50) : 100 - 100 / (1 + gains / losses);
    }

    /// <summary>
    /// Wilder ATR. The true range is the largest of high − low and the gaps from the previous close
    /// to this bar's high and low. The ranges of bars 1 to period are averaged, and each later
    /// range is then blended in with weight 1/period. Returns 0 unless there are more than period
    /// bars. With period 14, an ATR of 0.50 and a new range of 1.20 become (0.50 × 13 + 1.20) / 14
    /// = 0.55.
    /// </summary>
    private static double CalcAtr(OHLC[] data, int period)
    {
        if (data == null || data.Length <= period) return 0;
        double atr = 0;
        for (int i = 1; i < data.Length; i++)
        {
            double tr = Math.Max(data[i].High - data[i].Low, Math.Max(Math.Abs(data[i].High - data[i - 1].Close), Math.Abs(data[i].Low - data[i - 1].Close)));
            if (i <= period) { atr += tr; if (i == period) atr /= period; }
            else atr = (atr * (period - 1) + tr) / period;
        }
        return atr;
    }

    // حساب EMA
    private static double[] CalcEMA(double[] prices, int period)
    {
        // Seeds with the first price rather than an average, so early values stay close to the
        // first close. The smoothing factor is k = 2 / (period + 1); for period 20, k ≈ 0.0952, so
        // a close of 11 after an EMA of 10 gives 10.095. An empty input returns an empty array.
        if (prices.Length == 0) return Array.Empty<double>();
        double[] ema = new double[prices.Length];
        double k = 2.0 / (period + 1);
        ema[0] = prices[0];
        for (int i = 1; i < prices.Length; i++)
            ema[i] = prices[i] * k + ema[i - 1] * (1 - k);
        return ema;
    }

    /// <summary>
    /// Converts a database cell to double. It returns 0 for null, DBNull, unparseable text or any
    /// conversion failure, and parses strings with the current culture. A bad price therefore
    /// becomes 0, which the bar audit in TryAnalyzeFiboOpportunity rejects as non-positive.
    /// </summary>
    private static double SafeD(object? v)
    {
        try
        {
            if (v == null || v == DBNull.Value) return 0d;
            if (v is double d) return d;
            if (v is float f) return (double)f;
            if (v is decimal m) return (double)m;
            if (double.TryParse(v.ToString(), out double x)) return x;
            return 0d;
        }
        catch { return 0d; }
    }

    /// <summary>
    /// Toggles auto-refresh. The timer is created on first use with an interval of at least one
    /// second (60 seconds gives 60000 ms) and then reused; stopping it leaves it allocated. A
    /// Windows Forms timer ticks on the UI thread, so OnAutoRefreshTick reads the busy flags on the
    /// same thread that sets them.
    /// </summary>
    private void BtnToggleAutoRefresh_Click(object? sender, EventArgs e)
    {
        _autoRefreshEnabled = !_autoRefreshEnabled;

        if (_autoRefreshEnabled)
        {
            // إعداد الـ Timer
            if (_autoRefreshTimer == null)
            {
                _autoRefreshTimer = new System.Windows.Forms.Timer();
                _autoRefreshTimer.Interval = Math.Max(1, _autoRefreshSeconds) * 1000; // بالمللي ثانية
                _autoRefreshTimer.Tick += OnAutoRefreshTick;
            }
            _autoRefreshTimer.Start();

            // تحديث النص واللون
            btnToggleAutoRefresh.Text = $"⏸️ إيقاف التحديث التلقائي";
            btnToggleAutoRefresh.BackColor = Color.FromArgb(207, 239, 226);

            lblStatus.Text = $"تم تشغيل التحديث التلقائي كل {_autoRefreshSeconds} ثانية.";
        }
        else
        {
            // إيقاف التحديث
            _autoRefreshTimer?.Stop();

            // تحديث النص واللون
            btnToggleAutoRefresh.Text = "🔄 تشغيل التحديث التلقائي";
            btnToggleAutoRefresh.BackColor = Color.FromArgb(204, 225, 250);

            lblStatus.Text = "تم إيقاف التحديث التلقائي.";
        }
    }

    /// <summary>
    /// Declared async void because it is a timer event handler. A busy or closing state skips the
    /// tick instead of queuing it, so a scan longer than the interval does not stack.
    /// FilterFibo618BreakoutAsync repeats the same checks itself.
    /// </summary>
    private async void OnAutoRefreshTick(object? sender, EventArgs e)
    {
        if (_scanRunning || _loadingList || _closing || IsDisposed) return;

        // يعيد فحص الفرص ويحدث القائمة بحسب الشروط المحددة
        await FilterFibo618BreakoutAsync();
    }

    /// <summary>
    /// base.OnFormClosing runs first so FormClosing handlers can cancel. Only a close that goes
    /// ahead sets _closing, cancels any scan, tears down the timer and disposes the tooltip. A scan
    /// worker may still be running at this point; its continuations see _closing and leave the
    /// controls alone.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        if (e.Cancel) return;
        _closing = true;
        _scanCts?.Cancel();
        if (_autoRefreshTimer != null)
        {
            _autoRefreshTimer.Stop();
            _autoRefreshTimer.Tick -= OnAutoRefreshTick;
            _autoRefreshTimer.Dispose();
            _autoRefreshTimer = null;
        }
        _tip.Dispose();
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// DataGridView exposes DoubleBuffered only as a protected property, so this subclass sets it,
    /// which reduces flicker when the grid repaints.
    /// </summary>
    private sealed class SmoothResultsGrid : DataGridView
    {
        public SmoothResultsGrid()
        {
            DoubleBuffered = true;
        }
    }
}
