/*
 * Shows market rows in a right-to-left grid and turns each row's Williams %R value into a radar
 * state that persists between refreshes. The table comes from the loader or from a caller, and
 * EnsureColumnsSafe adds the derived and hidden columns before Bind attaches the table to fixed
 * grid columns. Each timer tick, RunOnce call or FeedWilliams call runs RefreshSignals. That
 * method reads each row's stored state and previous value, advances a small state machine, and
 * writes back the signal text, strength, streak and cross event. It then reapplies the checkbox
 * row filter. Cell formatting colours whole rows by their signal text, and export writes the
 * filtered rows as CSV.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using SysDrawing = System.Drawing;

namespace MarketExplorerWinForms
{
    public class WilliamsRadarForm : Form
    {
        // ===== UI =====
        private System.Windows.Forms.DataGridView dgv;
        private System.Windows.Forms.Label lblCount;
        private System.Windows.Forms.CheckBox chkOnlySignals;
        private System.Windows.Forms.CheckBox chkRebound;
        private System.Windows.Forms.CheckBox chkProfit;
        /// <summary>
        /// Seconds between ticks, limited to 2–600. The value is read only when the timer is
        /// created and when Start is clicked, so a change made while the timer runs applies after
        /// Stop and Start.
        /// </summary>
        private System.Windows.Forms.NumericUpDown nudRefreshSec;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Button btnStop;
        private System.Windows.Forms.Button btnExport;
        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so RefreshSignals can write to the bound
        /// table without marshalling.
        /// </summary>
        private System.Windows.Forms.Timer timer;

        // ===== Columns =====
        private const string ColSymbol = "Symbol";            // الرمز
        private const string ColName = "Name";                // اسم الشركة
        private const string ColClose = "Close";              // الإغلاق
        private const string WilliamsCol = "Williams %R";       // المؤشر
        private const string WilliamsAnalysisCol = "تحليل وليامز"; // تحليل نصي
        private const string RadarSignalCol = "إشارة الرادار";  // الحالة النهائية
        private const string SignalStrengthCol = "قوة الإشارة";
        private const string StreakCol = "مدة الإشارة";
        private const string CrossEventCol = "حدث عبور";
        private const string SuggestedActionCol = "اقتراح";
        /// <summary>
        /// Hidden columns that the grid never shows. They carry the last seen Williams value as a
        /// double and the RadarState as an int from one refresh to the next.
        /// </summary>
        private const string PrevWilliamsCol = "_PrevWilliams";
        private const string StateCol = "_RadarState";

        private readonly string _whereClauseForReload;
        private readonly int? _topForReload;
        private bool _isReloading;

        // ===== Data =====
        private readonly DataTable _market;

        private System.ComponentModel.IContainer components = null;

        // ===== Ctors =====
        public WilliamsRadarForm()
            : this(WilliamsRadarDataLoader.LoadFromDatabase()) { }

        /// <summary>
        /// The query runs before any UI is built, so a connection or SQL error escapes from this
        /// constructor.
        /// </summary>
        public WilliamsRadarForm(string whereClause, int? top = null)
            : this(WilliamsRadarDataLoader.LoadFromDatabase(whereClause, top)) { }

        public WilliamsRadarForm(DataTable marketData)
        {
            // A null table is rejected here because every later step reads and writes it.
            _market = marketData ?? throw new ArgumentNullException(nameof(marketData));
            InitUI();
        }

        // ===== Init / UI =====
        private void InitUI()
        {
            Text = "📡 رادار— ارتداد- جني أرباح";
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            Font = new SysDrawing.Font("Tahoma", 9f);
            BackColor = SysDrawing.Color.FromArgb(245, 247, 250);

            // Order matters: the grid must exist before Bind, and EnsureColumnsSafe must add the
            // derived columns first so that every DataPropertyName set in Bind names a real table
            // column.
            BuildUI();
            EnsureColumnsSafe();
            Bind();
        }

        private void BuildUI()
        {
            SuspendLayout();

            var rootPanel = new System.Windows.Forms.Panel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Padding = new System.Windows.Forms.Padding(0)
            };

            var controlsPanel = new System.Windows.Forms.Panel
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 54,
                BackColor = SysDrawing.Color.White,
                Margin = System.Windows.Forms.Padding.Empty,
                Padding = new System.Windows.Forms.Padding(10, 10, 10, 0)
            };

            // الجدول
            dgv = new System.Windows.Forms.DataGridView
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = true,
                AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = SysDrawing.Color.White,
                BorderStyle = System.Windows.Forms.BorderStyle.None,
                SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                RowHeadersVisible = false,
                RightToLeft = System.Windows.Forms.RightToLeft.Yes,
                Margin = System.Windows.Forms.Padding.Empty,

                // ✅ رؤوس مرئية
                ColumnHeadersVisible = true,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.EnableResizing,
                ColumnHeadersHeight = 40,
                ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single
            };

            // ستايل الرأس
            dgv.ColumnHeadersDefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle
            {
                Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter,
                BackColor = SysDrawing.Color.FromArgb(240, 244, 248),
                ForeColor = SysDrawing.Color.Black,
                Font = new SysDrawing.Font("Tahoma", 9f, SysDrawing.FontStyle.Bold),
                Padding = new System.Windows.Forms.Padding(3)
            };

            // أدوات التحكم
            chkOnlySignals = new System.Windows.Forms.CheckBox { Text = "عرض الإشارات فقط", AutoSize = true, Left = 12, Top = 16 };
            // Only-signals starts unchecked, so every row shows at first; both categories start
            // checked, so turning on only-signals shows both kinds.
            chkRebound = new System.Windows.Forms.CheckBox { Text = "ارتداد", Checked = true, AutoSize = true, Left = 160, Top = 16 };
            chkProfit = new System.Windows.Forms.CheckBox { Text = "جني أرباح", Checked = true, AutoSize = true, Left = 230, Top = 16 };

            var lblRef = new System.Windows.Forms.Label { Text = "⏱️ تحديث (ث):", AutoSize = true, Left = 330, Top = 17 };
            nudRefreshSec = new System.Windows.Forms.NumericUpDown { Left = 410, Top = 14, Width = 60, Minimum = 2, Maximum = 600, Value = 10 };

            btnStart = new System.Windows.Forms.Button { Text = "بدء", Left = 490, Top = 10, Width = 80 };
            btnStop = new System.Windows.Forms.Button { Text = "إيقاف", Left = 580, Top = 10, Width = 80, Enabled = false };
            btnExport = new System.Windows.Forms.Button { Text = "تصدير CSV", Left = 670, Top = 10, Width = 100 };
            lblCount = new System.Windows.Forms.Label { Text = "—", AutoSize = true, Left = 790, Top = 17, ForeColor = SysDrawing.Color.DimGray };

            controlsPanel.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                chkOnlySignals, chkRebound, chkProfit,
                lblRef, nudRefreshSec,
                btnStart, btnStop, btnExport, lblCount
            });

            // ⬅️ الشبكة أولاً ثم البار
            rootPanel.Controls.Add(dgv);
            // Added after the Fill grid, the bar has the higher index and is docked first; the
            // grid then fills only the space left below it.
            rootPanel.Controls.Add(controlsPanel);

            Controls.Add(rootPanel);

            // Events
            dgv.CellFormatting += Dgv_CellFormatting;
            // Binding completes again after data or filter changes, which keeps the shown/total
            // label current.
            dgv.DataBindingComplete += (s, e) => UpdateCountLabel();

            timer = new System.Windows.Forms.Timer();
            timer.Interval = (int)nudRefreshSec.Value * 1000;
            timer.Tick += (s, e) => RefreshSignals();

            btnStart.Click += (s, e) =>
            {
                // Re-read on every start so a value changed while stopped takes effect; for
                // example, 10 seconds becomes 10000 ms.
                timer.Interval = (int)nudRefreshSec.Value * 1000;
                timer.Start();
                btnStart.Enabled = false;
                btnStop.Enabled = true;
            };
            btnStop.Click += (s, e) =>
            {
                timer.Stop();
                btnStart.Enabled = true;
                btnStop.Enabled = false;
            };
            btnExport.Click += (s, e) => ExportCsv();

            // Any checkbox change rebuilds the row filter; while only-signals is off, the other
            // two boxes have no visible effect.
            chkOnlySignals.CheckedChanged += (s, e) => ApplyFilterView();
            chkRebound.CheckedChanged += (s, e) => ApplyFilterView();
            chkProfit.CheckedChanged += (s, e) => ApplyFilterView();

            ResumeLayout(true);
        }

        // ===== Data prep =====
        private void EnsureColumnsSafe()
        {
            string[] must = {
                ColSymbol, ColName, ColClose, WilliamsCol,
                WilliamsAnalysisCol, RadarSignalCol, SignalStrengthCol,
                StreakCol, CrossEventCol, SuggestedActionCol,
                PrevWilliamsCol, StateCol
            };

            // Only missing columns are added. _PrevWilliams becomes double, the other underscore
            // name (_RadarState) becomes int, and all the rest become string. Columns already
            // loaded keep their query types, so Williams %R stays numeric.
            foreach (var c in must)
                if (!_market.Columns.Contains(c))
                    _market.Columns.Add(c, c == PrevWilliamsCol ? typeof(double) : c.StartsWith("_") ? typeof(int) : typeof(string));

            // Seeds streak and state with 0 so that the Convert.ToInt32 calls in RefreshSignals
            // never meet DBNull, which would throw. State 0 is Neutral.
            foreach (DataRow r in _market.Rows)
            {
                if (r[StreakCol] == DBNull.Value) r[StreakCol] = 0;
                if (r[StateCol] == DBNull.Value) r[StateCol] = 0;
            }
        }

        private void Bind()
        {
            // With auto-generation off, only the ten columns below appear. The hidden state
            // columns and the loader's extra columns stay in the table but out of the grid.
            dgv.AutoGenerateColumns = false;
            dgv.Columns.Clear();

            AddCol(ColSymbol, "الرمز", 100);
            AddCol(ColName, "اسم الشركة", 160);
            AddCol(ColClose, "الإغلاق", 90, "N2");
            AddCol(WilliamsCol, "Williams %R", 120, "N2");
            AddCol(WilliamsAnalysisCol, "تحليل وليامز", 140);
            AddCol(RadarSignalCol, "إشارة الرادار", 140);
            AddCol(SignalStrengthCol, "قوة الإشارة", 120, "0.000");
            AddCol(StreakCol, "مدة الإشارة", 110);
            AddCol(CrossEventCol, "حدث عبور", 150);
            AddCol(SuggestedActionCol, "اقتراح", 150);

            dgv.DataSource = _market;
            dgv.AutoResizeColumnHeadersHeight();
            dgv.AutoResizeColumns(System.Windows.Forms.DataGridViewAutoSizeColumnsMode.DisplayedCells);
        }

        /// <summary>
        /// MinimumWidth is capped at 120, so width 100 gives a minimum of 100 and width 160 gives
        /// 120. Because AutoSizeMode is DisplayedCells, the actual width follows the visible cell
        /// content rather than staying at width.
        /// </summary>
        private void AddCol(string dataProp, string header, int width = 100, string format = null)
        {
            var tb = new System.Windows.Forms.DataGridViewTextBoxColumn
            {
                DataPropertyName = dataProp,
                Name = dataProp,
                HeaderText = header,
                ReadOnly = true,
                MinimumWidth = Math.Min(120, width),
                Width = width,
                AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells,
                SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic,
                DefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle
                {
                    Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter,
                    Format = format
                }
            };
            dgv.Columns.Add(tb);
        }

        /// <summary>
        /// Numeric values the table may already hold are returned directly. Anything else goes
        /// through its string form, parsed first with invariant culture and then with ar-SA, so
        /// text formatted either way can parse. Null, DBNull, blank or unparseable input returns
        /// null, which callers treat as an unknown value.
        /// </summary>
        private static double? ReadDouble(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            if (value is double d) return d;
            if (value is float f) return f;
            if (value is decimal m) return (double)m;
            var s = value.ToString();
            if (string.IsNullOrWhiteSpace(s)) return null;
            if (double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v))
                return v;
            if (double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("ar-SA"), out var v2))
                return v2;
            return null;
        }

        /// <summary>
        /// Checks the upper bands first. -5 is the confirmed profit band and -15 the possible one;
        /// -97 is the confirmed rebound band and -90 the expected one. -50 falls through to normal.
        /// The thresholds match the ones the state machine uses.
        /// </summary>
        private static string ClassifyWilliams(double w)
        {
            if (w >= -10.0) return "جني ارباح مؤكد";
            if (w >= -20.0) return "جني ارباح محتمل";
            if (w <= -95.0) return "ارتداد مؤكد";
            if (w <= -85.0) return "متوقع الارتداد";
            return "عادي";
        }

        /// <summary>
        /// A linear ramp toward 1 inside each extreme band. -10 gives (-10+20)/20 = 0.5 and 0 gives
        /// 1; -90 gives (-85+90)/15 ≈ 0.333 and -100 gives 1. Between -85 and -20 the result is 0,
        /// and Math.Min caps out-of-range inputs such as 5 or -105 at 1.
        /// </summary>
        private static double SignalStrength(double w)
        {
            if (w >= -20.0) return Math.Min(1.0, (w + 20.0) / 20.0);
            if (w <= -85.0) return Math.Min(1.0, (-85.0 - w) / 15.0);
            return 0.0;
        }

        /// <summary>
        /// Needs a previous value, so the first refresh after loading never reports a cross. With
        /// level -85, prev -87 and curr -80 is a cross; a prev of exactly -85 also counts.
        /// </summary>
        private static bool CrossedUp(double? prev, double curr, double level)
        => prev.HasValue && prev.Value <= level && curr > level;

        /// <summary>
        /// The mirror of CrossedUp: prev -18 and curr -25 at level -20 is a cross down, and a
        /// missing prev is never a cross.
        /// </summary>
        private static bool CrossedDown(double? prev, double curr, double level)
        => prev.HasValue && prev.Value >= level && curr < level;

        /// <summary>
        /// Stored as an int in _RadarState, so declaration order fixes the numbers; Neutral is 0,
        /// the value seeded rows start with.
        /// </summary>
        private enum RadarState
        {
            Neutral,
            WatchRebound,
            ReboundConfirmed,
            WatchProfit,
            ProfitConfirmed
        }

        private void RefreshSignals()
        {
            foreach (DataRow row in _market.Rows)
            {
                var curr = ReadDouble(row[WilliamsCol]);
                var prev = ReadDouble(row[PrevWilliamsCol]);
                // The seed in EnsureColumnsSafe and the write-back at the end of each pass keep
                // this cell an integer.
                var state = (RadarState)Convert.ToInt32(row[StateCol] ?? 0);

                string analysis = curr.HasValue ? ClassifyWilliams(curr.Value) : "غير معروف";
                row[WilliamsAnalysisCol] = analysis;

                string cross = "";
                string radar = "";
                string action = "";
                // An unknown value gives strength 0 and analysis text instead of a band.
                double strength = curr.HasValue ? SignalStrength(curr.Value) : 0;

                if (curr.HasValue)
                {
                    // Only the first matching cross is recorded. A drop from -5 to -25 is reported
                    // as the -20 cross, not the -10 one, and a rise from -97 to -80 is reported as
                    // the -85 cross.
                    if (CrossedUp(prev, curr.Value, -85)) cross = "خروج من قاع (-85)";
                    else if (CrossedDown(prev, curr.Value, -20)) cross = "خروج من قمة (-20)";
                    else if (CrossedDown(prev, curr.Value, -10)) cross = "نزول من تشبع شرائي (-10)";
                    else if (CrossedUp(prev, curr.Value, -95)) cross = "نزول أعمق من (-95) ثم صعود";
                }

                // Each case sets the next state, the signal text and the action. The streak
                // restarts at 1 when the state changes and grows by one while it holds. curr is
                // nullable, so when it is missing every comparison is false and each case falls to
                // its last branch, which keeps the current state.
                switch (state)
                {
                    case RadarState.Neutral:
                        if (curr <= -95) { state = RadarState.ReboundConfirmed; radar = "ارتداد مؤكد"; action = "فرصة شراء تدريجي"; }
                        else if (curr <= -85) { state = RadarState.WatchRebound; radar = "متوقع الارتداد"; action = "راقب/انتظر تأكيد"; }
                        else if (curr >= -10) { state = RadarState.ProfitConfirmed; radar = "جني ارباح مؤكد"; action = "بيع/تقليل كميات"; }
                        else if (curr >= -20) { state = RadarState.WatchProfit; radar = "جني ارباح محتمل"; action = "راقب إشارات الضعف"; }
                        else { radar = "عادي"; action = "—"; }
                        // Neutral always resets the streak to 1, so a row that stays Neutral never
                        // builds a streak.
                        row[StreakCol] = 1;
                        break;

                    case RadarState.WatchRebound:
                        // Leaving needs a rise above -80, not just above -85. For example, -82
                        // keeps WatchRebound and adds one to the streak, while -78 returns the row
                        // to Neutral.
                        if (curr <= -95) { state = RadarState.ReboundConfirmed; radar = "ارتداد مؤكد"; action = "شراء تدريجي"; row[StreakCol] = 1; }
                        else if (curr > -80) { state = RadarState.Neutral; radar = "عادي"; action = "—"; row[StreakCol] = 1; }
                        else { radar = "متوقع الارتداد"; action = "راقب / انتظر كسر -85"; row[StreakCol] = Convert.ToInt32(row[StreakCol]) + 1; }
                        break;

                    case RadarState.ReboundConfirmed:
                        // Stays confirmed from the bottom up to -80: -90 or -82 keep it confirmed,
                        // -70 returns it to Neutral, -15 moves it to WatchProfit and -5 moves it
                        // to ProfitConfirmed.
                        if (curr >= -10) { state = RadarState.ProfitConfirmed; radar = "جني ارباح مؤكد"; action = "بيع/تقليل كميات"; row[StreakCol] = 1; }
                        else if (curr >= -20) { state = RadarState.WatchProfit; radar = "جني ارباح محتمل"; action = "راقب إشارات الضعف"; row[StreakCol] = 1; }
                        else if (curr > -80 && curr < -20) { state = RadarState.Neutral; radar = "عادي"; action = "—"; row[StreakCol] = 1; }
                        else { radar = "ارتداد مؤكد"; action = "تجميع بحذر / وقف مناسب"; row[StreakCol] = Convert.ToInt32(row[StreakCol]) + 1; }
                        break;

                    case RadarState.WatchProfit:
                        // Returns to Neutral only below -30, so -25 keeps watching even though the
                        // value has left the -20 band.
                        if (curr >= -10) { state = RadarState.ProfitConfirmed; radar = "جني ارباح مؤكد"; action = "تقليص المراكز"; row[StreakCol] = 1; }
                        else if (curr < -30) { state = RadarState.Neutral; radar = "عادي"; action = "—"; row[StreakCol] = 1; }
                        else { radar = "جني ارباح محتمل"; action = "راقب إشارات الانعكاس"; row[StreakCol] = Convert.ToInt32(row[StreakCol]) + 1; }
                        break;

                    case RadarState.ProfitConfirmed:
                        // Any value below -20 returns the row straight to Neutral; this state
                        // never steps down to WatchProfit.
                        if (curr < -20) { state = RadarState.Neutral; radar = "عادي"; action = "—"; row[StreakCol] = 1; }
                        else { radar = "جني ارباح مؤكد"; action = "بيع/تخفيف"; row[StreakCol] = Convert.ToInt32(row[StreakCol]) + 1; }
                        break;
                }

                row[RadarSignalCol] = radar;
                row[SignalStrengthCol] = Math.Round(strength, 3);
                row[SuggestedActionCol] = action;
                // With no cross, the cell gets DBNull rather than an empty string, so the grid and
                // CSV show it as blank.
                row[CrossEventCol] = string.IsNullOrEmpty(cross) ? DBNull.Value : cross;
                row[StateCol] = (int)state;
                // The current value becomes the next pass's previous value. An unknown value
                // clears it, so the pass after that cannot report a cross.
                row[PrevWilliamsCol] = curr.HasValue ? curr.Value : DBNull.Value;
            }

            // Marks every edit made in this pass as accepted, so the rows report Unchanged
            // afterwards.
            _market.AcceptChanges();
            // The signal text was just rewritten, so the filter is reapplied to move rows in or
            // out of view.
            ApplyFilterView();
        }

        /// <summary>
        /// With only-signals off, the filter is empty and all rows show. With it on, each checked
        /// category adds an IN condition on the signal column, joined by OR; if neither category is
        /// checked, '1=0' hides every row.
        /// </summary>
        private void ApplyFilterView()
        {
            string filter = string.Empty;
            if (chkOnlySignals.Checked)
            {
                var conds = new System.Collections.Generic.List<string>();
                if (chkRebound.Checked) conds.Add("[إشارة الرادار] IN ('ارتداد مؤكد','متوقع الارتداد')");
                if (chkProfit.Checked) conds.Add("[إشارة الرادار] IN ('جني ارباح مؤكد','جني ارباح محتمل')");
                filter = conds.Count > 0 ? string.Join(" OR ", conds) : "1=0";
            }
            _market.DefaultView.RowFilter = filter;
            UpdateCountLabel();
        }

        private void UpdateCountLabel()
        {
            int total = _market.Rows.Count;
            // The DefaultView count reflects the current RowFilter, while Rows.Count includes
            // filtered-out rows.
            int shown = _market.DefaultView.Count;
            lblCount.Text = $"الظاهر: {shown:N0} / الكل: {total:N0}";
        }

        /// <summary>
        /// Runs for each cell but sets the style of the whole row from its signal text, so every
        /// cell in a row shares one colour pair.
        /// </summary>
        private void Dgv_CellFormatting(object sender, System.Windows.Forms.DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var dgv = (System.Windows.Forms.DataGridView)sender;
            var r = dgv.Rows[e.RowIndex];
            if (r.DataBoundItem is DataRowView drv)
            {
                var row = drv.Row;
                // DBNull.ToString() returns an empty string, so a row with no signal yet falls to
                // the white-on-black default.
                string sig = row[RadarSignalCol]?.ToString() ?? string.Empty;

                SysDrawing.Color bg = SysDrawing.Color.White;
                SysDrawing.Color fg = SysDrawing.Color.Black;

                switch (sig)
                {
                    case "ارتداد مؤكد": bg = SysDrawing.Color.FromArgb(230, 255, 235); fg = SysDrawing.Color.DarkGreen; break;
                    case "متوقع الارتداد": bg = SysDrawing.Color.FromArgb(245, 255, 240); fg = SysDrawing.Color.SeaGreen; break;
                    case "جني ارباح مؤكد": bg = SysDrawing.Color.FromArgb(255, 237, 237); fg = SysDrawing.Color.Firebrick; break;
                    case "جني ارباح محتمل": bg = SysDrawing.Color.FromArgb(255, 247, 235); fg = SysDrawing.Color.OrangeRed; break;
                    default: bg = SysDrawing.Color.White; fg = SysDrawing.Color.Black; break;
                }

                r.DefaultCellStyle.BackColor = bg;
                r.DefaultCellStyle.ForeColor = fg;

                // Applies only when the strength cell holds a double; that value is shown with
                // three decimals and the cell font is set to bold.
                if (dgv.Columns[e.ColumnIndex].DataPropertyName == SignalStrengthCol &&
                    e.Value is double v)
                {
                    e.Value = v.ToString("0.000");
                    r.Cells[e.ColumnIndex].Style.Font = new SysDrawing.Font(dgv.Font, SysDrawing.FontStyle.Bold);
                }
            }
        }

        /// <summary>
        /// Writes only the rows visible through the table's DefaultView, in the view's current
        /// order, with the same ten columns the grid shows.
        /// </summary>
        private void ExportCsv()
        {
            using var sfd = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv",
                FileName = $"WilliamsRadar_{DateTime.Now:yyyyMMdd_HHmm}.csv"
            };
            // Cancelling the dialog returns before any file is created.
            if (sfd.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;

            var views = _market.DefaultView;
            string[] cols = {
                ColSymbol, ColName, ColClose, WilliamsCol,
                WilliamsAnalysisCol, RadarSignalCol, SignalStrengthCol,
                StreakCol, CrossEventCol, SuggestedActionCol
            };

            // Passing false overwrites an existing file, and Encoding.UTF8 makes StreamWriter
            // write a byte order mark before the header.
            using var sw = new System.IO.StreamWriter(sfd.FileName, false, System.Text.Encoding.UTF8);
            sw.WriteLine(string.Join(",", cols.Select(c => EscapeCsv(c))));

            foreach (System.Data.DataRowView drv in views)
            {
                var r = drv.Row;
                // DBNull cells become empty fields; the remaining values use their default
                // ToString text.
                var fields = cols.Select(c => EscapeCsv(r[c] == DBNull.Value ? string.Empty : r[c].ToString()));
                sw.WriteLine(string.Join(",", fields));
            }
        }

        /// <summary>
        /// A field containing a quote, comma or newline is wrapped in quotes with inner quotes
        /// doubled, so a"b becomes "a""b". Other text passes through unchanged, and null becomes
        /// empty.
        /// </summary>
        private static string EscapeCsv(string s)
        {
            if (s == null) return string.Empty;
            if (s.Contains('"') || s.Contains(',') || s.Contains('\n'))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        // ===== API خارجية (اختياري) =====
        public void RunOnce() => RefreshSignals();

        /// <summary>
        /// Updates only the first row whose symbol matches case-insensitively; an unknown symbol is
        /// ignored. The refresh then advances every row, so other rows' streaks and states move on
        /// as well.
        /// </summary>
        public void FeedWilliams(string symbol, double w)
        {
            var row = _market.AsEnumerable()
                .FirstOrDefault(x => (x[ColSymbol]?.ToString() ?? "") .Equals(symbol, StringComparison.OrdinalIgnoreCase));
            if (row == null) return;
            row[WilliamsCol] = w;
            RefreshSignals();
        }

        /// <summary>
        /// The timer was created without the components container, so it is disposed here before
        /// the container and the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer?.Dispose();
            }
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new SysDrawing.Size(800, 450);
            Text = "WilliamsRadarForm";
        }
    }
}
