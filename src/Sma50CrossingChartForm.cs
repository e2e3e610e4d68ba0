/*
 * Draws a daily candlestick chart with a 50-period simple moving average. It highlights the chosen
 * crossover session and every candle whose close moves from at or below the average to above it.
 * It also draws breakout target lines and a side panel of target cards. The constructor fixes the
 * signal date and reference price, then takes targets from BreakoutTargetCalculator, or from the
 * row that centralRow returns when it returns one. A one-second timer repaints and swaps in new
 * bars from getUpdate. OnPaint records the plot rectangle and painted bar range, and
 * ShowCandleInfo uses them to map the mouse position to a candle. Wheel and drag change
 * visibleBars and offset.
 */
using System.Globalization;
using System.Data;

namespace MarketExplorerWinForms;

/// <summary>Interactive daily candlestick display highlighting the selected 50-session crossover.</summary>
public sealed class Sma50CrossingChartForm : Form
{
    /// <summary>
    /// Indexed by target position, so the dashed line, badge and card of one target share a colour.
    /// </summary>
    private static readonly Color[] TargetColors = { Color.FromArgb(106, 205, 255), Color.FromArgb(180, 155, 255), Color.FromArgb(255, 176, 96), Color.FromArgb(241, 143, 210) };
    /// <summary>
    /// Replaced as a whole on a timer tick; averages must be recomputed afterwards so both arrays
    /// stay the same length.
    /// </summary>
    private IReadOnlyList<EarlyLaunchRadarBacktest.Row> bars;
    private readonly Func<IReadOnlyList<EarlyLaunchRadarBacktest.Row>> getUpdate;
    private readonly decimal? firstPrice;
    private readonly DateTime? firstSeen;
    private readonly System.Windows.Forms.Timer refresh = new() { Interval = 1000 };
    private readonly DateTime signalDate;
    /// <summary>
    /// Entry price, else the close on the signal date, else 0. At 0 the reference line is not drawn
    /// and the price range is not widened to include it.
    /// </summary>
    private readonly decimal reference;
    private decimal? observedHigh;
    private IReadOnlyList<BreakoutTargetCalculator.Target> targets;
    private readonly Func<DataRow?>? centralRow;
    private readonly ToolTip candleToolTip = new() { InitialDelay = 0, ReshowDelay = 0, AutoPopDelay = 30_000, ShowAlways = true };
    /// <summary>
    /// visibleBars stays between 20 and 240. offset counts the newest bars hidden off the right
    /// edge. dragX and dragOffset hold the state at mouse-down. hoveredIndex is -1 when no candle
    /// is hovered.
    /// </summary>
    private int visibleBars = 80, offset, dragX, dragOffset, hoveredIndex = -1;
    private bool dragging;
    /// <summary>
    /// Set to Empty whenever the layout changes, so hover lookups are ignored until the next paint
    /// records a valid rectangle.
    /// </summary>
    private RectangleF candlePlot;
    /// <summary>
    /// Half-open range [paintedStart, paintedEnd) of bar indexes drawn by the last paint.
    /// </summary>
    private int paintedStart, paintedEnd;
    /// <summary>
    /// Holds one entry per bar; the first 49 entries stay null because there is no full 50-bar
    /// window yet.
    /// </summary>
    private decimal?[] averages = Array.Empty<decimal?>();

