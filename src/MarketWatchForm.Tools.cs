/*
 * Builds the tool area stacked at the top of the main window, laid out in one four-row
 * TableLayoutPanel: a theme selector row, a scrolling status ticker, one tab page of buttons per
 * tool group, and a horizontal track bar for the market grid. InitializeMarketTools creates these
 * controls and wires their events. OpenOrActivateForm, used by OpenEarlyLaunchRadar, brings
 * forward a live window with the same Name instead of making a second one. The theme is held in
 * marketDark and painted recursively by ApplyMarketTheme. ResizeMarketToolsTabs sizes the tab row
 * from how many lines of buttons the selected tab needs.
 */
using System.Data;
using MarketExplorerWinForms.Helpers;

namespace MarketExplorerWinForms
{
    public partial class MarketWatchForm
    {
        private readonly ComboBox marketThemeSelector = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        private readonly Label marketStatus = new() { AutoSize = true };
        /// <summary>
        /// True only while SyncMarketThemeSelector is setting the selector index from
        /// ThemeManager's current theme.
        /// </summary>
        private bool syncingMarketTheme;
        /// <summary>
        /// Taken from ThemeManager when the form is constructed; ApplyMarketTheme reads it to
        /// choose dark or light colours.
        /// </summary>
        private bool marketDark = ThemeManager.IsDark;

