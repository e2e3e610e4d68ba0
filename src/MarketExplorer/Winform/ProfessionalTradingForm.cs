/*
 * Scans a market snapshot for trend-following, breakout and retest trade setups and lists those
 * whose reward-to-risk passes a minimum. The scan reads the filter controls once, then loads the
 * top rows of today's prices by volume. For each symbol it loads that symbol's daily history,
 * computes EMA, ATR, ADX, rolling 20-bar extremes and average volume, and applies the strategy
 * chosen in the combo box. Candidate entry, stop and target values go through AddIfRRPass, which
 * adds the passing rows to a fresh result table. That table is then bound to the grid through the
 * shared BindingSource. The grid can then be exported to CSV, and double-clicking a row opens a
 * small price chart.
 */
using MarketExplorer;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    /// <summary>
    /// Professional Trading – Trend & Breakout strategies ONLY
    /// - Trading with Trend (EMA50/200 + ADX)
    /// - Breakout (20-day high/low + volume surge)
    /// - Retest (after breakout, wait for pullback to breakout level)
    /// Risk model: Stop = entry - 1.5*ATR14, Target = entry + 2.5*ATR (R=1.67)
    /// </summary>
    public class ProfessionalTradingForm : Form
    {
        private DataGridView dgv = null!;
        private ComboBox cmbStrategy = null!;
        private NumericUpDown nudTopN = null!;
        private NumericUpDown nudHistBars = null!;
        private NumericUpDown nudMinVol = null!;
        private NumericUpDown nudMinADX = null!;
        private NumericUpDown nudVolBoost = null!;
        private NumericUpDown nudRetestTol = null!;
        private NumericUpDown nudRRMin = null!;
        private Button btnScan = null!;
        private Button btnCancel = null!;
        private Button btnExport = null!;
        private Label lblStatus = null!;
        /// <summary>
        /// Exists only while a scan runs. The Cancel button signals it, and the finally block of
        /// ScanAsync disposes it and sets it back to null.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Blocks a second scan from starting while one is awaiting, since the Scan click handler
        /// is async and could otherwise run again.
        /// </summary>
        private bool _isScanning;
        /// <summary>
        /// Sits between the grid and whichever result table is current. Each scan replaces its
        /// DataSource, and ExportCsv reads from it.
        /// </summary>
        private readonly BindingSource _bs = new();

        public ProfessionalTradingForm()
        {
            InitializeComponent();
            BuildUI();
            // Binds an empty table that has the result schema, so the grid shows its columns
            // before the first scan.
            _bs.DataSource = MakeResultTable();
            FormatGrid();
        }

        private void BuildUI()
        {
            Text = "📈 Professional Trading – Trend Strategies";
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            // Mirrors the whole form for right-to-left text. The grid and the panels inherit this
            // layout.
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            Font = new Font("Tahoma", 9F);

            var bar = new Panel { Dock = DockStyle.Top, Height = 72, Padding = new Padding(10) };
            Controls.Add(bar);

            cmbStrategy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
            cmbStrategy.Items.AddRange(new object[]
            {
                "التداول مع الاتجاه (EMA50/200 + ADX)",
                "الكسور Breakouts (قمة/قاع 20 يوم + حجم مرتفع)",
                "إعادة الاختبار Retest (اختبار مستوى الاختراق)"
            });
            // Index 0, 1 and 2 select the trend, breakout and retest cases in ScanAsync, so this
            // item order must match the switch there.
            cmbStrategy.SelectedIndex = 0;

            nudTopN = MakeNum("TopN", 400, 50, 3000);
            nudHistBars = MakeNum("أيام تاريخ", 120, 60, 400);
            nudMinVol = MakeNum("أقل حجم", 50000, 0, 10_000_000);
            nudMinADX = MakeNum("حد ADX", 20, 10, 50);
            // Entered as a percent. ScanAsync divides it by 100, so the default 150 becomes a
            // volume multiplier of 1.5.
            nudVolBoost = MakeNum("معامل الحجم %", 150, 100, 400);  // current >= avg20*1.5
            // Uses zero decimal places, so the tolerance is a whole percent from 0 to 5. ScanAsync
            // turns it into a fraction, for example 1 becomes 0.01.
            nudRetestTol = MakeNum("هامش Retest %", 1, 0, 5, 0);      // 1% tolerance
            nudRRMin = MakeNum("أدنى RR", 1.5M, 1.0M, 5.0M, 1);

            btnScan = new Button { Text = "ابدأ المسح 🚀", Width = 140, Height = 36 };
            // The async lambda lets the UI thread keep pumping messages while ScanAsync awaits the
            // database. This keeps the Cancel button responsive.
            btnScan.Click += async (s, e) => await ScanAsync();

            btnCancel = new Button { Text = "إيقاف", Width = 90, Height = 36, Enabled = false };
            btnCancel.Click += (s, e) => _cts?.Cancel();

            btnExport = new Button { Text = "تصدير CSV", Width = 110, Height = 36 };
            btnExport.Click += (s, e) => ExportCsv();

            lblStatus = new Label { AutoSize = true, Text = "جاهز", ForeColor = Color.DimGray, Dock = DockStyle.Bottom };

            var row = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 34,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                AutoSize = false
            };
            row.Controls.AddRange(new Control[]
            {
                btnExport, btnCancel, btnScan,
                nudRRMin,  MkLbl("أدنى RR:"),
                nudRetestTol, MkLbl("هامش Retest%:"),
                nudVolBoost, MkLbl("معامل الحجم:"),
                nudMinADX, MkLbl("حد ADX:"),
                nudMinVol, MkLbl("أقل حجم:"),
                nudHistBars, MkLbl("أيام تاريخ:"),
                nudTopN, MkLbl("TopN:"),
                cmbStrategy, MkLbl("الاستراتيجية:")
            });
            bar.Controls.Add(row);
            bar.Controls.Add(lblStatus);

            dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                DataSource = _bs,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                ColumnHeadersVisible = true,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
            };
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.LightGray;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Tahoma", 9F, FontStyle.Bold);
            dgv.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgv.DefaultCellStyle.Font = new Font("Tahoma", 9F);
            dgv.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            Controls.Add(dgv);
            dgv.BringToFront(); // the grid fills what the top bar leaves
            // RowIndex is -1 when the header is double-clicked, and ShowMiniChartAsync ignores
            // that case.
            dgv.CellDoubleClick += async (s, e) => await ShowMiniChartAsync(e.RowIndex);

            MinimumSize = new Size(1000, 600);
        }

        private Label MkLbl(string t) => new Label { Text = t, AutoSize = true, Padding = new Padding(0, 6, 6, 0) };

        private NumericUpDown MakeNum(string title, decimal val, decimal min, decimal max, int decimals = 0)
        {
            // Sets the step to match the shown precision: 1 for whole numbers, 0.1 for one decimal
            // place and 0.01 otherwise.
            var n = new NumericUpDown { Width = 80, Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = (decimals == 0 ? 1M : (decimals == 1 ? 0.1M : 0.01M)) };
            // Clamps the starting value into the allowed range first, because assigning a
            // NumericUpDown value outside Minimum to Maximum throws.
            n.Value = Math.Max(min, Math.Min(max, val));
            n.Tag = title;
            return n;
        }

        // ============ MAIN ============
        private async Task ScanAsync()
        {
            // Returns at once if a scan is already running. The flag is reset only in the finally
            // block, so any exit path re-enables scanning.
            if (_isScanning) return;
            _isScanning = true;
            btnScan.Enabled = false; btnCancel.Enabled = true;
            lblStatus.Text = "جاري التحميل ...";
            _cts = new CancellationTokenSource();

            try
            {
                int topN = (int)nudTopN.Value;
                int histBars = (int)nudHistBars.Value;
                decimal minVol = nudMinVol.Value;
                decimal minAdx = nudMinADX.Value;
                // Percent inputs become fractions here. For example, a volume boost of 150 gives
                // 1.5 and a retest tolerance of 1 gives 0.01.
                double volBoost = (double)(nudVolBoost.Value / 100M);
                double retestTol = (double)(nudRetestTol.Value / 100M);
                decimal rrMin = nudRRMin.Value;

                DataTable snapshot = await LoadMarketSnapshotAsync(_cts.Token, topN, minVol);
                DataTable result = MakeResultTable();

                var strategy = cmbStrategy.SelectedIndex;

                // cache per-ID
                var cache = new Dictionary<string, Series4>(StringComparer.OrdinalIgnoreCase);

                int rowIndex = 0;
                foreach (DataRow row in snapshot.Rows)
                {
                    _cts.Token.ThrowIfCancellationRequested();
                    // Updates the status text only every tenth row, which keeps label repaints
                    // down on large snapshots.
                    if (++rowIndex % 10 == 0) lblStatus.Text = $"معالجة {rowIndex}/{snapshot.Rows.Count} ...";

                    string id = row.Field<string>("ID");

                    if (!cache.TryGetValue(id, out var hist))
                    {
                        // The trend strategy needs at least 200 bars so that EMA200 covers its
                        // full span. The other strategies use the bar count chosen in the form.
                        hist = await LoadHistoryAsync(id, strategy == 0 ? Math.Max(histBars, 200) : histBars, _cts.Token);
                        // Skips symbols with too little history. The threshold is the smaller of
                        // 60 and half the requested bars, for example 30 when 60 bars are
                        // requested and 60 when 120 are requested. Skipped IDs are not cached, so
                        // a repeat of the same ID queries again.
                        if (hist == null || hist.Closes.Count < Math.Min(60, histBars / 2))
                        {
                            continue;
                        }
                        cache[id] = hist;
                    }

                    // The snapshot's close, high, low and volume act as the current bar. The
                    // indicators below come only from the stored history.
                    double last = (double)row.Field<decimal>("الإغلاق");
                    double high = (double)row.Field<decimal>("أعلى");
                    double low = (double)row.Field<decimal>("أدنى");
                    double vol = (double)row.Field<decimal>("الحجم");

                    // compute indicators once
                    var ema50 = EMA(hist.Closes, 50);
                    var ema200 = EMA(hist.Closes, 200);
                    var atr14 = ATR14(hist.Highs, hist.Lows, hist.Closes);
                    var adx14 = ADX14(hist.Highs, hist.Lows, hist.Closes);

                    // VSA-ish: 20d high/low from history, and volume avg20
                    var max20 = RollingMax(hist.Highs, 20);
                    var min20 = RollingMin(hist.Lows, 20);
                    // This is NaN until 20 volumes exist. NaN fails the avgV20 > 0 tests below, so
                    // a short history cannot produce a breakout.
                    var avgVol20 = SMA(hist.Volumes, 20);

                    double ema50c = ema50.LastOrDefault();
                    double ema200c = ema200.LastOrDefault();
                    double atr = atr14.LastOrDefault();
                    double adx = adx14.LastOrDefault();

                    double dayHigh20 = max20.LastOrDefault();
                    double dayLow20 = min20.LastOrDefault();
                    double avgV20 = avgVol20.LastOrDefault();

                    // EMA seeds from the first value, so it is NaN only if the data holds NaN. An
                    // ATR of zero would make the stop equal the entry, so such rows are dropped
                    // here.
                    if (double.IsNaN(ema50c) || double.IsNaN(ema200c) || double.IsNaN(atr) || atr <= 0) continue;

                    switch (strategy)
                    {
                        case 0:
                            {
                                // Trend (EMA50/200 + ADX)
                                if (adx >= (double)minAdx)
                                {
                                    // An uptrend needs the 50 EMA above the 200 EMA and the close
                                    // above the 50 EMA. A downtrend is the mirror case. If ADX is
                                    // NaN because there are fewer than 20 bars, the >= test fails
                                    // and nothing is added.
                                    bool up = ema50c > ema200c && last > ema50c;
                                    bool dn = ema50c < ema200c && last < ema50c;
                                    if (up)
                                    {
                                        // Takes the lower, and so wider, of the two stops.
                                        // Example: last 100, ATR 2, EMA50 98 gives min(97.51, 97)
                                        // = 97, with target 105. Risk is 3 and reward is 5, so RR
                                        // is about 1.67, which passes the default 1.5.
                                        double stop = Math.Min(ema50c * 0.995, last - 1.5 * atr);
                                        double target = last + 2.5 * atr;
                                        AddIfRRPass(result, row, "Trend Up (EMA50>200 + ADX)", last, stop, target, rrMin, true,
                                            $"ADX={adx:F1}, EMA50={ema50c:F2}, EMA200={ema200c:F2}");
                                    }
                                    else if (dn)
                                    {
                                        // Mirror of the long case. It takes the higher of 0.5%
                                        // above EMA50 and 1.5 ATR above the close, so the short
                                        // stop is the wider of the two.
                                        double stop = Math.Max(ema50c * 1.005, last + 1.5 * atr);
                                        double target = last - 2.5 * atr;
                                        AddIfRRPass(result, row, "Trend Down (EMA50<200 + ADX)", last, stop, target, rrMin, false,
                                            $"ADX={adx:F1}, EMA50={ema50c:F2}, EMA200={ema200c:F2}");
                                    }
                                }
                                break;
                            }

                        case 1:
                            {
                                // Breakout – price closes above 20-day high AND volume >= avgVol20*volBoost
                                bool upBreak = dayHigh20 > 0 && avgV20 > 0 && last > dayHigh20 * 1.0 && vol >= avgV20 * volBoost;
                                if (upBreak)
                                {
                                    double entry = last;              // market/next open ~ last
                                    // The stop sits 1% under the broken high or 1.5 ATR below the
                                    // close, whichever is lower. Example: high20 95, last 100, ATR
                                    // 2 gives a stop of 94.05 and a target of 105. That is a risk
                                    // of 5.95 against a reward of 5, so RR is 0.84 and AddIfRRPass
                                    // rejects it.
                                    double stop = Math.Min(dayHigh20 * 0.99, last - 1.5 * atr);
                                    double target = entry + 2.5 * atr;
                                    AddIfRRPass(result, row, "Breakout ↑ (20D High + Volume Surge)", entry, stop, target, rrMin, true,
                                        $"High20={dayHigh20:F2}, Vol{vol / 1000.0:F0}k vs Avg{avgV20 / 1000.0:F0}k");
                                }

                                // Breakdown mirror. Both checks run separately, but a row would
                                // need a close above the 20-bar high and below the 20-bar low at
                                // once to add two results.
                                bool dnBreak = dayLow20 > 0 && avgV20 > 0 && last < dayLow20 * 1.0 && vol >= avgV20 * volBoost;
                                if (dnBreak)
                                {
                                    double entry = last;
                                    double stop = Math.Max(dayLow20 * 1.01, last + 1.5 * atr);
                                    double target = entry - 2.5 * atr;
                                    AddIfRRPass(result, row, "Breakdown ↓ (20D Low + Volume Surge)", entry, stop, target, rrMin, false,
                                        $"Low20={dayLow20:F2}, Vol{vol / 1000.0:F0}k vs Avg{avgV20 / 1000.0:F0}k");
                                }
                                break;
                            }

                        case 2:
                            {
                                // Retest – find last breakout level (20-day window) within last N days, then check if price is back within tolerance of that level (pullback) but not breaking below/above nonsense.
                                int idx = hist.Closes.Count - 1;
                                int lookback = Math.Min(30, hist.Closes.Count - 1);
                                int breakoutIdx = -1;
                                // The k - 20 >= 0 condition stops the walk once a full 20-bar
                                // window before k no longer exists. So with short histories fewer
                                // than 30 bars are examined.
                                for (int k = idx - 1; k >= idx - lookback && k - 20 >= 0; k--)
                                {
                                    // The high window is bars k-20 to k-1, so it does not include
                                    // bar k. The volume average covers bars k-19 to k, so it does
                                    // include bar k.
                                    double max20_k = hist.Highs.Skip(k - 20).Take(20).Max();
                                    double avgV20_k = hist.Volumes.Skip(k - 19).Take(20).Average();
                                    if (hist.Closes[k] > max20_k * 1.0 && hist.Volumes[k] >= avgV20_k * volBoost)
                                    {
                                        breakoutIdx = k; break;
                                    }
                                }
                                // breakoutIdx stays -1 when nothing is found. Because the loop
                                // keeps k at 20 or more, any match is positive.
                                if (breakoutIdx > 0)
                                {
                                    // Recomputes the same prior 20-bar high that triggered the
                                    // breakout, and uses it as the level the price should come
                                    // back to.
                                    double brkLevel = hist.Highs.Skip(breakoutIdx - 20).Take(20).Max();
                                    double tol = brkLevel * retestTol;
                                    bool near = Math.Abs(last - brkLevel) <= tol;
                                    // near keeps the close within the tolerance band around the
                                    // level, and holding rejects closes more than 1% under it.
                                    // With level 50 and 1% tolerance, only closes from 49.5 to
                                    // 50.5 pass.
                                    bool holding = last >= brkLevel * 0.99; // not broken down
                                    if (near && holding)
                                    {
                                        double entry = last;
                                        // Example: level 50, tolerance 0.01, ATR 1, last 50.2
                                        // gives min(49.5 - 0.5, 48.7) = 48.7, with target 52.7.
                                        // Risk is 1.5 and reward is 2.5, so RR is about 1.67.
                                        double stop = Math.Min(brkLevel * (1 - retestTol) - 0.5 * atr, last - 1.5 * atr);
                                        double target = entry + 2.5 * atr;
                                        AddIfRRPass(result, row, "Retest (post-breakout pullback)", entry, stop, target, rrMin, true,
                                            $"BreakLevel={brkLevel:F2}, Tol%={nudRetestTol.Value:F1}");
                                    }
                                }
                                break;
                            }
                    }

                    hist = null;
                }

                // Swapping the DataSource rebuilds the grid columns, so FormatGrid must run after
                // this line.
                _bs.DataSource = result;
                lblStatus.Text = $"اكتمل: {result.Rows.Count} فرصة.";
                FormatGrid();
            }
            catch (OperationCanceledException)
            {
                lblStatus.Text = "تم الإيقاف.";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "خطأ: " + ex.Message;
                MessageBox.Show(ex.ToString(), "خطأ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every exit path, so the buttons and the scanning flag always return to
                // the idle state.
                _cts?.Dispose(); _cts = null;
                _isScanning = false;
                btnScan.Enabled = true; btnCancel.Enabled = false;
            }
        }

        // double-click on a result: its closes/highs/lows with EMA50/EMA200 and the entry price as the level line
        private async Task ShowMiniChartAsync(int rowIndex)
        {
            // Header double-clicks give a negative index. The pattern match also rejects rows that
            // are not backed by a DataRowView.
            if (rowIndex < 0 || dgv.Rows[rowIndex].DataBoundItem is not DataRowView r) return;
            try
            {
                // Loads history again instead of using the scan cache, because that cache is local
                // to ScanAsync. No token is passed, so this load cannot be cancelled.
                var hist = await LoadHistoryAsync(r.Row.Field<string>("ID"), (int)nudHistBars.Value, CancellationToken.None);
                // The price column of the result row, which is the entry, is passed as the level
                // value.
                if (hist != null) new MiniChartForm($"{r["الاسم"]} ({r["ID"]})", hist.Closes, hist.Highs, hist.Lows, (double)r.Row.Field<decimal>("السعر"), (int)nudHistBars.Value).Show(this);
            }
            catch (Exception ex) { lblStatus.Text = "خطأ: " + ex.Message; }
        }

        // ============ DB LOADERS ============
        private async Task<DataTable> LoadMarketSnapshotAsync(CancellationToken ct, int topN, decimal minVolume)
        {
            // Each numeric column is stored as text. The SQL trims it, strips Arabic and Latin
            // percent signs, commas and non-breaking spaces, maps Arabic-Indic digits to ASCII
            // with TRANSLATE, and turns empty text into NULL. TRY_CONVERT yields NULL on bad
            // input, and COALESCE maps that to 0. The same expression filters on volume and sorts
            // by it, so the TOP rows are the highest-volume symbols.
            const string sql = @"
SET NOCOUNT ON;

SELECT TOP (@TopN)
    CAST(DP.[ID] AS nvarchar(50)) AS [ID],
    COALESCE(DP.[NAME], N'')      AS [الاسم],

    COALESCE(TRY_CONVERT(decimal(18,4),
        NULLIF(
            TRANSLATE(REPLACE(REPLACE(REPLACE(REPLACE(LTRIM(RTRIM(CONVERT(nvarchar(100), DP.[LAST]))),
                N'٪',''), N'%', ''), N',',''), NCHAR(160), N''),
                N'٠١٢٣٤٥٦٧٨٩', N'0123456789')
        , N'')), 0) AS [الإغلاق],

    COALESCE(TRY_CONVERT(decimal(18,4),
        NULLIF(
            TRANSLATE(REPLACE(REPLACE(REPLACE(REPLACE(LTRIM(RTRIM(CONVERT(nvarchar(100), DP.[HIGH]))),
                N'٪',''), N'%', ''), N',',''), NCHAR(160), N''),
                N'٠١٢٣٤٥٦٧٨٩', N'0123456789')
        , N'')), 0) AS [أعلى],

    COALESCE(TRY_CONVERT(decimal(18,4),
        NULLIF(
            TRANSLATE(REPLACE(REPLACE(REPLACE(REPLACE(LTRIM(RTRIM(CONVERT(nvarchar(100), DP.[LOW]))),
                N'٪',''), N'%', ''), N',',''), NCHAR(160), N''),
                N'٠١٢٣٤٥٦٧٨٩', N'0123456789')
        , N'')), 0) AS [أدنى],

    COALESCE(TRY_CONVERT(decimal(18,0),
        NULLIF(
            TRANSLATE(REPLACE(REPLACE(REPLACE(REPLACE(LTRIM(RTRIM(CONVERT(nvarchar(100), DP.[VOLUME]))),
                N'٪',''), N'%', ''), N',',''), NCHAR(160), N''),
                N'٠١٢٣٤٥٦٧٨٩', N'0123456789')
        , N'')), 0) AS [الحجم],

    COALESCE(TRY_CONVERT(decimal(18,4),
        NULLIF(
            TRANSLATE(REPLACE(REPLACE(REPLACE(REPLACE(LTRIM(RTRIM(CONVERT(nvarchar(100), DP.[CHG]))),
                N'٪',''), N'%', ''), N',',''), NCHAR(160), N''),
                N'٠١٢٣٤٥٦٧٨٩', N'0123456789')
        , N'')), 0) AS [التغير%]

FROM dbo.[DailyPrice] DP WITH (READPAST)
WHERE (
    @MinVolume IS NULL OR
    COALESCE(TRY_CONVERT(decimal(18,0),
        NULLIF(
            TRANSLATE(REPLACE(REPLACE(REPLACE(REPLACE(LTRIM(RTRIM(CONVERT(nvarchar(100), DP.[VOLUME]))),
                N'٪',''), N'%', ''), N',',''), NCHAR(160), N''),
                N'٠١٢٣٤٥٦٧٨٩', N'0123456789')
        , N'')), 0) >= @MinVolume
)
ORDER BY
    COALESCE(TRY_CONVERT(decimal(18,0),
        NULLIF(
            TRANSLATE(REPLACE(REPLACE(REPLACE(REPLACE(LTRIM(RTRIM(CONVERT(nvarchar(100), DP.[VOLUME]))),
                N'٪',''), N'%', ''), N',',''), NCHAR(160), N''),
                N'٠١٢٣٤٥٦٧٨٩', N'0123456789')
        , N'')), 0) DESC;
";
            var dt = new DataTable();
            await using var conn = Database.GetConnection();
            await conn.OpenAsync(ct);
            using var da = new SqlDataAdapter(sql, conn);
            da.SelectCommand.Parameters.Add("@TopN", SqlDbType.Int).Value = topN;
            // Always a value here, because the control supplies a decimal. With the default of 0,
            // every row passes the volume filter.
            da.SelectCommand.Parameters.Add("@MinVolume", SqlDbType.Decimal).Value = minVolume;
            da.SelectCommand.CommandTimeout = 90;
            // DataAdapter.Fill is synchronous, so it runs on the thread pool to keep the UI free.
            // The token is given to Task.Run, which can cancel only before Fill starts.
            await Task.Run(() => da.Fill(dt), ct);
            return dt;
        }

        private async Task<Series4?> LoadHistoryAsync(string id, int histBars, CancellationToken ct)
        {
            var s = new Series4();

            // The CTE takes the newest @Bars rows by date, and the outer query re-sorts them
            // oldest first. Every indicator relies on the last list element being the most recent
            // bar.
            const string sql = @"
SET NOCOUNT ON;
;WITH T AS (
    SELECT TOP (@Bars)
        -- Close = LAST
        COALESCE(TRY_CONVERT(decimal(18,4),
            NULLIF(
                TRANSLATE(REPLACE(REPLACE(REPLACE(REPLACE(LTRIM(RTRIM(CONVERT(nvarchar(100), H.[LAST]))),
                    N'٪',''), N'%', ''), N',',''), NCHAR(160), N''),
                    N'٠١٢٣٤٥٦٧٨٩', N'0123456789')
            , N'')), 0) AS CLOSEP,

        COALESCE(TRY_CONVERT(decimal(18,4),
            NULLIF(
                TRANSLATE(REPLACE(REPLACE(REPLACE(REPLACE(LTRIM(RTRIM(CONVERT(nvarchar(100), H.[HIGH]))),
                    N'٪',''), N'%', ''), N',',''), NCHAR(160), N''),
                    N'٠١٢٣٤٥٦٧٨٩', N'0123456789')
            , N'')), 0) AS HIGHP,

        COALESCE(TRY_CONVERT(decimal(18,4),
            NULLIF(
                TRANSLATE(REPLACE(REPLACE(REPLACE(REPLACE(LTRIM(RTRIM(CONVERT(nvarchar(100), H.[LOW]))),
                    N'٪',''), N'%', ''), N',',''), NCHAR(160), N''),
                    N'٠١٢٣٤٥٦٧٨٩', N'0123456789')
            , N'')), 0) AS LOWP,

        COALESCE(TRY_CONVERT(decimal(18,0),
            NULLIF(
                TRANSLATE(REPLACE(REPLACE(REPLACE(REPLACE(LTRIM(RTRIM(CONVERT(nvarchar(100), H.[VOLUME]))),
                    N'٪',''), N'%', ''), N',',''), NCHAR(160), N''),
                    N'٠١٢٣٤٥٦٧٨٩', N'0123456789')
            , N'')), 0) AS VOL,

        H.[History_date]
    FROM dbo.[DailyPrice_History] H WITH (READPAST)
    WHERE H.[ID] = @Id
    ORDER BY H.[History_date] DESC
)
SELECT CLOSEP, HIGHP, LOWP, VOL
FROM T
ORDER BY [History_date] ASC;";

            await using var conn = Database.GetConnection();
            await conn.OpenAsync(ct);
            using var cmd = new SqlCommand(sql, conn);
            // AddWithValue infers the parameter types from the C# values, a string for the ID and
            // an int for the bar count.
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.Parameters.AddWithValue("@Bars", histBars);
            cmd.CommandTimeout = 90;

            // Columns are read by ordinal in the SELECT order close, high, low, volume. COALESCE
            // in the SQL keeps them non-null, so GetDecimal does not meet DBNull.
            using var rdr = await cmd.ExecuteReaderAsync(ct);
            while (await rdr.ReadAsync(ct))
            {
                s.Closes.Add(Convert.ToDouble(rdr.GetDecimal(0)));
                s.Highs.Add(Convert.ToDouble(rdr.GetDecimal(1)));
                s.Lows.Add(Convert.ToDouble(rdr.GetDecimal(2)));
                s.Volumes.Add(Convert.ToDouble(rdr.GetDecimal(3)));
            }
            // Returns an empty series rather than null when the ID has no rows. The caller's count
            // check then skips it.
            return s;
        }

        // ============ INDICATORS ============
        private static List<double> EMA(List<double> values, int period)
        {
            var result = new List<double>(values.Count);
            if (values.Count == 0 || period <= 0) return result;
            // The smoothing factor is 2/(period+1), for example 2/51 ≈ 0.039 for 50 and 0.133 for
            // 14. The series is seeded with the first value, not an SMA, so early values lean
            // toward the first bar. Empty input gives an empty list.
            double k = 2.0 / (period + 1);
            double prev = values[0];
            result.Add(prev);
            for (int i = 1; i < values.Count; i++)
            {
                double ema = values[i] * k + prev * (1 - k);
                result.Add(ema);
                prev = ema;
            }
            return result;
        }

        private static List<double> SMA(List<double> values, int period)
        {
            var result = new List<double>(values.Count);
            double sum = 0;
            for (int i = 0; i < values.Count; i++)
            {
                sum += values[i];
                if (i >= period) sum -= values[i - period];
                // Keeps a running sum, adding the newest value and subtracting the one that leaves
                // the window. The first period-1 entries are NaN. For example, with period 3 and
                // values 1, 2, 3, 4 the result is NaN, NaN, 2, 3.
                result.Add(i >= period - 1 ? sum / period : double.NaN);
            }
            return result;
        }

        private static List<double> ATR14(List<double> highs, List<double> lows, List<double> closes)
        {
            int n = Math.Min(highs.Count, Math.Min(lows.Count, closes.Count));
            var tr = new List<double>(n);
            for (int i = 0; i < n; i++)
            {
                // The first bar has no previous close, so its true range is just high minus low.
                // Later bars also take the gaps to the previous close into account.
                if (i == 0) tr.Add(highs[i] - lows[i]);
                else
                {
                    double c1 = Math.Max(highs[i] - lows[i],
                             Math.Max(Math.Abs(highs[i] - closes[i - 1]),
                                      Math.Abs(lows[i] - closes[i - 1])));
                    tr.Add(c1);
                }
            }
            return EMA(tr, 14);
        }

        private static List<double> ADX14(List<double> highs, List<double> lows, List<double> closes)
        {
            int n = Math.Min(highs.Count, Math.Min(lows.Count, closes.Count));
            // Returns all NaN for fewer than 20 bars, which makes the trend strategy's ADX test
            // fail.
            if (n < 20) return Enumerable.Repeat(double.NaN, n).ToList();
            double k = 2.0 / (14 + 1);
            double smTR = 0, smPlus = 0, smMinus = 0;
            var tr = new List<double>(n);
            var plus = new List<double>(n);
            var minus = new List<double>(n);
            for (int i = 0; i < n; i++)
            {
                if (i == 0) { tr.Add(0); plus.Add(0); minus.Add(0); continue; }
                double up = highs[i] - highs[i - 1];
                double dn = lows[i - 1] - lows[i];
                // A bar counts only the larger of its up-move and down-move, and only when that
                // move is positive. Equal moves give zero to both.
                double p = (up > dn && up > 0) ? up : 0;
                double m = (dn > up && dn > 0) ? dn : 0;
                double tr1 = Math.Max(highs[i] - lows[i],
                         Math.Max(Math.Abs(highs[i] - closes[i - 1]),
                                  Math.Abs(lows[i] - closes[i - 1])));
                // At i == 1 the smoothing is seeded with the raw value. After that it uses the
                // same exponential factor as EMA14, about 0.133.
                smTR = (i == 1) ? tr1 : tr1 * k + smTR * (1 - k);
                smPlus = (i == 1) ? p : p * k + smPlus * (1 - k);
                smMinus = (i == 1) ? m : m * k + smMinus * (1 - k);
                tr.Add(smTR); plus.Add(smPlus); minus.Add(smMinus);
            }
            var diP = new List<double>(n);
            var diM = new List<double>(n);
            for (int i = 0; i < n; i++)
            {
                // A zero smoothed range gives DI = 0 instead of dividing by zero. This applies to
                // bar 0, which is always zero.
                double tp = tr[i] == 0 ? 0 : (plus[i] / tr[i]) * 100.0;
                double tm = tr[i] == 0 ? 0 : (minus[i] / tr[i]) * 100.0;
                diP.Add(tp);
                diM.Add(tm);
            }
            var dx = new List<double>(n);
            for (int i = 0; i < n; i++)
            {
                double s = diP[i] + diM[i];
                dx.Add(s == 0 ? 0 : 100.0 * Math.Abs(diP[i] - diM[i]) / s);
            }
            // DX is 100 × |DI+ − DI−| / (DI+ + DI−), or 0 when both are zero. The ADX is its
            // 14-period EMA, seeded with bar 0's zero.
            return EMA(dx, 14);
        }

        // Rolling extremes (from history, not current row)
        private static List<double> RollingMax(List<double> values, int period)
        {
            var r = new List<double>(values.Count);
            var dq = new LinkedList<int>();
            for (int i = 0; i < values.Count; i++)
            {
                while (dq.Count > 0 && dq.First!.Value <= i - period) dq.RemoveFirst();
                while (dq.Count > 0 && values[dq.Last!.Value] <= values[i]) dq.RemoveLast();
                dq.AddLast(i);
                r.Add(i >= period - 1 ? values[dq.First!.Value] : double.NaN);
            }
            return r;
        }

        private static List<double> RollingMin(List<double> values, int period)
        {
            var r = new List<double>(values.Count);
            var dq = new LinkedList<int>();
            for (int i = 0; i < values.Count; i++)
            {
                while (dq.Count > 0 && dq.First!.Value <= i - period) dq.RemoveFirst();
                while (dq.Count > 0 && values[dq.Last!.Value] >= values[i]) dq.RemoveLast();
                dq.AddLast(i);
                // Same technique as RollingMax with the comparison reversed, so the front index
                // holds the window minimum. It is NaN until a full window exists.
                r.Add(i >= period - 1 ? values[dq.First!.Value] : double.NaN);
            }
            return r;
        }

        // ============ RESULT HELPERS ============
        private DataTable MakeResultTable()
        {
            // The column names here are the names FormatGrid matches on and the names AddIfRRPass
            // writes to, so they must stay in step.
            var t = new DataTable();
            t.Columns.Add("ID", typeof(string));
            t.Columns.Add("الاسم", typeof(string));
            t.Columns.Add("السعر", typeof(decimal));
            t.Columns.Add("الاستراتيجية", typeof(string));
            t.Columns.Add("السبب", typeof(string));
            t.Columns.Add("الوقف", typeof(decimal));
            t.Columns.Add("الهدف", typeof(decimal));
            t.Columns.Add("RR", typeof(decimal));
            t.Columns.Add("التغير%", typeof(decimal));
            t.Columns.Add("الحجم", typeof(decimal));
            return t;
        }

        private void AddIfRRPass(DataTable t, DataRow baseRow, string strategy,
                                 double entry, double stop, double target,
                                 decimal rrMin, bool longSide = true, string extra = "")
        {
            // Non-positive prices are rejected, and this includes a short target that 2.5 ATR has
            // pushed to zero or below.
            if (entry <= 0 || target <= 0 || stop <= 0) return;
            // A long trade needs its stop below the entry, and a short trade needs it above. This
            // stops a reversed stop from producing a valid-looking RR.
            if (longSide && stop >= entry) return;
            if (!longSide && stop <= entry) return;

            double risk = Math.Abs(entry - stop);
            double reward = Math.Abs(target - entry);
            if (risk <= 0) return;
            // RR is reward divided by risk. For example, entry 100, stop 97 and target 105 give 5
            // / 3 ≈ 1.67, which is stored rounded to two decimals.
            double rr = reward / risk;

            if (rr < (double)rrMin) return;

            var r = t.NewRow();
            r["ID"] = baseRow.Field<string>("ID");
            r["الاسم"] = baseRow.Field<string>("الاسم");
            r["السعر"] = (decimal)entry;
            r["الاستراتيجية"] = strategy;
            r["السبب"] = extra;
            r["الوقف"] = (decimal)stop;
            r["الهدف"] = (decimal)target;
            r["RR"] = (decimal)Math.Round(rr, 2);
            r["التغير%"] = baseRow.Field<decimal>("التغير%");
            r["الحجم"] = baseRow.Field<decimal>("الحجم");
            t.Rows.Add(r);
        }

        // ============ GRID FORMATTING ============
        private void FormatGrid()
        {
            // After a rebind the grid has built its columns from the new table. Before any binding
            // this returns early.
            if (dgv.Columns.Count == 0) return;
            foreach (DataGridViewColumn c in dgv.Columns)
            {
                c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

                // decimals 2 for key numerics
                if (c.Name == "RR" || c.Name == "التغير%" || c.Name == "السعر" || c.Name == "الوقف" || c.Name == "الهدف")
                {
                    c.DefaultCellStyle.Format = "N2";
                }
            }

            // color/size RR column
            if (dgv.Columns.Contains("RR"))
            {
                dgv.Columns["RR"].DefaultCellStyle.ForeColor = Color.DarkBlue;
                dgv.Columns["RR"].DefaultCellStyle.Font = new Font(dgv.Font, FontStyle.Bold);
            }

            // Colors the strategy cell by substring. "Breakout" is checked first, and the
            // "Breakdown" label matches none of the three words, so it keeps the default color.
            dgv.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (dgv.Columns[e.ColumnIndex].Name == "الاستراتيجية" && e.Value is string st)
                {
                    if (st.Contains("Breakout")) e.CellStyle.ForeColor = Color.DarkGreen;
                    else if (st.Contains("Trend")) e.CellStyle.ForeColor = Color.MediumBlue;
                    else if (st.Contains("Retest")) e.CellStyle.ForeColor = Color.DarkOrange;
                }
            };

            dgv.Refresh();
        }

        private void ExportCsv()
        {
            // Exports only the currently bound table, which is the last completed scan or the
            // empty starting table.
            var dtObj = _bs.DataSource;
            DataTable? dt = dtObj as DataTable;
            if (dt == null || dt.Rows.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات للتصدير.");
                return;
            }
            using var sfd = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "trend_strategies.csv" };
            if (sfd.ShowDialog() != DialogResult.OK) return;

            var lines = new List<string>();
            // The header row uses the table's column names, and each data row writes the fields in
            // the same column order.
            var headers = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName);
            lines.Add(string.Join(",", headers.Select(EscapeCsv)));
            foreach (DataRow r in dt.Rows)
                lines.Add(string.Join(",", dt.Columns.Cast<DataColumn>()
                    .Select(c => EscapeCsv(Convert.ToString(r[c])))));

            // Writes UTF-8 so the Arabic column headers and names keep their characters.
            File.WriteAllLines(sfd.FileName, lines, System.Text.Encoding.UTF8);
            MessageBox.Show("تم تصدير الملف.");
        }

        private string EscapeCsv(string? s)
        {
            if (s == null) return "";
            // Inner quotes are doubled first. The field is then wrapped in quotes when it holds a
            // comma, a quote or a newline, for example a"b becomes "a""b".
            s = s.Replace("\"", "\"\"");
            if (s.Contains(",") || s.Contains("\"") || s.Contains("\n"))
                return "\"" + s + "\"";
            return s;
        }

        // --------- STORAGE STRUCTS ---------
        private sealed class Series4
        {
            /// <summary>
            /// The four lists are filled together in LoadHistoryAsync, so the same index in each
            /// list refers to the same day, oldest first.
            /// </summary>
            public List<double> Closes { get; } = new();
            public List<double> Highs { get; } = new();
            public List<double> Lows { get; } = new();
            public List<double> Volumes { get; } = new();
        }
        private void InitializeComponent()
        {
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
                protected override void Dispose(bool disposing)
        {
            // Disposes designer components only on an explicit Dispose call, not from a finalizer,
            // and then lets the base Form release its controls.
            if (disposing)
            {
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer? components = null;

    }
}
