/*
 * Shows a window that charts a DataTable of daily bars as candlesticks with anchored VWAP and band
 * lines, plus the last row's entry, stop and target levels as dashed lines. The constructor fills
 * a header label and a footer label from the last row. It then wires the scroll bar, mouse wheel
 * and mouse move to the shared start and count fields, which define the visible window. Draw reads
 * those fields on every Paint of the inner Plot control. The form owns the table and disposes it
 * when it closes.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace MarketExplorerWinForms;

internal sealed class StructureVwapChart : Form
{
    private readonly DataTable data;
    private readonly Plot plot = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(23, 31, 42) };
    private readonly HScrollBar scroll = new() { Dock = DockStyle.Bottom, Minimum = 0, SmallChange = 1, LargeChange = 1 };
    private readonly Label info = new() { Dock = DockStyle.Top, Height = 55, TextAlign = ContentAlignment.MiddleRight };
    /// <summary>
    /// start is the index of the first visible row, and count is how many rows the window spans;
    /// the wheel changes count.
    /// </summary>
    private int start;
    private int count = 80;
    public StructureVwapChart(DataTable data, string title)
    {
        this.data = data; Text = "VWAP يومي | " + title; Width = 1250; Height = 760; BackColor = Color.FromArgb(23, 31, 42); ForeColor = Color.White; Font = new Font("Tahoma", 10, FontStyle.Bold);
        Controls.Add(plot); Controls.Add(scroll); Controls.Add(info);
        var alert = new Label { Dock=DockStyle.Top, Height=85, Padding=new Padding(8), TextAlign=ContentAlignment.MiddleRight, RightToLeft=RightToLeft.Yes };
        // With an empty table the alert label stays blank, because reading Rows[^1] would throw.
        if (data.Rows.Count > 0)
        {
            DataRow last = data.Rows[^1];
            bool sell = last["Signal"].ToString() == "بيع";
            bool hasSignal = !last.IsNull("SignalDate");
            alert.ForeColor = hasSignal ? (sell ? Color.Salmon : Color.MediumAquamarine) : Color.LightGray;
            alert.Text = hasSignal
                ? ((sell ? "آخر إشارة هابطة: أهدافها أسفل سعر الإشارة، وليست أهداف صعود.\n" : "آخر إشارة صاعدة: أهدافها أعلى سعر الإشارة.\n")
                   + $"تاريخ الإشارة: {(DateTime)last["SignalDate"]:yyyy-MM-dd} | حالة الصفقة: {last["TradeState"]} | اتجاه الموجة الآن: {last["Trend"]}")
                : "لا توجد إشارة دخول؛ لون الموجة وحده لا يعني تحقق إشارة.";
            alert.Text += "\nالإشارة تعني اكتمال شروط النموذج؛ لا تضمن الحركة. البيانات أسفل هذا التنبيه تخص الشمعة تحت الماوس.";
        }
        Controls.Add(alert);
        var bar = new Label { Dock = DockStyle.Bottom, Height = 55, Padding = new Padding(8), ForeColor = Color.Gold, TextAlign = ContentAlignment.MiddleRight, RightToLeft = RightToLeft.Yes };
        // The distance is a percentage of VWAP, for example close 105 and VWAP 100 give
        // (105/100-1)*100 = 5.00%; a VWAP that is NaN or not positive shows the fallback text
        // instead of dividing.
        if (data.Rows.Count > 0) { var last = data.Rows[^1]; double c = N(last, "Close"), v = N(last, "VWAP"); bar.Text = $"آخر إغلاق/قراءة {c:0.00} | VWAP {v:0.00} | " + (double.IsFinite(v) && v > 0 ? $"البعد {(c / v - 1) * 100:0.00}%" : "لا يتوفر VWAP") + "\nراجع تاريخ الإشارة وحالة الصفقة قبل استخدام أهدافها."; }
        // Docking follows z-order, so bringing plot to the front lets its Fill take only the space
        // left by the labels and the scroll bar.
        Controls.Add(bar); bar.BringToFront(); plot.BringToFront();
        // Opens on the newest 80 rows; with 50 rows, start is 0.
        start = Math.Max(0, data.Rows.Count - count);
        scroll.Maximum = Math.Max(0, data.Rows.Count - 1); scroll.Value = start;
        scroll.ValueChanged += (_, __) => { start = scroll.Value; plot.Invalidate(); };
        plot.Paint += (_, e) => Draw(e.Graphics);
        // Wheel up narrows the window by 10 bars and wheel down widens it; count stays between 15
        // and the row count, but never below 15. start is then pulled back so the window still
        // ends on real rows.
        plot.MouseWheel += (_, e) => { count = Math.Clamp(count + (e.Delta > 0 ? -10 : 10), 15, Math.Max(15, data.Rows.Count)); start = Math.Min(start, Math.Max(0, data.Rows.Count - count)); plot.Invalidate(); };
        plot.MouseEnter += (_, __) => plot.Focus();
        // Maps mouse x to a visible row by its share of the width minus 310, clamped to the
        // visible range; with 80 visible bars and a width of 1110, x=420 gives 400/800*80 = 40, so
        // the row is start+40.
        plot.MouseMove += (_, e) => { int visible = Math.Min(count, data.Rows.Count - start); if (visible <= 0) return; int i = start + Math.Clamp((int)((e.X - 20.0) / Math.Max(1, plot.Width - 310) * visible), 0, visible - 1); DataRow r = data.Rows[i]; info.Text = $"الشمعة تحت الماوس: {(DateTime)r["Date"]:yyyy-MM-dd}  O:{r["Open"]} H:{r["High"]} L:{r["Low"]} C:{r["Close"]} | {r["Event"]} | {r["TradeState"]}"; };
    }
    /// <summary>
    /// Null cells become NaN, so callers can filter them with double.IsFinite.
    /// </summary>
    private static double N(DataRow r, string key) => r.IsNull(key) ? double.NaN : Convert.ToDouble(r[key]);
    private void Draw(Graphics g)
    {
        int end = Math.Min(data.Rows.Count, start + count);
        // Skips drawing when no rows are in range or the control is too small for the 290-pixel
        // right label margin.
        if (end <= start || plot.Width < 360 || plot.Height < 100) return;
        float left = 20, right = plot.Width - 290, top = 25, bottom = plot.Height - 35;
        var visible = data.Rows.Cast<DataRow>().Skip(start).Take(end - start).ToArray();
        var values = visible.SelectMany(r => new[] { N(r, "Low"), N(r, "High"), N(r, "VWAP"), N(r, "Upper"), N(r, "Lower") }).Where(double.IsFinite).ToList();
        var last = data.Rows[^1];
        // The last row's levels join the value range so their dashed lines stay on screen.
        foreach (string s in new[] { "Entry", "Stop", "TP1", "TP2", "TP3" }) if (double.IsFinite(N(last, s))) values.Add(N(last, s));
        double min = values.Min(), max = values.Max();
        // Pads by 8% of the range, or 0.1% of max if that is larger; for example 90..110 pads by
        // 1.6 to 88.4..111.6.
        double pad = Math.Max((max - min) * .08, max * .001); min -= pad; max += pad;
        float step = (right - left) / (end - start);
        float Y(double v) => (float)(bottom - (v - min) / (max - min) * (bottom - top));
        // Each bar is centered in its own slot of width step.
        float X(int i) => left + (i - start + .5f) * step;
        using var grid = new Pen(Color.FromArgb(50, 65, 82));
        using var gray = new SolidBrush(Color.LightGray);
        // Draws six gridlines at even fifths of the padded range, with price labels in the right
        // margin.
        for (int i = 0; i <= 5; i++) { double v = min + (max - min) * i / 5; float y = Y(v); g.DrawLine(grid, left, y, right, y); g.DrawString(v.ToString("0.00"), Font, gray, right + 220, y - 8); }
        for (int i = start; i < end; i++)
        {
            DataRow r = data.Rows[i]; var c = N(r, "Close") >= N(r, "Open") ? Color.MediumAquamarine : Color.Salmon;
            using var pen = new Pen(c); using var brush = new SolidBrush(c); float x = X(i);
            g.DrawLine(pen, x, Y(N(r, "High")), x, Y(N(r, "Low")));
            float yo = Y(N(r, "Open")), yc = Y(N(r, "Close"));
            g.FillRectangle(brush, x - Math.Max(2, step * .3f), Math.Min(yo, yc), Math.Max(3, step * .6f), Math.Max(1, Math.Abs(yo - yc)));
            // Line segments join a row to the previous one only when both share the same non-null
            // AnchorDate, so each anchor starts a new line with no jump across anchors.
            if (i > start && !r.IsNull("AnchorDate") && Equals(r["AnchorDate"], data.Rows[i - 1]["AnchorDate"]))
                foreach (string s in new[] { "VWAP", "Upper", "Lower" })
                {
                    double p = N(data.Rows[i - 1], s), cur = N(r, s);
                    if (!double.IsFinite(p) || !double.IsFinite(cur)) continue;
                    // The VWAP line is 2 px wide and colored by the row's Trend; the bands are 1
                    // px and slate.
                    using var band = new Pen(s == "VWAP" ? r["Trend"].ToString() == "صاعد" ? Color.LimeGreen : Color.OrangeRed : Color.SlateGray, s == "VWAP" ? 2 : 1);
                    g.DrawLine(band, X(i - 1), Y(p), x, Y(cur));
                }
            string ev = r["Event"].ToString(); if (ev.Contains("مؤكد")) g.DrawString(ev, Font, gray, x - 15, Y(N(r, "Low")) + 5);
            // Date labels appear about every seventh of the window; with 80 bars, every 11th bar.
            if ((i - start) % Math.Max(1, (end - start) / 7) == 0) g.DrawString(((DateTime)r["Date"]).ToString("MM-dd"), Font, gray, x - 15, bottom + 5);
        }
        float nextLabelY = top - 22;
        // Levels are sorted by screen y from top to bottom, so their labels can be stacked
        // downward.
        foreach (string s in new[] { "Entry", "Stop", "TP1", "TP2", "TP3" }.Where(s => double.IsFinite(N(last, s))).OrderBy(s => Y(N(last, s))))
        {
            double level = N(last, s);
            using var pen = new Pen(s == "Stop" ? Color.Salmon : s == "Entry" ? Color.Gold : last[s + "Hit"] is bool h && h ? Color.Turquoise : Color.LightGreen) { DashStyle = DashStyle.Dash };
            // Lines start at the first row dated on or after SignalDate, but never left of start;
            // FirstOrDefault yields 0 when no row matches.
            int from = last.IsNull("SignalDate") ? start : Math.Max(start, Enumerable.Range(0, data.Rows.Count).FirstOrDefault(i => (DateTime)data.Rows[i]["Date"] >= (DateTime)last["SignalDate"]));
            if (from >= end) continue;
            g.DrawLine(pen, X(from), Y(level), right, Y(level));
            string tag = s == "Entry" ? "سعر الإشارة" : s == "Stop" ? (Math.Abs(level - N(last, "Entry")) < .00000001 ? "وقف عند الدخول" : "الوقف") : (last["Signal"].ToString() == "بيع" ? "هدف هابط " : "هدف صاعد ") + s[2..];
            float y = Math.Max(Y(level) - 8, nextLabelY + 20); nextLabelY = y;
            using var text = new SolidBrush(pen.Color);
            g.DrawLine(pen, right, Y(level), right + 8, y + 8);
            g.DrawString(tag + " " + level.ToString("0.00"), Font, text, right + 10, y);
        }
    }
    /// <summary>
    /// Callers must not use the table after the form closes.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { data.Dispose(); base.OnFormClosed(e); }
    /// <summary>
    /// TabStop lets the control take focus on mouse enter, so MouseWheel events reach it;
    /// ResizeRedraw repaints it after a resize.
    /// </summary>
    private sealed class Plot : Control { public Plot() { DoubleBuffered = true; ResizeRedraw = true; TabStop = true; } }
}
