/*
 * Analyses one stock symbol and lists the readings in a grid of indicator, value and signal.
 * AnalyzeStock loads the latest 60 archived sessions, reverses them to oldest first, passes
 * closes, highs, lows, volumes and raw rows to Indicators, colours each signal, then alerts when
 * enough buy signals appear. It runs from the analyze button, from a five-minute timer, and on
 * Shown when a symbol is passed in. Messages, including database connection errors from an event
 * that Dispose unsubscribes, appear as tray balloon tips, and the grid can be exported to Excel.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;
using MarketExplorerWinForms.Services;
using Indicators = MarketExplorerWinForms.Services.Indicators;
using System.ComponentModel;
using Timer = System.Windows.Forms.Timer;

namespace MarketExplorerWinForms
{
    public class StockVisualAnalysisForm : Form
    {
        private TextBox txtSymbol;
        private Button btnAnalyze;
        private Button btnExport;
        private DataGridView dgvResults;
        private Label lblStatus;
        private Timer refreshTimer;
        private ProgressBar progressBar;

        /// <summary>
        /// Signal text colours: dark green for buy, dark red for sell, grey for everything else.
        /// </summary>
        private readonly Color PositiveColor = Color.FromArgb(0, 100, 0);
        private readonly Color NegativeColor = Color.FromArgb(150, 0, 0);
        private readonly Color NeutralColor = Color.FromArgb(70, 70, 70);

        private NotifyIcon notificationIcon;
        private ContextMenuStrip notificationMenu;
        /// <summary>
        /// Kept as a field so Dispose can remove the very same delegate from the database's
        /// connection-error event.
        /// </summary>
        private readonly Action<string> connectionError;

        private IContainer components = null;

        /// <summary>
        /// Chains to the parameterless constructor first, so the controls exist before the symbol
        /// is written; the first analysis waits for Shown.
        /// </summary>
        public StockVisualAnalysisForm(string symbol) : this()
        {
            txtSymbol.Text = symbol;
            Shown += async (s, e) => await AnalyzeStock();
        }

        public StockVisualAnalysisForm()
        {
            // InitializeComponent creates components first; the handler is attached after
            // SetupNotifications because it shows balloon tips through notificationIcon.
            InitializeComponent();
            SetupUI();
            SetupNotifications();

            connectionError = (msg) => ShowNotification("خطأ في الاتصال", msg);
            MarketExplorer.Database.OnConnectionError += connectionError;
        }

        private void SetupUI()
        {
            this.Text = "🧠 المحلل الذكي - الأسهم السعودية";
            this.Size = new Size(1000, 700);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.Font = new Font("Segoe UI", 10);
            this.BackColor = Color.WhiteSmoke;

            // The top bar holds the symbol box, buttons and progress bar at fixed pixel positions.
            Panel topPanel = new Panel() { Dock = DockStyle.Top, Height = 70, BackColor = Color.FromArgb(0, 78, 152) };

            txtSymbol = new TextBox()
            {
                PlaceholderText = "أدخل رمز السهم (مثال: 2222)",
                Size = new Size(180, 35),
                Location = new Point(750, 20),
                Font = new Font("Segoe UI", 10),
                BackColor = Color.White
            };

            btnAnalyze = new Button()
            {
                Text = "بدء التحليل 🔍",
                Size = new Size(140, 35),
                Location = new Point(600, 20),
                BackColor = Color.FromArgb(0, 150, 136),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnAnalyze.FlatAppearance.BorderSize = 0;
            btnAnalyze.Click += async (s, e) => await AnalyzeStock();

            btnExport = new Button()
            {
                Text = "📤 تصدير النتائج",
                Size = new Size(140, 35),
                Location = new Point(450, 20),
                BackColor = Color.FromArgb(80, 80, 80),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnExport.FlatAppearance.BorderSize = 0;
            btnExport.Click += (s, e) => ExportToExcel();

            // Marquee style animates without a value; the bar is shown only while an analysis
            // runs.
            progressBar = new ProgressBar()
            {
                Size = new Size(250, 20),
                Location = new Point(180, 28),
                Style = ProgressBarStyle.Marquee,
                Visible = false
            };

            lblStatus = new Label()
            {
                Text = "جاهز للتحليل",
                Dock = DockStyle.Bottom,
                Height = 25,
                BackColor = Color.Gainsboro,
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = ContentAlignment.MiddleCenter
            };

            dgvResults = new DataGridView()
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Padding = new Padding(5),
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 10), ForeColor = Color.Black // Mono لا يرث خط الجدول ولونه في نمط الخلية المستبدل
                }
            };
            dgvResults.RowTemplate.Height = 32; // يتسع للنص مع الحشوة (Mono لا يرسم النص المقصوص)
            // AddResult and CheckProfitSignals use the column names Indicator, Value and Signal;
            // the export reads cells by index, so this order matters.
            dgvResults.Columns.Add("Indicator", "المؤشر");
            dgvResults.Columns.Add("Value", "القيمة");
            dgvResults.Columns.Add("Signal", "الإشارة");

            // Required for the custom header colours below to take effect instead of the system
            // style.
            dgvResults.EnableHeadersVisualStyles = false;
            dgvResults.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(0, 78, 152);
            dgvResults.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            dgvResults.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10, FontStyle.Bold);

            topPanel.Controls.Add(txtSymbol);
            topPanel.Controls.Add(btnAnalyze);
            topPanel.Controls.Add(btnExport);
            topPanel.Controls.Add(progressBar);

            // Docking runs from the last added control to the first, so the top panel and status
            // bar claim their edges before the grid fills what remains.
            this.Controls.Add(dgvResults);
            this.Controls.Add(lblStatus);
            this.Controls.Add(topPanel);

            // 300000 ms is five minutes; the timer starts with the form and reruns the full
            // analysis for whatever symbol the box holds at that moment.
            refreshTimer = new Timer() { Interval = 300000 };
            refreshTimer.Tick += async (s, e) => await AnalyzeStock();
            refreshTimer.Start();
        }

        private void SetupNotifications()
        {
            // The tray icon is visible from creation, because every notification is a balloon tip
            // on it.
            notificationIcon = new NotifyIcon()
            {
                Icon = SystemIcons.Information,
                Visible = true,
                Text = "المحلل الذكي للأسهم"
            };

            notificationMenu = new ContextMenuStrip();
            // Both the open item and a double click only Show the form again; the close item exits
            // the whole application.
            notificationMenu.Items.Add("فتح المحلل", null, (s, e) => this.Show());
            notificationMenu.Items.Add("إغلاق", null, (s, e) => Application.Exit());

            notificationIcon.ContextMenuStrip = notificationMenu;
            notificationIcon.DoubleClick += (s, e) => this.Show();
        }

        private async Task AnalyzeStock()
        {
            var symbol = txtSymbol.Text.Trim();
            // An empty or blank symbol stops here with a notification and leaves the grid as it
            // was.
            if (string.IsNullOrWhiteSpace(symbol))
            {
                ShowNotification("خطأ في الإدخال", "الرجاء إدخال رمز سهم صحيح");
                return;
            }

            try
            {
                // Disables the button, shows progress and clears old rows; the finally block
                // restores the button and hides the progress bar on every exit path, including the
                // early returns.
                btnAnalyze.Enabled = false;
                progressBar.Visible = true;
                lblStatus.Text = "جاري جمع البيانات...";
                dgvResults.Rows.Clear();

                var dt = await LoadPriceHistoryAsync(symbol);
                // Null means loading failed and was already reported; fewer than 30 rows counts as
                // too little data, so between 30 and 60 sessions are analysed.
                if (dt == null || dt.Rows.Count < 30)
                {
                    lblStatus.Text = "بيانات غير كافية";
                    ShowNotification("تحذير", "لا توجد بيانات كافية لتحليل هذا السهم");
                    return;
                }

                lblStatus.Text = "جاري التحليل...";

                // Rows arrive newest first from the query; reversing puts them oldest to newest,
                // so closes.Last() is the latest session's close.
                var rows = dt.AsEnumerable().Reverse().ToList();
                var closes = rows.Select(r => Convert.ToDouble(r["LAST"])).ToList();
                var highs = rows.Select(r => Convert.ToDouble(r["HIGH"])).ToList();
                var lows = rows.Select(r => Convert.ToDouble(r["LOW"])).ToList();
                var volumes = rows.Select(r => Convert.ToDouble(r["VOLUME"])).ToList();

                double currentPrice = closes.Last();
                AddResult("السعر الحالي", $"{currentPrice:N2}", "");
                // Signal-only rows leave the value column empty; their colour comes from the
                // signal text.
                AddResult("RSI", "", Indicators.GetRSISignal(closes));
                AddResult("MACD", "", Indicators.GetMACDSignal(closes));
                AddResult("MACD Histogram", "", Indicators.GetMACDHistogramSignal(closes));
                AddResult("Supertrend", "", Indicators.GetSupertrendSignal(closes, highs, lows));
                AddResult("VWAP", "", Indicators.GetVWAPSignal(closes, volumes));
                AddResult("Bollinger Bands", "", Indicators.GetBollingerSignal(rows));
                AddResult("CCI", "", Indicators.GetCCISignal(rows));
                AddResult("ADX", "", Indicators.GetADXSignal(rows));
                AddResult("Williams %R", "", Indicators.GetWilliamsRSignal(rows, 14, currentPrice));
                AddResult("Stochastic %K", "", Indicators.GetStochasticSignal(rows));
                AddResult("نمط الشموع", "", Indicators.DetectCandlestickPatterns(rows));
                AddResult("الاتجاه العام", "", Indicators.DetectTrend(rows));
                AddResult("📊 تقييم شامل", "", Indicators.GetOverallSignal(rows, currentPrice));
                AddResult("📉 تغير السعر", "", Indicators.GetPriceChangeAlert(rows));

                var (macdValue, macdSignal) = Indicators.GetAdvancedMACD(closes);
                AddResult("تحليل MACD المتقدم", macdValue, macdSignal);

                var (superVal, superSignal) = Indicators.GetAdvancedSupertrend(closes, highs, lows);
                AddResult("تحليل Supertrend المتقدم", superVal, superSignal);

                // Each Fibonacci level and pivot point becomes its own row, labelled by its
                // dictionary key and formatted to two decimals.
                var fib = Indicators.CalculateFibonacciLevels(rows);
                foreach (var kv in fib)
                    AddResult("فيبوناتشي " + kv.Key, kv.Value.ToString("N2"), "");

                var pivots = Indicators.CalculatePivotPoints(rows);
                foreach (var kv in pivots)
                    AddResult("النقطة المحورية " + kv.Key, kv.Value.ToString("N2"), "");

                var priceChannel = Indicators.CalculatePriceChannel(rows, 14);
                AddResult("قناة السعر العليا", priceChannel["Upper"].ToString("N2"), "");
                AddResult("قناة السعر السفلى", priceChannel["Lower"].ToString("N2"), "");

                // Runs after every row has been added, because it counts the signals already in
                // the grid.
                CheckProfitSignals();

                lblStatus.Text = $"تم تحليل السهم {symbol} - {DateTime.Now:t}";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "حدث خطأ أثناء التحليل";
                ShowNotification("خطأ في التحليل", ex.Message);
            }
            finally
            {
                btnAnalyze.Enabled = true;
                progressBar.Visible = false;
            }
        }

        private void AddResult(string indicator, string value, string signal)
        {
            // Rows.Add returns the new row's index, which is used to style just its Signal cell.
            int rowIndex = dgvResults.Rows.Add(indicator, value, signal);
            var cell = dgvResults.Rows[rowIndex].Cells["Signal"];

            // Matching is by substring and checks buy before sell, so a signal containing both a
            // check mark and the sell word is coloured green.
            if (signal.Contains("✅") || signal.Contains("شراء"))
            {
                cell.Style.ForeColor = PositiveColor;
                // A new bold Font is created from the grid font for each highlighted cell.
                cell.Style.Font = new Font(dgvResults.Font, FontStyle.Bold);
            }
            else if (signal.Contains("❌") || signal.Contains("بيع"))
            {
                cell.Style.ForeColor = NegativeColor;
                cell.Style.Font = new Font(dgvResults.Font, FontStyle.Bold);
            }
            else
            {
                cell.Style.ForeColor = NeutralColor;
            }
        }

        private void CheckProfitSignals()
        {
            int positiveCount = 0;
            int negativeCount = 0;

            foreach (DataGridViewRow row in dgvResults.Rows)
            {
                var signal = row.Cells["Signal"].Value?.ToString();
                if (string.IsNullOrWhiteSpace(signal)) continue;

                // Counting is stricter than colouring: a signal counts as positive only if it
                // contains a check mark or is exactly the buy word after trimming, so a longer
                // text that includes the buy word is coloured green but not counted.
                if (signal.Trim().Contains("✅") || signal.Trim() == "شراء")
                    positiveCount++;
                if (signal.Trim().Contains("❌") || signal.Trim() == "بيع")
                    negativeCount++;
            }

            // Five or more positive signals trigger a balloon tip and a taskbar flash through
            // FlashHelper.
            if (positiveCount >= 5)
            {
                ShowNotification("📈 فرصة قوية", "عدد من إشارات الشراء تشير إلى فرصة ممكنة!");
                FlashHelper.Flash(this);
            }
        }

        private void ExportToExcel()
        {
            using var saveDialog = new SaveFileDialog();
            saveDialog.Filter = "Excel Files|*.xlsx";
            saveDialog.FileName = "تحليل_السهم.xlsx";

            // Nothing is built when the dialog is cancelled.
            if (saveDialog.ShowDialog() == DialogResult.OK)
            {
                using var workbook = new XLWorkbook();
                var ws = workbook.Worksheets.Add("نتائج التحليل");

                // Row 1 holds the headers, so grid row i goes to sheet row i + 2; for example,
                // grid row 0 lands in sheet row 2.
                ws.Cell(1, 1).Value = "المؤشر";
                ws.Cell(1, 2).Value = "القيمة";
                ws.Cell(1, 3).Value = "الإشارة";

                for (int i = 0; i < dgvResults.Rows.Count; i++)
                {
                    ws.Cell(i + 2, 1).Value = dgvResults.Rows[i].Cells[0].Value?.ToString();
                    ws.Cell(i + 2, 2).Value = dgvResults.Rows[i].Cells[1].Value?.ToString();
                    ws.Cell(i + 2, 3).Value = dgvResults.Rows[i].Cells[2].Value?.ToString();
                }

                // Only I/O and access errors are reported here; any other exception from saving
                // propagates to the click handler.
                try
                {
                    workbook.SaveAs(saveDialog.FileName);
                    ShowNotification("تم التصدير", "تم حفظ الملف بنجاح ✅");
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
                {
                    ShowNotification("خطأ في التصدير", ex.Message);
                }
            }
        }

        private void ShowNotification(string title, string message)
        {
            // Every message reuses the single tray icon, so a new balloon replaces the title and
            // text of the previous one; 3000 ms is the requested display time.
            notificationIcon.BalloonTipTitle = title;
            notificationIcon.BalloonTipText = message;
            notificationIcon.ShowBalloonTip(3000);
        }

        private async Task<DataTable?> LoadPriceHistoryAsync(string symbol)
        {
            try
            {
                // Selects the newest 60 sessions, returned newest first; AnalyzeStock reverses
                // them.
                string query = @"SELECT TOP 60 History_date, LAST, HIGH, LOW, OPEN_Price, VOLUME
                                FROM DailyPrice_History 
                                WHERE ID = @symbol 
                                ORDER BY History_date DESC";

                // Typed as NVarChar so the symbol is sent as Unicode text.
                var parameters = new[]
                {
                    new SqlParameter("@symbol", SqlDbType.NVarChar) { Value = symbol }
                };

                return await MarketExplorer.Database.ExecuteParameterizedQueryAsync(query, parameters);
            }
            catch (Exception ex)
            {
                // Any failure is reported here and turned into null, which AnalyzeStock then also
                // reports as insufficient data.
                ShowNotification("خطأ في البيانات", ex.Message);
                return null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // refreshTimer and notificationIcon were created outside the container, so they are
            // disposed separately; removing the handler stops the database event from holding on
            // to this form.
            if (disposing && components != null)
            {
                components.Dispose();
                refreshTimer.Dispose();
                notificationIcon.Dispose();
                MarketExplorer.Database.OnConnectionError -= connectionError;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container and sets a placeholder size and title; SetupUI later replaces both
        /// the title and the size.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 450);
            this.Text = "StockVisualAnalysisForm";
        }
    }
}
