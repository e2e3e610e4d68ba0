/*
 * Shows one VPResult in a window: a daily candle chart with a volume profile histogram beside it,
 * and a text report below. VPText builds the report from header figures, a reference stop/target
 * plan taken from profile levels, and momentum readings computed from the bars.
 * VolumeProfileChartForm lays out a toolbar, a VPChartCanvas and the report box, and UpdateResult
 * or MarkUnavailable swap the shown result and repaint. The canvas keeps a zoom width and a pan
 * offset that the buttons and mouse wheel change. Each paint recomputes the visible bars, price
 * scale and plot rectangle, and mouse hit-testing reuses them.
 */
using System.Drawing.Drawing2D;
namespace MarketExplorerWinForms;

internal static class VPText
{
    private static string Momentum(VPResult r)
    {
        // استخدم شموع الجلسات المكتملة فقط. شمعة اليوم الجاري قد تتغير لذلك تجاهلها في الإشارة.
        var bars = r.Stock.Bars.Take(r.Stock.Bars.Count - (r.Closed ? 0 : 1)).ToList();
        // Slow %D alone reaches back 18 bars and the MACD line needs 26 closes, so fewer than 35
        // bars yields the insufficient-data line.
        if (bars.Count < 35) return "الزخم: بيانات غير كافية";
        // The average gain and loss start as the simple mean of the first p changes, then Wilder
        // smoothing runs over the rest. No losses gives 100, and no movement at all gives a
        // neutral 50 instead of dividing zero by zero.
        static double RSI(List<VPBar> b, int p)
        {
            double g = 0, l = 0;
            for (int i = 1; i <= p; i++) { double d = b[i].Close - b[i-1].Close; g += Math.Max(0,d); l += Math.Max(0,-d); }
            g /= p; l /= p;
            // Wilder's smoothing: new average = previous average * 13/14 + current gain/loss * 1/14.
            for (int i = p+1; i < b.Count; i++) { double d = b[i].Close - b[i-1].Close; g = (g*(p-1)+Math.Max(0,d))/p; l = (l*(p-1)+Math.Max(0,-d))/p; }
            return l == 0 ? (g == 0 ? 50 : 100) : 100 - 100 / (1 + g / l);
        }
        var closes = bars.Select(x => x.Close).ToArray();
        // Seeds with the first value and uses alpha = 2/(n+1); for n = 12 each step moves 2/13 of
        // the gap toward the new close.
        static double Ema(double[] values, int n)
        {
            double e = values[0]; foreach (var v in values.Skip(1)) e += 2.0 / (n + 1) * (v - e); return e;
        }
        // Each MACD point recomputes both EMAs over the prefix of length n, for n from 26 up to
        // all closes, so 40 closes give 15 points. The cost grows quadratically with bar count.
        double[] macdSeries = Enumerable.Range(26, closes.Length - 25).Select(n => Ema(closes.Take(n).ToArray(), 12) - Ema(closes.Take(n).ToArray(), 26)).ToArray();
        // Histogram is the latest MACD value minus a 9-period EMA of the whole MACD series.
        double macdHist = macdSeries.Last() - Ema(macdSeries, 9);
        // Use daily candles as a proxy for Stochastic/Williams. Raw %K is smoothed into slow %K, and slow %K into %D.
        double K(int end)
        {
            // Window is bars end-13 through end; a flat window returns 50 to avoid dividing by
            // zero.
            var w = bars.Skip(end - 13).Take(14).ToList();
            double high = w.Max(x => x.High), low = w.Min(x => x.Low);
            return high > low ? 100.0 * (bars[end].Close - low) / (high - low) : 50;
        }
        double SlowK(int end) => (K(end) + K(end - 1) + K(end - 2)) / 3;
        // k averages raw %K at the last three bars and d averages slow %K at the last three, so d
        // touches bars back to Count-18.
        double k = SlowK(bars.Count - 1), d = (k + SlowK(bars.Count - 2) + SlowK(bars.Count - 3)) / 3;
        var last = bars.TakeLast(14).ToList();
        double hh = last.Max(x => x.High), ll = last.Min(x => x.Low);
        // Ranges from -100 at the 14-bar low to 0 at the high; a flat window has no value and
        // prints a dash.
        double? wpr = hh > ll ? -100 * (hh - bars.Last().Close) / (hh - ll) : null;
        return $"زخم الشموع التاريخية | RSI {RSI(bars,14):0.0} | MACD Hist {macdHist:0.000} | Stoch K/D {k:0.0}/{d:0.0} | Williams {(wpr.HasValue ? wpr.Value.ToString("0.0") : "—")}";
    }
    private static string Levels(VPResult r)
    {
        // Only Kind 1 results that carry a signal level get a plan.
        if (r.Kind != 1 || !r.Level.HasValue) return "لا توجد خطة شراء مرجعية لهذه الحالة.";
        // Sort the levels ascending before using them.
        var levels = r.Profile.Nodes.Concat(new[] { r.Profile.POC, r.Profile.VAL, r.Profile.VAH }).Distinct().OrderBy(x => x).ToArray();
        // The invalidation should be a support below the trigger; target should be an actual resistance above the current price.
        var below = levels.Where(x => x < r.Level.Value - 1E-8).ToArray();
        // Targets are the three nearest levels above both price and trigger, in ascending order.
        var above = levels.Where(x => x > Math.Max(r.Price, r.Level.Value) + 1E-8).Take(3).ToArray();
        if (below.Length == 0 || above.Length == 0) return "مستويات مرجعية غير كافية لتحديد الوقف والهدف من الفوليوم.";
        // Stop is the highest level under the trigger, and reward/risk is the distance to the
        // first target over the distance down to the stop. Example: trigger 10, price 10.5, levels
        // 9, 9.5, 11, 12 give stop 9.5, targets 11 / 12, ratio (11-10.5)/(10.5-9.5) = 0.50.
        double stop = below.Last();
        double risk = r.Price - stop;
        return $"الدخول المرجعي {r.Level:0.00} | إبطال مرجعي {stop:0.00} | مستويات تالية {string.Join(" / ", above.Select(x => x.ToString("0.00")))} | عائد/مخاطرة من السعر الحالي {(above[0]-r.Price)/risk:0.00}";
    }
    internal static string Describe(VPResult r) => $"{r.Stock.Name} ({r.Stock.Symbol}) | {r.State} | السعر {r.Price:0.00}\n" +
        $"التحكم {r.Profile.POC:0.00} | القيمة {r.Profile.VAL:0.00} — {r.Profile.VAH:0.00} | المرجع {r.Profile.Start:yyyy-MM-dd} إلى {r.Profile.End:yyyy-MM-dd}\n" +
        $"الفترة: {r.Profile.UsedSessions} من {r.RequestedSessions} جلسة | مستوى الإشارة: {r.Level:0.00} | البعد: {r.Distance:0.00}%\n" +
        Levels(r) + "\n" + Momentum(r) + "\n" + r.Reason + " التوزيع تقديري من حجم الشموع اليومية، وليس إثبات تجميع أو تصريف.";
}
public sealed class VolumeProfileChartForm : Form
{
    private readonly VPChartCanvas canvas;
    private readonly TextBox report;
    internal VolumeProfileChartForm(VPResult r)
    {
        canvas = new();
        report = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(17, 23, 33), ForeColor = Color.WhiteSmoke };
        Width = 1250; Height = 800; MinimumSize = new Size(850, 550); StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(17,23,33); ForeColor = Color.WhiteSmoke; Font = new Font("Tahoma", 10F, FontStyle.Bold);
        // Rows are a 44 px toolbar, the chart taking all remaining height, and the fixed report
        // strip.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Keep report height fixed, otherwise it consumes the middle flexible row and leaves the chart collapsed in logical RTL sizing.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 135));
        var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        // Right-to-left flow puts the first button rightmost; the oldest button pans by +1
        // (further back in time), the newest by -1.
        foreach (var action in new (string Text, Action Run)[]{ ("تكبير +", () => canvas.Zoom(true)), ("تصغير −", () => canvas.Zoom(false)), ("كامل الفترة", () => canvas.ResetView()), ("الأقدم", () => canvas.Pan(1)), ("الأحدث", () => canvas.Pan(-1)) }) { var b=new Button{Text=action.Text,AutoSize=true,BackColor=Color.FromArgb(37,93,143),ForeColor=Color.White,FlatStyle=FlatStyle.Flat}; b.Click += (_,_) => action.Run(); tools.Controls.Add(b); }
        // UpdateResult runs last, once canvas and report exist, so the first paint already has a
        // result.
        layout.Controls.Add(tools,0,0); canvas.Dock = DockStyle.Fill; report.Dock = DockStyle.Fill; report.RightToLeft = RightToLeft.Yes; report.Padding=new Padding(8); layout.Controls.Add(canvas,0,1); layout.Controls.Add(report,0,2); Controls.Add(layout); UpdateResult(r);
    }
    internal void MarkUnavailable()
    {
        Text = "بيانات غير كافية للتحليل";
        report.Text = "لا توجد بيانات صالحة كافية في آخر فحص لهذا السهم.";
        // A null Result makes the canvas paint its placeholder prompt.
        canvas.Result = null;
        canvas.Invalidate();
    }
    internal void UpdateResult(VPResult r)
    {
        Text = "الفوليوم بروفايل — " + r.Stock.Name + " (" + r.Stock.Symbol + ")";
        // A multiline TextBox breaks lines only on CRLF, hence the replacement.
        report.Text = VPText.Describe(r).Replace("\n", Environment.NewLine);
        canvas.Result = r;
        canvas.Invalidate();
    }
}
internal sealed class VPChartCanvas : Control
{
    internal VPResult Result;
    private RectangleF plot;
    /// <summary>
    /// offset counts bars back from the newest bar; viewCount is the requested bar count, with
    /// int.MaxValue meaning the whole period. OnPaint clamps both.
    /// </summary>
    private int offset, viewCount = int.MaxValue;
    /// <summary>
    /// visible, plot and candleStep hold the last paint's values, which zoom, pan and hit-testing
    /// reuse.
    /// </summary>
    private List<VPBar> visible = new();
    private int hovered = -1;
    private float candleStep;
    internal void Zoom(bool zoomIn)
    {
        // Scales from the last drawn count, or 60 before any paint. Example: 100 bars zoom in to
        // 75 and out to 136, kept within 20..300.
        int current = visible.Count > 0 ? visible.Count : 60;
        viewCount = zoomIn ? Math.Max(20, (int)(current * .75)) : Math.Min(300, (int)(current * 1.35) + 1);
        hovered = -1;
        Invalidate();
    }
    internal void ResetView() { viewCount = int.MaxValue; offset = 0; hovered = -1; Invalidate(); }
    /// <summary>
    /// A pan moves a quarter of the visible bars, at least 5; only the lower bound 0 is kept here.
    /// </summary>
    internal void Pan(int direction) { offset = Math.Max(0, offset + direction * Math.Max(5, visible.Count / 4)); hovered = -1; Invalidate(); }
    internal VPChartCanvas()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        // The parent form uses Arabic RTL layout; this canvas must keep deterministic English LTR math and labels.
        RightToLeft = RightToLeft.No;
        // Taking focus on hover lets the control receive MouseWheel events.
        MouseEnter += (_, _) => Focus();
        MouseWheel += (_, e) => Zoom(e.Delta > 0);
        MouseMove += (_, e) => {
            // The x distance into the plot is divided by the last slot width; the floor guards the
            // division before any paint. Slots past the last candle give -1.
            int next = plot.Contains(e.Location) && visible.Count > 0 ? (int)((e.X - plot.Left) / Math.Max(.001f, candleStep)) : -1;
            if (next >= visible.Count) next = -1;
            // Repainting only on index change avoids a redraw per mouse move.
            if (next == hovered) return;
            hovered = next; Invalidate();
        };
        MouseLeave += (_, _) => { hovered = -1; Invalidate(); };
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics; g.Clear(Color.FromArgb(17, 23, 33));
        // The prompt also shows under 450x150, where the fixed margins leave no usable plot.
        if (Result == null || Width < 450 || Height < 150) { g.DrawString("اختر سهماً من الجدول لعرض الفوليوم بروفايل", Font, Brushes.Silver, 12, 12); return; }
        var p = Result.Profile; var all = Result.Stock.Bars.Where(b => b.Date >= p.Start).ToList();
        // Clamping offset keeps the window from starting before the first bar since the profile
        // start. Example: 100 bars, viewCount 40, offset 10 skip 50 and show bars 50 to 89.
        int width = Math.Min(viewCount, all.Count); offset = Math.Min(offset, Math.Max(0, all.Count - width));
        visible = all.Skip(Math.Max(0, all.Count - width - offset)).Take(width).ToList(); if (visible.Count == 0) return;
        // The scale spans both visible candles and the full profile bin range, padded 5% (at least
        // 0.01) each side.
        double low = Math.Min(p.Low, visible.Min(b => b.Low)), high = Math.Max(p.Low + p.Step * p.Volumes.Length, visible.Max(b => b.High));
        double pad = Math.Max((high - low) * .05, .01); low -= pad; high += pad;
        // The left 20% holds the histogram; 235 px on the right holds level labels.
        plot = new RectangleF(Width * .20f, 52, Math.Max(50, Width * .80f - 235), Height - 82);
        using var grid = new Pen(Color.FromArgb(44, 54, 68)); using var text = new SolidBrush(Color.WhiteSmoke);
        for (int i = 0; i <= 6; i++) { var py = Y(low + (high - low) * i / 6.0); g.DrawLine(grid, 10, py, plot.Right + 5, py); }
        double maxVol = p.Volumes.Max();
        for (int i = 0; i < p.Volumes.Length; i++)
        {
            // Bin i covers p.Low + i*Step up to the next step; bins Bottom to Top are gold, and
            // length is proportional to the largest bin.
            using var b = new SolidBrush(i>=p.Bottom && i <= p.Top ? Color.Goldenrod : Color.Silver);
            float y1 = Y(p.Low + (i + 1) * p.Step), y0 = Y(p.Low + i * p.Step);
            g.FillRectangle(b, 12, y1, (float)(p.Volumes[i] / maxVol * (plot.Left - 25)), Math.Max(.5f, y0 - y1 - .3f));
        }
        // Dividing by Count+4 leaves empty slots right of the newest candle; candles are centred
        // in their slots.
        float step = plot.Width / (visible.Count + 4); candleStep = step;
        using var shade = new SolidBrush(Color.FromArgb(22, 218, 165, 32)); g.FillRectangle(shade, plot.Left, Y(p.VAH), plot.Width, Math.Max(1, Y(p.VAL) - Y(p.VAH)));
        for (int i=0; i<visible.Count; i++)
        {
            var b=visible[i]; float x=plot.Left+(i+.5f)*step; Color c=i == hovered ? Color.White : b.Close>=b.Open?Color.MediumSeaGreen:Color.Salmon;
            // Body is 60% of the slot, at least 1 px wide and tall, so dojis stay visible.
            using var pen=new Pen(c); using var br=new SolidBrush(c); g.DrawLine(pen,x,Y(b.High),x,Y(b.Low)); g.FillRectangle(br,x-Math.Max(1,step*.6f)/2,Math.Min(Y(b.Open),Y(b.Close)),Math.Max(1,step*.6f),Math.Max(1,Math.Abs(Y(b.Open)-Y(b.Close))));
        }
        var lines = new List<(double v,string label,Color c)> { (p.POC,"التحكم",Color.DodgerBlue),(p.VAH,"القيمة العليا",Color.LightGreen),(p.VAL,"القيمة السفلى",Color.Salmon),(Result.Price,"السعر",Color.White) };
        lines.AddRange(p.Nodes.Select(v=>(v,"عقدة حجم",Color.Goldenrod))); if (Result.Level.HasValue) lines.Add((Result.Level.Value,"الإشارة",Color.DeepSkyBlue));
        if (hovered >= 0 && hovered < visible.Count) { using var cross=new Pen(Color.FromArgb(120,255,255,255)){DashStyle=DashStyle.Dash}; float x=plot.Left+(hovered+.5f)*step; g.DrawLine(cross,x,plot.Top,x,plot.Bottom); }
        float lastY=-100; float labelStep=Math.Min(20,Math.Max(10,(plot.Height-8)/Math.Max(1,lines.Count))); int labelOrder=0;
        foreach (var l in lines.OrderByDescending(l => l.v))
        {
            // Lines are walked from highest price down; each label sits near its line but at least
            // labelStep below the previous one, and is capped so all remaining labels fit above
            // the bottom. Example: two lines at y = 100 with labelStep 20 get labels at 92 and
            // 112, joined by diagonals.
            float y=Y(l.v); float label=Math.Min(Math.Max(y-8,lastY+labelStep), plot.Bottom-12-(lines.Count-1-labelOrder)*labelStep); lastY=label; labelOrder++;
            using var pen=new Pen(l.c,l.label=="التحكم"?2:1); using var br=new SolidBrush(l.c); g.DrawLine(pen,12,y,plot.Right+4,y); g.DrawLine(pen,plot.Right+4,y,plot.Right+13,label+8); g.DrawString($"{l.label} {l.v:0.00}",Font,br,plot.Right+15,label);
        }
        g.DrawString("يومي | حجم تقديري | مستويات المرجع تستبعد شمعة الإشارة",Font,text,15,5);
        if (hovered >= 0 && hovered < visible.Count) { var b=visible[hovered]; using var hb=new SolidBrush(b.Close>=b.Open?Color.LightGreen:Color.Salmon); g.DrawString($"{b.Date:yyyy-MM-dd} | افتتاح {b.Open:0.00} | أعلى {b.High:0.00} | أدنى {b.Low:0.00} | إغلاق {b.Close:0.00} | الحجم {b.Volume:N0}",Font,hb,15,26); }
        else g.DrawString("مرر الماوس فوق الشمعة لعرض بياناتها — عجلة الماوس للتكبير",Font,Brushes.LightSkyBlue,15,26);
        // Roughly five date labels, one every Count/5 bars.
        for (int i=0;i<visible.Count;i+=Math.Max(1,visible.Count/5)) g.DrawString(visible[i].Date.ToString("yy/MM/dd"),Font,text,plot.Left+i*step,plot.Bottom+12);
        // Maps price linearly so low lands on plot.Bottom and high on plot.Top, using the values
        // set earlier in this paint.
        float Y(double price) => plot.Bottom-(float)((price-low)/(high-low)*plot.Height);
    }
}
