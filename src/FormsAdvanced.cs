/*
 * Three WinForms windows: two small dialogs and a dark, right-to-left window listing watch-list
 * candidate stocks. The candidates window copies the caller's DataTable, binds it to a read-only
 * grid, and opens a per-symbol analysis window on double-click or right-click. It can export the
 * table to CSV or draw the grid to a PNG. Column widths and display formats set on the grid carry
 * through to the image, because the image reads each cell's formatted value. The CSV is built
 * straight from the DataTable with its own formatting rules.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    /// <summary>
    /// نموذج الإعدادات المتقدمة
    /// </summary>
    public class AdvancedSettingsForm : Form
    {
        /// <summary>
        /// Builds the whole window in code. It holds only one label that fills the client area,
        /// with no inputs and no stored settings.
        /// </summary>
        public AdvancedSettingsForm()
        {
            Text = "الإعدادات المتقدمة";
            Size = new Size(400,300);
            StartPosition = FormStartPosition.CenterParent;

            Label lbl = new Label
            {
                Text = "الإعدادات المتقدمة قريباً...",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(lbl);
        }
    }

    /// <summary>
    /// نموذج تفاصيل السهم
    /// </summary>
    public class StockDetailsForm : Form
    {
            /// <summary>
            /// The symbol is used twice: it is added to the window title, and it is appended to the
            /// chart address that the embedded browser loads as soon as the form is built.
            /// </summary>
            public StockDetailsForm(string symbol)
        {
            Text = "تفاصيل السهم: " + symbol;
            Size = new Size(600,400);
            StartPosition = FormStartPosition.CenterParent;

            WebBrowser wb = new WebBrowser
            {
                Dock = DockStyle.Fill,
                Url = new Uri("https://example.com/chart/" + symbol)
            };
            Controls.Add(wb);
        }
    }

    /// <summary>
    /// نموذج الأسهم المرشحة قبل التحرك
    /// يعرض قائمة مراقبة وليس توصية دخول مباشرة.
    /// </summary>
    public partial class BestCandidatesForm : Form
    {
        /// <summary>
        /// Private copy of the caller's rows. It is the source for the grid, the summary count, the
        /// CSV export and the image footer count.
        /// </summary>
        private readonly DataTable _candidates;
        private readonly DataGridView dgvCandidates = new DataGridView();
        private readonly Label lblSummary = new Label();

        /// <summary>
        /// Order matters here. InitializeComponent creates the designer container. The UI setup
        /// then overrides the designer's title and size and configures the grid before BindResults
        /// attaches data. This lets SetColumn find the columns generated from the table. A null
        /// argument yields an empty table, so later code can read Rows.Count without null checks.
        /// </summary>
        public BestCandidatesForm(DataTable candidates)
        {
            InitializeComponent();
            _candidates = candidates?.Copy() ?? new DataTable();
            InitializeCandidatesUi();
            BindResults();
        }

        /// <summary>
        /// Applies the dark right-to-left styling, builds the title and help banners, configures
        /// the grid and creates the button bar. It then docks everything so the grid fills whatever
        /// space the top and bottom bars leave.
        /// </summary>
        private void InitializeCandidatesUi()
        {
            Text = "أفضل الأسهم المرشحة قبل التحرك";
            StartPosition = FormStartPosition.CenterParent;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1100, 550);
            BackColor = Color.FromArgb(24, 24, 24);
            ForeColor = Color.White;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            Label lblTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 52,
                Text = "⭐ أفضل الأسهم المرشحة للمراقبة",
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(35, 35, 35),
                ForeColor = Color.Gold,
                Font = new Font("Tahoma", 15F, FontStyle.Bold)
            };

            Label lblHelp = new Label
            {
                Dock = DockStyle.Top,
                Height = 36,
                Text = "الترتيب حسب قوة التجميع والسيولة — انقر نقرا مزدوجا أو بزر الفأرة الأيمن لفتح محلل السهم",
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(42, 42, 42),
                ForeColor = Color.LightGray,
                Font = new Font("Tahoma", 9F, FontStyle.Bold)
            };

            ConfigureGrid();

            Control actionsPanel = CreateActionsPanel();

            lblSummary.Dock = DockStyle.Bottom;
            lblSummary.Height = 34;
            lblSummary.TextAlign = ContentAlignment.MiddleCenter;
            lblSummary.BackColor = Color.FromArgb(18, 18, 18);
            lblSummary.ForeColor = Color.LightGreen;
            lblSummary.Font = new Font("Tahoma", 10F, FontStyle.Bold);

            // ملاحظة: في WinForms تضاف عناصر Z-order بهذا الترتيب العكسي داخل هذه الدالة.
            // نضيف الجدول أولا ثم الأزرار/الرأس/ملخص النتائج لكي تبقى كلها مرئية.
            Controls.Add(dgvCandidates);
            Controls.Add(actionsPanel);
            Controls.Add(lblHelp);
            Controls.Add(lblTitle);
            Controls.Add(lblSummary);
        }

        /// <summary>
        /// Returns a fixed-height top bar with two export buttons. The PNG button is added first,
        /// so it leads the right-to-left flow. WrapContents is false, so the buttons stay on one
        /// line and are not pushed to a second row.
        /// </summary>
        private Control CreateActionsPanel()
        {
            FlowLayoutPanel panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 48,
                Padding = new Padding(8),
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = Color.FromArgb(32, 32, 32)
            };

            // The delegates ignore sender and arguments. Each button simply calls its export
            // routine, and that routine handles the empty-table case and any save error itself.
            Button savePngButton = MakeActionButton("🖼 حفظ كصورة PNG", Color.FromArgb(0, 115, 165), 145);
            savePngButton.Click += delegate(object _sender, EventArgs _args) { SaveResultsAsImage(); };

            Button saveCsvButton = MakeActionButton("📄 حفظ كملف CSV", Color.FromArgb(0, 130, 75), 145);
            saveCsvButton.Click += delegate(object _sender, EventArgs _args) { SaveResultsAsCsv(); };

            panel.Controls.Add(savePngButton);
            panel.Controls.Add(saveCsvButton);
            return panel;
        }

        /// <summary>
        /// Shared factory so both export buttons look the same: flat, borderless, 32 pixels high,
        /// white bold text on the given colour. Only the caption, colour and width change from
        /// button to button.
        /// </summary>
        private static Button MakeActionButton(string text, Color color, int width)
        {
            Button button = new Button
            {
                Text = text,
                Width = width,
                Height = 32,
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Tahoma", 9F, FontStyle.Bold)
            };
            button.FlatAppearance.BorderSize = 0;
            return button;
        }

        /// <summary>
        /// Makes the grid view-only with single full-row selection. Autosizing is turned off so the
        /// fixed widths set later in SetColumn stay as set. The handlers wired at the end tie
        /// formatting and both open gestures to this grid.
        /// </summary>
        private void ConfigureGrid()
        {
            dgvCandidates.Dock = DockStyle.Fill;
            dgvCandidates.ReadOnly = true;
            dgvCandidates.AllowUserToAddRows = false;
            dgvCandidates.AllowUserToDeleteRows = false;
            dgvCandidates.MultiSelect = false;
            dgvCandidates.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvCandidates.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            dgvCandidates.RowHeadersVisible = false;
            dgvCandidates.BackgroundColor = Color.FromArgb(27, 27, 27);
            dgvCandidates.BorderStyle = BorderStyle.None;
            dgvCandidates.EnableHeadersVisualStyles = false;
            dgvCandidates.ColumnHeadersHeight = 38;
            dgvCandidates.RowTemplate.Height = 34;

            dgvCandidates.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(48, 48, 48),
                ForeColor = Color.Gold,
                Font = new Font("Tahoma", 9F, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleCenter
            };

            dgvCandidates.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(29, 29, 29),
                ForeColor = Color.White,
                Font = new Font("Tahoma", 9F, FontStyle.Regular),
                Alignment = DataGridViewContentAlignment.MiddleCenter,
                SelectionBackColor = Color.FromArgb(35, 95, 130),
                SelectionForeColor = Color.White
            };

            dgvCandidates.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(38, 38, 38);
            dgvCandidates.CellFormatting += DgvCandidates_CellFormatting;
            // A double-click on the header row gives RowIndex -1. The check stops that from
            // opening a stock.
            dgvCandidates.CellDoubleClick += delegate(object _sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0) OpenSelectedStock();
            };
            dgvCandidates.MouseDown += DgvCandidates_MouseDown;
        }

        /// <summary>
        /// Setting DataSource makes the grid create one column per table column, named after the
        /// table column. The widths and formats below then apply by those names, in the Arabic
        /// column names the table is expected to have.
        /// </summary>
        private void BindResults()
        {
            dgvCandidates.DataSource = _candidates;

            // Each call is skipped when the table lacks that column. A partial table still binds,
            // and only its columns are sized. For example, "N2" shows 12.3456 as 12.35, and
            // "yyyy-MM-dd" shows dates without a time.
            SetColumn("الرمز", 70);
            SetColumn("الاسم", 170);
            SetColumn("الإغلاق", 80, "N2");
            SetColumn("الاتجاه", 95);
            SetColumn("الدرجة", 70);
            SetColumn("التصنيف", 120);
            SetColumn("درجة التصريف", 95);
            SetColumn("RVOL", 70, "N2");
            SetColumn("CMF20", 75, "N3");
            SetColumn("OBV", 90);
            SetColumn("VWAP20", 85, "N2");
            SetColumn("المقاومة", 85, "N2");
            SetColumn("البعد %", 75, "N2");
            SetColumn("ضغط ATR", 80, "N2");
            SetColumn("الأسباب", 450);
            SetColumn("آخر تاريخ", 95, "yyyy-MM-dd");

            // Counts rows of the copied table, not grid rows. With the grid read-only and adding
            // rows disabled, the two counts stay the same.
            lblSummary.Text = $"عدد الأسهم المرشحة: {_candidates.Rows.Count} — هذه قائمة مراقبة وليست إشارة دخول مباشرة";

            // Selecting the first row and making it current lets OpenSelectedStock work at once.
            // The guard avoids indexing Rows[0] when the table is empty.
            if (dgvCandidates.Rows.Count > 0)
            {
                dgvCandidates.Rows[0].Selected = true;
                dgvCandidates.CurrentCell = dgvCandidates.Rows[0].Cells[0];
            }
        }

        /// <summary>
        /// The column's Width and DefaultCellStyle.Format also drive CreateResultsImage, which
        /// reads column widths and formatted values. A change here changes the saved PNG too.
        /// </summary>
        private void SetColumn(string name, int width, string format = null)
        {
            if (!dgvCandidates.Columns.Contains(name)) return;
            dgvCandidates.Columns[name].Width = width;
            if (!string.IsNullOrWhiteSpace(format))
                dgvCandidates.Columns[name].DefaultCellStyle.Format = format;
        }

        /// <summary>
        /// Colours the whole row from its grade text and bolds only the score column. Two exact
        /// grade strings get green shades, and every other value, including an empty or missing
        /// one, falls back to gold. The image export repeats this same mapping.
        /// </summary>
        private void DgvCandidates_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells arrive with RowIndex -1 and have no data row to read.
            if (e.RowIndex < 0) return;

            DataGridViewRow row = dgvCandidates.Rows[e.RowIndex];
            string grade = Convert.ToString(row.Cells["التصنيف"].Value) ?? string.Empty;

            if (grade == "جاهز للاختراق")
                row.DefaultCellStyle.ForeColor = Color.LimeGreen;
            else if (grade == "تجميع قوي")
                row.DefaultCellStyle.ForeColor = Color.LightGreen;
            else
                row.DefaultCellStyle.ForeColor = Color.Gold;

            if (dgvCandidates.Columns[e.ColumnIndex].Name == "الدرجة")
                e.CellStyle.Font = new Font(dgvCandidates.Font, FontStyle.Bold);
        }

        /// <summary>
        /// Right-click first makes the row under the pointer the only selected and current row,
        /// because OpenSelectedStock reads the selection and not the pointer. A click outside any
        /// data row gives RowIndex -1 and does nothing.
        /// </summary>
        private void DgvCandidates_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            var hit = dgvCandidates.HitTest(e.X, e.Y);
            if (hit.RowIndex < 0) return;

            dgvCandidates.ClearSelection();
            dgvCandidates.Rows[hit.RowIndex].Selected = true;
            dgvCandidates.CurrentCell = dgvCandidates.Rows[hit.RowIndex].Cells[0];
            OpenSelectedStock();
        }

        /// <summary>
        /// Reads the symbol from the first selected row and opens a new analysis window each time,
        /// without blocking. An empty or whitespace symbol does nothing. An exception thrown while
        /// building or showing that window is caught here and shown as an error message, so the
        /// list stays open.
        /// </summary>
        private void OpenSelectedStock()
        {
            if (dgvCandidates.SelectedRows.Count == 0) return;
            string symbol = Convert.ToString(dgvCandidates.SelectedRows[0].Cells["الرمز"].Value) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(symbol)) return;

            try
            {
                StockVisualAnalysisForm visualAnalysisForm = new StockVisualAnalysisForm(symbol);
                visualAnalysisForm.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذر فتح محلل السهم:\n" + ex.Message,
                    "خطأ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes every column and row of the copied table, including columns the grid might hide.
        /// Each field is formatted by FormatExportValue and quoted by CsvValue, with a header line
        /// first. The encoding writes a UTF-8 byte order mark ahead of the Arabic text. Any file
        /// error is reported in a message box rather than thrown.
        /// </summary>
        private void SaveResultsAsCsv()
        {
            if (_candidates.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد نتائج لحفظها.",
                    "حفظ النتائج",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            using SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "ملف CSV (*.csv)|*.csv",
                FileName = $"الأسهم_المرشحة_{DateTime.Now:yyyyMMdd_HHmm}.csv",
                AddExtension = true,
                DefaultExt = "csv"
            };

            // Cancelling the dialog leaves quietly, with no file and no message.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                using StreamWriter writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(true));
                // Column names go through the same quoting as values, so a name that contains a
                // comma stays in one field.
                string[] headers = _candidates.Columns.Cast<DataColumn>()
                    .Select(column => CsvValue(column.ColumnName))
                    .ToArray();
                writer.WriteLine(string.Join(",", headers));

                foreach (DataRow row in _candidates.Rows)
                {
                    string[] values = _candidates.Columns.Cast<DataColumn>()
                        .Select(column => CsvValue(FormatExportValue(row[column], column)))
                        .ToArray();
                    writer.WriteLine(string.Join(",", values));
                }

                MessageBox.Show("تم حفظ النتائج بنجاح:\n" + dialog.FileName,
                    "حفظ كملف",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذر حفظ الملف:\n" + ex.Message,
                    "خطأ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Unlike the CSV path, the empty check reads the grid's rows, since the image is drawn
        /// from the grid. The bitmap is created and disposed inside the try, so a drawing or save
        /// error becomes an error message.
        /// </summary>
        private void SaveResultsAsImage()
        {
            if (dgvCandidates.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد نتائج لحفظها.",
                    "حفظ النتائج",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            using SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "صورة PNG (*.png)|*.png",
                FileName = $"الأسهم_المرشحة_{DateTime.Now:yyyyMMdd_HHmm}.png",
                AddExtension = true,
                DefaultExt = "png"
            };

            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                using Bitmap image = CreateResultsImage();
                image.Save(dialog.FileName, ImageFormat.Png);
                MessageBox.Show("تم حفظ الصورة بنجاح:\n" + dialog.FileName,
                    "حفظ كصورة",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذر حفظ الصورة:\n" + ex.Message,
                    "خطأ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Draws a title band, a header row, one band per grid row and a footer. Columns run right
        /// to left in display order, so DisplayIndex 0 sits at the right edge, as in the RTL grid.
        /// Cell text is each cell's FormattedValue, so it shows the N2/N3/date formats set on the
        /// grid.
        /// </summary>
        private Bitmap CreateResultsImage()
        {
            // نرسم الأعمدة القابلة للقراءة بالترتيب الفعلي داخل الجدول حتى تطابق الصورة العرض المخزَّن.
            DataGridViewColumn[] columns = dgvCandidates.Columns.Cast<DataGridViewColumn>()
                .Where(column => column.Visible)
                .OrderBy(column => column.DisplayIndex)
                .ToArray();

            // Width is at least 1100, with 18 pixels of margin on each side. For example, visible
            // widths summing to 1805 give 1841. A sum of 900 keeps 1100, and the table then hugs
            // the right margin with empty space on the left.
            int tableWidth = columns.Sum(column => column.Width);
            int width = Math.Max(1100, tableWidth + 36);
            // Height is 84 for the title area, 42 for the header, 40 per row and room for the
            // footer. The constants add up to 108 + 48 + 36 = 192, so 5 rows give 192 + 200 = 392.
            int height = 108 + (dgvCandidates.Rows.Count * 40) + 48 + 36;

            Bitmap bitmap = new Bitmap(width, height);
            // Only the stored DPI changes, not the pixel size. Fonts given in points are turned
            // into pixels at this resolution when drawing on this bitmap.
            bitmap.SetResolution(144F, 144F);

            using Graphics graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.FromArgb(24, 24, 24));
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            using Font titleFont = new Font("Tahoma", 16F, FontStyle.Bold);
            using Font headerFont = new Font("Tahoma", 9F, FontStyle.Bold);
            using Font cellFont = new Font("Tahoma", 9F, FontStyle.Regular);
            using Font footerFont = new Font("Tahoma", 9F, FontStyle.Bold);
            using Pen borderPen = new Pen(Color.FromArgb(75, 75, 75));
            using SolidBrush headerBack = new SolidBrush(Color.FromArgb(48, 48, 48));
            using SolidBrush rowBack = new SolidBrush(Color.FromArgb(29, 29, 29));
            using SolidBrush alternateRowBack = new SolidBrush(Color.FromArgb(38, 38, 38));

            using StringFormat centered = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.DirectionRightToLeft
            };

            RectangleF titleRect = new RectangleF(18, 18, width - 36, 66);
            graphics.DrawString("أفضل الأسهم المرشحة قبل التحرك", titleFont, Brushes.Gold, titleRect, centered);

            int y = 84;
            int rightEdge = width - 18;

            // الرأس يُرسم من اليمين إلى اليسار ليحافظ على اتجاه الجدول في الواجهة.
            int columnRight = rightEdge;
            foreach (DataGridViewColumn column in columns)
            {
                int left = columnRight - column.Width;
                Rectangle cell = new Rectangle(left, y, column.Width, 42);
                graphics.FillRectangle(headerBack, cell);
                graphics.DrawRectangle(borderPen, cell);
                graphics.DrawString(column.HeaderText, headerFont, Brushes.Gold, cell, centered);
                columnRight = left;
            }

            y += 42;
            for (int rowIndex = 0; rowIndex < dgvCandidates.Rows.Count; rowIndex++)
            {
                DataGridViewRow row = dgvCandidates.Rows[rowIndex];
                columnRight = rightEdge;
                // Even-indexed rows use the base colour and odd rows the alternate one, matching
                // the grid's alternating style.
                Brush backgroundBrush = rowIndex % 2 == 0 ? rowBack : alternateRowBack;
                string grade = Convert.ToString(row.Cells["التصنيف"].Value) ?? string.Empty;
                Brush foreground = grade == "جاهز للاختراق" ? Brushes.LimeGreen :
                                   grade == "تجميع قوي" ? Brushes.LightGreen : Brushes.Gold;

                foreach (DataGridViewColumn column in columns)
                {
                    // Each cell takes its left edge from the running right edge, then hands that
                    // left edge to the next column. This walks leftward by each column's width.
                    int left = columnRight - column.Width;
                    Rectangle cell = new Rectangle(left, y, column.Width, 40);
                    graphics.FillRectangle(backgroundBrush, cell);
                    graphics.DrawRectangle(borderPen, cell);

                    string value = Convert.ToString(row.Cells[column.Index].FormattedValue) ?? string.Empty;
                    // The inset keeps text 4 pixels off the side borders and 2 pixels off the top
                    // and bottom. Text that is too long, such as the reasons column, is cut with
                    // an ellipsis by the shared StringFormat.
                    graphics.DrawString(value, cellFont, foreground, Rectangle.Inflate(cell, -4, -2), centered);
                    columnRight = left;
                }

                y += 40;
            }

            RectangleF footerRect = new RectangleF(18, y + 6, width - 36, 42);
            string footer = $"عدد الأسهم: {_candidates.Rows.Count}  |  " +
                            $"تاريخ الحفظ: {DateTime.Now:yyyy-MM-dd HH:mm}  |  " +
                            "قائمة مراقبة وليست إشارة دخول مباشرة";
            graphics.DrawString(footer, footerFont, Brushes.LightGray, footerRect, centered);

            return bitmap;
        }

        /// <summary>
        /// DBNull and null become empty fields. Dates keep only the day as yyyy-MM-dd. Double and
        /// decimal are rounded to at most three decimals with trailing zeros dropped: 12.34567
        /// gives 12.346, and 5.0 gives 5. Every other type uses its plain string form.
        /// </summary>
        private static string FormatExportValue(object value, DataColumn column)
        {
            if (value == null || value == DBNull.Value) return string.Empty;
            if (column.DataType == typeof(DateTime)) return Convert.ToDateTime(value).ToString("yyyy-MM-dd");
            if (column.DataType == typeof(double) || column.DataType == typeof(decimal))
                return Convert.ToDouble(value).ToString("0.###");
            return Convert.ToString(value) ?? string.Empty;
        }

        /// <summary>
        /// Every field is wrapped in quotes and each inner quote is doubled. This keeps commas and
        /// line breaks inside one field: a"b,c becomes "a""b,c". Null becomes an empty quoted
        /// field.
        /// </summary>
        private static string CsvValue(string value)
        {
            string cleaned = value ?? string.Empty;
            return "\"" + cleaned.Replace("\"", "\"\"") + "\"";
        }
    }
}