    public Sma50CrossingChartForm(string symbol, string name, IReadOnlyList<EarlyLaunchRadarBacktest.Row> initial,
        decimal? firstPrice, DateTime? firstSeen, Func<IReadOnlyList<EarlyLaunchRadarBacktest.Row>> getUpdate,
        DateTime? signalDate = null, decimal? observedHigh = null, Func<DataRow?>? centralRow = null)
    {
        this.centralRow = centralRow; bars = initial; this.firstPrice = firstPrice; this.firstSeen = firstSeen; this.getUpdate = getUpdate;
        // Falls back from the given date to the date part of firstSeen, then to the newest bar,
        // then to today, always truncated to a date.
        this.signalDate = (signalDate ?? firstSeen?.Date ?? initial.LastOrDefault()?.Date ?? DateTime.Today).Date;
        this.observedHigh = observedHigh;
        var signal = initial.FirstOrDefault(b => b.Date.Date == this.signalDate);
        reference = firstPrice ?? signal?.Close ?? 0m;
        targets = BreakoutTargetCalculator.Calculate(bars, this.signalDate, reference);
        // When centralRow yields a row, this replaces the calculated targets just assigned.
        UpdateCentralTargets();
        Text = $"{name} ({symbol}) | عبور SMA50 والأهداف";
        Size = new Size(1400, 820); MinimumSize = new Size(1000, 550);
        BackColor = Color.FromArgb(16, 21, 31); ForeColor = Color.Gainsboro; Font = new Font("Tahoma", 9f);
        DoubleBuffered = true; ResizeRedraw = true; StartPosition = FormStartPosition.CenterScreen;
        CalculateAverages();

        // A wheel-up step shows 10 fewer bars (zoom in), for example 80 to 70; wheel-down shows 10
        // more.
        MouseWheel += (_, e) => { HideCandleInfo(); visibleBars = Math.Clamp(visibleBars + (e.Delta > 0 ? -10 : 10), 20, 240); candlePlot = RectangleF.Empty; Invalidate(); };
        MouseDown += (_, e) => { if (e.Button != System.Windows.Forms.MouseButtons.Left) return; HideCandleInfo(); dragging = true; dragX = e.X; dragOffset = offset; Capture = true; };
        MouseMove += (_, e) => {
            // step estimates one bar's width using the same 345 px margin as OnPaint. At width
            // 1400 with 80 bars it is 1055/80 ≈ 13.2, so a 132 px drag to the right adds 10 to
            // offset and reveals older bars. At least 20 bars always stay on screen.
            if (!dragging) ShowCandleInfo(e.Location);
            else { HideCandleInfo(); float step = Math.Max(1f, (ClientSize.Width - 345f) / Math.Min(visibleBars, Math.Max(1, bars.Count))); offset = Math.Clamp(dragOffset + (int)((e.X - dragX) / step), 0, Math.Max(0, bars.Count - 20)); candlePlot = RectangleF.Empty; Invalidate(); }
        };
        MouseUp += (_, _) => { dragging = false; Capture = false; };
        // Losing mouse capture, not only MouseUp, ends the drag.
        MouseCaptureChanged += (_, _) => { if (!Capture) dragging = false; };
        MouseLeave += (_, _) => HideCandleInfo();
        Resize += (_, _) => { HideCandleInfo(); candlePlot = RectangleF.Empty; };
        refresh.Tick += (_, _) => {
            // Central targets and the repaint run on every tick, even when the bars have not
            // changed.
            UpdateCentralTargets();
            Invalidate();
            var updated = getUpdate();
            // Same instance means no new data, so getUpdate must return a new list to trigger a
            // recalculation.
            if (updated == null || ReferenceEquals(updated, bars))
                return;
            HideCandleInfo();
            bars = updated;
            CalculateAverages();
            // Without a central row, the observed high is tracked locally as the highest of the
            // previous value (or the entry price) and the signal-date close.
            if (centralRow == null && firstPrice.HasValue)
            {
                var current = bars.FirstOrDefault(b => b.Date.Date == this.signalDate);
                if (current != null)
                    this.observedHigh = Math.Max(this.observedHigh ?? firstPrice.Value, current.Close);
            }
            // Keeps offset valid if the new list is shorter.
            offset = Math.Clamp(offset, 0, Math.Max(0, bars.Count - 20));
            candlePlot = RectangleF.Empty;
            Invalidate();
        };
        refresh.Start();
    }

    /// <summary>
    /// Reads target columns 1 to 4 and skips any that are missing or not decimal. A row with none
    /// of them clears the targets. A null row leaves the current targets unchanged.
    /// </summary>
    private void UpdateCentralTargets() {
        var row = centralRow?.Invoke();
        if (row == null)
            return;
        var updated = new List<BreakoutTargetCalculator.Target>();
        for (int i = 1; i <= 4; i++)
        {
            if (!row.Table.Columns.Contains($"الهدف {i}") || row[$"الهدف {i}"] is not decimal price)
                continue;
            updated.Add(new BreakoutTargetCalculator.Target(
                price,
                Convert.ToString(row[$"مصدر الهدف {i}"]) ?? "",
                "رصد مركزي"));
        }
        targets = updated;
        if (row.Table.Columns.Contains("أعلى سعر بعد الإشارة") && row["أعلى سعر بعد الإشارة"] is decimal high)
            observedHigh = high;
    }

