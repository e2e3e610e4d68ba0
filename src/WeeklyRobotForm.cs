/*
 * Runs a simulated weekly trading robot over SQL Server tables: it loads DailyPrice into the
 * opportunities grid, then every ten seconds during Riyadh trading hours reloads prices, closes
 * open WeeklyRobotPortfolio rows that meet an exit rule, opens new rows from qualifying price rows
 * and rebinds the active and closed grids. Three pieces of state are shared: _marketData holds the
 * last price load and is read by the buy, exit and valuation code; _capital is an in-memory cash
 * counter; dgvActive's bound table serves as the list of open trades for the summary bar.
 * InitAsync runs from Shown and starts the timer last. A tick disables the timer until its awaited
 * work ends, so ticks never overlap.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Drawing;
using System.Dynamic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace MarketExplorerWinForms;
public class WeeklyRobotForm : Form
{
    /// <summary>
    /// Caps the number of blocked symbols in EvaluateBuyAsync and is also the divisor base for
    /// trade size: with 5 and 2 open trades, each new trade is sized from _capital / 3.
    /// </summary>
    private const int _maxActiveTrades = 5;
    /// <summary>
    /// Header text given to the ProfitPercent column by both rename maps; the CellFormatting
    /// handlers and DgvClosed_DataBindingComplete compare against this value, so all of them must
    /// change together.
    /// </summary>
    private const string ProfitHeader = "٪ ربح";

    /// <summary>
    /// Read once when the form is constructed; every query in the form, including the synchronous
    /// one in GetClosedTradesProfit, uses this value.
    /// </summary>
    private readonly string _cs = MarketExplorer.Database.ConnectionString;
    /// <summary>
    /// In-memory cash used only for sizing buys and for UpdateCapitalLabels; it starts at 100000 on
    /// every run and is lowered by each buy and raised by each exit, but nothing here reloads it
    /// from the database.
    /// </summary>
    double _capital = 100000;
    Label lblCapital, lblPortfolioValue, lblProfit, lblStatus;
    DataGridView dgvOpportunities, dgvActive, dgvClosed;
    BindingSource bindingSource = new BindingSource();
    DataTable _marketData;
    SplitContainer mainSplit;
    Button btnWeeklyReport;
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// InsertTradeAsync stores "Bullish" in MarketAtEntry when this is above zero and "Bearish"
    /// otherwise, so the value 0 records "Bearish".
    /// </summary>
    double _marketChange = 0;
    /// <summary>
    /// Multiplies the fixed 100000 base to get the ceiling on the total TradeAmount of open trades;
    /// at 1.00 the ceiling is 100000, and at 0.5 it would be 50000.
    /// </summary>
    double _buyCapitalRatio = 1.00;     // = 100% من النقدية قابلة للشراء

    double _currentProfitTarget = 0.025; // 2.5%
    bool _marketWasPositive = false;
    /// <summary>
    /// Re-entrancy flag for EvaluateBuyAsync; it is set before the first await and cleared in a
    /// finally block, so a second call made while one is pending returns at once.
    /// </summary>
    bool _isEvaluatingBuy = false;

    // عناصر التصميم
    Label lblPurchaseAmount;
    public WeeklyRobotForm()
    {
        // InitializeComponent sets the icon and base window properties first; BuildUI then
        // replaces the title, layout and controls, so BuildUI's settings win where both set the
        // same property.
        InitializeComponent();
        BuildUI();




        // BuildUI has already added its own Shown handler for the splitter, so on first show the
        // splitter is placed first, then this delayed toast starts, then InitAsync starts; neither
        // awaits the other.
        this.Shown += RobotTraderForm_Shown;
        // Loading starts only after the form is shown; the grids then have window handles, and
        // LoadMarketDataAsync binds dgvOpportunities only when its handle exists.
        this.Shown += async (s, e) => await InitAsync();
    }
    private async void RobotTraderForm_Shown(object sender, EventArgs e)
    {
        // The 800 ms await yields to the message loop, so InitAsync begins loading while the
        // welcome toast waits; an exception here cannot be awaited by the caller because the
        // handler is async void.
        await Task.Delay(800); 
        ShowWelcomeToast("🤖 تم تشغيل روبوت التداول بنجاح!");
    }

    void ShowWelcomeToast(string message)
    {
        ToastForm toast = new ToastForm(message);
        toast.Show(); 
    }

    /// <summary>
    /// Created in StartTimer after the first data load and disposed in Dispose; it stays null until
    /// InitAsync finishes its loads.
    /// </summary>
    Timer _timer;

    /// <summary>
    /// Prices load first so that _marketData exists before RefreshTradesGridsAsync computes
    /// portfolio value from it. LoadClosedTradesAsync then rebinds dgvClosed to a fresh
    /// unconfigured table, replacing the one bound by the refresh, until the first tick refreshes
    /// it again. StartTimer comes last, so the first tick fires ten seconds after loading ends.
    /// </summary>
    private async Task InitAsync()
    {
        await LoadMarketDataAsync();
        await RefreshTradesGridsAsync();   // يملأ dgvActive و dgvClosed
        await LoadClosedTradesAsync();
        StartTimer();
    }


    /// <summary>
    /// Builds every control in code: a summary bar, an actions panel, and a horizontal split with
    /// opportunities on top and a vertical split of active and closed trades below. Each of the
    /// three grids comes from CreateStyledDataGridView and gets its own CellFormatting handler
    /// here.
    /// </summary>
    private void BuildUI()
    {
        Text = "🤖 روبوت التداول الأسبوعي";
        WindowState = FormWindowState.Maximized;
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;

        Font = new Font("Tahoma", 9);
        BackColor = Color.White;

        // 1. 🔹 شريط الملخص المالي
        var pnlSummary = new Panel
        {
            Dock = DockStyle.Top,
            Height = 60,
            BackColor = Color.FromArgb(230, 240, 250),
            BorderStyle = BorderStyle.FixedSingle
        };

        var tbl = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 5,
            RowCount = 1,
            Padding = new Padding(10, 5, 10, 5)
        };
        for (int i = 0; i < 6; i++) tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666666f));

        // These starting texts are placeholders; UpdateFinancialSummary at the end of this method
        // rewrites all four labels with freshly computed figures.
        lblCapital = CreateFinancialLabel("💰 النقدية", "100,000.00 ر.س");
        lblPortfolioValue = CreateFinancialLabel("📊 قيمة المحفظة", "0.00 ر.س");
        lblPurchaseAmount = CreateFinancialLabel("🛒 المشتريات", "0.00 ر.س");
        lblProfit = CreateFinancialLabel("📈 الربح/الخسارة", "0.00 ر.س");
        lblStatus = new Label
        {
            Text = "🟢 السوق مفتوح",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Tahoma", 10, FontStyle.Bold),
            ForeColor = Color.Green
        };
        // Each click opens a new report window and keeps no reference to it, so several report
        // windows can be open at once.
        var btnWeeklyReport = new Button
        {
            Text = "📊 تقرير ربح الروبوت الأسبوعي",
            Height = 30,
            Width = 180,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            Font = new Font("Tahoma", 9)
        };
        btnWeeklyReport.FlatAppearance.BorderSize = 1;
        btnWeeklyReport.FlatAppearance.BorderColor = Color.Silver;
        btnWeeklyReport.Click   += (s, e) =>
        {
            var form = new WeeklyProfitReportForm();
            form.Show();
        };

        tbl.Controls.Add(lblCapital, 0, 0);
        tbl.Controls.Add(lblPortfolioValue, 1, 0);
        tbl.Controls.Add(lblPurchaseAmount, 2, 0);
        tbl.Controls.Add(lblProfit, 3, 0);
        tbl.Controls.Add(lblStatus, 4, 0);
        tbl.Controls.Add(btnWeeklyReport, 5, 0);
        pnlSummary.Controls.Add(tbl);

        var btnReport = new Button
        {
            Text = "📄 تقرير الأرباح الأسبوعية",
            Height = 30,
            Width = 150,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            Font = new Font("Tahoma", 9)
        };
        btnReport.FlatAppearance.BorderSize = 1;
        btnReport.FlatAppearance.BorderColor = Color.Silver;
        btnReport.Click += (s, e) => new WeeklyProfitReportForm().Show();
        var pnlActions = new Panel
        {
            Dock = DockStyle.Top,
            Height = 50,
            BackColor = Color.FromArgb(245, 245, 245),
            Padding = new Padding(10)
        };

        // 1. إنشاء الجروب بوكس
        var groupBox = new GroupBox
        {
            Dock = DockStyle.Fill,
            Text = "📊 فرص التداول",
            Font = new Font("Tahoma", 9, FontStyle.Bold),
            Padding = new Padding(10),
            ForeColor = Color.DarkBlue,
            BackColor = Color.WhiteSmoke // ← هنا
        };

        // Left unbound here; LoadMarketDataAsync binds it through bindingSource once the form has
        // a handle.
        dgvOpportunities = CreateStyledDataGridView();
        groupBox.Controls.Add(dgvOpportunities);

        // 2. Split بين الصفقات النشطة والمغلقة
        var bottomSplit = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical
        };

        // 3. الصفقات النشطة

        var pnlActive = new GroupBox
        {
            Dock = DockStyle.Fill,
            Text = "📈 الصفقات النشطة",
            Font = new Font("Tahoma", 9, FontStyle.Bold),
            Padding = new Padding(10),
            ForeColor = Color.DarkGreen,
            BackColor = Color.FromArgb(235, 255, 235) // أخضر فاتح
        };

        dgvActive = CreateStyledDataGridView();
        pnlActive.Controls.Add(dgvActive);
        bottomSplit.Panel1.Controls.Add(pnlActive);



        // 4. الصفقات المغلقة

        var pnlClosed = new GroupBox
        {
            Dock = DockStyle.Fill,
            Text = "📉 الصفقات المغلقة",
            Font = new Font("Tahoma", 9, FontStyle.Bold),
            Padding = new Padding(10),
            ForeColor = Color.DarkRed,
            BackColor = Color.FromArgb(255, 235, 235) // أحمر فاتح
        };

        dgvClosed = CreateStyledDataGridView();
        pnlClosed.Controls.Add(dgvClosed);
        bottomSplit.Panel2.Controls.Add(pnlClosed);


        // 5. Split رئيسي: الفرص في الأعلى، الصفقات في الأسفل
        mainSplit = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal
        };

        // أعلى
        mainSplit.Panel1.Controls.Add(groupBox);

        // أسفل (يحتوي على النشطة والمغلقة)
        mainSplit.Panel2.Controls.Add(bottomSplit);

        // 6. إضافة الـ SplitContainer إلى الفورم مباشرة
        Controls.Clear(); // تأكد إن الفورم فاضي
        // In docking layout the control added last is docked first, so pnlSummary takes the top
        // edge, pnlActions sits below it and mainSplit fills the rest; reordering these Add calls
        // changes the stacking.
        Controls.Add(mainSplit);
        Controls.Add(pnlActions);
        Controls.Add(pnlSummary);

        // ربط أحداث التنسيق والفلترة واللونة مثل الإصدارات السابقة
        dgvOpportunities.CellFormatting += DgvMarket_CellFormatting;
        // All three handlers compare HeaderText, so they depend on the header names set by the SQL
        // aliases and by the rename maps used in ConfigureTradesGrid and LocalizeHeaders.
        dgvActive.CellFormatting += dgvActive_CellFormatting;
        dgvClosed.CellFormatting += dgvClosed_CellFormatting;

        // An empty Filter shows every row of the bound table. The grid has no rows yet, so the
        // highlight reset that follows loops over nothing.
        bindingSource.Filter = string.Empty;
        ClearHighlighting(dgvOpportunities);

        // بعد إنشاء الفورم

        this.Shown += (s, e) =>
        {
            // Set on Shown, after the form has taken its maximized size; it uses the whole window
            // height, title bar included, so the top pane is slightly under half of the client
            // area.
            mainSplit.SplitterDistance = this.Height / 2; // نصف الشاشة
        };

        // No grid is bound yet, so purchases and portfolio value come out as 0, but
        // GetClosedTradesProfit still opens a synchronous connection here; the constructor
        // therefore waits on the database and throws if it cannot be reached.
        UpdateFinancialSummary(); // لأنها تتحسب من بيانات الجداول

    }
    private void BtnWeeklyReport_Click(object sender, EventArgs e)
    {
        using (var reportForm = new WeeklyProfitReportForm())
        {
            reportForm.Show(this);
        }
    }

    /// <summary>
    /// Runs for each painted cell of the opportunities grid and tests the header against a series
    /// of independent ifs; every match writes the same CellStyle, so a later match overrides an
    /// earlier one for that cell.
    /// </summary>
    private void DgvMarket_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
    {
        var dgv = sender as DataGridView;
        // A RowIndex of -1 is the header row, and it carries no data to style.
        if (e.RowIndex < 0) return;
        var row = dgv.Rows[e.RowIndex];
        if (row.IsNewRow) return;

        // Headers here are the SQL aliases from LoadMarketDataAsync; the LocalizeHeaders map has
        // no keys that equal those column names, so the headers stay unchanged.
        var col = dgv.Columns[e.ColumnIndex].HeaderText;
        var value = row.Cells[e.ColumnIndex].Value?.ToString();
        // Null, DBNull and blank values leave the cell with the default and row styles.
        if (string.IsNullOrWhiteSpace(value)) return;

        if (col == "📌 الرمز" && double.TryParse(value, out _))
        {
            e.CellStyle.BackColor = Color.FromArgb(255, 245, 225);
            e.CellStyle.ForeColor = Color.Black;
            e.CellStyle.Font = new Font(dgv.Font, FontStyle.Bold);
        }
        if (col == "تحليل وليامز")
        {
            if (value.Contains("تشبع شرائي"))
            {
                e.CellStyle.BackColor = Color.LightPink;
                e.CellStyle.ForeColor = Color.DarkRed;
                e.CellStyle.Font = new Font(dgv.Font, FontStyle.Bold);
            }
            else if (value.Contains("تشبع بيعي"))
            {
                e.CellStyle.BackColor = Color.LightGreen;
                e.CellStyle.ForeColor = Color.DarkGreen;
                e.CellStyle.Font = new Font(dgv.Font, FontStyle.Bold);
            }
            else if (value.Contains("عادي"))
            {
                e.CellStyle.BackColor = Color.White;
                e.CellStyle.ForeColor = Color.Gray;
            }
        }
        if (col == "الاسم")
        {
            e.CellStyle.BackColor = Color.FromArgb(255, 245, 225);
            e.CellStyle.ForeColor = Color.Black;
            e.CellStyle.Font = new Font(dgv.Font, FontStyle.Bold);
        }
        //  نصيحة العمود
        if (col == "النصيحة" && (value.Contains("شراء فوري") || value.Contains("شراء") || value.Contains("دخول")))
        {
            e.CellStyle.BackColor = Color.FromArgb(200, 255, 200);//اخضر
            e.CellStyle.ForeColor = Color.Black;
        }




        if (col == "حالة السهم" && value.Contains("تجميع"))
        {
            e.CellStyle.BackColor = Color.FromArgb(200, 255, 200);//اخضر
            e.CellStyle.ForeColor = Color.Black;
        }
        // The threshold applies to the raw stored number: 0.5 turns green, while 0.45 and anything
        // that fails to parse does not.
        if (col == "مخطط السيولة%" && double.TryParse(value, out double sgh) && sgh > 0.45d)
        {
            e.CellStyle.BackColor = Color.FromArgb(200, 255, 200);//اخضر
            e.CellStyle.ForeColor = Color.Black;
        }


        if (col == "الاتجاه" && value.Contains("متوقع الصعود"))
        {
            e.CellStyle.BackColor = Color.FromArgb(200, 255, 200);//اخضر
            e.CellStyle.ForeColor = Color.Black;
        }

        if (col == "الاختراق" && value.Contains("تم اختراق المقاومة القوية"))
        {
            e.CellStyle.BackColor = Color.FromArgb(200, 255, 200);//اخضر
            e.CellStyle.ForeColor = Color.Black;
        }

        if (col == "MACD" && value.Contains("إشارة قوية"))
        {
            e.CellStyle.BackColor = Color.FromArgb(200, 255, 200);//اخضر
            e.CellStyle.ForeColor = Color.Black;
        }

        if (col == "عدد ايام الدخول" && value.Contains("دخول ثلاث ايام"))
        {
            e.CellStyle.BackColor = Color.FromArgb(200, 255, 200);//اخضر
            e.CellStyle.ForeColor = Color.Black;
        }
        if (col == "سيولة يومية" && double.TryParse(value, out double bh) && bh > 0)
        {
            e.CellStyle.BackColor = Color.FromArgb(200, 255, 200);//اخضر
            e.CellStyle.ForeColor = Color.Black;
        }

        if (col == "سيولة أسبوعية" && double.TryParse(value, out double hgh) && hgh > 0)
        {
            e.CellStyle.BackColor = Color.FromArgb(200, 255, 200);//اخضر
            e.CellStyle.ForeColor = Color.Black;
        }

        if (col == "سيولة شهرية" && double.TryParse(value, out double fh) && fh > 0)
        {
            e.CellStyle.BackColor = Color.FromArgb(200, 255, 200);//اخضر
            e.CellStyle.ForeColor = Color.Black;
        }


        // This test ignores the header, so any cell in any column whose text contains either word
        // turns green. Because it comes after the column-specific rules, it overrides colors they
        // set earlier in the same call.
        if (value.Contains("شراء") || value.Contains("دخول"))
        {
            e.CellStyle.BackColor = Color.FromArgb(200, 255, 200);//اخضر
            e.CellStyle.ForeColor = Color.Black;
        }

        // The value is rewritten with a direction arrow, for example -1.234 becomes "-1.23 🔻" on
        // MistyRose. FormattingApplied tells the grid to display e.Value as given instead of
        // converting it again.
        if (col == "التغير" && double.TryParse(value, out double chg))
        {
            string arrow = chg > 0 ? " 🔺" : chg < 0 ? " 🔻" : "";
            e.Value = Math.Round(chg, 2).ToString("0.00") + arrow;

            if (chg < 0)
            {
                e.CellStyle.BackColor = Color.MistyRose;
                e.CellStyle.ForeColor = Color.DarkRed;
            }
            else if (chg > 0)
            {
                e.CellStyle.BackColor = Color.Honeydew;
                e.CellStyle.ForeColor = Color.DarkGreen;
            }
            else
            {
                e.CellStyle.BackColor = Color.White;
                e.CellStyle.ForeColor = Color.Black;
            }

            e.CellStyle.Font = new Font(dgv.Font, FontStyle.Bold);
            e.FormattingApplied = true;
        }

        // تنسيق عمود الاغلاق باللون والسهم

        if (col == "الاغلاق")
        {
            double.TryParse(row.Cells["التغير"]?.Value?.ToString(), out double chh);
            double.TryParse(value, out double close);
            string arrow = chh > 0 ? " 🔺" : chh < 0 ? " 🔻" : "";
            e.Value = Math.Round(close, 2).ToString("0.00") + arrow;

            if (chh < 0)
            {
                e.CellStyle.BackColor = Color.MistyRose;
                e.CellStyle.ForeColor = Color.Red;
            }
            else if (chh > 0)
            {
                e.CellStyle.BackColor = Color.Black;
                e.CellStyle.ForeColor = Color.Lime;
            }
            else
            {
                e.CellStyle.BackColor = Color.White;
                e.CellStyle.ForeColor = Color.Black;
            }
            e.CellStyle.Font = new Font(dgv.Font, FontStyle.Bold);
            e.FormattingApplied = true;
        }

        if (col == "أعلى" && double.TryParse(value, out _))
        {
            e.CellStyle.BackColor = Color.FromArgb(240, 220, 255);
            e.CellStyle.ForeColor = Color.Black;
        }

        if (col == "أدنى" && double.TryParse(value, out _))
        {
            e.CellStyle.BackColor = Color.FromArgb(240, 220, 255);
            e.CellStyle.ForeColor = Color.Black;
        }

        if (col == "الافتتاح" && double.TryParse(value, out _))
        {
            e.CellStyle.BackColor = Color.FromArgb(240, 220, 255);
            e.CellStyle.ForeColor = Color.Black;
        }
        if (col == "سعر الدخول" && double.TryParse(value, out _))
        {
            e.CellStyle.BackColor = Color.FromArgb(230, 240, 255);
            e.CellStyle.ForeColor = Color.Black;
        }
        if (col == "سعر الخروج" && !string.IsNullOrWhiteSpace(value))
        {
            e.CellStyle.BackColor = Color.FromArgb(230, 240, 255);
            e.CellStyle.ForeColor = Color.Black;

            // استخراج الرقم داخل النص وتقريبه
            string original = value;
            // Finds the first unsigned decimal in the text and then rewrites the number in place
            // with two decimals, for example "وقف 9.8765" becomes "وقف 9.88"; a leading minus sign
            // stays in the text untouched.
            var match = Regex.Match(original, @"\d+(\.\d+)?");

            if (match.Success && double.TryParse(match.Value, out double exitNum))
            {
                double rounded = Math.Round(exitNum, 2);
                string formatted = Regex.Replace(original, @"\d+(\.\d+)?", m => rounded.ToString("0.00"), RegexOptions.None, TimeSpan.FromSeconds(1));
                e.Value = formatted;
                e.FormattingApplied = true;
            }

        }
        // DateTime.TryParse uses the current culture. Dates up to three days before now get bold
        // light green, and older or future dates get pale blue.
        if (col == "ENTER_DATE" && DateTime.TryParse(value, out DateTime dt))
        {
            if ((DateTime.Now - dt).TotalDays <= 3)
            {
                e.CellStyle.BackColor = Color.LightGreen;
                e.CellStyle.ForeColor = Color.Black;
                e.CellStyle.Font = new Font(dgv.Font, FontStyle.Bold);
            }
            else
            {
                e.CellStyle.BackColor = Color.FromArgb(230, 240, 255);
                e.CellStyle.ForeColor = Color.Black;
            }
        }
        if (col == "VWAP_PRICE" && double.TryParse(value, out _))
        {
            e.CellStyle.BackColor = Color.FromArgb(230, 240, 255);
            e.CellStyle.ForeColor = Color.Black;
        }
        if (col == "ENTER_PRICE" && double.TryParse(value, out _))
        {
            e.CellStyle.BackColor = Color.FromArgb(230, 240, 255);
            e.CellStyle.ForeColor = Color.Black;
        }
    }
    /// <summary>
    /// Applies cell-level styles to symbol and name cells whose text contains filterText, ignoring
    /// case; cell styles persist across repaints until ClearHighlighting resets them.
    /// </summary>
    void HighlightMatchingCells(string filterText)
    {
        foreach (DataGridViewRow row in dgvOpportunities.Rows)
        {
            foreach (DataGridViewCell cell in row.Cells)
            {
                if (cell.OwningColumn.HeaderText is "📌 الرمز" or "الاسم")
                {
                    if (cell.Value?.ToString().Contains(filterText, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        cell.Style.BackColor = Color.LightYellow;
                        cell.Style.Font = new Font(dgvOpportunities.Font, FontStyle.Bold);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resets row defaults and every cell's back color and font to white and the grid font. Called
    /// after LoadMarketDataAsync, it would also erase the advice-based row colors set there.
    /// </summary>
    void ClearHighlighting(DataGridView dgv)
    {
        foreach (DataGridViewRow row in dgv.Rows)
        {
            row.DefaultCellStyle.BackColor = Color.White;
            foreach (DataGridViewCell cell in row.Cells)
            {
                cell.Style.BackColor = Color.White;
                cell.Style.Font = dgv.Font;
            }
        }
    }

    /// <summary>
    /// All three grids share this style. AllCells auto-sizing measures every cell whenever the data
    /// changes, so width follows content.
    /// </summary>
    private DataGridView CreateStyledDataGridView()
    {
        return new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            GridColor = Color.Silver,
            EnableHeadersVisualStyles = false,
            ColumnHeadersVisible = true,
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(220, 230, 240),
                ForeColor = Color.Black,
                Font = new Font("Tahoma", 9, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleCenter
            },
            DefaultCellStyle = new DataGridViewCellStyle
            {
                SelectionBackColor = Color.LightSkyBlue,
                SelectionForeColor = Color.Black,
                Font = new Font("Tahoma", 9), ForeColor = Color.Black, // Mono لا يرث خط الجدول ولونه في نمط الخلية المستبدل
                Alignment = DataGridViewContentAlignment.MiddleCenter
            },
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false
        };
    }


    /// <summary>
    /// UpdateFinancialSummary later rewrites each label's whole text, title included, so the title
    /// passed here shows only until the first summary update.
    /// </summary>
    private Label CreateFinancialLabel(string title, string value)
            => new Label
            {
                Text = $"{title}: {value}",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Tahoma", 10, FontStyle.Bold),
                ForeColor = Color.DarkBlue
            };
    async Task LoadMarketDataAsync()
    {
        // The aliases become the column names of _marketData, and the buy, exit and valuation code
        // look values up by these exact strings, so renaming an alias breaks those lookups when
        // they run. The column dam2_yster is selected twice, under two aliases.
        string sql = @"
SELECT
    ID AS [📌 الرمز],
    NAME AS [الاسم],
    LAST AS [الاغلاق],
    OPEN_Price AS [الافتتاح],
   HIGH AS [الاعلى],
    LOW AS [الادنى],
    CHG AS [التغير%],
    s20DaySMA_1 AS [التغير],
    Advice AS [النصيحة],
    Arrow_case AS [حالة السهم],
    ENTER_PRICE AS [سعر الدخول],
    EXIT_PRICE AS [سعر الخروج],
    uptrid_1 AS [الاتجاه],
    Weekly_Close AS [الاختراق],
    zon_6_2 AS [التداول الصاعد],
    ZON_5 AS [عدد ايام الدخول],
    zon_4 AS [اشارة السهم],
    dowen1m_1 AS [التفال],
    dam2_yster AS [ايقاف الخسارة],

    -- المؤشرات الفنية
    s10daysma_1 AS [Williams %R],
    zon6yster AS [MACD],
    trand1 AS [BUY ABOVE EMA],
    trand2 AS [stochastic],
    monyrisk AS [MOMENTUM],
    trand3 AS [SUPER TREND],
    OFFER_TRADES_VOL AS [RSI],
    go2ag_1 AS [OBV],
    ZON_3 AS [VWAP],
    DAM_3 AS [VWAP_PRICE],
    rate_under AS [ENTER_PRICE],
    mins1_1 AS [ENTER_DATE],

    -- سيولة
    Strong AS [مخطط السيولة%],
    expert AS [سيولة يومية],
    trgg2 AS [سيولة أسبوعية],
    zon4yster AS [سيولة شهرية],

    -- مستويات فيبوناتشي
    First_resistance AS [بيع مؤكد],
    QUA_DIFFERENCE AS [بيع ثالث],
    EXPECTED_DOWEN AS [بيع ثاني],
    rty10 AS [بيع اول],
    AVG_1 AS [مقاومة قوية],
    Monthly_1 AS [شراء اول],
    Daily_1 AS [شراء ثاني],
    sweekly_5 AS [شراء ثالث],
    sWEEKLY_1 AS [شراء رابع],
    sig_1 AS [قاع متوقع],
    targer1 AS [شراء أسبوعي],
    -- مستويات Pivot
    mg3yster AS [R3],
    mg2yster AS [R2],
    mg1yster AS [R1],
    artkaz_yster AS [Pivot Point],
    dam3_yster AS [S1],
    dam2_yster AS [S2],
    dam1_yster AS [S3],

    -- خبراء
    TUESDAY4 AS [الهامور],
    SATYRDAY1 AS [المتداولين],
zon1yster AS [هدف 7%],
Collectiondisposal_1 AS [هدف 5%]
FROM DailyPrice
";

        try
        {
            // Fill opens and closes the connection itself and runs on the thread pool; the await
            // resumes on the UI thread. _marketData is replaced by an empty table before Fill
            // ends, so any reader during the await sees no rows.
            using var da = new SqlDataAdapter(sql, _cs);
            _marketData = new DataTable();
            await Task.Run(() => da.Fill(_marketData));

            // On an empty result a modal box appears and the grid is not rebound. During a tick
            // the timer stays disabled until the box is closed, and the message comes back on each
            // tick while the table is empty.
            if (_marketData.Rows.Count == 0)
            {
                MessageBox.Show("📭 لا توجد بيانات في جدول DailyPrice.");
                return;
            }

            bindingSource.DataSource = _marketData;

            // If the grid has no handle yet, this load updates _marketData and bindingSource but
            // leaves the grid unbound.
            if (dgvOpportunities.IsHandleCreated)
            {
                dgvOpportunities.Invoke(() =>
                {
                    dgvOpportunities.AutoGenerateColumns = true;
                    dgvOpportunities.DataSource = bindingSource;


                    // إخفاء الأعمدة غير المرغوب فيها
                    string[] hiddenCols = { "EXPECTED_TOMORROW", "ENTER_DATE", "targer1" };
                    // Hiding matches column Name, which here is the alias, and the Contains guard
                    // skips names that are not present.
                    foreach (string col in hiddenCols)
                    {
                        if (dgvOpportunities.Columns.Contains(col))
                            dgvOpportunities.Columns[col].Visible = false;
                    }




                    LocalizeHeaders(dgvOpportunities);
                    // Automatic sorting lets a header click sort through the BindingSource without
                    // any extra handler.
                    foreach (DataGridViewColumn col in dgvOpportunities.Columns)
                    {
                        col.SortMode = DataGridViewColumnSortMode.Automatic;
                    }
                    // These row-level colors are applied once per load; colors chosen in
                    // DgvMarket_CellFormatting take precedence for the cells they style.
                    foreach (DataGridViewRow row in dgvOpportunities.Rows)
                    {
                        // تلوين النصيحة
                        string advice = row.Cells["النصيحة"]?.Value?.ToString()?.Trim();
                        if (advice == "شراء فوري")
                            row.DefaultCellStyle.BackColor = Color.LightGreen;
                        else if (advice == "بيع فوري")
                            row.DefaultCellStyle.BackColor = Color.LightCoral;
                        else if (advice == "تجميع لحظي")
                            row.DefaultCellStyle.BackColor = Color.LightYellow;

                        // تلوين حالة السهم
                        string arrow = row.Cells["حالة السهم"]?.Value?.ToString()?.Trim();
                        if (arrow == "صاعد")
                            row.DefaultCellStyle.ForeColor = Color.DarkGreen;
                        else if (arrow == "هابط")
                            row.DefaultCellStyle.ForeColor = Color.DarkRed;
                    }


                });
            }

            // Writes only to the console; nothing shows in the window.
            Console.WriteLine($"✅ تم تحميل {_marketData.Rows.Count} صف من DailyPrice.");
        }
        catch (Exception ex)
        {
            // Any failure, including an unreachable server, ends in this box and is swallowed;
            // _marketData keeps the table assigned before Fill, which may be empty or partly
            // filled.
            MessageBox.Show("DB error: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens new trades. It collects the symbols that are blocked, checks the trade count and
    /// capital ceilings, filters a snapshot of the price rows, and inserts one portfolio row per
    /// candidate while spending from _capital and the remaining allowance.
    /// </summary>
    async Task EvaluateBuyAsync()
    {
        if (_isEvaluatingBuy) return;
        _isEvaluatingBuy = true;
        try
        {
            var active = await GetActiveTradesAsync();
            var tradedToday = await GetTodayTradedSymbolsAsync();
            var soldToday = await GetTodaySoldSymbolsAsync();

            // Symbols are trimmed and upper-cased on all three sources, so " abc" and "ABC" count
            // as the same symbol; the set holds open symbols plus symbols entered or exited today.
            var alreadyTradedSymbols = new HashSet<string>(
                active.AsEnumerable().Select(row => row["Symbol"].ToString().Trim().ToUpper())
            .Concat(tradedToday.Select(s => s.Trim().ToUpper()))
            .Concat(soldToday.Select(s => s.Trim().ToUpper())));

            // This counts distinct blocked symbols, not only open trades. With 2 open and 3 others
            // sold today the count reaches 5, and no buying happens for the rest of that day.
            if (alreadyTradedSymbols.Count >= _maxActiveTrades) return;

            double totalAllowedCapital = 100000 * _buyCapitalRatio;
            double alreadyPurchased = active.AsEnumerable().Sum(r => Convert.ToDouble(r["TradeAmount"]));
            double remainingToBuy = totalAllowedCapital - alreadyPurchased;

            if (remainingToBuy <= 0) return;

            // Copying fixes the candidate set for this call, even if a later load replaces
            // _marketData.
            var rowsSnapshot = _marketData.Copy().AsEnumerable().ToList();

            // Conditions in order: the symbol is not "9999", the weekly-buy flag is exactly "1",
            // all three liquidity values are above 0, the close is above 0 and below the third buy
            // level, and the symbol is not blocked. For example, a close of 9.5 against a level of
            // 10 passes, while a close of 10 fails. Rows keep the table's order, and at most 5
            // minus the open trade count are taken.
            var candidates = rowsSnapshot
                .Where(r =>
                    r["📌 الرمز"]?.ToString() != "9999" &&
                    r["شراء أسبوعي"]?.ToString()?.Trim() == "1" &&
                    double.TryParse(r["سيولة يومية"]?.ToString(), out double d) && d > 0 &&
                double.TryParse(r["سيولة أسبوعية"]?.ToString(), out double d1) && d1 > 0 &&
                    double.TryParse(r["سيولة شهرية"]?.ToString(), out double d2) && d2 > 0 &&
                    double.TryParse(r["الاغلاق"]?.ToString(), out double d3) && d3 > 0 &&
                    double.TryParse(r["شراء ثالث"]?.ToString(), out double d5) && d3 < d5 &&
                    !alreadyTradedSymbols.Contains(r["📌 الرمز"].ToString().Trim().ToUpper())
                )
                .Take(_maxActiveTrades - active.Rows.Count)
                .ToList();

            foreach (var row in candidates)
            {
                if (_capital <= 0 || remainingToBuy <= 0)
                    break;

                string symbol = row["📌 الرمز"].ToString().Trim().ToUpper();
                string name = row["الاسم"].ToString();
                double entryPrice = Convert.ToDouble(row["الاغلاق"]);
                // The divisor uses the open count read at the start and does not change inside the
                // loop. With 100000 cash and 2 open trades, the first buy is 33333.33 and the
                // second is 66666.67 / 3 = 22222.22, each capped by the remaining allowance.
                double tradeAmount = Math.Min(remainingToBuy, _capital / (_maxActiveTrades - active.Rows.Count));
                tradeAmount = Math.Round(tradeAmount, 2);
                if (tradeAmount <= 0)
                    break;

                // Local state is updated only after the insert succeeds; if the insert throws,
                // _capital is unchanged and the finally block clears the guard.
                await InsertTradeAsync(symbol, name, entryPrice, tradeAmount);
                alreadyTradedSymbols.Add(symbol);

                _capital -= tradeAmount;
                remainingToBuy -= tradeAmount;

                // The capital label briefly shows _capital, and the summary call then rewrites it
                // from database figures. The new trade enters those figures only after
                // RefreshTradesGridsAsync rebinds dgvActive later in the tick.
                UpdateCapitalLabels();
                UpdateFinancialSummary();
                ShowPopupMessage($"✅ تم شراء سهم {name} ({symbol}) بسعر {entryPrice:F2}");
            }
        }
        finally
        {
            _isEvaluatingBuy = false;
        }
    }

    /// <summary>
    /// Closes open trades against the latest loaded prices. Rules are tested in a fixed order:
    /// take-profit at +5%, stop-loss at -3%, then "كن حذر" advice with a gain, then seven days
    /// held; the first rule that matches closes the trade and credits _capital.
    /// </summary>
    async Task EvaluateExitAsync()
    {
        var active = await GetActiveTradesAsync();
        if (active.Rows.Count == 0)
            return;

        var tradesSnapshot = active.AsEnumerable().ToList();

        foreach (var trade in tradesSnapshot)
        {
            string symbol = trade["Symbol"].ToString();
            // Field<T> needs EntryPrice and TradeAmount to come back as non-null double (SQL
            // float) values and EntryDate as a non-null datetime; any other type or a NULL throws
            // and ends the pass.
            double entry = trade.Field<double>("EntryPrice");
            double tradeAmount = trade.Field<double>("TradeAmount");
            string stockName = trade["StockName"].ToString();
            int tradeId = Convert.ToInt32(trade["Id"]);
            DateTime entryDate = trade.Field<DateTime>("EntryDate");

            // The match is exact string equality between the stored symbol and the market symbol
            // text. A trade whose symbol is missing from the current load is skipped and stays
            // open this tick.
            var currentRow = _marketData.AsEnumerable()
                .FirstOrDefault(r => r["📌 الرمز"].ToString() == symbol);

            if (currentRow == null)
                continue;

            double current = Convert.ToDouble(currentRow["الاغلاق"]);
            if (current <= 0) continue;

            // A fractional return: entry 20 and current 21 give 0.05, which meets take-profit; a
            // current of 19 gives -0.05, which meets the stop-loss.
            double profit = (current - entry) / entry;
            // Counts calendar days between the local clock and the stored EntryDate, which the
            // insert takes from the server's GETDATE.
            int daysHeld = (DateTime.Now.Date - entryDate.Date).Days;



            // The order decides the recorded reason: a trade held 8 days with a 6% gain is closed
            // with the 5% reason, not the holding-period reason.
            if (profit >= 0.05)
            {
                await CloseTradeAsync(tradeId, current, profit, "تحقيق ربح 5%");
                // Credits the trade's current value: 20000 at +5% adds 21000 to _capital.
                _capital += tradeAmount * (1 + profit);

                UpdateCapitalLabels();
                lblStatus.Text = $"✅ بيع {symbol} بعد تحقيق ربح 5%.";
                lblStatus.ForeColor = Color.Green;
                ShowPopupMessage($"📈 تم بيع {stockName} ({symbol}) بربح 5%.");
            }
            else if (profit <= -0.03)
            {
                await CloseTradeAsync(tradeId, current, profit, "وقف الخسارة عند -3%");
                _capital += tradeAmount * (1 + profit);

                UpdateCapitalLabels();
                lblStatus.Text = $"⛔️ بيع {symbol} بعد خسارة 3%.";
                lblStatus.ForeColor = Color.Red;
                ShowPopupMessage($"📉 تم بيع {stockName} ({symbol}) بخسارة -3%.");
            }
            else
            {
                // تنفيذ شرط "كن حذر" فقط إذا كان هناك مكسب
                string currentAdvice = currentRow["النصيحة"]?.ToString()?.Trim();

                // Advice-based exits need a strict gain; with entry 10, current 10.2 and this
                // advice the trade closes, while at current 10.0 it falls through to the
                // holding-period check.
                if (string.Equals(currentAdvice, "كن حذر", StringComparison.OrdinalIgnoreCase) && current > entry)
                {
                    await CloseTradeAsync(tradeId, current, profit, "نية المضارب بجني الارباح' مع وجود مكسب");
                    _capital += tradeAmount * (1 + profit);

                    UpdateCapitalLabels();
                    lblStatus.Text = $"⚠️ النصيحة الحالية {currentAdvice} وتم بيع {symbol} بربح.";
                    lblStatus.ForeColor = Color.Orange;

                    ShowPopupMessage($"📉 تم بيع {stockName} ({symbol}) بسبب النصيحة '{currentAdvice}' ووجود مكسب.");
                }
                else
                {
                    // بيع بعد 7 أيام بغض النظر عن الربح
                    if (daysHeld >= 7)
                    {
                        // Seven calendar days, weekends included; a trade entered on a Sunday
                        // becomes eligible on the following Sunday's first tick within trading
                        // hours.
                        await CloseTradeAsync(tradeId, current, profit, "انتهاء مدة الاحتفاظ 7 أيام");
                        _capital += tradeAmount * (1 + profit);

                        UpdateCapitalLabels();
                        lblStatus.Text = $"📆 بيع {symbol} بعد مرور 7 أيام.";
                        lblStatus.ForeColor = Color.DarkOrange;

                        ShowPopupMessage($"⌛\uFE0F تم بيع {stockName} ({symbol}) بعد الاحتفاظ لمدة 7 أيام.");
                    }
                    else
                    {
                        // استمرار في الصفقة
                    }
                }
            }

        }
    }

    /// <summary>
    /// Uses the server's date on both sides of the comparison. GetString throws on a NULL Symbol,
    /// and the connection, command and reader are disposed when the method returns.
    /// </summary>
    private async Task<HashSet<string>> GetTodaySoldSymbolsAsync()
    {
        HashSet<string> soldSymbols = new();
        using SqlConnection conn = new(_cs);
        await conn.OpenAsync();

        string sql = @"SELECT Symbol FROM WeeklyRobotPortfolio 
                   WHERE CAST(ExitDate AS DATE) = CAST(GETDATE() AS DATE)";

        using SqlCommand cmd = new(sql, conn);
        using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            soldSymbols.Add(reader.GetString(0));
        }

        return soldSymbols;
    }


    /// <summary>
    /// Only HeaderText changes; the column Name keeps the database name, so code can still index by
    /// English names while the CellFormatting handlers match on the Arabic headers.
    /// </summary>
    private void LocalizeHeaders(DataGridView dgv)
    {
        var map = new Dictionary<string, string>
        {
            ["Symbol"] = "📌 الرمز",
            ["StockName"] = "الاسم",
            ["EntryPrice"] = "سعر الدخول",
            ["EntryDate"] = "وقت الدخول",
            ["ExitPrice"] = "سعر الخروج",
            ["ExitDate"] = "وقت الخروج",
            ["ProfitPercent"] = ProfitHeader,
            ["TradeAmount"] = "المبلغ",
            ["Status"] = "الحالة"
        };

        foreach (DataGridViewColumn col in dgv.Columns)
            if (map.TryGetValue(col.Name, out var header))
                col.HeaderText = header;
    }


    /// <summary>
    /// Rebinds both trade grids from fresh queries with per-grid column whitelists: the active grid
    /// shows EntryDate, and the closed grid shows ExitPrice and ExitDate instead.
    /// </summary>
    private async Task RefreshTradesGridsAsync()
    {
        string[] activeCols = { "Symbol", "StockName", "EntryPrice", "EntryDate", "ProfitPercent", "TradeAmount", "Status" };
        string[] closedCols = { "Symbol", "StockName", "EntryPrice", "ExitPrice", "ExitDate", "ProfitPercent", "TradeAmount", "Status" };

        var renameMap = new Dictionary<string, string>
        {
            ["Symbol"] = "📌 الرمز",
            ["StockName"] = "الاسم",
            ["EntryPrice"] = "سعر الدخول",
            ["EntryDate"] = "وقت الدخول",
            ["ExitPrice"] = "سعر الخروج",
            ["ExitDate"] = "وقت الخروج",
            ["ProfitPercent"] = ProfitHeader,
            ["TradeAmount"] = "المبلغ",
            ["Status"] = "الحالة"
        };
        // Active means ExitDate IS NULL and closed means Status = 'Closed'; CloseTradeAsync sets
        // both in one update, so a trade moves from one grid to the other in a single step.
        var active = await GetActiveTradesAsync();
        ConfigureTradesGrid(dgvActive, active, activeCols, renameMap);

        var closed = await GetClosedTradesAsync();
        // Only the closed grid gets the row-coloring DataBindingComplete handler.
        ConfigureTradesGrid(dgvClosed, closed, closedCols, renameMap, DgvClosed_DataBindingComplete);

        // Must follow both binds, because the purchase and portfolio figures are read from
        // dgvActive's newly bound table.
        UpdateFinancialSummary(); // احسب صافي الربح بعد تحميل كلا الجدولين

    }

    /// <summary>
    /// Colors whole rows by profit sign once binding ends; ProfitPercent is stored as a fraction,
    /// so 0.05 turns the row green, and a value of 0 keeps the row's current colors. The guard
    /// looks up the column by key, and row cells are read by the same key.
    /// </summary>
    private void DgvClosed_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
    {
        var grid = sender as DataGridView;
        if (grid == null || !grid.Columns.Contains(ProfitHeader)) return;

        foreach (DataGridViewRow row in grid.Rows)
        {
            if (double.TryParse(row.Cells[ProfitHeader]?.Value?.ToString(), out var pct))
            {
                var style = row.DefaultCellStyle;
                style.BackColor = pct > 0 ? Color.FromArgb(220, 255, 220) // أخضر باهت
                   : pct < 0 ? Color.FromArgb(255, 230, 230) // أحمر باهت
                   : row.DefaultCellStyle.BackColor;         // لا تغيير
                style.ForeColor = pct > 0 ? Color.DarkGreen
                                  : pct < 0 ? Color.DarkRed
                                  : row.DefaultCellStyle.ForeColor;
            }
        }
    }

    /// <summary>
    /// Binds the raw SELECT * table with no column hiding or renaming, so until the next refresh
    /// the headers are database names and the header-based formatting does not match them.
    /// </summary>
    private async Task LoadClosedTradesAsync()
    {
        using var da = new SqlDataAdapter(
               "SELECT * FROM WeeklyRobotPortfolio WHERE Status = 'Closed' ORDER BY ExitDate DESC", _cs);
        var closed = new DataTable();
        // fill in background
        await Task.Run(() => da.Fill(closed));
        // back on UI thread
        dgvClosed.DataSource = closed;
    }
    // helper جديدة – تُستخدم الآن في RefreshTradesGridsAsync
    private void ConfigureTradesGrid(
        DataGridView dgv,
        DataTable source,
        string[] visibleCols,
        Dictionary<string, string> renameMap,
        DataGridViewBindingCompleteEventHandler onComplete = null
        )
    {
        // Binding a new DataTable regenerates auto columns, so visibility and headers are
        // reapplied after every bind; visibility matches column Name, the database name, against
        // the whitelist.
        dgv.DataSource = source;

        // مظاهر الشبكة
        dgv.Columns.Cast<DataGridViewColumn>()
                    .ToList()
                    .ForEach(c => c.Visible = visibleCols.Contains(c.Name));

        if (renameMap != null)
            foreach (var kv in renameMap)
                if (dgv.Columns.Contains(kv.Key))
                    dgv.Columns[kv.Key].HeaderText = kv.Value;

        LocalizeHeaders(dgv);
        // Removing before adding keeps exactly one subscription, however many times the grid is
        // refreshed.
        if (onComplete != null)
        {
            dgv.DataBindingComplete -= onComplete;
            dgv.DataBindingComplete += onComplete;
        }

    }


    /// <summary>
    /// Inserts one open trade. AddWithValue infers the SQL types from the .NET values, and the
    /// server clock supplies EntryDate and CreatedAt. ExitDate is left unset, which is what puts
    /// the row in GetActiveTradesAsync's result.
    /// </summary>
    async Task InsertTradeAsync(string symbol, string name, double price, double amount)
    {
        string marketState = _marketChange > 0 ? "Bullish" : "Bearish";

        using var con = new SqlConnection(_cs);
        using SqlCommand cmd = new(@"
            INSERT INTO WeeklyRobotPortfolio
            (Symbol, StockName, EntryPrice, EntryDate, Status, CreatedAt, TradeAmount, MarketAtEntry)
            VALUES (@sym, @name, @price, GETDATE(), 'Active', GETDATE(), @amount, @market)", con);

        cmd.Parameters.AddWithValue("@sym", symbol);
        cmd.Parameters.AddWithValue("@name", name);
        cmd.Parameters.AddWithValue("@price", price);
        cmd.Parameters.AddWithValue("@amount", amount);
        cmd.Parameters.AddWithValue("@market", marketState);

        await con.OpenAsync();
        await cmd.ExecuteNonQueryAsync();
    }


    /// <summary>
    /// Returns the open trades, newest entry first; the open trade count and the TradeAmount sum in
    /// EvaluateBuyAsync are read from this table.
    /// </summary>
    async Task<DataTable> GetActiveTradesAsync()
    {
        return await Helpers.SqlHelper.ExecuteQueryAsync(@"
        SELECT *
        FROM WeeklyRobotPortfolio
        WHERE ExitDate IS NULL
        ORDER BY EntryDate DESC");
    }

    /// <summary>
    /// Selects by Status rather than ExitDate, newest exit first.
    /// </summary>
    async Task<DataTable> GetClosedTradesAsync()
    {
        return await Helpers.SqlHelper.ExecuteQueryAsync(@"
        SELECT *
        FROM WeeklyRobotPortfolio
        WHERE Status = 'Closed'
        ORDER BY ExitDate DESC");
    }


    /// <summary>
    /// COALESCE makes a closed row count on its exit day and an open row count on its entry day; a
    /// trade entered yesterday and still open is not listed here but is blocked through the active
    /// list. Symbols are returned as stored, and the caller normalizes them.
    /// </summary>
    async Task<HashSet<string>> GetTodayTradedSymbolsAsync()
    {
        using var da = new SqlDataAdapter(@"
    SELECT DISTINCT Symbol
    FROM WeeklyRobotPortfolio
    WHERE CAST(COALESCE(ExitDate, EntryDate) AS date) = CAST(GETDATE() AS date)", _cs);

        var dt = new DataTable();
        await Task.Run(() => da.Fill(dt));

        return dt.AsEnumerable().Select(r => r["Symbol"].ToString()).ToHashSet();
    }

    /// <summary>
    /// When called off the UI thread it re-enters itself through Invoke, so the toast is always
    /// created on the UI thread.
    /// </summary>
    void ShowPopupMessage(string message)
    {
        if (InvokeRequired)
        {
            Invoke(() => ShowPopupMessage(message));
            return;
        }
        ToastForm toast = new ToastForm(message);
        toast.Show();
    }


    /// <summary>
    /// The WinForms timer raises Tick on the UI thread every 10 seconds. Disabling it at the start
    /// of a tick means the next tick comes 10 seconds after the awaited work ends, not on a fixed
    /// schedule.
    /// </summary>
    void StartTimer()
    {

        _timer = new Timer { Interval = 10000 };
        _timer.Tick += async (_, __) =>
        {
            _timer.Enabled = false;
            try
            {
                // Exits run before buys so that cash and trade slots freed by sells are available
                // in the same tick, and the grids are refreshed after both so they show this
                // tick's inserts and closes.
                if (IsMarketOpen())
                {
                    lblStatus.Text = "🟢 السوق مفتوح";

                    await LoadMarketDataAsync();
                    await EvaluateExitAsync();
                    await EvaluateBuyAsync();               // ← إضافة الشراء
                    await RefreshTradesGridsAsync();        // ← تحديث النشطة والمغلقة
                    UpdateFinancialSummary();               // ← تحديث الملخص
                }
                else
                {
                    lblStatus.Text = "🔴 السوق مغلق";
                    UpdateFinancialSummary();               // يمكنك حسابه عند الإغلاق أيضًا
                }
            }
            finally
            {
                // The tick may still be awaiting when the form closes; this check keeps a disposed
                // form from restarting its timer.
                if (!IsDisposed)
                    _timer.Enabled = true;
            }
        };

        _timer.Start();
    }


    /// <summary>
    /// Shows the in-memory _capital under a different title; the next UpdateFinancialSummary
    /// replaces it with the database-derived cash figure.
    /// </summary>
    void UpdateCapitalLabels()
    {
        lblCapital.Text = $"💰 رأس المال: {_capital:N2} ر.س";
    }

    void UpdateFinancialSummary()
    {
        // Purchases and holdings come from dgvActive's bound table, while realized profit comes
        // from a synchronous query on the UI thread.
        double totalPurchasedAmount = GetTotalPurchasedAmount();
        double portfolioValue = CalculateCurrentPortfolioValue();
        double totalClosedProfit = GetClosedTradesProfit(); // ← هذا هو الربح المحقق

        // ✅ النقدية المتبقية = رأس المال - المشتريات + الربح المحقق
        double actualCashBalance = 100000 - totalPurchasedAmount + totalClosedProfit;

        // ربح/خسارة المحفظة المفتوحة = قيمتها الآن مقارنة بسعر الشراء
        double currentEquity = actualCashBalance + portfolioValue;
        // Worked example: 30000 in open trades, 1500 realized and holdings now worth 31000 give
        // cash 71500, equity 102500 and a displayed result of 2500, which is the 1500 realized
        // plus the 1000 unrealized.
        double openProfitLoss = currentEquity - 100000; // فقط المحفظة، لا الربح المغلق المتكرر

        // Only the cash figure is checked for NaN or Infinity; the other labels are written
        // unconditionally.
        if (double.IsNaN(actualCashBalance) || double.IsInfinity(actualCashBalance))
        {
            lblCapital.Text = "💰 النقدية: ...";
        }
        else
        {
            lblCapital.Text = $"💰 النقدية: {(actualCashBalance):N2} ر.س";
            lblCapital.Font = new Font("Tahoma", 10, FontStyle.Bold);
        }
        lblPurchaseAmount.Text = $"🛒 المشتريات: {totalPurchasedAmount:N2} ر.س";
        // This label shows cash plus holdings, not the holdings alone.
        lblPortfolioValue.Text = $"📊 قيمة المحفظة: {currentEquity:N2} ر.س";
        string arrow = openProfitLoss > 0 ? "🔺" : (openProfitLoss < 0 ? "🔻" : "⚪");
        lblProfit.Text = $"📈 الربح/الخسارة: {arrow} {openProfitLoss:N2} ر.س";
    }


    /// <summary>
    /// Converts UTC to Riyadh time using the Windows zone ID on Windows and the IANA ID elsewhere;
    /// if the zone is not found, the conversion throws. For example, 09:59 and 15:00 are closed,
    /// 14:59 is open, and all of Friday and Saturday are closed.
    /// </summary>
    bool IsMarketOpen()
    {
        //يتم تطبيق التداول في السعودية من الساعة 10:00 إلى 15:00
        DateTime now = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, Environment.OSVersion.Platform == PlatformID.Win32NT ? "Arab Standard Time" : "Asia/Riyadh"); // Mono على لينكس يعرف المنطقة باسمها في IANA
        bool isTradingHours = now.Hour >= 10 && now.Hour < 15;
        bool isWeekday = now.DayOfWeek is not (DayOfWeek.Friday or DayOfWeek.Saturday);
        return isTradingHours && isWeekday;
    }


    /// <summary>
    /// Before the first bind the grid has no DataTable and this returns 0; a NULL TradeAmount makes
    /// the sum throw.
    /// </summary>
    double GetTotalPurchasedAmount()
    {
        var dt = dgvActive.DataSource as DataTable;
        if (dt == null) return 0;
        return dt.AsEnumerable().Sum(r => Convert.ToDouble(r["TradeAmount"]));
    }

    /// <summary>
    /// ProfitPercent is a fraction, so a 20000 trade closed at 0.05 adds 1000. With no closed rows
    /// SUM returns NULL, which arrives as DBNull and is mapped to 0.
    /// </summary>
    double GetClosedTradesProfit()
    {
        using var conn = new SqlConnection(_cs);
        using var cmd = new SqlCommand(@"SELECT SUM(TradeAmount * ProfitPercent) FROM WeeklyRobotPortfolio WHERE Status = 'Closed'", conn);
        conn.Open();
        object result = cmd.ExecuteScalar();
        return result != DBNull.Value ? Convert.ToDouble(result) : 0;
    }




    /// <summary>
    /// Values each open trade at its original amount times the price ratio: 10000 entered at 20
    /// with a close of 21 is worth 10500. A trade whose symbol or numbers are missing adds 0, not
    /// its cost. The total is rounded to cents.
    /// </summary>
    double CalculateCurrentPortfolioValue()
    {
        var activeTable = dgvActive.DataSource as DataTable;
        if (activeTable == null || _marketData == null) return 0;

        double totalMarketValue = 0;

        foreach (var trade in activeTable.AsEnumerable().ToList())
        {

            var symbol = trade["Symbol"]?.ToString();
            if (string.IsNullOrEmpty(symbol)) continue;

            var row = _marketData.AsEnumerable()
                .FirstOrDefault(r => r["📌 الرمز"]?.ToString() == symbol);
            if (row == null) continue;

            if (!double.TryParse(trade["EntryPrice"]?.ToString(), out double entryPrice))
                continue;

            if (!double.TryParse(trade["TradeAmount"]?.ToString(), out double capitalUsedForTrade))
                continue;

            if (!double.TryParse(row["الاغلاق"]?.ToString(), out double lastPrice))
                continue;

            // ✅ إجمالي القيمة الحالية = عدد الأسهم × السعر الحالي
            double currentMarketValue = lastPrice / entryPrice * capitalUsedForTrade;

            totalMarketValue += currentMarketValue;
        }


        return Math.Round(totalMarketValue, 2);
    }



    //UTILITIES 
    #region






    private void dgvClosed_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
    {
        // ProfitPercent holds a fraction, so any positive value is bold green and any negative
        // value is bold red, and 0 stays unstyled. Status text is lower-cased, so "Closed" and
        // "closed" match alike. The active-grid handler has the same logic, so change both
        // together.
        string colName = dgvClosed.Columns[e.ColumnIndex].HeaderText;

        if (colName == ProfitHeader && e.Value != null && double.TryParse(e.Value.ToString(), out double profit))
        {
            if (profit > 0)
            {
                e.CellStyle.ForeColor = Color.Green;
                e.CellStyle.BackColor = Color.FromArgb(220, 255, 220);
                e.CellStyle.Font = new Font("Tahoma", 9, FontStyle.Bold);
            }
            else if (profit < 0)
            {
                e.CellStyle.ForeColor = Color.Red;
                e.CellStyle.BackColor = Color.FromArgb(255, 230, 230);
                e.CellStyle.Font = new Font("Tahoma", 9, FontStyle.Bold);
            }
        }
        else if (colName == "الحالة" && e.Value != null)
        {
            string status = e.Value.ToString().ToLower();
            if (status == "active" || status == "نشطة")
            {
                e.CellStyle.ForeColor = Color.Blue;
                e.CellStyle.BackColor = Color.FromArgb(230, 240, 255);
                e.CellStyle.Font = new Font("Tahoma", 9, FontStyle.Bold);
            }
            else if (status == "closed" || status == "مغلقة")
            {
                e.CellStyle.ForeColor = Color.Gray;
                e.CellStyle.BackColor = Color.FromArgb(245, 245, 245);
                e.CellStyle.Font = new Font("Tahoma", 9);
            }
        }
    }

    private void dgvActive_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
    {
        // The insert writes no ProfitPercent for open trades, so the profit branch applies here
        // only when that column holds a number; the status branch mirrors the closed-grid handler.
        string colName = dgvActive.Columns[e.ColumnIndex].HeaderText;

        if (colName == ProfitHeader && e.Value != null && double.TryParse(e.Value.ToString(), out double profit))
        {
            if (profit > 0)
            {
                e.CellStyle.ForeColor = Color.Green;
                e.CellStyle.BackColor = Color.FromArgb(220, 255, 220);
                e.CellStyle.Font = new Font("Tahoma", 9, FontStyle.Bold);
            }
            else if (profit < 0)
            {
                e.CellStyle.ForeColor = Color.Red;
                e.CellStyle.BackColor = Color.FromArgb(255, 230, 230);
                e.CellStyle.Font = new Font("Tahoma", 9, FontStyle.Bold);
            }
        }
        else if (colName == "الحالة" && e.Value != null)
        {
            string status = e.Value.ToString().ToLower();
            if (status == "active" || status == "نشطة")
            {
                e.CellStyle.ForeColor = Color.Blue;
                e.CellStyle.BackColor = Color.FromArgb(230, 240, 255);
                e.CellStyle.Font = new Font("Tahoma", 9, FontStyle.Bold);
            }
            else if (status == "closed" || status == "مغلقة")
            {
                e.CellStyle.ForeColor = Color.Gray;
                e.CellStyle.BackColor = Color.FromArgb(245, 245, 245);
                e.CellStyle.Font = new Font("Tahoma", 9);
            }
        }
    }





    /// <summary>
    /// Closes one trade by Id, setting exit price, server-time ExitDate, the profit fraction,
    /// Status and reason in one statement. A null reason is stored as "غير محدد". After this update
    /// the row leaves the active query and enters the closed one.
    /// </summary>
    async Task CloseTradeAsync(int id, double exitPrice, double profitPercent, string reason)
    {
        using var con = new SqlConnection(_cs);
        using SqlCommand cmd = new(@"
            UPDATE WeeklyRobotPortfolio
            SET 
                ExitPrice = @p, 
                ExitDate = GETDATE(), 
                ProfitPercent = @pp, 
                Status = 'Closed',
                ExitReason = @r
            WHERE Id = @id", con);

        cmd.Parameters.AddWithValue("@p", exitPrice);
        cmd.Parameters.AddWithValue("@pp", profitPercent);
        cmd.Parameters.AddWithValue("@r", reason ?? "غير محدد");
        cmd.Parameters.AddWithValue("@id", id);

        await con.OpenAsync();
        await cmd.ExecuteNonQueryAsync();
    }


    #endregion



    /// <summary>
    /// Disposing the timer stops further ticks after the form closes; a tick already awaiting is
    /// handled by the IsDisposed check in StartTimer.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        if (disposing)
            _timer?.Dispose();
        base.Dispose(disposing);
    }
    /// <summary>
    /// Sets the base window properties and loads the icon from the form's resources; BuildUI later
    /// replaces the size, title and layout direction settings made here.
    /// </summary>
    private void InitializeComponent()
    {

        var resources = new System.ComponentModel.ComponentResourceManager(typeof(WeeklyRobotForm));
        SuspendLayout();
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Icon = (Icon)resources.GetObject("$this.Icon");
        Name = "WeeklyRobotForm";
        RightToLeft = RightToLeft.Yes;
        Text = "🤖 روبوت التداول الأسبوعي"; ResumeLayout(false);
    }

}
