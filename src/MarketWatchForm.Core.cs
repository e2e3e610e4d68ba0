/*
 * The main market grid. It loads the market watch table from the API, passes it to
 * MarketWatchHistoricalBridge, binds it through bindingSource, and applies the chosen combo option
 * as that BindingSource's filter expression. A timer repeats the load every minute. originalData
 * always holds the latest table and is replaced on each load. The context menu opens other tools,
 * some with the selected row's symbol and name.
 */
using System.Data;
using MarketExplorerWinForms.Helpers;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms
{
    public partial class MarketWatchForm : Form
    {
        private System.ComponentModel.IContainer components = null!;
        private DataGridView dgvMarket = null!;
        private BindingSource bindingSource1 = null!;
        /// <summary>
        /// Alias used by the loading and filtering code.
        /// </summary>
        private BindingSource bindingSource => bindingSource1;
        private System.Windows.Forms.Timer timer1 = null!;
        /// <summary>
        /// This timer is disposed when the form is disposed.
        /// </summary>
        private System.Windows.Forms.Timer? backgroundTimer;
        private bool recommendationUpdateBusy;
        /// <summary>
        /// Replaced by a new table on each load. AdvancedStrategyFilter receives the instance
        /// current at the moment of the click, not later ones.
        /// </summary>
        private DataTable originalData = new();
        private readonly ComboBox cmbFilter = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly MarketBar marketBar = new() { Dock = DockStyle.Top, Height = 58 };
        private readonly Label lblStatus = new() { Name = "lblStatus", Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleRight };

        // خيارات التصفية: عناوين المجموعات بلا شرط، وكل خيار شرط على جدول السوق.
        private readonly FilterOption[] filterOptions =
        {
            new() { Text = "كل الأسهم", SqlWhereClause = "" },
            new() { Text = "— حركة السعر —" },
            new() { Text = "الأسهم المرتفعة", SqlWhereClause = "[التغير] > 0" },
            new() { Text = "الأسهم المنخفضة", SqlWhereClause = "[التغير] < 0" },
            new() { Text = "— السيولة —" },
            new() { Text = "سيولة يومية موجبة", SqlWhereClause = "[سيولة يومية] > 0" },
        };

        public MarketWatchForm()
        {
            InitializeComponent();
            dgvMarket.CellFormatting += DgvMarket_CellFormatting;
            dgvMarket.DataBindingComplete += (_, _) => new ColumnChooserControl(dgvMarket).Dispose(); // منتقي الأعمدة يعيد الاختيار المحفوظ بعد كل ربط
            dgvMarket.ContextMenuStrip = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
            dgvMarket.ContextMenuStrip.Items.Add("🧭 المرشد الذكي للسهم", null, OpenStockGuideForm);
            dgvMarket.ContextMenuStrip.Items.Add("🛠️ إظهار/إخفاء الأعمدة", null, (_, _) => { using var chooser = new ColumnChooserForm(dgvMarket); chooser.ShowDialog(this); });
            dgvMarket.ContextMenuStrip.Items.Add("🤖 روبوت التداول الأسبوعي", null, (_, _) => new WeeklyRobotForm().Show());
            dgvMarket.ContextMenuStrip.Items.Add("🔐 إعدادات الحساب", null, (_, _) => { using var settings = new AccountSettingsForm(); settings.ShowDialog(this); });
            dgvMarket.ContextMenuStrip.Items.Add("📈 المضارب الأسبوعي", null, (_, _) => OpenWeeklyTraderForm());
            dgvMarket.ContextMenuStrip.Items.Add("🔎 فلترة الاستراتيجيات المتقدمة", null, (_, _) => new AdvancedStrategyFilter { OriginalData = originalData }.Show());
            dgvMarket.ContextMenuStrip.Items.Add("📊 مراحل وينشتاين", null, (_, _) => new WeinsteinStageForm().Show());
            // Opens the liquidity watcher for the current row's symbol and name. With no current
            // row it does nothing.
            dgvMarket.ContextMenuStrip.Items.Add("💧 راصد انعكاس السيولة", null, (_, _) => { if (dgvMarket.CurrentRow is DataGridViewRow row) LiquidityWatcherForm.OpenForStock(this, Convert.ToString(row.Cells["📌 الرمز"].Value) ?? "", Convert.ToString(row.Cells["الاسم"].Value) ?? ""); });
            dgvMarket.ContextMenuStrip.Items.Add("📡 رادار وليامز — ارتداد وجني أرباح", null, (_, _) => new WilliamsRadarForm().Show());
            dgvMarket.ContextMenuStrip.Items.Add("🚀 الدخول المبكر — Atomic Analyzer", null, (_, _) => new AtomicAnalyzerForm().Show());
            dgvMarket.ContextMenuStrip.Items.Add("🏝️ استراتيجية الجزيرة السفلية", null, (_, _) => new IslandBottom().Show());
            dgvMarket.ContextMenuStrip.Items.Add("📈 التداول الاحترافي — الاتجاه والاختراق", null, (_, _) => new ProfessionalTradingForm().Show());
            dgvMarket.ContextMenuStrip.Items.Add("📊 مراقب السوق", null, (_, _) => new MarketMonitorForm().Show());
            dgvMarket.ContextMenuStrip.Items.Add("🧮 التحليل المتقدم — TradeAdvisor 5", null, (_, _) => new TradeAdvisor5ControlPanelForm().Show());
            cmbFilter.Items.AddRange(filterOptions);
            cmbFilter.SelectedIndex = 0;
            cmbFilter.SelectedIndexChanged += (_, _) => ApplyFilter();
            // 60000 ms is one minute. Timed reloads never move the selection to the first row.
            timer1.Interval = 60000;
            timer1.Tick += (_, _) => LoadMarketDataAsync(autoPickFirst: false);
            timer1.Start();
            Disposed += (_, _) => backgroundTimer?.Dispose();
            // Docked controls added later are laid out nearer the form's edge, so marketBar, added
            // last, sits above cmbFilter.
            Controls.Add(cmbFilter);
            Controls.Add(lblStatus);
            InitializeMarketTools();
            Controls.Add(marketBar);
            // Appends the session's user name and subscription type to the title.
            Text += " — " + Session.CurrentUserName + " (" + Session.SubscriptionType + ")";
        }

        /// <summary>
        /// Only the filtered exception types are shown in the status label. Any other exception
        /// leaves this async void handler uncaught.
        /// </summary>
        private async void LoadMarketDataAsync(bool autoPickFirst)
        {
            lblStatus.Text = "جارٍ تحميل بيانات السوق…";
            try
            {
                originalData = await MarketDataApi.ReadTableAsync("api/market/watch");
                await MarketWatchHistoricalBridge.ApplyAsync(originalData);
                bindingSource.DataSource = originalData;
                dgvMarket.DataSource = null; // يعاد ربط الجدول ليبني أعمدته من الجدول الجديد
                dgvMarket.DataSource = bindingSource;
                // The filter is applied again because the BindingSource now points at the new
                // table.
                ApplyFilter();
                // The bar receives the summary query's first row, or null when the query returns
                // null or no rows.
                marketBar.UpdateDataFromRow((await MarketExplorer.Database.ExecuteQueryAsync("SELECT * FROM dbo.MarketSummary"))?.Rows.Cast<DataRow>().FirstOrDefault());
                GenerateDailyRecommendationsFromMarketWatch();
                // Selects the first visible cell of the first row. This needs at least one visible
                // column.
                if (autoPickFirst && dgvMarket.Rows.Count > 0)
                    dgvMarket.CurrentCell = dgvMarket.Rows[0].Cells.Cast<DataGridViewCell>().First(c => c.Visible);
                lblStatus.Text = $"عدد الأسهم: {originalData.Rows.Count} — آخر تحديث {DateTime.Now:HH:mm:ss}";
            }
            catch (Exception ex) when (ex is HttpRequestException or UnauthorizedAccessException or TimeoutException or FormatException or InvalidOperationException or System.Text.Json.JsonException)
            {
                lblStatus.Text = "❌ تعذر تحميل بيانات السوق: " + ex.Message;
            }
        }

        private void ApplyFilter()
        {
            // A selection that is not a FilterOption is ignored.
            if (cmbFilter.SelectedItem is not FilterOption option) return;
            if (option.IsGroupHeader)
            {
                // A group header moves the selection to the next item. That change fires
                // SelectedIndexChanged again and applies the real option. A header in the last
                // position leaves the index unchanged.
                cmbFilter.SelectedIndex = Math.Min(cmbFilter.SelectedIndex + 1, cmbFilter.Items.Count - 1);
                return;
            }
            // A column-based expression cannot be evaluated on a table with no columns, such as
            // the empty table before the first load, so the filter is cleared instead.
            bindingSource.Filter = originalData.Columns.Count > 0 ? option.SqlWhereClause : "";
        }

        // ألوان الخلايا حسب سمة السوق: كما هي في السمة الفاتحة، وداكنة/فاتحة النص في السمة الداكنة.
        private static Color MarketColor(Color color, bool isFore) =>
            !ThemeManager.IsDark ? color
            : isFore ? ControlPaint.LightLight(color)
            : Color.FromArgb(color.R / 5 + 24, color.G / 5 + 24, color.B / 5 + 28);
    }
}