    private void CalculateAverages()
    {
        // Running-sum average: each close is added, the close 50 bars back is subtracted, and from
        // index 49 onward the sum divided by 50 is stored.
        averages = new decimal?[bars.Count]; decimal sum = 0; const int period = 50;
        for (int i = 0; i < bars.Count; i++) { sum += bars[i].Close; if (i >= period) sum -= bars[i - period].Close; if (i >= period - 1) averages[i] = sum / period; }
    }
    /// <summary>
    /// For example, a previous close of 9.8 against an average of 10.0, then a close of 10.3
    /// against 10.1, counts as a crossover. Index 0 and bars without an average never count.
    /// </summary>
    private bool IsBreakout(int i) => i > 0 && averages[i - 1] is { } previous && averages[i] is { } current && bars[i - 1].Close <= previous && bars[i].Close > current;

    private void ShowCandleInfo(Point location)
    {
        if (dragging || candlePlot.Width <= 0 || paintedEnd <= paintedStart || !candlePlot.Contains(location))
        {
            HideCandleInfo();
            return;
        }
        // Divides the horizontal offset by the width per bar. With a 1055 px plot and 80 bars
        // (≈13.2 px each), a point 200 px in maps to paintedStart + 15.
        int index = paintedStart + (int)((location.X - candlePlot.Left) / (candlePlot.Width / (paintedEnd - paintedStart)));
        if (index < paintedStart || index >= paintedEnd || index >= bars.Count)
        {
            HideCandleInfo();
            return;
        }
        // Staying over the same candle neither re-shows the tooltip nor repaints.
        if (hoveredIndex == index)
            return;
        hoveredIndex = index;
        var candle = bars[index];
        string info =
            $"التاريخ: {candle.Date:yyyy-MM-dd}\n" +
            $"الافتتاح: {candle.Open:N2}\n" +
            $"الأعلى: {candle.High:N2}\n" +
            $"الأدنى: {candle.Low:N2}\n" +
            $"الإغلاق / آخر سعر: {candle.Close:N2}";
        if (averages[index] is { } average)
            info += $"\nSMA50: {average:N2}";
        // The selected session is labelled first, so a signal candle that is also a crossover
        // shows only the selection label.
        if (candle.Date.Date == signalDate)
            info += "\nجلسة العبور المختارة";
        else if (IsBreakout(index))
            info += "\nشمعة عبور SMA50";
        // Offsets the tooltip 18 px from the cursor and clamps it so it stays inside the client
        // area.
        candleToolTip.Show(info, this,
            Math.Min(location.X + 18, Math.Max(0, ClientSize.Width - 260)),
            Math.Min(location.Y + 18, Math.Max(0, ClientSize.Height - 195)),
            30_000);
        // Repaints so the dotted hover line follows the new candle.
        Invalidate();
    }

    private void HideCandleInfo() {
        bool changed = hoveredIndex >= 0;
        hoveredIndex = -1;
        candleToolTip.Hide(this);
        if (changed) Invalidate();
    }

