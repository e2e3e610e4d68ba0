/*
 * Partial form class that shows market rows in a grid and acts on them. The Load handler binds the
 * form's data table to the grid through a binding source, starts loading market data and starts a
 * one-minute timer. For admin sessions, that timer asks the recommendation service to refresh and
 * skips a tick while a refresh is still running. While the grid paints, the cell-formatting
 * handler colors and reformats cells by column header text and cell contents. Other methods copy a
 * reduced column set into a weekly trader window, open or reuse a guide window per symbol, and
 * post top gainers to a recommendations endpoint.
 */
using MarketExplorerWinForms.Helpers;
using MarketExplorerWinForms.Models;
using System.Data;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Color = System.Drawing.Color;
using ListSortDirection = System.ComponentModel.ListSortDirection;

namespace MarketExplorerWinForms
{

    public partial class MarketWatchForm : Form
    {
        /// <summary>
        /// Item type for a filter list: an entry whose SqlWhereClause is null counts as a group
        /// header rather than a selectable filter, and ToString returns Text so list controls
        /// without a DisplayMember show the label.
        /// </summary>
        public class FilterOption
        {
            public string Text { get; set; } = "";
            public string SqlWhereClause { get; set; }
            /// <summary>
            /// Only null marks a header; an empty string clause is still treated as a real filter.
            /// </summary>
            public bool IsGroupHeader => SqlWhereClause == null;
            public override string ToString() => Text;
        }

        /// <summary>
        /// Styles one cell per call by comparing the column's header text against fixed labels. The
        /// blocks run top to bottom and each one overwrites the style it sets, so a later match
        /// wins over an earlier one for the same cell. Colors go through MarketColor, with false
        /// passed for backgrounds and true for foregrounds.
        /// </summary>
        private void DgvMarket_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells and row headers come with a negative index and are skipped, as is the
            // empty new-row placeholder.
            if (sender is not DataGridView grid || e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            DataGridViewRow row = grid.Rows[e.RowIndex];
            if (row.IsNewRow)
                return;

            string headerText = grid.Columns[e.ColumnIndex].HeaderText;
            string cellValue = row.Cells[e.ColumnIndex].Value?.ToString();

            // Empty or whitespace cells keep the grid's default style, so none of the rules below
            // ever sees a blank value.
            if (string.IsNullOrWhiteSpace(cellValue))
                return;

            // The symbol column is only tinted when its value parses as a number; any other symbol
            // text keeps the default style.
            if (headerText == "📌 الرمز" && double.TryParse(cellValue, out _))
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(237, 243, 250), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
                e.CellStyle.Font = grid.Font;
            }

            // Williams analysis text is matched by substring, and the first phrase found decides
            // between red, green and neutral; text with none of the three phrases is left
            // unstyled.
            if (headerText == "تحليل وليامز")
            {
                if (cellValue.Contains("تشبع شرائي"))
                {
                    e.CellStyle.BackColor = MarketColor(Color.FromArgb(252, 235, 237), false);
                    e.CellStyle.ForeColor = MarketColor(Color.DarkRed, true);
                    e.CellStyle.Font = grid.Font;
                }
                else if (cellValue.Contains("تشبع بيعي"))
                {
                    e.CellStyle.BackColor = MarketColor(Color.FromArgb(229, 244, 236), false);
                    e.CellStyle.ForeColor = MarketColor(Color.DarkGreen, true);
                    e.CellStyle.Font = grid.Font;
                }
                else if (cellValue.Contains("عادي"))
                {
                    e.CellStyle.BackColor = MarketColor(Color.White, false);
                    e.CellStyle.ForeColor = MarketColor(Color.FromArgb(81, 94, 110), true);
                }
            }

            if (headerText == "الاسم")
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(237, 243, 250), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
                e.CellStyle.Font = grid.Font;
            }

