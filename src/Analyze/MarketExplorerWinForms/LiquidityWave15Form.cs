/*
 * Draws custom chart widgets for the form: a score bar, a time-series plot of price and liquidity
 * samples, and a candle plot with hover tooltips. FlowPlot keeps its view as a right edge, a span
 * in seconds and a hovered sample index. Mouse handlers change that view, and OnPaint turns it
 * into the from/to times and the bounds rectangle. The handlers then read those painted values, so
 * zooming, panning and hovering act on the last frame drawn. Plot hit-tests the pointer against
 * candle rectangles and shows a tooltip with that bar's open, high, low, close and change.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml.Linq;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
namespace MarketExplorerWinForms;

public sealed partial class LiquidityWave15Form : Form
{
    private sealed partial record TradePlan;

    /// <summary>
    /// Paints a dark track across the whole control, then an accent bar whose width is Value
    /// percent of the control width.
    /// </summary>
    private sealed class ScoreBar : Control
    {
        private int value;
        public Color Accent { get; set; } = Color.Orange;

        public int Value
        {
            get => value;
            set
            {
                // Clamps to 0..100, so 130 is stored as 100 and -5 as 0, and then requests a
                // repaint.
                this.value = Math.Max(0, Math.Min(100, value));
                Invalidate();
            }
        }

        public ScoreBar() => DoubleBuffered = true;

        protected override void OnPaint(PaintEventArgs e)
        {
            using var track = new SolidBrush(Color.FromArgb(41, 56, 76));
            using var bar = new SolidBrush(Accent);
            e.Graphics.FillRectangle(track, ClientRectangle);
            // Multiplies before dividing so integer math keeps precision; for example Width 200
            // and value 37 give 7400 / 100 = 74 pixels.
            e.Graphics.FillRectangle(bar, 0, 0, Width * value / 100, Height);
        }
    }

    private sealed class FlowPlot : Control
    {
        public int Mode { get; set; } = 1;
        public bool FullScale { get; set; }
        private Sample[] data = [];
        private Wave[] waves = [];
        private TradePlan? plan;
        private string key = "";
        /// <summary>
        /// Visible span defaults to the period in seconds, so 15 minutes gives 900; a null right
        /// edge means the view follows the newest sample.
        /// </summary>
        private int period = 15;
        private DateTime? right;
        private double seconds = 900;
        private int hover = -1;
        private int dragX;
        private DateTime dragRight;
        private bool dragging;
        /// <summary>
        /// OnPaint computes these three from the view state, and the mouse handlers read them to
        /// convert between pixels and times.
        /// </summary>
        private Rectangle bounds;
        private DateTime from;
        private DateTime to;

        public FlowPlot()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.FromArgb(27, 37, 51);
            ForeColor = Color.WhiteSmoke;
            RightToLeft = RightToLeft.No;
            TabStop = true;
        }

        public void SetData(string symbol, Sample[] samples, Wave[] newWaves, TradePlan? newPlan)
        {
            // The key joins the symbol with the date of the first sample, so a new symbol or a new
            // day resets zoom, pan and hover, while a refresh of the same data keeps them.
            var next = symbol + "|" + (samples.Length == 0 ? "" : samples[0].At.Date.ToString("yyyyMMdd"));
            if (key != next)
            {
                key = next;
                right = null;
                seconds = period * 60;
                hover = -1;
            }
            // Keeps the hover by timestamp and not by index, because the new array may be longer;
            // if that time is missing from the new samples, FindIndex gives -1.
            var hoverAt = hover is >= 0 && hover < data.Length && key == next ? data[hover].At : (DateTime?)null;
            data = samples;
            waves = newWaves;
            plan = newPlan;
            hover = hoverAt.HasValue ? Array.FindIndex(data, x => x.At == hoverAt.Value) : -1;
            Invalidate();
        }

        public void SetPeriod(int minutes)
        {
            period = minutes;
            ResetView();
        }

        public void ResetView()
        {
            right = null;
            seconds = period * 60;
            hover = -1;
            Invalidate();
        }

        public void FocusTime(DateTime at)
        {
            if (data.Length == 0) return;
            if (seconds <= 0) seconds = 900;
            // Centers the view on the given time by placing the right edge half a span after it;
            // OnPaint later clamps that edge to the data range.
            right = at.AddSeconds(seconds / 2);
            hover = -1;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // Taking focus on enter lets mouse wheel events reach this control without a click
            // first.
            Focus();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hover = -1;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left && data.Length > 1)
            {
                dragging = true;
                dragX = e.X;
                // Drag anchors on the right edge as last painted and fixes the span at the drawn
                // width, at least 60 s, so panning does not change the zoom.
                dragRight = to;
                seconds = Math.Max(60, (to - from).TotalSeconds);
                Capture = true;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
            Capture = false;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (data.Length < 2) return;
            var current = Math.Max(60, (to - from).TotalSeconds);
            // Zooms in by 0.75 or out by 1.333333, clamped between 60 s and the whole data range;
            // a 900 s view zooms in to 675 s.
            seconds = Math.Clamp(current * (e.Delta > 0 ? .75 : 1.333333), 60, Math.Max(60, (data[^1].At - data[0].At).TotalSeconds));
            var ratio = Math.Clamp((e.X - bounds.Left) / (double)Math.Max(1, bounds.Width), 0, 1);
            // Keeps the time under the cursor at the same horizontal fraction. With from = 0,
            // current 900, ratio 0.5 and a new span of 675, right becomes 787.5 and from becomes
            // 112.5, so time 450 stays centered.
            right = from.AddSeconds(current * ratio + seconds * (1 - ratio));
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (data.Length == 0 || bounds.Width <= 0) return;
            if (dragging)
            {
                // Converts pixels to seconds at the current scale; dragging 100 px left on a 900
                // px wide, 900 s view moves the right edge 100 s later.
                right = dragRight.AddSeconds((dragX - e.X) * seconds / bounds.Width);
                hover = -1;
                Invalidate();
                return;
            }
            if (e.X < bounds.Left || e.X > bounds.Right)
            {
                hover = -1;
                Invalidate();
                return;
            }
            // Maps the cursor to a time, then picks the nearest sample inside the view; on a tie
            // the earlier sample wins because of the >= test.
            var target = from.AddSeconds((to - from).TotalSeconds * (e.X - bounds.Left) / bounds.Width);
            hover = -1;
            var best = double.MaxValue;
            for (var i = 0; i < data.Length; i++)
            {
                if (data[i].At < from || data[i].At > to) continue;
                var distance = Math.Abs((data[i].At - target).TotalSeconds);
                if (distance >= best) continue;
                best = distance;
                hover = i;
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Skips painting when there is no data or the control is too small for the axes and
            // labels.
            if (data.Length == 0 || Width < 180 || Height < 65) return;
            var available = Math.Max(60, (data[^1].At - data[0].At).TotalSeconds);
            // A span of zero or less shows all the data; otherwise the span is at least 60 s and
            // at most the available range.
            var span = seconds <= 0 ? available : Math.Min(available, Math.Max(60, seconds));
            to = right ?? data[^1].At;
            if (to > data[^1].At) to = data[^1].At;
            // Clamps the window to the data. With samples from 09:00 to 10:00, a 900 s span and a
            // right edge of 09:05, the window becomes 09:00 to 09:15.
            if (to < data[0].At.AddSeconds(span) && available > 60) to = data[0].At.AddSeconds(span);
            from = to.AddSeconds(-span);
            // Starts the plot 18 px from the left and ends it 122 px before the right edge,
            // leaving room for the value labels at the right.
            bounds = new Rectangle(18, 0, Width - 140, Height);
            var visible = data.Where(x => x.At >= from && x.At <= to).ToArray();
            if (visible.Length == 0) return;
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int X(DateTime at) => bounds.Left + (int)(bounds.Width * (at - from).TotalSeconds / span);
            void Pane(bool price, int top, int height)
            {
                // Leaves 25 px above for the title and about 24 px below for the time labels, with
                // a minimum height of 10.
                var area = new Rectangle(bounds.Left, top + 25, bounds.Width, Math.Max(10, height - 49));
                var lo = visible.Min(x => price ? x.Price : x.Flow);
                var hi = visible.Max(x => price ? x.Price : x.Flow);
                // In full-scale mode the price range is widened down to the stop and up to the
                // second target so both levels stay on screen.
                if (price && FullScale && plan != null) { lo = Math.Min(lo, plan.Stop); hi = Math.Max(hi, plan.Second); }
                // Padding is 12% of the range, with a floor of 0.02 for price and 1 for flow, so a
                // flat series never divides by zero in Y.
                var pad = Math.Max(price ? .02m : 1, (hi - lo) * .12m);
                lo -= pad; hi += pad;
                int Y(decimal v) => area.Bottom - (int)((v - lo) / (hi - lo) * area.Height);
                var color = price ? Color.DeepSkyBlue : Color.MediumAquamarine;
                TextRenderer.DrawText(g, price ? "السعر اللحظي" : "السيولة اللحظية", Font, new Point(12, top + 2), color);
                if (price && plan != null && !FullScale)
                {
                    var labels = new[] { (plan.First, "T1"), (plan.Second, "T2"), (plan.Stop, "SL"), (plan.Entry.Price, "Entry") };
                    // When levels are not in full scale, those outside the range are listed in the
                    // header with an arrow showing whether they lie above or below.
                    var text = string.Join("   |   ", labels.Where(l => l.Item1 < lo || l.Item1 > hi).Select(l => l.Item2 + " " + l.Item1.ToString("0.00") + (l.Item1 > hi ? " ↑" : " ↓")));
                    if (text.Length > 0)
                        TextRenderer.DrawText(g, text, Font, new Rectangle(145, top + 2, Math.Max(0, Width - 155), 21), Color.LightSteelBlue,
                            TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                }
                using var grid = new Pen(Color.FromArgb(57, 72, 90)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
                // Uses about one grid line per 29 px of height, clamped to between 2 and 5
                // intervals.
                var ticks = Math.Clamp(area.Height / 29, 2, 5);
                for (var i = 0; i <= ticks; i++)
                {
                    var v = lo + (hi - lo) * i / ticks; var y = Y(v);
                    g.DrawLine(grid, area.Left, y, area.Right, y);
                    // Flow tick values are shown in millions.
                    TextRenderer.DrawText(g, price ? v.ToString("0.00") : (v / 1_000_000).ToString("0.##") + " M", Font, new Point(area.Right + 4, y - 8), ForeColor);
                }
                using var line = new Pen(color, 2.8f); using var fill = new SolidBrush(color);
                var points = visible.Select(x => new Point(X(x.At), Y(price ? x.Price : x.Flow))).ToArray();
                if (points.Length > 1) g.DrawLines(line, points);
                // Draws point markers only when fewer than 180 points are visible, to keep dense
                // series readable.
                if (points.Length < 180)
                    foreach (var point in points)
                        g.FillEllipse(fill, point.X - 4, point.Y - 4, 8, 8);
                foreach (var wave in waves.Where(w => w.Observed.At >= from && w.Observed.At <= to))
                {
                    var x = X(wave.Observed.At);
                    var y = Y(price ? wave.Observed.Price : wave.Observed.Flow);
                    // Wave markers are orange when the wave is profitable, otherwise aquamarine.
                    using var brush = new SolidBrush(wave.Profit ? Color.Orange : Color.MediumAquamarine);
                    g.FillEllipse(brush, x - 5, y - 5, 10, 10);
                }
                if (price && plan != null)
                {
                    foreach (var item in new[] { (plan.First, "T1", Color.MediumAquamarine), (plan.Second, "T2", Color.MediumAquamarine), (plan.Stop, "SL", Color.Salmon), (plan.Entry.Price, "Entry", Color.DeepSkyBlue) })
                    {
                        if (item.Item1 < lo || item.Item1 > hi) continue;
                        var y = Y(item.Item1);
                        using var pen = new Pen(item.Item3) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                        g.DrawLine(pen, area.Left, y, area.Right, y);
                        TextRenderer.DrawText(g, item.Item2 + " " + item.Item1.ToString("0.00"), Font, new Point(area.Left, y - 14), item.Item3);
                    }
                }
                for (var i = 0; i <= 4; i++)
                {
                    var t = from.AddSeconds(span * i / 4);
                    // Each time label is pulled left so the last one does not run past the plot's
                    // right edge.
                    TextRenderer.DrawText(g, t.ToString("HH:mm:ss"), Font, new Point(Math.Min(area.Right - 48, X(t)), area.Bottom + 3), Color.LightSteelBlue);
                }
                if (hover >= 0 && hover < data.Length && data[hover].At >= from && data[hover].At <= to)
                {
                    var sample = data[hover]; var x = X(sample.At);
                    g.DrawLine(grid, x, area.Top, x, area.Bottom);
                    g.FillEllipse(fill, x - 5, Y(price ? sample.Price : sample.Flow) - 5, 10, 10);
                }
            }
            // Mode 1 with enough height splits the plot into price on the top 60% and flow below;
            // otherwise a single pane shows price for Mode 1 or 2 and flow for any other mode.
            var split = Mode == 1 && Height >= 155;
            if (split) { var top = (int)(Height * .6); Pane(true, 0, top); Pane(false, top, Height - top); }
            else Pane(Mode == 2 || Mode == 1, 0, Height);
            if (hover is >= 0 && hover < data.Length && data[hover].At >= from && data[hover].At <= to)
            {
                // The previous sample comes from the full array and may lie outside the view; the
                // first sample has none, so no change line is added.
                var sample = data[hover]; var previous = hover > 0 ? data[hover - 1] : null;
                var info = $"{sample.At:HH:mm:ss}  |  السعر {sample.Price:0.00}\nالسيولة {sample.Flow:N0}";
                if (previous != null) info += $"\nتغير السعر {sample.Price - previous.Price:+0.00;-0.00;0.00} | السيولة {sample.Flow - previous.Flow:+#,##0;-#,##0;0}";
                if (sample.Trades.HasValue) info += $"\nالصفقات {sample.Trades:N0}";
                var size = TextRenderer.MeasureText(info, Font);
                // Keeps the info box inside the control, to the right of the hovered point when
                // there is room.
                var x = Math.Clamp(X(sample.At) + 10, 0, Math.Max(0, Width - size.Width - 16));
                const int y = 8;
                using var back = new SolidBrush(Color.FromArgb(235, 17, 24, 35));
                g.FillRectangle(back, x, y, size.Width + 12, size.Height + 8);
                TextRenderer.DrawText(g, info, Font, new Point(x + 6, y + 4), ForeColor);
            }
        }
    }

    private sealed partial class Plot : Control
    {
        private Sample? last;
        private DateTime? provisional;
        private LiquidityWave15Form.TradePlan? plan;
        private DateTime? hovered;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // A default tuple with a null bar means no candle rectangle contains the pointer.
            var hit = hits.FirstOrDefault(h => h.Item2.Contains(e.Location));
            if (hit.Item1 == null)
            {
                ClearHover();
                return;
            }
            var bar = hit.Item1;
            // The provisional start marks the incomplete observed candle; the percent change is
            // measured relative to the open.
            var text =
                $"{(bar.Start == provisional ? "شمعة مرصودة غير مكتملة" : "شمعة 15 دقيقة مكتملة")} | {bar.Start:HH:mm} - {bar.End:HH:mm}" +
                $"\nالافتتاح: {bar.Open:0.00}" +
                $"\nالأعلى: {bar.High:0.00}" +
                $"\nالأدنى: {bar.Low:0.00}" +
                $"\nالإغلاق: {bar.Close:0.00}" +
                $"\nالتغير: {(bar.Close - bar.Open):+0.00;-0.00;0.00} ({(bar.Close - bar.Open) / bar.Open:P2})";
            // Returns without reshowing the tooltip when the same bar and text are already shown,
            // which avoids flicker on every small move.
            if (hovered == bar.Start && hoverText == text) return;
            hovered = bar.Start;
            hoverText = text;
            // Offsets the tooltip 15 px from the pointer, limits it to the control area, and shows
            // it for 15 seconds.
            candleTip.Show(text, this, Math.Min(e.X + 15, Math.Max(0, Width - 220)), Math.Min(e.Y + 15, Math.Max(0, Height - 150)), 15000);
            Invalidate();
        }

        private void ClearHover()
        {
            // Returns early when nothing is hovered, so repeated leave or miss events do not hide
            // the tooltip or repaint again.
            if (hovered == null) return;
            hovered = null;
            hoverText = "";
            candleTip.Hide(this);
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            ClearHover();
            base.OnMouseLeave(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip is released only on an explicit dispose, before the base control cleans
            // up.
            if (disposing) candleTip.Dispose();
            base.Dispose(disposing);
        }
    }
}