    protected override void Dispose(bool disposing) { if (disposing) { refresh.Stop(); refresh.Dispose(); candleToolTip.Dispose(); } base.Dispose(disposing); }
    protected override void OnPaint(PaintEventArgs e) {
        // Clearing candlePlot first means an early return below leaves hover lookups disabled.
        base.OnPaint(e); candlePlot = RectangleF.Empty; var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var text = new SolidBrush(ForeColor); using var muted = new SolidBrush(Color.LightSteelBlue);
        using var up = new SolidBrush(Color.FromArgb(43,192,154)); using var down = new SolidBrush(Color.FromArgb(230,91,103));
        using var marker = new SolidBrush(Color.Yellow); using var grid = new Pen(Color.FromArgb(45,54,66)); using var ma = new Pen(Color.Turquoise,1.7f);
        using var referenceLine = new Pen(Color.Gold,1.2f){DashStyle=System.Drawing.Drawing2D.DashStyle.Dash};
        g.DrawString("عجلة الماوس للتكبير • اسحب للتحريك • مرر الماوس لعرض أسعار الشمعة", Font, text, 20, 14);
        string info = firstPrice.HasValue ? $"سعر الدخول: {firstPrice:N2} | وقت الرصد: {firstSeen:yyyy-MM-dd HH:mm:ss}" : $"مرجع تاريخي من إغلاق جلسة العبور: {reference:N2}";
        g.DrawString(info, Font, Brushes.Gold, 20, 39);
        g.DrawString($"جلسة العبور: {signalDate:yyyy-MM-dd} • أهداف من بيانات سابقة للإشارة • تحديث الرادار كل 30 ثانية", Font, muted, 20, 64);
        // Too small a window, or no bars, leaves only the header text.
        if (bars.Count == 0 || ClientSize.Width < 400 || ClientSize.Height < 250) return;
        // end is exclusive. With offset 0 it equals bars.Count, and Math.Max keeps at least one
        // bar in the window.
        int end = Math.Max(1, bars.Count - offset), start = Math.Max(0, end - visibleBars);
        decimal low = bars.Skip(start).Take(end - start).Min(b => b.Low), high = bars.Skip(start).Take(end - start).Max(b => b.High);
        for (int i = start; i < end; i++) if (averages[i] is { } average) { low = Math.Min(low, average); high = Math.Max(high, average); }
        // The vertical range covers candles, averages, the reference price and every target.
        if (reference > 0) { low = Math.Min(low, reference); high = Math.Max(high, reference); }
        foreach (var t in targets) high = Math.Max(high, t.Price);
        // Padding is 8% of the range, or at least 0.5% of the high and never below 0.01. This
        // keeps high above low, so Y never divides by zero.
        decimal pad = Math.Max((high - low) * 0.08m, Math.Max(Math.Abs(high) * 0.005m, 0.01m)); low -= pad; high += pad;
        // The 345 px right margin leaves room for price labels and the target panel.
        var plot = new RectangleF(40, 110, ClientSize.Width - 345, ClientSize.Height - 185); candlePlot = plot; paintedStart = start; paintedEnd = end;
        float step = plot.Width / Math.Max(1, end - start);
        float Y(decimal p) => plot.Bottom - (float)((p - low) / (high - low)) * plot.Height;
        float X(int i) => plot.Left + (i - start + 0.5f) * step;
        for (int i=0;i<=5;i++){decimal p=low+(high-low)*i/5;float y=Y(p);g.DrawLine(grid,plot.Left,y,plot.Right,y);g.DrawString(p.ToString("N2",CultureInfo.InvariantCulture),Font,muted,plot.Right+7,y-7);}
        // Signal and crossover candles are drawn in yellow instead of their up or down colour.
        // Bodies are at least 1 px tall and wide, so doji candles stay visible.
        for (int i=start;i<end;i++){var candle=bars[i];var color=(candle.Date.Date==signalDate||IsBreakout(i))?marker:(candle.Close>=candle.Open?up:down);using var pen=new Pen(color.Color);g.DrawLine(pen,X(i),Y(candle.High),X(i),Y(candle.Low));float ty=Y(Math.Max(candle.Open,candle.Close)),by=Y(Math.Min(candle.Open,candle.Close));g.FillRectangle(color,X(i)-step*.32f,ty,Math.Max(1,step*.64f),Math.Max(1,by-ty));}
        for(int i=start+1;i<end;i++) if(averages[i] is { } current && averages[i-1] is { } previous) g.DrawLine(ma,X(i-1),Y(previous),X(i),Y(current));
        // Searches all bars, not just the visible window, so the signal position is known even
        // when it is scrolled off.
        int signalIndex=-1; for(int i=0;i<bars.Count;i++) if(bars[i].Date.Date==signalDate) {signalIndex=i;break;}
        float labelX = signalIndex>=start && signalIndex<end ? X(signalIndex) : plot.Left;
        // If the signal lies left of the window, the lines start at the plot's left edge. If it
        // lies right of the window or is absent, the reference and target lines are hidden.
        bool signalVisible = signalIndex>=0 && signalIndex<end;
        if(signalVisible && reference>0){g.DrawLine(referenceLine,labelX,Y(reference),plot.Right,Y(reference));g.DrawString(firstPrice.HasValue ? $"سعر الدخول {reference:N2}" : $"مرجع تاريخي {reference:N2}",Font,Brushes.Gold,labelX+4,Y(reference)-18);}
        // Without a central row, the high comes from the calculator. With one, it comes from the
        // row's column, or is null when that value is not decimal.
        decimal? evaluationHigh = centralRow?.Invoke() is not DataRow row
            ? BreakoutTargetCalculator.EvaluationHigh(bars, signalDate, observedHigh)
            : row["أعلى سعر بعد الإشارة"] is decimal centralEvaluationHigh ? centralEvaluationHigh : null;
        float rx = plot.Right + 80, panelWidth = ClientSize.Width - rx - 14;
        using var txt=new StringFormat{FormatFlags=StringFormatFlags.NoWrap};
        g.DrawString("أهداف الاختراق",Font,text,new RectangleF(rx,90,panelWidth,22),txt);
        // Cards are spaced 91 px apart, each 84 px tall.
        for(int i=0;i<targets.Count;i++){var t=targets[i];var color=TargetColors[i];using var pen=new Pen(color,1.3f){DashStyle=System.Drawing.Drawing2D.DashStyle.Dash};using var tb=new SolidBrush(color);
            if(signalVisible){g.DrawLine(pen,labelX,Y(t.Price),plot.Right,Y(t.Price));g.FillRectangle(tb,plot.Right-25,Y(t.Price)-7,24,15);g.DrawString($"{i+1}",Font,Brushes.Black,plot.Right-20,Y(t.Price)-7);}
            float top=120+i*91;using var card=new SolidBrush(Color.FromArgb(30,39,53));g.FillRectangle(card,rx,top,panelWidth,84);
            g.DrawString($"الهدف {i+1}: {t.Price:N2}",Font,tb,new RectangleF(rx+5,top+5,panelWidth-10,22),txt);
            g.DrawString(t.Source,Font,muted,new RectangleF(rx+5,top+29,panelWidth-10,27),txt);
            // Status text turns green once the evaluation high reaches the target price.
            g.DrawString(BreakoutTargetCalculator.Status(t,evaluationHigh,bars[^1].Close),Font,evaluationHigh is decimal h && h>=t.Price?Brushes.LightGreen:Brushes.Khaki,new RectangleF(rx+5,top+59,panelWidth-10,22),txt);
        }
        if(targets.Count==0)g.DrawString("لا توجد مستويات مؤكدة فوق المرجع ضمن آخر 180 جلسة سابقة.",Font,muted,new RectangleF(rx,125,panelWidth,90),txt);
        if(hoveredIndex>=start && hoveredIndex<end)
        {
            using var highlight = new Pen(Color.FromArgb(110,160,170,190)){DashStyle=System.Drawing.Drawing2D.DashStyle.Dot};
            g.DrawLine(highlight,X(hoveredIndex),plot.Top,X(hoveredIndex),plot.Bottom);
        }
        // Shows about six date labels across the window, whatever the zoom.
        int stride=Math.Max(1,(end-start)/6);for(int i=start;i<end;i+=stride)g.DrawString(bars[i].Date.ToString("MM-dd",CultureInfo.InvariantCulture),Font,muted,X(i)-18,plot.Bottom+12);
        // The footer always describes the newest bar, regardless of scrolling.
        var last=bars[^1];var avg=averages[^1]; string averageText = avg.HasValue ? $"SMA50: {avg.Value:N2}" : "متوسط غير متاح";
        g.DrawString($"آخر جلسة {last.Date:yyyy-MM-dd} | آخر سعر {last.Close:N2} | {averageText}",Font,text,20,ClientSize.Height-28);
    }
}
