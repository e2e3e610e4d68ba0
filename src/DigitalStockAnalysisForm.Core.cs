/*
 * Builds the layout of the single-stock digital analyzer and holds the state that its handlers
 * share. The constructor stacks seven rows: a title, a tool strip, price and market cards, the
 * BuildDashboard area, a follow-up panel with entry, quantity and ownership inputs over eight
 * result cards, a tab set, and a status line. Button handlers read fields such as snapshot,
 * analysis, stale and busy before calling Render, FreezeTargets, CaptureReference or
 * SaveFollowPlan. When the form is shown it runs SearchAsync and then starts a 15-second timer
 * that calls RefreshAsync. FormClosed calls ReleaseResources.
 */
using System.Runtime.InteropServices;
using Timer = System.Windows.Forms.Timer;

namespace MarketExplorerWinForms;

// المحلل الرقمي لسهم واحد: الحقول والمنشئ وتخطيط النافذة؛ بقية الأجزاء في ملفات DigitalStockAnalysisForm الأخرى.
public partial class DigitalStockAnalysisForm : Form
{
    const string VolumeColumn = "VOLUME";
    private System.ComponentModel.IContainer components = null!;

    /// <summary>
    /// The current reading and the analysis are kept beside the previous ones. fetchedAt and
    /// previousFetchedAt hold their times.
    /// </summary>
    Snapshot? snapshot, previousSnapshot;
    Analysis? analysis, previousAnalysis;
    HistoryData? historical;
    /// <summary>
    /// While restoringPlan is true, the ValueChanged and CheckedChanged handlers of entry, quantity
    /// and own return at once. Code that sets those inputs itself uses it to avoid re-entering
    /// FreezeTargets, SaveFollowPlan or Render.
    /// </summary>
    bool stale, busy, closing, planEstablished, referenceSet, restoringPlan, planStorageBlocked, resourcesReleased, darkTheme;
    /// <summary>
    /// Null whenever the entry box holds zero. Otherwise it equals the entry value the user typed
    /// or adopted.
    /// </summary>
    decimal? fixedEntry;
    DateTime? observedStop;
    DateTime fetchedAt, previousFetchedAt, historyCheckedUtc, planAt, referenceAt;
    int revision;
    string activeSymbol = "", historyError = "", changeText = "بانتظار قراءة ثانية للمقارنة.", planStorageMessage = "", lastSavedPlan = "", selectedQuestion = "ماذا أفعل الآن؟";
    Level? referenceSupport, referenceResistance;
    List<Level> fixedTargets = new();
    /// <summary>
    /// Keyed by target price. Each distinct price maps to one time.
    /// </summary>
    readonly Dictionary<decimal, DateTime> observedTargets = new();
    readonly List<string> events = new();
    Color surfaceColor = Color.White, ink = Color.FromArgb(27, 48, 72);
    readonly Timer timer;
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// The initial and maximum count are both 1, so at most one caller holds the gate at a time.
    /// </summary>
    readonly SemaphoreSlim queryGate = new(1, 1);