        // منطقة الأدوات: شريط الحالة المتحرك، تبويبات الأدوات مجمعة حسب نوعها، وشريط التمرير الأفقي لجدول السوق.
        private void InitializeMarketTools()
        {
            btnReboundMonitor = ToolButton("🔁 مراقب الارتداد الثلاثي", OpenReboundMonitor);
            btnLiquidityMonitor = ToolButton("💧 مراقب اختراقات السيولة", OpenLiquidityMonitor);
            btnEarlyLaunchRadar = ToolButton("🚀 رادار الانطلاق المبكر", OpenEarlyLaunchRadar);
            btnVolumeProfile = ToolButton("📊 ملف الحجم", OpenVolumeProfileScanner);
            var btnAdmin = ToolButton("👥 إدارة المستخدمين", OpenAdminUsers);
            // Session.IsAdmin is read when the area is built; nothing in this method changes the
            // button's visibility afterwards.
            btnAdmin.Visible = Session.IsAdmin;

            // tabs must exist before the AddToolsTab calls below, since that method adds its pages
            // to this field.
            tabs = new TabControl { Dock = DockStyle.Fill, RightToLeft = RightToLeft.Yes, RightToLeftLayout = true };
            AddToolsTab("📡 الرادارات",
                ToolButton("🧭 رادار مستكشف", OpenExplorerRadar), ToolButton("📈 رادار الارتداد", OpenReboundRadar), btnReboundMonitor,
                ToolButton("⤴️ ارتداد قاع 20 جلسة", OpenRebound20), ToolButton("🛡️ استراتيجية الارتداد", OpenReboundStrategy),
                ToolButton("🔻 راصد القيعان والسيولة", OpenLowLiquidityRadar), ToolButton("🧬 رادار الاتجاه التكيفي", OpenAdaptiveTrendRadar),
                ToolButton("🌊 رادار موجات إليوت", OpenElliottImpulseRadar), ToolButton("🎯 رادار السحب و CISD", OpenSweepCisdRadar),
                ToolButton("🔷 الرادار التوافقي", OpenHarmonicRadar), btnEarlyLaunchRadar);
            AddToolsTab("🔍 الماسحات",
                ToolButton("⏱️ ماسح ما قبل الحركة", OpenPreMoveScanner), ToolButton("⏱️ ماسح ما قبل الحركة (الأدوات)", OpenPreMoveScannerFromTools),
                ToolButton("🧩 الماسح متعدد الاستراتيجيات", OpenMultiStrategyScanner), ToolButton("📋 قارئ الفلاتر", OpenFilterReader),
                ToolButton("🕯️ التحكم بالشموع", OpenCandleControl), ToolButton("🕯️ التحكم بالشموع (الأدوات)", OpenCandleControlFromTools),
                ToolButton("🟢 الأنماط الصاعدة", OpenBullishPatterns), ToolButton("〽️ قائمة ولفي", OpenWolfeWatchlist),
                ToolButton("🔍 مستكشف الاختراقات", OpenBreakoutExplorer), ToolButton("🌐 ماسح موجات السوق", OpenMarketWaveScanner),
                ToolButton("⛰️ القمم والقيعان", OpenPeaksValleys), ToolButton("🗂️ عرض المستكشف المصفى", OpenExplorerFilteredView),
                ToolButton("⚡ المضارب المحترف", OpenScalperPro), ToolButton("🤖 روبوت فرص المضاربة", OpenScalpingOpportunityRobot),
                ToolButton("🥊 المضارب", OpenAlModareb), ToolButton("📐 كاشف النماذج الفنية", OpenChartPatternDetector),
                ToolButton("🧪 مختبر إشارات الشموع", OpenCandleSignalLab));
            AddToolsTab("📐 الاتجاه وفيبوناتشي",
                ToolButton("📉 محلل الاتجاه", OpenTrendAnalyzer), ToolButton("🌀 محلل فيبو والاتجاه", OpenFiboTrendAnalyzer),
                ToolButton("🌀 فلتر فيبوناتشي إليوت", OpenFibonacciElliottFilter), ToolButton("🏗️ هيكل فيبوناتشي", OpenFibonacciStructure),
                ToolButton("🎚️ مناطق فيبوناتشي", OpenFibonacciZones), ToolButton("🧱 كسر هيكل السوق", OpenMarketStructureBreak),
                ToolButton("📆 KSTS اليومي", OpenKstsDaily), ToolButton("🔯 أدوات جان", OpenGannForm));
            AddToolsTab("💧 السيولة",
                btnLiquidityMonitor, ToolButton("🌊 موجة السيولة 15 دقيقة", OpenLiquidityWave15), ToolButton("🪨 أرضية السيولة", OpenLiquidityFloor),
                btnVolumeProfile, ToolButton("🧠 ذاكرة السوق", OpenMarketHistory), ToolButton("📦 نطاق وايكوف", OpenWyckoffRange));
            AddToolsTab("💼 المحافظ والحساب",
                ToolButton("⭐ محفظتي", OpenMyPortfolio), ToolButton("💼 المحفظة الذكية", OpenSmartPortfolio),
                ToolButton("🤝 المستشار الذكي للتداول", OpenSmartTradingAdvisor), btnAdmin);

            // Item order is the mapping: index 0 means dark and index 1 light, here and in
            // SyncMarketThemeSelector.
            marketThemeSelector.Items.AddRange(new object[] { "🌙 داكن", "☀️ فاتح" });
            marketThemeSelector.SelectedIndex = marketDark ? 0 : 1;
            marketThemeSelector.SelectedIndexChanged += HandleMarketThemeSelected;
            marketThemeSelector.SelectedIndexChanged += ApplySelectedMarketTheme;
            // ThemeChanged is a static event, so a theme change made anywhere in the application
            // moves this selector too.
            ThemeManager.ThemeChanged += SyncMarketThemeSelector;

            ticker = new Panel { Dock = DockStyle.Fill };
            ticker.Controls.Add(marketStatus);
            ticker.Resize += UpdateTickerPosition;
            ticker.VisibleChanged += UpdateTickerTimer;
            ticker.HandleCreated += UpdateTickerTimer;
            // 40 ms between ticks gives 25 MoveMarketStatus steps per second.
            timer = new System.Windows.Forms.Timer { Interval = 40 };
            timer.Tick += MoveMarketStatus;
            // The timer is not a child control, so it gets its own disposal hook on the form.
            Disposed += DisposeTickerTimer;

            horizontal = new TrackBar { Dock = DockStyle.Fill, TickStyle = TickStyle.None, RightToLeft = RightToLeft.Yes };
            horizontal.Scroll += ApplyMarketHorizontalScroll;
            dgvMarket.Scroll += HandleMarketScroll;
            dgvMarket.DataSourceChanged += HandleMarketDataChanged;
            dgvMarket.ColumnAdded += HandleMarketColumnChanged;
            dgvMarket.ColumnRemoved += HandleMarketColumnChanged;
            dgvMarket.ColumnWidthChanged += HandleMarketColumnChanged;
            dgvMarket.ColumnStateChanged += HandleMarketColumnStateChanged;
            dgvMarket.DataBindingComplete += HandleMarketBindingComplete;
            // The breadth text always counts originalData, even while the grid shows a candidate
            // subset.
            dgvMarket.DataBindingComplete += (_, _) => marketStatus.Text = MarketBreadth();

            var top = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            top.Controls.Add(new Label { Text = "السمة:", AutoSize = true, Margin = new Padding(6, 8, 2, 0) });
            top.Controls.Add(marketThemeSelector);

            layout = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, RowCount = 4 };
            // Fixed heights for the selector row, ticker, tabs and track bar; the tabs row's 120
            // is only a starting value that ResizeMarketToolsTabs replaces.
            foreach (int height in new[] { 34, 28, 120, 30 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.Controls.Add(top, 0, 0);
            layout.Controls.Add(ticker, 0, 1);
            layout.Controls.Add(tabs, 0, 2);
            layout.Controls.Add(horizontal, 0, 3);
            layout.SizeChanged += ScheduleMarketToolsResize;
            tabs.SelectedIndexChanged += RefreshMarketToolsTabs;
            Resize += HandleMarketToolsResize;
            Controls.Add(layout);

            Shown += UpdateReboundMonitorButtonVisibility;
            Shown += UpdateLiquidityMonitorButtonVisibility;
            Shown += UpdateEarlyLaunchRadarButtonVisibility;
            Shown += UpdateVolumeProfileButtonVisibility;
            // Both are static events, so failures raised anywhere show as popups owned by this
            // window.
            MarketExplorer.Database.OnConnectionError += message => ShowPopupMessage("❌ " + message, "قاعدة البيانات");
            ConnectionStatusHelper.OnDisconnected += () => ShowPopupMessage("⚠️ انقطع الاتصال بالخادم.", "الاتصال");
            // Runs after every control is in place, since ApplyMarketTheme only colours the
            // controls that exist when it is called.
            ApplyMarketTheme(this);
            ResizeMarketToolsTabs(tabs, layout);
        }

        private static Button ToolButton(string text, EventHandler open)
        {
            var button = new Button { Text = text, AutoSize = true, Height = 32, Margin = new Padding(3) };
            button.Click += open;
            return button;
        }

        /// <summary>
        /// Buttons flow right to left and wrap; AutoScroll lets the user reach buttons beyond the
        /// three lines the tab row is capped at.
        /// </summary>
        private void AddToolsTab(string title, params Button[] buttons)
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoScroll = true };
            panel.Controls.AddRange(buttons);
            var page = new TabPage(title);
            page.Controls.Add(panel);
            tabs.TabPages.Add(page);
        }

