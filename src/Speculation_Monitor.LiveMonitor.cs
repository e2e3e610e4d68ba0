/*
 * Builds a live price-monitor screen for one symbol at a time and refreshes it from a snapshot
 * read, from a button press or from `monitorTimer`. Each refresh appends the last price to a
 * per-symbol sample list and creates a follow plan the first time a symbol is seen. It then
 * compares the new price with the previous reading to log level crossings and mark the chart
 * before redrawing. `monitorPrevious` is shared state, so `DetectEvents` and the marker check must
 * run before it is overwritten. Static helpers turn database rows into case-insensitive
 * dictionaries and read numbers, dates and direction flags from them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    /// <summary>مراقب حي لسعر السهم مع تحديث تلقائي وسجل أحداث.</summary>
    public partial class Speculation_Monitor : Form
    {
        /// <summary>
        /// Lays out a scrolling panel holding a seven-row table: title, controls, value cards,
        /// chart with analysis, target track, event log and status line. It assigns the control
        /// fields that `RefreshMonitorAsync` and `LogMonitor` use, so it has to run before either
        /// of them.
        /// </summary>
        private void BuildMonitor()
        {
            Text = "مستكشف السوق | مراقب السعر التفاعلي"; RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            Font = new Font("Segoe UI", 12f, FontStyle.Bold); BackColor = Color.FromArgb(241, 245, 250);
            StartPosition = FormStartPosition.CenterParent; WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1020, 740); Size = new Size(1340, 960);
            // The outer panel scrolls, and the table inside keeps an explicit minimum size, so a
            // small window gets scrollbars instead of crushed rows.
            Panel scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
            TableLayoutPanel root = new()
            {
                // الورقة ثابتة؛ شريط التمرير الأفقي الرئيسي يمنع ضغط عناصر الشارت.
                Dock = DockStyle.Top, Height = 840, MinimumSize = new Size(980, 840),
                ColumnCount = 1, RowCount = 7, Padding = new Padding(16), BackColor = BackColor
            };
            // المحور التقني هو الأهم؛ لا يؤخذ الارتفاع منه إلا إذا كانت النافذة أقصر من الحد الأدنى.
            foreach (int h in new[] { 52, 100, 96, 380, 120, 90, 36 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            // Row 3 fills whatever the six fixed rows leave. At the minimum height of 840, minus
            // 32 of padding and 494 of fixed rows, the chart row gets 314 pixels.
            root.RowStyles[3] = new RowStyle(SizeType.Percent, 100);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            scroll.Controls.Add(root); Controls.Add(scroll);
            scroll.Resize += (_, _) =>
            {
                // 22 pixels are left for the vertical scrollbar, with a floor of 980. A client
                // width of 1300 gives 1278, and 900 gives 980, which brings up horizontal
                // scrolling.
                root.Width = Math.Max(980, scroll.ClientSize.Width - 22);
                root.Height = Math.Max(840, scroll.ClientSize.Height);
            };
            monitorTitle = MakeLabel("مستكشف السوق   /   مراقب السعر التفاعلي", 17f, Ink);
            monitorTitle.TextAlign = ContentAlignment.MiddleRight; root.Controls.Add(monitorTitle, 0, 0);

            FlowLayoutPanel controls = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true, RightToLeft = RightToLeft.Yes };
            monitorSearch = new TextBox
            {
                Width = 115, Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Margin = new Padding(5, 8, 5, 5)
            };
            monitorSearch.KeyDown += TxtSearch_KeyDown; controls.Controls.Add(monitorSearch);
            monitorTheme = new ComboBox { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Margin = new Padding(5, 8, 5, 5) };
            monitorTheme.Items.AddRange(new object[] { "الثيم: غامق", "الثيم: فاتح" }); monitorTheme.SelectedIndex = 0;
            // Index 0 means dark. The redraw only happens once a snapshot and a plan exist,
            // because rendering needs both.
            monitorTheme.SelectedIndexChanged += (_, _) => { palette.Dark = monitorTheme.SelectedIndex == 0; ApplyMonitorTheme(this); if (monitorSnapshot != null && monitorPlan != null) RenderMonitor(); }; controls.Controls.Add(monitorTheme);
            monitorApply = MakeButton("عرض السهم", butSearch_Click);
            controls.Controls.Add(monitorApply);
            // Passing false reloads the current `monitorSymbol` rather than whatever is typed in
            // the search box.
            monitorRefresh = MakeButton("تحديث الآن", async (_, _) => await RefreshMonitorAsync(false));
            controls.Controls.Add(monitorRefresh);
            monitorAuto = new CheckBox { Text = "متابعة تلقائية", Checked = true, AutoSize = true, Margin = new Padding(8, 13, 8, 4) };
            // Auto-follow is tied directly to the timer's Enabled flag, and the status text is
            // refreshed to match.
            monitorAuto.CheckedChanged += (_, _) => { monitorTimer.Enabled = monitorAuto.Checked; UpdateStatus(); };
            controls.Controls.Add(monitorAuto);
            monitorInterval = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 112, Margin = new Padding(4, 8, 4, 4) };
            monitorInterval.Items.AddRange(new object[] { "كل 10 ثواني", "كل 25 ثانية", "كل 60 ثانية" }); monitorInterval.SelectedIndex = 0;
            // Positions map to milliseconds: 0 is 10000, 1 is 25000 and 2 is 60000. The item order
            // must stay aligned with this array.
            monitorInterval.SelectedIndexChanged += (_, _) => monitorTimer.Interval = new[] { 10000, 25000, 60000 }[monitorInterval.SelectedIndex];
            controls.Controls.Add(monitorInterval);
            monitorPeriod = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 166, Margin = new Padding(4, 8, 4, 4) };
            // The default is index 3, the 60-session view. Changing the period or the live
            // checkbox only redraws the chart and does not fetch again.
            monitorPeriod.Items.AddRange(new object[] { "أسبوع • 5 جلسات", "10 جلسات", "20 جلسة", "60 جلسة" }); monitorPeriod.SelectedIndex = 3;
            monitorPeriod.SelectedIndexChanged += (_, _) => UpdateChart(); controls.Controls.Add(monitorPeriod);
            monitorLive = new CheckBox { Text = "حركة السعر منذ الفتح", AutoSize = true, Margin = new Padding(8, 13, 8, 4) };
            monitorLive.CheckedChanged += (_, _) => UpdateChart(); controls.Controls.Add(monitorLive);
            monitorEdit = MakeButton("تعديل خطة المتابعة", (_, _) => EditPlan());
            controls.Controls.Add(monitorEdit);
            controls.Controls.Add(MakeButton("حفظ الشارت", (_, _) => SaveMonitorChart()));
            controls.Controls.Add(MakeButton("شرح الاستخدام", (_, _) => ShowMonitorHelp()));
            controls.Controls.Add(MakeButton("إغلاق", (_, _) => Close()));
            root.Controls.Add(controls, 0, 1);

            TableLayoutPanel values = new() { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
            for (int i = 0; i < 4; i++) values.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            monitorPrice = MakeLabel("السعر الحالي\n—", 12f, Blue); monitorChange = MakeLabel("من الافتتاح\n—", 13f, Ink);
            monitorRange = MakeLabel("نطاق الجلسة\n—", 12f, Ink); monitorState = MakeLabel("حالة المتابعة\nبانتظار البيانات", 12f, Ink);
            // Each value label sits in a white card whose 3-pixel top accent line is drawn in the
            // label's current text color.
            foreach (Label label in new[] { monitorPrice, monitorChange, monitorRange, monitorState })
            {
                label.BackColor = Color.White; label.Padding = new Padding(12, 8, 12, 8);
                label.TextAlign = ContentAlignment.MiddleRight;
                // A top padding of 4 keeps the label clear of the accent line drawn at y = 2.
                Panel card = new() { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(5), Padding = new Padding(1, 4, 1, 1) };
                card.Paint += (sender, e) =>
                {
                    using Pen border = new(palette.Border); e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
                    using Pen accent = new(label.ForeColor, 3f); e.Graphics.DrawLine(accent, 1, 2, card.Width - 2, 2);
                };
                // Repaints the card when a value's color changes, so the accent line follows it.
                label.ForeColorChanged += (sender, e) => card.Invalidate();
                card.Controls.Add(label); values.Controls.Add(card);
            }
            root.Controls.Add(values, 0, 2);

            TableLayoutPanel board = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            board.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66f));
            board.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
            monitorChart = new PriceCanvas { Dock = DockStyle.Fill, Margin = new Padding(5), RightToLeft = RightToLeft.No };

            monitorAnalysis = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 11f, FontStyle.Bold), RightToLeft = RightToLeft.Yes, Margin = new Padding(8), DetectUrls = false };
            Panel analysisCard = new() { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(5), Padding = new Padding(14, 10, 14, 12) };
            Label analysisTitle = MakeLabel("قراءة السهم  |  المستويات والسيولة", 12f, Blue);
            analysisTitle.Dock = DockStyle.Top; analysisTitle.Height = 42;
            analysisTitle.BackColor = Color.FromArgb(237, 244, 253);
            // The Fill box is added before the Top title so the title docks first and the text box
            // takes only the space below it.
            analysisCard.Controls.Add(monitorAnalysis); analysisCard.Controls.Add(analysisTitle);
            analysisCard.Paint += (sender, e) =>
            {
                using Pen border = new(palette.Border);
                e.Graphics.DrawRectangle(border, 0, 0, analysisCard.Width - 1, analysisCard.Height - 1);
            };
            board.Controls.Add(monitorChart, 0, 0); board.Controls.Add(analysisCard, 1, 0);
            root.Controls.Add(board, 0, 3);

            monitorTrack = new TargetTrack { Dock = DockStyle.Fill, Margin = new Padding(5), BackColor = Color.White, RightToLeft = RightToLeft.No };
            root.Controls.Add(monitorTrack, 0, 4);

            // The 200-event limit in this caption matches the cap enforced in `LogMonitor`.
            GroupBox eventsBox = new() { Text = "سجل المتابعة • وقت الرصد المحلي • يحتفظ بآخر 200 حدث في هذه النافذة", Dock = DockStyle.Fill, ForeColor = Ink };
            monitorEvents = new ListBox
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
                BackColor = Color.White, ForeColor = Ink,
                HorizontalScrollbar = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                IntegralHeight = false
            };
            eventsBox.Controls.Add(monitorEvents); root.Controls.Add(eventsBox, 0, 5);
            monitorStatus = MakeLabel("جاهز", 9f, Ink); root.Controls.Add(monitorStatus, 0, 6);
        }
        /// <summary>
        /// With `search` true the symbol comes from the search box; otherwise the stored symbol is
        /// reloaded. Inputs stay disabled during the await and are re-enabled in `finally`.
        /// </summary>
        private async Task RefreshMonitorAsync(bool search)
        {
            // A refresh already in flight makes later calls return at once, so a timer tick during
            // a slow read is dropped rather than queued.
            if (monitorBusy || IsDisposed) return;
            string requested = search ? monitorSearch.Text.Trim() : monitorSymbol;
            if (string.IsNullOrWhiteSpace(requested)) { monitorStatus.Text = "أدخل رقم السهم ثم اضغط عرض السهم."; return; }
            monitorBusy = true; monitorSearch.Enabled = monitorApply.Enabled = monitorRefresh.Enabled = monitorEdit.Enabled = false;
            monitorStatus.Text = "جار قراءة بيانات " + requested + " …";
            try
            {
                Snapshot snapshot = await ReadSnapshotAsync(requested, monitorCancel.Token);
                // The form can close while the read is awaited, so nothing is touched after
                // disposal.
                if (IsDisposed) return;
                bool changedSymbol = requested != monitorSymbol;
                // Clearing the previous price on a symbol switch keeps one symbol's price from
                // being compared with another's. `DetectEvents` then logs a fresh start instead of
                // a crossing.
                if (changedSymbol) monitorPrevious = null;
                monitorSymbol = requested; monitorSnapshot = snapshot; monitorFetched = DateTime.Now;
                // Plans live per symbol, so hit flags, the stopped flag and edits survive
                // switching away and back. A default plan is created only on the first successful
                // read.
                if (!monitorPlans.TryGetValue(requested, out monitorPlan))
                {
                    monitorPlan = CreatePlan(snapshot); monitorPlans[requested] = monitorPlan;
                    LogMonitor("خطة متابعة جديدة: مرجع " + F(monitorPlan.Entry) + "؛ الأهداف افتراضية قابلة للتعديل.");
                }
                if (!monitorSamples.ContainsKey(requested)) monitorSamples[requested] = new List<PriceBar>();
                List<PriceBar> samples = monitorSamples[requested];
                samples.Add(new PriceBar { Date = monitorFetched, Close = snapshot.Last });
                // Keeps at most 600 samples per symbol by dropping the oldest. At the 10-second
                // interval that covers 100 minutes.
                if (samples.Count > 600) samples.RemoveAt(0);
                // Recovery is logged only when the previous attempt failed and left an error
                // message.
                if (!string.IsNullOrEmpty(monitorLastError)) LogMonitor("استؤنفت قراءة البيانات بنجاح.");
                monitorLastError = "";
                DetectEvents(snapshot.Last);
                if (monitorPrevious.HasValue)
                {
                    // Uses the same crossing test as `DetectEvents` to tag the newest sample for
                    // the chart, and an upper breakout wins over a break. With Upper 10, a move
                    // from 9.9 to 10.1 marks a breakout, while 10 to 10 marks nothing.
                    if (monitorPlan.Upper.HasValue && monitorPrevious.Value <= monitorPlan.Upper.Value && snapshot.Last > monitorPlan.Upper.Value) samples[^1].Marker = "اختراق مرصود";
                    else if (monitorPlan.Lower.HasValue && monitorPrevious.Value >= monitorPlan.Lower.Value && snapshot.Last < monitorPlan.Lower.Value) samples[^1].Marker = "كسر مرصود";
                }
                monitorPrevious = snapshot.Last; RenderMonitor();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // An identical failure message is logged only once, however many ticks keep
                // failing.
                if (IsDisposed) return;
                string message = "تعذر تحديث " + requested + ": " + ex.Message;
                if (monitorLastError != message) LogMonitor(message);
                monitorLastError = message;
                // The status names the time of the last good read, or says there is none when
                // `monitorFetched` is still the default value.
                monitorStatus.Text = "فشل التحديث؛ المعروض آخر قراءة ناجحة" + (monitorFetched == default ? ": لا توجد" : " عند " + monitorFetched.ToString("HH:mm:ss")) + ". " + ex.Message;
                monitorStatus.ForeColor = Red;
            }
            finally
            {
                // Runs even after the early return on disposal, so `monitorBusy` never stays set.
                monitorBusy = false;
                if (!IsDisposed) { monitorSearch.Enabled = monitorApply.Enabled = monitorRefresh.Enabled = monitorEdit.Enabled = true; }
            }
        }
        /// <summary>
        /// Accepts `DateTime` values, the clock part of `DateTimeOffset` values, or text. Text is
        /// tried against the fixed formats, then invariant parsing, then current-culture parsing.
        /// Any result with a year of 1900 or earlier counts as missing, so placeholder dates are
        /// rejected.
        /// </summary>
        private static bool TryReadSessionDate(Dictionary<string, object?> values, string key, out DateTime date)
        {
            date = default;
            if (!values.TryGetValue(key, out object? raw) || raw == null || raw == DBNull.Value) return false;
            if (raw is DateTime exact) { date = exact; return date.Year > 1900; }
            if (raw is DateTimeOffset offset) { date = offset.DateTime; return date.Year > 1900; }
            string text = Convert.ToString(raw, CultureInfo.InvariantCulture)!.Trim();
            string[] formats = { "yyyyMMdd", "yyyy-MM-dd", "yyyy/MM/dd", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF" };
            return (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date) ||
                    DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date) ||
                    DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out date)) && date.Year > 1900;
        }
        private static Dictionary<string, object?> ReadFields(System.Data.Common.DbDataReader reader)
        {
            Dictionary<string, object?> values = new(StringComparer.OrdinalIgnoreCase);
            // Database nulls become null. If two columns share a name regardless of case, the
            // later one wins.
            for (int i = 0; i < reader.FieldCount; i++) values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            return values;
        }
        /// <summary>
        /// A missing or null field yields the not-available text; present values are formatted with
        /// the current culture.
        /// </summary>
        private static string Field(Dictionary<string, object?> row, string name) => row.TryGetValue(name, out object? v) && v != null ? Convert.ToString(v, CultureInfo.CurrentCulture)! : "غير متاح";
        private static decimal? Number(Dictionary<string, object?> row, string name)
        {
            if (!row.TryGetValue(name, out object? raw) || raw == null) return null;
            // Text is tried with the current culture first and the invariant culture second, and
            // becomes null if neither parses.
            if (raw is string s) return decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out var v) ? v : decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var inv) ? inv : null;
            // Any other type that cannot convert gives null instead of throwing.
            try { return Convert.ToDecimal(raw, CultureInfo.InvariantCulture); } catch { return null; }
        }
        private static bool? ReadDirection(Dictionary<string, object?> row, string key)
        {
            if (!row.TryGetValue(key, out object? raw) || raw == null || raw == DBNull.Value) return null;
            if (raw is bool exact) return exact;
            string value = Convert.ToString(raw, CultureInfo.InvariantCulture)!;
            // Accepts a real bool, "true"/"false" in any case, or "1"/"0"; anything else is null.
            return bool.TryParse(value, out bool parsed) ? parsed : value == "1" ? true : value == "0" ? false : null;
        }
        /// <summary>
        /// Shows at least two and at most four decimals. 12.5 becomes "12.50" and 12.34567 becomes
        /// "12.3457".
        /// </summary>
        private static string F(decimal x) => x.ToString("0.00##", CultureInfo.CurrentCulture);
        private static string Optional(decimal? x) => x.HasValue ? F(x.Value) : "غير متاح";
        /// <summary>
        /// Uses up to the last five history bars for the breakout and break levels, and sets the
        /// stop and targets relative to the last price. With a last price of 100, the stop is 98.5,
        /// target 1 is 102 and target 2 is 103. With no history, Upper and Lower are null and no
        /// crossings are checked.
        /// </summary>
        private static FollowPlan CreatePlan(Snapshot snapshot)
        {
            var source = snapshot.History.Skip(Math.Max(0, snapshot.History.Count - 5)).ToList();
            // A single non-candle bar switches the whole range to closes, so highs and lows are
            // never mixed with closing prices.
            bool candles = source.Count > 0 && source.All(x => x.IsCandle);
            return new FollowPlan
            {
                Entry = snapshot.Last, Upper = source.Count == 0 ? null : source.Max(x => candles ? x.High!.Value : x.Close), Lower = source.Count == 0 ? null : source.Min(x => candles ? x.Low!.Value : x.Close),
                Basis = source.Count == 0 ? "لا يوجد تاريخ لحساب الاختراق والكسر" : "نطاق آخر " + source.Count + " جلسات مكتملة • " + (candles ? "القمم والقيعان" : "الإغلاقات فقط"),
                Stop = snapshot.Last * .985m, Target1 = snapshot.Last * 1.02m, Target2 = snapshot.Last * 1.03m, Started = DateTime.Now
            };
        }
        /// <summary>
        /// The first reading after a start or a symbol switch only logs the start, since no earlier
        /// price exists to prove a crossing.
        /// </summary>
        private void DetectEvents(decimal current)
        {
            if (!monitorPrevious.HasValue) { LogMonitor("بدء الرصد عند " + F(current) + "؛ لا يمكن إثبات عبور حدث قبل فتح المتابعة."); return; }
            decimal previous = monitorPrevious.Value;
            // Each test is inclusive on one side and strict on the other, so a price resting on a
            // level fires once. With Upper 10, going from 9.8 to 10 logs nothing, 10 to 10.2 logs
            // a breakout, and 10.2 to 10 logs a return.
            if (monitorPlan!.Upper.HasValue && previous <= monitorPlan.Upper.Value && current > monitorPlan.Upper.Value) LogMonitor("اختراق مرصود أعلى " + F(monitorPlan.Upper.Value) + " — يحتاج تأكيد إغلاق.");
            if (monitorPlan.Upper.HasValue && previous > monitorPlan.Upper.Value && current <= monitorPlan.Upper.Value) LogMonitor("عودة أسفل مستوى الاختراق.");
            if (monitorPlan.Lower.HasValue && previous >= monitorPlan.Lower.Value && current < monitorPlan.Lower.Value) LogMonitor("كسر مرصود أسفل " + F(monitorPlan.Lower.Value));
            if (monitorPlan.Lower.HasValue && previous < monitorPlan.Lower.Value && current >= monitorPlan.Lower.Value) LogMonitor("استعادة مستوى الكسر.");
            // The stopped flag is set only when the price falls from above the stop to at or below
            // it.
            if (!monitorPlan.Stopped && previous > monitorPlan.Stop && current <= monitorPlan.Stop) { monitorPlan.Stopped = true; LogMonitor("وصل السعر إلى الوقف أو تجاوزه نزولا؛ انتهت خطة المتابعة الحالية."); }
            // Once stopped, target checks are skipped for good, because the flag is stored in the
            // per-symbol plan.
            if (monitorPlan.Stopped) return;
            // Each target is flagged only once. A jump past both targets in one reading logs both
            // messages.
            if (!monitorPlan.Hit1 && previous < monitorPlan.Target1 && current >= monitorPlan.Target1) { monitorPlan.Hit1 = true; LogMonitor("تم رصد بلوغ الهدف الأول عند " + F(current)); }
            if (!monitorPlan.Hit2 && previous < monitorPlan.Target2 && current >= monitorPlan.Target2) { monitorPlan.Hit2 = true; LogMonitor("تم رصد بلوغ الهدف الثاني عند " + F(current)); }
        }
        private void LogMonitor(string text)
        {
            // The newest entry goes to the top, tagged with the symbol current at call time.
            // Trimming from index 200 keeps exactly 200 entries.
            monitorEvents.Items.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  |  " + monitorSymbol + "  |  " + text);
            while (monitorEvents.Items.Count > 200) monitorEvents.Items.RemoveAt(200);
        }
    }
}