            // A cell in the advice column that contains any of these words turns green. The
            // general check further down would catch the same words in any column anyway.
            if (headerText == "النصيحة" &&
                (cellValue.Contains("شراء فوري") || cellValue.Contains("شراء") || cellValue.Contains("دخول")))
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(229, 244, 236), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }

            if (headerText == "حالة السهم" && cellValue.Contains("تجميع"))
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(229, 244, 236), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }

            // The liquidity chart column is highlighted only above 0.45. For example, 0.5 turns
            // green and 0.45 stays plain.
            if (headerText == "مخطط السيولة%" && double.TryParse(cellValue, out double liquidity) && liquidity > 0.45)
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(229, 244, 236), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }

            if (headerText == "الاتجاه" && cellValue.Contains("متوقع الصعود"))
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(229, 244, 236), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }

            if (headerText == "الاختراق" && cellValue.Contains("تم اختراق المقاومة القوية"))
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(229, 244, 236), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }

            if (headerText == "MACD" && cellValue.Contains("إشارة قوية"))
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(229, 244, 236), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }

            if (headerText == "عدد ايام الدخول" && cellValue.Contains("دخول ثلاث ايام"))
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(229, 244, 236), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }

            // The daily, weekly and monthly liquidity columns are highlighted whenever the parsed
            // value is strictly positive; zero, negative or non-numeric values stay plain.
            if (headerText == "سيولة يومية" && double.TryParse(cellValue, out double vd) && vd > 0)
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(229, 244, 236), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }

            if (headerText == "سيولة أسبوعية" && double.TryParse(cellValue, out double vw) && vw > 0)
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(229, 244, 236), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }

            if (headerText == "سيولة شهرية" && double.TryParse(cellValue, out double vm) && vm > 0)
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(229, 244, 236), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }

            // This check ignores the header, so any column whose text contains these words turns
            // green. Because it runs after the name and symbol rules, it overrides their tint for
            // such cells.
            if (cellValue.Contains("شراء") || cellValue.Contains("دخول"))
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(229, 244, 236), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }

            // Replaces the displayed value with a two-decimal string plus a direction arrow, and
            // sets FormattingApplied so the grid does not format it again. For example, 1.234
            // shows as "1.23 🔺" on green, -0.5 as "-0.50 🔻" on red, and 0 as "0.00" with no arrow.
            if (headerText == "التغير" && double.TryParse(cellValue, out double change))
            {
                string arrow = change > 0 ? " 🔺" : change < 0 ? " 🔻" : "";

                e.Value = Math.Round(change, 2).ToString("0.00") + arrow;

                if (change < 0)
                {
                    e.CellStyle.BackColor = MarketColor(Color.FromArgb(252, 235, 237), false);
                    e.CellStyle.ForeColor = MarketColor(Color.DarkRed, true);
                }
                else if (change > 0)
                {
                    e.CellStyle.BackColor = MarketColor(Color.Honeydew, false);
                    e.CellStyle.ForeColor = MarketColor(Color.DarkGreen, true);
                }
                else
                {
                    e.CellStyle.BackColor = MarketColor(Color.White, false);
                    e.CellStyle.ForeColor = MarketColor(Color.Black, true);
                }

                e.CellStyle.Font = grid.Font;
                e.FormattingApplied = true;
            }

            // The close price takes its arrow and color from the same row's change cell, so the
            // close shows which way the price moved. For example, close 10.5 with change -0.3
            // shows "10.50 🔻" in dark red. If either value fails to parse, it counts as 0, which
            // gives no arrow and a white background.
            if (headerText == "الإغلاق")
            {
                _ = double.TryParse(row.Cells["التغير"]?.Value?.ToString(), out double changeValue);
                _ = double.TryParse(cellValue, out double closeValue);

                string arrow = changeValue > 0 ? " 🔺" : changeValue < 0 ? " 🔻" : "";

                e.Value = Math.Round(closeValue, 2).ToString("0.00") + arrow;

                if (changeValue < 0)
                {
                    e.CellStyle.BackColor = MarketColor(Color.FromArgb(252, 235, 237), false);
                    e.CellStyle.ForeColor = MarketColor(Color.FromArgb(158, 48, 61), true);
                }
                else if (changeValue > 0)
                {
                    e.CellStyle.BackColor = MarketColor(Color.FromArgb(229, 244, 236), false);
                    e.CellStyle.ForeColor = MarketColor(Color.FromArgb(28, 107, 75), true);
                }
                else
                {
                    e.CellStyle.BackColor = MarketColor(Color.White, false);
                    e.CellStyle.ForeColor = MarketColor(Color.Black, true);
                }

                e.CellStyle.Font = grid.Font;
                e.FormattingApplied = true;
            }

            if (headerText == "أعلى" && double.TryParse(cellValue, out _))
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(241, 237, 249), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }
            if (headerText == "أدنى" && double.TryParse(cellValue, out _))
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(241, 237, 249), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }
            if (headerText == "الافتتاح" && double.TryParse(cellValue, out _))
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(241, 237, 249), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }
            if (headerText == "سعر الدخول" && double.TryParse(cellValue, out _))
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(230, 240, 255), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }

            // Rounds the first number found in the exit price text to two decimals and puts it in
            // place of every numeric run, keeping the surrounding words. For example, "target
            // 12.345" shows as "target 12.35". The replace call has a one-second regex timeout.
            if (headerText == "سعر الخروج")
            {
                if (!string.IsNullOrWhiteSpace(cellValue))
                {
                    e.CellStyle.BackColor = MarketColor(Color.FromArgb(230, 240, 255), false);
                    e.CellStyle.ForeColor = MarketColor(Color.Black, true);

                    string formatted = cellValue;
                    Match match = Regex.Match(formatted, @"\d+(\.\d+)?");
                    if (match.Success && double.TryParse(match.Value, out double sellPrice))
                    {
                        double rounded = Math.Round(sellPrice, 2);
                        string newDisplay = Regex.Replace(
                            formatted,
                            @"\d+(\.\d+)?",
                            _ => rounded.ToString("0.00"),
                            RegexOptions.None,
                            TimeSpan.FromSeconds(1));

                        e.Value = newDisplay;
                        e.FormattingApplied = true;
                    }
                }
            }

            // Entry dates within the last three days, and any date in the future (a negative
            // difference), are highlighted green; older dates get the blue tint.
            if (headerText == "ENTER_DATE" && DateTime.TryParse(cellValue, out DateTime enterDate))
            {
                if ((DateTime.Now - enterDate).TotalDays <= 3)
                {

                    e.CellStyle.BackColor = MarketColor(Color.FromArgb(229, 244, 236), false);
                    e.CellStyle.ForeColor = MarketColor(Color.Black, true);
                    e.CellStyle.Font = grid.Font;

                }
                else
                {
                    e.CellStyle.BackColor = MarketColor(Color.FromArgb(230, 240, 255), false);
                    e.CellStyle.ForeColor = MarketColor(Color.Black, true);
                }
            }

            if (headerText == "VWAP_PRICE" && double.TryParse(cellValue, out _))
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(230, 240, 255), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }

            if (headerText == "ENTER_PRICE" && double.TryParse(cellValue, out _))
            {
                e.CellStyle.BackColor = MarketColor(Color.FromArgb(230, 240, 255), false);
                e.CellStyle.ForeColor = MarketColor(Color.Black, true);
            }
        }
        /// <summary>
        /// يفتح نافذة المضارب الأسبوعي مع تقليل الأعمدة الظاهرة قدر الإمكان.
        /// </summary>
        private void OpenWeeklyTraderForm()
        {
            // Reads whatever table the binding source currently holds. A missing or empty table
            // stops the method with a warning before any column work.
            object boundValue = bindingSource.DataSource;
            var currentData = boundValue as DataTable;
            if (currentData == null || currentData.Rows.Count == 0)
            {
                MessageBox.Show(
                    "⚠️ لا توجد بيانات حالية لعرضها في المضارب الأسبوعي.",
                    "تنبيه",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // الحد الأدنى من الأعمدة اللازمة لعرض المؤشرات.
            string[] minimumMetrics = new[]
            {
                "📌 الرمز", "الاسم", "الإغلاق", "الاعلى", "أدنى", "الافتتاح", "التغير",
                "مخطط السيولة%", "سيولة يومية", "سيولة أسبوعية", "سيولة شهرية",
                "RSI", "VOLUME", "MACD", "Williams %R", "هدف 7%", "هدف 5%"
            };

            // Keeps the wanted columns that exist in the table, in the order of the list above, so
            // a partial table still produces a narrower view.
            string[] columnsToShow = minimumMetrics
                .Where(col => currentData.Columns.Contains(col))
                .ToArray();

            // At least 10 of the 17 listed columns must be present. With fewer, the window is not
            // opened.
            if (columnsToShow.Length < 10)
            {
                MessageBox.Show(
                    "⚠️ البيانات الحالية لا تحتوي على الأعمدة المطلوبة لعرض المضارب الأسبوعي.",
                    "تنبيه",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // ToTable(false, ...) copies the default view's current rows with only the chosen
            // columns and keeps duplicate rows, so the new window gets its own table, separate
            // from the grid's.
            DataTable dtToSend = currentData.DefaultView.ToTable(false, columnsToShow);
            if (dtToSend.Columns.Contains("الاعلى")) dtToSend.Columns["الاعلى"].ColumnName = "أعلى"; // النافذة تقرأ عمود "أعلى"

            var weeklyForm = new WeeklyTraderForm(dtToSend);
            weeklyForm.StartPosition = FormStartPosition.CenterScreen;
            weeklyForm.Show();
        }
        /// <summary>
        /// Stops and disposes any earlier timer before making a new one, so calling this again does
        /// not leave two timers firing the same handler.
        /// </summary>
        private void StartRecommendationUpdater()
        {
            if (backgroundTimer != null)
            {
                backgroundTimer.Stop();
                backgroundTimer.Dispose();
            }

            backgroundTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            backgroundTimer.Tick += BackgroundTimer_Tick;
            backgroundTimer.Start();

            // تطبيق فوري عند فتح النافذة، بدون انتظار أول دقيقة.
            BackgroundTimer_Tick(null, EventArgs.Empty);
        }

        /// <summary>
        /// async void tick handler, also called directly with a null sender at startup. The busy
        /// flag stops a second refresh from starting while an earlier await is still pending, and
        /// non-admin sessions do nothing. Errors are only written to the debug output, and the
        /// finally block always clears the flag so later ticks can run.
        /// </summary>
        private async void BackgroundTimer_Tick(object sender, EventArgs e)
        {
            if (recommendationUpdateBusy || !Session.IsAdmin)
                return;

            recommendationUpdateBusy = true;
            try
            {
                await Services.RecommendationService.UpdateRecommendationsAsync();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("❌ خطأ أثناء تحديث التوصيات: " + ex.Message);
            }
            finally
            {
                recommendationUpdateBusy = false;
            }
        }
        /// <summary>
        /// Picks up to five admin-only recommendations from the loaded data. A row qualifies when
        /// its daily liquidity is above 1,000,000 and its percent change is above 3.0. Rows are
        /// ordered by percent change, highest first. For example, changes of 4.5, 3.2 and 2.9 with
        /// enough liquidity yield the 4.5 and 3.2 rows. Each pick is posted with its close price as
        /// the buy price.
        /// </summary>
        private void GenerateDailyRecommendationsFromMarketWatch()
        {
            if (!Session.IsAdmin)
                return;

            if (originalData == null || originalData.Rows.Count == 0)
                return;

            var recommendations = originalData.AsEnumerable()
                .Where(r =>
                    decimal.TryParse(SanitizeNumeric(r["سيولة يومية"]), out decimal liquidity) &&
                    liquidity > 1_000_000 &&
                    decimal.TryParse(SanitizeNumeric(r["التغير%"]), out decimal changePercent) &&
                    changePercent > 3.0m)
                .OrderByDescending(r =>
                    decimal.TryParse(SanitizeNumeric(r["التغير%"]), out decimal val)
                    ? val
                    : 0m)
                .Take(5);

            foreach (var row in recommendations)
            {
                string symbol = GetSafeValue(row, "📌 الرمز");
                // Rows whose close price does not parse are skipped and nothing is sent for them.
                if (!double.TryParse(GetSafeValue(row, "الإغلاق"), out double closePrice))
                    continue;

                try
                {
                    // Each POST is waited on synchronously, one symbol after another, so the
                    // calling thread blocks until every request finishes. A failed request is
                    // ignored and the loop moves on.
                    Services.PersonalDataApi
                        .SendAsync(new HttpMethod("POST"), "api/admin/recommendations/cache", new { symbol, buyPrice = closePrice })
                        .GetAwaiter().GetResult();

                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Returns an empty string when the column is absent or the value is null, so callers can
        /// parse the result without checking for null.
        /// </summary>
        private string GetSafeValue(DataRow row, string columnName)
        {
            return row.Table.Columns.Contains(columnName) ? row[columnName]?.ToString() ?? "" : "";
        }
        /// <summary>
        /// Strips percent signs and surrounding spaces before a numeric parse. For example, " 4.5%
        /// " becomes "4.5", and null becomes an empty string that fails to parse.
        /// </summary>
        private string SanitizeNumeric(object value)
        {
            return value?.ToString().Replace("%", "").Trim() ?? "";
        }
        /// <summary>
        /// Disposes the designer's component container, which owns the timer and binding source
        /// created in InitializeComponent, before the base form cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Designer setup: a read-only, right-to-left grid that fills the form, selects whole rows
        /// one at a time and does not let users add or delete rows. The form opens maximized, and
        /// the Load handler is attached here.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MarketWatchForm));
            dgvMarket = new DataGridView();
            bindingSource1 = new BindingSource(components);
            timer1 = new System.Windows.Forms.Timer(components);
            ((System.ComponentModel.ISupportInitialize)dgvMarket).BeginInit();
            ((System.ComponentModel.ISupportInitialize)bindingSource1).BeginInit();
            SuspendLayout();
            // 
            // dgvMarket
            // 
            dgvMarket.AllowUserToAddRows = false;
            dgvMarket.AllowUserToDeleteRows = false;
            dgvMarket.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvMarket.Dock = DockStyle.Fill;
            dgvMarket.Location = new Point(0, 0);
            dgvMarket.Margin = new Padding(3, 4, 3, 4);
            dgvMarket.MultiSelect = false;
            dgvMarket.Name = "dgvMarket";
            dgvMarket.ReadOnly = true;
            dgvMarket.RightToLeft = RightToLeft.Yes;
            dgvMarket.RowHeadersWidth = 51;
            dgvMarket.RowTemplate.Height = 25;
            dgvMarket.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvMarket.Size = new Size(914, 600);
            dgvMarket.TabIndex = 5;
            // 
            // MarketWatchForm
            // 
            AutoScaleDimensions = new SizeF(8F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(914, 600);
            Controls.Add(dgvMarket);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(3, 4, 3, 4);
            Name = "MarketWatchForm";
            RightToLeft = RightToLeft.Yes;
            Text = "متابعة مستكشف السوق";
            WindowState = FormWindowState.Maximized;
            Load += MarketWatchForm_Load;
            ((System.ComponentModel.ISupportInitialize)dgvMarket).EndInit();
            ((System.ComponentModel.ISupportInitialize)bindingSource1).EndInit();
            ResumeLayout(false);
        }
        /// <summary>
        /// Binding must happen before the data load so loaded rows reach the grid. The load call is
        /// not awaited, so the recommendation updater starts without waiting for the data.
        /// </summary>
        private void MarketWatchForm_Load(object sender, EventArgs e)
        {
            this.bindingSource.DataSource = this.originalData;
            this.dgvMarket.DataSource = this.bindingSource;
            AddMarketRequestBox();

            LoadMarketDataAsync(autoPickFirst: true);
            StartRecommendationUpdater(); // يعمل بالخلفية فوراً عند الدخول
        }
        private void OpenStockGuideForm(object sender, EventArgs e)
        {
            if (IsDisposed || Disposing) return;

            // Uses the first selected row when there is one, otherwise the current cell's row.
            // With no symbol column, the symbol is empty and the user is asked to pick a stock.
            DataGridViewRow? row = dgvMarket.SelectedRows.Count > 0 ? dgvMarket.SelectedRows[0] : dgvMarket.CurrentRow;
            string symbol = row != null && dgvMarket.Columns.Contains("📌 الرمز")
                ? (Convert.ToString(row.Cells["📌 الرمز"].Value)?.Trim() ?? "")
                : "";

            if (string.IsNullOrEmpty(symbol))
            {
                MessageBox.Show(this, "حدد السهم أولًا.", "المرشد الذكي للسهم");
                return;
            }

            // إغلاق قائمة السياق أولاً لتجنب النقر خارج عملية تشغيل المرشد
            dgvMarket.ContextMenuStrip?.Close(ToolStripDropDownCloseReason.ItemClicked);

            // تشغيل فتح/تنشيط المرشد في مسار الواجهة الطبيعي بعد اكتمال أي قائمة فوق عناصر التحكم
            BeginInvoke((Action)(() =>
            {
                if (IsDisposed || Disposing) return;

                // Guide windows are keyed by their Tag holding the symbol string. A window already
                // open for the same symbol is restored and activated instead of opening a second
                // copy.
                StockGuideForm? existing = Application.OpenForms.OfType<StockGuideForm>()
                    .FirstOrDefault(f => object.Equals(f.Tag, symbol));

                if (existing != null)
                {
                    if (existing.WindowState == FormWindowState.Minimized)
                        existing.WindowState = FormWindowState.Normal;
                    existing.Activate();
                }
                else
                {
                    var frm = new StockGuideForm(symbol) { Tag = symbol };
                    frm.Show(this);
                }
            }));
        }
        /// <summary>
        /// Row comparer that sorts a grid column numerically: the value is converted to double, a
        /// null cell counts as 0, and the result is multiplied by +1 or -1 to apply the direction.
        /// </summary>
        public class NumericColumnComparer : System.Collections.IComparer
        {
            private readonly string columnName;
            private readonly int sortOrder;

            public NumericColumnComparer(string columnName, ListSortDirection direction)
            {
                this.columnName = columnName;
                this.sortOrder = direction == ListSortDirection.Ascending ? 1 : -1;
            }

            public int Compare(object? x, object? y)
            {
                var row1 = (DataGridViewRow)x!;
                var row2 = (DataGridViewRow)y!;

                double val1 = Convert.ToDouble(row1.Cells[columnName].Value ?? 0);
                double val2 = Convert.ToDouble(row2.Cells[columnName].Value ?? 0);

                // For example, with 2 and 5 descending, CompareTo gives -1 and times -1 that gives
                // 1, so 5 comes first.
                return val1.CompareTo(val2) * sortOrder;
            }
        }
        /// <summary>
        /// Row comparer for date columns. A cell that is not a DateTime, including null, sorts as
        /// DateTime.MinValue, so descending order puts such cells last.
        /// </summary>
        public class DateTimeColumnComparer : System.Collections.IComparer
        {
            private readonly string columnName;
            private readonly int sortOrder;

            public DateTimeColumnComparer(string columnName, ListSortDirection direction)
            {
                this.columnName = columnName;
                this.sortOrder = direction == ListSortDirection.Ascending ? 1 : -1;
            }

            public int Compare(object? x, object? y)
            {
                var row1 = (DataGridViewRow)x!;
                var row2 = (DataGridViewRow)y!;

                // null-safe
                DateTime date1 = row1.Cells[columnName].Value as DateTime? ?? DateTime.MinValue;
                DateTime date2 = row2.Cells[columnName].Value as DateTime? ?? DateTime.MinValue;

                return date1.CompareTo(date2) * sortOrder;
            }
        }


        /// <summary>
        /// Adds the column only when it is missing, so repeated calls are harmless. A column added
        /// by name alone has string as its data type.
        /// </summary>
        internal static void EnsureColumn(DataTable t, string col)
        {
            if (!t.Columns.Contains(col))
                t.Columns.Add(col);
        }
    }
}
