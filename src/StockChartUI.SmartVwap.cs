/*
 * Adds a smart VWAP overlay to the chart form. Daily bars are rolled up into weekly, monthly or
 * yearly candles, and each period is passed to SmartVwapEngine.Calculate. The result for the
 * selected period is kept in smartVwapChart for the line, bands, end dots and legend. A checkbox
 * turns the mode on, clears the panel's other checkboxes, locks the timeframe selector and shows a
 * status row with one trend label per period. A separate picks page loads an archive table when
 * shown, on demand and on a 5-second timer, then filters it by category and search text.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Data;

namespace MarketExplorerWinForms;

public partial class StockChartUI : Form
{
    /// <summary>
    /// Builds one bar per group: open from the first bar, date and close from the last, the highest
    /// high, the lowest low and the summed volume. The weekly key subtracts DayOfWeek days, and
    /// Sunday is 0, so Wednesday the 10th maps to Sunday the 7th. The monthly key is the 1st of the
    /// month and the yearly key is January 1. Groups keep first-appearance order, so the input must
    /// be date-sorted for First and Last to mean open and close. Daily returns the same list
    /// instance.
    /// </summary>
    private static List<Bar> AggregateSmartBars(List<Bar> daily, SmartVwapPeriod period)
    {
        if (period == SmartVwapPeriod.Daily) return daily;
        return daily.GroupBy(b => period == SmartVwapPeriod.Weekly
            ? b.Date.Date.AddDays(-(int)b.Date.DayOfWeek)
            : new DateTime(b.Date.Year, period == SmartVwapPeriod.Yearly ? 1 : b.Date.Month, 1))
            .Select(group => new Bar {
                Date = group.Last().Date, Open = group.First().Open,
                High = group.Max(b => b.High), Low = group.Min(b => b.Low),
                Close = group.Last().Close, Volume = group.Sum(b => b.Volume) })
            .ToList();
    }
    /// <summary>
    /// In smart mode the result is a freshly aggregated list on every call; otherwise it is
    /// rawChartBars itself.
    /// </summary>
    private List<Bar> SmartDisplayBars() => SmartActive ? AggregateSmartBars(rawChartBars, SelectedSmartPeriod) : rawChartBars;
    /// <summary>
    /// Drawings are keyed by symbol, timeframe and SmartDrawingSuffix, so each aggregated view gets
    /// its own marks list, created on first use. Pending and hover state is cleared because bar
    /// indices change when bars are aggregated. start is set to show the last count bars and is
    /// clamped to 0 when fewer exist.
    /// </summary>
    private void ApplySmartFrame()
    {
        bars = SmartDisplayBars();
        string key = currentSymbol + ":" + timeframeMinutes + SmartDrawingSuffix();
        if (!drawings.TryGetValue(key, out marks!)) drawings[key] = marks = new();
        pending = null; hovered = -1;
        start = Math.Max(0, bars.Count - count);
        Recalculate();
        if (SmartActive) ShowStatus("فاصل الشموع: " + SmartPeriodName(SelectedSmartPeriod));
        Redraw();
    }
    /// <summary>
    /// A null combo counts as index 0 (daily). Index 2, and any other index including -1, falls
    /// through to monthly, so this order must match the combo items built in
    /// InitializeSmartVwapControls.
    /// </summary>
    private SmartVwapPeriod SelectedSmartPeriod => (smartVwapPeriodBox == null ? 0 : smartVwapPeriodBox.SelectedIndex) switch
    {
        0 => SmartVwapPeriod.Daily, 1 => SmartVwapPeriod.Weekly, 3 => SmartVwapPeriod.Yearly, _ => SmartVwapPeriod.Monthly
    };
    private static string SmartPeriodName(SmartVwapPeriod period) => period switch
    {
        SmartVwapPeriod.Daily => "يومي",
        SmartVwapPeriod.Weekly => "أسبوعي",
        SmartVwapPeriod.Monthly => "شهري",
        _ => "سنوي"
    };
    private static string SmartTrendName(SmartVwapTrend trend) => trend switch
    {
        SmartVwapTrend.Rising => "صاعد",
        SmartVwapTrend.Falling => "هابط",
        SmartVwapTrend.Sideways => "عرضي",
        _ => "بيانات غير كافية"
    };
    /// <summary>
    /// Unavailable, and any value not listed, gets a neutral grey.
    /// </summary>
    private static Color SmartTrendColor(SmartVwapTrend trend) => trend switch
    {
        SmartVwapTrend.Rising => Color.FromArgb(35, 186, 105),   // أخضر = صاعد
        SmartVwapTrend.Falling => Color.FromArgb(235, 71, 81),   // أحمر = هابط
        SmartVwapTrend.Sideways => Color.FromArgb(231, 175, 35), // أصفر = عرضي
        _ => Color.FromArgb(136, 155, 175)
    };
    /// <summary>
    /// The period and colour combos stay disabled until the checkbox is ticked. The period handler
    /// ignores changes while its combo is disabled.
    /// </summary>
    private void InitializeSmartVwapControls(FlowLayoutPanel parent)
    {
        smartVwapBox = AddCheck(parent, "SMART VWAP", false);
        smartVwapPeriodBox = NewCombo(new[] { "فيواب: يومي", "فيواب: أسبوعي", "فيواب: شهري", "فيواب: سنوي" }, 137);
        smartVwapPeriodBox.SelectedIndex = 0;
        // The guard matters because the checkbox handler resets the index to 0 before enabling the
        // combo, so that reset does not trigger a second ApplySmartFrame.
        smartVwapPeriodBox.SelectedIndexChanged += (s, e) =>
        {
            if (!smartVwapPeriodBox.Enabled) return;
            ApplySmartFrame();
        };
        parent.Controls.Add(smartVwapPeriodBox);
        smartVwapPeriodBox.Enabled = false;
        smartVwapColorBox = NewCombo(new[] { "فيواب ملون", "فيواب أزرق" }, 112);
        smartVwapColorBox.SelectedIndexChanged += (s, e) => Redraw();
        parent.Controls.Add(smartVwapColorBox);
        var picks = new Button { Text = "ترشيحات الفيواب", AutoSize = true, BackColor = chartBackground, ForeColor = Color.White };
        picks.Click += (s, e) => OpenSmartVwapPicksV2();
        parent.Controls.Add(picks);
        // Index 1 is the single-colour mode that DrawSmartVwap and DrawSmartVwapLegend test for;
        // it is the default.
        smartVwapColorBox.SelectedIndex = 1;
        smartVwapColorBox.Enabled = false;
        smartVwapBox.CheckedChanged += (s, e) =>
        {
            bool active = smartVwapBox.Checked;
            if (active)
            {
                smartVwapPeriodBox.SelectedIndex = 0;
                // Every other checkbox in the same panel is unchecked, so the smart overlay is
                // shown alone; each of those boxes runs its own CheckedChanged handler.
                foreach (var chk in parent.Controls.OfType<CheckBox>())
                    if (chk != smartVwapBox) chk.Checked = false;
            }
            smartVwapPeriodBox.Enabled = active;
            smartVwapColorBox.Enabled = active;
            if (smartVwapStatusHost != null) smartVwapStatusHost.Visible = active;
            if (smartVwapPanel != null) smartVwapPanel.Visible = active;
            // Row 3 of smartVwapRoot holds the status strip: a height of 34 shows it and 0
            // collapses it.
            if (smartVwapRoot != null) smartVwapRoot.RowStyles[3].Height = active ? 34 : 0;
            timeframeSelector.Enabled = !active;
            // If the selector is not already at index 0, changing it is left to the selector's own
            // handler. When it is already at 0, or the mode is turning off, the frame is rebuilt
            // here directly.
            if (active && timeframeSelector.SelectedIndex != 0) timeframeSelector.SelectedIndex = 0;
            else ApplySmartFrame();
            Redraw();
        };
    }
    /// <summary>
    /// Creates one fixed-width label per SmartVwapPeriod value, in enum order, and registers it in
    /// smartTrendLabels. RefreshSmartVwap iterates that dictionary, so only periods that have a
    /// label are ever calculated.
    /// </summary>
    private void InitializeSmartVwapStatus(Panel host)
    {
        smartVwapPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.RightToLeft, RightToLeft = RightToLeft.No, BackColor = chartBackground, Padding = new Padding(5,2,5,2), AutoScroll = true, Visible = false };
        foreach (SmartVwapPeriod period in Enum.GetValues(typeof(SmartVwapPeriod)))
        {
            var lbl = new Label { Text = "VWAP " + SmartPeriodName(period) + ": —", AutoSize = false,
                Width = 255, Height = 28, BackColor = chartBackground, ForeColor = SmartTrendColor(SmartVwapTrend.Unavailable),
                Font = new Font("Tahoma", 9, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter, RightToLeft = RightToLeft.Yes };
            smartTrendLabels[period] = lbl;
            smartVwapPanel.Controls.Add(lbl);
        }
        host.Controls.Add(smartVwapPanel);
    }
    /// <summary>
    /// Each labelled period is aggregated from rawChartBars, converted to SmartVwapBar and
    /// calculated. Only the selected period's result is stored for drawing. Every label gets its
    /// text, colour, tooltip and the raw result in Tag. Nothing runs while the checkbox is off.
    /// </summary>
    private void RefreshSmartVwap()
    {
        if (smartVwapBox == null || !smartVwapBox.Checked) return;
        foreach (var item in smartTrendLabels)
        {
            var period = item.Key;
            var input = AggregateSmartBars(rawChartBars, period)
                .Select(b => new SmartVwapBar { Date = b.Date, High = b.High, Low = b.Low, Close = b.Close, Volume = b.Volume })
                .ToArray();
            var result = SmartVwapEngine.Calculate(input, period);
            if (period == SelectedSmartPeriod) smartVwapChart = result;
            SmartVwapReportText(result, input, period, out var text, out var color, out var details);
            var lbl = item.Value;
            lbl.Text = SmartPeriodName(period) + ": " + text;
            lbl.ForeColor = color;
            lbl.Tag = result;
            smartVwapTooltip.SetToolTip(lbl, details);
        }
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator whatever the system locale is.
    /// </summary>
    private static string SmartNumber(double value) => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Produces the label, colour and tooltip for one period. Empty input returns early with the
    /// unavailable colour. The distance line appears only when CurrentValue is a positive number.
    /// For example, a last close of 105 against a VWAP of 100 gives 100*(105-100)/100, shown as
    /// +5.00%.
    /// </summary>
    private void SmartVwapReportText(SmartVwapResult result, SmartVwapBar[] input, SmartVwapPeriod period,
        out string label, out Color color, out string details)
    {
        string periodName = SmartPeriodName(period);
        if (input.Length == 0)
        {
            label = "لا توجد شموع";
            color = SmartTrendColor(SmartVwapTrend.Unavailable);
            details = "لا توجد شموع للعرض.";
            return;
        }

        string window = result.CurrentPeriodSamples + " شمعة من آخر " + SmartVwapEngine.Window(period) + " شمعة";
        string valueText = "";
        if (!double.IsNaN(result.CurrentValue) && result.CurrentValue > 0)
        {
            double last = input[input.Length - 1].Close;
            double distance = 100 * (last - result.CurrentValue) / result.CurrentValue;
            valueText = "\nVWAP " + periodName + " = " + SmartNumber(result.CurrentValue) +
                " | آخر سعر = " + SmartNumber(last) + "\nالبعد عن VWAP: " +
                distance.ToString("+0.00;-0.00;0.00", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        if (result.CurrentTrend != SmartVwapTrend.Unavailable)
        {
            label = SmartTrendName(result.CurrentTrend) + " | " + SmartNumber(result.CurrentValue);
            // A fresh cross overrides the plain trend label; this needs Values aligned one-to-one
            // with input and a finite previous value. Example: previous close 99 against a
            // previous VWAP of 100, then last close 101 against 100, gives the upward label. When
            // the previous close equals its VWAP, both flags are true and the upward test is
            // checked first.
            if (input.Length > 1 && result.Values.Length == input.Length && !double.IsNaN(result.Values[input.Length - 2]))
            {
                int prev = input.Length - 2;
                bool prevBelow = input[prev].Close <= result.Values[prev];
                bool prevAbove = input[prev].Close >= result.Values[prev];
                if (prevBelow && input[input.Length - 1].Close > result.CurrentValue)
                    label = "اختراق جديد ↑ | " + SmartNumber(result.CurrentValue);
                else if (prevAbove && input[input.Length - 1].Close < result.CurrentValue)
                    label = "كسر جديد ↓ | " + SmartNumber(result.CurrentValue);
            }
            color = SmartTrendColor(result.CurrentTrend);
            details = "الاتجاه المتحرك لآخر " + SmartVwapEngine.Window(period) + " شمعة." +
                "\n" + window + valueText +
                "\nالتصنيف يعتمد على ميل VWAP وموقع الإغلاق منه، وليس على موقع السعر وحده.";
        }
        else
        {
            // With no trend, zero samples means no usable volume at all. Otherwise a value exists
            // but no slope reference does.
            if (result.CurrentPeriodSamples == 0)
            {
                label = "حجم غير متاح";
                details = "لا توجد جلسات حجم صالحة لهذا المتوسط المتحرك." + "\n" + window + valueText;
            }
            else
            {
                label = "اتجاه غير محسوم | " + SmartNumber(result.CurrentValue);
                details = "توجد قراءة حجم واحدة فقط أو لا يتوفر مرجع سابق للميل." + "\n" + window + valueText;
            }
            color = SmartTrendColor(SmartVwapTrend.Unavailable);
        }
    }
    /// <summary>
    /// Widens the y-axis range to the upper and lower bands of visible bars whose VWAP is finite;
    /// to is exclusive and is clipped to the array length.
    /// </summary>
    private void ExtendSmartVwapPriceRange(ref double min, ref double max, int from, int to)
    {
        if (smartVwapBox == null || !smartVwapBox.Checked || smartVwapChart == null) return;
        var values = smartVwapChart.Values;
        int limit = Math.Min(to, values.Length);
        int from0 = Math.Max(0, from);
        for (int i = from0; i < limit; i++)
        {
            if (!Finite(values[i])) continue;
            min = Math.Min(min, smartVwapChart.Lower[i]);
            max = Math.Max(max, smartVwapChart.Upper[i]);
        }
    }
    private void DrawSmartVwap(Graphics g)
    {
        if (smartVwapBox == null || !smartVwapBox.Checked || smartVwapChart == null) return;
        var values = smartVwapChart.Values;
        var trends = smartVwapChart.Trends;
        bool blueMode = smartVwapColorBox != null && smartVwapColorBox.SelectedIndex == 1;
        int mainFrom = Math.Max(start + 1, 1);
        for (int i = mainFrom; i < end && i < values.Length; i++)
        {
            if (!Finite(values[i]) || !Finite(values[i - 1])) continue;
            var c = blueMode ? Color.FromArgb(35, 133, 248) : SmartTrendColor(trends[i]);
            Stroke(g, Color.LimeGreen, X(i - 1), Y(smartVwapChart.Upper[i - 1]), X(i), Y(smartVwapChart.Upper[i]), 1.5f, false);
            Stroke(g, Color.Red, X(i - 1), Y(smartVwapChart.Lower[i - 1]), X(i), Y(smartVwapChart.Lower[i]), 1.5f, false);
            Stroke(g, c, X(i - 1), Y(values[i - 1]), X(i), Y(values[i]), 2.8f, false);
        }
        // A finite point gets a 7-pixel dot when neither neighbour inside the view has a line
        // segment to it. The previous value is ignored at i == start, so a lone value at the left
        // edge still shows.
        for (int i = Math.Max(start, 0); i < end && i < values.Length; i++)
        {
            if (!Finite(values[i]) || (i > start && i > 0 && Finite(values[i - 1])) || (i + 1 < end && i + 1 < values.Length && Finite(values[i + 1]))) continue;
            var c = blueMode ? Color.FromArgb(35, 133, 248) : SmartTrendColor(trends[i]);
            using var b = new SolidBrush(c);
            g.FillEllipse(b, X(i) - 3.5f, Y(values[i]) - 3.5f, 7, 7);
        }
    }
    /// <summary>
    /// The legend uses the value and trend of the last visible bar, end-1, falling back to NaN and
    /// Unavailable when end is out of range. It is skipped when x is within 145 pixels of the
    /// plot's right edge or when the measured text plus 8 pixels would not fit.
    /// </summary>
    private void DrawSmartVwapLegend(Graphics g, float x)
    {
        if (smartVwapBox == null || !smartVwapBox.Checked || smartVwapChart == null) return;
        if (x > pricePlot.Right - 145) return;
        var result = smartVwapChart;
        double value = end > 0 && end <= result.Values.Length ? result.Values[end - 1] : double.NaN;
        var trend = end > 0 && end <= result.Trends.Length ? result.Trends[end - 1] : SmartVwapTrend.Unavailable;
        string text = "SMART VWAP " + SmartPeriodName(SelectedSmartPeriod) + " " + (Finite(value) ? F(value) : "(حجم غير متاح)");
        var c = smartVwapColorBox != null && smartVwapColorBox.SelectedIndex == 1 ? Color.FromArgb(35, 133, 248) : SmartTrendColor(trend);
        if (x + g.MeasureString(text, chartBold).Width + 8 > pricePlot.Right) return;
        TextAt(g, text, c, x, 9, true);
    }
    /// <summary>
    /// Opens the picks through VwapMasterForm. CreateSmartVwapPicksPage, which follows, builds a
    /// standalone page whose state lives in captured locals.
    /// </summary>
    public static void OpenSmartVwapPicksV2()
        => VwapMasterForm.Open(true);    internal static Form CreateSmartVwapPicksPage()
    {
        var form = new Form { Text = "ترشيحات الفيواب", Width = 1450, Height = 720, RightToLeft = RightToLeft.Yes, RightToLeftLayout = true, BackColor = Color.FromArgb(25, 32, 42), ForeColor = Color.White, StartPosition = FormStartPosition.CenterScreen, WindowState = FormWindowState.Maximized, Font = new Font("Tahoma", 11, FontStyle.Bold), AutoScaleMode = AutoScaleMode.Dpi };
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, BackgroundColor = form.BackColor, AutoGenerateColumns = true, EnableHeadersVisualStyles = false, RowHeadersVisible = false };
        grid.RowTemplate.Height = 36; grid.ColumnHeadersHeight = 42; grid.DefaultCellStyle.BackColor = Color.FromArgb(32, 44, 58); grid.DefaultCellStyle.ForeColor = Color.White; grid.DefaultCellStyle.SelectionBackColor = Color.SteelBlue; grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(45, 60, 78); grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft };
        var refresh = new Button { Text = "تحديث", Width = 90, Height = 32, BackColor = Color.FromArgb(38, 76, 97), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        var filter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 310 }; filter.Items.AddRange(new object[] { "الترشيحات", "اختراق يومي مبكر", "توافق الفواصل الثلاثة", "جميع الأسهم وأسباب الاستبعاد" }); filter.SelectedIndex = 0;
        var search = new TextBox { Width = 230, PlaceholderText = "الرمز أو الشركة" };
        var status = new Label { Dock = DockStyle.Bottom, Height = 76, Text = "جاهز", Padding = new Padding(8) };
        var automatic = new CheckBox { Text = "تحديث كل 5 ثوانٍ", Checked = true, AutoSize = true };
        top.Controls.AddRange(new Control[] { refresh, filter, search, automatic });
        form.Controls.Add(grid); form.Controls.Add(top); form.Controls.Add(status);
        // These locals are shared by the closures below. pageCancel is cancelled when the form
        // closes. archiveLoading stops overlapping reloads. historyCache is reused across reloads.
        // archiveRetryAfter holds the backoff deadline.
        DataTable? currentData = null;
        var pageCancel = new System.Threading.CancellationTokenSource();
        bool archiveLoading = false;
        var historyCache = new SmartHistoryCacheV2();
        DateTime archiveRetryAfter = DateTime.MinValue;
        // Builds a DataView RowFilter. Quotes in the search text are doubled, and the characters
        // [, % and * are bracketed so LIKE treats them literally. Filter 0 hides rows whose
        // category is the non-candidate value, filter 3 shows all rows, and any other filter
        // matches the category to the item text. An empty search becomes LIKE '%%'.
        Action show = () => TryInvoke(form, () =>
        {
            if (currentData == null) return;
            string text = search.Text.Trim().Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]");
            string kind = filter.SelectedIndex == 0 ? "[التصنيف] <> 'غير مرشح'" : filter.SelectedIndex == 3 ? "1=1" : "[التصنيف] = '" + filter.SelectedItem + "'";
            currentData.DefaultView.RowFilter = kind + " AND ([الرمز] LIKE '%" + text + "%' OR [الشركة] LIKE '%" + text + "%')";
            grid.DataSource = currentData.DefaultView;
            if (grid.Columns["الرمز"] != null) grid.Columns["الرمز"]!.Frozen = true;
        });
        // The loading flag is set before the backoff check and cleared on that early return. Calls
        // that arrive during a reload, from the timer, buttons or filter, are simply dropped.
        Func<System.Threading.Tasks.Task> reload = async () =>
        {
            if (archiveLoading) return;
            archiveLoading = true;
            if (DateTime.UtcNow < archiveRetryAfter)
            {
                archiveLoading = false;
                status.Text = "الأرشيف لا يزال قيد الاستخدام...";
                return;
            }
            void progress(int done, int total) => TryInvoke(form, () => status.Text =
                "الأرشيف التاريخي " + done.ToString(System.Globalization.CultureInfo.InvariantCulture) + " / " + total.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The finally block resets archiveLoading on every exit, including the returns inside
            // this try.
            try
            {
                var token = pageCancel.Token;
                // The progress callback marshals each count update onto the form's thread through
                // TryInvoke.
                var result = await SmartOfflineArchive.LoadAsyncWithPatchEstimate(SmartVwapWorker.Symbols, progress, token, historyCache);
                // A cancelled token means the page was closed, so the result is discarded.
                if (token.IsCancellationRequested) return;
                currentData = result.Data;
                // An empty table sets a 5-minute backoff so the timer does not retry the whole
                // archive every 5 seconds.
                if (currentData.Rows.Count == 0)
                {
                    archiveLoading = false;
                    archiveRetryAfter = DateTime.UtcNow.AddMinutes(5);
                    status.Text = (result.LastError.Length == 0 ? "" : "آخر خطأ: " + ShortArchiveText(result.LastError) + "\n") + "تم تفادي تكرار الأرشيف لمدة 5 دقائق بعد نتيجة صفرية.";
                    return;
                }
                show(); TryInvoke(form, () => { status.Text = "الأرشيف التاريخي موجود لـ " + currentData!.Rows.Count + " سهماً (" + result.CachedSymbols + " من الـ cache، " + result.DownloadedSymbols + " محملة الآن، " + result.EmptySymbols + " بدون بيانات، " + result.MissingSymbols + " ناقصة، " + result.InvalidDailySets + " مجموعات غير صالحة) خلال " + result.Minutes.ToString("0.00") + " دقيقة | حالة البيانات الجديد: " + (result.UpdatedSymbols > 0 ? (result.UpdatedSymbols + " سهماً محدثاً جزئياً") : "لا توجد تحديثات جزئية") + (result.LastError.Length == 0 ? "" : " | آخر خطأ: " + ShortArchiveText(result.LastError)) + " | النواقص " + result.MissingSymbols + " | المجموع " + (result.Snapshot?.Status ?? "FRESH"); });
            }
            catch (OperationCanceledException) { /* إلغاء مقصود عند مغادرة الصفحة */ }
            catch (WebException ex) when (ex.Response is HttpWebResponse response && response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // A 429 response sets a 15-minute backoff. The message is shown only when no data
                // is on screen, so a table that is already loaded stays visible.
                archiveRetryAfter = DateTime.UtcNow.AddMinutes(15);
                if (currentData == null || currentData.Rows.Count == 0) TryInvoke(form, () => status.Text = "الأرشيف مؤقتاً: أعاد Yahoo تحديد عدد الطلبات. تم إيقاف الإعادة التلقائية 15 دقيقة.");
            }
            catch (Exception ex) { if (currentData == null || currentData.Rows.Count == 0) TryInvoke(form, () => status.Text = ex.Message); }
            finally { archiveLoading = false; }
        };
        // The refresh button respects the current backoff, while the archive button clears it
        // before reloading.
        refresh.Click += (_, _) => _ = reload();
        var refreshArchive = new Button { Text = "إعادة تحميل الأرشيف", Width = 190, Height = 34, BackColor = refresh.BackColor, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        top.Controls.Add(refreshArchive);
        refreshArchive.Click += (_, _) => { archiveRetryAfter = DateTime.MinValue; _ = reload(); };
        filter.SelectedIndexChanged += (_, _) => _ = reload();
        search.TextChanged += (_, _) => show();
        // Every 5000 ms tick reloads only while the automatic box is ticked. The timer starts
        // after the form is first shown and is stopped, disposed and cancelled when the form
        // closes.
        var timer = new System.Windows.Forms.Timer { Interval = 5000 };
        timer.Tick += (_, _) => { if (automatic.Checked) _ = reload(); };
        form.Shown += (_, _) => { _ = reload(); timer.Start(); };    form.FormClosed += (_, _) => { timer.Stop(); timer.Dispose(); pageCancel.Cancel(); };
        // A header double-click (row index -1) or a blank symbol is ignored. Otherwise the page
        // closes before the symbol's chart opens.
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex < 0) return; string symbol = grid.Rows[e.RowIndex].Cells["الرمز"]?.Value?.ToString() ?? ""; if (symbol.Length == 0) return; form.Close(); TradeDashboardView.OpenSymbolChart(symbol); };
        return form;
    }
}
