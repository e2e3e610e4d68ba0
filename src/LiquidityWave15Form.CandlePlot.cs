/*
 * Draws a chart of 15-minute candles with shaded wave zones, a latest-price line and trade plan
 * levels. ShowData swaps in all inputs together and asks for a repaint. OnPaint first widens the
 * time and price ranges so every bar, wave point, latest price and plan level fits. It then maps
 * times to x and prices to y through two local functions over one plot rectangle. While drawing
 * candles it rebuilds the hits list with each bar's column rectangle and centre x.
 */
namespace MarketExplorerWinForms;

public sealed partial class LiquidityWave15Form : Form
{
    private sealed partial class Plot : Control
    {
        private Bar[] bars = Array.Empty<Bar>();
        private Wave[] waves = Array.Empty<Wave>();
        private string hoverText = "";

        private readonly ToolTip candleTip = new() { InitialDelay = 100, ReshowDelay = 50, AutoPopDelay = 15000, ShowAlways = true };
        /// <summary>
        /// Rebuilt on every paint that gets past the early return. Each entry pairs a bar with a
        /// full-height column around its centre x.
        /// </summary>
        private readonly List<(Bar Bar, Rectangle Rectangle, int X)> hits = new();

        public Plot()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.FromArgb(27, 37, 51);
            ForeColor = Color.WhiteSmoke;
            RightToLeft = RightToLeft.No;
            AccessibleName = "شارت شموع 15 دقيقة ومناطق الموجات";
        }

