/*
 * Scans daily price history for stocks that bounced off an earlier support level, and shows the
 * candidates in a right-to-left grid with a details panel, CSV export and links to a per-stock
 * analysis window. A scan can start from the button, Ctrl+R, the form being shown, or the optional
 * 60-second timer. It copies the two numeric inputs into the shared _params, reads every bar up to
 * the chosen date through MarketDataApi in one request, groups the bars by company id and
 * evaluates each company on a worker thread. EvaluateRebound tries recent bars as setups, oldest
 * first, and returns a signal for the first one that passes the support, candle, momentum, stop,
 * chase, risk and target checks. The full result is kept in _allSignals, and ApplyFilters derives
 * the bound, sorted view from it, so search and checkbox changes never read the archive again. Row
 * colouring, the details text and the export all read from that current binding rather than from
 * the scan.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MarketExplorerWinForms;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms;

public class ReboundStrategyForm : Form
{
    private DateTimePicker dtAsOf = null!;
    private NumericUpDown nudVolFactor = null!;
    private NumericUpDown nudMinScore = null!;
    private Button btnScan = null!;
    private Button btnExport = null!;
    private Button btnOpenAnalysis = null!;
    private Button btnHelp = null!;
    private CheckBox chkAuto = null!;
    private CheckBox chkConfirmedOnly = null!;
    private DataGridView dgvResults = null!;
    private System.Windows.Forms.Timer _timer = null!;
    /// <summary>
    /// Belongs to the scan in progress. A new one is created per scan, and RunScanAsync's finally
    /// disposes and clears it. FormClosing cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Reentrancy guard checked on the UI thread. A timer tick, key press or click that arrives
    /// while a scan is awaiting is dropped, not queued.
    /// </summary>
    private bool _scanRunning;
    private Label lblStatus = null!;
    private TextBox txtSearch = null!;
    private TextBox txtDetails = null!;
    private bool _columnsBuilt;
    private readonly string[] _keyColumnAliases = new[] { "رقم الشركة", "Symbol", "Id", "Code", "CompanyId" };

    private readonly BindingSource _bs = new();
    /// <summary>
    /// Unfiltered result of the last successful scan. A failed or cancelled scan leaves it
    /// unchanged.
    /// </summary>
    private List<ReboundSignal> _allSignals = new();
    /// <summary>
    /// Single instance shared with the scan. RunScanAsync writes the inputs into it and the worker
    /// reads the same object, which stays stable because those inputs are disabled until the scan
    /// ends.
    /// </summary>
    private ReboundParams _params = new();
    private System.ComponentModel.IContainer? components = null;

    public ReboundStrategyForm()
    {
        InitializeComponent();
        InitializeUI();
    }

    private void InitializeUI()
    {
        Text = "راصد الارتداد — دعم وتأكيد";
        Font = new Font("Tahoma", 10f, FontStyle.Bold);
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        WindowState = FormWindowState.Maximized;
        Padding = new Padding(12);
        BackColor = Color.FromArgb(245, 248, 252);

        var headerHost = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12),
            BackColor = Color.FromArgb(230, 239, 249),
            Margin = new Padding(0)
        };
        var topPanel = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = true,
            Padding = new Padding(0),
            Margin = new Padding(0)
        };
        headerHost.Controls.Add(topPanel);

        dtAsOf = new DateTimePicker { Width = 155, Format = DateTimePickerFormat.Short };
        // Both the default and the upper bound use the calendar date at UTC+3. EvaluateRebound
        // uses the same offset to decide whether the newest bar is a finished session.
        dtAsOf.Value = DateTime.UtcNow.AddHours(3).Date;
        dtAsOf.MaxDate = DateTime.UtcNow.AddHours(3).Date;

        var lblDate = new Label { Text = "تاريخ:", AutoSize = true, ForeColor = Color.FromArgb(30, 51, 73), Padding = new Padding(0, 8, 0, 0) };

        // The initial values come from ReboundParams and must lie inside these Minimum/Maximum
        // ranges, since NumericUpDown rejects a Value outside them.
        nudVolFactor = new NumericUpDown
        {
            DecimalPlaces = 1,
            Minimum = 1.0M,
            Maximum = 5M,
            Increment = 0.1M,
            Value = (decimal)_params.VolSurgeFactor,
            Width = 80
        };
        var lblVol = new Label { Text = "مضاعف الحجم ≥", AutoSize = true, ForeColor = Color.FromArgb(30, 51, 73), Padding = new Padding(0, 8, 0, 0) };

        nudMinScore = new NumericUpDown
        {
            Minimum = 40M,
            Maximum = 95M,
            Value = _params.MinScore,
            Width = 70
        };
        var lblScore = new Label { Text = "الحد الأدنى للنقاط", AutoSize = true, ForeColor = Color.FromArgb(30, 51, 73), Padding = new Padding(0, 8, 0, 0) };

        btnScan = new Button { Text = "🔎 مسح", AutoSize = true };
        btnScan.Click += async (s, e) => await RunScanAsync();

        chkAuto = new CheckBox { Text = "تحديث كل 60 ثانية", AutoSize = true, Checked = false, ForeColor = Color.FromArgb(30, 51, 73) };
        // The handler uses _timer, which is only assigned further down. It works because
        // CheckedChanged cannot fire before the user clicks, after construction has finished.
        chkAuto.CheckedChanged += (s, e) => { if (chkAuto.Checked) _timer.Start(); else _timer.Stop(); };

        chkConfirmedOnly = new CheckBox { Text = "الارتدادات المؤكدة فقط", AutoSize = true, Checked = false, ForeColor = Color.FromArgb(30, 51, 73), Padding = new Padding(6,7,6,0) };
        // Re-filters the stored _allSignals locally, without a new archive read.
        chkConfirmedOnly.CheckedChanged += (s, e) => ApplyFilters();

        btnExport = new Button { Text = "📤 تصدير CSV", AutoSize = true };
        btnExport.Click += (s, e) => ExportCsv();

        // زر فتح المحلل الرقمي للسهم
        btnOpenAnalysis = new Button { Text = "🔢 المحلل الرقمي", AutoSize = true };
        btnOpenAnalysis.Click += (s, e) => OpenSmartAnalysisForSelected();

        lblStatus = new Label { Text = "جاهز للمسح", AutoSize = true, ForeColor = Color.FromArgb(71, 85, 105), Padding = new Padding(12, 8, 12, 0) };

        btnHelp = new Button { Text = "شرح الاستخدام", AutoSize = true };
        btnHelp.Click += (s, e) => ShowUsageGuide();

        foreach (var b in new[] { btnScan, btnExport, btnOpenAnalysis, btnHelp })
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = Color.FromArgb(37, 99, 235);
            b.ForeColor = Color.White;
            b.Padding = new Padding(9, 5, 9, 5);
            b.Cursor = Cursors.Hand;
        }

        // txtSearch
        txtSearch = new TextBox { Width = 210, PlaceholderText = "بحث بالرمز أو اسم الشركة" };
        txtSearch.TextChanged += (s, e) => ApplyFilters();
        topPanel.Controls.Add(txtSearch);
        topPanel.Controls.Add(btnHelp);
        topPanel.Controls.Add(btnOpenAnalysis);
        topPanel.Controls.Add(btnExport);
        topPanel.Controls.Add(btnScan);
        topPanel.Controls.Add(chkConfirmedOnly);
        topPanel.Controls.Add(chkAuto);
        topPanel.Controls.Add(nudMinScore);
        topPanel.Controls.Add(lblScore);
        topPanel.Controls.Add(nudVolFactor);
        topPanel.Controls.Add(lblVol);
        topPanel.Controls.Add(dtAsOf);
        topPanel.Controls.Add(lblDate);
        topPanel.Controls.Add(lblStatus);

        // ─── Grid — نفس أسلوب تظليل النتائج الملوّنة في واجهاتنا الأخرى ───
        dgvResults = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AutoGenerateColumns = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            RowHeadersVisible = false,
            ColumnHeadersVisible = true,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing,
            ColumnHeadersHeight = 46,
            Margin = Padding.Empty,
            RightToLeft = RightToLeft.Yes
        };

        // Columns must exist before DataSource is assigned: AutoGenerateColumns is off, so the
        // grid binds only through these columns' DataPropertyName.
        if (!_columnsBuilt) { BuildColumns(); _columnsBuilt = true; }
        dgvResults.MultiSelect = false;
        dgvResults.DataSource = _bs;
        dgvResults.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;

        StyleGrid();

        // تأكيد سطر الرؤوس بعد تحميل البيانات
        dgvResults.DataBindingComplete += (s, e) => { EnsureHeaders(); dgvResults.RowTemplate.Height = 42; };
        dgvResults.HandleCreated += (s, e) => EnsureHeaders();
        EnsureHeaders();

        // فتح المحلل الرقمي للسهم عند النقر المزدوج
        dgvResults.CellDoubleClick += (s, e) =>
        {
            if (e.RowIndex < 0) return;
            OpenSmartAnalysisForSelected();
        };
        InitializeContextMenu(dgvResults);

        // تسمية واضحة لحقل التحليل
        if (dgvResults.Columns["Notes"] is DataGridViewTextBoxColumn notesCol)
        {
            notesCol.HeaderText = "التحليل";
            notesCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            notesCol.Width = 400;
            notesCol.DisplayIndex = dgvResults.Columns.Count - 1;
            notesCol.MinimumWidth = 320;
            notesCol.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
            notesCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }

        dgvResults.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        dgvResults.DefaultCellStyle.SelectionBackColor = Color.FromArgb(207, 228, 252);
        dgvResults.DefaultCellStyle.SelectionForeColor = Color.FromArgb(30, 51, 73);

        // Auto-refresh timer, started via the auto-refresh checkbox
        _timer = new System.Windows.Forms.Timer { Interval = 60000 };
        _timer.Tick += async (s, e) => await RunScanAsync();

        // Keyboard shortcuts for usage guide, export, and scan
        KeyPreview = true;
        // With KeyPreview set, the form sees these keys first, so the shortcuts work even while
        // the grid or search box has focus.
        KeyDown += async (s, e) =>
        {
            if (e.KeyCode == Keys.F1) { e.Handled = true; ShowUsageGuide(); return; }
            if (e.Control && e.KeyCode == Keys.E) { e.Handled = true; ExportCsv(); return; }
            if (e.Control && e.KeyCode == Keys.R) { e.Handled = true; await RunScanAsync(); return; }
        };


        // SuspendLayout here to do a single layout pass later (reduces flicker)
        SuspendLayout();

        // ─── تخطيط عمودي: لوحة الأوامر فوق الجدول — بدون توسع أفقي زائد ───
        var mainLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(0),
            Margin = new Padding(0)
        };
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The three row styles apply to rows 0, 1 and 2 in order: the auto-sized header, the grid
        // taking the remaining height, and the fixed details box whose style is added a few lines
        // later.
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        headerHost.Margin = new Padding(0, 0, 0, 6);
        mainLayout.Controls.Add(headerHost, 0, 0);
        mainLayout.Controls.Add(dgvResults, 0, 1);
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110)); // Details box

        // ─── لوحة الشرح السفلية (ثابتة الارتفاع تتحدث عند اختيار فرصة) ───
        txtDetails = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.FromArgb(230, 239, 249),
            ForeColor = Color.FromArgb(30, 51, 73),
            BorderStyle = BorderStyle.None
        };
        mainLayout.Controls.Add(txtDetails, 0, 2);

        // تحديث اللوحة مع كل تغيير في التحديد
        dgvResults.SelectionChanged += (s, e) => ShowDetails();
        Controls.Add(mainLayout);

        ResumeLayout(true);
        PerformLayout();

        // قنوات الفحص
        Shown += async (s, e) => await RunScanAsync();
        // Cancelling makes a pending read or the worker loop throw OperationCanceledException,
        // which RunScanAsync swallows. Its disposed checks then keep it from touching controls.
        FormClosing += (s, e) =>
        {
            _timer?.Stop();
            _cts?.Cancel();
            _timer?.Dispose();
        };
    }

    private void ShowUsageGuide()
    {
        // The using declaration disposes the dialog after ShowDialog returns.
        using var form = new Form
        {
            Text = "شرح الاستخدام — الارتداد المؤكد",
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(820, 680),
            MinimumSize = new Size(600, 440),
            RightToLeft = RightToLeft.Yes,
            RightToLeftLayout = true,
            BackColor = Color.FromArgb(245, 248, 252),
            Font = new Font("Tahoma", 10f, FontStyle.Bold),
            MinimizeBox = false,
            ShowInTaskbar = false,
            Padding = new Padding(16)
        };
        var content = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(245, 248, 252),
            ForeColor = Color.FromArgb(30, 51, 73),
            Font = new Font("Tahoma", 11f, FontStyle.Bold),
            Text = string.Join(Environment.NewLine + Environment.NewLine, new[]
            {
                "المعادلة: دعم سابق ← شمعة ارتداد ← تجاوز قمتها",
                "تُفحص آخر ثلاث جلسات بحثا عن شمعة صاعدة قرب دعم سابق من قاع محلي، بفتيل سفلي أو ابتلاع شرائي أو استعادة الحد السفلي لبولينجر، مع تحسن الزخم. مستوى التفعيل قمة شمعة الإعداد + 0.1%، ويثبت طوال نافذة التأكيد.",
                "التأكيد: إغلاق جلسة لاحقة فوق التفعيل، وحجم يبلغ المضاعف المحدد مقارنة بمتوسط 20 جلسة سابقة لا تشمل جلسة التأكيد، وزخم صاعد وإغلاق في أعلى نطاق الجلسة. يُستبعد السعر إذا ابتعد فوق التفعيل بأكثر من 1% أو كسر الوقف منذ الإعداد.",
                "الوقف أسفل دعم/قاع الإعداد بهامش نصف متوسط المدى الحقيقي. لا يُرفع الوقف اصطناعيا؛ تُستبعد الفرصة إذا تجاوزت المخاطرة 5.5%. الهدف الأول أقرب مقاومة تاريخية أعلى سعر التقييم، والثاني المقاومة التالية أو امتداد 2R حسابي موضح في التحليل. تُرفض الفرصة إذا لم يعط الهدف الأول عائدا/مخاطرة 1.25 على الأقل.",
                "العائد والمخاطرة محسوبان من الأكبر بين الإغلاق الحالي والتفعيل، حتى لا يظهر عائد مبالغ فيه بعد الصعود. البعد الموجب يعني أن السعر فوق التفعيل والسالب أنه أسفله.",
                "القراءة من DailyPrice_History فقط. شمعة اليوم إن وجدت تعتبر غير نهائية مهما كان وقت الجهاز، ولا تحصل على وصف مؤكد. الأسهم التي تختلف آخر جلساتها عن أحدث جلسة متاحة في الفحص تُستبعد. هذا لا يثبت اكتمال الأرشفة أو صحة جلسة المصدر؛ راجع تاريخ الصف.",
                "النقاط ترتيب فني وليست احتمال نجاح. هذه قواعد قابلة للاختبار ولم يثبت تفوقها باختبار تاريخي. ارتفاع النقاط لا يعوض غياب شروط التأكيد.",
                "البحث والتصفية محليان. التحديث كل 60 ثانية يعيد قراءة الأرشيف ولا يقدم أسعارا لحظية. انقر مرتين لفتح المحلل الرقمي. Ctrl+R للفحص، Ctrl+E للتصدير، F1 للشرح."
            })
        };
        var close = new Button { Text = "إغلاق", Dock = DockStyle.Bottom, Height = 42, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, DialogResult = DialogResult.Cancel, Cursor = Cursors.Hand };
        close.FlatAppearance.BorderSize = 0;
        form.Controls.Add(content);
        form.Controls.Add(close);
        form.CancelButton = close;
        // Collapsing the text selection and focusing the button keeps the guide from opening fully
        // highlighted. Escape closes it through CancelButton.
        form.Shown += (_, _) => { content.Select(0, 0); close.Focus(); };
        form.ShowDialog(this);
    }

    private void BuildColumns()
    {
        dgvResults.Columns.Clear();

        // Invariant format "0" shows ids as plain digits without group separators.
        dgvResults.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "رقم الشركة", DataPropertyName = "CompanyId", Name = "CompanyId", Width = 90, ValueType = typeof(int), DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, Format = "0", FormatProvider = System.Globalization.CultureInfo.InvariantCulture } });
        AddText("الاسم", "Symbol", 160, DataGridViewContentAlignment.MiddleRight);
        AddDate("التاريخ", "Date", 110);
        AddNumber("الإغلاق", "Close", 90, "N2");
        AddText("حالة الفرصة", "OpportunityState", 145, DataGridViewContentAlignment.MiddleCenter);
        AddText("تأكيد الارتداد", "Confirmation", 165, DataGridViewContentAlignment.MiddleCenter);
        AddText("قوة التقييم", "Confidence", 95, DataGridViewContentAlignment.MiddleCenter);
        AddText("التحليل", "Notes", 500, DataGridViewContentAlignment.MiddleRight);
        AddNumber("الدعم", "Support", 90, "N2");
        AddNumber("لمسات الدعم", "SupportTouches", 90, "N0");
        AddNumber("نقطة التفعيل", "Entry", 100, "N2");
        AddNumber("البعد عن التفعيل %", "DistanceToEntryPct", 115, "N2");
        AddNumber("وقف الخسارة", "Stop", 105, "N2");
        AddNumber("هدف 1", "Tp1", 80, "N2");
        AddNumber("هدف 2", "Tp2", 80, "N2");
        AddNumber("العائد/المخاطرة", "RR", 115, "N2");
        AddNumber("مسافة الوقف %", "StopPct", 115, "N2");
        AddDate("جلسة الإعداد", "SetupDate", 110);
        AddNumber("عمر الإعداد", "SetupAge", 90, "N0");
        AddText("نوع البيانات", "DataState", 190, DataGridViewContentAlignment.MiddleCenter);
        AddNumber("التقييم", "Score", 75, "N0");
        AddText("المخاطرة", "RiskLevel", 85, DataGridViewContentAlignment.MiddleCenter);
        AddNumber("التغير %", "ChangePct", 85, "N2");
        AddNumber("RSI", "Rsi", 70, "N1");
        AddNumber("نسبة الحجم", "VolumeRatio", 90, "N2");

        // The id and name stay frozen in the first two display positions, so they remain visible
        // while the wide grid scrolls sideways.
        dgvResults.Columns["CompanyId"].Frozen = true;
        dgvResults.Columns["Symbol"].Frozen = true;
        dgvResults.Columns["CompanyId"].DisplayIndex = 0;
        dgvResults.Columns["Symbol"].DisplayIndex = 1;
    }

    /// <summary>
    /// Each column's Name equals its bound property name. Lookups elsewhere, such as Columns["RR"]
    /// and row.Cells["CompanyId"], depend on that.
    /// </summary>
    private void AddText(string header, string prop, int width, DataGridViewContentAlignment align)
        => dgvResults.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, DataPropertyName = prop, Name = prop, Width = width, DefaultCellStyle = new DataGridViewCellStyle { Alignment = align } });

    private void AddDate(string header, string prop, int width)
        => dgvResults.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, DataPropertyName = prop, Name = prop, Width = width, DefaultCellStyle = new DataGridViewCellStyle { Format = "yyyy-MM-dd", Alignment = DataGridViewContentAlignment.MiddleCenter } });

    private void AddNumber(string header, string prop, int width, string fmt)
        => dgvResults.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, DataPropertyName = prop, Name = prop, Width = width, DefaultCellStyle = new DataGridViewCellStyle { Format = fmt, Alignment = DataGridViewContentAlignment.MiddleCenter } });

    private void StyleGrid()
    {
        dgvResults.EnableHeadersVisualStyles = false;
        dgvResults.BackgroundColor = Color.FromArgb(15, 23, 42);
        dgvResults.GridColor = Color.FromArgb(216, 226, 237);
        dgvResults.BorderStyle = BorderStyle.None;
        dgvResults.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(230, 239, 249);
        dgvResults.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(30, 51, 73);
        dgvResults.ColumnHeadersDefaultCellStyle.Font = new Font("Tahoma", 10f, FontStyle.Bold);
        dgvResults.DefaultCellStyle.Font = new Font("Tahoma", 10f, FontStyle.Bold);
        dgvResults.DefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
        dgvResults.DefaultCellStyle.ForeColor = Color.FromArgb(15, 23, 42);
        dgvResults.DefaultCellStyle.Padding = new Padding(4);
        dgvResults.RowTemplate.Height = 38;
        dgvResults.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);
        // Runs after every rebind, including each one in ApplyFilters, so colours follow the rows
        // currently shown. Missing values count as 0 or an empty label.
        dgvResults.DataBindingComplete += (s, e) =>
        {
            foreach (DataGridViewRow row in dgvResults.Rows)
            {
                var rr = Convert.ToDouble(row.Cells[dgvResults.Columns["RR"].Index].Value ?? 0);
                var score = Convert.ToInt32(row.Cells[dgvResults.Columns["Score"].Index].Value ?? 0);
                var opportunity = Convert.ToString(row.Cells[dgvResults.Columns["OpportunityState"].Index].Value) ?? "";
                // Only the state cell is tinted, by its label prefix. The cell's own style takes
                // precedence over the row style set below, so it keeps its tint on green rows.
                if (opportunity.StartsWith("ارتداد مؤكد")) row.Cells[dgvResults.Columns["OpportunityState"].Index].Style.BackColor = Color.FromArgb(216, 243, 226);
                else if (opportunity.StartsWith("مراقبة")) row.Cells[dgvResults.Columns["OpportunityState"].Index].Style.BackColor = Color.FromArgb(255, 244, 214);
                if (score >= 80 && rr >= 1.5) row.DefaultCellStyle.BackColor = Color.FromArgb(220, 252, 231);
            }
        };
    }

    /// <summary>
    /// Reapplied when the handle is created and after each binding, so the header look and a
    /// minimum 38-pixel height persist. Math.Max keeps a taller height, such as the initial 46.
    /// </summary>
    private void EnsureHeaders()
    {
        dgvResults.ColumnHeadersVisible = true;
        dgvResults.EnableHeadersVisualStyles = false;
        dgvResults.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        dgvResults.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
        dgvResults.ColumnHeadersHeight = Math.Max(38, dgvResults.ColumnHeadersHeight);
        dgvResults.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        dgvResults.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(230, 239, 249);
        dgvResults.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(30, 51, 73);
        dgvResults.ColumnHeadersDefaultCellStyle.Font = new Font("Tahoma", 10f, FontStyle.Bold);
        dgvResults.Invalidate();
        dgvResults.Refresh();
    }

    // ─── Check ───
    private async Task RunScanAsync()
    {
        if (_scanRunning) return;
        _scanRunning = true;

        // Lưu các tham số nhập để truyền xuống engine
        _params.VolSurgeFactor = (double)nudVolFactor.Value;
        _params.MinScore = (int)nudMinScore.Value;

        // Disables the date and the inputs that feed _params, so the values the worker reads
        // cannot change mid-scan.
        btnScan.Enabled = dtAsOf.Enabled = nudVolFactor.Enabled = nudMinScore.Enabled = false;
        btnScan.Text = "جاري المسح...";

        lblStatus.Text = "جاري تحليل الأسعار والحجم...";

        _cts?.Cancel();
        _cts = new CancellationTokenSource();

        try
        {
            // .Date drops the time part, so the request carries only the day.
            var signals = await ScanReboundsAsync(dtAsOf.Value.Date, _cts.Token);
            // The form may have closed during the await, so results are applied only while it
            // still exists.
            if (!IsDisposed && !Disposing)
            {
                _allSignals = signals;
                ApplyFilters();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!IsDisposed && !Disposing)
            {
                // On failure the grid keeps showing the previous _allSignals, and the status line
                // says so.
                lblStatus.Text = "فشل التحديث — النتائج السابقة إن وجدت لم تُحدّث";
                MessageBox.Show($"حدث خطأ أثناء المسح:\n{ex.Message}", "خطأ",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            // Runs on success, cancellation and error alike, so the guard is always released and
            // the controls are re-enabled while the form is alive.
            _scanRunning = false;
            _cts?.Dispose();
            _cts = null;
            if (!IsDisposed && !Disposing)
            {
                btnScan.Enabled = true;
                dtAsOf.Enabled = nudVolFactor.Enabled = nudMinScore.Enabled = true;
                btnScan.Text = "🔎 مسح";
            }
        }
    }

    // ─── Filter ───
    private void ApplyFilters()
    {
        if (IsDisposed || txtSearch == null) return;
        // The selected company and the scroll row are captured before rebinding, because replacing
        // the DataSource resets the current position.
        var explicitSelection = _bs.Current as ReboundSignal;
        var savedCompanyId = explicitSelection?.CompanyId;
        int firstVisible = dgvResults.FirstDisplayedScrollingRowIndex;

        var query = txtSearch.Text.Trim();
        var filtered = _allSignals
            .Where(x => !chkConfirmedOnly.Checked || x.Confirmation == "مؤكد")
            .Where(x => query.Length == 0 || x.CompanyId.ToString().Contains(query) || x.Symbol.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Confirmation == "مؤكد").ThenByDescending(x => x.Score).ThenByDescending(x => x.RR).ToList();
        // Clearing and reassigning the grid's DataSource forces a full rebind. That raises
        // DataBindingComplete, so the colouring and header handlers run again.
        _bs.DataSource = filtered; dgvResults.DataSource = null; dgvResults.DataSource = _bs;
        RestoreSelection(savedCompanyId);
        // The old scroll row is reapplied only if it still exists in the new list. Because this
        // runs after RestoreSelection, it overrides any scroll that method made.
        if (firstVisible >= 0 && firstVisible < dgvResults.Rows.Count)
            dgvResults.FirstDisplayedScrollingRowIndex = firstVisible;

        lblStatus.Text = $"المعروض {filtered.Count} / {_allSignals.Count} | أرشيف يومي | تاريخ الفحص {dtAsOf.Value:yyyy-MM-dd}";
        ShowDetails();
    }

    /// <summary>
    /// Reads the binding's current item, so the panel follows both row clicks and rebinds. A null
    /// item means the filtered list is empty.
    /// </summary>
    private void ShowDetails()
    {
        if (txtDetails == null) return;
        var opportunity = _bs.Current as ReboundSignal;
        if (opportunity == null)
        {
            txtDetails.Text = "لا توجد فرصة محددة. النتائج الفارغة تعني عدم اجتياز شروط الفحص.";
            return;
        }
        txtDetails.Text =
            $"{opportunity.CompanyId} — {opportunity.Symbol} | {opportunity.OpportunityState} | {opportunity.DataState} | الجلسة {opportunity.Date:yyyy-MM-dd}\r\n" +
            $"الدعم {opportunity.Support:N2} | التفعيل {opportunity.Entry:N2} | الوقف {opportunity.Stop:N2} | الهدف الأول {opportunity.Tp1:N2} | الثاني {opportunity.Tp2:N2} | العائد/المخاطرة {opportunity.RR:N2}\r\n" +
            opportunity.Notes;
    }

    private void RestoreSelection(int? companyId)
    {
        // Matches by company id in the grid cell, so the selection survives re-sorting and
        // refiltering. If that company is no longer shown, the row the rebind made current is
        // kept.
        if (!companyId.HasValue || dgvResults.Rows.Count == 0) return;
        foreach (DataGridViewRow row in dgvResults.Rows)
        {
            if (Convert.ToInt32(row.Cells["CompanyId"].Value ?? 0) != companyId.Value) continue;
            row.Selected = true;
            dgvResults.CurrentCell = row.Cells["Symbol"];
            if (!row.Displayed) dgvResults.FirstDisplayedScrollingRowIndex = row.Index;
            break;
        }
    }

    // ─── Export ───
private void ExportCsv()
{
    // 1) Visible rows only
    var displayed = _bs.DataSource as IEnumerable<ReboundSignal>;
    // Only the filtered view bound to _bs is exported, not _allSignals. The emptiness test uses
    // that list, while the values are read from the grid rows, which show the same items.
    if (displayed == null || !displayed.Any())
    {
        MessageBox.Show("لا توجد بيانات لتصديرها.");
        return;
    }

    // 2) Ask file path
    using var sfd = new SaveFileDialog
    {
        Filter = "CSV|*.csv",
        FileName = $"Rebounds_{DateTime.Now:yyyyMMdd_HHmm}.csv"
    };
    if (sfd.ShowDialog() != DialogResult.OK) return;

    try
    {
        // 3) Decide which columns to export
        var columns = dgvResults.Columns
            .Cast<DataGridViewColumn>()
            .Where(c => c.Visible)
            .OrderBy(c => c.DisplayIndex)
            .ToList();

        // 4) Header row
        var lines = new List<string> {
            string.Join(",", columns.Select(c => clt(c.HeaderText)))
        };

        // 5) Data rows
        foreach (DataGridViewRow row in dgvResults.Rows)
        {
            // Visible columns are written in display order from the cell's underlying Value, not
            // its formatted text. Numbers therefore use invariant culture with full precision
            // instead of the N2 display format, and dates use yyyy-MM-dd.
            var cells = columns.Select(c => {
                var cellValue = row.Cells[c.Index].Value;
                string raw = cellValue switch {
                    null => "",
                    DateTime d => d.ToString("yyyy-MM-dd"),
                    IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                    _ => Convert.ToString(cellValue) ?? ""
                };
                // Neutralize spreadsheet formula injection from external symbols/notes.
                if (cellValue is string && raw.Length > 0 && "=+-@".Contains(raw[0]))
                    raw = "'" + raw;
                // Only string cells get the apostrophe prefix, so a symbol "-ABC" becomes "'-ABC"
                // while a negative ChangePct stays numeric.
                return clt(raw);
            });
            lines.Add(string.Join(",", cells));
        }

        // 6) Write CSV with BOM for Excel
        File.WriteAllLines(sfd.FileName, lines, new System.Text.UTF8Encoding(true));

        MessageBox.Show("تم تصدير الملف بنجاح.");
    }
    catch (Exception ex)
    {
        MessageBox.Show("فشل التصدير: " + ex.Message);
    }
}

    // قائمة السياق
    private void InitializeContextMenu(DataGridView g)
    {
        // The menu handler reads the grid's current row, which the CellMouseDown handler below
        // sets on right-click.
        var cms = new ContextMenuStrip();
        cms.Items.Add("🧠 تحليل رقمي للسهم", null, (s, e) =>
        {
            int rowIndex = g.CurrentRow?.Index ?? -1;
            var companyId = GetCompanyIdFromRow(g, rowIndex);
            if (companyId.HasValue) OpenVisualAnalysis(companyId.Value);
        });
        g.ContextMenuStrip = cms;

        // حدد الصف تحت مؤشر الماوس قبل إظهار القائمة
        g.CellMouseDown += (s, e) =>
        {
            // A right-click does not move the current row by itself, so this selects the clicked
            // row and makes it current before the menu opens. A column index of -1 is clamped to
            // 0.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
            {
                g.ClearSelection();
                g.Rows[e.RowIndex].Selected = true;
                g.CurrentCell = g.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)];
            }
        };
    }

    // أفضل محاولات لاستخراج رقم الشركة حسب الأعمدة المتاحة
    private int? GetCompanyIdFromRow(DataGridView g, int rowIndex)
    {
        if (rowIndex < 0) return null;
        // Finds the id column by bound property name, ignoring case, and falls back to its header
        // text. Returns null for a negative row, a missing column, a null or DBNull value, or text
        // that is not an integer.
        var col = g.Columns.Cast<DataGridViewColumn>()
            .FirstOrDefault(c => string.Equals(c.DataPropertyName, "CompanyId", StringComparison.OrdinalIgnoreCase))
            ?? g.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.HeaderText == "رقم الشركة");
        if (col == null) return null;
        object? val = g.Rows[rowIndex].Cells[col.Index].Value;
        if (val == null || val == DBNull.Value) return null;
        if (val is int i) return i;
        if (int.TryParse(val.ToString(), out int p)) return p;
        return null;
    }

    // فتح نافذة التحليل الرقمي للسهم القادم من النتائج
    private void OpenVisualAnalysis(int companyId)
    {
        try
        {
            // Shown modelessly and without an owner, so several can be open at once, independently
            // of this form.
            var form = new StockVisualAnalysisForm(companyId.ToString())
            {
                StartPosition = FormStartPosition.CenterScreen
            };
            form.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show("تعذّر فتح المحلل الرقمي:\n" + ex.Message, "خطأ",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // نداء سريع بزر واجهة
    private void OpenSmartAnalysisForSelected()
    {
        // Prefers the bound item. An id of 0 or below, which is what a null id in the data
        // becomes, falls back to reading the grid cell.
        if (_bs.Current is ReboundSignal selected && selected.CompanyId > 0)
        {
            OpenVisualAnalysis(selected.CompanyId);
            return;
        }
        var companyId = GetCompanyIdFromRow(dgvResults, dgvResults.CurrentRow?.Index ?? -1);
        if (companyId.HasValue)
            OpenVisualAnalysis(companyId.Value);
        else
            MessageBox.Show("تعذّر تحديد رقم الشركة للسطر المحدد.", "تنبيه", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    // ─── حساب الإشارات (صارم: إغلاق مؤكد + وقف سعري حقيقي + عائد/مخاطرة دنيا) ───
    private async Task<List<ReboundSignal>> ScanReboundsAsync(DateTime asOf, CancellationToken ct)
    {
        var list = new List<ReboundSignal>();
        var p = _params;

        var bySymbol = new Dictionary<int, List<(DateTime d, double o, double h, double l, double c, double v)>>();
        var names = new Dictionary<int, string>();

        // One request returns every bar up to asOf for all companies. Columns are read by
        // position: 0 id, 1 name, 2 date, then 3 to 7 fill the open, high, low, close and volume
        // slots of the tuple.
        using (var table = await MarketExplorerWinForms.Services.MarketDataApi.ReadTableAsync("api/rebound-strategy/bars?asOf=" + asOf.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), ct))
        using (var r = table.CreateDataReader())
        {
            while (await r.ReadAsync(ct))
            {
                // A null id becomes 0, so all such rows are grouped together under company 0.
                int compId = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0));
                // A row with a null in any of columns 1 to 7 is skipped whole, so clu's null check
                // is never reached from here.
                if (r.IsDBNull(1) || r.IsDBNull(2) || r.IsDBNull(3) || r.IsDBNull(4) || r.IsDBNull(5) || r.IsDBNull(6) || r.IsDBNull(7)) continue;
                var name = r.GetString(1)?.Trim(); // Symbol = Name
                var d = r.GetDateTime(2);
                var row = (d, clu(r, 3), clu(r, 4), clu(r, 5), clu(r, 6), clu(r, 7));
                // When one id carries several names, the last one read wins.
                names[compId] = name!;
                if (!bySymbol.TryGetValue(compId, out var lst)) { lst = new(); bySymbol[compId] = lst; }
                // Bars are appended in arrival order. Later code treats the last appended bar as
                // the newest session, relying on rows arriving in ascending date order.
                lst.Add(row);
            }
        }

        // Sadece son gün verisi olanlar
        var latest = bySymbol.Values.SelectMany(x => x).Select(x => x.d).DefaultIfEmpty(DateTime.MinValue).Max();

        // latest is the newest date across all companies, or MinValue if nothing was read. A
        // company whose last bar is older than that is skipped. The work runs on the thread pool,
        // and cancellation is checked once per company.
        return await Task.Run(() =>
        {
            foreach (var (compId, bars) in bySymbol)
            {
                ct.ThrowIfCancellationRequested();
                if (bars.Count == 0 || bars[^1].d != latest) continue;
                var sig = EvaluateRebound(names[compId], asOf, bars, p);
                if (sig != null) { sig.CompanyId = compId; list.Add(sig); }
            }
            return list;
        }, ct);
    }

    private ReboundSignal? EvaluateRebound(string symbol, DateTime asOf, List<(DateTime d, double o, double h, double l, double c, double v)> bars, ReboundParams p)
    {
        // Fewer than 60 bars yields null. With 60 or more, i is at least 59, which leaves room for
        // setups from index 55 onward, their prior bar and their lookback windows.
        if (bars == null || bars.Count < 60) return null;

        int i = bars.Count - 1;

        var (d0, _, _, _, c0, v0) = bars[i];
        // A bar dated today at UTC+3 is treated as an unfinished session whatever the hour. It can
        // still yield a signal, but never a confirmed one.
        bool isCompleteSession = d0.Date < DateTime.UtcNow.AddHours(3).Date;

        var closes = bars.Select(x => x.c).ToList();
        var highs  = bars.Select(x => x.h).ToList();
        var lows   = bars.Select(x => x.l).ToList();
        var vols   = bars.Select(x => x.v).ToList();

        double rsi = Indicators.CalculateRSI(closes, p.RsiPeriod);
        // The "prev" values are the same indicators computed with the last bar removed, giving a
        // one-step change for the momentum test.
        double prevRsi = Indicators.CalculateRSI(closes.Take(i).ToList(), p.RsiPeriod);
        double ema20 = Indicators.CalculateEMA(closes, 20);
        double ema50 = Indicators.CalculateEMA(closes, 50);
        double prevEma20 = Indicators.CalculateEMA(closes.Take(i).ToList(), 20);
        double atr = ATRLast(highs, lows, closes, p.AtrPeriod);
        // Rejects early on an unusable ATR or RSI, or when the last bar's turnover (close ×
        // volume) is below MinTurnover.
        if (!double.IsFinite(atr) || atr <= 0 || !double.IsFinite(rsi) || !double.IsFinite(prevRsi) || c0 * v0 < p.MinTurnover) return null;
        // Rejects only a clear downtrend: EMA20 below EMA50, EMA20 falling, and the close more
        // than one ATR below EMA20. If any one of the three fails, the stock passes.
        if (ema20 < ema50 && ema20 < prevEma20 && c0 < ema20 - atr) return null;

        // Averages the VolAvgPeriod bars just before the last one, so current volume is compared
        // with history that excludes it. For example, a period of 20 with i = 99 averages indices
        // 79 to 98. VolAvgPeriod must not exceed i.
        double volAvg = vols.Skip(i - p.VolAvgPeriod).Take(p.VolAvgPeriod).Average();
        double volRatio = volAvg > 0 ? v0 / volAvg : 0;
        double wpr = WilliamsRAt(highs, lows, closes, p.WprPeriod, i);
        double prevWpr = WilliamsRAt(highs, lows, closes, p.WprPeriod, i - 1);
        // Where the close sits in the last bar's range, from 0 at the low to 1 at the high. For
        // example, high 10, low 8, close 9.5 gives 0.75. A zero-range bar counts as 0.
        double closePosition = bars[i].h > bars[i].l ? (bars[i].c - bars[i].l) / (bars[i].h - bars[i].l) : 0.0;

        // Each candidate bar is used as the setup. It requires
        // (a) established support, (b) a hammer/bullish bar near that support,
        // (c) improved momentum, and (d) a stable trigger above the bar.
        int firstSetup = Math.Max(55, i - p.MaxSetupAge);
        // Setups run from the oldest allowed (MaxSetupAge bars back, never before 55) to the last
        // bar. A failed check moves on to the next bar, and the first full pass returns, so the
        // oldest valid setup wins.
        for (int setupIndex = firstSetup; setupIndex <= i; setupIndex++)
        {
            var setupBar = bars[setupIndex];
            var priorBar = bars[setupIndex - 1];
            var analysisCloses = closes.Take(setupIndex + 1).ToList();
            // ATR comes from bars before the setup, so the setup candle's own range does not widen
            // the tolerances it is judged by.
            double setupAtr = ATRLast(highs.Take(setupIndex).ToList(), lows.Take(setupIndex).ToList(), closes.Take(setupIndex).ToList(), p.AtrPeriod);
            if (setupAtr <= 0 || !double.IsFinite(setupAtr)) continue;

            // The support search sees lows through the setup bar, but only earlier swing lows can
            // become the level.
            var support = FindConfirmedSupport(lows.Take(setupIndex + 1).ToList(), setupBar.c, setupAtr);
            double supportLevel = support.level;
            // The close must be at or above support, with the low within half an ATR either side.
            // For example, support 10 with ATR 0.4 needs a low between 9.8 and 10.2.
            bool nearSupport = supportLevel > 0 && setupBar.c >= supportLevel && setupBar.l <= supportLevel + 0.5 * setupAtr && setupBar.l >= supportLevel - 0.5 * setupAtr;
            double setupRange = setupBar.h - setupBar.l;
            // A rising candle whose close sits in the top 35% of its range.
            bool bullishCandle = setupRange > 0 && setupBar.c > setupBar.o && (setupBar.c - setupBar.l) / setupRange >= 0.65;
            double body = Math.Abs(setupBar.c - setupBar.o);
            // The lower wick, from the lower of open and close down to the low, must be at least
            // the body and at least 30% of the range.
            bool lowerWickRejection = Math.Min(setupBar.o, setupBar.c) - setupBar.l >= Math.Max(body, setupRange * 0.30);
            bool bullishEngulfing = priorBar.c < priorBar.o && setupBar.o <= priorBar.c && setupBar.c >= priorBar.o;
            var setupBb = BollingerLast(closes.Take(setupIndex).ToList(), p.BbPeriod, p.BbStdDev);
            // Bands come from closes before the setup bar. With too little data SMA and StdDev
            // return 0, the lower band is 0, and this test cannot pass for positive prices.
            bool bollingerRecovery = setupBar.l <= setupBb.lower && setupBar.c > setupBb.lower;
            // Needs support proximity, a bullish candle and at least one of the three reversal
            // patterns.
            if (!nearSupport || !bullishCandle || (!lowerWickRejection && !bullishEngulfing && !bollingerRecovery)) continue;

            double setupRsi = Indicators.CalculateRSI(analysisCloses, p.RsiPeriod);
            double priorRsi = Indicators.CalculateRSI(closes.Take(setupIndex).ToList(), p.RsiPeriod);
            // RSI must rise on the setup bar compared with the bar before it.
            if (!double.IsFinite(setupRsi) || !double.IsFinite(priorRsi) || setupRsi <= priorRsi) continue;

            // For example, a setup high of 10 with EntryBufferPct 0.001 gives an entry of 10.01.
            double entry = setupBar.h * (1 + p.EntryBufferPct); // permanent trigger, not a daily-refreshing level
            double stop = Math.Min(supportLevel, setupBar.l) - p.StopBufferAtr * setupAtr;
            // A stop at or below zero, or any later bar whose low reached the stop, discards this
            // setup as already broken.
            if (stop <= 0 || bars.Skip(setupIndex + 1).Any(x => x.l <= stop)) continue;

            // Positive when the close is above the trigger: a close of 10.1 against an entry of 10
            // gives 1.0. A close below entry gives a negative value, which never fails the chase
            // limit.
            double chasePct = (c0 / entry - 1) * 100;
            if (chasePct > p.MaxChasePct || c0 < supportLevel || c0 <= stop) continue;

            // Risk is measured from the higher of trigger and close, so a stock already above its
            // trigger gets no credit for the cheaper entry. For example, entry 10, close 10.2,
            // stop 9.6 gives risk 0.6, about 5.9%.
            double priceRisk = Math.Max(entry, c0) - stop;
            if (priceRisk <= 0 || priceRisk / Math.Max(entry, c0) > p.MaxStopPct) continue;
            var resistances = new List<double>();
            // Collects swing highs from up to 60 bars before the setup until two bars before it
            // that lie above the valuation price. A peak within 0.2 ATR of one already kept is
            // dropped, so the earlier of two close peaks stands for both.
            for (int j = Math.Max(2, setupIndex - 60); j <= setupIndex - 2; j++)
                if (highs[j] > highs[j - 1] && highs[j] >= highs[j + 1] && highs[j] > Math.Max(entry, c0) && !resistances.Any(x => Math.Abs(x - highs[j]) < setupAtr * 0.2)) resistances.Add(highs[j]);
            resistances.Sort();
            if (resistances.Count == 0) continue; // no verifiable first target
            // After the ascending sort, the nearest overhead peak becomes the first target.
            double tp1 = resistances[0];
            double rewardAtTp1 = tp1 - Math.Max(entry, c0);
            // For example, valuation 10, risk 0.5 and tp1 10.7 give a reward of 0.7 and a ratio of
            // 1.4.
            if (rewardAtTp1 / priceRisk < p.MinRewardRisk) continue;
            bool hasSecondResistance = resistances.Count > 1;
            // Without a second peak, tp2 is the larger of valuation + 2R and tp1 + 0.5R. Valuation
            // 10, risk 0.5 and tp1 10.7 give max(11, 10.95) = 11.
            double tp2 = hasSecondResistance
                ? resistances[1]
                : Math.Max(Math.Max(entry, c0) + 2 * priceRisk, tp1 + priceRisk * 0.5);

            // Measured on the last bar, not the setup bar: RSI and Williams %R must both exceed
            // their previous-bar values.
            bool momentum = rsi > prevRsi && wpr > prevWpr;
            // The setup bar cannot confirm its own trigger. A later bar must close at or above
            // entry.
            bool triggerConfirmed = i > setupIndex && c0 >= entry;
            bool volumeSurge = volRatio >= p.VolSurgeFactor;
            // Confirmation also requires a finished session and a close in the top 35% of the last
            // bar's range.
            bool confirmed = isCompleteSession && triggerConfirmed && momentum && volumeSurge && closePosition >= 0.65;

            // The base of 20 plus the unconditional 15 gives a floor of 35 and a ceiling of 100.
            // For example, two touches, momentum and trigger without volume or the EMA condition
            // give 20+10+15+15+15 = 75.
            int score = 20;
            if (support.touches >= 2) score += 10;
            score += 15; // Nến tăng tại vùng hỗ trợ
            if (momentum) score += 15;
            if (volumeSurge) score += 15;
            if (triggerConfirmed) score += 15;
            if (bars[i].c >= ema20 && ema20 >= prevEma20) score += 10;
            // A low score moves on to the next, newer setup instead of rejecting the stock
            // outright.
            if (score < p.MinScore) continue;

            var notes = new List<string>
            {
                $"دعم سابق {supportLevel:0.00}؛ عدد القيعان المتقاربة {support.touches}",
                bullishEngulfing ? "ابتلاع شرائي" : (lowerWickRejection ? "رفض سعري بفتيل سفلي" : "استعادة الحد السفلي لبولينجر"),
                $"تفعيل ثابت من قمة إعداد {setupBar.d:yyyy-MM-dd}؛ العمر {i - setupIndex} جلسة",
                $"الحجم ×{volRatio:0.00} من متوسط 20 جلسة سابقة (لا يشمل الحالية)",
                hasSecondResistance ? "الهدفان مقاومتان تاريخيتان" : "الهدف الأول مقاومة تاريخية؛ الثاني امتداد حسابي وليس مقاومة مثبتة",
                $"العائد/المخاطرة من سعر تقييم {Math.Max(entry, c0):0.00}؛ الوقف فني دون تقريبه اصطناعيا"
            };
            if (!triggerConfirmed) notes.Add("بانتظار إغلاق جلسة لاحقة فوق التفعيل");
            if (!volumeSurge) notes.Add("الحجم أقل من شرط التأكيد");
            if (!momentum) notes.Add("الزخم لم يستكمل التأكيد");
            if (closePosition < 0.65) notes.Add("الإغلاق ليس في أعلى 35% من نطاق الجلسة");
            if (!isCompleteSession) notes.Add("شمعة اليوم غير معتمدة للإغلاق؛ الإشارة قابلة للإلغاء");

            // CompanyId is left unset here and filled in by ScanReboundsAsync.
            return new ReboundSignal
            {
                Symbol = symbol,
                Date = bars[i].d,
                Close = c0,
                SetupDate = setupBar.d,
                SetupAge = i - setupIndex,
                DataState = isCompleteSession ? "أرشيف جلسة سابقة" : "أرشيف اليوم — غير نهائي",
                Entry = entry,
                Stop = stop,
                Tp1 = tp1,
                Tp2 = tp2,
                Score = score,
                StopPct = priceRisk / Math.Max(entry, c0) * 100,
                Support = supportLevel,
                SupportTouches = support.touches,
                OpportunityState = confirmed ? "ارتداد مؤكد — قريب" : triggerConfirmed ? "تجاوز التفعيل — ناقص تأكيد" : "مراقبة ارتداد مبكر",
                Confirmation = confirmed ? "مؤكد" : (!isCompleteSession ? "قيد التكوين" : "غير مكتمل"),
                Confidence = score >= 85 ? "قوي" : score >= 70 ? "جيد" : "متوسط",
                RiskLevel = priceRisk / Math.Max(entry, c0) <= 0.025 ? "محدودة نسبيا" : "مرتفعة نسبيا",
                ChangePct = (bars[i].c / bars[i - 1].c - 1) * 100,
                Rsi = rsi,
                VolumeRatio = volRatio,
                DistanceToEntryPct = chasePct,
                Notes = string.Join(" | ", notes)
            };
        }
        // No setup in the window passed every check.
        return null;
    }

    // ─── Support is the highest prior swing low not far above the close, with its count of nearby swing lows ───
    private static (double level, int touches) FindConfirmedSupport(List<double> lows, double currentClose, double atr, int lookback = 50)
    {
        // Fewer than 8 lows or a non-positive ATR returns (0, 0), which callers treat as no
        // support.
        if (lows == null || lows.Count < 8 || atr <= 0) return (0, 0);
        int current = lows.Count - 1;
        // Starts at most lookback bars back, never at index 0, because a swing low compares
        // against the previous value.
        int first = Math.Max(1, current - lookback);
        // For example, ATR 0.2 and close 50 give max(0.07, 0.2) = 0.2.
        double tolerance = Math.Max(atr * 0.35, currentClose * 0.004);
        double best = 0;
        int bestTouches = 0;
        // Indices current - 1 and current are never candidates or touches, so the level always
        // comes from before the bar under test and its predecessor.
        for (int i = first; i < current - 1; i++)
        {
            if (!(lows[i] < lows[i - 1] && lows[i] <= lows[i + 1])) continue;
            double candidate = lows[i];
            // A candidate more than 0.3 ATR above the close is ignored, so the level sits under or
            // just around the close.
            if (candidate <= 0 || candidate > currentClose + atr * 0.3) continue;
            int touches = 0;
            int lastTouch = -3;
            for (int j = first; j < current - 1; j++)
            {
                // Counts swing lows within tolerance of the candidate, including the candidate
                // itself, with at least two bars between counted touches.
                if (lows[j] < lows[j - 1] && lows[j] <= lows[j + 1] && Math.Abs(lows[j] - candidate) <= tolerance && j - lastTouch >= 2)
                {
                    touches++;
                    lastTouch = j;
                }
            }
            // A higher level wins. A level within tolerance of the current best replaces it only
            // with more touches, which can move best lower. For example, best 10.0 with 1 touch
            // and tolerance 0.2: a candidate at 9.9 with 3 touches replaces it.
            if (touches >= 1 && (candidate > best || (Math.Abs(candidate - best) <= tolerance && touches > bestTouches)))
            {
                best = candidate;
                bestTouches = touches;
            }
        }
        return (best, bestTouches);
    }

    private static double SMA(List<double> v, int period)
    {
        // Returns 0 when there are fewer than period values or period is not positive.
        if (v == null || v.Count < period || period <= 0) return 0;
        return v.Skip(v.Count - period).Take(period).Average();
    }

private static double StdDev(List<double> v, int period)
{
    // Population standard deviation (dividing by the count) of the last period values, or 0 when
    // there are too few.
    if (v == null || v.Count < period || period <= 0) return 0;
    var window = v.Skip(v.Count - period).Take(period).ToList();
    var mean = window.Average();
    var sum = window.Average(x => (x - mean) * (x - mean));
    return Math.Sqrt(sum);
}

    private static (double middle, double upper, double lower) BollingerLast(List<double> closes, int period, double k)
    {
        // Bands are k standard deviations either side of the simple moving average of the last
        // period closes.
        var mid = SMA(closes, period);
        var sd = StdDev(closes, period);
        return (mid, mid + k * sd, mid - k * sd);
    }    private static double ATRLast(List<double> highs, List<double> lows, List<double> closes, int period)
    {
        // A plain average of true range over the last period bars, not a smoothed one. It needs
        // period + 1 values so every bar has a previous close, and otherwise returns 0.
        if (highs.Count < period + 1) return 0;
        var trs = new List<double>(period);
        int start = highs.Count - period;
        for (int i = start; i < highs.Count; i++)
        {
            double prevClose = i - 1 >= 0 ? closes[i - 1] : closes[i];
            // The largest of high minus low and the distances of high and low from the previous
            // close.
            double tr = Math.Max(highs[i] - lows[i], Math.Max(Math.Abs(highs[i] - prevClose), Math.Abs(lows[i] - prevClose)));
            trs.Add(tr);
        }
        return trs.Average();
    }

    // Williams %R at a specific index (not just last)
    private static double WilliamsRAt(List<double> highs, List<double> lows, List<double> closes, int period, int index)
    {
        // An index outside the list returns 0.
        if (index < 0 || index >= highs.Count) return 0;
        int start = Math.Max(0, index - period + 1);
        var hh = highs.Skip(start).Take(index - start + 1).Max();
        var ll = lows.Skip(start).Take(index - start + 1).Min();
        var c = closes[index];
        // Ranges from -100 at the window low to 0 at the high. For example, high 12, low 8, close
        // 11 gives -25. A flat window returns 0.
        if (hh == ll) return 0;
        return (hh - c) / (hh - ll) * -100.0;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }
    #region Form Designer

private void InitializeComponent()
    {
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1100, 700);
            Name = "ReboundStrategyForm";
            Text = "📈 استراتيجية الارتداد المبكر";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ResumeLayout(false);
    }
#endregion
        /// <summary>
        /// Wraps the value in double quotes and doubles any embedded quote, so ab"c becomes
        /// "ab""c". Null becomes an empty quoted field.
        /// </summary>
        internal static string clt(string value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
        internal static double clu(System.Data.Common.DbDataReader rr, int idx)
        {
            var v = rr.GetValue(idx);
            if (v == DBNull.Value) throw new InvalidOperationException($"NULL at column #{idx}");
            return Convert.ToDouble(v);
        }
}