    readonly TextBox search = new() { Width = 120, Font = new Font("Segoe UI", 12f, FontStyle.Bold), Margin = new Padding(5, 8, 5, 5) };
    /// <summary>
    /// Prices up to 1,000,000 with two decimals. Setting Value above Maximum throws, which is why
    /// the adopt-price button clamps first.
    /// </summary>
    readonly NumericUpDown entry = new() { Maximum = 1000000, DecimalPlaces = 2, Increment = 0.01M, Width = 110, Margin = new Padding(5, 8, 5, 5) };
    /// <summary>
    /// DecimalPlaces keeps its default of 0, so quantities are whole numbers up to 100,000,000.
    /// </summary>
    readonly NumericUpDown quantity = new() { Maximum = 100000000, Width = 110, Margin = new Padding(5, 8, 5, 5) };
    readonly CheckBox own = new() { Text = "أملك هذا السهم", AutoSize = true, Margin = new Padding(8, 12, 8, 4) };
    readonly Label title = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 15f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight, Text = "مستكشف السوق | المحلل الرقمي" };
    readonly Label status = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Text = "جاهز" };
    readonly Label followStatus = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight };
    readonly Label chartSummary = new(), answer = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopRight, Padding = new Padding(10), Font = new Font("Segoe UI", 11f) };
    readonly Label priceCard = new(), scoreCard = new(), stateCard = new();
    /// <summary>
    /// Six market value labels plus eight value labels and eight detail labels for the follow
    /// cards. The constructor creates all of them while building the cards.
    /// </summary>
    readonly Label[] marketCards = new Label[6], followValues = new Label[8], followDetails = new Label[8];
    readonly SessionChart breakoutChart = new(), waveChart = new() { IsWave = true };
    readonly DataGridView evidence = new(), levels = new();
    readonly RichTextBox sessionComparison, overview, tradingRange, waves, plan, changes, history;

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    static extern IntPtr SendMessageNative(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);

    // رسالة تمرير مربع القراءة؛ خارج ويندوز (Mono) لا توجد user32 فيبقى موضع التمرير كما هو.
    static IntPtr SendReadingMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam)
    {
        // Only the two native-loading exceptions are swallowed. Any other exception from the call
        // propagates to the caller.
        try { return SendMessageNative(handle, message, wParam, lParam); }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { return IntPtr.Zero; }
    }

    public DigitalStockAnalysisForm(string symbol)
    {
        // The timer below is registered in components, so disposing that container also disposes
        // the timer.
        InitializeComponent();
        Text = "مستكشف السوق | المحلل الرقمي"; RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
        Font = new Font("Segoe UI", 10f); StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1420, 940); MinimumSize = new Size(1100, 760);
        // The text boxes must exist before the tab pages are built further down, since the
        // readonly fields are only assignable here.
        sessionComparison = Box(); overview = Box(); tradingRange = Box(); waves = Box(); plan = Box(); changes = Box(); history = Box();
        timer = new Timer(components) { Interval = 15000 };
        // Ticks every 15,000 ms and call RefreshAsync without an argument, while the "refresh now"
        // button passes true.
        timer.Tick += async (_, _) => await RefreshAsync();

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(10) };
        // Heights are 44, 50 and 132 px, then a 52% dashboard row, a 150 px follow panel, a 48%
        // tab row and a 28 px status line. The two percentage rows share the leftover height in a
        // 52:48 ratio.
        foreach (var row in new[] { new RowStyle(SizeType.Absolute, 44), new RowStyle(SizeType.Absolute, 50), new RowStyle(SizeType.Absolute, 132), new RowStyle(SizeType.Percent, 52), new RowStyle(SizeType.Absolute, 150), new RowStyle(SizeType.Percent, 48), new RowStyle(SizeType.Absolute, 28) }) root.RowStyles.Add(row);
        root.Controls.Add(title, 0, 0);

        var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        // Only Enter starts a search. SuppressKeyPress keeps the key from reaching the text box.
        search.KeyDown += async (_, e) => { if (e.KeyCode != Keys.Enter) return; e.SuppressKeyPress = true; await SearchAsync(); };
        tools.Controls.Add(search);
        tools.Controls.Add(Button("تحليل السهم", async (_, _) => await SearchAsync()));
        tools.Controls.Add(Button("تحديث الآن", async (_, _) => await RefreshAsync(true)));
        // Does nothing when there is no analysis or the data is stale. Otherwise it captures a new
        // reference, logs it and redraws.
        tools.Controls.Add(Button("تجديد مرجع المراقبة", (_, _) => { if (analysis == null || stale) return; CaptureReference(); Log("تجديد مرجع المراقبة."); Render(); }));
        tools.Controls.Add(Button("حفظ الشارتين", (_, _) => SaveCharts()));
        tools.Controls.Add(Button("حفظ التقرير", (_, _) => SaveReport()));
        tools.Controls.Add(Button("الوضع الداكن / الفاتح", (_, _) => { darkTheme = !darkTheme; ApplyTheme(); }));
        root.Controls.Add(tools, 0, 1);

        var cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 9, RowCount = 1, Margin = new Padding(0) };
        // The first three columns take 16% each (48%). The six market cards split the remaining
        // 52%, about 8.67% each, so the widths total 100%.
        for (int i = 0; i < 9; i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, i < 3 ? 16f : 52f / 6f));
        // These three labels fill the first three cells, so the market cards follow in columns 3
        // to 8.
        foreach (var card in new[] { priceCard, scoreCard, stateCard }) { card.Dock = DockStyle.Fill; card.Font = new Font("Segoe UI", 11f, FontStyle.Bold); card.TextAlign = ContentAlignment.MiddleCenter; card.Margin = new Padding(4); cards.Controls.Add(card); }
        string[] market = { "الافتتاح", "الإغلاق / آخر سعر", "الأعلى", "الأدنى", "السيولة اليومية", "حجم التداول" };
        // Each marketCards slot is assigned inside the call, and the six captions match the array
        // length.
        for (int i = 0; i < marketCards.Length; i++) cards.Controls.Add(Card(market[i], marketCards[i] = new Label(), null));
        root.Controls.Add(cards, 0, 2);
        root.Controls.Add(BuildDashboard(), 0, 3);

        var follow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, RowCount = 3, Margin = new Padding(0) };
        follow.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); follow.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); follow.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        for (int i = 0; i < 8; i++) follow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12.5f));
        var inputs = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        inputs.Controls.Add(new Label { Text = "سعر الدخول", AutoSize = true, Margin = new Padding(5, 12, 2, 4) }); inputs.Controls.Add(entry);
        inputs.Controls.Add(new Label { Text = "الكمية", AutoSize = true, Margin = new Padding(5, 12, 2, 4) }); inputs.Controls.Add(quantity);
        inputs.Controls.Add(own);
        // Ignored without a snapshot, or while stale or busy. restoringPlan is raised so the entry
        // handler skips its own work. fixedEntry, FreezeTargets and Render then run once. For
        // example, a last price of 1,250,000 is clamped to 1,000,000.
        inputs.Controls.Add(Button("اعتماد السعر الحالي", (_, _) => { if (snapshot == null || stale || busy) return; restoringPlan = true; entry.Value = Math.Min(entry.Maximum, snapshot.Last); restoringPlan = false; fixedEntry = entry.Value; FreezeTargets(); Render(); }));
        follow.Controls.Add(inputs, 0, 0); follow.SetColumnSpan(inputs, 8);
        string[] captions = { "سعر الدخول", "السعر الحالي", "الربح / الخسارة", "التغير من الدخول", "الوقف", "الهدف الأول", "الهدف الثاني", "قيمة المركز" };
        // Card i goes into column i of the middle row, with a value label and a detail label.
        for (int i = 0; i < 8; i++) follow.Controls.Add(Card(captions[i], followValues[i] = new Label(), followDetails[i] = new Label()), i, 1);
        follow.Controls.Add(followStatus, 0, 2); follow.SetColumnSpan(followStatus, 8);
        root.Controls.Add(follow, 0, 4);
        // Typing 0 clears fixedEntry. Any positive value becomes the fixed entry and re-freezes
        // the targets.
        entry.ValueChanged += (_, _) => { if (restoringPlan) return; fixedEntry = entry.Value > 0 ? entry.Value : null; FreezeTargets(); Render(); };
        quantity.ValueChanged += (_, _) => { if (restoringPlan) return; SaveFollowPlan(); Render(); };
        own.CheckedChanged += (_, _) => { if (restoringPlan) return; SaveFollowPlan(); Render(); };

        var tabs = new TabControl { Dock = DockStyle.Fill, RightToLeftLayout = true };
        var questions = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        questions.Items.AddRange(new object[] { "ماذا أفعل الآن؟", "هل الدخول مناسب؟", "لماذا هذا التقييم؟", "متى تتغير النظرة؟", "أين المخاطرة؟", "ما الذي تغير؟" });
        questions.SelectedIndex = 0;
        // The field's initial text matches item 0, so the selection and selectedQuestion agree
        // before any change.
        questions.SelectedIndexChanged += (_, _) => { selectedQuestion = (string)questions.SelectedItem!; RenderAnswer(); };
        var guide = new Panel { Dock = DockStyle.Fill }; guide.Controls.Add(answer); guide.Controls.Add(questions);
        // Each set of column weights adds up to 100.
        ConfigureGrid(evidence, new[] { "العنصر", "القيمة", "النقاط", "الشرح" }, new[] { 22f, 16f, 12f, 50f });
        ConfigureGrid(levels, new[] { "المستوى", "السعر", "الموقع", "المسافة" }, new[] { 40f, 20f, 20f, 20f });
        foreach (var grid in new[] { evidence, levels }) { grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.RowHeadersVisible = false; grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells; grid.BorderStyle = BorderStyle.None; }
        foreach (var (name, control) in new (string, Control)[] { ("الملخص", overview), ("التوجيه", guide), ("أسباب التقييم", evidence), ("المستويات", levels), ("النطاق والتاريخ", tradingRange), ("الموجات", waves), ("خطة المتابعة", plan), ("مقارنة التحديثات", changes), ("سجل المتابعة", history) })
        {
            var page = new TabPage(name); control.Dock = DockStyle.Fill; page.Controls.Add(control); tabs.TabPages.Add(page);
        }
        root.Controls.Add(tabs, 0, 5);
        root.Controls.Add(status, 0, 6);
        Controls.Add(root);

        // Runs before the first search, so its Render call sees no snapshot yet.
        ApplyTheme();
        search.Text = (symbol ?? "").Trim();
        // The timer starts only after the first search finishes, and only if the form has not
        // begun closing during it.
        Shown += async (_, _) => { await SearchAsync(); if (!closing) timer.Start(); };
        FormClosed += (_, _) => ReleaseResources();
    }

    Button Button(string text, EventHandler click)
    {
        var button = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10f, FontStyle.Bold), Margin = new Padding(5, 8, 5, 5), Cursor = Cursors.Hand };
        button.Click += click;
        return button;
    }

    RichTextBox Box() => new() { ReadOnly = true, BorderStyle = BorderStyle.None, RightToLeft = RightToLeft.Yes, DetectUrls = false, Font = new Font("Segoe UI", 10.5f), WordWrap = true };

    // بطاقة: عنوان ثابت وقيمة وتفصيل اختياري.
    static Control Card(string caption, Label value, Label? detail)
    {
        // Two rows without a detail label and three with one. ApplyTheme relies on this
        // one-column, 2-or-3-row shape to recognise card contents.
        var card = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = detail == null ? 2 : 3, Margin = new Padding(4) };
        card.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 9f) });
        value.Dock = DockStyle.Fill; value.TextAlign = ContentAlignment.MiddleCenter; value.Font = new Font("Segoe UI", 12f, FontStyle.Bold); value.Text = "—";
        card.Controls.Add(value);
        if (detail != null) { detail.Dock = DockStyle.Fill; detail.TextAlign = ContentAlignment.MiddleCenter; detail.Font = new Font("Segoe UI", 8.5f); card.Controls.Add(detail); }
        return card;
    }

    // الثيم: خلفية النافذة، وسطح البطاقات والنصوص والجداول والشارتين.
    void ApplyTheme()
    {
        surfaceColor = darkTheme ? Color.FromArgb(31, 42, 56) : Color.White;
        ink = darkTheme ? Color.FromArgb(229, 236, 246) : Color.FromArgb(27, 48, 72);
        BackColor = darkTheme ? Color.FromArgb(22, 29, 39) : Color.FromArgb(241, 245, 250); ForeColor = ink;
        void Walk(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                // Inputs, buttons, anything inside a one-column 2- or 3-row card table, and labels
                // placed directly in the nine-column strip get the surface colour. Everything else
                // except a SessionChart takes the form background. Charts are themed through
                // DarkTheme below.
                if (control is RichTextBox or TextBox or NumericUpDown or ComboBox or System.Windows.Forms.Button || control.Parent is TableLayoutPanel { RowCount: 2 or 3, ColumnCount: 1 } || control is Label { Parent: TableLayoutPanel { ColumnCount: 9 } }) { control.BackColor = surfaceColor; }
                else if (control is not SessionChart) control.BackColor = BackColor;
                control.ForeColor = ink;
                if (control is DataGridView grid) { grid.BackgroundColor = surfaceColor; grid.DefaultCellStyle.BackColor = surfaceColor; grid.DefaultCellStyle.ForeColor = ink; grid.AlternatingRowsDefaultCellStyle.BackColor = darkTheme ? Color.FromArgb(38, 50, 66) : Color.FromArgb(246, 249, 252); }
                // The recursion is depth-first, so nested panels and card contents are coloured
                // too.
                Walk(control);
            }
        }
        Walk(this);
        // Set after the walk, so this colour wins over the one the walk assigned.
        chartSummary.BackColor = darkTheme ? Color.FromArgb(38, 52, 70) : Color.FromArgb(232, 242, 251);
        breakoutChart.DarkTheme = waveChart.DarkTheme = darkTheme;
        // Invalidate makes both charts repaint with the new DarkTheme value.
        breakoutChart.Invalidate(); waveChart.Invalidate();
        Render();
    }
}
