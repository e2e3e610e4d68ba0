/*
 * Shows one symbol's daily Weinstein stage analysis as a candlestick chart, with a two-line-plus
 * status label and a button strip above it, in Arabic or English. The constructor builds the
 * controls, then a local Refresh function rebuilds the label from the current analysis, the
 * language flag and an optional chosen buy date. That date comes from the constructor argument or,
 * failing that, from a DateTime placed in Tag before the form is shown. When an update delegate is
 * supplied, a one-second timer polls it and swaps a new analysis object into both the captured
 * variable and the canvas. PatternCanvas keeps its own visible window over the bars and handles
 * zoom, drag-pan, hover tooltips and all drawing.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace MarketExplorerWinForms;

public sealed class WeinsteinPatternForm : Form
{
    /// <summary>
    /// The analysis parameter is captured by the lambdas below and reassigned by the polling timer,
    /// so Refresh and the Shown handler always read the newest analysis.
    /// </summary>
    public WeinsteinPatternForm(string symbol, string name, WeinsteinStageAnalyzer.Analysis analysis, Func<WeinsteinStageAnalyzer.Analysis>? getUpdatedAnalysis = null, DateTime? selectedBuyDate = null)
    {
        Text = $"{name} ({symbol}) | وينشتاين — يومي"; Size = new(1250, 780); MinimumSize = new(850, 550); StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(17, 22, 31); ForeColor = Color.Gainsboro; Font = new("Tahoma", 9); RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
        var chart = new PatternCanvas(analysis) { Dock = DockStyle.Fill, RightToLeft = RightToLeft.No }; Controls.Add(chart);
        // Finds the pattern whose buy bar falls on the chosen date, only to scroll the chart
        // there; Refresh repeats this lookup itself because the analysis may later be replaced.
        var selected = selectedBuyDate.HasValue ? analysis.Patterns.FirstOrDefault(p => p.BuyIndex is { } i && analysis.Bars[i].Date == selectedBuyDate.Value) : null;
        if (selected?.BuyIndex is { } buyIndex) chart.FocusOn(buyIndex);
        var dashboard = new Label { Dock = DockStyle.Top, Height = 100, TextAlign = ContentAlignment.MiddleRight, Padding = new(10) }; Controls.Add(dashboard);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new(5) };
        var lang = new Button { Text = "English / العربية", Width = 135 }; var zoomIn = new Button { Text = "+", Width = 40 }; var zoomOut = new Button { Text = "−", Width = 40 }; var hint = new Label { AutoSize = true, Padding = new(5) };
        bottom.Controls.AddRange(new Control[] { lang, zoomIn, zoomOut, hint }); Controls.Add(bottom);
        // Shared language flag for the button handler, Refresh and the canvas; the form starts in
        // Arabic.
        bool english = false;
        // Refresh here resolves to the local function defined below, which hides the form's own
        // Refresh method inside this constructor.
        lang.Click += (_, _) => { english = !english; chart.English = english; chart.Invalidate(); Refresh(); };
        zoomIn.Click += (_, _) => chart.Zoom(1); zoomOut.Click += (_, _) => chart.Zoom(-1);
        void Refresh()
        {
            // With a chosen date, the pattern is matched again by the date of its buy bar;
            // otherwise the dashboard follows the analysis' latest pattern.
            var selectedPattern = selectedBuyDate.HasValue ? analysis.Patterns.FirstOrDefault(p => p.BuyIndex is { } i && analysis.Bars[i].Date == selectedBuyDate.Value) : analysis.LatestPattern;
            // After an update the chosen buy may no longer exist; the label then shows only this
            // notice and the remaining lines are skipped.
            if (selectedBuyDate.HasValue && selectedPattern is null) { dashboard.Text = english ? "Selected historical buy is unavailable in the refreshed source data." : "إشارة الشراء المختارة غير متاحة في قراءة المصدر المحدثة."; return; }
            // The frame that supplies date, average and score is the chosen buy bar's frame, or
            // the last confirmed frame when no date was chosen.
            var item = selectedBuyDate.HasValue && selectedPattern?.BuyIndex is { } selectedIndex ? analysis.Frames[selectedIndex] : analysis.LastConfirmed;
            // A chosen buy reports its pattern's state; otherwise the frame's state is used, and
            // WarmingUp when there is no confirmed frame at all.
            var stage = selectedBuyDate.HasValue && selectedPattern is not null ? selectedPattern.State : item?.State ?? WeinsteinStageAnalyzer.Stage.WarmingUp;
            var date = item?.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "—";
            // Slope compares the average with the frame SlopeBars earlier; for example with
            // SlopeBars 5 at index 12 it reads Frames[7], and it is null when the index is below
            // SlopeBars.
            decimal? old = item is not null && item.Index >= analysis.Settings.SlopeBars ? analysis.Frames[item.Index - analysis.Settings.SlopeBars].Average : null;
            // Up, down or flat arrow; a dash when either average is missing.
            string slope = old is null || item?.Average is null ? "—" : item.Average > old ? "↑" : item.Average < old ? "↓" : "→";
            dashboard.RightToLeft = english ? RightToLeft.No : RightToLeft.Yes; dashboard.TextAlign = english ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight; hint.Text = english ? "Mouse wheel: zoom | Drag: pan" : "عجلة الماوس للتكبير • اسحب الشارت للتحريك";
            Text = english ? $"{name} ({symbol}) | Weinstein — Daily" : $"{name} ({symbol}) | وينشتاين — يومي";
            // Line one gives stage, date and average with slope; line two the pattern levels and
            // buy score out of 3; line three notes whether the last candle is provisional (Preview
            // set) and whether the volume filter is off.
            dashboard.Text = english
                ? $"{WeinsteinStageAnalyzer.StageName(stage, true)} | {(selectedBuyDate.HasValue ? "Selected buy" : "Closed through")} {date} | {analysis.Settings.Average}({analysis.Settings.AveragePeriod}) {F(item?.Average)} {slope}\nResistance {F(selectedPattern?.Resistance)} | Breakout {F(selectedPattern?.BreakoutLevel)} | Cancellation {F(selectedPattern?.Invalidation)} | Buy checks {item?.Score ?? 0}/3\n{(analysis.Preview is null ? "All displayed candles are closed." : "Last candle is provisional: no new confirmed buy or alert.")}{(analysis.Settings.RequireVolume ? "" : " | Volume filter OFF")}"
                : $"{WeinsteinStageAnalyzer.StageName(stage, false)} | {(selectedBuyDate.HasValue ? "إشارة شراء مختارة" : "مؤكد حتى")} {date} | {analysis.Settings.Average}({analysis.Settings.AveragePeriod}) {F(item?.Average)} {slope}\nالمقاومة {F(selectedPattern?.Resistance)} | الاختراق {F(selectedPattern?.BreakoutLevel)} | الإلغاء {F(selectedPattern?.Invalidation)} | شروط الشراء {item?.Score ?? 0}/3\n{(analysis.Preview is null ? "كل الشموع المعروضة مغلقة." : "الشمعة الأخيرة مبدئية: لا تصدر منها إشارة شراء أو تنبيه مؤكد.")}{(analysis.Settings.RequireVolume ? "" : " | فلتر الحجم معطل")}";
            // For a chosen buy, the outcome of its stop and two targets is checked on bars from
            // the buy bar up to the last confirmed date and appended to the label; the
            // null-forgiving reads assume a pattern with a BuyIndex also carries these levels.
            if (selectedBuyDate.HasValue && selectedPattern?.BuyIndex is { } buyIndex && analysis.LastConfirmed is not null)
            {
                var review = WeinsteinStageAnalyzer.ReviewTargets(analysis.Bars, buyIndex, selectedPattern.BuyStop!.Value, selectedPattern.Target1R!.Value, selectedPattern.Target2R!.Value, analysis.LastConfirmed.Date);
                // English text is mapped from the review state, with any unlisted state shown as
                // still open; Arabic uses the review's own Description.
                var status = english ? review.State switch
                {
                    WeinsteinStageAnalyzer.ReviewState.Target2 => "Target 2 before stop",
                    WeinsteinStageAnalyzer.ReviewState.Target1 => "Target 1; target 2 pending",
                    WeinsteinStageAnalyzer.ReviewState.Stopped => "Stop before targets",
                    WeinsteinStageAnalyzer.ReviewState.StoppedAfterTarget1 => "Target 1 then stop",
                    WeinsteinStageAnalyzer.ReviewState.Ambiguous => "Same-bar target / stop ordering unknown",
                    WeinsteinStageAnalyzer.ReviewState.NoFollowUp => "No closed follow-up candle",
                    _ => "Still open"
                } : review.Description;
                dashboard.Text += $" | {status}";
            }
        }
        // Two decimals with invariant culture so prices look the same in both languages; missing
        // values become a dash.
        static string F(decimal? value) => value?.ToString("0.00", CultureInfo.InvariantCulture) ?? "—";
        Refresh();
        // A caller can set Tag to a DateTime after construction; it is used only when no date was
        // passed in, then becomes the chosen date for all later refreshes.
        Shown += (_, _) =>
        {
            if (selectedBuyDate is null && Tag is DateTime date)
            {
                selectedBuyDate = date; var selectedPattern = analysis.Patterns.FirstOrDefault(p => p.BuyIndex is { } i && analysis.Bars[i].Date == date); if (selectedPattern?.BuyIndex is { } i) chart.FocusOn(i); Refresh();
            }
        };
        if (getUpdatedAnalysis is not null)
        {
            var liveTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            liveTimer.Tick += (_, _) =>
            {
                var latest = getUpdatedAnalysis();
                // Null results and the same object returned again are ignored, so the chart and
                // label are rebuilt only when a different analysis instance arrives.
                if (latest is not null && !ReferenceEquals(latest, analysis)) { analysis = latest; chart.UpdateAnalysis(latest); Refresh(); }
            };
            // The timer lives only as long as the form and is stopped and disposed with it.
            Disposed += (_, _) => { liveTimer.Stop(); liveTimer.Dispose(); };
            liveTimer.Start();
        }
    }

    /// <summary>
    /// The window is described by visible (bar count shown) and end (index of the rightmost bar),
    /// so first = end - visible + 1. hover and selectedIndex are bar indexes, dragX and dragEnd
    /// hold the drag start, and plot is the price area computed in OnPaint and reused for mouse
    /// mapping.
    /// </summary>
    private sealed class PatternCanvas : Control
    {
        private WeinsteinStageAnalyzer.Analysis data; private int visible, end, dragX, dragEnd; private int hover = -1; private bool dragging; public bool English { get; set; }
        private readonly ToolTip tip = new(); private int? selectedIndex; private RectangleF plot;
        public PatternCanvas(WeinsteinStageAnalyzer.Analysis analysis)
        {
            // Starts at the newest bar with up to 90 bars shown; with no bars, visible is 0 and
            // end is -1.
            data = analysis; visible = Math.Min(90, data.Bars.Count); end = data.Bars.Count - 1;
            DoubleBuffered = true; SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true); BackColor = Color.FromArgb(17, 22, 31); ForeColor = Color.Gainsboro; Cursor = Cursors.Cross;
        }
        protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }
        public void FocusOn(int index)
        {
            // Puts the bar about a third of the window left of the right edge; for example visible
            // 90 and index 200 gives end 230, while the clamp keeps the window inside the data.
            selectedIndex = index; end = Math.Clamp(index + visible / 3, visible - 1, data.Bars.Count - 1); Invalidate();
        }
        public void UpdateAnalysis(WeinsteinStageAnalyzer.Analysis next)
        {
            // A view sitting on the newest bar keeps following new bars after the update.
            bool follow = end == data.Bars.Count - 1;
            // Dates of the right edge and selected bar are remembered because indexes can shift
            // when the bar list changes.
            DateTime? anchor = end >= 0 && end < data.Bars.Count ? data.Bars[end].Date : null;
            DateTime? signalDate = selectedIndex is not { } selected || selected < 0 || selected >= data.Bars.Count ? null : data.Bars[selected].Date;
            int oldCount = data.Bars.Count;
            // visible stays at least 1 but no more than the new bar count, so it is 0 only for an
            // empty series.
            data = next; visible = Math.Min(Math.Max(1, visible), data.Bars.Count);
            if (visible == 0) { end = -1; Invalidate(); return; }
            // Re-finds the old right-edge date; if it is gone, the old end index is reused and
            // clamped.
            int previousAnchor = anchor is null ? -1 : data.Bars.ToList().FindIndex(b => b.Date == anchor.Value);
            // The selection follows its date and is cleared when that date is no longer present.
            if (signalDate is not null) selectedIndex = data.Bars.ToList().FindIndex(b => b.Date == signalDate.Value) is >= 0 and var i ? i : null;
            end = follow ? data.Bars.Count - 1 : Math.Clamp(previousAnchor >= 0 ? previousAnchor : end, visible - 1, data.Bars.Count - 1);
            // Hover is reset because its index may now point at a different bar.
            hover = -1; Invalidate();
        }
        public void Zoom(int direction)
        {
            // Zooming in keeps 80% of the bars and zooming out 125%, bounded by min(20, count) and
            // min(500, count); 90 becomes 72 or 112. end is re-clamped so first never drops below
            // zero.
            if (data.Bars.Count == 0) return; int min = Math.Min(20, data.Bars.Count); visible = Math.Clamp((int)(visible * (direction > 0 ? .8 : 1.25)), min, Math.Min(500, data.Bars.Count)); end = Math.Clamp(end, visible - 1, data.Bars.Count - 1); Invalidate();
        }
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Zoom(e.Delta > 0 ? 1 : -1); }
        /// <summary>
        /// Records the pointer and window position at press time; capture keeps move events coming
        /// while dragging outside the control.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); if (e.Button == MouseButtons.Left) { dragging = true; dragX = e.X; dragEnd = end; Capture = true; } }
        protected override void OnMouseUp(MouseEventArgs e) { dragging = false; Capture = false; base.OnMouseUp(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // plot stays empty until the first full paint, so mouse moves before that are ignored;
            // step is the pixel width of one bar slot.
            base.OnMouseMove(e); if (data.Bars.Count == 0 || plot.Width <= 0) return; float step = plot.Width / Math.Max(1, visible);
            // Dragging right shows earlier bars; with a 10 px step, a 35 px drag right lowers end
            // by 3 from where the drag began.
            if (dragging) { end = Math.Clamp(dragEnd - (int)((e.X - dragX) / step), visible - 1, data.Bars.Count - 1); Invalidate(); return; }
            // Converts the pointer position into a bar index inside the window; an unchanged index
            // returns early so the tooltip is not reset on every pixel.
            int first = end - visible + 1; int index = Math.Clamp(first + (int)((e.X - plot.Left) / step), first, end); if (index == hover) return; hover = index;
            // The Arabic tooltip also appends the frame's Reason text; the English one does not.
            var bar = data.Bars[index]; var frame = data.Frames[index]; string message = $"{bar.Date:yyyy-MM-dd} | O {bar.Open:0.00} H {bar.High:0.00} L {bar.Low:0.00} C {bar.Close:0.00} | V {bar.Volume:N0}\n" + WeinsteinStageAnalyzer.StageName(frame.State, English) + (frame.Confirmed ? (English ? " | Closed" : " | مغلقة") : (English ? " | Provisional" : " | مبدئية")); if (!English) message += "\n" + frame.Reason;
            // Notes when the base under the cursor was detected, using the last pattern whose base
            // spans this bar.
            var baseAtCursor = data.Patterns.LastOrDefault(p => p.BaseStartIndex <= index && p.BaseEndIndex >= index);
            if (baseAtCursor?.BaseDetectedIndex is { } detected) message += English ? $"\nBase identified on {data.Bars[detected].Date:yyyy-MM-dd}; not known on the earlier base bars." : $"\nتم تحديد التأسيس في {data.Bars[detected].Date:yyyy-MM-dd}؛ لم يكن معلومًا على شموعه السابقة.";
            tip.SetToolTip(this, message); Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Nothing is drawn for an empty series or a control smaller than 200 by 180 pixels.
            base.OnPaint(e); var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; if (data.Bars.Count == 0 || Width < 200 || Height < 180) return;
            // The plot leaves 60 px on the left, 28 on top, 95 on the right for price labels and
            // 122 below for volume bars and date labels.
            plot = new(60, 28, Width - 155, Height - 150); int first = end - visible + 1; float step = plot.Width / Math.Max(1, visible);
            // The price range starts from the lows and highs of the visible bars, then is widened
            // by averages and pattern levels below.
            decimal low = data.Bars.Skip(first).Take(visible).Min(b => b.Low), high = data.Bars.Skip(first).Take(visible).Max(b => b.High);

            // Include every moving-average value in the visible range.
            foreach (var frame in data.Frames.Skip(first).Take(visible))
                    if (frame.Average is { } value) { low = Math.Min(low, value); high = Math.Max(high, value); }
            // Widens the range for base boxes, resistance and breakout levels, and cancellation
            // levels that overlap the window, so those drawings stay on screen.
            foreach (var pattern in data.Patterns.Where(p => p.BaseStartIndex <= end && p.EndIndex >= first)) { if (pattern.BaseLow is not null && pattern.BaseEndIndex >= first) { low = Math.Min(low, pattern.BaseLow.Value); high = Math.Max(high, pattern.BaseHigh!.Value); } if (pattern.Resistance is not null) { low = Math.Min(low, pattern.Resistance.Value); high = Math.Max(high, pattern.BreakoutLevel!.Value); } foreach (var level in pattern.CancellationLevels.Where(s => s.StartIndex <= end && s.EndIndex >= first)) low = Math.Min(low, level.Price); }
            // Adds 8% headroom on each side, at least 0.01 so a flat range never divides by zero;
            // 100 to 110 becomes 99.2 to 110.8.
            decimal pad = Math.Max((high - low) * .08m, .01m); low -= pad; high += pad;
            using var grid = new Pen(Color.FromArgb(38, 46, 58));
            // Six evenly spaced grid lines, each labelled with its price from highest at the top
            // to lowest at the bottom.
            for (int i = 0; i <= 5; i++) { float lineY = plot.Top + i * plot.Height / 5; g.DrawLine(grid, plot.Left, lineY, plot.Right, lineY); TextRenderer.DrawText(g, (high - i * (high - low) / 5).ToString("0.00", CultureInfo.InvariantCulture), Font, new Point((int)plot.Right + 8, (int)lineY - 7), ForeColor); }

            // x gives the centre of a bar's slot and y maps price linearly, with higher prices
            // nearer the top.
            Func<int, float> x = index => plot.Left + (index - first + .5f) * step;
            Func<decimal, float> y = price => plot.Bottom - (float)((price - low) / (high - low)) * plot.Height;
            foreach (var pattern in data.Patterns)
            {
                // The base box is clipped to the visible window and spans full slots at both ends.
                if (pattern.BaseStartIndex is { } bi && pattern.BaseEndIndex is { } be && bi <= end && be >= first)
                {
                    float left = x(Math.Max(first, bi)) - step / 2f; float top = y(pattern.BaseHigh!.Value), right = x(Math.Min(end, be)) + step / 2f, bottom = y(pattern.BaseLow!.Value);
                    var r = RectangleF.FromLTRB(left, top, right, bottom); using var fill = new SolidBrush(Color.FromArgb(26, 231, 178, 62)); using var area = new Pen(Color.FromArgb(160, 231, 178, 62)) { DashStyle = DashStyle.Dash }; g.FillRectangle(fill, r); g.DrawRectangle(area, r.X, r.Y, r.Width, r.Height);
                }
                // Resistance and breakout lines begin at the bar where the base was detected, not
                // at the base start, matching the tooltip's note.
                if (pattern.BaseDetectedIndex is { } detected)
                {
                    Line(pattern.Resistance!.Value, detected, pattern.EndIndex, Color.CornflowerBlue, DashStyle.Solid); Line(pattern.BreakoutLevel!.Value, detected, pattern.EndIndex, Color.Goldenrod, DashStyle.Dot);
                }
                void Line(decimal price, int from, int to, Color color, DashStyle style)
                {
                    // Segments outside the window, reversed, or priced outside the padded range
                    // are skipped rather than clipped.
                    if (to < first || from > end || from > to || price < low || price > high) return; using var pen = new Pen(color, 1.2f) { DashStyle = style }; g.DrawLine(pen, x(Math.Max(first, from)) - step / 2f, y(price), x(Math.Min(end, to)) + step / 2f, y(price));
                }
                foreach (var level in pattern.CancellationLevels) Line(level.Price, level.StartIndex, level.EndIndex, Color.IndianRed, DashStyle.Dash);
                // Both target levels run from the buy bar to the pattern's end as faint dotted
                // lines.
                if (pattern.BuyIndex is { } buyIndex) { Line(pattern.Target1R!.Value, buyIndex, pattern.EndIndex, Color.FromArgb(110, 100, 210, 150), DashStyle.Dot); Line(pattern.Target2R!.Value, buyIndex, pattern.EndIndex, Color.FromArgb(110, 100, 210, 150), DashStyle.Dot); }
            }

            // At least 1 so an all-zero volume window does not divide by zero.
            decimal maxVolume = Math.Max(1, data.Bars.Skip(first).Take(visible).Max(b => b.Volume));
            for (int i = first; i <= end; i++)
            {
                // Unconfirmed candles are drawn gold whatever their direction; closed candles are
                // green when the close is at or above the open, red otherwise.
                var bar = data.Bars[i]; var frame = data.Frames[i]; Color color = !frame.Confirmed ? Color.Goldenrod : bar.Close >= bar.Open ? Color.FromArgb(52, 195, 150) : Color.FromArgb(225, 90, 102);
                // Body width is 65% of a slot, kept between 1 and 10 px; its height is at least
                // 1.5 px so equal open and close still shows.
                using var pen = new Pen(color); using var brush = new SolidBrush(color); g.DrawLine(pen, x(i), y(bar.High), x(i), y(bar.Low)); float w = Math.Clamp(step * .65f, 1, 10); g.FillRectangle(brush, x(i) - w / 2, Math.Min(y(bar.Open), y(bar.Close)), w, Math.Max(1.5f, Math.Abs(y(bar.Open) - y(bar.Close))));
                // Volume bars rise from 85 px below the plot, scaled to at most 65 px for the
                // window's largest volume.
                float volume = (float)(bar.Volume / maxVolume) * 65f; g.FillRectangle(brush, x(i) - w / 2, plot.Bottom + 85 - volume, w, volume);
                // Each average segment joins the previous bar and is coloured by whether the
                // average rose or fell.
                if (i > first && frame.Average is { } average && data.Frames[i - 1].Average is { } previous) { using var moving = new Pen(average >= previous ? Color.MediumTurquoise : Color.Salmon, 1.6f); g.DrawLine(moving, x(i - 1), y(data.Frames[i - 1].Average!.Value), x(i), y(average)); }
                // A date label is written on about every seventh part of the window.
                if ((i - first) % Math.Max(1, visible / 7) == 0) TextRenderer.DrawText(g, bar.Date.ToString("MM-dd", CultureInfo.InvariantCulture), Font, new Point((int)x(i) - 18, (int)plot.Bottom + 91), ForeColor);
            }

            // Counts events already placed per bar so each further label on the same bar sits 16
            // px lower.
            var order = new Dictionary<int, int>();
            foreach (var evt in data.Events.Where(e => e.Index >= first && e.Index <= end))
            {
                int previousCount = order.TryGetValue(evt.Index, out var n) ? n : 0; order[evt.Index] = previousCount + 1;
                Color c = evt.Kind == WeinsteinStageAnalyzer.EventKind.Buy ? Color.LimeGreen : evt.Kind == WeinsteinStageAnalyzer.EventKind.Failed ? Color.Tomato : evt.Kind == WeinsteinStageAnalyzer.EventKind.Breakout ? Color.Goldenrod : Color.LightSkyBlue;
                string text = evt.Kind switch { WeinsteinStageAnalyzer.EventKind.TrendShift => English ? "Turn" : "تحول", WeinsteinStageAnalyzer.EventKind.BaseFound => English ? "Base" : "تأسيس", WeinsteinStageAnalyzer.EventKind.Breakout => English ? "Break" : "اختراق", WeinsteinStageAnalyzer.EventKind.Retest => English ? "Retest" : "اختبار", WeinsteinStageAnalyzer.EventKind.Buy => English ? "BUY 3/3" : "شراء 3/3", WeinsteinStageAnalyzer.EventKind.Failed => "×", _ => English ? "Expired" : "انتهاء" };
                // A dot marks the event price and its label is centred under the bar's low.
                float offset = previousCount; float px = x(evt.Index), py = y(data.Bars[evt.Index].Low) + 6 + offset * 16; using var marker = new SolidBrush(c); g.FillEllipse(marker, px - 3, y(evt.Price) - 3, 6, 6); TextRenderer.DrawText(g, text, Font, new Rectangle((int)px - 40, (int)py, 80, 19), c, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            }
            // The hover and selected bars are marked by vertical lines only when they fall inside
            // the window.
            if (hover >= first && hover <= end) { using var hoverPen = new Pen(Color.FromArgb(90, 200, 210, 220)) { DashStyle = DashStyle.Dot }; g.DrawLine(hoverPen, x(hover), plot.Top, x(hover), plot.Bottom); }
            if (selectedIndex is { } selected && selected >= first && selected <= end) { using var selectedPen = new Pen(Color.FromArgb(110, 90, 240, 130)) { DashStyle = DashStyle.Dash }; g.DrawLine(selectedPen, x(selected), plot.Top, x(selected), plot.Bottom); }
            TextRenderer.DrawText(g, English ? "Daily candles | Blue: resistance | Gold: breakout | Red: cancellation" : "شموع يومية | أزرق: المقاومة | ذهبي: الاختراق | أحمر: الإلغاء", Font, new Point(60, 5), ForeColor);
        }
    }
}