        public void ShowData(Bar[] newBars, Wave[] newWaves, Sample? latest,
            DateTime? provisionalStart, TradePlan? tradePlan)
        {
            // All fields are assigned before Invalidate, so the next paint sees one consistent
            // set. The arrays are stored by reference.
            provisional = provisionalStart; plan = tradePlan;
            bars = newBars; waves = newWaves; last = latest;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Cleared before any early return, so a paint with no bars or a too-small area leaves
            // no stale hit rectangles.
            hits.Clear();
            TextRenderer.DrawText(e.Graphics, bars.Length == 0 ? "بانتظار شموع 15 دقيقة المكتملة"
                : "شموع 15 دقيقة  |  برتقالي: جني أرباح  |  أخضر: ارتداد",
                Font, new Rectangle(10, 5, Math.Max(0, Width - 20), 23), ForeColor,
                TextFormatFlags.RightToLeft | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);
            // Keeps 76 px at the right for price labels and about 29 px at the bottom for time
            // labels.
            var area = new Rectangle(12, 33, Width - 88, Height - 62);
            // Below 40x30 px only the header text is drawn.
            if (bars.Length == 0 || area.Width < 40 || area.Height < 30) return;
            var start = bars[0].Start; var end = bars[^1].End;
            // Waves can reach before the first bar or past the last one, so the time span widens
            // to include them.
            foreach (var w in waves) { if (w.Extreme.At < start) start = w.Extreme.At; if (w.Observed.At > end) end = w.Observed.At; }
            decimal low = bars.Min(b => b.Low), high = bars.Max(b => b.High);
            foreach (var w in waves)
            { low = Math.Min(low, Math.Min(w.Extreme.Price, w.Observed.Price));
              high = Math.Max(high, Math.Max(w.Extreme.Price, w.Observed.Price)); }
            if (last is not null) { if (last.At > end) end = last.At; low = Math.Min(low, last.Price); high = Math.Max(high, last.Price); }
            if (plan is not null) { high = Math.Max(high, plan.Second); low = Math.Min(low, plan.Stop); }
            // The 6% pad keeps extremes off the edges. For example, low 100 and high 110 give pad
            // 0.6 and a range of 99.4 to 110.6. The 0.01 floor keeps high minus low nonzero when
            // all prices are equal, because smc divides by it.
            var pad = Math.Max((high - low) * 0.06m, 0.01m); high += pad; low -= pad;
            using var grid = new Pen(Color.FromArgb(57, 72, 90));
            using var up = new SolidBrush(Color.MediumAquamarine);
            using var down = new SolidBrush(Color.Salmon);
            using var upLine = new Pen(up.Color); using var downLine = new Pen(down.Color);
            for (int i = 0; i <= 4; i++)
            {
                decimal p = low + (high - low) * i / 4m; int y = smc(p);
                e.Graphics.DrawLine(grid, area.Left, y, area.Right, y);
                // A grid label is skipped when it would sit within one text line of the
                // latest-price label drawn later.
                if (last is null || Math.Abs(y - smc(last.Price)) >= Font.Height + 3)
                    TextRenderer.DrawText(e.Graphics, p.ToString("0.00"), Font, new Point(area.Right + 3, y - 8), ForeColor);
            }
            foreach (var w in waves)
            {
                var c = w.Profit ? Color.Orange : Color.MediumAquamarine;
                // A zone runs from the extreme to its confirmation time, or to the observed point
                // while unconfirmed.
                int x1 = smb(w.Extreme.At), x2 = smb(w.ConfirmedAt ?? w.Observed.At);
                int top = smc(Math.Max(w.Extreme.Price, w.Observed.Price)), bottom = smc(Math.Min(w.Extreme.Price, w.Observed.Price));
                // Unconfirmed zones use alpha 30 and confirmed ones use alpha 65.
                using var fill = new SolidBrush(Color.FromArgb(w.ConfirmedAt is null ? 30 : 65, c));
                using var line = new Pen(c);
                e.Graphics.FillRectangle(fill, x1, top, Math.Max(1, x2 - x1), Math.Max(1, bottom - top));
                int level = smc(w.Extreme.Price); e.Graphics.DrawLine(line, x1, level, x2, level);
            }
            if (last is not null)
            {
                using var latest = new Pen(Color.DeepSkyBlue) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                int y = smc(last.Price);
                e.Graphics.DrawLine(latest, area.Left, y, area.Right, y);
                TextRenderer.DrawText(e.Graphics, last.Price.ToString("0.00"), Font, new Point(area.Right + 3, y - 8), Color.DeepSkyBlue);
            }
            if (plan is not null)
            {
                foreach (var level in new (decimal Value, Color Color, string Name)[]
                {
                    (plan.First, Color.MediumAquamarine, "T1"),
                    (plan.Second, Color.MediumAquamarine, "T2"),
                    (plan.Stop, Color.Salmon, "SL")
                })
                {
                    int y = smc(level.Value);
                    using var pen = new Pen(level.Color) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                    // Level lines stop at the second target hit, else at the stop hit. If the plan
                    // has ended, they stop at the first profit wave observed after entry.
                    // Otherwise they run to the right edge.
                    DateTime? until = plan.Hit2At ?? plan.StopAt ?? (plan.Ended
                        ? waves.FirstOrDefault(w => w.Profit && w.Observed.At > plan.Entry.At)?.Observed.At : null);
                    int right = until is null ? area.Right : Math.Min(area.Right, smb(until.Value));
                    e.Graphics.DrawLine(pen, Math.Max(area.Left, smb(plan.Entry.At)), y, right, y);
                    TextRenderer.DrawText(e.Graphics, $"{level.Name} {level.Value:0.00}", Font,
                        new Point(area.Left + 4, y - 17), level.Color);
                }
            }
            // A third of the first bar's pixel span, clamped to 2..11. For example, a 45 px span
            // gives 15, which clamps to 11.
            int candleWidth = Math.Max(2, Math.Min(11, (smb(bars[0].End) - smb(bars[0].Start)) / 3));
            // Aims at about six time labels. For example, 20 bars give 25/6 = 4, so bars 0, 4, 8,
            // 12 and 16 are labelled.
            int labelEvery = Math.Max(1, (bars.Length + 5) / 6);
            for (int i = 0; i < bars.Length; i++)
            {
                // Adding 7.5 minutes centres the candle within its 15-minute slot.
                var b = bars[i]; int x = smb(b.Start.AddMinutes(7.5));
                bool green = b.Close >= b.Open;
                e.Graphics.DrawLine(green ? upLine : downLine, x, smc(b.High), x, smc(b.Low));
                int openY = smc(b.Open), closeY = smc(b.Close);
                // The hit half-width is half the bar's pixel span minus one, but never narrower
                // than the candle body.
                int width = Math.Max(candleWidth, (smb(b.End) - smb(b.Start)) / 2 - 1);
                hits.Add((b, new Rectangle(x - width, area.Top, Math.Max(1, width * 2), area.Height), x));
                if (hovered == b.Start)
                {
                    using var hoverLine = new Pen(Color.LightSlateGray) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
                    e.Graphics.DrawLine(hoverLine, x, area.Top, x, area.Bottom);
                }
                // The provisional candle is drawn as a dashed outline instead of a filled body.
                if (b.Start == provisional)
                {
                    using var latest = new Pen(Color.DeepSkyBlue, 2F) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                    e.Graphics.DrawRectangle(latest, x - candleWidth, Math.Min(openY, closeY), candleWidth * 2, Math.Max(2, Math.Abs(closeY - openY)));
                }
                else e.Graphics.FillRectangle(green ? up : down, x - candleWidth, Math.Min(openY, closeY), candleWidth * 2, Math.Max(2, Math.Abs(closeY - openY)));
                if (i % labelEvery == 0)
                    TextRenderer.DrawText(e.Graphics, b.Start.ToString("HH:mm"), Font, new Point(Math.Max(area.Left, x - 20), area.Bottom + 4), ForeColor);
            }
            // Linear time-to-x map over the widened start..end span.
            int smb(DateTime at) => area.Left + (int)(area.Width * ((at - start).TotalMinutes / (end - start).TotalMinutes));
            // Inverted price-to-y map: high maps to area.Top and low maps to area.Bottom.
            int smc(decimal price) => area.Top + (int)(area.Height * (high - price) / (high - low));
        }
    }
}