        private void OpenEarlyLaunchRadar(object? s, EventArgs e)
            => OpenOrActivateForm(() => new EarlyLaunchRadarForm(), "EarlyLaunchRadarForm");

        private void SyncMarketThemeSelector(object? sender, EventArgs args)
        {
            // The static ThemeChanged subscription can still reach this handler after disposal, so
            // it returns early then.
            if (IsDisposed) return;
            syncingMarketTheme = true;
            marketThemeSelector.SelectedIndex = ThemeManager.IsDark ? 0 : 1;
            syncingMarketTheme = false;
        }

        // يفتح النافذة أو ينشّط المفتوحة منها باسمها.
        private void OpenOrActivateForm(Func<Form> create, string name)
        {
            // Disposed forms are skipped, so a closed window with the same Name is never reused.
            var open = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == name && !f.IsDisposed);
            if (open == null)
            {
                open = create();
                // The Name is set on creation so the next lookup finds this window.
                open.Name = name;
                open.Show(this);
                return;
            }
            if (open.WindowState == FormWindowState.Minimized)
                open.WindowState = FormWindowState.Normal;
            open.BringToFront();
            open.Activate();
        }

        private void OpenOrActivateForm<T>(Func<T> create) where T : Form
            => OpenOrActivateForm(create, typeof(T).Name);

        private void ShowPopupMessage(string message, string title)
        {
            // Each call opens a new modeless popup owned by this form, so repeated errors give one
            // window each.
            var popup = new Form
            {
                Text = title, Name = "PopupMessage", RightToLeft = RightToLeft.Yes, RightToLeftLayout = true,
                FormBorderStyle = FormBorderStyle.FixedToolWindow, StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(380, 90), ShowInTaskbar = false,
            };
            popup.Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            popup.Show(this);
        }

        private static string? FindPriceSymbolColumn(DataTable table)
            => new[] { "📌 الرمز", "ID", "الرمز" }.FirstOrDefault(table.Columns.Contains);

        // السمة الداكنة أو الفاتحة على النافذة وكل ما فيها.
        private void ApplyMarketTheme(Control control)
        {
            Color back = marketDark ? Color.FromArgb(30, 34, 42) : SystemColors.Control;
            Color fore = marketDark ? Color.Gainsboro : SystemColors.ControlText;
            // Text boxes and combo boxes get an input-field shade instead of the panel background,
            // in both themes.
            control.BackColor = control is TextBox or ComboBox ? (marketDark ? Color.FromArgb(45, 50, 60) : SystemColors.Window) : back;
            control.ForeColor = fore;
            if (control is DataGridView grid)
            {
                grid.BackgroundColor = back;
                grid.DefaultCellStyle.BackColor = marketDark ? Color.FromArgb(38, 43, 52) : SystemColors.Window;
                grid.DefaultCellStyle.ForeColor = fore;
                grid.Invalidate();
            }
            // The recursion reaches every nested control, including the tool buttons inside tab
            // pages.
            foreach (Control child in control.Controls)
                ApplyMarketTheme(child);
        }

        // يضبط ارتفاع صف التبويبات على صفوف أزرار التبويب الظاهر (ثلاثة صفوف على الأكثر، والباقي بالتمرير).
        private static void ResizeMarketToolsTabs(TabControl tabs, TableLayoutPanel layout)
        {
            // A null SelectedTab also fails the pattern and returns, as does a tab with no child
            // panel.
            if (tabs.SelectedTab?.Controls.Count is not > 0) return;
            // 24 pixels come off the client width, with a floor of 1 so a collapsed control still
            // gives a positive width.
            int width = Math.Max(1, tabs.ClientSize.Width - 24), x = 0, rows = 1;
            foreach (Control button in tabs.SelectedTab.Controls[0].Controls)
            {
                int w = button.PreferredSize.Width + button.Margin.Horizontal;
                // This mirrors the panel's wrapping, and x > 0 keeps an over-wide first button
                // from adding an empty line. Example: width 500 and five 200-pixel buttons give
                // 200, 400 | 200, 400 | 200, so rows is 3.
                if (x > 0 && x + w > width) { rows++; x = 0; }
                x += w;
            }
            // At most three lines of 38 pixels plus headers and 14 pixels; three lines with
            // 22-pixel headers give 3*38+22+14 = 150.
            layout.RowStyles[2].Height = Math.Min(rows, 3) * 38 + tabs.ItemSize.Height + 14;
            // The layout's height is the sum of its four rows, for example 34+28+150+30 = 242.
            layout.Height = (int)layout.RowStyles.Cast<RowStyle>().Sum(row => row.Height);
        }

        // نبض السوق: عدد الأسهم المرتفعة والمنخفضة في جدول السوق.
        private string MarketBreadth()
        {
            if (!originalData.Columns.Contains("التغير")) return "";
            // Null changes are skipped, and decimal conversion keeps the comparisons with zero
            // exact.
            var changes = originalData.AsEnumerable().Where(r => !r.IsNull("التغير")).Select(r => Convert.ToDecimal(r["التغير"])).ToList();
            // Example: changes 1.5, -0.2, 0 and 0 give 1 up, 1 down and 2 unchanged.
            return $"📊 السوق: {changes.Count(c => c > 0)} مرتفع — {changes.Count(c => c < 0)} منخفض — {changes.Count(c => c == 0)} دون تغيير";
        }
    }
}
