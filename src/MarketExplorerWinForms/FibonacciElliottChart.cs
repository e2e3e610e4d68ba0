/*
 * Draws a candlestick chart of a FibReading's bars, with switchable overlays for retracement
 * levels, extension targets, a POC line, an invalidation line and numbered Elliott wave points.
 * The visible range is kept as start and count. SetReading, the full-wave button, the scrollbar
 * and wheel zoom all change that range through SetWindow, which clamps it, syncs the scrollbar and
 * repaints. Mouse movement maps the cursor's x to a bar index for the info line and a vertical
 * marker. Draw rebuilds the price scale from the visible bars on every paint, so all overlays
 * share one X and Y mapping.
 */
using System.Drawing.Drawing2D;
namespace MarketExplorerWinForms;
internal sealed class FibonacciElliottChart : Form
{
    private FibReading reading;
    private readonly Canvas plot = new() { Dock = DockStyle.Fill };
    private readonly HScrollBar scroll = new() { Dock = DockStyle.Bottom, LargeChange = 1, SmallChange = 1 };
    private readonly Label info = new() { Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleLeft },
        stockTitle = new() { Dock = DockStyle.Top, Height = 42, TextAlign = ContentAlignment.MiddleCenter }, analysis = new() { Dock = DockStyle.Bottom, Height = 66, TextAlign = ContentAlignment.MiddleLeft, RightToLeft = RightToLeft.Yes }, liquidity = new() { Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleLeft }, title = new()
        {
            Dock = DockStyle.Top,
            Height = 65,
            TextAlign = ContentAlignment.MiddleLeft,
            RightToLeft = RightToLeft.Yes
        };
    private readonly CheckBox waves = new() { Text = "ترقيم إليوت", Checked = true, AutoSize = true }, fib = new() { Text = "فيبوناتشي", Checked = true, AutoSize = true }, poc = new() { Text = "POC", Checked = true, AutoSize = true }, targets = new() { Text = "الأهداف", Checked = true, AutoSize = true }, far = new() { Text = "الأهداف البعيدة", AutoSize = true };
    /// <summary>
    /// start is the first visible bar index and count the number of visible bars; wheelDelta holds
    /// partial wheel notches; hover is the hovered bar index, or -1 for none.
    /// </summary>
    private int start, count, wheelDelta, hover = -1;
    private string stockName = "";
    /// <summary>
    /// The margins leave 135 px on the right for side labels and 35 px below for dates. When the
    /// canvas is too small this is Empty, so Draw returns early and no point passes the hover or
    /// zoom checks.
    /// </summary>
    private Rectangle PlotBounds => plot.Width < 280 || plot.Height < 150 ? Rectangle.Empty : Rectangle.FromLTRB(15, 30, plot.Width - 135, plot.Height - 35);
    public FibonacciElliottChart(FibReading r, string name)
    {
        reading = r;
        Width = 1350; Height = 820; Font = new Font("Tahoma", 9, FontStyle.Bold);
        BackColor = Color.FromArgb(21, 28, 39); ForeColor = Color.WhiteSmoke; plot.BackColor = BackColor;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        // A checkbox change only repaints, because Draw reads each box when it decides which
        // overlays to add.
        foreach (var c in new[] { waves, fib, poc, targets, far }) { panel.Controls.Add(c); c.CheckedChanged += (_, _) => plot.Invalidate(); }
        var full = new Button { Text = "عرض الموجة كاملة", AutoSize = true };
        panel.Controls.Add(full);
        // Starts 5 bars before the first wave point, or 100 bars from the end when there are no
        // waves, and runs to the last bar. With 300 bars and the first wave at 120 this gives
        // start 115 and count 185.
        full.Click += (_, _) => { int w = reading.Waves.Count > 0 ? Math.Max(0, reading.Waves[0].Index - 5) : Math.Max(0, reading.Bars.Count - 100); SetWindow(w, reading.Bars.Count - w); };
        stockTitle.Font = new Font("Tahoma", 22, FontStyle.Bold);
        stockTitle.ForeColor = Color.DeepSkyBlue;
        // plot is added first, so its Fill takes whatever space remains after the later docked
        // bars.
        Controls.Add(plot); Controls.Add(scroll); Controls.Add(analysis); Controls.Add(info); Controls.Add(panel); Controls.Add(liquidity); Controls.Add(title); Controls.Add(stockTitle);
        scroll.ValueChanged += (_, _) => { start = scroll.Value; hover = -1; info.Text = ""; plot.Invalidate(); };
        plot.Paint += (_, e) => Draw(e.Graphics);
        // The canvas must have focus to receive MouseWheel events.
        plot.MouseEnter += (_, _) => plot.Focus();
        plot.MouseWheel += ZoomChart;
        plot.MouseMove += (_, e) => UpdateHover(e.Location);
        plot.MouseLeave += (_, _) => { wheelDelta = 0; hover = -1; info.Text = ""; plot.Invalidate(); };
        SetReading(r, name);
    }
    internal void SetReading(FibReading r, string name)
    {
        // Reloading the same stock after a window exists keeps the user's zoom and scroll.
        bool same = stockName == name && count > 0; reading = r; stockName = name;
        Text = "رادار الموجات والمنطقة الذهبية V2.1 | " + name;
        string price = r.Bars.Count == 0 ? "—" : $"الافتتاح {r.Bars[^1].Open:N2} | الأعلى {r.Bars[^1].High:N2} | الأدنى {r.Bars[^1].Low:N2} | آخر سعر {r.Bars[^1].Close:N2}";
        stockTitle.Text = name;
        title.ForeColor = Color.LightSkyBlue;
        title.Text = $"{price}\n{r.Phase} | تأكيد القمم: {r.WaveConfirmed:yyyy-MM-dd}\nالذهبية 61.8–78.6% | POC تقريبي | الترقيم نموذج محتمل حتى مع تأكيد القمم";
        int n = same ? Math.Min(count, r.Bars.Count) : Math.Min(100, r.Bars.Count);
        // For a new stock the window widens so the bar 5 before the first wave point is visible.
        // With 500 bars and the first wave at 380, n = max(100, 125) = 125.
        if (!same && r.Waves.Count > 0) n = Math.Max(n, r.Bars.Count - Math.Max(0, r.Waves[0].Index - 5));
        analysis.ForeColor = r.Phase.StartsWith("فشل") ? Color.Salmon : r.Bull ? Color.MediumAquamarine : Color.Khaki;
        analysis.Text = $"التحليل: {r.Phase} | {(r.B is null ? "لا توجد حركة مؤكدة" : r.Bull ? "حركة فيبوناتشي صاعدة" : "حركة فيبوناتشي هابطة")} | {(r.InZone ? "داخل الذهبية؛ انتظار التأكيد" : "خارج الذهبية")} | {(r.ConfirmedBounce ? "ارتداد مغلق مؤكد" : "لا يوجد تأكيد ارتداد حديث")} | إلغاء النموذج {(double.IsFinite(r.WaveInvalidation) ? r.WaveInvalidation.ToString("N2") : "—")}";
        // For the same stock the old start is kept but pulled back so the window still fits the
        // new bar count.
        SetWindow(same ? Math.Min(start, Math.Max(0, r.Bars.Count - n)) : Math.Max(0, r.Bars.Count - n), n);
    }
    internal void SetFlows((double Day, double Week, double Month) f) => liquidity.Text = $"سيولة يومية {FormatAmount(f.Day)} | أسبوعية {FormatAmount(f.Week)} | شهرية {FormatAmount(f.Month)}";
    private void SetWindow(int first, int n)
    {
        // start is clamped to [0, Bars.Count - count], so the window never runs past the last bar.
        count = n; start = Math.Clamp(first, 0, Math.Max(0, reading.Bars.Count - count));
        // With LargeChange 1 the scrollbar's highest reachable value equals Maximum, so each value
        // maps to one valid start.
        scroll.Maximum = Math.Max(0, reading.Bars.Count - count); scroll.Value = start; scroll.Enabled = scroll.Maximum > 0;
        hover = -1; info.Text = ""; plot.Invalidate();
    }
    private void ZoomChart(object? sender, MouseEventArgs e)
    {
        var rect = PlotBounds;
        // 20 bars is the zoom floor, so at or below that count zooming is skipped.
        if (!rect.Contains(e.Location) || reading.Bars.Count <= 20) return;
        wheelDelta += e.Delta;
        // One standard wheel notch is 120; smaller deltas add up until a whole notch is reached.
        int steps = wheelDelta / 120;
        if (steps == 0) return;
        wheelDelta %= 120;
        // Each notch scales count by 1.10, and positive delta zooms in. For example, count 100 and
        // one notch up gives 100 / 1.1 ≈ 91, clamped to 20..Bars.Count.
        int n = (int)Math.Round(Math.Clamp(count * Math.Pow(1.10, -steps), 20, reading.Bars.Count));
        double ratio = (e.X - rect.Left) / (double)rect.Width;
        // Moving start by ratio × (count − n) keeps the bar under the cursor roughly fixed. With
        // start 200, ratio 0.5 and 100→91, the new start is round(204.5) = 204.
        SetWindow((int)Math.Round(start + ratio * (count - n)), n);
        UpdateHover(e.Location);
    }
    private void UpdateHover(Point location)
    {
        var rect = PlotBounds;
        if (count == 0 || !rect.Contains(location)) { hover = -1; info.Text = ""; plot.Invalidate(); return; }
        // The cursor's fraction of the width picks a bar, and the clamp keeps the right edge on
        // the last visible bar.
        hover = start + Math.Clamp((int)((location.X - rect.Left) / (double)rect.Width * count), 0, count - 1);
        var b = reading.Bars[hover];
        info.Text = $"{b.Date:yyyy-MM-dd} | افتتاح {b.Open:N2} | أعلى {b.High:N2} | أدنى {b.Low:N2} | إغلاق/آخر {b.Close:N2} | حجم {b.Volume:N0}";
        plot.Invalidate();
    }
    private void Draw(Graphics g)
    {
        var end = Math.Min(reading.Bars.Count, start + count); var rect = PlotBounds; if (end <= start || rect.IsEmpty) return;
        float left = rect.Left, right = rect.Right, top = rect.Top, bottom = rect.Bottom;
        var lines = new List<(string Label, double Price, Color Color)>();
        if (fib.Checked) foreach (double r in new[] { .236, .382, .5, .618, .705, .786, .886 }) lines.Add(($"R {r:0.000}", reading.Retrace(r), Color.Goldenrod));
        if (targets.Checked) { var mults = new[] { 1, 1.272, 1.618, 2, 2.618 }; for (int i = 0; i < (far.Checked ? 5 : 3); i++) lines.Add(($"TP{i + 1}", reading.Level(mults[i]), Color.MediumAquamarine)); }
        if (poc.Checked) lines.Add(("POC", reading.Poc, Color.Magenta)); if (waves.Checked) lines.Add(("إلغاء", reading.WaveInvalidation, Color.Salmon));
        // Levels that are not finite or not above zero are dropped, so missing values draw
        // nothing.
        lines = lines.Where(x => double.IsFinite(x.Price) && x.Price > 0).ToList();
        var bars = reading.Bars.Skip(start).Take(end - start).ToArray();
        double min = bars.Min(b => b.Low), max = bars.Max(b => b.High);
        // Only the far option stretches the price scale to include every level; otherwise lines
        // outside the bar range are skipped later.
        if (far.Checked && lines.Count > 0) { min = Math.Min(min, lines.Min(x => x.Price)); max = Math.Max(max, lines.Max(x => x.Price)); }
        // 12% padding on each side, at least 0.01 so a flat range cannot divide by zero; low 10
        // and high 20 become 8.8..21.2.
        double pad = Math.Max((max - min) * .12, .01); min -= pad; max += pad;
        float step = (right - left) / (end - start);
        float Y(double v) => bottom - (float)((v - min) / (max - min)) * (bottom - top);
        // Each bar sits at the centre of its slot, half a step from the slot's left edge.
        float X(int i) => left + (i - start + .5f) * step;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var muted = new SolidBrush(Color.LightGray);
        using var grid = new Pen(Color.FromArgb(48, 62, 80));
        for (int i = 0; i <= 5; i++) { double v = min + (max - min) * i / 5; g.DrawLine(grid, left, Y(v), right, Y(v)); g.DrawString(v.ToString("N2"), Font, muted, left + 3, Y(v) - 8); }
        // Clipping keeps candles, wave segments and projections inside the plot; the state is
        // restored before labels are drawn in the margins.
        var state = g.Save(); g.SetClip(rect);
        // The shaded band spans the 0.618 to 0.786 retracements, from B's confirmation bar or the
        // left edge.
        if (fib.Checked && reading.B is not null && reading.B.Confirmed < end)
        {
            float y1 = Y(reading.Retrace(.618)), y2 = Y(reading.Retrace(.786)), x = X(Math.Max(start, reading.B.Confirmed));
            using var zp = new SolidBrush(Color.FromArgb(40, 255, 200, 0)); g.FillRectangle(zp, x, Math.Min(y1, y2), Math.Max(0, right - x), Math.Abs(y1 - y2));
        }
        for (int i = start; i < end; i++)
        {
            var b = reading.Bars[i]; float x = X(i); var c = b.Close >= b.Open ? Color.MediumAquamarine : Color.Salmon;
            using var pen = new Pen(c); using var brush = new SolidBrush(c);
            g.DrawLine(pen, x, Y(b.High), x, Y(b.Low)); g.FillRectangle(brush, x - step * .30f, Math.Min(Y(b.Open), Y(b.Close)), Math.Max(1, step * .6f), Math.Max(1, Math.Abs(Y(b.Open) - Y(b.Close))));
        }
        foreach (var line in lines)
        {
            if (line.Price < min || line.Price > max) continue;
            // While B is confirmed only after the visible window, every line except POC is hidden.
            if (line.Label != "POC" && reading.B is not null && reading.B.Confirmed >= end) continue;
            using var pen = new Pen(line.Color) { DashStyle = DashStyle.Dash };
            g.DrawLine(pen, line.Label == "POC" || reading.B is null ? left : X(Math.Max(start, reading.B.Confirmed)), Y(line.Price), right, Y(line.Price));
        }
        if (waves.Checked)
        {
            var labels = new[] { "0", "1", "2", "3", "4", "5", "A", "B", "C" };
            for (int i = 0; i < reading.Waves.Count && i < labels.Length; i++)
            {
                // Points after index 5 (A, B, C) are orange; the rest take their colour from
                // whether the first point is a high.
                var p = reading.Waves[i]; var col = i > 5 ? Color.Orange : reading.Waves[0].High ? Color.Salmon : Color.MediumSpringGreen;
                using var pen = new Pen(col, 2); using var brush = new SolidBrush(col);
                // Segments are drawn even when their ends are off-screen, so lines entering the
                // view stay continuous.
                if (i > 0) { var prev = reading.Waves[i - 1]; g.DrawLine(pen, X(prev.Index), Y(prev.Price), X(p.Index), Y(p.Price)); }
                if (p.Index >= start && p.Index < end)
                {
                    g.FillEllipse(brush, X(p.Index) - 3, Y(p.Price) - 3, 6, 6);
                    using var f = new Font(Font.FontFamily, 12, FontStyle.Bold);
                    g.DrawString(labels[i], f, brush, X(p.Index) - 7, Math.Clamp(Y(p.Price) + (p.High ? -24 : 5), top, bottom - 22));
                }
            }
            if (reading.Waves.Count >= 3 && reading.Waves.Count <= 5 && !reading.Phase.StartsWith("فشل"))
            {
                var W = reading.Waves; var last = W[^1]; double d = W[0].High ? -1 : 1, seg = Math.Abs(W[1].Price - W[0].Price);
                // d is −1 when the first point is a high. With 4 points, 0.382 of the last leg is
                // taken back; with 3, 1.618 × wave 1 is added; with 5, 1 × wave 1. Points 100,
                // 120, 110 give 110 + 20 × 1.618 = 142.36.
                double projection = W.Count == 4 ? last.Price - d * Math.Abs(last.Price - W[2].Price) * .382 : last.Price + d * seg * (W.Count == 3 ? 1.618 : 1);
                // The dashed leg spans 75% of the remaining width, at least 25 px, and ends 8 px
                // before the right edge.
                float x1 = X(last.Index), x2 = Math.Min(right - 8, x1 + Math.Max(25, (right - x1) * .75f));
                if (x2 > x1 && projection > 0)
                {
                    using var pen = new Pen(Color.Orange, 2) { DashStyle = DashStyle.Dash };
                    using var brush = new SolidBrush(Color.Orange);
                    float y = Math.Clamp(Y(projection), top + 12, bottom - 12);
                    g.DrawLine(pen, x1, Y(last.Price), x2, y);
                    g.DrawString(W.Count + "?", Font, brush, x2 - 12, y - 15);
                }
            }
        }
        if (hover >= start && hover < end) g.DrawLine(grid, X(hover), top, X(hover), bottom);
        g.Restore(state);
        // Side labels follow the same visibility rules as the lines and run from highest to lowest
        // price.
        var side = lines.Where(x => x.Price >= min && x.Price <= max && (x.Label == "POC" || reading.B is null || reading.B.Confirmed < end)).OrderByDescending(x => x.Price).ToArray();
        // The gap is at most 16 px and shrinks so all labels fit in the plot height.
        float y0 = top - 16, gap = Math.Min(16, (bottom - top) / Math.Max(1, side.Length));
        for (int i = 0; i < side.Length; i++)
        {
            // Each label sits near its price, at least one gap below the previous one, and high
            // enough to leave room for the labels still to come.
            var x = side[i]; float y = Math.Max(y0 + gap, Math.Min(Y(x.Price) - 7, bottom - (side.Length - i) * gap));
            using var brush = new SolidBrush(x.Color); g.DrawString($"{x.Label} {x.Price:N2}", Font, brush, right + 5, y); y0 = y;
        }
        // The step is a fifth of the visible bars, so about five dates show; 125 bars put a label
        // every 25 bars.
        for (int i = start; i < end; i += Math.Max(1, (end - start) / 5)) g.DrawString(reading.Bars[i].Date.ToString("MM-dd"), Font, muted, X(i) - 12, bottom + 7);
    }
    internal static string FormatAmount(double x) => double.IsFinite(x) ? x.ToString("N2") : "—";
    private sealed class Canvas : Control
    {
        /// <summary>
        /// Double buffering prevents flicker on frequent hover repaints, ResizeRedraw repaints when
        /// the size changes, and TabStop lets the canvas take focus for the wheel.
        /// </summary>
        public Canvas() { DoubleBuffered = true; ResizeRedraw = TabStop = true; }
    }
}
